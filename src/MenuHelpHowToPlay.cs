/*
 * Help pages built as MenuFrame screens. Their constructors place entries at fixed x, y, width and
 * height values and keep the Menu in iMenu, because the frame base is constructed without it. In
 * each page's update the back button sends the player to HELP_MENU, and then the frame is handed
 * to base.update. The rules page also moves to HELP_MENU_HOWTOPLAY2 on select, while the item
 * pages are chained by "Next" entries from DESC1 through DESC4, whose "Ok" entry returns to
 * HELP_MENU.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    //Menu help item page
    public class MenuHelpHowToPlay : MenuFrame
    {
        /// <summary>
        /// Kept because update needs it to change pages, and the MenuFrame base constructor is
        /// called without a menu.
        /// </summary>
        private Menu iMenu;
        /// <summary>
        /// Shown through messageBox and assigned to it on every activation rather than in the
        /// constructor.
        /// </summary>
        string gameInfoString = "The game takes place in various virtual reality arenas. After being reality shifted, a player starts in an arena with 100 combat energy points and an energy pistol with 20 energy blips. Inside of the arena a player can collect items with beneficial effects and shoot energy blips at other players. If a player is hit by an energy blip, the player's combat energy points are reduced by a certain amount. If a player's combat energy points are depleted, the player is temporarily reality shifted out of the arena for regeneration. The player who originated an energy blip which caused another players combat energy to drop below zero has its score increased by one. If the energy blip originating and receiving player is the same, the player has its score decreased by one. There is no time or score limit for a game.";
        private MenuEntryMessageBox messageBox;

        public MenuHelpHowToPlay(Menu menu)
            :base()
        {
            //set menu entries
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Laws of the game", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            // The frame image and the message box share the rectangle 0.2, 0.35 with size 0.6 by
            // 0.6, so the message text occupies the same area as the framed image, which is added
            // first.
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.6f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));
            // Kept in a field as well as added to the frame, so menuActivated can set its text
            // later.
            messageBox = new MenuEntryMessageBox(0.2f, 0.35f, 0.6f, 0.6f, menu);
            addMenuEntry(messageBox);

            iMenu = menu;
        }

        public override void menuActivated()
        {
            // The text is set after base activation and again on every activation, so the box
            // holds gameInfoString whenever this page opens.
            base.menuActivated();
            //set message text
            messageBox.setText(gameInfoString);
        }

        /// <summary>
        /// Both button checks come before base.update, so a page change is requested before the
        /// frame's entries get this update.
        /// </summary>
        public override void update(int ms, MenuButtons menuButtons)
        {
            //change menu
            if (menuButtons.backPressed)
            {
                // changeMenu does not end the method, so base.update below still runs for this
                // frame.
                iMenu.changeMenu((int)Menu.MENUIDS.HELP_MENU);
            }
            //change menu
            if (menuButtons.selectPressed)
            {
                iMenu.changeMenu((int)Menu.MENUIDS.HELP_MENU_HOWTOPLAY2);
            }

            //update
            base.update(ms, menuButtons);
        }

    }

    //Menu help item page
    public class MenuHelpItemDescription1 : MenuFrame
    {
        /// <summary>
        /// Same role as iMenu on the rules page: update uses it for the back button.
        /// </summary>
        private Menu iMenu;

        /// <summary>
        /// Rows are 0.075 high and step 0.085 in y (0.375, 0.46, 0.545, 0.63, 0.715). The last row
        /// ends at 0.79, inside the image area from 0.35 to 0.85, and "Next" sits just below at
        /// 0.85.
        /// </summary>
        public MenuHelpItemDescription1(Menu menu)
            : base()
        {
            //set menu entries
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Energy items", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.5f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));
            // Forward link to the blip item page, whereas back in update goes to HELP_MENU, not to
            // an earlier page.
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.85f, 0.6f, 0.1f, "Next", (int)Menu.MENUIDS.HELP_MENU_DESC2, menu));
            //list icons
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.375f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.SMALL_COMBAT_ENERGY_INDEX], "Small combat energy", "Replenishes 10 combat energy points", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.46f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.MEDIUM_COMBAT_ENERGY_INDEX], "Medium combat energy", "Replenishes 25 combat energy points", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.545f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.LARGE_COMBAT_ENERGY_INDEX], "Large combat energy", "Replenishes 100 combat energy points", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.63f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.YELLOW_ARMOR_ENERGY_INDEX], "Yellow armor energy", "Replenishes 50 armor energy points", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.715f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.RED_ARMOR_ENERGY_INDEX], "Red armor energy", "Replenishes 100 armor energy points", menu));

            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            //change menu
            if (menuButtons.backPressed)
            {
                // Back always jumps to HELP_MENU, not to the previous page in the Next chain.
                iMenu.changeMenu((int)Menu.MENUIDS.HELP_MENU);
            }

            //update
            base.update(ms, menuButtons);
        }

    }

    //Menu help item page
    public class MenuHelpItemDescription2 : MenuFrame
    {
        private Menu iMenu;

        /// <summary>
        /// Same layout as the energy page: five rows 0.085 apart starting at 0.375 over a 0.5-high
        /// image, with "Next" at 0.85.
        /// </summary>
        public MenuHelpItemDescription2(Menu menu)
            : base()
        {
            //set menu entries
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Blip items", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.5f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));
            // Continues the chain to the weapons page, DESC3.
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.85f, 0.6f, 0.1f, "Next", (int)Menu.MENUIDS.HELP_MENU_DESC3, menu));
            //list icons
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.375f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.SINGLE_ENERGY_BLIP_INDEX], "Single energy blips", "20 energy blips for the energy pistol or the multi purpose energy rifle in sequential mode", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.46f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.ENERGY_SCATTER_BLIP_INDEX], "Energy scatter blips", "5 energy scatter blips for the multi purpose energy rifle in scatter mode", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.545f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.ENERGY_BLIP_BOMB_INDEX], "Energy blip bombs", "5 energy blip bombs for the energy rocket launcher or the multi purpose energy rifle in energy bomb mode", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.63f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.ENERGY_BLIP_RAY_INDEX], "Energy blip rays", "5 energy blip rays for the energy rifle", menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.715f, 0.6f, 0.075f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.ADRIFT_ENERGY_BLIP_INDEX], "Adrift energy blips", "When a player is reality shifted from the arena his remaining energy blips are left in the arena in these items", menu));

            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            //change menu
            if (menuButtons.backPressed)
            {
                // As on the other item pages, back goes straight to HELP_MENU.
                iMenu.changeMenu((int)Menu.MENUIDS.HELP_MENU);
            }

            //update
            base.update(ms, menuButtons);
        }

    }

    //Menu help item page
    public class MenuHelpItemDescription3 : MenuFrame
    {
        private Menu iMenu;

        /// <summary>
        /// Three taller rows, each 0.3 high and starting at 0.275, 0.425 and 0.575 (0.15 apart).
        /// Each passes an extra 0.075f after its description, unlike the rows on the energy and
        /// blip pages.
        /// </summary>
        public MenuHelpItemDescription3(Menu menu)
            : base()
        {
            //set menu entries
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Weapons", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.5f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));
            // Leads to DESC4, the last page of the chain.
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.85f, 0.6f, 0.1f, "Next", (int)Menu.MENUIDS.HELP_MENU_DESC4, menu));
            //list icons
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.275f, 0.6f, 0.3f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.MULTI_PURPOSE_ENERGY_RIFLE_INDEX], "Multi purpose energy rifle", "The multi purpose energy rifle has three firing modes. One allows shooting single energy blips at a high rate and one allows shooting scatter blips at a lower rate. Another firing mode allows launching energy blip bombs on a ballistic trajectory. When picked up, it comes with 20 single energy blips, 5 energy scatter blips and 2 energy blip bombs", 0.075f, menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.425f, 0.6f, 0.3f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.ENERGY_ROCKET_LAUNCHER_INDEX], "Energy rocket launcher", "The energy rocket launcher allows shooting energy blip bombs on a missile trajectory and comes with 5 energy blip bombs", 0.075f, menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.575f, 0.6f, 0.3f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.ENERGY_RIFLE_INDEX], "Energy rifle", "The energy rifle shoots energy blip rays for an undelayed reach of target, it comes with 5 energy blip rays", 0.075f, menu));
            
            iMenu = menu;
        }

        /// <summary>
        /// Back behaves as on the other item pages and ignores where the chain was entered.
        /// </summary>
        public override void update(int ms, MenuButtons menuButtons)
        {
            //change menu
            if (menuButtons.backPressed)
            {
                iMenu.changeMenu((int)Menu.MENUIDS.HELP_MENU);
            }

            //update
            base.update(ms, menuButtons);
        }

    }

    //Menu help item page
    public class MenuHelpItemDescription4 : MenuFrame
    {
        private Menu iMenu;

        /// <summary>
        /// Last page of the chain: its entry is labelled Ok and targets HELP_MENU, the same menu
        /// back leads to, so both inputs leave the help pages.
        /// </summary>
        public MenuHelpItemDescription4(Menu menu)
            : base()
        {
            //set menu entries
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Misc", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryStaticImage(0.2f, 0.35f, 0.6f, 0.5f, 15, ResInterfaceTexture.menuMessageBoxRectangle, false, false, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.85f, 0.6f, 0.1f, "Ok", (int)Menu.MENUIDS.HELP_MENU, menu));
            //list icons
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.375f, 0.6f, 0.2f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.JUMPPAD_INDEX], "Jumppad", "A jumppad accelerates a player to a preset speed. Usually jumppads are used to get to areas in an arena which would otherwise be unreachable", 0.075f, menu));
            addMenuEntry(new MenuEntryStaticLabelSelectable(0.225f, 0.575f, 0.6f, 0.2f, (int)MenuEntryBase.MENU_ENTRY_LABELED_ICON_BOX_COL.CENTER, ResInterfaceTexture.itemIconRectangle[(int)GameArenaItem.CategoryFlags.TELEPORTER_INDEX], "Teleporter", "A teleporter relocates a player from one location in the arena to another instantly when the player walks into it", 0.075f, menu));

            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            //change menu
            if (menuButtons.backPressed)
            {
                iMenu.changeMenu((int)Menu.MENUIDS.HELP_MENU);
            }

            //update
            base.update(ms, menuButtons);
        }

    }
}
