/*
 * Builds the replays screen: a title, an async menu change to the stored replays list, a
 * save-replay entry, Back to the main menu and three non-selectable fillers. The back button also
 * returns to the main menu and is checked before the base update.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuReplays : MenuFrame
    {
        Menu iMenu;

        public MenuReplays(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Replays", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryChangeMenuAsync(0.2f, 0.35f, 0.6f, 0.1f, "Stored Replays", TConfiguration.MENUID_STOREDREPLAYS, menu));
            addMenuEntry(new MenuEntrySaveReplay(0.2f, 0.45f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.55f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_MAIN, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.65f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.75f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.85f, 0.6f, 0.1f, menu));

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
