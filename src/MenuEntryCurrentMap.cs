/*
 * Lets the player pick the map to play by cycling the shared TConfiguration.mapToPlay, and draws a
 * backing image, the chosen map's icon and a highlight frame. Left steps back, while right and
 * select both step forward, and each wraps at the ends so the value stays within 1..NUM_MAPS. draw
 * relies on that range because it uses mapToPlay - 1 as a zero-based index into mapIconRectangle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class MenuEntryCurrentMap : MenuEntryBase
    {
        public MenuEntryCurrentMap(float x, float y, float w, float h, Menu menu)
            :
            base(x, y, w, h, false, false, true, menu)
        {
        }

       
        
        public override void leftPressed()
        {
            // Stepping back from 1 gives 0, which wraps to NUM_MAPS; with NUM_MAPS of 4, map 1
            // goes to map 4.
            TConfiguration.mapToPlay--;
            if (TConfiguration.mapToPlay < 1)
            {
                TConfiguration.mapToPlay = TConfiguration.NUM_MAPS;
            }
        }

        public override void rightPressed()
        {
            TConfiguration.mapToPlay++;
            if (TConfiguration.mapToPlay > TConfiguration.NUM_MAPS)
            {
                TConfiguration.mapToPlay = 1;
            }
        }

        /// <summary>
        /// Select does exactly what right does: it advances one map and wraps to 1 after NUM_MAPS.
        /// </summary>
        public override void selectPressed()
        {
            TConfiguration.mapToPlay++;
            if (TConfiguration.mapToPlay > TConfiguration.NUM_MAPS)
            {
                TConfiguration.mapToPlay = 1;
            }
        }


        public override void draw(float opacity, SpriteBatch spriteBatch)
        {
            Color mapColor;

            Microsoft.Xna.Framework.Graphics.Texture2D texture = null;

            // position and size are fractions of the viewport, so multiplying by the camera's
            // viewport width and height gives pixels, truncated to int.
            Rectangle rect = new Rectangle((int)(position.X * Camera.iCamera.viewportWidth), (int)(position.Y * Camera.iCamera.viewportHeight), (int)(size.X * Camera.iCamera.viewportWidth), (int)(size.Y * Camera.iCamera.viewportHeight));

            texture = ResInterfaceTexture.getTexture(11); //image under the minimap
            spriteBatch.Draw(texture, rect, new Color(Color.White.R, Color.White.G, Color.White.B, opacity));

            texture = ResInterfaceTexture.getTexture(8); //mini map


            mapColor = new Color(Color.White.R, Color.White.G, Color.White.B, opacity);
            // mapToPlay is 1-based, so map 1 reads mapIconRectangle[0] and map NUM_MAPS reads the
            // last slot.
            drawTex(texture, ResInterfaceTexture.mapIconRectangle[TConfiguration.mapToPlay - 1], mapColor, spriteBatch, false, 0.8f);
        }
        
        public override void drawText(float opacity, SpriteBatch spriteBatch)
        {

            
            Color highlightColor;

            Microsoft.Xna.Framework.Graphics.Texture2D texture = null;

            getSelect();

            // The highlight uses three quarters of the opacity given to drawText.
            highlightColor = getSelectSwitchColor(opacity * 0.75f);





            texture = ResInterfaceTexture.getTexture(14); //the highlight around the currently selected map
            drawTex(texture, ResInterfaceTexture.mapIconSelectRectangle, highlightColor, spriteBatch, false, 1);
        }

    }
}
