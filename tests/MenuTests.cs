/*
 * Drives the menus with presses on the virtual pad and checks menu ids, configuration statics,
 * message-box text and game state. Most tests begin with StartAtMainMenu, which restarts the
 * program so statics start from their defaults, then presses Start to reach the main menu.
 * Navigation depends on the order of entries in each menu, and every Press spans at least 650 ms,
 * so a menu change has finished before the next check. The trial test expects Guide to report
 * trial mode; the create-game test turns simulated trial mode off and turns it back on in finally.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace SelroBex.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        readonly GameFixture f;

        public MenuTests(GameFixture fixture)
        {
            f = fixture;
        }

        int CurrentMenu()
        {
            return GameApp.iMenu.getCurrentMenu();
        }

        /// <summary>
        /// Returns null when no message box is active; otherwise the private message lines are read
        /// by reflection and joined with spaces, so a message wrapped over several lines compares
        /// as one string.
        /// </summary>
        string MessageBoxText()
        {
            if (!GameApp.iMenu.messageBox.isActive())
                return null;
            IList lines = (IList)typeof(MenuEntryMessageBox).GetField("messageStrings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameApp.iMenu.messageBox);
            return string.Join(" ", lines.Cast<MessageBoxString>().Select(l => l.str));
        }

        void StartAtMainMenu()
        {
            f.Restart();
            f.Press(Buttons.Start);
        }

        /// <summary>
        /// Expects menu id 4 right after a game starts, then waits up to 1200 frames for the menus
        /// to close and checks that a game client exists.
        /// </summary>
        void PlayUntilLoaded()
        {
            Assert.Equal(4, CurrentMenu());
            Assert.True(f.FramesUntil(() => !GameApp.iMenu.menuShown, 1200));
            Assert.NotNull(GameApp.iGameClient);
        }

        [Fact]
        public void ProgramStartsWithLoadingThenPressStart()
        {
            Assert.Equal("Avatar Arena Action", f.Game.Window.Title);
            // Checks the values Start recorded for the GameApp the fixture currently holds.
            Assert.True(f.LoadingShownFirst);
            Assert.Equal(GameApp.MENU_ID_START, f.MenuAtStart);
        }

        [Fact]
        public void PressStartPicksThePadAndOpensTheMainMenu()
        {
            // After a restart, loading has completed and no pad controls the game yet (-1); A does
            // not leave the start screen, while Start picks the virtual pad, index 0.
            f.Restart();
            Assert.True(GameApp.initLoadCompleted);
            Assert.Equal(-1, TConfiguration.controllingPlayerGamePadIndex);
            f.Press(Buttons.A);
            Assert.Equal(GameApp.MENU_ID_START, CurrentMenu());
            f.Press(Buttons.Start);
            Assert.Equal(0, TConfiguration.controllingPlayerGamePadIndex);
            Assert.Equal(TConfiguration.MENUID_MAIN, CurrentMenu());
        }

        [Fact]
        public void LosingTheControllingPadReturnsToPressStart()
        {
            StartAtMainMenu();
            // The detached pad reports its removal through SDL; three frames are enough for the
            // game to drop back to the start screen.
            f.Unplug();
            f.Frames(3);
            Assert.Equal(-1, TConfiguration.controllingPlayerGamePadIndex);
            Assert.Equal(GameApp.MENU_ID_START, CurrentMenu());
            // Restarting gives later tests a new, attached pad.
            f.Restart();
        }

        [Fact]
        public void OptionsAreKeptForTheProfileAfterExitAndRestart()
        {
            StartAtMainMenu();
            float speed = TConfiguration.playerRotationSpeedX;
            // Three downs reach the entry that opens the options menu, whose first entry opens
            // control options; one Right raises the rotation speed by 0.05, compared to 3 decimal
            // places.
            f.Press(Buttons.DPadDown); f.Press(Buttons.DPadDown); f.Press(Buttons.DPadDown);
            f.Press(Buttons.A);
            Assert.Equal(TConfiguration.MENUID_OPTIONS, CurrentMenu());
            f.Press(Buttons.A);
            Assert.Equal(TConfiguration.MENUID_CONTROLOPTIONS, CurrentMenu());
            f.Press(Buttons.DPadRight);
            Assert.Equal(speed + 0.05f, TConfiguration.playerRotationSpeedX, 3);
            f.Press(Buttons.B);
            Assert.Equal(TConfiguration.MENUID_OPTIONS, CurrentMenu());
            f.Press(Buttons.B);
            Assert.Equal(TConfiguration.MENUID_MAIN, CurrentMenu());

            bool exiting = false;
            // Up and then A held for a single frame select an entry that raises the Exiting event.
            f.Game.Exiting += (s, e) => exiting = true;
            f.Press(Buttons.DPadUp);
            f.Hold(Buttons.A);
            f.Frames(1);
            Assert.True(exiting);

            f.Restart();
            // Restart sets the static back to its default.
            Assert.Equal(speed, TConfiguration.playerRotationSpeedX, 3);
            f.Press(Buttons.Start);
            // Pressing Start at the start screen brings back the value saved for the profile
            // before the restart, from the storage folder kept across restarts.
            Assert.Equal(speed + 0.05f, TConfiguration.playerRotationSpeedX, 3);
        }

        [Fact]
        public void TrialOffersTheDemoAndRefusesJoinReplaysAndNetwork()
        {
            StartAtMainMenu();
            Assert.True(Guide.IsTrialMode);
            // Each refused entry shows its demo message, and the following A dismisses the box
            // before the next move.
            f.Press(Buttons.DPadDown);
            f.Press(Buttons.A);
            Assert.Equal("Multiplayer sessions are not available when the game is running in demo mode", MessageBoxText());
            f.Press(Buttons.A);
            f.Press(Buttons.DPadDown);
            f.Press(Buttons.A);
            Assert.Equal("Replays are not available when the game is running in demo mode", MessageBoxText());
            f.Press(Buttons.A);
            f.Press(Buttons.DPadDown);
            f.Press(Buttons.A);
            f.Press(Buttons.DPadDown);
            f.Press(Buttons.A);
            Assert.Equal("Network options are not available when the game is running in demo mode", MessageBoxText());
            f.Press(Buttons.A);
            f.Press(Buttons.B);
            Assert.Equal(TConfiguration.MENUID_MAIN, CurrentMenu());

            // In trial mode the main menu's first entry opens the demo teaser, whose A starts a
            // single-player game with 8 players on map 2.
            f.Press(Buttons.A);
            Assert.Equal(GameApp.MENU_ID_DEMO_TEASER, CurrentMenu());
            f.Press(Buttons.A);
            Assert.True(GameApp.gameRunning);
            Assert.Equal(TConfiguration.GAME_TYPE_SINGLEPLAYER, TConfiguration.gameType);
            Assert.Equal(8, TConfiguration.numPlayers);
            Assert.Equal(2, TConfiguration.mapToPlay);
            PlayUntilLoaded();
            f.Run(GameApp.terminateGame);
        }

        [Fact]
        public void CreateGameRunsASinglePlayerGameWithTheIngameMenu()
        {
            StartAtMainMenu();
            // Turning simulated trial mode off unlocks Create Game; the finally block turns it
            // back on for the tests that expect trial mode.
            Guide.SimulateTrialMode = false;
            try
            {
                f.Press(Buttons.A);
                Assert.Equal(TConfiguration.MENUID_GAMECREATE, CurrentMenu());
                // These presses change settings on the create-game rows; the asserts that follow
                // pin the results: single player, map 2 and 3 players, with a server created.
                f.Press(Buttons.DPadRight);
                f.Press(Buttons.DPadDown);
                f.Press(Buttons.DPadLeft);
                f.Press(Buttons.DPadDown);
                Assert.Equal(TConfiguration.GAME_TYPE_SINGLEPLAYER, TConfiguration.gameType);
                f.Press(Buttons.DPadDown);
                f.Press(Buttons.A);
                Assert.Equal(2, TConfiguration.mapToPlay);
                Assert.Equal(3, TConfiguration.numPlayers);
                Assert.NotNull(GameApp.iGameServer);
                PlayUntilLoaded();

                // Start joins the game, Back opens the in-game menu
                f.Press(Buttons.Start);
                Assert.False(GameApp.iGameClient.doObserveGame);
                f.Press(Buttons.Back);
                Assert.True(GameApp.iMenu.menuShown);
                Assert.Equal(GameApp.MENU_ID_INGAME, CurrentMenu());
                // A on the in-game menu's first entry closes the menu.
                f.Press(Buttons.A);
                Assert.False(GameApp.iMenu.menuShown);

                f.Press(Buttons.Back);
                // Back, Down and A choose observing, which also closes the menu.
                f.Press(Buttons.DPadDown);
                f.Press(Buttons.A);
                Assert.True(GameApp.iGameClient.doObserveGame);
                Assert.False(GameApp.iMenu.menuShown);

                // invite is not offered in a local game: down goes from observe to controls
                f.Press(Buttons.Back);
                f.Press(Buttons.DPadDown);
                f.Press(Buttons.DPadDown);
                f.Press(Buttons.A);
                Assert.Equal(GameApp.MENU_ID_INGAME_CONFIG, CurrentMenu());
                f.Press(Buttons.B);
                Assert.Equal(GameApp.MENU_ID_INGAME, CurrentMenu());

                // The entry reached with Up ends the game: the server is cleared and the main menu
                // returns.
                f.Press(Buttons.DPadUp);
                f.Press(Buttons.A);
                Assert.False(GameApp.gameRunning);
                Assert.Null(GameApp.iGameServer);
                Assert.Equal(TConfiguration.MENUID_MAIN, CurrentMenu());
            }
            finally
            {
                Guide.SimulateTrialMode = true;
            }
        }
    }
}
