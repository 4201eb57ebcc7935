/*
 * Settings spin box that flips the shared TConfiguration.allowNoAmmoAutoWeaponSwitch flag and
 * draws its state as ON or OFF. Left, right and select all lead to the same inversion, so the
 * entry acts as a two-state toggle whichever input is used.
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
    //Menu entry spin box for disable/enable auto weapon switch
    public class MenuEntryAutoWeaponSwitch : MenuEntryBase
    {
        private string autoWeaponSwitchString = "Auto Weapon Switch: ";

        public MenuEntryAutoWeaponSwitch(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            helpString = "When pickung up weapons, wether or not to automatically switch to the newly acquired weapon if it is better than the currently equipped. If there is no ammunition left for the current weapon, wether or not to automatically switch to another weapon.";
        }

        public override void leftPressed()
        {
            // Left and right do the same thing because there are only two states, so inverting
            // from either side lands on the other one.
            TConfiguration.allowNoAmmoAutoWeaponSwitch = !TConfiguration.allowNoAmmoAutoWeaponSwitch;
        }
        public override void rightPressed()
        {
            TConfiguration.allowNoAmmoAutoWeaponSwitch = !TConfiguration.allowNoAmmoAutoWeaponSwitch;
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
            string s = autoWeaponSwitchString;
            // The label is rebuilt on every draw from the shared flag, so a change made elsewhere
            // shows up at once; for example, true is drawn as "Auto Weapon Switch: ON".
            if (TConfiguration.allowNoAmmoAutoWeaponSwitch)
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
