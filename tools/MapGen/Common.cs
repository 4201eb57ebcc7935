using Microsoft.Xna.Framework;

namespace SelroBex
{
    // stand-in for the members of src/Common.cs that Writer.cs names; the generator writes no bit data
    static class Common
    {
        public static short minOffsetForCompactVectX, minOffsetForCompactVectY, minOffsetForCompactVectZ;
        public static byte numBitsForCompactVectX, numBitsForCompactVectY, numBitsForCompactVectZ;

        public static void normalizeAngles(ref Vector3 angle)
        {
        }
    }
}
