/*
 * Draws a fixed region of an interface texture inside the entry's area, optionally keeping the
 * aspect ratio and centering the result. A flag chooses whether the image is drawn during the draw
 * pass or the drawText pass; it is drawn in exactly one of the two.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    public class MenuEntryStaticImage : MenuEntryBase
    {
        int textureIndex;
        Rectangle textureRectangle;
        bool aspectRatioMatters;
        /// <summary>
        /// When true, the image is drawn from drawText instead of draw.
        /// </summary>
        bool drawAsText;

        //used in constructor of MenuEntryBase
        public MenuEntryStaticImage(float x, float y, float w, float h, int texIndex, Rectangle texRectangle, bool maintainAspectRatio, bool doDrawAsText, Menu menu)
            : base(x, y, w, h, true, false, false, menu)
        {
            this.textureIndex = texIndex;
            this.textureRectangle = texRectangle;
            this.aspectRatioMatters = maintainAspectRatio;
            this.drawAsText = doDrawAsText;
        }

        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            if (drawAsText)
                return;
            drawImage(opacity, spriteBatch);
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            if (!drawAsText)
                return;
            drawImage(opacity, spriteBatch);
        }

        private void drawImage(float opacity, SpriteBatch spriteBatch)
        {
            Vector4 white = Color.White.ToVector4();
            white.W = opacity;

            Color fadeColor = new Color(white);

            Texture2D tempTex = ResInterfaceTexture.getTexture(this.textureIndex);
            Rectangle tDestinationRect = new Rectangle();
            Vector2 settingSize = new Vector2(size.X, size.Y);
            // createRectangle fills tDestinationRect in place; the aspect flag is passed through
            // to it.
            createRectangle(position, settingSize, aspectRatioMatters, ref tDestinationRect);
            Vector2 preferedSize = new Vector2(size.X * Camera.iCamera.viewportWidth, size.Y * Camera.iCamera.viewportHeight);
            // If keeping the aspect ratio made the rectangle smaller than the entry's pixel size,
            // it is shifted by half the leftover space on each axis to center it. Example:
            // preferred width 600 px and rectangle width 400 px give X += 100.
            if (aspectRatioMatters)
            {
                if (preferedSize.X > tDestinationRect.Width)
                    tDestinationRect.X += ((int)preferedSize.X - tDestinationRect.Width) >> 1;
                if (preferedSize.Y > tDestinationRect.Height)
                    tDestinationRect.Y += ((int)preferedSize.Y - tDestinationRect.Height) >> 1;
            }
            drawTex(tempTex, textureRectangle, tDestinationRect, fadeColor, spriteBatch);
        }
    }
}
