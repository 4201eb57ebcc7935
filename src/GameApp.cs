/*
 * Runs the game loop: it sets up a 1280x720 window, loads shared resources and holds the running
 * replay, network client or local server in static fields that the menu and other code reach
 * through GameApp. startGame creates one of them and terminateGame disposes all. Update advances
 * the client, ends the game when the client fails or the server or replay exits, and shows any
 * error in a message box; Draw renders the client frame and the menu.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    public class GameApp : Microsoft.Xna.Framework.Game
    {
        public const int MENU_ID_START = 0;
        public const int MENU_ID_MAIN = 1;
        public const int MENU_ID_MAIN_CREATE = 2;
        public const int MENU_ID_MAIN_JOIN = 3;
        public const int MENU_ID_ASYNC_DIALOG = 6;
        public const int MENU_ID_INGAME = 7;
        public const int MENU_ID_MESSAGE_BOX = 9;
        public const int MENU_ID_MAIN_REPLAYS = 11;
        public const int MENU_ID_MENU_BACKGROUND = 13;
        public const int MENU_ID_NETWORK_OPTIONS = 15;
        public const int MENU_ID_INGAME_CONFIG = 16;
        public const int MENU_ID_DEMO_TEASER = 17;

        public const int type_sp = 0;
        public const int type_mp_create = 2;
        public const int type_mp_connect = 3;

        public static GraphicsDeviceManager graphics;
        public static SpriteFont hudFont;
        public static Menu iMenu;
        public static GameServer iGameServer;
        public static volatile GameClient iGameClient;
        public static GameReplay iGameReplay;
        public static bool gameRunning;
        public static bool initLoadCompleted;
        public static int serverSendData;
        public static int serverRecvData;
        public static int clientSendData;
        public static int clientRecvData;
        public static double frameDrawCalctime;

        static GameApp instance;
        SpriteBatch spriteBatch;
        bool frameDrawn;

        public GameApp()
        {
            instance = this;
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;
            graphics.GraphicsProfile = GraphicsProfile.HiDef;
            Content.RootDirectory = "Content";
            Window.Title = Common.application_name;
        }

        /// <summary>
        /// A replay takes priority over a session, and with neither a local server is started;
        /// loadPercentage is reset to 0 first.
        /// </summary>
        public static void startGame(NetworkSession session, byte[] replay)
        {
            TConfiguration.loadPercentage = 0;
            if (replay != null)
                iGameReplay = new GameReplay(replay);
            else if (session != null)
                iGameClient = new GameClient(session);
            else
                iGameServer = new GameServer();
            gameRunning = true;
        }

        /// <summary>
        /// Disposes whichever of the three exist and clears every field, so calling it with nothing
        /// running only sets gameRunning to false.
        /// </summary>
        public static void terminateGame()
        {
            if (iGameReplay != null)
                iGameReplay.Dispose();
            if (iGameClient != null)
                iGameClient.Dispose();
            if (iGameServer != null)
                iGameServer.Dispose();
            iGameReplay = null;
            iGameClient = null;
            iGameServer = null;
            gameRunning = false;
        }

        public static void exit()
        {
            instance.Exit();
        }

        /// <summary>
        /// Any running game is ended before the settings are saved and AsyncCalcEntityHelper is
        /// stopped.
        /// </summary>
        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            terminateGame();
            TConfiguration.SaveSettings();
            AsyncCalcEntityHelper.Terminate();
            base.OnExiting(sender, args);
        }

        /// <summary>
        /// Model.Init must run before ModelRes is built, because each Model constructor uses the
        /// effects that Init loads.
        /// </summary>
        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            Camera.iCamera = new Camera(GraphicsDevice);
            Common.Init(Content, GraphicsDevice);
            MapPolyhedronTriangles.Init(Content);
            MapRender.Init(GraphicsDevice, Content);
            ResInterfaceTexture.Init(Content);
            ResParticleTexture.Init(Content);
            ParticleRenderComponent.Init(GraphicsDevice, Content);
            EntityParticleGroupCollection.Init();
            QuadRenderComponent.Init(GraphicsDevice, Content);
            Model.Init(Content);
            ModelRes.iModelRes = new ModelRes(Content);
            hudFont = Content.Load<SpriteFont>("Fonts/hud");
            iMenu = new Menu();
        }

        void loadRemaining()
        {
            AvatarModel.Initialize();
            AsyncCalcEntityHelper.Init();
            Sound.Init(Content);
            initLoadCompleted = true;
        }

        protected override void Update(GameTime gameTime)
        {
            int ms = (int)gameTime.ElapsedGameTime.TotalMilliseconds;
            // loadRemaining first runs in the Update after a Draw has finished, so one frame is
            // shown before the avatar, async entity helper and sound setup; initLoadCompleted then
            // keeps it from running again.
            if (!initLoadCompleted && frameDrawn)
                loadRemaining();
            // The volatile field is read once, so the null check and the calls use the same
            // client.
            GameClient client = iGameClient;
            string error = null;
            bool ended = false;
            // calculateFrame is told whether the menu is hidden; a false result ends the game with
            // the client's error.
            if (client != null && !client.calculateFrame(ms, !iMenu.menuShown))
            {
                error = client.last_error_message;
                ended = true;
            }
            if (iGameServer != null && iGameServer.didExit)
            {
                // A client error takes precedence; the server's error is used only when the client
                // gave none.
                error = error ?? iGameServer.last_error_message;
                ended = true;
            }
            if (iGameReplay != null && iGameReplay.didExit)
                ended = true;
            if (ended)
            {
                terminateGame();
                // An ended replay, or an empty error, ends the game without a message box.
                if (!string.IsNullOrEmpty(error))
                    iMenu.showMessageBoxError(error);
            }
            // If a controlling pad is set but its gamer is no longer connected and signed in, the
            // game ends, the pad is forgotten and the start menu is forced.
            if (TConfiguration.controllingPlayerGamePadIndex != -1 && !GamerServicesHelper.controllingGamerConnectedAndLoggedIn())
            {
                terminateGame();
                TConfiguration.controllingPlayerGamePadIndex = -1;
                iMenu.forceAndShowMenu(MENU_ID_START);
            }
            GamerServicesHelper.setControllingGamerPresence();
            iMenu.updateMenu(ms);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // The client and the menu draw before the back buffer is cleared to black, and their
            // show calls come after it; frameDrawn is set last, so loadRemaining can run in the
            // next Update.
            GameClient client = iGameClient;
            if (client != null)
                client.drawFrame(spriteBatch);
            iMenu.draw(spriteBatch);
            GraphicsDevice.Clear(Color.Black);
            if (client != null)
                client.showFrame(spriteBatch);
            iMenu.showMenu(spriteBatch);
            base.Draw(gameTime);
            frameDrawn = true;
        }
    }

    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using (GameApp game = new GameApp())
                game.Run();
        }
    }
}
