/*
 * Fills a table with random values and hashes lattice coordinates into it through a shuffled
 * permutation. getVal recurses over the dimensions from last to first. Along each dimension it
 * blends the two neighbouring lattice results with a smoothstep weight. The point passed in must
 * have at least dims entries.
 */
using System;

namespace SelroBex
{
    // smooth value noise in [-1, 1] over dims coordinates
    public class Noise
    {
        int dims;
        int[] perm;
        float[] values;

        public Noise(int dims = 1, int table = 256)
        {
            // The Random is unseeded, so each instance produces its own pattern.
            Random random = new Random();
            this.dims = dims;
            perm = new int[table];
            values = new float[table];
            for (int i = 0; i < table; i++)
            {
                perm[i] = i;
                values[i] = (float)(random.NextDouble() * 2 - 1);
            }
            // Fisher-Yates shuffle of the permutation table.
            for (int i = table - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int t = perm[i];
                perm[i] = perm[j];
                perm[j] = t;
            }
        }

        public float getVal(float[] p)
        {
            return getLatticeVal(p, dims - 1, 0);
        }

        private float getLatticeVal(float[] p, int d, int hash)
        {
            if (d < 0)
            {
                return values[hash];
            }
            float f = (float)Math.Floor(p[d]);
            int i = (int)f;
            float t = p[d] - f;
            // Smoothstep 3t² − 2t³ makes the slope zero at lattice points; for example, t = 0.25
            // becomes 0.15625.
            t = t * t * (3 - 2 * t);
            float a = getLatticeVal(p, d - 1, perm[wrap(hash + i)]);
            float b = getLatticeVal(p, d - 1, perm[wrap(hash + i + 1)]);
            return a + (b - a) * t;
        }

        private int wrap(int i)
        {
            // A positive modulo, so negative coordinates hash too; for example, -1 with a table of
            // 256 gives 255.
            return ((i % perm.Length) + perm.Length) % perm.Length;
        }
    }
}
