/*
 * Adjusts the global sound volume, a float from 0 to 1 changed in steps of 0.1, and shows it as a
 * rounded percentage.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class MenuEntrySoundVolume : MenuEntryBase
    {
        string volumeString = "Sound Volume: ";

        public MenuEntrySoundVolume(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            helpString = "Adjust the volume of the sound effects.";
        }

        public override void leftPressed()
        {
            // Left and right stop at the ends of the range instead of wrapping.
            TConfiguration.soundVolume -= 0.1f;
            if (TConfiguration.soundVolume < 0.0f)
                TConfiguration.soundVolume = 0.0f;
        }

        public override void rightPressed()
        {
            TConfiguration.soundVolume += 0.1f;
            if (TConfiguration.soundVolume > 1.0f)
                TConfiguration.soundVolume = 1.0f;
        }

        public override void selectPressed()
        {
            // Select steps upward and wraps to 0 after full volume. The 1.0001 limit allows for
            // float rounding, so a sum of about 1.0 still counts as full; from 1.0 the next press
            // gives 1.1, which resets to 0.
            TConfiguration.soundVolume += 0.1f;
            if (TConfiguration.soundVolume > 1.0001f)
                TConfiguration.soundVolume = 0.0f;
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            // Adding 0.5 before the int cast rounds to the nearest percent, so 0.6999 shows as
            // 70%.
            drawString(volumeString + (int)(TConfiguration.soundVolume * 100 + 0.5f) + "%", textColor, spriteBatch);
        }
    }
}
