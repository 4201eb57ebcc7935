/*
 * Starts a game of the configured type after checking trial mode and the controlling gamer's
 * profile. In trial mode only single-player is allowed. Multiplayer create or connect needs LIVE
 * sign-in, and any type other than single-player needs online-session privileges. When every check
 * passes, the game starts without a network session and the menu switches to frame 4, MenuLoading.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;


namespace SelroBex
{
    public class MenuEntryStartGame : MenuEntryBase
    {
        private string startGameString = "Start";

        public MenuEntryStartGame(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
        }

        public override void selectPressed()
        {
            if (Guide.IsTrialMode)
            {
                if (TConfiguration.gameType != GameApp.type_sp)
                {
                    this.menu.showMessageBoxError("Only Singleplayer games can be created when the game is running in trial mode");
                    return;
                }
            }

            if ((TConfiguration.gameType == GameApp.type_mp_connect) || (TConfiguration.gameType == GameApp.type_mp_create))
            {
                if (GamerServicesHelper.controllingGamerSignedInToLive() == false)
                {
                    this.menu.showMessageBoxError("You must be signed in to an online profile to create global multiplayer sessions");
                    return;
                }
            }

            // Privileges are fetched for every type but checked only for non-single-player games.
            // A null result counts as refused.
            GamerPrivileges gpTmp = GamerServicesHelper.getControllingGamerPrivileges();
            // check for single player but not for create / activate
            if (TConfiguration.gameType != GameApp.type_sp)
            {
                if (gpTmp == null || gpTmp.AllowOnlineSessions == false)
                {
                    this.menu.showMessageBoxError("Your current profile settings don't allow multiplayer sessions");
                    return;
                }
            }
            // The first failing check above shows its error and returns before this point, so the
            // game starts only when all of them pass.
            GameApp.startGame(null, null);
            this.menu.changeMenu(4);
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            drawString(startGameString, textColor, spriteBatch);
        }
    }
}
