/*
 * Holds per-view state that game code fills in, such as camera values, HUD counters, score and
 * ping rows and observer flags, and draws it as 2D overlays with a SpriteBatch. Every on-screen
 * item is a HUDElement whose position and size are fractions of the current Camera.iCamera
 * viewport, turned into pixels only at draw time, so the layout set once in the constructor
 * follows any viewport size. The HUD, score, ping and observer draw methods each draw nothing
 * unless their flag (drawHud, drawScores, drawNetdatas, isObserver) is set, and they only read
 * fields written beforehand. Text messages are queued in a GameTextMessageHandler and aged by
 * update with elapsed time, and the first eight are drawn with a fade near expiry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    // user related variables which is set by one function and read by another
    public class UserViewData
    {
        /// <summary>
        /// Title colour for the header row of the score and ping tables; TEXT_COLOR is the default
        /// for drawString and drawNumberString, TEXT_COLOR_2 marks observers in the score column,
        /// and HUD_NUMBER_COLOR is the default for drawNumber.
        /// </summary>
        static Color TEXT_COLOR_TITLE = new Color(0.7f, 0.7f, 0.7f);
        static Color TEXT_COLOR = new Color(0.0f, 0.6f, 0.0f);
        static Color TEXT_COLOR_2 = Color.CadetBlue;
        static Color HUD_NUMBER_COLOR = Color.White;

        /// <summary>
        /// Camera state for other code; in the code here only cameraLocation is used, and only by
        /// Dispose.
        /// </summary>
        public Vector3 cameraAngle = new Vector3();
        public MapLocation cameraLocation;
        public float cameraZoom;

        public bool drawScopeCrosshair;     // used to determine wether to draw the crosshair of not on surface the player is currently scoping on
        public bool drawScores;             // inidicates wether or not to draw the score list
        public bool drawNetdatas;           // inidicates wether or not to draw the ping list
        
        // hud information
        public int drawHud;

        /// <summary>
        /// Values the HUD shows, written before drawHUD runs. Each hudAmmo field feeds one fixed
        /// ammo slot. hudSelectedWeapon is matched exactly against WEAPON_FLAG values and also
        /// ANDed with WEAPON_TYPE bits. hudAvailableWeapons is a WEAPON_TYPE bitmask.
        /// </summary>
        public int hudHealth;
        public int hudArmor;
        public int hudAmmo1;
        public int hudAmmo2;
        public int hudAmmo3;
        public int hudAmmo4;
        public int hudSelectedWeapon;
        public int hudAvailableWeapons;
        public Entity firstPersonEntity;

        /// <summary>
        /// Layout regions in viewport fractions, set once in the constructor; each *_value element
        /// shares its icon's position but is drawn to the left of it.
        /// </summary>
        private HUDElement hud_health;
        private HUDElement hud_armor;
        private HUDElement hud_current_ammo;
        private HUDElement hud_health_value;
        private HUDElement hud_armor_value;
        private HUDElement hud_current_ammo_value;

        /// <summary>
        /// Four entries each, one per weapon or ammo slot, indexed 0 to 3 in drawHUD.
        /// </summary>
        private HUDElement[] hud_weapon;
        private HUDElement[] hud_ammo_icon;
        private HUDElement[] hud_ammo_value;
        private HUDElement hud_crosshair;

        // score information
        private string playerNameString = "Name";
        private string playerScoreString = "Score";
        private string playerPingString = "Ping";
        private string playerObserverString = "Observer";

        /// <summary>
        /// One entry per player slot. PlayerInfo is a struct, so callers must write through
        /// playerInfo[i].field; changes made to a copied-out local never reach the drawn table.
        /// Entries with valid false leave their row blank.
        /// </summary>
        public PlayerInfo[] playerInfo = new PlayerInfo[TConfiguration.MAX_PLAYERS];

        /// <summary>
        /// Rows of the score and ping tables: index 0 is the header row and player i is drawn in
        /// row i + 1, hence MAX_PLAYERS + 1 entries.
        /// </summary>
        private HUDElement[] playerName;
        private HUDElement[] playerScore;
        private HUDElement[] playerAvatarFaceIcon;
        private HUDElement scoreBackground;

        // observer information
        private HUDElement followingPlayer;
        private HUDElement followingPlayername;
        private HUDElement pressStartToJoin;
        private HUDElement pressAForNextPlayer;
        private string observingPlayerString = "Observing";
        /// <summary>
        /// Set from outside; while it is null only the join prompt can appear in the observer
        /// overlay.
        /// </summary>
        public string observingPlayernameString;
        private string pressStartToJoinString = "Press 'Start' to join";
        private string pressAForNextPlayerString = "Press 'A' for next player";
        public bool isObserver;
        public bool isReplayObserver;

        // text message
        private HUDElement textMessage1;
        private HUDElement textMessage2;
        private HUDElement textMessage3;
        private HUDElement textMessage4;
        private HUDElement textMessage5;
        private HUDElement textMessage6;
        private HUDElement textMessage7;
        private HUDElement textMessage8;

        public IntersectionData intersectionData = new IntersectionData();

        /// <summary>
        /// Queue of timed messages; update ages it and drawTextMessages shows its first eight
        /// entries.
        /// </summary>
        public GameTextMessageHandler textMessageHandler = new GameTextMessageHandler(); 

        /// <summary>
        /// Row data for the score and ping tables; a null avatarFaceIcon falls back to the
        /// unknown-gamer icon, and ping is widened to int when drawn.
        /// </summary>
        public struct PlayerInfo
        {
            public bool valid;
            public bool observer;
            public string name;
            public int score;
            public Int16 ping;
            public Texture2D avatarFaceIcon;
        }

        /// <summary>
        /// A screen region given as fractions of the viewport: position is the top-left corner as
        /// fractions of width and height, and size is turned into pixels by copyToRectangle or the
        /// text-fitting code. Pixels are recomputed from Camera.iCamera on every call, so a
        /// viewport change takes effect on the next draw.
        /// </summary>
        private struct HUDElement
        {
            public bool maintainAspectRatio;   // if true then height and width are taken as relative to height, otherwise relative to width
            public Vector2 position;
            public Vector2 size;

            public HUDElement(float x, float y, float w, float h)
            {
                position = new Vector2();
                position.X = x;
                position.Y = y;
                size = new Vector2();
                size.X = w;
                size.Y = h;
                // Elements default to aspect-kept sizing; the UserViewData constructor clears this
                // only for scoreBackground.
                maintainAspectRatio = true;
            }

            public void copyToRectangle(ref Rectangle r)
            {
                // aspectRatio picks the viewport side that scales the size: the shorter one.
                float aspectRatio = (float)Camera.iCamera.viewportWidth / (float)Camera.iCamera.viewportHeight;

                // Position is always scaled per axis; size starts the same way and is replaced
                // below when maintainAspectRatio is set.
                r.X = (int)(position.X * Camera.iCamera.viewportWidth);
                r.Y = (int)(position.Y * Camera.iCamera.viewportHeight);
                r.Width = (int)(size.X * Camera.iCamera.viewportWidth);
                r.Height = (int)(size.Y * Camera.iCamera.viewportHeight);

                // Both size components are multiplied by the shorter viewport side, so equal
                // size.X and size.Y give a square. Example: at 1280x720 aspectRatio is 1.78, so
                // hud_health (at 0.15, 0.85, size 0.1, 0.1) becomes 72x72 at (192, 612); at
                // 720x1280 it is 72x72 at (108, 1088).
                if (maintainAspectRatio)
                {
                    if (aspectRatio <= 1.0f)
                    {
                        r.Width = (int)(size.X * Camera.iCamera.viewportWidth);
                        r.Height = (int)(size.Y * Camera.iCamera.viewportWidth);
                    }
                    else
                    {
                        r.Width = (int)(size.X * Camera.iCamera.viewportHeight);
                        r.Height = (int)(size.Y * Camera.iCamera.viewportHeight);
                    }
                }
            }

            /// <summary>
            /// Draws the sourceRectangle part of tex stretched into this element's pixel rectangle,
            /// untinted.
            /// </summary>
            public void draw(Texture2D tex, Rectangle sourceRectangle, SpriteBatch spriteBatch)
            {
                draw(tex, sourceRectangle, Color.White, spriteBatch, false);
            }

            public void draw(Texture2D tex, Rectangle sourceRectangle, Color color, SpriteBatch spriteBatch)
            {
                draw(tex, sourceRectangle, color, spriteBatch, false);
            }

            public void draw(Texture2D tex, Rectangle sourceRectangle, Color color, SpriteBatch spriteBatch, bool drawToLeft)
            {
                Rectangle destRectangle = new Rectangle();
                copyToRectangle(ref destRectangle);

                // With drawToLeft the element's X becomes its right edge, so the image is placed
                // just left of position.
                if (drawToLeft)
                    destRectangle.X = destRectangle.X - destRectangle.Width;

                spriteBatch.Draw(tex,
                    destRectangle,
                    sourceRectangle, color);
            }

            /// <summary>
            /// Scratch buffer shared by every HUDElement; drawNumber and drawNumberString clear it
            /// before writing, so its contents only last for one call.
            /// </summary>
            static System.Text.StringBuilder drawNumber_stringBuilder = new System.Text.StringBuilder();

            public void drawNumber(int number, int numDigits, SpriteBatch spriteBatch)
            {
                drawNumber(number, numDigits, HUD_NUMBER_COLOR, spriteBatch);
            }

            public void drawNumber(int number, int numDigits, Color color, SpriteBatch spriteBatch)
            {
                drawNumber(number, numDigits, color, spriteBatch, false);
            }

            /// <summary>
            /// Draws number as numDigits equal-width glyph cells cut from the HUD_WAPON_STATUS
            /// number strip, right-aligned within the element.
            /// </summary>
            public void drawNumber(int number, int numDigits, Color color, SpriteBatch spriteBatch, bool drawToLeft)
            {
                Rectangle destRectangle = new Rectangle();
                copyToRectangle(ref destRectangle);

                // Example: hud_health_value at 1280x720 gives X 192 and width 0.15 * 720 = 108;
                // moving left makes X 84, and 108 / 3 = 36 pixels per digit, so the three digits
                // end at x 192, where the hud_health icon begins.
                if (drawToLeft)
                    destRectangle.X = destRectangle.X - destRectangle.Width;
                destRectangle.Width = destRectangle.Width / numDigits;

                // Clear the shared buffer, then write number in decimal.
                drawNumber_stringBuilder.Remove(0, drawNumber_stringBuilder.Length);
                drawNumber_stringBuilder.Append(number);

                // Left-pad with spaces so the number is right-aligned: 42 with numDigits 3 becomes
                // ' 42', leaving the first cell empty.
                while(drawNumber_stringBuilder.Length < numDigits)
                {
                    drawNumber_stringBuilder.Insert(0, " ");
                }

                // Only the first numDigits characters are read, so a number with more characters
                // than cells shows its leading digits (1234 in 3 cells shows 123), and a minus
                // sign, not being a digit, leaves its cell empty.
                for (int i=0; i<numDigits; i++)
                {
                    if (drawNumber_stringBuilder[i] >= '0' && drawNumber_stringBuilder[i] <= '9')
                    {
                        // numberRectangle is indexed by the digit value, 0 to 9.
                        Rectangle sourceRectangle = ResInterfaceTexture.numberRectangle[drawNumber_stringBuilder[i] - '0'];
                        spriteBatch.Draw(
                            ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_WAPON_STATUS),
                            destRectangle,
                            sourceRectangle, color);
                    }
                    // The cursor also advances past blanks, keeping every digit in its column.
                    destRectangle.X += destRectangle.Width;
                }
            }

            /// <summary>
            /// Draws number as font text fitted into the element: the scale first makes the text
            /// height fill size.Y, then shrinks evenly if that makes it wider than size.X. Unlike
            /// copyToRectangle, size here is read as plain fractions of viewport width and height,
            /// with no aspect handling.
            /// </summary>
            public void drawNumberString(int number, bool drawToLeft, SpriteBatch spriteBatch)
            {
                float textScaleX = 1.0f;           // this is a method that scales the string horizontally as much as possible  
                float textScaleY = 1.0f;

                drawNumber_stringBuilder.Remove(0, drawNumber_stringBuilder.Length);
                drawNumber_stringBuilder.Append(number);

                // MeasureString gives pixels at scale 1; dividing by the viewport puts that in the
                // same fractional units as size.
                Vector2 scorestrsize = GameApp.hudFont.MeasureString(drawNumber_stringBuilder);
                Vector2 textscreensize = scorestrsize;
                textscreensize.X /= (float)Camera.iCamera.viewportWidth;
                textscreensize.Y /= (float)Camera.iCamera.viewportHeight;

                // Example: text 60x30 pixels on 1280x720 is 0.047 by 0.042 of the screen; size.Y
                // 0.05 gives scale 1.2 and a width of 0.056, which fits a size.X of 0.095, so the
                // scale stays 1.2.
                textScaleY = this.size.Y / textscreensize.Y;
                textScaleX = textScaleY;
                textscreensize.X *= textScaleX;
                textscreensize.Y *= textScaleY;

                // If still too wide, multiply by size.X / width so the text exactly fills size.X,
                // keeping both axes equal.
                if (textscreensize.X > this.size.X)
                {   // scale down to cover horizontal size
                    textScaleX *= this.size.X / textscreensize.X;
                    textScaleY = textScaleX;
                }

                // Final on-screen text size in pixels, needed for right alignment.
                textscreensize.X = scorestrsize.X * textScaleX;
                textscreensize.Y = scorestrsize.Y * textScaleY;

                Vector2 scorepos = new Vector2();
                if (!drawToLeft)
                {
                    scorepos.X = (int)(position.X * Camera.iCamera.viewportWidth);
                    scorepos.Y = (int)(position.Y * Camera.iCamera.viewportHeight);
                }
                else
                {
                    // Right-align: start at the element's right edge in pixels and step back by
                    // the scaled text width.
                    scorepos.X = (int)((position.X + this.size.X) * Camera.iCamera.viewportWidth);
                    scorepos.Y = (int)(position.Y * Camera.iCamera.viewportHeight);
                    scorepos.X -= textscreensize.X;
                }

                Vector2 scale = new Vector2(textScaleX, textScaleY);

                spriteBatch.DrawString(GameApp.hudFont, drawNumber_stringBuilder,
                    scorepos, TEXT_COLOR, 0.0f, new Vector2(0.0f, 0.0f), scale,
                        SpriteEffects.None, 0.0f);
            }

            /// <summary>
            /// Draws str left-aligned in TEXT_COLOR, fitted the same way as drawNumberString.
            /// </summary>
            public void drawString(string str, SpriteBatch spriteBatch)
            {
                drawString(str, TEXT_COLOR, spriteBatch);
            }
            /// <summary>
            /// Same fit as drawNumberString but always anchored at the element's left edge; a long
            /// string shrinks in both axes to stay within size.X, so it also gets shorter in
            /// height.
            /// </summary>
            public void drawString(string str, Color color, SpriteBatch spriteBatch)
            {
                float textScaleX = 1.0f;           // this is a method that scales the string horizontally as much as possible
                float textScaleY = 1.0f;

                Vector2 scorestrsize = GameApp.hudFont.MeasureString(str);
                Vector2 textscreensize = scorestrsize;
                textscreensize.X /= (float)Camera.iCamera.viewportWidth;
                textscreensize.Y /= (float)Camera.iCamera.viewportHeight;

                textScaleY = this.size.Y / textscreensize.Y;
                textScaleX = textScaleY;
                textscreensize.X *= textScaleX;
                textscreensize.Y *= textScaleY;

                if (textscreensize.X > this.size.X)
                {   // scale down to cover horizontal size
                    textScaleX *= this.size.X / textscreensize.X;
                    textScaleY *= this.size.X / textscreensize.X;
                }

                Vector2 scorepos = new Vector2();
                scorepos.X = (int)(position.X * Camera.iCamera.viewportWidth);
                scorepos.Y = (int)(position.Y * Camera.iCamera.viewportHeight);

                Vector2 scale = new Vector2(textScaleX, textScaleY);

                spriteBatch.DrawString(GameApp.hudFont, str,
                    scorepos, color, 0.0f, new Vector2(0.0f, 0.0f), scale,
                        SpriteEffects.None, 0.0f);
            }

        }

        /// <summary>
        /// Builds the fixed layout in viewport fractions. The bottom row holds the health, armor
        /// and current-ammo icons at x 0.15, 0.45 and 0.75, each with a 3-digit value drawn to its
        /// left. The left column holds the weapon list and the right column the per-slot ammo icons
        /// with values to their left, with rows stepping by 0.1 from y 0.2.
        /// </summary>
        public UserViewData()
        {
            hud_health = new HUDElement(0.15f, 0.85f, 0.1f, 0.1f);
            hud_health_value = new HUDElement(0.15f, 0.85f, 0.15f, 0.1f);
            hud_armor = new HUDElement(0.45f, 0.85f, 0.1f, 0.1f);
            hud_armor_value = new HUDElement(0.45f, 0.85f, 0.15f, 0.1f);
            hud_current_ammo = new HUDElement(0.75f, 0.85f, 0.1f, 0.1f);
            hud_current_ammo_value = new HUDElement(0.75f, 0.85f, 0.15f, 0.1f);
            hud_crosshair = new HUDElement(0.48f, 0.48f, 0.04f, 0.04f);

            hud_weapon = new HUDElement[4];
            hud_ammo_icon = new HUDElement[4];
            hud_ammo_value = new HUDElement[4];

            hud_weapon[0] = new HUDElement(0.05f, 0.2f, 0.2f, 0.1f);
            hud_weapon[1] = new HUDElement(0.05f, 0.3f, 0.2f, 0.1f);
            hud_weapon[2] = new HUDElement(0.05f, 0.4f, 0.2f, 0.1f);
            hud_weapon[3] = new HUDElement(0.05f, 0.5f, 0.2f, 0.1f);
            hud_ammo_icon[0] = new HUDElement(0.85f, 0.2f, 0.05f, 0.05f);
            hud_ammo_icon[1] = new HUDElement(0.85f, 0.3f, 0.05f, 0.05f);
            hud_ammo_icon[2] = new HUDElement(0.85f, 0.4f, 0.05f, 0.05f);
            hud_ammo_icon[3] = new HUDElement(0.85f, 0.5f, 0.05f, 0.05f);
            hud_ammo_value[0] = new HUDElement(0.85f, 0.2f, 0.075f, 0.05f);
            hud_ammo_value[1] = new HUDElement(0.85f, 0.3f, 0.075f, 0.05f);
            hud_ammo_value[2] = new HUDElement(0.85f, 0.4f, 0.075f, 0.05f);
            hud_ammo_value[3] = new HUDElement(0.85f, 0.5f, 0.075f, 0.05f);

            playerName = new HUDElement[TConfiguration.MAX_PLAYERS + 1];
            playerScore = new HUDElement[TConfiguration.MAX_PLAYERS + 1];
            playerAvatarFaceIcon = new HUDElement[TConfiguration.MAX_PLAYERS + 1];
            // Row pitch for the tables: MAX_PLAYERS + 1 rows share 80% of the screen height
            // starting at y 0.1, and each element is 90% of the pitch tall to leave a gap. If
            // MAX_PLAYERS were 7 the pitch is 0.1, so rows start at 0.1, 0.2, up to 0.8 and are
            // 0.09 tall.
            float invMaxPlayers = 0.8f / (TConfiguration.MAX_PLAYERS + 1);

            for (int i = 0; i < TConfiguration.MAX_PLAYERS + 1; i++)
            {
                playerAvatarFaceIcon[i] = new HUDElement(0.25f, 0.1f + invMaxPlayers * i, 0.095f, invMaxPlayers * 0.9f);
                playerName[i] = new HUDElement(0.35f, 0.1f + invMaxPlayers * i, 0.295f, invMaxPlayers * 0.9f);
                playerScore[i] = new HUDElement(0.65f, 0.1f + invMaxPlayers * i, 0.095f, invMaxPlayers * 0.9f);
            }

            // The background is stretched per axis to 54% by 84% of the screen from (0.23, 0.08),
            // framing the table columns that run from x 0.25 to about 0.745.
            scoreBackground = new HUDElement(0.23f, 0.08f, 0.54f, 0.84f);
            scoreBackground.maintainAspectRatio = false;

            followingPlayer = new HUDElement(0.3f, 0.1f, 0.19f, 0.07f);
            followingPlayername = new HUDElement(0.5f, 0.1f, 0.3f, 0.07f);
            pressAForNextPlayer = new HUDElement(0.3f, 0.18f, 0.5f, 0.07f);
            pressStartToJoin = new HUDElement(0.3f, 0.26f, 0.5f, 0.07f);

            textMessage1 = new HUDElement(0.2f, 0.1f, 0.6f, 0.05f);
            textMessage2 = new HUDElement(0.2f, 0.15f, 0.6f, 0.05f);
            textMessage3 = new HUDElement(0.2f, 0.2f, 0.6f, 0.05f);
            textMessage4 = new HUDElement(0.2f, 0.25f, 0.6f, 0.05f);
            textMessage5 = new HUDElement(0.2f, 0.3f, 0.6f, 0.05f);
            textMessage6 = new HUDElement(0.2f, 0.35f, 0.6f, 0.05f);
            textMessage7 = new HUDElement(0.2f, 0.4f, 0.6f, 0.05f);
            textMessage8 = new HUDElement(0.2f, 0.45f, 0.6f, 0.05f);
        }

        /// <summary>
        /// Only cameraLocation is disposed; avatar textures in playerInfo are not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (cameraLocation != null)
                cameraLocation.Dispose();
        }

        /// <summary>
        /// ms must be in the same unit as GameTextMessage.lifetime, which starts at 5000 and fades
        /// below 500.
        /// </summary>
        public void update(int ms)
        {
            textMessageHandler.update(ms);
        }

        public void addTextMessage(string message)
        {
            textMessageHandler.addMessage(message);
        }

        public void drawHUD(SpriteBatch spriteBatch)
        {
            // Any nonzero drawHud enables the HUD.
            if (drawHud == 0)
                return;

            int i, ammo, weaponBits;
            Rectangle rect = new Rectangle();
            Texture2D texture = ResInterfaceTexture.getTexture(1);

            // Map the selected weapon to its ammo slot: shotgun and SPAS12 share slot 0
            // (hudAmmo1), MP5 uses slot 1, M9 and M249 share slot 2, and M4 and railgun share slot
            // 3. Kick and any value that is not exactly one listed flag set ammo to -1, which
            // hides the current-ammo icon and count; rect is only read when ammo is not -1.
            switch (hudSelectedWeapon)
            {
                case (int)SelroBex.WEAPON_FLAG.WEAPON_KICK:
                    ammo = -1;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_SHOTGUN:
                    rect = ResInterfaceTexture.ammoRectangle[0];
                    ammo = hudAmmo1;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_SPAS12:
                    rect = ResInterfaceTexture.ammoRectangle[0];
                    ammo = hudAmmo1;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_HK_MP5:
                    rect = ResInterfaceTexture.ammoRectangle[1];
                    ammo = hudAmmo2;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_M9:
                    rect = ResInterfaceTexture.ammoRectangle[2];
                    ammo = hudAmmo3;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_M249:
                    rect = ResInterfaceTexture.ammoRectangle[2];
                    ammo = hudAmmo3;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_M4:
                    rect = ResInterfaceTexture.ammoRectangle[3];
                    ammo = hudAmmo4;
                    break;
                case (int)SelroBex.WEAPON_FLAG.WEAPON_RAILGUN:
                    rect = ResInterfaceTexture.ammoRectangle[3];
                    ammo = hudAmmo4;
                    break;
                default:
                    ammo = -1;
                    break;
            }

            // All four slot icons and counts are drawn every frame, whatever the selected weapon.
            hud_ammo_icon[0].draw(texture, ResInterfaceTexture.ammoRectangle[0], spriteBatch);
            hud_ammo_icon[1].draw(texture, ResInterfaceTexture.ammoRectangle[1], spriteBatch);
            hud_ammo_icon[2].draw(texture, ResInterfaceTexture.ammoRectangle[2], spriteBatch);
            hud_ammo_icon[3].draw(texture, ResInterfaceTexture.ammoRectangle[3], spriteBatch);

            // -1 is the no-ammo marker set by the switch above.
            if (ammo != -1)
            {
                hud_current_ammo.draw(texture, rect, spriteBatch);
                hud_current_ammo_value.drawNumber(ammo, 3, HUD_NUMBER_COLOR, spriteBatch, true);
            }

            hud_ammo_value[0].drawNumber(hudAmmo1, 3, HUD_NUMBER_COLOR, spriteBatch, true);
            hud_ammo_value[1].drawNumber(hudAmmo2, 3, HUD_NUMBER_COLOR, spriteBatch, true);
            hud_ammo_value[2].drawNumber(hudAmmo3, 3, HUD_NUMBER_COLOR, spriteBatch, true);
            hud_ammo_value[3].drawNumber(hudAmmo4, 3, HUD_NUMBER_COLOR, spriteBatch, true);

            texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_WAPON_LIST);
            // Weapon list rows: slot i uses the WEAPON_TYPE_(i+1) bits. Available and selected is
            // drawn white, available only gray, unavailable black. The selection test ANDs
            // hudSelectedWeapon with WEAPON_TYPE bits, so it depends on WEAPON_FLAG values sharing
            // bits with their WEAPON_TYPE.
            for (i = 0; i < 4; i++)
            {
                weaponBits = 0;
                switch (i)
                {
                    case 0:
                        weaponBits = (int)SelroBex.WEAPON_TYPE.WEAPON_TYPE_1;
                        break;
                    case 1:
                        weaponBits = (int)SelroBex.WEAPON_TYPE.WEAPON_TYPE_2;
                        break;
                    case 2:
                        weaponBits = (int)SelroBex.WEAPON_TYPE.WEAPON_TYPE_3;
                        break;
                    case 3:
                        weaponBits = (int)SelroBex.WEAPON_TYPE.WEAPON_TYPE_4;
                        break;
                }

                if ((hudAvailableWeapons & weaponBits) != 0)
                {
                    if ((hudSelectedWeapon & weaponBits) != 0)
                        hud_weapon[i].draw(texture, ResInterfaceTexture.weaponRectangle[i], Color.White, spriteBatch);
                    else
                        hud_weapon[i].draw(texture, ResInterfaceTexture.weaponRectangle[i], Color.Gray, spriteBatch);
                }
                else
                    hud_weapon[i].draw(texture, ResInterfaceTexture.weaponRectangle[i], Color.Black, spriteBatch);
            }

            // Health and armor values sit just left of their icons, as traced in drawNumber.
            texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_STATUS);
            hud_health.draw(texture, ResInterfaceTexture.statusHealthRectangle, spriteBatch);
            hud_armor.draw(texture, ResInterfaceTexture.statusArmorRectangle, spriteBatch);
            hud_health_value.drawNumber(hudHealth, 3, HUD_NUMBER_COLOR, spriteBatch, true);
            hud_armor_value.drawNumber(hudArmor, 3, HUD_NUMBER_COLOR, spriteBatch, true);

            //we always draw the crosshair, but since we are drawing an extra crosshair for the scope, we wont
            // show it here if we are scoping
            if (!drawScopeCrosshair)
            {
                texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_CROSSHAIRS);
                // crosshair_index selects the crosshair image and must be a valid index into
                // crosshairRectangle.
                hud_crosshair.draw(texture, ResInterfaceTexture.crosshairRectangle[TConfiguration.crosshair_index], spriteBatch);
            }

        }

        /// <summary>
        /// Draws the score table over the stretched background: header titles in row 0, then each
        /// valid player in row i + 1 with name, score or observer label, and avatar.
        /// </summary>
        public void drawScore(SpriteBatch spriteBatch)
        {
            Texture2D texture;
            if (!drawScores)
                return;

            texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_TAB);
            scoreBackground.draw(texture, ResInterfaceTexture.scoreBackgroundRectangle, spriteBatch);

            playerName[0].drawString(playerNameString, TEXT_COLOR_TITLE, spriteBatch);
            playerScore[0].drawString(playerScoreString, TEXT_COLOR_TITLE, spriteBatch);
            // Rows follow playerInfo indices, so invalid entries leave blank rows and valid rows
            // below them stay where they are.
            for (int i = 0; i < playerInfo.Length; i++)
            {
                if (playerInfo[i].valid)
                {
                    playerName[i + 1].drawString(playerInfo[i].name, spriteBatch);
                    // Observers show the observer label in TEXT_COLOR_2 in place of a number.
                    if (!playerInfo[i].observer)
                        playerScore[i + 1].drawNumberString(playerInfo[i].score, true, spriteBatch);
                    else
                        playerScore[i + 1].drawString(playerObserverString, TEXT_COLOR_2, spriteBatch);

                    if (playerInfo[i].avatarFaceIcon != null) // Use the playerInfo avatar texture if you have it:
                        playerAvatarFaceIcon[i + 1].draw(playerInfo[i].avatarFaceIcon, ResInterfaceTexture.playerIconRectangle, spriteBatch);
                    else
                    {
                        // Fallback icon for players with no avatar texture.
                        texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_ICON_UNKNOWN_GAMER);
                        playerAvatarFaceIcon[i + 1].draw(texture, ResInterfaceTexture.unknownGamerRectangle, spriteBatch);
                    }
                }
            }
        }

        /// <summary>
        /// Same table layout as drawScore, but the right column shows each valid player's ping and
        /// observers get no label. If both flags are set and both methods run, the one called
        /// second draws over the first.
        /// </summary>
        public void drawNetdata(SpriteBatch spriteBatch)
        {
            Texture2D texture;

            if (!drawNetdatas)
                return;

            texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_TAB);
            scoreBackground.draw(texture, ResInterfaceTexture.scoreBackgroundRectangle, spriteBatch);

            playerName[0].drawString(playerNameString, TEXT_COLOR_TITLE, spriteBatch);
            playerScore[0].drawString(playerPingString, TEXT_COLOR_TITLE, spriteBatch);
            for (int i = 0; i < playerInfo.Length; i++)
            {
                if (playerInfo[i].valid)
                {
                    playerName[i + 1].drawString(playerInfo[i].name, spriteBatch);
                    // The Int16 ping widens to int and is right-aligned in TEXT_COLOR.
                    playerScore[i + 1].drawNumberString(playerInfo[i].ping, true, spriteBatch);

                    if (playerInfo[i].avatarFaceIcon != null) // Use the playerInfo avatar texture if you have it:
                        playerAvatarFaceIcon[i + 1].draw(playerInfo[i].avatarFaceIcon, ResInterfaceTexture.playerIconRectangle, spriteBatch);
                    else
                    {
                        texture = ResInterfaceTexture.getTexture(ResInterfaceTexture.HUD_ICON_UNKNOWN_GAMER);
                        playerAvatarFaceIcon[i + 1].draw(texture, ResInterfaceTexture.unknownGamerRectangle, spriteBatch);
                    }
                }
            }
        }

        /// <summary>
        /// The observed-player line and next-player hint appear only when observingPlayernameString
        /// is not null; the join prompt appears for live observers but not in replays.
        /// </summary>
        public void drawObservedPlayerInfo(SpriteBatch spriteBatch)
        {
            if (isObserver)
            {
                if (observingPlayernameString != null)
                {
                    followingPlayer.drawString(observingPlayerString, TEXT_COLOR, spriteBatch);
                    followingPlayername.drawString(observingPlayernameString, TEXT_COLOR, spriteBatch);
                    pressAForNextPlayer.drawString(pressAForNextPlayerString, TEXT_COLOR, spriteBatch);
                }
                if (!isReplayObserver)
                    pressStartToJoin.drawString(pressStartToJoinString, TEXT_COLOR, spriteBatch);
            }
        }

        /// <summary>
        /// Draws one message in white, fading alpha linearly over its last 500 units of lifetime:
        /// lifetime 250 gives (250 / 500) * 255 = 127.5, truncated to 127. The clamp keeps alpha in
        /// byte range when lifetime is below 0.
        /// </summary>
        private void drawTextMessage(GameTextMessage textMessage, HUDElement hudElement, SpriteBatch spriteBatch)
        {
            Color currentMessageColor = Color.White;
            if (textMessage.lifetime < 500)
            {
                int alpha = (int)(((float)textMessage.lifetime / 500.0f) * 255.0f);
                if (alpha < 0) alpha = 0;
                if (alpha > 255) alpha = 255;
                currentMessageColor.A = (byte)alpha;
            }
            hudElement.drawString(textMessage.message, currentMessageColor, spriteBatch);
        }

        public void drawTextMessages(SpriteBatch spriteBatch)
        {
            if (textMessageHandler.message.Count > 0)
                drawTextMessage(textMessageHandler.message[0], textMessage1, spriteBatch);
            if (textMessageHandler.message.Count > 1)
                drawTextMessage(textMessageHandler.message[1], textMessage2, spriteBatch);
            if (textMessageHandler.message.Count > 2)
                drawTextMessage(textMessageHandler.message[2], textMessage3, spriteBatch);
            if (textMessageHandler.message.Count > 3)
                drawTextMessage(textMessageHandler.message[3], textMessage4, spriteBatch);
            if (textMessageHandler.message.Count > 4)
                drawTextMessage(textMessageHandler.message[4], textMessage5, spriteBatch);
            if (textMessageHandler.message.Count > 5)
                drawTextMessage(textMessageHandler.message[5], textMessage6, spriteBatch);
            if (textMessageHandler.message.Count > 6)
                drawTextMessage(textMessageHandler.message[6], textMessage7, spriteBatch);
            if (textMessageHandler.message.Count > 7)
                drawTextMessage(textMessageHandler.message[7], textMessage8, spriteBatch);
        }
    }

    /// <summary>
    /// A queued text message whose remaining lifetime starts at 5000 and is counted down by
    /// GameTextMessageHandler.update.
    /// </summary>
    public class GameTextMessage
    {
        const int MESSAGE_LIFETIME = 5000;
        public string message;
        public int lifetime;
        public int maxLifetime;

        public GameTextMessage(string msg)
        {
            message = msg;
            lifetime = MESSAGE_LIFETIME;
        }
    }

    /// <summary>
    /// Holds messages in arrival order: addMessage appends and update removes expired entries, so
    /// index 0 is the oldest still alive.
    /// </summary>
    public class GameTextMessageHandler
    {
        public List<GameTextMessage> message;

        public GameTextMessageHandler()
        {
            message = new List<GameTextMessage>();
        }

        public void addMessage(string msg)
        {
            message.Add(new GameTextMessage(msg));
        }

        public void update(int ms)
        {
            // Iterates from the end so RemoveAt does not shift entries not yet visited. A message
            // is removed only once lifetime drops below 0, so one at exactly 0 survives one more
            // update. Example: with ms 16 a new message is removed on the 313th update (5000 - 313
            // * 16 = -8).
            for (int i = message.Count - 1; i >= 0; i--)
            {
                message[i].lifetime -= ms;
                if (message[i].lifetime < 0)
                {
                    message.RemoveAt(i);
                }
            }
        }
    }
}
