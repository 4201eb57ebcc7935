#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
#endregion

namespace SelroBex
{
    //Menu entry for leaving games
    public class MenuEntryLeaveGame : MenuEntryBase
    {
        private string exitString = "Leave Current Game";
        
        public MenuEntryLeaveGame(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
        }

        /// <summary>
        /// Selectable is recomputed every update, so the entry becomes selectable as soon as a game
        /// runs and stops being selectable when it ends.
        /// </summary>
        public override void update(int ms)
        {
            //only selectable if a game is actually running
            selectable = GameApp.gameRunning;
            //update
            base.update(ms);
        }

        //end game
        public override void selectPressed()
        {
            //end if game running
            if (GameApp.gameRunning)
            {
                GameApp.terminateGame();
            }
        }

        //draw it with the string and color
        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            //default: selected
            Color c = getSelectSwitchColor(opacity);
            if (!GameApp.gameRunning)
            {
                // not running, darken it
                c.G >>= 1;
                c.B >>= 1;
                drawString(exitString, c, spriteBatch);
            }
            else
            {
                drawString(exitString, c, spriteBatch);
            }
        }
    }
}
