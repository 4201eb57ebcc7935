/*
 * Toggles the global TConfiguration.doRecordNetdata setting and shows it as ON or OFF after the
 * label.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class MenuEntryRecordNetdata : MenuEntryBase
    {
        string recordNetdataString = "Record games: ";

        public MenuEntryRecordNetdata(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            helpString = "Records the games you play, so that the last one can be saved under Replays.";
        }

        /// <summary>
        /// Left, right and select all flip the same flag, so every press toggles it whatever its
        /// direction.
        /// </summary>
        public override void leftPressed()
        {
            TConfiguration.doRecordNetdata = !TConfiguration.doRecordNetdata;
        }

        public override void rightPressed()
        {
            TConfiguration.doRecordNetdata = !TConfiguration.doRecordNetdata;
        }

        public override void selectPressed()
        {
            rightPressed();
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);

            // The label is rebuilt from the current setting on every draw, so changes made
            // elsewhere show at once.
            string tString = recordNetdataString;
            if (TConfiguration.doRecordNetdata)
                tString += "ON";
            else
                tString += "OFF";

            drawString(tString, textColor, spriteBatch);
        }
    }
}
