/*
 * Static helpers around XNA gamer services for the controlling gamer, whose index comes from
 * TConfiguration.getControllingGamerIndex, with -1 meaning none. Every call into gamer services is
 * wrapped so that failures fall back to null, false or no change. Presence is chosen from which of
 * GameApp's client, replay and server objects exist.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    internal class GamerServicesHelper
    {
        private const GamerPresenceMode PRESENCE_NO_GAME = (GamerPresenceMode)46;
        private const GamerPresenceMode PRESENCE_HOSTED_GAME = (GamerPresenceMode)9;
        private const GamerPresenceMode PRESENCE_LINK_GAME = (GamerPresenceMode)16;
        private const GamerPresenceMode PRESENCE_REPLAY = (GamerPresenceMode)21;

        /// <summary>
        /// Opens sign-in for one player pane without requiring an online profile. It is skipped
        /// while the guide is already open, and failures are ignored.
        /// </summary>
        public static void ShowGuideSignIn()
        {
            try
            {
                if (!Guide.IsVisible)
                {
                    Guide.ShowSignIn(1, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when there is no controlling gamer or the lookup throws.
        /// </summary>
        public static GamerPrivileges getControllingGamerPrivileges()
        {
            try
            {
                int gamerIndex = TConfiguration.getControllingGamerIndex();
                if (gamerIndex != -1)
                {
                    return Gamer.SignedInGamers[gamerIndex].Privileges;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// False when there is no controlling gamer, the gamer is only signed in locally, or the
        /// lookup throws.
        /// </summary>
        public static bool controllingGamerSignedInToLive()
        {
            try
            {
                int gamerIndex = TConfiguration.getControllingGamerIndex();
                if (gamerIndex != -1 && Gamer.SignedInGamers[gamerIndex].IsSignedInToLive)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Sets the mode and its value together. Without a controlling gamer nothing changes, and
        /// errors are ignored.
        /// </summary>
        private static void setControllingGamerPresence(GamerPresenceMode mode, int value)
        {
            try
            {
                int gamerIndex = TConfiguration.getControllingGamerIndex();
                if (gamerIndex != -1)
                {
                    Gamer.SignedInGamers[gamerIndex].Presence.PresenceMode = mode;
                    Gamer.SignedInGamers[gamerIndex].Presence.PresenceValue = value;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// No client means no game. A client without a replay reports hosted when a server runs,
        /// link when the game type is a link connection, and hosted otherwise. A replay reports
        /// replay. Every in-game mode passes the current map index as the value.
        /// </summary>
        public static void setControllingGamerPresence()
        {
            if (GameApp.iGameClient == null)
            {
                setControllingGamerPresence(PRESENCE_NO_GAME, 0);
                return;
            }

            if (GameApp.iGameReplay == null)
            {
                if (GameApp.iGameServer != null)
                {
                    setControllingGamerPresence(PRESENCE_HOSTED_GAME, TConfiguration.mapToPlay);
                    return;
                }
                if (TConfiguration.gameType == TConfiguration.GAMETYPE.GAMETYPE360_LINKCONNECTION)
                {
                    setControllingGamerPresence(PRESENCE_LINK_GAME, TConfiguration.mapToPlay);
                    return;
                }
                setControllingGamerPresence(PRESENCE_HOSTED_GAME, TConfiguration.mapToPlay);
                return;
            }

            setControllingGamerPresence(PRESENCE_REPLAY, TConfiguration.mapToPlay);
        }

        /// <summary>
        /// True only when a controlling pad index is set, that pad is connected, and a controlling
        /// gamer index exists.
        /// </summary>
        public static bool controllingGamerConnectedAndLoggedIn()
        {
            bool connected = false;
            if (TConfiguration.controllingPlayerGamePadIndex != -1)
            {
                if (GamePad.GetState((PlayerIndex)TConfiguration.controllingPlayerGamePadIndex).IsConnected &&
                    TConfiguration.getControllingGamerIndex() != -1)
                {
                    connected = true;
                }
            }
            return connected;
        }
    }
}
