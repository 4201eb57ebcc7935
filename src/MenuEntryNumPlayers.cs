/*
 * Edits the shared TConfiguration.numPlayers, cycling it through 2..MAX_PLAYERS with wrap-around
 * at both ends, and draws the value after a fixed label.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuEntryNumPlayers : MenuEntryBase
    {

        string numPlayersString = "Players (2-8): ";

        public MenuEntryNumPlayers(float x, float y, float w, float h, Menu menu)
            :
            base(x, y, w, h, true, true, true, menu)
        {
            helpString = "Maximum number of players in the game.";
        }


        public override void leftPressed()
        {
            // Going below the minimum of 2 wraps to MAX_PLAYERS, so 2 steps to MAX_PLAYERS and
            // never to 1.
            TConfiguration.numPlayers--;
            if (TConfiguration.numPlayers < 2)
            {
                TConfiguration.numPlayers = TConfiguration.MAX_PLAYERS;
            }
        }

        public override void rightPressed()
        {
            TConfiguration.numPlayers++;
            if (TConfiguration.numPlayers > TConfiguration.MAX_PLAYERS)
            {
                TConfiguration.numPlayers = 2;
            }

        }

        /// <summary>
        /// Select advances the count just as right does.
        /// </summary>
        public override void selectPressed()
        {
            TConfiguration.numPlayers++;
            if (TConfiguration.numPlayers > TConfiguration.MAX_PLAYERS)
            {
                TConfiguration.numPlayers = 2;
            }
        }

        public override void drawText(float opacity, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            Color textColor;
            string str;

            textColor = getSelectSwitchColor(opacity);




            // With numPlayers at 4 this draws "Players (2-8): 4"; the range in the label is
            // literal text and does not read MAX_PLAYERS.
            str = numPlayersString + TConfiguration.numPlayers.ToString();

            drawString(str , textColor, spriteBatch);
        }
    }
}
