/*
 * A non-interactive menu row with a square icon on its left and a text label filling the remaining
 * width, both faded by the given opacity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    public class MenuEntryStaticLabel : MenuEntryBase
    {
        string text;
        int textureIndex;
        Rectangle textureRectangle;

        //used in constructor of MenuEntryBase
        public MenuEntryStaticLabel(float x, float y, float w, float h, int texIndex, Rectangle texRectangle, string t, Menu menu)
            : base(x, y, w, h, true, false, false, menu)
        {
            this.text = t;
            this.textureIndex = texIndex;
            this.textureRectangle = texRectangle;
        }

        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            Vector4 white = Color.White.ToVector4();
            white.W = opacity;

            Color fadeColor = new Color(white);

            Texture2D tempTex = ResInterfaceTexture.getTexture(this.textureIndex);
            Rectangle tDestinationRect = new Rectangle();
            // The icon area is size.Y by size.Y with the aspect flag set, giving a square as tall
            // as the row.
            Vector2 settingSize = new Vector2(size.Y, size.Y);
            createRectangle(position, settingSize, true, ref tDestinationRect);
            drawTex(tempTex, textureRectangle, tDestinationRect, fadeColor, spriteBatch);
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Vector4 white = Color.White.ToVector4();
            white.W = opacity;

            Color fadeColor = new Color(white);
            
            float aspectRatio = (float)Camera.iCamera.viewportWidth / (float)Camera.iCamera.viewportHeight;
            Vector2 tempPos = position;
            // size.Y is a fraction of screen height; dividing by width/height converts it to the
            // same distance as a fraction of screen width. Example: h = 0.05 at 16:9 moves the
            // text about 0.028 to the right and narrows it by the same amount, so it starts just
            // past the icon.
            tempPos.X += size.Y / aspectRatio;
            Vector2 tempSize = size;
            tempSize.X -= size.Y / aspectRatio;
            drawString(text, fadeColor, spriteBatch, tempPos, tempSize);
        }
    }
}
