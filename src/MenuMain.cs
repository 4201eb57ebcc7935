/*
 * Builds the main menu: a title, entries leading to create game, join search, replays, options and
 * help, and an exit entry. It has no update override, so the back button gets only the base
 * frame's handling here.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuMain : MenuFrame
    {
        Menu iMenu;

        public MenuMain(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Main Menu", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.35f, 0.6f, 0.1f, "Create Game", TConfiguration.MENUID_GAMECREATE, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.45f, 0.6f, 0.1f, "Join Game", TConfiguration.MENUID_JOINGAMESEARCH, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.55f, 0.6f, 0.1f, "Replays", TConfiguration.MENUID_REPLAYS, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Options", TConfiguration.MENUID_OPTIONS, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.75f, 0.6f, 0.1f, "Help", TConfiguration.MENUID_HELP, menu));
            addMenuEntry(new MenuEntryExit(0.2f, 0.85f, 0.6f, 0.1f, menu));

            iMenu = menu;
        }



    }
}
