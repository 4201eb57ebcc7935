/*
 * Owns the screen-sized render targets and draws a textured quad of full screen height with a
 * shader effect. Init must run first. It sizes every target to the back buffer, loads the effect
 * and caches its diffuse texture parameter. Each draw sets that parameter before applying the
 * chosen technique's first pass. The quad spans -1 to 1 vertically, so halfWidth decides how much
 * of the width it covers.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class QuadRenderComponent
    {
        public static RenderTarget2D menuRenderTarget;
        public static RenderTarget2D menuRenderTarget2;
        public static RenderTarget2D firstPersonGunRenderTarget;
        public static RenderTarget2D gameRenderTarget;
        public static RenderTarget2D gameRenderTargetPreFXAA;

        private static Effect effect;
        private static EffectParameter effectParameterDiffuseTexture;
        private static VertexPositionTexture[] quadVertices = new VertexPositionTexture[4];
        private static short[] quadIndices = new short[] { 0, 1, 2, 2, 3, 0 };

        public static void Init(GraphicsDevice graphics, ContentManager contentManager)
        {
            int width = graphics.PresentationParameters.BackBufferWidth;
            int height = graphics.PresentationParameters.BackBufferHeight;

            // Only the first menu target keeps its contents when it is set again; the others use
            // the default discard usage. Only the gun target has a depth-stencil buffer.
            menuRenderTarget = new RenderTarget2D(graphics, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            menuRenderTarget2 = new RenderTarget2D(graphics, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            firstPersonGunRenderTarget = new RenderTarget2D(graphics, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            gameRenderTarget = new RenderTarget2D(graphics, width, height, false, SurfaceFormat.Color, DepthFormat.None);
            gameRenderTargetPreFXAA = new RenderTarget2D(graphics, width, height, false, SurfaceFormat.Color, DepthFormat.None);

            effect = contentManager.Load<Effect>("Effects/quadfx");
            effectParameterDiffuseTexture = effect.Parameters["diffuseTexture"];
        }

        public static void RenderMenu(string technique)
        {
            RenderMenuDiffuse(menuRenderTarget2, technique);
        }

        public static void RenderMenuDiffuse(Texture2D texture, string technique)
        {
            renderQuad(texture, technique, 1.0f);
        }

        public static void RenderDiffuseKeepAspectRatio(Texture2D texture)
        {
            Viewport viewport = texture.GraphicsDevice.Viewport;
            // Keeps the texture's aspect on screen, with halfWidth = (texW/texH) / (viewW/viewH).
            // A 1024x512 texture in a 1920x1080 viewport gives 1.125, so the quad runs past the
            // sides. A square texture gives 0.5625 and leaves bars at the sides.
            renderQuad(texture, "T0", (float)texture.Width * viewport.Height / ((float)texture.Height * viewport.Width));
        }

        private static void renderQuad(Texture2D texture, string technique, float halfWidth)
        {
            // All draws rewrite the same static vertex array. Corners run clockwise from the top
            // left, and texture v is 0 at the top and 1 at the bottom.
            quadVertices[0] = new VertexPositionTexture(new Vector3(-halfWidth, 1, 0), new Vector2(0, 0));
            quadVertices[1] = new VertexPositionTexture(new Vector3(halfWidth, 1, 0), new Vector2(1, 0));
            quadVertices[2] = new VertexPositionTexture(new Vector3(halfWidth, -1, 0), new Vector2(1, 1));
            quadVertices[3] = new VertexPositionTexture(new Vector3(-halfWidth, -1, 0), new Vector2(0, 1));

            effectParameterDiffuseTexture.SetValue(texture);
            effect.CurrentTechnique = effect.Techniques[technique];
            effect.CurrentTechnique.Passes[0].Apply();
            // Draws two triangles from the six shared indices, all at z 0.
            texture.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, quadVertices, 0, 4, quadIndices, 0, 2);
        }
    }
}
