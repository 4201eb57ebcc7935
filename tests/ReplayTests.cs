/*
 * Drives the replay feature through the menus of the running game. Record plays one short
 * single-player game with net-data recording switched on and keeps the bytes of
 * GameClient.recorderWriter in a static field, which later tests reuse unless SavesTheRecordedGame
 * clears it first. Frames parses that [int32 length][bit packet] stream into frame packets with
 * their ticks, so recordings can be cut at a frame's end or partway into a packet. Each test
 * starts without the replay folder under the fixture's storage path, and Dispose puts back the
 * storage variable and trial-mode simulation that tests change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace SelroBex.Tests
{
    [Collection("Game")]
    public class ReplayTests : IDisposable
    {
        /// <summary>
        /// Static because xUnit makes a new instance for each test; this lets one recorded game
        /// serve several tests.
        /// </summary>
        static byte[] recording;
        readonly GameFixture f;
        readonly string container;

        public ReplayTests(GameFixture fixture)
        {
            f = fixture;
            // Trial mode is off while a test runs; Dispose switches it back on.
            Guide.SimulateTrialMode = false;
            if (TConfiguration.controllingPlayerGamePadIndex == -1)
            {
                f.Run(() => GameApp.iMenu.forceAndShowMenu(GameApp.MENU_ID_START));
                f.Press(Buttons.Start);
                f.Frames(40);
            }
            // Deleting the folder ensures every test sees only the replays it stores itself.
            container = Path.Combine(f.StoragePath, Common.replay_container_name);
            if (Directory.Exists(container))
                Directory.Delete(container, true);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("AVATARARENA_STORAGE", f.StoragePath);
            Guide.SimulateTrialMode = true;
        }

        void Store(string name, byte[] data)
        {
            Directory.CreateDirectory(container);
            File.WriteAllBytes(Path.Combine(container, name), data);
        }

        // a short single-player game, recorded after switching recording on in the network options
        byte[] Record()
        {
            if (recording != null)
                return recording;
            f.Run(() =>
            {
                // Recording is set to false first; selecting the entry is the step that switches
                // it on, as the comment above describes.
                TConfiguration.doRecordNetdata = false;
                new MenuEntryRecordNetdata(0, 0, 1, 1, GameApp.iMenu).selectPressed();
                TConfiguration.gameType = TConfiguration.GAME_TYPE_SINGLEPLAYER;
                TConfiguration.numPlayers = 2;
                TConfiguration.mapToPlay = 1;
                GameApp.iMenu.forceAndShowMenu(GameApp.MENU_ID_MAIN_CREATE);
                new MenuEntryStartGame(0, 0, 1, 1, GameApp.iMenu).selectPressed();
            });
            // The menu hides once the game has started; up to 1200 frames are allowed for that.
            Assert.True(f.FramesUntil(() => !GameApp.iMenu.menuShown, 1200));
            Stopwatch played = Stopwatch.StartNew();
            // About 3 seconds of wall-clock play; the frame count is only an upper bound.
            f.FramesUntil(() => played.ElapsedMilliseconds > 3000, 100000);
            Assert.True(GameApp.gameRunning);
            f.Run(GameApp.terminateGame);
            // Only the bytes up to the writer's position belong to the recording.
            recording = GameClient.recorderWriter.getBytes()[..GameClient.recorderWriter.getPosition()];
            return recording;
        }

        // each frame packet (type 8) of a [length][packet] stream: its server tick and where it ends; throws unless the packets fill the stream
        static List<(uint tick, int end)> Frames(byte[] data)
        {
            Reader reader = new Reader(data, data.Length);
            List<(uint, int)> frames = new List<(uint, int)>();
            while (!reader.isEOF())
            {
                int size = reader.readInt();
                int start = reader.getPosition();
                // A declared size that runs past the array throws, so a cut-off stream fails
                // instead of being read beyond its end.
                if (start + size > data.Length)
                    throw new EndOfStreamException();
                reader.beginReadBits();
                // Type 8 in the first 4 bits marks a frame packet, followed by its 32-bit tick.
                if (reader.readBitUnsignedValue(4) == 8)
                    frames.Add((reader.readBitUnsignedValue(32), start + size));
                // Jumps to the next length prefix however many bits were read, which also leaves
                // the bit section.
                reader.setPosition(start + size);
            }
            return frames;
        }

        // Replays -> Stored Replays
        MenuGameReplayList List()
        {
            f.Run(() =>
            {
                GameApp.iMenu.forceAndShowMenu(GameApp.MENU_ID_MAIN_REPLAYS);
                new MenuEntryChangeMenuAsync(0, 0, 1, 1, "Stored Replays", TConfiguration.MENUID_STOREDREPLAYS, GameApp.iMenu).selectPressed();
            });
            // The menu change is asynchronous: wait up to 300 frames for the menu, then 40 more so
            // the list is filled.
            Assert.True(f.FramesUntil(() => GameApp.iMenu.getCurrentMenu() == TConfiguration.MENUID_STOREDREPLAYS, 300));
            f.Frames(40);
            return (MenuGameReplayList)GameApp.iMenu.getMenu(TConfiguration.MENUID_STOREDREPLAYS);
        }

        [Fact]
        public void SavesTheRecordedGame()
        {
            // Cleared so that this test records a fresh game rather than reusing a cached one.
            recording = null;
            byte[] data = Record();
            f.Run(() =>
            {
                MenuEntrySaveReplay save = new MenuEntrySaveReplay(0, 0, 1, 1, GameApp.iMenu);
                // After menuActivated the entry must be selectable, because a recording exists.
                save.menuActivated();
                Assert.True(save.selectable);
                save.selectPressed();
            });

            // The folder must hold exactly one file, byte-identical to the recording.
            byte[] saved = File.ReadAllBytes(Assert.Single(Directory.GetFiles(container)));
            Assert.Equal(data, saved);
            // the server's packets: MapInit (2) of map 1 first, then its frames
            Reader first = new Reader(saved, saved.Length);
            first.readInt();
            first.beginReadBits();
            Assert.Equal(2u, first.readBitUnsignedValue(4));
            first.readBitUnsignedValue(32);
            // Record plays map 1, so the MapInit packet carries 1 in its 8-bit field after the
            // skipped 32 bits.
            Assert.Equal(1u, first.readBitUnsignedValue(8));
            Assert.True(Frames(saved).Count > 10);
        }

        [Fact]
        public void ViewsAStoredReplayInTheObserverView()
        {
            // the first 30 frames of the recorded game
            byte[] data = Record();
            // Cuts right after the 30th frame packet, so the stored replay ends cleanly.
            var frames = Frames(data).GetRange(0, 30);
            Store("game", data[..frames[29].end]);
            // Set to another map so the later check shows the replay switched the map to 1 from
            // the recording.
            TConfiguration.mapToPlay = 5;

            MenuGameReplayList list = List();
            Assert.Equal("game", Assert.Single(list.replayInfoList).filename);
            Stopwatch sw = Stopwatch.StartNew();
            // Index 0 selects the only stored replay.
            f.Run(() => new MenuEntryGameReplay(0, 0, 1, 1, 0, list, GameApp.iMenu).selectPressed());
            GameReplay replay = GameApp.iGameReplay;
            Assert.True(f.FramesUntil(() => !GameApp.iMenu.menuShown, 1200));
            f.Frames(5);
            Assert.Equal(1, TConfiguration.mapToPlay);
            UserViewData view = (UserViewData)typeof(GameClient).GetField("userViewData", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameApp.iGameClient);
            Assert.True(view.isReplayObserver && view.isObserver);

            Assert.True(f.FramesUntil(() => !GameApp.gameRunning, 3600));
            Assert.Equal("ended", replay.last_error_message);
            // the recorded timing, then 5 s at the end
            Assert.True(sw.ElapsedMilliseconds >= frames[29].tick - frames[0].tick + 5000 - 50);
        }

        [Fact]
        public void RenamesAndDeletesFromTheList()
        {
            // Four files of 3 bytes each; the list needs only their names.
            foreach (string n in new[] { "a", "b", "c", "d" })
                Store(n, new byte[] { 1, 2, 3 });
            MenuGameReplayList list = List();
            Assert.Equal(4, list.replayInfoList.Count);
            // the second page holds the fourth replay alone
            MenuEntryGameReplay entry = new MenuEntryGameReplay(0, 0, 1, 1, 0, list, GameApp.iMenu);
            entry.rightPressed();
            string name = list.replayInfoList[3].filename;

            // the old name answered leaves the replay as it was; a new one renames it
            Guide.SimulatedKeyboardInput = name;
            // The simulated keyboard answers the rename prompt; it is reset in finally so a
            // failure cannot leave input for later tests.
            try { f.Run(entry.alt2Pressed); } finally { Guide.SimulatedKeyboardInput = null; }
            Assert.Equal(3, File.ReadAllBytes(Path.Combine(container, name)).Length);
            Guide.SimulatedKeyboardInput = "renamed";
            try { f.Run(entry.alt2Pressed); } finally { Guide.SimulatedKeyboardInput = null; }
            Assert.False(File.Exists(Path.Combine(container, name)));
            Assert.Equal(3, File.ReadAllBytes(Path.Combine(container, "renamed")).Length);
            // One frame lets the list refresh before the fourth entry's name is read again.
            f.Frames(1);
            name = list.replayInfoList[3].filename;

            // alt1Pressed deletes the replay. After the refresh, 3 remain and the offset returns
            // to 0, since the second page would be empty.
            f.Run(entry.alt1Pressed);
            Assert.False(File.Exists(Path.Combine(container, name)));
            f.Frames(1);
            Assert.Equal(3, list.replayInfoList.Count);
            Assert.Equal(0, list.replayListOffset);
        }

        [Fact]
        public void WithoutStorageSaveAndListReportAndReturnToReplays()
        {
            // A plain file at the storage path, so no storage folder can be used there.
            string blocker = Path.Combine(f.StoragePath, "not-a-folder");
            File.WriteAllText(blocker, "");
            Environment.SetEnvironmentVariable("AVATARARENA_STORAGE", blocker);
            MenuWaitForAsyncResult wait = (MenuWaitForAsyncResult)GameApp.iMenu.getMenu(GameApp.MENU_ID_ASYNC_DIALOG);
            f.Run(() =>
            {
                GameApp.iMenu.forceAndShowMenu(GameApp.MENU_ID_MAIN_REPLAYS);
                // One int in the recorder gives the save entry something to save.
                GameClient.recorderWriter.reset();
                GameClient.recorderWriter.writeInt(0);
                new MenuEntrySaveReplay(0, 0, 1, 1, GameApp.iMenu).selectPressed();
                Assert.True(GameApp.iMenu.messageBox.isActive());
                // A message box is shown, and the async dialog's target is the Replays menu, where
                // its return leads.
                Assert.Equal(GameApp.MENU_ID_MAIN_REPLAYS, wait.targetMenuId);
                GameApp.iMenu.messageBox.selectPressed();

                new MenuEntryChangeMenuAsync(0, 0, 1, 1, "Stored Replays", TConfiguration.MENUID_STOREDREPLAYS, GameApp.iMenu).selectPressed();
                Assert.True(GameApp.iMenu.messageBox.isActive());
                Assert.Equal(GameApp.MENU_ID_MAIN_REPLAYS, wait.targetMenuId);
                GameApp.iMenu.messageBox.selectPressed();
            });
            // Dispose sets the storage variable back to the fixture's path.
            File.Delete(blocker);
        }

        [Fact]
        public void WithoutRecordingSaveIsPassedOver()
        {
            f.Run(() =>
            {
                GameClient.recorderWriter.reset();
                MenuFrame replays = GameApp.iMenu.getMenu(GameApp.MENU_ID_MAIN_REPLAYS);
                GameApp.iMenu.forceAndShowMenu(GameApp.MENU_ID_MAIN_REPLAYS);
                // With the recorder empty, a down press and a select from the Replays menu end on
                // the main menu and create no replay folder.
                replays.update(0, new MenuButtons { downPressed = true });
                replays.update(0, new MenuButtons { selectPressed = true });
            });
            Assert.Equal(TConfiguration.MENUID_MAIN, GameApp.iMenu.getCurrentMenu());
            Assert.False(Directory.Exists(container));
        }

        [Fact]
        public void CutOffReplayStopsWithItsError()
        {
            byte[] data = Record();
            // Keeps the 4-byte length prefix and half of the first packet's declared length, so
            // the first packet is cut off.
            Store("cut", data[..(4 + BitConverter.ToInt32(data, 0) / 2)]);

            MenuGameReplayList list = List();
            f.Run(() => new MenuEntryGameReplay(0, 0, 1, 1, 0, list, GameApp.iMenu).selectPressed());
            GameReplay replay = GameApp.iGameReplay;
            Assert.True(f.FramesUntil(() => !GameApp.gameRunning, 600));
            // The replay stops with an error rather than ending normally.
            Assert.NotEqual("ended", replay.last_error_message);
        }
    }
}
