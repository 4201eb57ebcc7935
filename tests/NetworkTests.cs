/*
 * Exercises System Link play through the framework's NetworkSession, with this one process acting
 * as host, joiner or both. Private fields of the server, clients and menus are read by reflection
 * through Field. A game hosted through HostSystemLinkGame runs on the fixture's game thread, while
 * extra GameClient objects made here are advanced by Play, which calls calculateFrame on one of
 * them before each fixture frame. Arrived pumps a session's Update until data shows up, since the
 * bytes travel over sockets. Tests that host through HostSystemLinkGame, which turns simulated
 * trial mode off, turn it back on in finally and end or dispose what they started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace SelroBex.Tests
{
    [Collection("Game")]
    public class NetworkTests
    {
        readonly GameFixture f;
        public NetworkTests(GameFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Walks up the base types until one declares the field, so private fields of a base class
        /// are found too; a name no type in the chain declares throws once the walk passes object.
        /// </summary>
        internal static T Field<T>(object o, string name)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Type t = o.GetType();
            while (t.GetField(name, all) == null)
                t = t.BaseType;
            return (T)t.GetField(name, all).GetValue(o);
        }

        static T Entry<T>(int menuId)
        {
            // Takes the first entry of type T from the menu's private entry list; First throws if
            // there is none.
            return Field<List<MenuEntryBase>>(GameApp.iMenu.getMenu(menuId), "menuEntry").OfType<T>().First();
        }

        static MapRes ClientMap(GameClient c)
        {
            Game g = Field<Game>(c, "iGame");
            // Null until the client has created its game.
            return g == null ? null : g.GetMap();
        }

        static EntityPlayer PlayerOf(GameClient c, int gamerId)
        {
            MapRes map = ClientMap(c);
            return map == null ? null : map.iMapEntityClient.findPlayerEntityForGamer(gamerId);
        }

        // Create Game's Start entry with System Link chosen: the host plays once its map is loaded.
        GameClient HostSystemLinkGame(int players)
        {
            // The configuration statics are set from the test thread; the game thread reads them
            // when the next queued action runs.
            Guide.SimulateTrialMode = false;
            f.Run(() => { if (GameApp.gameRunning) GameApp.terminateGame(); });
            TConfiguration.controllingPlayerGamePadIndex = 0;
            TConfiguration.gameType = TConfiguration.GAME_TYPE_MULTIPLAYER_SYSTEM_LINK;
            TConfiguration.numPlayers = players;
            TConfiguration.mapToPlay = 1;
            f.Run(() =>
            {
                // Forcing the menu and calling selectPressed starts the game without pad
                // navigation.
                GameApp.iMenu.forceAndShowMenu(TConfiguration.MENUID_GAMECREATE);
                Entry<MenuEntryStartGame>(TConfiguration.MENUID_GAMECREATE).selectPressed();
            });
            // Waits up to 1200 frames for the host's map to load and its menus to close.
            Assert.True(f.FramesUntil(() => GameApp.iGameClient != null && !GameApp.iMenu.menuShown, 1200));
            return GameApp.iGameClient;
        }

        static NetworkSession Join()
        {
            List<SignedInGamer> gamers = new List<SignedInGamer> { Gamer.SignedInGamers[0] };
            // A blocking search for System Link sessions as the first signed-in gamer; the first
            // session found is joined.
            AvailableNetworkSessionCollection found = NetworkSession.EndFind(NetworkSession.BeginFind(NetworkSessionType.SystemLink, gamers, null, null, null));
            return NetworkSession.EndJoin(NetworkSession.BeginJoin(found[0], null, null));
        }

        /// <summary>
        /// until is checked before each step. Each step runs one 16 ms calculateFrame on the
        /// joiner, on the game thread, then one fixture frame for the host. The loop stops early
        /// once the joiner returns false, and the final result is until's last value.
        /// </summary>
        bool Play(GameClient joiner, bool joinerInput, Func<bool> until, int frames)
        {
            bool running = true;
            for (int i = 0; i < frames && running; i++)
            {
                if (until())
                    return true;
                f.Run(() => running = joiner.calculateFrame(16, joinerInput));
                f.Frames(1);
            }
            return until();
        }

        static bool ShotSeen(GameClient observer, EntityPlayer shooter)
        {
            Entity[] list = new Entity[1];
            int n;
            // The one-element array is passed by ref for getEntities to fill, and n is the count
            // found, excluding energy blips.
            ClientMap(observer).iMapEntityClient.getEntities(out n, ref list, e => !(e is EntityEnergyBlip));
            return list.Take(n).Any(e => e.owner == shooter);
        }

        // Stick forward and trigger held while one side plays with the pad: the other side must see it move and shoot.
        void SeenMovingAndShooting(GameClient joiner, bool joinerActs, GameClient observer, int shooterId)
        {
            Vector3 start = PlayerOf(observer, shooterId).location.getPosition();
            bool shot = false;
            // Axis 1 at -32768 pushes the left stick fully up, and axis 5 at 32767 holds the right
            // trigger fully down.
            f.HoldAxis(1, -32768);
            f.HoldAxis(5, 32767);
            // shot is or-ed in, so a shot seen in an earlier frame still counts after it is gone;
            // the shooter must also move more than 32 units within 60 frames.
            Assert.True(Play(joiner, joinerActs, () => (shot |= ShotSeen(observer, PlayerOf(observer, shooterId)))
                && Vector3.Distance(start, PlayerOf(observer, shooterId).location.getPosition()) > 32, 60));
            // Releasing both axes keeps later steps free of stick and trigger input.
            f.HoldAxis(1, 0);
            f.HoldAxis(5, 0);
        }

        [Fact]
        public void HostedSystemLinkGameIsJoinedAndPlayedOnBothSides()
        {
            try
            {
                GameClient host = HostSystemLinkGame(2);
                NetworkSession session = Join();
                GameClient joiner = null;
                f.Run(() => joiner = new GameClient(session));
                // The server's own player array, used to count how many players it holds.
                EntityPlayer[] svPlayers = Field<EntityPlayer[]>(GameApp.iGameServer, "playerEntity");
                Assert.True(Play(joiner, false, () => PlayerOf(joiner, 0) != null && PlayerOf(joiner, 1) != null, 600), joiner.last_error_message);
                Assert.Equal(2, svPlayers.Count(p => p != null));

                // Start held for two frames joins the host's player into play.
                f.Hold(Buttons.Start);
                Play(joiner, true, () => false, 2);
                f.Hold(0);
                // The host plays with the pad and the joiner must see gamer 0 move and shoot.
                SeenMovingAndShooting(joiner, false, joiner, 0);
                // Back opens the host's in-game menu, so the pad input then goes to the joiner,
                // which must be seen by the host as gamer 1.
                f.Hold(Buttons.Back);
                Play(joiner, false, () => false, 1);
                f.Hold(0);
                Assert.True(GameApp.iMenu.menuShown);
                SeenMovingAndShooting(joiner, true, host, 1);
                f.Run(() => joiner.Dispose());
            }
            finally
            {
                f.Run(() => GameApp.terminateGame());
                Guide.SimulateTrialMode = true;
            }
        }

        static string MessageBoxText()
        {
            if (!GameApp.iMenu.messageBox.isActive())
                return null;
            return string.Join(" ", Field<List<MessageBoxString>>(GameApp.iMenu.messageBox, "messageStrings").Select(l => l.str));
        }

        // The hosted game goes on as if on another console: this program is free to search and join it.
        GameServer HostElsewhere(int players)
        {
            HostSystemLinkGame(players);
            GameServer server = GameApp.iGameServer;
            f.Run(() =>
            {
                // Clearing the app's references lets the menus act as if no game were running,
                // while the server object keeps hosting; it is returned so the caller can dispose
                // it.
                GameApp.iGameServer = null;
                GameApp.iGameClient = null;
                GameApp.gameRunning = false;
                GameApp.iMenu.forceAndShowMenu(TConfiguration.MENUID_JOINGAMESEARCH);
            });
            return server;
        }

        void Search()
        {
            f.Run(() => Entry<MenuEntryChangeMenuAsync>(TConfiguration.MENUID_JOINGAMESEARCH).selectPressed());
            // Waits up to 200 frames until the join list is shown and the menu switch has
            // finished.
            Assert.True(f.FramesUntil(() => GameApp.iMenu.getCurrentMenu() == TConfiguration.MENUID_JOINGAMELIST
                && !Field<DelayedValue>(GameApp.iMenu, "currentMenuId").isSwitching(), 200));
        }

        [Fact]
        public void JoinSearchListsTheHostedGameAndSelectingItPlays()
        {
            GameServer server = null;
            try
            {
                server = HostElsewhere(2);
                Search();
                MenuEntryMultiplayerGame game = Entry<MenuEntryMultiplayerGame>(TConfiguration.MENUID_JOINGAMELIST);
                // The game is listed under the host gamer's tag, with 1 of 2 players.
                Assert.Equal(Gamer.SignedInGamers[0].Gamertag, Field<string>(game, "gameNameString"));
                Assert.StartsWith("Players 1 of 2 / Ping: ", Field<string>(game, "additionalInfoString"));

                f.Run(() => game.selectPressed());
                // Selecting the listed game sets gameRunning at once; the joiner's second player
                // may take up to 600 frames to appear.
                Assert.True(GameApp.gameRunning);
                GameClient joiner = GameApp.iGameClient;
                Assert.True(f.FramesUntil(() => !GameApp.iMenu.menuShown && PlayerOf(joiner, 1) != null, 600), joiner.last_error_message);
            }
            finally
            {
                f.Run(() => GameApp.terminateGame());
                if (server != null)
                    server.Dispose();
                Guide.SimulateTrialMode = true;
            }
        }

        [Fact]
        public void JoinerLeavingIsRemovedAndHostEndingEndsTheJoinersGame()
        {
            try
            {
                GameClient host = HostSystemLinkGame(3);
                EntityPlayer[] svPlayers = Field<EntityPlayer[]>(GameApp.iGameServer, "playerEntity");
                GameClient first = null;
                f.Run(() => first = new GameClient(Join()));
                Assert.True(Play(first, false, () => PlayerOf(first, 1) != null && PlayerOf(host, 1) != null, 600), first.last_error_message);
                // as on the console, the host's gamer object may already be disposed when its update loop sees the leave
                NetworkGamer leaving = Field<NetworkSession>(GameApp.iGameServer, "iNetworkSession").RemoteGamers.First(g => g.Id == 1);
                // The property is set through reflection before the joiner leaves.
                typeof(NetworkGamer).GetProperty("IsDisposed").SetValue(leaving, true);
                f.Run(() => first.Dispose());
                // The host must drop player 1 within 200 frames, leaving one player in the server.
                Assert.True(f.FramesUntil(() => PlayerOf(host, 1) == null, 200));
                Assert.Equal(1, svPlayers.Count(p => p != null));

                GameClient second = null;
                f.Run(() => second = new GameClient(Join()));
                // The second joiner must get a player with gamer id 2.
                Assert.True(Play(second, false, () => PlayerOf(second, 2) != null, 600), second.last_error_message);

                // a third is still loading the map (its GL work waits for the game thread) when the host ends
                GameClient third = null;
                NetworkSession thirdSession = Join();
                f.Run(() => third = new GameClient(thirdSession));
                // Only the joiner is stepped here, with a 5 ms pause, and no fixture frame runs,
                // so its map load thread starts but its queued GL work is not drained.
                for (int i = 0; i < 400 && Field<System.Threading.Thread>(third, "mapLoadThread") == null; i++)
                    f.Run(() => { third.calculateFrame(16, false); System.Threading.Thread.Sleep(5); });
                Assert.NotNull(Field<System.Threading.Thread>(third, "mapLoadThread"));
                f.Run(() => GameApp.terminateGame());
                // The third joiner's session must reach the Ended state.
                Assert.True(Arrived(thirdSession, () => thirdSession.SessionState == NetworkSessionState.Ended));
                foreach (GameClient joiner in new[] { third, second })
                {
                    // With until always false, false here means calculateFrame stopped each joiner
                    // within 600 frames, and the message says why.
                    Assert.False(Play(joiner, false, () => false, 600));
                    Assert.Equal("The game session was ended.", joiner.last_error_message);
                    f.Run(() => joiner.Dispose());
                }
            }
            finally
            {
                f.Run(() => GameApp.terminateGame());
                Guide.SimulateTrialMode = true;
            }
        }

        [Fact]
        public void AFullGameRefusesTheJoin()
        {
            GameServer server = null;
            NetworkSession other = null;
            try
            {
                // The host takes one of the 2 slots and other takes the second, so selecting the
                // listed game finds it full.
                server = HostElsewhere(2);
                Search();
                other = Join();
                f.Run(() => Entry<MenuEntryMultiplayerGame>(TConfiguration.MENUID_JOINGAMELIST).selectPressed());
                Assert.Equal("Unable to join game: The session is full", MessageBoxText());
                Assert.False(GameApp.gameRunning);
                f.Press(Buttons.A);
                // Dismissing the message must lead back to the main menu within 100 frames.
                Assert.True(f.FramesUntil(() => GameApp.iMenu.getCurrentMenu() == TConfiguration.MENUID_MAIN, 100));
            }
            finally
            {
                if (other != null)
                    other.Dispose();
                if (server != null)
                    server.Dispose();
                Guide.SimulateTrialMode = true;
            }
        }

        static void SendFrom(LocalNetworkGamer sender, NetworkGamer to, Action<Writer> packet)
        {
            // The bits are written with the game's Writer and then copied into a PacketWriter,
            // which is sent reliably and in order to the one recipient.
            Writer w = new Writer();
            w.beginWriteBits();
            packet(w);
            w.finishWriteBits();
            PacketWriter data = new PacketWriter(64);
            w.CopyTo(data.BaseStream);
            sender.SendData(data, SendDataOptions.ReliableInOrder, to);
        }

        // The bytes go through sockets: a session's Update hands on what its links have read by then.
        static bool Arrived(NetworkSession session, Func<bool> condition)
        {
            // At most 400 rounds of 5 ms, about two seconds.
            for (int i = 0; i < 400 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(5);
                session.Update();
            }
            return condition();
        }

        // The test's own session hosts; a GameClient and a second gamer join it.
        [Fact]
        public void ClientObeysOnlyItsHostAndRefusesAnotherProtocolVersion()
        {
            List<SignedInGamer> gamers = new List<SignedInGamer> { Gamer.SignedInGamers[0] };
            // The test's session allows 3 gamers and no private slots; the GameClient joins as
            // gamer 1 and the peer as gamer 2.
            NetworkSession host = NetworkSession.Create(NetworkSessionType.SystemLink, gamers, 3, 0, new NetworkSessionProperties());
            NetworkSession peer = null;
            try
            {
                GameClient client = null;
                bool running = false;
                NetworkSession joined = Join();
                f.Run(() => client = new GameClient(joined));
                peer = Join();
                // Both sessions are updated, so each knows the other's gamers before packets are
                // addressed to gamer 1.
                host.Update();
                peer.Update();
                // A packet from the peer, not the host: the client must keep running without an
                // error.
                SendFrom(peer.LocalGamers[0], peer.RemoteGamers.First(g => g.Id == 1), w => { w.writeBitUnsignedValue(3, 4); w.writeBitString("bye"); });
                Assert.True(Arrived(joined, () => joined.LocalGamers[0].IsDataAvailable));
                f.Run(() => running = client.calculateFrame(16, false));
                Assert.True(running);
                Assert.Null(client.last_error_message);

                // From the host, a packet carrying version_number + 1 in its 32-bit field; the
                // client must stop with a version mismatch and leave the session, which the host
                // sees as gamer 1 gone.
                SendFrom(host.LocalGamers[0], host.RemoteGamers.First(g => g.Id == 1), w =>
                {
                    w.writeBitUnsignedValue(2, 4);
                    w.writeBitUnsignedValue((uint)TConfiguration.version_number + 1, 32);
                    w.writeBitUnsignedValue(1, 8);
                    w.writeBitUnsignedValue(100, 16);
                    w.writeBitUnsignedValue(1, 16);
                });
                Assert.True(Arrived(joined, () => joined.LocalGamers[0].IsDataAvailable));
                f.Run(() => running = client.calculateFrame(16, false));
                Assert.False(running);
                Assert.Equal("network protocol version mismatch", client.last_error_message);
                Assert.True(Arrived(host, () => host.RemoteGamers.All(g => g.Id != 1)));
            }
            finally
            {
                host.Dispose();
                if (peer != null)
                    peer.Dispose();
            }
        }
    }
}
