/*
 * Runs the game's menus. MenuButtons turns the controlling player's gamepad into at most one
 * delayed-repeat menu action per poll. Menu owns the list of menu frames, tracks the current one
 * through a DelayedValue, and sends updates and drawing to it. Each tick, updateMenu makes the
 * current frame fit whether a game is running, polls the buttons, and then either advances the
 * menu switch or gives input to the message box. Drawing builds every frame into
 * QuadRenderComponent.menuRenderTarget through a second scratch target, and showMenu later copies
 * that result to the screen. Frames are looked up by list position, so menu ids must match the
 * constructor's order.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;


namespace SelroBex
{
    /// <summary>
    /// Holds one poll's menu input as flags. getStateFromGamePad clears them all and then sets at
    /// most one, so a frame sees a single action per poll.
    /// </summary>
    public class MenuButtons
    {
        /// <summary>
        /// Menu frames read these flags after each poll. A flag is true only for the poll in which
        /// its press was accepted.
        /// </summary>
        public bool upPressed;
        public bool downPressed;
        public bool leftPressed;
        public bool rightPressed;
        public bool selectPressed;
        public bool backPressed;
        public bool alt1Pressed;
        public bool alt2Pressed;

        /// <summary>
        /// Milliseconds left before another press is accepted. It starts at zero, so the first poll
        /// can register input at once.
        /// </summary>
        private int buttonCooldownTime;
        /// <summary>
        /// Delay set after any accepted press. A held button therefore repeats its action once per
        /// this interval.
        /// </summary>
        private int BUTTON_COOLDOWN_MS = 300;

        /// <summary>
        /// ms is the time since the previous poll and counts down the cooldown.
        /// </summary>
        public void getStateFromGamePad(int ms)
        {
            // The flags are reset before any early return, so a missing, failing or disconnected
            // pad, or an active cooldown, gives no input rather than a stale press.
            this.upPressed = false;
            this.downPressed = false;
            this.leftPressed = false;
            this.rightPressed = false;
            this.selectPressed = false;
            this.backPressed = false;
            this.alt1Pressed = false;
            this.alt2Pressed = false;

            // -1 means no controlling gamepad has been chosen, so nothing is read.
            if (TConfiguration.controllingPlayerGamePadIndex == -1)
                return;

            // If GetState throws, the method returns with every flag cleared.
            GamePadState gamePadState = new GamePadState();
            try
            {
                // The stored index is cast straight to PlayerIndex, so it must be one of the four
                // player slots, 0 to 3.
                gamePadState = GamePad.GetState((PlayerIndex)TConfiguration.controllingPlayerGamePadIndex);
            } 
            catch
            {
                return;
            }

            if (gamePadState.IsConnected == false)
                return;

            // The cooldown counts down only while a pad is connected. For example, with 300 ms set
            // and 16 ms polls, 300 - 19 * 16 = -4, so a held button fires again on the 19th poll.
            buttonCooldownTime -= ms;
            if (buttonCooldownTime > 0)
                return;

            // The else-if chain sets the priority: B, A, X, Y, then up, down, right and left. If
            // several are held, only the first in this order is reported.
            if (gamePadState.Buttons.B == ButtonState.Pressed)
            {
                this.backPressed = true;
                this.buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_ESC);
            }
            else if (gamePadState.Buttons.A == ButtonState.Pressed)
            {
                this.selectPressed = true;
                this.buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_ESC);
            }
            else if (gamePadState.Buttons.X == ButtonState.Pressed)
            {
                this.alt1Pressed = true;
                this.buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_SELECT);
            }
            else if (gamePadState.Buttons.Y == ButtonState.Pressed)
            {
                this.alt2Pressed = true;
                buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_SELECT);
            }
            else if ((gamePadState.ThumbSticks.Left.Y > 0.1f) || (gamePadState.ThumbSticks.Right.Y > 0.1f) || (gamePadState.DPad.Up == ButtonState.Pressed))
            {
                this.upPressed = true;
                buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_SELECT);
            }
            else if ((gamePadState.ThumbSticks.Left.Y < -0.1f) || (gamePadState.ThumbSticks.Right.Y < -0.1f) || (gamePadState.DPad.Down == ButtonState.Pressed))
            {
                this.downPressed = true;
                buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_SELECT);
            }
            else if ((gamePadState.ThumbSticks.Left.X > 0.1f) || (gamePadState.ThumbSticks.Right.X > 0.1f) || (gamePadState.DPad.Right == ButtonState.Pressed))
            {
                this.rightPressed = true;
                buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_SELECT);
            }
            else if ((gamePadState.ThumbSticks.Left.X < -0.1f) || (gamePadState.ThumbSticks.Right.X < -0.1f) || (gamePadState.DPad.Left == ButtonState.Pressed))
            {
                this.leftPressed = true;
                buttonCooldownTime = BUTTON_COOLDOWN_MS;
                SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_SELECT);
            }
        }
    }

    /// <summary>
    /// The frame list is indexed by menu id, so the order of the Add calls in the constructor
    /// defines every id used by changeMenu, getMenu and forceAndShowMenu.
    /// </summary>
    public class Menu
    {
        public enum MENUIDS
        {
            MENU_MAIN = 1,
            MULTIPLAYER_JOIN_GAME_LIST = 5,
            WAIT_FOR_ASYNC_RESULT = 6,
            MULTIPLAYER_GAME_ONLINE = 11,
            REPLAY_LIST = 12,
            CONFIG_MENU_CONTROLS = 16,
            HELP_MENU = 18,
            HELP_MENU_DESC2 = 21,
            HELP_MENU_DESC3 = 22,
            HELP_MENU_DESC4 = 23,
            HELP_MENU_HOWTOPLAY2 = 24
        }

        public enum menuNames
        {
            MainMenu = 1,
            PlayingTheGameRulesMenu = 4,
            HelpHowToPlay1Menu = 19
        }

        /// <summary>
        /// Set at the end of the constructor. draw and showMenu do nothing until then.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Delay passed to the DelayedValue for the current menu. draw cross-fades the old and new
        /// frames while that value reports switching.
        /// </summary>
        private static int MENU_CHANGE_TIME = 500;

        /// <summary>
        /// draw treats Value() as the frame fading out and WantedValue() as the frame being
        /// switched to. updateMenu updates Value() only once isSwitching() is false.
        /// </summary>
        private DelayedValue currentMenuId = new DelayedValue(0, MENU_CHANGE_TIME);
        private List<MenuFrame> menuFrame = new List<MenuFrame>();
        private MenuButtons menuButtons = new MenuButtons();
        /// <summary>
        /// menuShown turns menu updating and drawing on. menuWasShown records whether the previous
        /// update ran with the menu shown, so updateMenu can choose a fresh starting frame after
        /// the menu was hidden.
        /// </summary>
        public bool menuShown = false;
        public bool menuWasShown = false;
        /// <summary>
        /// Shared with the MenuMessageBox frame. While its isActive() is true, it takes input and
        /// is drawn over the current frame.
        /// </summary>
        public MenuEntryMessageBox messageBox;

        public Menu()
        {
            // The message box must exist before MenuMessageBox is added below, because that frame
            // is given it.
            this.messageBox = new MenuEntryMessageBox(0.25f, 0.25f, 0.50f, 0.50f, this);

            // Index equals menu id: for example, 1 is MenuMain, 4 is MenuLoading, 6 is
            // MenuWaitForAsyncResult, 9 is MenuMessageBox and 13 is MenuMenuBackground.
            this.menuFrame.Add(new MenuStart(this));
            this.menuFrame.Add(new MenuMain(this));
            this.menuFrame.Add(new MenuGameCreate(this));
            this.menuFrame.Add(new MenuGameJoinSearch(this));
            this.menuFrame.Add(new MenuLoading(this));
            this.menuFrame.Add(new MenuGameJoinList(this));
            this.menuFrame.Add(new MenuWaitForAsyncResult(this));
            this.menuFrame.Add(new MenuIngame(this));
            this.menuFrame.Add(new MenuControlOptions(this));
            this.menuFrame.Add(new MenuMessageBox(this.messageBox, this));
            this.menuFrame.Add(new MenuOptions(this));
            this.menuFrame.Add(new MenuReplays(this));
            this.menuFrame.Add(new MenuGameReplayList(this));
            this.menuFrame.Add(new MenuMenuBackground(this));
            this.menuFrame.Add(new MenuHelpControls(this));
            this.menuFrame.Add(new MenuNetworkOptions(this));
            this.menuFrame.Add(new MenuIngameControlOptions(this));
            this.menuFrame.Add(new MenuDemoTeaser(this));
            this.menuFrame.Add(new MenuHelp(this));
            this.menuFrame.Add(new MenuHelpHowToPlay(this));
            this.menuFrame.Add(new MenuHelpItemDescription1(this));
            this.menuFrame.Add(new MenuHelpItemDescription2(this));
            this.menuFrame.Add(new MenuHelpItemDescription3(this));
            this.menuFrame.Add(new MenuHelpItemDescription4(this));
            this.menuFrame.Add(new MenuHelpHowToPlay2(this));

            // The start frame is set with SetValue, as in forceAndShowMenu, whereas changeMenu
            // goes through DelayedValue.tick. The frame is then activated directly.
            this.currentMenuId.SetValue(GameApp.MENU_ID_START);
            this.menuShown = true;
            this.menuWasShown = true;
            initialized = true;
            menuFrame[GameApp.MENU_ID_START].menuActivated();
        }

        /// <summary>
        /// Jumps straight to menuId with SetValue. It also sets menuWasShown, so the next
        /// updateMenu does not replace this choice with the main or ingame menu. During a game,
        /// updateMenu still swaps in the ingame menu unless menuId is one of the ids it allows.
        /// </summary>
        public void forceAndShowMenu(int menuId)
        {
            this.menuShown = true;
            this.menuWasShown = true;
            this.currentMenuId.SetValue(menuId);
            menuFrame[menuId].menuActivated();
        }

        /// <summary>
        /// The id being left is read from WantedValue(), the latest target. Leaving any of the four
        /// settings menus saves the configuration before the switch.
        /// </summary>
        public void changeMenu(int menuId)
        {
            int leaving = currentMenuId.WantedValue();
            if (leaving == TConfiguration.MENUID_CONTROLOPTIONS || leaving == TConfiguration.MENUID_OPTIONS ||
                leaving == TConfiguration.MENUID_NETWORKOPTIONS || leaving == GameApp.MENU_ID_INGAME_CONFIG)
                TConfiguration.SaveSettings();
            // Ticking toward menuId with 0 ms elapsed only sets the new target. updateMenu
            // advances the switch afterwards, while the target frame is activated at once.
            currentMenuId.tick(menuId, 0);
            menuFrame[menuId].menuActivated();
        }

        /// <summary>
        /// Returns the frame at that list index. Callers cast it to the concrete frame type, as
        /// MenuEntryMultiplayerGame does with the async dialog.
        /// </summary>
        public MenuFrame getMenu(int menuId)
        {
            return this.menuFrame[menuId];
        }

        /// <summary>
        /// Returns the target id, not the frame that may still be fading out.
        /// </summary>
        public int getCurrentMenu()
        {
            return this.currentMenuId.WantedValue();
        }

        /// <summary>
        /// Leaves the current menu id unchanged; the message box takes input until it is no longer
        /// active. Setting menuShown makes errors raised while the menu is hidden still appear.
        /// </summary>
        public void showMessageBoxError(string text)
        {
            messageBox.setText(text);
            menuFrame[GameApp.MENU_ID_MESSAGE_BOX].menuActivated();
            this.menuShown = true;
            SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_ERROR);
        }

        /// <summary>
        /// Same as showMessageBoxError apart from the sound played.
        /// </summary>
        public void showMessageBoxInfo(string text)
        {
            messageBox.setText(text);
            menuFrame[GameApp.MENU_ID_MESSAGE_BOX].menuActivated();
            this.menuShown = true;
            SelroBex.Sound.playSound((int)SelroBex.SoundID.MENU_ESC);
        }

        /// <summary>
        /// Called every frame with the elapsed ms. While the menu is hidden, it only clears
        /// menuWasShown.
        /// </summary>
        public void updateMenu(int ms)
        {
            if (this.menuShown == false)
            {
                this.menuWasShown = false;
                return;
            }

            // First update after the menu was hidden: it starts on the ingame menu during a game,
            // and on the main menu otherwise.
            if (this.menuWasShown == false)
            {
                int menuId = GameApp.MENU_ID_MAIN;
                if (GameApp.gameRunning)
                {
                    menuId = GameApp.MENU_ID_INGAME;
                }
                currentMenuId.SetValue(menuId);
                menuFrame[currentMenuId.WantedValue()].menuActivated();
            }

            // make sure we are in "ingame" menu when we're playing
            if (GameApp.gameRunning)
            {
                // While a game runs, only the ingame menu, its config menu, frame 4 (MenuLoading)
                // and the async dialog may stay current. Any other frame is replaced with
                // SetValue, which skips changeMenu's settings save.
                if ((currentMenuId.WantedValue() != GameApp.MENU_ID_INGAME) &&
                    (currentMenuId.WantedValue() != GameApp.MENU_ID_INGAME_CONFIG) &&
                    (currentMenuId.WantedValue() != 4) &&
                    (currentMenuId.WantedValue() != GameApp.MENU_ID_ASYNC_DIALOG))
                {
                    currentMenuId.SetValue(GameApp.MENU_ID_INGAME);
                    menuFrame[currentMenuId.WantedValue()].menuActivated();
                }
            }
            else
            {
                // we're not playing, make sure we're not in ingame menu
                if ((currentMenuId.WantedValue() == GameApp.MENU_ID_INGAME) ||
                    (currentMenuId.WantedValue() == GameApp.MENU_ID_INGAME_CONFIG) ||
                    (currentMenuId.WantedValue() == 4))
                {
                    // Goes through changeMenu, so leaving the ingame config menu this way still
                    // saves the settings.
                    this.changeMenu(GameApp.MENU_ID_MAIN);
                }
            }

            menuWasShown = true;

            // Input is polled even while the message box is active, so the button cooldown keeps
            // running.
            menuButtons.getStateFromGamePad(ms);

            if (messageBox.isActive() == false)
            {
                // Advances the switch by ms toward the wanted id. No frame gets input or updates
                // until the switch finishes.
                currentMenuId.tick(currentMenuId.WantedValue(), ms);
                if (currentMenuId.isSwitching() == false)
                {
                    menuFrame[currentMenuId.Value()].update(ms, menuButtons);
                }
            }
            else
            {
                // With a message box open, the menu switch is frozen and only the message box
                // frame is updated.
                menuFrame[GameApp.MENU_ID_MESSAGE_BOX].update(ms, menuButtons);
            }
        }

        /// <summary>
        /// Builds the whole menu in menuRenderTarget and restores the default render target at the
        /// end. showMenu then puts the result on screen.
        /// </summary>
        public void draw(SpriteBatch spriteBatch)
        {
            if (initialized == false || menuShown == false)
                return;

            float opacity = 1.0f;

            // The outgoing frame fades as weight() rises, and the incoming frame gets the matching
            // opacity. For example, weight 0.25 draws the old frame at 0.75 and the new one at
            // 0.25.
            if (currentMenuId.isSwitching() == true)
            {
                opacity = 1.0f - currentMenuId.weight();
            }

            Rectangle MenuFullscreenRectangle = new Rectangle(0, 0, Camera.iCamera.viewportWidth, Camera.iCamera.viewportHeight);

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);
            // The menu background texture is drawn directly only when no message box is open. With
            // one open, it is drawn through RenderMenuDiffuse after the frames.
            if ((messageBox.isActive() == false))
            {
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                spriteBatch.Draw(ResInterfaceTexture.getTexture((int)TextureId.BACKGROUND_MENU), MenuFullscreenRectangle, Color.White);
                spriteBatch.End();
            }
            // The radar background and the background frame appear only outside a game.
            if (GameApp.gameRunning == false)
                drawMenuBackground(spriteBatch);

            drawMenu(currentMenuId.Value(), opacity, spriteBatch);
            if (currentMenuId.isSwitching() == true)
            {
                drawMenu(currentMenuId.WantedValue(), 1.0f - opacity, spriteBatch);
            }

            // The message box is drawn last, at full opacity, so it sits above everything else.
            if (messageBox.isActive() == true)
            {
                GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);
                QuadRenderComponent.RenderMenuDiffuse(ResInterfaceTexture.getTexture((int)TextureId.BACKGROUND_MENU), "T1");
                drawMenu(GameApp.MENU_ID_MESSAGE_BOX, 1.0f, spriteBatch);
            }

            GameApp.graphics.GraphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// Each frame is drawn in two passes into the scratch target menuRenderTarget2: graphics
        /// first, then text. After each pass, RenderMenu merges it into menuRenderTarget, with "T1"
        /// for graphics and "T0" for text. The scratch target is cleared before each pass so only
        /// that pass's content is merged.
        /// </summary>
        public void drawMenu(int menuId, float opacity, SpriteBatch spriteBatch)
        {
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget2);
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            menuFrame[menuId].draw(opacity, spriteBatch);
            spriteBatch.End();

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);
            QuadRenderComponent.RenderMenu("T1");

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget2);
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            menuFrame[menuId].drawText(opacity, spriteBatch);
            spriteBatch.End();

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);
            QuadRenderComponent.RenderMenu("T0");
        }

        /// <summary>
        /// Copies the image built by draw onto the current render target, so it belongs after draw
        /// in the same frame.
        /// </summary>
        public void showMenu(SpriteBatch spriteBatch)
        {
            if (initialized == false || menuShown == false)
                return;

            Rectangle MenuFullscreenRectangle = new Rectangle(0, 0, Camera.iCamera.viewportWidth, Camera.iCamera.viewportHeight);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            spriteBatch.Draw(QuadRenderComponent.menuRenderTarget, MenuFullscreenRectangle, Color.White);
            spriteBatch.End();
        }

        /// <summary>
        /// Draws the radar texture straight into the current target, which is menuRenderTarget when
        /// called from draw. It then merges a tinted blocker layer and the background frame through
        /// the scratch target.
        /// </summary>
        public void drawMenuBackground(SpriteBatch spriteBatch)
        {
            Rectangle MenuFullscreenRectangle = new Rectangle(0, 0, Camera.iCamera.viewportWidth, Camera.iCamera.viewportHeight);

            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            spriteBatch.Draw(ResInterfaceTexture.getTexture((int)TextureId.BACKGROUND_RADAR), MenuFullscreenRectangle, Color.White);
            spriteBatch.End();

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget2);
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            spriteBatch.Draw(ResInterfaceTexture.getTexture((int)TextureId.BACKGROUND_RADAR_BLOCKER), MenuFullscreenRectangle, MenuEntryBase.MENU_ENTRY_SELECTED_COLOR);
            spriteBatch.End();
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);
            QuadRenderComponent.RenderMenu("T0");

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget2);
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget2);
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            menuFrame[GameApp.MENU_ID_MENU_BACKGROUND].draw(1, spriteBatch);
            spriteBatch.End();

            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.menuRenderTarget);
            QuadRenderComponent.RenderMenu("T1");
        }

    }


    /// <summary>
    /// Menu entry that switches to targetMenuId when selected, unless a trial-mode or profile check
    /// stops it.
    /// </summary>
    public class MenuEntryChangeMenu : MenuEntryBase
    {
        private string text;
        private int targetMenuId;

        public MenuEntryChangeMenu(float x, float y, float w, float h, string t, int tmid, Menu m) : base(x, y, w, h, true, true, true, m)
        {
            text = t;
            targetMenuId = tmid;
        }

        /// <summary>
        /// The checks run in order, and the first one that fails shows its error and stops. In
        /// trial mode, the create target leads to the demo teaser instead, and join, replays and
        /// network options are refused. Joining also needs online-session privileges (a null
        /// privileges object counts as refused) and LIVE sign-in.
        /// </summary>
        public override void selectPressed()
        {
            if ((targetMenuId == GameApp.MENU_ID_MAIN_CREATE) && (Guide.IsTrialMode == true))
            {
                this.menu.changeMenu(GameApp.MENU_ID_DEMO_TEASER);
                return;
            }

            if (targetMenuId == GameApp.MENU_ID_MAIN_JOIN)
            {
                if (Guide.IsTrialMode)
                {
                    this.menu.showMessageBoxError("Multiplayer sessions are not available when the game is running in demo mode");
                    return;
                }

                GamerPrivileges gpTmp = GamerServicesHelper.getControllingGamerPrivileges();
                if (gpTmp == null || gpTmp.AllowOnlineSessions == false)
                {
                    this.menu.showMessageBoxError("Your current profile settings don't allow multiplayer sessions");
                    return;
                }

                if (GamerServicesHelper.controllingGamerSignedInToLive() == false)
                {
                    this.menu.showMessageBoxError("You need to be signed in to LIVE to participate in multiplayer sessions");
                    return;
                }
            }

            if ((targetMenuId == GameApp.MENU_ID_MAIN_REPLAYS) && (Guide.IsTrialMode == true))
            {
                this.menu.showMessageBoxError("Replays are not available when the game is running in demo mode");
                return;
            }

            if ((targetMenuId == GameApp.MENU_ID_NETWORK_OPTIONS) && (Guide.IsTrialMode == true))
            {
                this.menu.showMessageBoxError("Network options are not available when the game is running in demo mode");
                return;
            }
            this.menu.changeMenu(targetMenuId);
        }

        /// <summary>
        /// In trial mode, the create entry is relabelled and the entries refused in selectPressed
        /// turn reddish while keeping the fade opacity.
        /// </summary>
        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            string entryText = text;
            if (Guide.IsTrialMode == true)
            {
                if (this.targetMenuId == GameApp.MENU_ID_MAIN_CREATE)
                    entryText = "Play Demo";

                if ((targetMenuId == GameApp.MENU_ID_MAIN_JOIN) || (targetMenuId == GameApp.MENU_ID_MAIN_REPLAYS) || (targetMenuId == GameApp.MENU_ID_NETWORK_OPTIONS))
                    textColor = new Color(1.0f, 0.5f, 0.5f, opacity);
            }
            drawString(entryText, textColor, spriteBatch);
        }
    }
}
