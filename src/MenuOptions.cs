/*
 * Builds the options screen, with links to the controls and network option screens, a sound volume
 * entry and Back. The back button leads to the main menu, the same target as the Back entry.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuOptions : MenuFrame
    {
        Menu iMenu;

        public MenuOptions(Menu menu) : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Options", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.35f, 0.6f, 0.1f, "Controls", TConfiguration.MENUID_CONTROLOPTIONS, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.45f, 0.6f, 0.1f, "Network", TConfiguration.MENUID_NETWORKOPTIONS, menu));
            addMenuEntry(new MenuEntrySoundVolume(0.2f, 0.55f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_MAIN, menu));
            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed == true)
            {
                iMenu.changeMenu(TConfiguration.MENUID_MAIN);
            }
            base.update(ms, menuButtons);
        }



    }
}
