/*
 * Represents a single menu row. Each entry stores its position and size as fractions of the camera
 * viewport and turns them into pixel rectangles. It offers helpers that draw textures,
 * digit-sprite numbers and scaled text into that area. A DelayedValue tracks selection: the owning
 * frame calls selected, deselected and menuActivated, update advances it, and draw, getSelect and
 * getSelectSwitchColor read it to fade the controller-button hints and blend the text colour. The
 * input hooks do nothing except alt1Pressed, which shows helpString through the owning menu.
 * upPressed and downPressed return false so the frame moves the selection itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

// Interpolate the menu when selecting and deselecting it


namespace SelroBex
{
    public class MenuEntryBase
    {
        public enum MENU_ENTRY_LABELED_ICON_BOX_COL
        {
            CENTER = 27
        }

        /// <summary>
        /// Duration handed to each entry's DelayedValue for a select or deselect switch; 500 / 5
        /// gives 100 ms.
        /// </summary>
        public static int MENU_ENTRY_SWITCH_TIME = (500 / 5); // in ms
        public static Color MENU_ENTRY_HIGHLIGHT_COLOR = new Color(0.0f, 1.0f, 0.0f);
         
        public static Color MENU_ENTRY_SELECTED_COLOR = new Color(0.0f, 1.0f, 0.0f);
        public static Color MENU_ENTRY_DESELECTED_TEXT_COLOR = new Color(1.0f, 1.0f, 1.0f);

        public static Color MENU_ENTRY_TEXT_COLOR = new Color(1.0f, 1.0f, 1.0f); 

        /// <summary>
        /// Shared scratch buffer for number formatting. It is static, so every entry reuses one
        /// instance and the helpers that fill and then read it must not be interleaved.
        /// </summary>
        private static StringBuilder drawNumber_stringBuilder = new StringBuilder();

        /// <summary>
        /// Selection state, built with MENU_ENTRY_SWITCH_TIME. It is set or ticked toward 1 on
        /// selection and toward 0 on deselection.
        /// </summary>
        DelayedValue selectValue;
        public bool maintainAspectRatio;
        public bool drawCentered;
        /// <summary>
        /// position and size are fractions of the viewport, not pixels; for example, position.X 0.2
        /// on a 1280-wide viewport is pixel 256.
        /// </summary>
        public Vector2 position;
        public Vector2 size;
        public bool selectable;
        public Menu menu;

        /// <summary>
        /// Optional text that alt1Pressed shows; when it is non-null, draw also shows the X button
        /// hint.
        /// </summary>
        public string helpString;


        public MenuEntryBase(float x, float y, float w, float h, bool aspectRatioMatters,
            bool drawStringCentered, bool isSelectable, Menu m)
        {
            position = new Vector2();
            position.X = x;
            position.Y = y;
            size = new Vector2();
            size.X = w;
            size.Y = h;
            maintainAspectRatio = aspectRatioMatters;
            selectable = isSelectable;
            drawCentered = drawStringCentered;
            // Every entry starts deselected at 0.
            selectValue = new DelayedValue(0, MENU_ENTRY_SWITCH_TIME);
            helpString  = null;
            menu = m;
        }

        /// <summary>
        /// Builds the pixel rectangle of this entry for the current viewport, recomputed on each
        /// call so viewport changes take effect.
        /// </summary>
        protected void copyToRectangle(ref Rectangle r)
        {
            createRectangle(position, size, maintainAspectRatio, ref r);
        }

        /// <summary>
        /// Converts fractional position and size to pixels. With maintainAspectRatio, width and
        /// height are both scaled by the shorter viewport side so the box keeps its shape: on
        /// 1280x720, size (0.1, 0.1) gives 72x72 instead of 128x72. Position is not adjusted, so
        /// the box stays anchored at its top-left corner.
        /// </summary>
        protected static void createRectangle(Vector2 position, Vector2 size, bool maintainAspectRatio, ref Rectangle r)
        {
            float viewPortRatio = (float)Camera.iCamera.viewportWidth / (float)Camera.iCamera.viewportHeight; 
            r.X = (int)(position.X * Camera.iCamera.viewportWidth);
            r.Y = (int)(position.Y * Camera.iCamera.viewportHeight);
            r.Width = (int)(size.X * Camera.iCamera.viewportWidth);
            r.Height = (int)(size.Y * Camera.iCamera.viewportHeight);
            if (maintainAspectRatio == true)
            {
                if (viewPortRatio <= 1.0f)
                {
                    r.Width = (int)(size.X * Camera.iCamera.viewportWidth);
                    r.Height = (int)(size.Y * Camera.iCamera.viewportWidth);
                }
                else
                {
                    r.Width = (int)(size.X * Camera.iCamera.viewportHeight);  // adjustment for viewportrectangle
                    r.Height = (int)(size.Y * Camera.iCamera.viewportHeight);
                }
            }
        }


        protected void drawTex(Texture2D tex,
            Rectangle sourceRectangle, SpriteBatch spriteBatch)
        {
            drawTex(tex, sourceRectangle, Color.White, spriteBatch);
        }

        protected void drawTex(Texture2D tex,
            Rectangle sourceRectangle, Color color, SpriteBatch spriteBatch)
        {
            drawTex(tex, sourceRectangle, color, spriteBatch, false);
        }

        protected void drawTex(Texture2D tex, Rectangle sourceRectangle, Color color, SpriteBatch spriteBatch, bool drawToLeft)
        {
            drawTex(tex, sourceRectangle, color, spriteBatch, drawToLeft, 1.0f);
        }

        /// <summary>
        /// Draws tex into this entry's rectangle, optionally scaled about its centre and optionally
        /// placed to the left of position.
        /// </summary>
        protected void drawTex(Texture2D tex,
            Rectangle sourceRectangle, Color color, SpriteBatch spriteBatch, bool drawToLeft, float destinationRectangleScale)
        {
            Rectangle r;
            r = new Rectangle();
            copyToRectangle(ref r);
            // Grows or shrinks the rectangle around its centre: w 100 with scale 1.2 moves X left
            // by 10 and sets the width to 120.
            if (destinationRectangleScale != 1.0f)
            {
                int w, h;
                w = r.Right - r.Left;
                h = r.Bottom - r.Top;
                r.X -= (int)((w * destinationRectangleScale - w) * 0.5f);
                r.Y -= (int)((h * destinationRectangleScale - h) * 0.5f);
                r.Width = (int)((float)w * destinationRectangleScale);
                r.Height = (int)((float)h * destinationRectangleScale);
            }
            // Left placement puts the right edge at position.X, after any scaling.
            if (drawToLeft == true)
            {
                r.X -= r.Width;
            }
            drawTex(tex, sourceRectangle, r, color, spriteBatch);
        }

        protected  void drawTex(Texture2D tex, Rectangle sourceRectangle, 
            Rectangle destinationRectangle, Color color, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(tex, destinationRectangle, sourceRectangle, color);
        }

        protected void drawNumber(int number, int numDigits, SpriteBatch spriteBatch)
        {
            drawNumber(number, numDigits, MENU_ENTRY_TEXT_COLOR, spriteBatch);
        }

        protected void drawNumber(int number, int numDigits, Color color, SpriteBatch spriteBatch)
        {
            drawNumber(number, numDigits, color, spriteBatch, false);
        }

        /// <summary>
        /// Draws number right-aligned in numDigits equal-width cells using the digit sprites;
        /// numDigits must be at least 1 because the width is divided by it.
        /// </summary>
        protected void drawNumber(int number, int numDigits, Color color, SpriteBatch spriteBatch, bool drawToLeft)
        {
            Rectangle r;
            r = new Rectangle();
            copyToRectangle(ref r);
            if (drawToLeft == true)
            {
                r.X -= r.Width;
            }
            // Each character gets an equal share: a 120-pixel entry with numDigits 3 gives
            // 40-pixel cells.
            r.Width = r.Width / numDigits;
            drawNumber_stringBuilder.Remove(0, drawNumber_stringBuilder.Length);
            drawNumber_stringBuilder.Append(number);
            // Left-pads with spaces, so 7 with numDigits 3 becomes "  7" and the digit lands in
            // the last cell. A number with more characters than numDigits is not trimmed, so only
            // its leading numDigits characters are drawn.
            while (drawNumber_stringBuilder.Length < numDigits)
            {
                drawNumber_stringBuilder.Insert(0, " ");
            }
            for (int i = 0; i < numDigits; ++i)
            {
                // Characters other than 0 to 9, such as padding spaces or a minus sign, draw
                // nothing but still advance one cell.
                if ((drawNumber_stringBuilder[i] >= '0') && (drawNumber_stringBuilder[i] <= '9'))
                {
                    // The index into numberRectangle is the digit value, 0 to 9.
                    Rectangle textureRectangle = ResInterfaceTexture.numberRectangle[drawNumber_stringBuilder[i] - '0'];
                    spriteBatch.Draw(ResInterfaceTexture.getTexture(ResInterfaceTexture.numberTexture), r,
                        textureRectangle, color);
                }
                r.X += r.Width;                
            }
        }

        /// <summary>
        /// Draws number with the HUD font, scaled so its height fills the entry and reduced when
        /// the result would be wider than the entry; drawToLeft right-aligns it to the entry's
        /// right edge.
        /// </summary>
        protected void drawNumberString(int number, bool drawToLeft, SpriteBatch spriteBatch)
        {
            float scaleX = 1.0f;
            float scaleY = 1.0f;            
            drawNumber_stringBuilder.Remove(0, drawNumber_stringBuilder.Length);
            drawNumber_stringBuilder.Append(number);
            Vector2 fontSize = GameApp.hudFont.MeasureString(drawNumber_stringBuilder);
            Vector2 fs = fontSize;
            fs.X = fs.X / Camera.iCamera.viewportWidth;
            fs.Y = fs.Y / Camera.iCamera.viewportHeight;
            // Uniform scale chosen so the text height equals size.Y; for example, text 0.05 of the
            // viewport tall in an entry 0.1 tall gives scale 2.
            scaleY = size.Y / fs.Y;
            scaleX = scaleY;
            fs.X = fs.X * scaleX;
            fs.Y = fs.Y * scaleY;
            if (fs.X > size.X)
            {                
                scaleX = size.X / fs.X;
                scaleY = scaleX;
            }
            // Pixel size of the text at the final scale, used to right-align it.
            fs.X = fontSize.X * scaleX;
            fs.Y = fontSize.Y * scaleY;
            Vector2 pos = new Vector2();
            if (drawToLeft == false)
            {
                pos.X = (int)(position.X * Camera.iCamera.viewportWidth);
                pos.Y = (int)(position.Y * Camera.iCamera.viewportHeight);
            }
            else
            {
                pos.X = (int)((position.X + size.X) * Camera.iCamera.viewportWidth);
                pos.Y = (int)(position.Y * Camera.iCamera.viewportHeight);
                pos.X -= fs.X;
            }
            spriteBatch.DrawString(GameApp.hudFont, drawNumber_stringBuilder, pos, MENU_ENTRY_TEXT_COLOR, 0.0f, new Vector2(0.0f, 0.0f), new Vector2(scaleX, scaleY), SpriteEffects.None, 0.0f);
        }

        protected void drawString(string str, SpriteBatch spriteBatch)
        {
            drawString(str, MENU_ENTRY_TEXT_COLOR, spriteBatch);
        }

        protected void drawString(string str, Color color, SpriteBatch spriteBatch)
        {
            drawString(str, color, spriteBatch, position, size);
        }

        /// <summary>
        /// Fits str into the inner 90% of the given area, leaving a 5% margin on each side. It
        /// scales uniformly to the height first and shrinks to the width when needed. Vertical
        /// centring always applies, horizontal centring only when drawCentered is set. The position
        /// and size parameters shadow the fields, so callers can draw into any area.
        /// </summary>
        protected void drawString(string str, Color color, SpriteBatch spriteBatch, Vector2 position, Vector2 size)
        {
            float scaleX = 1.0f;
            float scaleY = 1.0f;
            // Compute postions
            Vector2 textPosition;
            Vector2 textSize;
            textSize = new Vector2(size.X * 0.9f, size.Y * 0.9f);
            textPosition = new Vector2(position.X + size.X * 0.05f, position.Y + size.Y * 0.05f);

            Vector2 fontSize = GameApp.hudFont.MeasureString(str);
            Vector2 unscaledFontSize = fontSize;
            Vector2 areaSize = new Vector2(textSize.X * Camera.iCamera.viewportWidth, textSize.Y * Camera.iCamera.viewportHeight);
            fontSize.X = fontSize.X / Camera.iCamera.viewportWidth;
            fontSize.Y = fontSize.Y / Camera.iCamera.viewportHeight;
            // Example: text measuring 0.05 of the viewport tall against a textSize.Y of 0.09 gives
            // scale 1.8.
            scaleY = textSize.Y / fontSize.Y;
            scaleX = scaleY;
            fontSize.X *= scaleX;
            fontSize.Y *= scaleY;
            // Shrinks both scales by the same factor so the text keeps its proportions: scaled
            // text 0.9 wide against a textSize.X of 0.54 multiplies the scale by 0.6.
            if (fontSize.X > textSize.X)
            {
                scaleX *= textSize.X / fontSize.X;
                scaleY *= textSize.X / fontSize.X;
            }

            Vector2 pos = new Vector2();            
            pos.X = (int)(textPosition.X * Camera.iCamera.viewportWidth);
            pos.Y = (int)(textPosition.Y * Camera.iCamera.viewportHeight);
            if (drawCentered == true)
            {
                // Centring uses the unscaled measure times the final scale, which is the drawn
                // width in pixels.
                pos.X += (areaSize.X - unscaledFontSize.X * scaleX) * 0.5f;
            }
            pos.Y += (areaSize.Y - unscaledFontSize.Y * scaleY) * 0.5f;

            spriteBatch.DrawString(GameApp.hudFont, str, pos, color, 0.0f, new Vector2(0.0f, 0.0f), new Vector2(scaleX, scaleY), SpriteEffects.None, 0.0f);             
        }


        /// <summary>
        /// Resets selection to 0 whenever the owning frame is shown, so no highlight carries over.
        /// </summary>
        public virtual void menuActivated()
        {            
            selectValue.SetValue(0);
        }
        /// <summary>
        /// If a switch is already under way, SetValue jumps straight to 1. Otherwise the target 1
        /// goes to tick with zero elapsed time, and update advances it later.
        /// </summary>
        public virtual void selected()
        {
            if (selectValue.isSwitching() == true)
            {
                selectValue.SetValue(1);
            }
            else
            {
                selectValue.tick(1, 0);
            }            
        }
        /// <summary>
        /// Mirrors selected, with target 0.
        /// </summary>
        public virtual void deselected()
        {
            if (selectValue.isSwitching() == true)
            {
                selectValue.SetValue(0);
            }
            else
            {
                selectValue.tick(0, 0);
            }
        }

        public virtual void selectPressed()
        {            
        }
        public virtual void leftPressed()
        {
        }
        public virtual void rightPressed()
        {
        }
        /// <summary>
        /// Returning true tells MenuFrame.update that the entry consumed the press, so the frame
        /// does not move the selection.
        /// </summary>
        public virtual bool upPressed()
        {
            return false;
        }
        public virtual bool downPressed()
        {
            return false;
        }
        /// <summary>
        /// Shows helpString in the owning menu's message box; entries without help ignore the
        /// button.
        /// </summary>
        public virtual void alt1Pressed()
        {
            if (helpString != null)
            {
                menu.showMessageBoxInfo(helpString);
            }
        }
        public virtual void alt2Pressed()
        {
        }

        /// <summary>
        /// Ticks the selection state toward its current target by the elapsed milliseconds;
        /// MenuFrame calls this for every entry, selected or not.
        /// </summary>
        public virtual void update(int ms)
        {
            selectValue.tick(selectValue.WantedValue(), ms);
        }

        /// <summary>
        /// Draws the button background with alpha from opacity, then the controller hints faded by
        /// the interpolated selection value.
        /// </summary>
        public virtual void draw(float opacity, SpriteBatch spriteBatch)
        {
            Rectangle r = new Rectangle((int)(position.X * Camera.iCamera.viewportWidth), (int)(position.Y * Camera.iCamera.viewportHeight),
                (int)(size.X * Camera.iCamera.viewportWidth), (int)(size.Y * Camera.iCamera.viewportHeight));

            Texture2D tex = null;
            if (selectable == true)
            {
                tex = ResInterfaceTexture.getTexture(ResInterfaceTexture.buttonSelectableTexture);
            }
            else
            {
                tex = ResInterfaceTexture.getTexture(ResInterfaceTexture.buttonNonSelectableTexture);
            }
            
            
            Color color = new Color(1.0f, 1.0f, 1.0f, opacity);
            spriteBatch.Draw(tex, r, color);

            float s = selectValue.interpolatedValue();
            // Hints are skipped while the selection value is effectively zero.
            if (s > 0.0001f)
            {
                color = new Color(0.5f, 0.5f, 0.5f, opacity * s);

                // Hint icons are squares half the entry height, centred vertically. For a 72-pixel
                // entry the margin is 36: the A icon sits at Right-72, Top+18, and the X icon one
                // icon width further left at Right-108.
                int margin = r.Height >> 1;
                Rectangle buttonARectangle = new Rectangle(((r.Right - margin * 2)), r.Top + (margin >> 1), margin, margin);
                Rectangle buttonRectangle = new Rectangle(((r.Right - margin * 3)), r.Top + (margin >> 1), margin, margin);

                // The A hint appears only for selectable entries, the X hint only when help
                // exists.
                if (selectable == true)
                    drawTex(ResInterfaceTexture.getTexture(ResInterfaceTexture.buttonATexture), ResInterfaceTexture.menuControllerButtonARectangle, buttonARectangle, color, spriteBatch);

                if (helpString != null)
                    drawTex(ResInterfaceTexture.getTexture(ResInterfaceTexture.buttonXTexture), ResInterfaceTexture.menuControllerButtonXRectangle, buttonRectangle, color, spriteBatch);
            }
        }

        public virtual void drawText(float opacity, SpriteBatch spriteBatch)
        {
        }

        /// <summary>
        /// Blends the text colour between the deselected and selected colours, with alpha replaced
        /// by opacity. weight is used as progress toward WantedValue, so the blend weights are
        /// swapped when switching toward 0. When no switch is under way, Value picks one colour
        /// outright.
        /// </summary>
        public Color getSelectSwitchColor(float opacity)
        {
            Vector4 col;
            if (selectValue.isSwitching() == true)
            {
                if (selectValue.WantedValue() == 1)
                {
                    col = selectValue.weight() * MENU_ENTRY_SELECTED_COLOR.ToVector4() + (1.0f - selectValue.weight()) * MENU_ENTRY_DESELECTED_TEXT_COLOR.ToVector4();
                }
                else
                {
                    col = selectValue.weight() * MENU_ENTRY_DESELECTED_TEXT_COLOR.ToVector4() + (1.0f - selectValue.weight()) * MENU_ENTRY_SELECTED_COLOR.ToVector4();
                }
            }
            else
            {
                if (selectValue.Value() == 0)
                {
                    col = MENU_ENTRY_DESELECTED_TEXT_COLOR.ToVector4();
                }
                else
                {
                    col = MENU_ENTRY_SELECTED_COLOR.ToVector4();
                }
            }
            col.W = opacity;

            return new Color(col);
        }

        /// <summary>
        /// Returns the same blend factor as getSelectSwitchColor, as a number from 0 to 1.
        /// </summary>
        public float getSelect()
        {
            if (selectValue.isSwitching() == true)
            {
                if (selectValue.WantedValue() == 1)
                {
                    return selectValue.weight();
                }
                else
                {
                    return 1.0f - selectValue.weight();
                }
            }
            else
            {
                if (selectValue.Value() == 0)
                {
                    return 0.0f;
                }
                else
                {
                    return 1.0f;
                }
            }
        }

        /// <summary>
        /// Reads NextWantedValue rather than Value, so the answer follows the requested target
        /// rather than the shown state.
        /// </summary>
        public bool isSelected()
        {
            return selectValue.NextWantedValue() != 0;
        }        
    }    
}
