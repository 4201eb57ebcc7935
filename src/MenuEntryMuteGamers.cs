/*
 * A menu switch that flips TConfiguration.muteOtherPlayers and shows its state as ON or OFF.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
public class MenuEntryMuteGamers : MenuEntryBase
{
    string muteOtherGamersString = "Mute voice: ";


    public MenuEntryMuteGamers(float x, float y, float w, float h, Menu menu)
        : base(x, y, w, h, true, true, true, menu)
    {
        helpString = "Mutes other gamers voice communication locally.";
    }

    public override void leftPressed()
    {
        // Left, right and select all toggle the same flag, so the direction of the press has no
        // effect.
        TConfiguration.muteOtherPlayers = !TConfiguration.muteOtherPlayers;
    }

    public override void rightPressed()
    {
        TConfiguration.muteOtherPlayers = !TConfiguration.muteOtherPlayers;
    }

    public override void selectPressed()
    {
        rightPressed();
    }
    
    public override void drawText(float opacity, SpriteBatch spriteBatch)
    {
        Color textColor = getSelectSwitchColor(opacity);

        // The label is rebuilt from the global setting on every draw, so changes made anywhere
        // else show up at once.
        string tString = muteOtherGamersString;
        if (TConfiguration.muteOtherPlayers)
            tString += "ON";
        else
            tString += "OFF";

        drawString(tString, textColor, spriteBatch);
    }
}
}
