/*
 * Builds the network options screen with region, mute and net-data recording entries and a Back
 * entry. The back button also returns to the options menu before the base update runs.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuNetworkOptions : MenuFrame
    {
        Menu iMenu;

        public MenuNetworkOptions(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Network", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            // This passes true to the region entry, where the join search screen passes false to
            // the same entry type.
            addMenuEntry(new MenuEntryMultiplayerRegion(0.2f, 0.35f, 0.6f, 0.1f, menu, true));
            addMenuEntry(new MenuEntryMuteGamers(0.2f, 0.45f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryRecordNetdata(0.2f, 0.55f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.65f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_OPTIONS, menu));
            
            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed == true)
            {
                iMenu.changeMenu(TConfiguration.MENUID_OPTIONS);
            }
            base.update(ms, menuButtons);
        }



    }
}
