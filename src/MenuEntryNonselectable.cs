/*
 * Plain MenuEntryBase entry whose constructor passes false as the last flag.
 */
namespace SelroBex
{
    public class MenuEntryNonselectable : MenuEntryBase
    {
        public MenuEntryNonselectable(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, false, menu)
        {
        }
    }
}
