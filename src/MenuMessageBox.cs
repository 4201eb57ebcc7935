/*
 * Wraps a single supplied message-box entry as its own frame; the menu argument is not stored.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuMessageBox : MenuFrame
    {

        public MenuMessageBox(MenuEntryMessageBox messageBox, Menu menu) : base()
        {
            addMenuEntry(messageBox);
        }
        
    }
}
