/*
 * Draws fixed text in a fixed colour, both given at construction, with no input handling of its
 * own.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuEntryStaticString : MenuEntryBase
    {

        Color textcolor;
        string text;

        public MenuEntryStaticString(float x, float y, float w, float h, string t, Color color, Menu menu)
            :
            base(x, y, w, h, true, true, false, menu)
        {
            text = t;
            textcolor = color;            
        }


        public override void drawText(float opacity, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {

            Vector4 v;

            v = textcolor.ToVector4();
            // Only the alpha is overridden by the menu opacity, so any alpha in the stored colour
            // has no effect.
            v.W = opacity;
            Color col = new Color(v);

            drawString(text, col, spriteBatch);

        }

    }
}
