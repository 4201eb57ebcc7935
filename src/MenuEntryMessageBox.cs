/*
 * Shows a scrollable, word-wrapped message inside a menu entry until it is dismissed. setText
 * breaks the message into lines that fit the inner text rectangle, records each line's vertical
 * offset and the total text height, and sets the box active. upPressed and downPressed move a
 * shared scroll offset. draw paints the frame and the button icons. drawText swaps in a
 * scissor-clipped sprite batch so that lines scrolled out of view are cut off. The box is hidden
 * again by selectPressed, or by update when TConfiguration.controllingPlayerGamePadIndex is -1.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace SelroBex
{
public class MenuEntryMessageBox : MenuEntryBase
{
    /// <summary>
    /// Wrapped lines from the last setText call; each line's position.Y is its top edge as a
    /// fraction of viewport height, measured from the first line.
    /// </summary>
    List<MessageBoxString> messageStrings = new List<MessageBoxString>();
    const float stringScale = 0.75f;
    bool active = false;
    /// <summary>
    /// Scroll amount as a fraction of viewport height, kept at 0 or above by both scroll handlers.
    /// </summary>
    float offsetY = 0f;
    /// <summary>
    /// Sum of the scaled line heights; it is in pixels while setText runs and a fraction of
    /// viewport height once setText ends.
    /// </summary>
    float overallTextHeight;
    Vector2 textRectangleSize;
    Vector2 textRectanglePosition;
    
    //used in constructor of MenuEntryBase
    public MenuEntryMessageBox(float x, float y, float w, float h, Menu menu)
        : base(x, y, w, h, false, false, true, menu)
    {
        // The text area is inset by 5% of the entry size on every side, so it covers 90% of the
        // entry's width and height.
        textRectangleSize = new Vector2(size.X * 0.9f, size.Y * 0.9f);
        textRectanglePosition = new Vector2(position.X + size.X * 0.05f, position.Y + size.Y * 0.05f);
    }

    public override bool upPressed()
    {
        // Each press scrolls by 5% of the screen height, stopping at the top.
        offsetY -= 0.05f;
        if (offsetY < 0) offsetY = 0;
        return true;
    }

    public override bool downPressed()
    {
        offsetY += 0.05f;
        // Stops when the bottom of the text reaches the bottom of the box. Example: text height
        // 0.6 and box height 0.45 give a maximum offset of 0.15. If the text is shorter than the
        // box, that limit is negative, and the following check pulls it back to 0.
        if (offsetY + textRectangleSize.Y >= overallTextHeight)
        {
            offsetY = overallTextHeight - textRectangleSize.Y;
        }
        if (offsetY < 0) offsetY = 0;

        return true;
    }

    public override void menuActivated()
    {
        // A newly shown menu always starts scrolled to the top.
        offsetY = 0f;
        base.menuActivated();
    }
    
    public override void update(int ms)
    {
        // With no controlling gamepad assigned, the box is hidden before the base update runs.
        if (TConfiguration.controllingPlayerGamePadIndex == -1)
            active = false;
        base.update(ms);
    }

    public override void selectPressed()
    {
        active = false;
    }

    public void setText(string message)
    {
        // These local copies are built with the same formula as the constructor and hide the
        // fields of the same name inside this method.
        Vector2 textRectangleSize = new Vector2(size.X * 0.9f, size.Y * 0.9f);
        Vector2 textRectanglePosition = new Vector2(position.X + size.X * 0.05f, position.Y + size.Y * 0.05f);

        Vector2 textRectangleSizePixel = new Vector2(textRectangleSize.X * Camera.iCamera.viewportWidth, textRectangleSize.Y * Camera.iCamera.viewportHeight);

        overallTextHeight = 0f;
        messageStrings.Clear();

        // Each '\n'-separated paragraph is wrapped on its own, so explicit line breaks always
        // start a new line, and consecutive breaks still add a line entry.
        string [] longStrings = message.Split(new char[]{'\n'});
        foreach (string inLongString in longStrings)
        {
            string[] words = inLongString.Split(new char[]{' '});
            int i = 0;
            while (i < words.Length)
            {
                // The first word of a line is taken whatever its width, so a word wider than the
                // box still gets a line of its own. Words are then added greedily until the scaled
                // width of the candidate line would exceed the box width in pixels.
                string restWords = words[i++];
                for (; i < words.Length; i++)
                {
                    string testString = restWords + " " + words[i];
                    Vector2 testSize = GameApp.hudFont.MeasureString(testString);
                    testSize *= stringScale;
                    if (testSize.X > textRectangleSizePixel.X)
                        break;
                    restWords = testString;
                }
                Vector2 lineSize = GameApp.hudFont.MeasureString(restWords);
                lineSize *= stringScale;
                Vector2 strPos = new Vector2(textRectanglePosition.X/(float)Camera.iCamera.viewportWidth, overallTextHeight / (float)Camera.iCamera.viewportHeight);
                Vector2 strSize = new Vector2(lineSize.X/(float)Camera.iCamera.viewportWidth,
                    lineSize.Y / (float)Camera.iCamera.viewportHeight);
                // The height is accumulated after strPos is built, so each line's offset equals
                // the summed heights of the lines above it.
                overallTextHeight += lineSize.Y;
                messageStrings.Add(new MessageBoxString(restWords, strPos, strSize));
            }
        }
        // Converts the pixel total to a screen fraction, the unit that offsetY and
        // textRectangleSize use.
        overallTextHeight /= Camera.iCamera.viewportHeight;

        active = true;
    }

    public override void draw(float opacity, SpriteBatch spriteBatch)
    {
        if (!active)
            return;

        Vector4 white = Color.White.ToVector4();
        white.W = opacity;

        Color fadeColor = new Color(white);

        Texture2D tempTex = ResInterfaceTexture.getTexture(15);
        drawTex(tempTex, ResInterfaceTexture.menuMessageBoxRectangle, fadeColor, spriteBatch);

        tempTex = ResInterfaceTexture.getTexture(ResInterfaceTexture.buttonATexture);
        Rectangle tDestinationRect = new Rectangle((int)(textRectanglePosition.X * Camera.iCamera.viewportWidth),
                (int)((textRectanglePosition.Y + textRectangleSize.Y) * Camera.iCamera.viewportHeight) - ResInterfaceTexture.menuControllerButtonARectangle.Height / 2,
                ResInterfaceTexture.menuControllerButtonARectangle.Width/2,
                ResInterfaceTexture.menuControllerButtonARectangle.Height/2);
        drawTex(tempTex, ResInterfaceTexture.menuControllerButtonARectangle, tDestinationRect, fadeColor, spriteBatch);

        // The stick icon appears only when the text is taller than the box, that is, when
        // scrolling can change anything.
        if (textRectangleSize.Y < overallTextHeight)
        {
            tempTex = ResInterfaceTexture.getTexture(16);
            tDestinationRect = new Rectangle((int)((textRectanglePosition.X + textRectangleSize.X) * Camera.iCamera.viewportWidth) - ResInterfaceTexture.menuControllerLeftstickRectangle.Width / 3,
                    (int)((textRectanglePosition.Y + textRectangleSize.Y) * Camera.iCamera.viewportHeight) - ResInterfaceTexture.menuControllerLeftstickRectangle.Height / 3,
                    ResInterfaceTexture.menuControllerLeftstickRectangle.Width / 3,
                    ResInterfaceTexture.menuControllerLeftstickRectangle.Height / 3);
            drawTex(tempTex, ResInterfaceTexture.menuControllerLeftstickRectangle, tDestinationRect, fadeColor, spriteBatch);
        }
    }

    public override void drawText(float opacity, SpriteBatch spriteBatch)
    {
        if (!active)
            return;

        // The caller's batch is ended and a new one is begun with scissor testing on, clipped to
        // the text rectangle. After drawing, that batch is ended, the rasterizer state is
        // disposed, and a plain Deferred/NonPremultiplied batch is begun again, so the caller gets
        // an open batch back.
        RasterizerState rasterizerState = new RasterizerState();
        rasterizerState.ScissorTestEnable = true;
        spriteBatch.End(); 

        Vector4 white = Color.White.ToVector4();
        white.W = opacity;

        Color fadeColor = new Color(white);

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, rasterizerState);
        Rectangle r = new Rectangle((int)(textRectanglePosition.X * Camera.iCamera.viewportWidth), (int)(textRectanglePosition.Y * Camera.iCamera.viewportHeight),
                          (int)(textRectangleSize.X * Camera.iCamera.viewportWidth), (int)(textRectangleSize.Y * Camera.iCamera.viewportHeight));
        spriteBatch.GraphicsDevice.ScissorRectangle = r;

        for (int i = 0; i < messageStrings.Count; i++)
        {
            // Each line is placed at the top of the box plus its own offset, minus the scroll, so
            // positive offsetY moves the text upward.
            Vector2 strPos = new Vector2(textRectanglePosition.X, textRectanglePosition.Y + messageStrings[i].position.Y - offsetY);
            Vector2 strSize = new Vector2(textRectangleSize.X, messageStrings[i].size.Y);
            drawString(messageStrings[i].str, fadeColor, spriteBatch, strPos, strSize);
        }
        
        spriteBatch.End();
        rasterizerState.Dispose();
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
    }

    public bool isActive()
    {
        return active;
    }
}
}
