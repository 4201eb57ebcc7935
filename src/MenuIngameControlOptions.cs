/*
 * Builds the in-game controls screen, with entries for X and Y rotation speed, pitch inversion,
 * control swap and automatic weapon switching, plus Back. Both the Back entry and the back button
 * return to the in-game pause menu instead of the main menu.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuIngameControlOptions : MenuFrame
    {
        Menu iMenu;

        public MenuIngameControlOptions(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Controls", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            addMenuEntry(new MenuEntryRotationSpeedX(0.2f, 0.35f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryRotationSpeedY(0.2f, 0.45f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryInvertPitch(0.2f, 0.55f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntrySwapControls(0.2f, 0.65f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryAutoWeaponSwitch(0.2f, 0.75f, 0.6f, 0.1f, menu));
            addMenuEntry(new MenuEntryChangeMenu(0.2f, 0.85f, 0.6f, 0.1f, "Back", TConfiguration.MENUID_INGAMEPAUSE, menu));

            iMenu = menu;
        }

        public override void update(int ms, MenuButtons menuButtons)
        {
            if (menuButtons.backPressed == true)
            {
                // The back button goes to MENUID_INGAMEPAUSE, the same target as the Back entry
                // added above.
                iMenu.changeMenu(TConfiguration.MENUID_INGAMEPAUSE);
            }
            base.update(ms, menuButtons);
        }



    }
}
