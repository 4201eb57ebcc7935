/*
 * A menu switch that flips TConfiguration.unlockBandwidth, which the help text describes as
 * lifting the application's bandwidth throttling on a multiplayer host, and shows the switch state
 * as ON or OFF.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
public class MenuEntryUnlockBandwidth : MenuEntryBase
{
    string unlockBandwidthString = "Unlock bandwidth: ";

    public MenuEntryUnlockBandwidth(float x, float y, float w, float h, Menu menu)
        : base(x, y, w, h, true, true, true, menu)
    {
        helpString = "If enabled on a host, bandwidth usage in a multiplayer game is not throttled by the application, which can be used for System-Link multiplayer games.";
    }

    public override void leftPressed()
    {
        // Left, right and select all toggle the same flag, so the direction of the press has no
        // effect.
        TConfiguration.unlockBandwidth = !TConfiguration.unlockBandwidth;
    }

    public override void rightPressed()
    {
        TConfiguration.unlockBandwidth = !TConfiguration.unlockBandwidth;
    }

    public override void selectPressed()
    {
        rightPressed();
    }

    public override void drawText(float opacity, SpriteBatch spriteBatch)
    {
        Color textColor = getSelectSwitchColor(opacity);

        // The label is rebuilt from the global setting on every draw.
        string tString = unlockBandwidthString;
        if (TConfiguration.unlockBandwidth)
            tString += "ON";
        else
            tString += "OFF";
        drawString(tString, textColor, spriteBatch);
    }
}
}
