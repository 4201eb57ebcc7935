/*
 * Loads ten particle textures at Init and hands them out by index; an index outside 0 to 9 throws.
 * Init also stores the content manager in Texture for later loads.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SelroBex
{
    public class ResParticleTexture
    {
        public const int SCORCH_MARK_CORRECT_ASPECT_RATIO = 3;

        static Texture2D[] particleTexture;

        public static void Init(ContentManager content)
        {
            particleTexture = new Texture2D[10];
            for (int i = 0; i < particleTexture.Length; i++)
                particleTexture[i] = content.Load<Texture2D>("Particles/particle" + i);
            Texture.contentManager = content;
        }

        public static Texture2D getTexture(int index)
        {
            return particleTexture[index];
        }
    }
}
