/*
 * Defines three menu pages and one background frame on top of MenuFrame. Each lays out its entries
 * in viewport fractions, with a title row at 0.2 and content below. Two pages show fixed text in a
 * message box, filled in menuActivated after the base reset. The three pages override update to
 * switch the owning Menu to another page on back or select, and the base then handles the same
 * buttons. MenuDemoTeaser also writes the demo settings into TConfiguration and starts the game
 * when select is pressed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    public class MenuHelpHowToPlay2 : MenuFrame
    {
        /// <summary>
        /// Owning menu, used to switch pages.
        /// </summary>
        Menu iMenu;
        MenuEntryMessageBox messageBox;

        string gameInfoString = "Iside of an arena a player may find and be able to pick up several different items. Beneficial effects of some items is the replenishment of combat energy and armor energy. The effect of armor energy is the reduction of the reduction of combat energy when being hit by an energy blip. There are three different weapon items which can be found in some arenas: The multi purpose energy rifle, the energy rocket launcher and the energy rifle. Complementary to the weapons, there are items for the accumulation of energy blips, energy scatter blips, energy blip bombs and energy blip rays which are used as ammunition for the weapons.";

        public MenuHelpHowToPlay2(Menu menu)
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Laws of the game", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            // The background image and the message box share the same area, so the text is drawn
            // over the image.
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.6f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));

            messageBox = new MenuEntryMessageBox(0.2f, 0.35f, 0.6f, 0.6f, menu);

            addMenuEntry(messageBox);

            iMenu = menu;
        }

        public override void menuActivated()
        {
            base.menuActivated();
            // Set after base.menuActivated so the entries' reset runs before the text is applied.
            messageBox.setText(gameInfoString);
        }
        public override void update(int ms, MenuButtons menuButtons)
        {
            // Back and select both return to the first help page; base.update still runs
            // afterwards with the same buttons.
            if (menuButtons.backPressed || menuButtons.selectPressed)
            {
                iMenu.changeMenu((int)Menu.menuNames.HelpHowToPlay1Menu);
            }
            base.update(ms, menuButtons);
        }
    }


    /// <summary>
    /// Eight rows with no input handling of their own: a 0.15-tall title row at 0.2, then 0.1-tall
    /// rows from 0.35 to 0.95.
    /// </summary>
    public class MenuMenuBackground : MenuFrame
    {
        public MenuMenuBackground(Menu menu)
        {
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.2f, 0.6f, 0.15f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.35f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.45f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.55f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.65f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.75f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.85f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.95f, 0.6f, 0.1f, menu));
        }
    }


    public class MenuControlOptions : MenuFrame
    {
        Menu iMenu;

        /// <summary>
        /// A title, five entries, and a Back entry leading to TConfiguration.MENUID_OPTIONS,
        /// stacked in 0.1 steps from 0.35.
        /// </summary>
        public MenuControlOptions(Menu menu)
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Controls", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));

            addMenuEntry(new MenuEntryRotationSpeedX(0.2f, 0.35f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryRotationSpeedY(0.2f, 0.45f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryInvertPitch(0.2f, 0.55f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntrySwapControls(0.2f, 0.65f, 0.6f, 0.1f, menu));

            addMenuEntry(new MenuEntryAutoWeaponSwitch(0.2f, 0.75f, 0.6f, 0.1f, menu));

            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.85f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_OPTIONS, menu));
            
            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            // The back button leads to the same page as the Back entry.
            if (menuButtons.backPressed)
            {
                iMenu.changeMenu(TConfiguration.MENUID_OPTIONS);
            }
            base.update(ms, menuButtons);
        }
    }

    public class MenuDemoTeaser : MenuFrame
    {
        Menu iMenu;
        MenuEntryMessageBox messageBox;

        string infoString = "You are about to start the demo of the game.\nThe full game will allow you to create or join private or public multiplayer games on any of eight maps with up to eight player slots. Additionally, it allows to create local games with the player slots filled with AI controlled players.\nThe maps in the full game will have items such as the energy rocket launcher or the energy rifle.\nThe demo will be a local game with eight players on a small map.\nEnjoy.";

        public MenuDemoTeaser(Menu menu)
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Demo", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.6f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));

            messageBox = new MenuEntryMessageBox(0.2f, 0.35f, 0.6f, 0.6f, menu);

            addMenuEntry(messageBox);

            iMenu = menu;
        }

        public override void menuActivated()
        {
            base.menuActivated();
            messageBox.setText(infoString);
        }
        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed)
            {
                iMenu.changeMenu((int)Menu.menuNames.MainMenu);
            }
            // Sets up a demo game with MAX_PLAYERS players on map index 2, starts it, and switches
            // to PlayingTheGameRulesMenu.
            if (menuButtons.selectPressed)
            {
                TConfiguration.gameType = (int)GameType.Demo;
                TConfiguration.numPlayers = TConfiguration.MAX_PLAYERS;
                TConfiguration.mapToPlay = 2;
                GameApp.startGame(null, null);
                iMenu.changeMenu((int)Menu.menuNames.PlayingTheGameRulesMenu);
                // Cleared so the base.update that follows does not also pass select to the
                // selected entry.
                menuButtons.selectPressed = false;
            }
            base.update(ms, menuButtons);
        }

    }


}
