/*
 * Lets the player pick Invite Friend only while a created or joined multiplayer game is running.
 * When it cannot be selected, its label is drawn dimmed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    //Menu entry for inviting friends to a LIVE game
    public class MenuEntryInviteFriend : MenuEntryBase
    {
        private string inviteString = "Invite Friend";

        public MenuEntryInviteFriend(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
        }

        public override void update(int ms)
        {
            //only LIVE games take invites
            selectable = GameApp.gameRunning && (TConfiguration.gameType == GameApp.type_mp_create || TConfiguration.gameType == GameApp.type_mp_connect);
            base.update(ms);
        }

        public override void selectPressed()
        {
            // Selecting reports an error when the controlling gamer is not signed in to LIVE.
            if (GamerServicesHelper.controllingGamerSignedInToLive() == false)
            {
                menu.showMessageBoxError("You need to be signed in to LIVE to participate in multiplayer sessions");
            }
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color c = getSelectSwitchColor(opacity);
            if (!selectable)
            {
                // Halving green and blue shifts the colour toward red; for example, white
                // 255,255,255 becomes 255,127,127.
                c.G >>= 1;
                c.B >>= 1;
            }
            drawString(inviteString, c, spriteBatch);
        }
    }
}
