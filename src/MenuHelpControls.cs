/*
 * Builds the controller help screen from layered images: a message-box frame, a controller
 * background and a controller foreground. The foreground is drawn in the text pass. Small info
 * hotspots, each with a text for one button or stick, are placed over the picture. Pressing back,
 * or selecting Back, returns to the help hub.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    public class MenuHelpControls : MenuFrame
    {
        private Menu iMenu = null;

        public MenuHelpControls(Menu menu)
            : base()
        {
            String tString;

            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Game Controls", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            // The background layers are drawn in the draw pass, and the foreground layer, whose
            // final argument is true, is drawn in the text pass. All three images stretch to their
            // areas without keeping the aspect ratio.
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.5f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));
            addMenuEntry(new MenuEntryStaticImage(0.21875f, 0.35f, 0.5625f, 0.5f, 25, ResInterfaceTexture.controlsImageBackgroundRectangle, false, false, menu));
            addMenuEntry(new MenuEntryStaticImage(0.21875f, 0.35f, 0.5625f, 0.5f, 26, ResInterfaceTexture.controlsImageForegroundRectangle, false, true, menu));

            addMenuEntry(new MenuEntryChangeMenu(0.2f,  0.85f, 0.6f,  0.1f, "Back", TConfiguration.MENUID_HELP, menu));




            // Each hotspot is diffx * 2 = 0.025 wide and tall. Its x is shifted left by diffy =
            // 0.0125 * 9 / 16 ≈ 0.00703, and its y is shifted up by diffx = 0.0125.
            float diffx = 0.0125f;
            float diffy = diffx * 9 / 16;

            // Hotspot texts use "\r\n" to split the control name from its description lines.
            tString = "Left Trigger:\r\nDo jump.\r\nIf controls are swapped: Do attack.";
            addMenuEntry(new MenuEntryInfoString(0.421f - diffy, 0.437f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Right Trigger:\r\nDo attack.\r\nIf controls are swapped: Do jump.";
            addMenuEntry(new MenuEntryInfoString(0.574f - diffy, 0.437f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Left Bumper:\r\nShows the players scores.\r\nIf pressed while the right bumper buttons is pressed, shows the players pings.";
            addMenuEntry(new MenuEntryInfoString(0.379f - diffy, 0.476f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Right Bumper:\r\nIf pressed, changes the behavior of other controls.";
            addMenuEntry(new MenuEntryInfoString(0.589f - diffy, 0.476f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Left Thumbstick\r\nControls the players movement.\r\nIf pressed, accelerates rotation speed.\r\nIf controls are swapped: Controls the players orientation.";
            addMenuEntry(new MenuEntryInfoString(0.396f - diffy, 0.611f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Right Thumbstick:\r\nControls the players orientation.\r\nIf pressed, accelerates rotation speed.\r\nIf controls are swapped: Controls the players movement.";
            addMenuEntry(new MenuEntryInfoString(0.544f - diffy, 0.694f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Back:\r\nOpens the ingame menu.";
            addMenuEntry(new MenuEntryInfoString(0.464f - diffy, 0.590f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Start:\r\nIf currently observing, enters the game.";
            addMenuEntry(new MenuEntryInfoString(0.535f - diffy, 0.588f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "X Button:\r\nSelects the energy rocket launcher.\r\nIf pressed while the right bumper button is pressed: Selects the multi purpose energy rifle in energy bomb mode.";
            addMenuEntry(new MenuEntryInfoString(0.569f - diffy, 0.587f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "Y Button:\r\nSelects the energy pistol, then the mystery energy stick.\r\nPressing the right bumper button reverses the order of selection.";
            addMenuEntry(new MenuEntryInfoString(0.598f - diffy, 0.541f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "B Button:\r\nSelects the multi purpose energy rifle in scatter mode, then in sequential mode, then in energy bomb mode.\r\nPressing the right bumper button reverses the order of selection.";
            addMenuEntry(new MenuEntryInfoString(0.622f - diffy, 0.588f-diffx, diffx*2, diffx*2, tString, menu));
            tString = "A Button:\r\nSelects the energy rifle, then toggles zoom.";
            addMenuEntry(new MenuEntryInfoString(0.591f - diffy, 0.626f-diffx, diffx*2, diffx*2, tString, menu));

            iMenu = menu;
        }


        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed)
            {
                // Back from this page goes to the help hub, not the main menu.
                iMenu.changeMenu(TConfiguration.MENUID_HELP);
            }
            base.update(ms, menuButtons);
        }

    }
}
