/*
 * Menu entry that reports TConfiguration.loadPercentage as text; for example, a value of 42 is
 * drawn as "Done 42%".
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
#endregion

namespace SelroBex
{
    //Menu entry showing the load progress
    public class MenuEntryLoadPercentage : MenuEntryBase
    {
        private string percentageString = "Done ";

        public MenuEntryLoadPercentage(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, false, menu)
        {
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            string s = percentageString + TConfiguration.loadPercentage + "%";
            
            // Unlike the other entries, this one skips getSelectSwitchColor and uses
            // MENU_ENTRY_TEXT_COLOR, replacing only its alpha (W) with the given opacity.
            Vector4 f = MENU_ENTRY_TEXT_COLOR.ToVector4();
            f.W = opacity;
            Color c = new Color(f);
            drawString(s, c, spriteBatch);
        }
    }
}
