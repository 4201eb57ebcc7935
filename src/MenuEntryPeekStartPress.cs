/*
 * Runs the title screen entry that waits for Start on any of the first four gamepads, and pulses
 * its text between the normal and selected menu colours. Once initial loading is done, update
 * polls pads One to Four in turn. On a Start press, a pad with a controlling gamer index other
 * than -1 becomes the controlling pad: settings load, a sound plays and the main menu opens. For
 * any other pad, the sign-in guide opens. A counter bounces between 0 and 1000 ms, and drawText
 * blends the two colours by it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    public class MenuEntryPeekStartPress : MenuEntryBase
    {
        bool colorCountUp;
        int colorCounter;

        string pressStartText = "Press Start";
        string loadingText = "Loading...";

        
        public MenuEntryPeekStartPress(float x, float y, float w, float h, Menu menu)
            :
            base(x, y, w, h, true, true, true, menu)
        {
            // The pulse starts at the unselected-colour end and counts upward.
            colorCountUp = true;
            colorCounter = 0;
        }

        public override void update(int ms)
        {
            base.update(ms);
            // Until initial loading completes, Start presses are ignored and drawText shows the
            // loading text instead.
            if (GameApp.initLoadCompleted == true)
            {
                GamePadState padState;
                GamePadButtons padButtons;


                // The state is polled every frame, so a held Start button reads as pressed on
                // every frame it stays down.
                padState = GamePad.GetState(PlayerIndex.One);
                if (padState.IsConnected == true)
                {

                    padButtons = padState.Buttons;

                    if (padButtons.Start == ButtonState.Pressed)
                    {
                        // When getControllingGamerIndex returns -1 for this pad, the sign-in guide
                        // is opened instead of moving to the main menu.
                        if (TConfiguration.getControllingGamerIndex(0) != -1)
                        {
                            TConfiguration.controllingPlayerGamePadIndex = 0;
                            TConfiguration.LoadSettings();
                            Sound.playSound(20);
                            menu.changeMenu(TConfiguration.MENUID_MAIN);
                        }
                        else
                        {
                            GamerServicesHelper.ShowGuideSignIn();
                        }

                    }
                }

                // The pads are checked in order with no early return, so if several press Start in
                // the same frame each branch runs. The last qualifying pad is left in
                // controllingPlayerGamePadIndex.
                padState = GamePad.GetState(PlayerIndex.Two);
                if (padState.IsConnected == true)
                {

                    padButtons = padState.Buttons;

                    if (padButtons.Start == ButtonState.Pressed)
                    {
                        if (TConfiguration.getControllingGamerIndex(1) != -1)
                        {
                            TConfiguration.controllingPlayerGamePadIndex = 1;
                            TConfiguration.LoadSettings();
                            Sound.playSound(20);
                            menu.changeMenu(TConfiguration.MENUID_MAIN);
                        }
                        else
                        {
                            GamerServicesHelper.ShowGuideSignIn();
                        }

                    }
                }


                padState = GamePad.GetState(PlayerIndex.Three);
                if (padState.IsConnected == true)
                {

                    padButtons = padState.Buttons;

                    if (padButtons.Start == ButtonState.Pressed)
                    {
                        if (TConfiguration.getControllingGamerIndex(2) != -1)
                        {
                            TConfiguration.controllingPlayerGamePadIndex = 2;
                            TConfiguration.LoadSettings();
                            Sound.playSound(20);
                            menu.changeMenu(TConfiguration.MENUID_MAIN);
                        }
                        else
                        {
                            GamerServicesHelper.ShowGuideSignIn();
                        }

                    }
                }

                padState = GamePad.GetState(PlayerIndex.Four);
                if (padState.IsConnected == true)
                {

                    padButtons = padState.Buttons;

                    if (padButtons.Start == ButtonState.Pressed)
                    {
                        if (TConfiguration.getControllingGamerIndex(3) != -1)
                        {
                            TConfiguration.controllingPlayerGamePadIndex = 3;
                            TConfiguration.LoadSettings();
                            Sound.playSound(20);
                            menu.changeMenu(TConfiguration.MENUID_MAIN);
                        }
                        else
                        {
                            GamerServicesHelper.ShowGuideSignIn();
                        }

                    }
                }
            }
            


            //continuosly update the color counter for blinking the "Press Start" text
            if (colorCountUp == true)
            {
                // The counter moves by the elapsed ms; at 950 with a 100 ms frame it reaches 1050,
                // is clamped to 1000 and the direction flips, so a full pulse takes about two
                // seconds.
                colorCounter += ms;
                if (colorCounter > 1000)
                {
                    colorCounter = 1000;
                    colorCountUp = false;
                }
            }
            else
            {
                // This mirrors the upward clamp: from 50 with a 100 ms frame it reaches -50, is
                // clamped to 0 and starts counting up again.
                colorCounter -= ms;
                if (colorCounter < 0)
                {
                    colorCounter = 0;
                    colorCountUp = true;
                }

            }
        }
        
        public override void drawText(float opacity, Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {

            Color textColor;
            Vector4 unselectedColorVec;
            Vector4 selectedColorVec;
            Vector4 colVec;
            string str;

            unselectedColorVec = MenuEntryBase.MENU_ENTRY_TEXT_COLOR.ToVector4();
            selectedColorVec = MenuEntryBase.MENU_ENTRY_SELECTED_COLOR.ToVector4();

            // The blend is linear: counter 0 gives the pure unselected colour, 1000 the pure
            // selected one, and 250 gives 75% unselected plus 25% selected.
            colVec = unselectedColorVec * ((1000 - colorCounter) * 0.001f) + selectedColorVec * ((colorCounter) * 0.001f);
            // Alpha is replaced by the menu opacity, so the pulse changes only the hue and the
            // frame's fade still applies.
            colVec.W = opacity;
            textColor = new Color(colVec);
            
            if (GameApp.initLoadCompleted == true)
            {
                str = pressStartText;
            }
            else
            {
                str = loadingText;
            }
                        

            drawString(str, textColor, spriteBatch);
        }

    }


}
