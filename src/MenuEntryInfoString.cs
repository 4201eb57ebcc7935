/*
 * A menu entry drawn only as an info icon; selecting it opens an information message box showing
 * the stored text.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class MenuEntryInfoString : MenuEntryBase
    {
        string text;

        public MenuEntryInfoString(float x, float y, float w, float h, string text, Menu menu)
            : base(x, y, w, h, true, false, true, menu)
        {
            this.text = text;
        }

        public override void selectPressed()
        {
            menu.showMessageBoxInfo(text);
        }

        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            // Overrides draw rather than drawText, so the entry shows only the icon and its text
            // appears only in the message box.
            drawTex(ResInterfaceTexture.getTexture(24), ResInterfaceTexture.menuInfoBlipRectangle, getSelectSwitchColor(opacity), spriteBatch);
        }
    }
}
