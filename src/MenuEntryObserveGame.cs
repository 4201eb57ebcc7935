/*
 * Lets the player watch the running game instead of playing. The entry is selectable only while a
 * game runs, and selecting it sets the current client's doObserveGame flag and hides the menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    //Menu entry for watching the game without playing; Start ends it
    public class MenuEntryObserveGame : MenuEntryBase
    {
        private string observeString = "Observe Game";

        public MenuEntryObserveGame(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            helpString = "Watch the game without taking part. Press Start to join the game again.";
        }

        public override void update(int ms)
        {
            selectable = GameApp.gameRunning;
            base.update(ms);
        }

        public override void selectPressed()
        {
            GameClient client = GameApp.iGameClient;
            // With no client, nothing happens and the menu stays open.
            if (client != null)
            {
                client.doObserveGame = true;
                menu.menuShown = false;
            }
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            drawString(observeString, getSelectSwitchColor(opacity), spriteBatch);
        }
    }
}
