/*
 * Menu entry that shows a fixed "Exit" label and quits the game when selected.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
#endregion

namespace SelroBex
{
    //Menu entry for exitting
    public class MenuEntryExit : MenuEntryBase
    {
        private string exitString = "Exit";
        
        public MenuEntryExit(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
        }

        /// <summary>
        /// Only select acts here; left and right are not overridden, so they keep whatever
        /// MenuEntryBase does with them.
        /// </summary>
        public override void selectPressed()
        {
            //exit game
            GameApp.exit();
        }

        /// <summary>
        /// The label is constant, so only the color from getSelectSwitchColor changes between
        /// frames.
        /// </summary>
        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            //get color
            Color c=getSelectSwitchColor(opacity);
            //draw it with the string and color
            drawString(exitString, c, spriteBatch);
        }
    }
}
