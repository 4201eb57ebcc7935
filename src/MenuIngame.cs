/*
 * In-game menu frame that stacks its entries 0.1 apart from y 0.35 to 0.75 below a title, and
 * closes itself on back by clearing menuShown instead of switching menus.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    //Menu ingame
    public class MenuIngame : MenuFrame
    {
        /// <summary>
        /// Stored because update needs it, and the MenuFrame base constructor is called without the
        /// menu.
        /// </summary>
        private Menu iMenu;

        public MenuIngame(Menu menu)
            : base()
        {
            //set menu entries
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Game Menu", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryHideMenu(0.2f, 0.35f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryObserveGame(0.2f, 0.45f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryInviteFriend(0.2f, 0.55f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Controls", (int)Menu.MENUIDS.CONFIG_MENU_CONTROLS, menu));
            addMenuEntry(new MenuEntryLeaveGame(0.2f, 0.75f, 0.6f, 0.1f, menu));

            //store menu
            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            //close the menu window if back is pressed
            if (menuButtons.backPressed)
            {
                // This only hides the menu; no changeMenu call is made, so the current menu stays
                // this frame, and base.update still runs for the same input.
                iMenu.menuShown = false;
            }
            
            //update
            base.update(ms, menuButtons);
        }
    }
}
