/*
 * The help hub menu. It offers a title, three entries that open help pages and a Back entry to the
 * main menu, and the controller's back button also returns to the main menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    public class MenuHelp : MenuFrame
    {
        private Menu iMenu = null;

        public MenuHelp(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Help", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            // The first page is addressed through the Menu.menuNames enumeration; the next two use
            // plain numeric menu ids.
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.35f, 0.6f, 0.1f, "Laws of the game", (int)Menu.menuNames.HelpHowToPlay1Menu, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.45f, 0.6f, 0.1f, "Game objects", 20, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.55f, 0.6f, 0.1f, "Game controls", 14, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_MAIN, menu));

            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            // The back button is handled here, in addition to the Back entry, before the base
            // update.
            if (menuButtons.backPressed)
            {
                iMenu.changeMenu(TConfiguration.MENUID_MAIN);
            }
            base.update(ms, menuButtons);
        }
    }
}
