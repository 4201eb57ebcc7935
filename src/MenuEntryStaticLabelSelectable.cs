/*
 * A selectable menu row with a square icon and a text label. Selecting it opens the menu's info
 * message box with the row's help text. The label can be limited to a smaller height and is then
 * centered vertically in the row.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    public class MenuEntryStaticLabelSelectable : MenuEntryBase
    {
        string text;
        string helpText;
        int textureIndex;
        Rectangle textureRectangle;
        /// <summary>
        /// Maximum height of the label as a fraction of screen height; the first constructor sets
        /// it to the row height, so the label is not shrunk.
        /// </summary>
        float stringHeight;

        //used in constructor of MenuEntryBase
        public MenuEntryStaticLabelSelectable(float x, float y, float w, float h, int texIndex, Rectangle texRectangle,
            string text, string helpText, Menu menu)
            : base(x, y, w, h, true, false, true, menu)
        {
            this.text = text;
            this.helpText = helpText;
            this.stringHeight = h;

            this.textureIndex = texIndex;
            this.textureRectangle = texRectangle;
        }

        //used in constructor of MenuEntryBase
        public MenuEntryStaticLabelSelectable(float x, float y, float w, float h, int texIndex, Rectangle texRectangle,
            string text, string helpText, float textHeight, Menu menu)
            : base(x, y, w, h, true, false, true, menu)
        {
            this.text = text;
            this.helpText = helpText;
            this.stringHeight = textHeight;

            this.textureIndex = texIndex;
            this.textureRectangle = texRectangle;
        }
        
        public override void selectPressed()
        {
            // The help text is handed to the owning menu, which displays it.
            menu.showMessageBoxInfo(helpText);
        }

        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            Vector4 white = Color.White.ToVector4();
            white.W = opacity;

            Color fadeColor = new Color(white);

            Texture2D tempTex = ResInterfaceTexture.getTexture(this.textureIndex);
            Rectangle tDestinationRect = new Rectangle();
            Vector2 settingSize = new Vector2(size.Y, size.Y);
            createRectangle(position, settingSize, true, ref tDestinationRect);
            drawTex(tempTex, textureRectangle, tDestinationRect, fadeColor, spriteBatch);
        }

        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {
            Color textColor = getSelectSwitchColor(opacity);
            
            float aspectRatio = (float)Camera.iCamera.viewportWidth / (float)Camera.iCamera.viewportHeight;
            Vector2 tempPos = position;
            // Shifts the text right by the icon's width; the row height is converted to a width
            // fraction using the viewport's aspect ratio.
            tempPos.X += size.Y / aspectRatio;
            Vector2 tempSize = size;
            tempSize.X -= size.Y / aspectRatio;
            // Example: a row 0.1 tall with stringHeight 0.05 moves the label down by 0.025 and
            // draws it 0.05 tall, centering it in the row.
            if (tempSize.Y > stringHeight)
            {
                tempPos.Y += (tempSize.Y - stringHeight) * 0.5f;
                tempSize.Y = stringHeight;
            }

            drawString(text, textColor, spriteBatch, tempPos, tempSize);
        }
    }
}
