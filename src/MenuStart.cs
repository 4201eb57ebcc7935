/*
 * Holds only the Press Start entry, which handles its own input and menu change.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MenuStart : MenuFrame
    {

        public MenuStart(Menu menu)
            : base()
        {
            addMenuEntry(new MenuEntryPeekStartPress(0.2f, 0.2f, 0.6f, 0.15f, menu));
        }
    }
}
