/*
 * Spin box that cycles the shared TConfiguration.gameType through GAME_TYPE_START to GAME_TYPE_MAX
 * - 1, wrapping at both ends, and draws the name of the chosen type. The same class serves both
 * the create and the join menus. When joining, the forCreateGame flag makes validateGameType
 * reject offline practice and private games, and every step keeps moving until it lands on an
 * accepted type. Activation also moves an invalid stored value forward before the base activation
 * runs.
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
    //Menu entry spin box for game type
    public class MenuEntryGameType : MenuEntryBase
    {
        /// <summary>
        /// Set once in the constructor; false marks a join menu, which narrows the types
        /// validateGameType accepts.
        /// </summary>
        private bool forCreateGame = true;
        private string unknownString = "Unknown";
        private string singleplayerString = "Offline Practice";
        private string multiplayerSystemLinkString = "System Link";
        private string multiplayerPrivateString = "Private Multiplayer";
        private string multiplayerPublicString = "Public Multiplayer";

        public MenuEntryGameType(float x, float y, float w, float h, bool isForCreateGame, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            forCreateGame = isForCreateGame;
            helpString = multiplayerPublicString + ":\r\nMultiplayer game which can be listed as a result of a global search for running multiplayer games.\r\n\r\n" + multiplayerPrivateString + ":\r\nMultiplayer game which can only be joined by invitation.\r\n\r\n" + multiplayerSystemLinkString + ":\r\nMultiplayer game on a local network.\r\n\r\n" + singleplayerString + ":\r\nLocal game with bots.\r\n\r\n";
        }

        /// <summary>
        /// Returns false only for singleplayer or private while in join mode; every other value
        /// passes, including values that match none of the named constants.
        /// </summary>
        public bool validateGameType()
        {
            if (TConfiguration.gameType == TConfiguration.GAME_TYPE_SINGLEPLAYER || TConfiguration.gameType == TConfiguration.GAME_TYPE_MULTIPLAYER_PRIVATE)
            {
                //singleplayer offline game and private game can only be created, not joined
                if (!forCreateGame)
                {
                    return false;
                }
            }
            return true;
        }

        public override void menuActivated()
        {
            //make sure setting is valid if joining
            while (!validateGameType())
            {
                TConfiguration.gameType += 1;
                if (TConfiguration.gameType >= TConfiguration.GAME_TYPE_MAX)
                {
                    TConfiguration.gameType = TConfiguration.GAME_TYPE_START;
                }
            }
            base.menuActivated();
        }

        public override void leftPressed()
        {
            // The do-while always moves at least one step and then keeps moving past rejected
            // types; for example, one step down from GAME_TYPE_START wraps to GAME_TYPE_MAX - 1.
            do
            {
                TConfiguration.gameType -= 1;
                if (TConfiguration.gameType < TConfiguration.GAME_TYPE_START)
                {
                    TConfiguration.gameType = TConfiguration.GAME_TYPE_MAX - 1;
                }
            } while (!validateGameType());
        }
        public override void rightPressed()
        {
            do
            {
                TConfiguration.gameType += 1;
                if (TConfiguration.gameType >= TConfiguration.GAME_TYPE_MAX)
                {
                    TConfiguration.gameType = TConfiguration.GAME_TYPE_START;
                }
            } while (!validateGameType());
        }
        public override void selectPressed()
        {
            rightPressed();
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            //get color
            Color c=getSelectSwitchColor(opacity);
            //get game type name and draw it with the string and color
            //default
            string s=unknownString;
            switch (TConfiguration.gameType) 
            {
                case TConfiguration.GAME_TYPE_SINGLEPLAYER:
                    s = singleplayerString;
                    break;
                case TConfiguration.GAME_TYPE_MULTIPLAYER_SYSTEM_LINK:
                    s = multiplayerSystemLinkString;
                    break;
                case TConfiguration.GAME_TYPE_MULTIPLAYER_PRIVATE:
                    s = multiplayerPrivateString;
                    break;
                case TConfiguration.GAME_TYPE_MULTIPLAYER_PUBLIC:
                    s = multiplayerPublicString;
                    break;
            }
            drawString(s,c,spriteBatch);
        }
    }
}
