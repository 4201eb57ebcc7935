/*
 * Settings spin box that flips TConfiguration.invertPitchAngleRotation and draws it as "Invert Y:
 * ON" or "Invert Y: OFF". Left, right and select each invert the same shared flag, so any of them
 * switches to the other state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    //Menu entry spin box for invert pitch angle rotation parameter
    public class MenuEntryInvertPitch : MenuEntryBase
    {
        private string invertPitchAngleString = "Invert Y: ";

        public MenuEntryInvertPitch(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            helpString = "Wether or not to invert the pitch rotation.";
        }

        public override void leftPressed()
        {
            // With only two states both directions have the same effect, so left mirrors right.
            TConfiguration.invertPitchAngleRotation = !TConfiguration.invertPitchAngleRotation;
        }
        public override void rightPressed()
        {
            TConfiguration.invertPitchAngleRotation = !TConfiguration.invertPitchAngleRotation;
        }
        public override void selectPressed()
        {
            rightPressed();
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            //get color
            Color c = getSelectSwitchColor(opacity);
            //get string and draw it with the string and color
            string s = invertPitchAngleString;
            // The flag is read from the shared configuration on every draw, so the label shows its
            // current value even if something else changed it.
            if (TConfiguration.invertPitchAngleRotation)
            {
                s += "ON";
            }
            else
            {
                s += "OFF";
            }
            drawString(s, c, spriteBatch);
        }
    }
}
