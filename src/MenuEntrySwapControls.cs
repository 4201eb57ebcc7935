/*
 * A menu switch that flips TConfiguration.swapControls, which the help text describes as swapping
 * the left and right stick and trigger roles, and shows the switch state as ON or OFF.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
public class MenuEntrySwapControls : MenuEntryBase
{
    string swapControlsString = "Swap Controls: ";

    public MenuEntrySwapControls(float x, float y, float w, float h, Menu menu)
        : base(x, y, w, h, true, true, true, menu)
    {
        helpString = "Per default the left thumbstick is used for movement, the left trigger is used for jumping, the right thumbstick is used for rotation and the right trigger is used for attacking. Left and Right can be exchanged using this switch.";
    }

    public override void leftPressed()
    {
        // Left, right and select all toggle the same flag, so the direction of the press has no
        // effect.
        TConfiguration.swapControls = !TConfiguration.swapControls;
    }

    public override void rightPressed()
    {
        TConfiguration.swapControls = !TConfiguration.swapControls;
    }

    public override void selectPressed()
    {
        rightPressed();
    }

    public override void drawText(float opacity, SpriteBatch spriteBatch)
    {
        Color textColor = getSelectSwitchColor(opacity);

        // The label is rebuilt from the global setting on every draw.
        string tString = swapControlsString;
        if (TConfiguration.swapControls)
            tString += "ON";
        else
            tString += "OFF";

        drawString(tString, textColor, spriteBatch);
    }
}
}
