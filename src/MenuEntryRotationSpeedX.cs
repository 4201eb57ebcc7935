/*
 * A menu slider for TConfiguration.playerRotationSpeedX. It steps the value in increments of 0.05
 * within [MIN_ROTATION_SPEED, MAX_ROTATION_SPEED] and shows it as a percentage of that range.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace SelroBex
{
    public class MenuEntryRotationSpeedX : MenuEntryBase
    {
        string sensitivityString = "Rotate-Acceleration X: ";
        public static float MIN_ROTATION_SPEED = 0.2f;
        public static float MAX_ROTATION_SPEED = 1.2f;


        public MenuEntryRotationSpeedX(float x, float y, float w, float h, Menu menu)
            : base(x, y, w, h, true, true, true, menu)
        {
            helpString = "Adjust pitch rotation sensitivity.";
        }

        public override void leftPressed()
        {
            // Left clamps at the minimum rather than wrapping.
            TConfiguration.playerRotationSpeedX -= 0.05f;
            if (TConfiguration.playerRotationSpeedX < MIN_ROTATION_SPEED)
                TConfiguration.playerRotationSpeedX = MIN_ROTATION_SPEED;
        }

        public override void rightPressed()
        {
            TConfiguration.playerRotationSpeedX += 0.05f;
            if (TConfiguration.playerRotationSpeedX > MAX_ROTATION_SPEED)
                TConfiguration.playerRotationSpeedX = MAX_ROTATION_SPEED;
        }

        public override void selectPressed()
        {
            // Unlike rightPressed, select wraps past the maximum back to the minimum, so repeated
            // presses cycle through the whole range. Example: 1.2 + 0.05 = 1.25, which becomes
            // 0.2.
            TConfiguration.playerRotationSpeedX += 0.05f;
            if (TConfiguration.playerRotationSpeedX > MAX_ROTATION_SPEED)
                TConfiguration.playerRotationSpeedX = MIN_ROTATION_SPEED;
        }

        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            base.draw(opacity, spriteBatch);
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            // Maps the range 0.2 to 1.2 onto 0 to 100. The added 0.0001 keeps float drift from
            // truncating one point low. Example: 0.65 gives (0.65 + 0.0001 - 0.2) / 1.0 * 100 =
            // 45.01, shown as 45%.
            int tempSens = (int)((TConfiguration.playerRotationSpeedX + 0.0001f - MIN_ROTATION_SPEED) / (MAX_ROTATION_SPEED - MIN_ROTATION_SPEED) * 100);
            string tString = sensitivityString + tempSens + "%";
            drawString(tString, textColor, spriteBatch);
        }
    }
}
