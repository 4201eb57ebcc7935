/*
 * Shows a loading title with a percentage, and hides the whole menu once the shared load
 * percentage equals exactly 100.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuLoading : MenuFrame
    {
        Menu iMenu;

        public MenuLoading(Menu menu) : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Loading", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryLoadPercentage(0.2f, 0.35f, 0.6f, 0.1f, menu));

            iMenu = menu;

        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            if (TConfiguration.loadPercentage == 100)
            {
                // The percentage is reset to 0 before hiding, so the next time this screen updates
                // it does not hide the menu straight away.
                TConfiguration.loadPercentage = 0;
                iMenu.menuShown = false;
            }
            base.update(ms, menuButtons);
        }
    }
}
