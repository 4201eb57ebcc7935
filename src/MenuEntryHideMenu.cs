/*
 * Hides the menu when selected by clearing menu.menuShown, and draws its label in the selection
 * colour.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    //Menu entry for returning to the game
    public class MenuEntryHideMenu : MenuEntryBase
    {
        private string returnString = "Return to Game";

        public MenuEntryHideMenu(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
        }

        public override void selectPressed()
        {
            // Only hides the menu; nothing else about the game is changed here.
            menu.menuShown = false;
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            drawString(returnString, getSelectSwitchColor(opacity), spriteBatch);
        }
    }
}
