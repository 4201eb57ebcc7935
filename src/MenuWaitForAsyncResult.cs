/*
 * Shows a Please Wait title until something sets the public targetMenuId, then switches to that
 * menu on the following update.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuWaitForAsyncResult : MenuFrame
    {

        public int targetMenuId;
        
        Menu iMenu;

        public MenuWaitForAsyncResult(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryStaticString(0.2f, 0.2f, 0.6f, 0.15f, "Please Wait", MenuEntryBase.MENU_ENTRY_HIGHLIGHT_COLOR, menu));
            iMenu = menu;
        }

        public override void menuActivated()
        {
            // -1 marks "no target yet"; clearing it on activation stops a target left over from an
            // earlier wait from causing an immediate jump.
            targetMenuId = -1;
            base.menuActivated();
        }

        

        public override void update(int ms, MenuButtons menuButtons)
        {
            // targetMenuId is not reset here, so changeMenu is called on every update while it
            // stays set.
            if (targetMenuId != -1)
            {
                iMenu.changeMenu(targetMenuId);
            }
            base.update(ms, menuButtons);
        }


    }
}
