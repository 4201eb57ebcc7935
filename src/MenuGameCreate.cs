/*
 * Builds the create-game screen, with every entry placed in viewport fractions: a title, a blank
 * string entry and the map picker on the same rectangle, and player-count, game-type and start
 * entries. A Back entry and three non-selectable fillers follow. update sends the back button to
 * the main menu before the base frame update runs.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuGameCreate : MenuFrame
    {
        Menu iMenu;

        public MenuGameCreate(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Create Game", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));

            // This blank string shares the exact rectangle of the map picker added next, giving
            // that area a second entry with the highlight colour.
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.35f, 0.17f, 0.3f, " ", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryCurrentMap(0.2f, 0.35f, 0.17f, 0.3f, menu));

            addMenuEntry(new MenuEntryNumPlayers(0.37f, 0.35f, 0.43f, 0.1f, menu));
            addMenuEntry(new MenuEntryGameType(0.37f, 0.45f, 0.43f, 0.1f, true, menu));
            addMenuEntry(new MenuEntryStartGame(0.37f, 0.55f, 0.43f, 0.1f, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_MAIN, menu));

            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.75f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.85f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryNonselectable(0.2f, 0.95f, 0.6f, 0.1f, menu));

            iMenu = menu;
        }

        /// <summary>
        /// Adds nothing beyond the base activation.
        /// </summary>
        public override void menuActivated()
        {
            base.menuActivated();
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
