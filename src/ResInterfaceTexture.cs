/*
 * Loads the interface textures into one static array and cuts sprite-sheet rectangles from their
 * sizes. Init must run before getTexture or any rectangle is used; until then the array is null
 * and getTexture returns null. The integer constants and the TextureId values are indices into
 * that array, so they must match the load order in Init. Most sheets are horizontal strips of
 * square frames whose side is the texture height, so the frame count is width divided by height.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SelroBex
{
    /// <summary>
    /// The values are slots of interfaceTexture: 7 is black_transparent, 21 is menu_background and
    /// 22 is menu_background_2.
    /// </summary>
    public enum TextureId
    {
        BACKGROUND_MENU = 7,
        BACKGROUND_RADAR = 21,
        BACKGROUND_RADAR_BLOCKER = 22
    }

    public class ResInterfaceTexture
    {
        /// <summary>
        /// These are slot indices into interfaceTexture. HUD_WAPON_STATUS and numberTexture both
        /// name slot 3, the number sheet.
        /// </summary>
        public const int HUD_WAPON_LIST = 0;
        public const int HUD_STATUS = 2;
        public const int HUD_WAPON_STATUS = 3;
        public const int HUD_CROSSHAIRS = 4;
        public const int HUD_TAB = 6;
        public const int HUD_ICON_UNKNOWN_GAMER = 12;
        public const int numberTexture = 3;
        public const int buttonSelectableTexture = 9;
        public const int buttonNonSelectableTexture = 10;
        public const int buttonATexture = 17;
        public const int buttonXTexture = 19;

        /// <summary>
        /// playerIconRectangle reads these when Init runs, so changing them later does not resize
        /// it.
        /// </summary>
        public static int GAMER_ICON_WIDTH = 128;
        public static int GAMER_ICON_HEIGHT = 128;

        static Texture2D[] interfaceTexture;
        public static Rectangle statusHealthRectangle;
        public static Rectangle statusArmorRectangle;
        public static Rectangle[] numberRectangle;
        public static Rectangle[] crosshairRectangle;

        public static Rectangle[] weaponRectangle;
        public static Rectangle[] ammoRectangle;

        public static Rectangle[] mapIconRectangle;
        public static Rectangle mapIconSelectRectangle;
        public static Rectangle scoreBackgroundRectangle;
        public static Rectangle playerIconRectangle;
        public static Rectangle unknownGamerRectangle;

        //menu
        public static Rectangle menuMessageBoxRectangle;
        public static Rectangle menuControllerLeftstickRectangle;
        public static Rectangle menuControllerButtonARectangle;
        public static Rectangle menuControllerButtonBRectangle;
        public static Rectangle menuControllerButtonXRectangle;
        public static Rectangle menuControllerButtonYRectangle;

        public static Rectangle menuBackgroundRectangle;
        public static Rectangle menuBackground2Rectangle;
        public static Rectangle menuInfoBlipRectangle;

        public static Rectangle controlsImageBackgroundRectangle;
        public static Rectangle controlsImageForegroundRectangle;

        //item pickup
        public static Rectangle[] itemIconRectangle;

        /// <summary>
        /// If an asset is missing, Load throws and Init stops part way, leaving the later textures
        /// and rectangles unset.
        /// </summary>
        public static void Init(ContentManager content)
        {
            //load textures form content
            interfaceTexture = new Texture2D[28];
            interfaceTexture[0] = content.Load<Texture2D>("interface/hud_weapon");
            interfaceTexture[1] = content.Load<Texture2D>("interface/hud_ammo");
            interfaceTexture[2] = content.Load<Texture2D>("interface/hud_status");
            interfaceTexture[3] = content.Load<Texture2D>("interface/hud_number");
            interfaceTexture[4] = content.Load<Texture2D>("interface/hud_cross");
            interfaceTexture[5] = content.Load<Texture2D>("interface/hud_rifle_cross");
            interfaceTexture[6] = content.Load<Texture2D>("interface/hud_scorebackground");
            interfaceTexture[7] = content.Load<Texture2D>("interface/black_transparent");
            interfaceTexture[8] = content.Load<Texture2D>("interface/map_icon");
            interfaceTexture[9] = content.Load<Texture2D>("interface/menu_entry_background");
            interfaceTexture[10] = content.Load<Texture2D>("interface/menu_entry_background_ns");
            interfaceTexture[11] = content.Load<Texture2D>("interface/menu_entry_background_square");
            interfaceTexture[12] = content.Load<Texture2D>("interface/unknown_gamer");
            interfaceTexture[13] = content.Load<Texture2D>("interface/black_opaque");
            interfaceTexture[14] = content.Load<Texture2D>("interface/map_icon_select");
            interfaceTexture[15] = content.Load<Texture2D>("interface/menu_message_background");
            interfaceTexture[16] = content.Load<Texture2D>("interface/menu_leftstick");
            interfaceTexture[17] = content.Load<Texture2D>("interface/menu_controller_button_a");
            interfaceTexture[18] = content.Load<Texture2D>("interface/menu_controller_button_b");
            interfaceTexture[19] = content.Load<Texture2D>("interface/menu_controller_button_x");
            interfaceTexture[20] = content.Load<Texture2D>("interface/menu_controller_button_y");
            interfaceTexture[21] = content.Load<Texture2D>("interface/menu_background");
            interfaceTexture[22] = content.Load<Texture2D>("interface/menu_background_2");
            // Slot 23 is skipped, so it stays null in the 28-slot array.
            interfaceTexture[24] = content.Load<Texture2D>("interface/blip");
            interfaceTexture[25] = content.Load<Texture2D>("interface/controls_bg");
            interfaceTexture[26] = content.Load<Texture2D>("interface/controls_fg");
            interfaceTexture[27] = content.Load<Texture2D>("interface/menu_items");

            //generate rectangles
            statusHealthRectangle = new Rectangle(0, 0, interfaceTexture[HUD_STATUS].Height, interfaceTexture[HUD_STATUS].Height);
            // The status sheet holds two squares side by side, health at x = 0 and armor at x =
            // height. For a 64-pixel-high sheet, armor starts at x = 64.
            statusArmorRectangle = new Rectangle(interfaceTexture[HUD_STATUS].Height, 0, interfaceTexture[HUD_STATUS].Height, interfaceTexture[HUD_STATUS].Height);

            // Example: a 256 by 64 ammo sheet gives 4 frames, at x = 0, 64, 128 and 192.
            ammoRectangle = new Rectangle[interfaceTexture[1].Width / interfaceTexture[1].Height];

            for (int a = 0; a < ammoRectangle.Length; a++)
            {
                ammoRectangle[a] = new Rectangle(interfaceTexture[1].Height *a, 0, interfaceTexture[1].Height, interfaceTexture[1].Height);
            }

            // Weapon frames are twice as wide as they are high, so a 512 by 64 sheet holds 512 /
            // 128 = 4 frames. The loop below fills exactly four entries, so the sheet must hold at
            // least four frames; any extra entries stay empty rectangles.
            weaponRectangle = new Rectangle[interfaceTexture[HUD_WAPON_LIST].Width / (interfaceTexture[HUD_WAPON_LIST].Height * 2)];

            for (int a = 0; a < 4; a++)
            {
                //weapon tex = height*2
                weaponRectangle[a] = new Rectangle(interfaceTexture[HUD_WAPON_LIST].Height * 2 * a, 0, interfaceTexture[HUD_WAPON_LIST].Height * 2, interfaceTexture[HUD_WAPON_LIST].Height);
            }

            // Cuts ten equal digit cells. Integer division drops leftover pixels, so a
            // 325-pixel-wide sheet gives 32-pixel cells and ignores the last 5.
            numberRectangle = new Rectangle[10];
            for (int a = 0; a < 10; a++)
            {
                numberRectangle[a] = new Rectangle(interfaceTexture[numberTexture].Width/10 * a, 0, interfaceTexture[numberTexture].Width/10, interfaceTexture[numberTexture].Height);
            }

            // The crosshair, map icon and item sheets follow the square-frame rule; a sheet
            // narrower than it is high gives zero frames.
            crosshairRectangle = new Rectangle[interfaceTexture[HUD_CROSSHAIRS].Width / interfaceTexture[HUD_CROSSHAIRS].Height];

            for (int a = 0; a < crosshairRectangle.Length; a++)
            {
                crosshairRectangle[a] = new Rectangle(interfaceTexture[HUD_CROSSHAIRS].Height * a, 0, interfaceTexture[HUD_CROSSHAIRS].Height, interfaceTexture[HUD_CROSSHAIRS].Height);
            }

            mapIconRectangle = new Rectangle[interfaceTexture[8].Width / interfaceTexture[8].Height];

            for (int a = 0; a < mapIconRectangle.Length; a++)
            {
                mapIconRectangle[a] = new Rectangle(interfaceTexture[8].Height * a, 0, interfaceTexture[8].Height, interfaceTexture[8].Height);
            }

            // The remaining rectangles each cover a whole texture, starting at the origin.
            scoreBackgroundRectangle = new Rectangle(0, 0, interfaceTexture[HUD_TAB].Width, interfaceTexture[HUD_TAB].Height);
            
            // Uses the static icon size instead of a loaded texture.
            playerIconRectangle = new Rectangle(0, 0, GAMER_ICON_WIDTH, GAMER_ICON_HEIGHT);

            unknownGamerRectangle = new Rectangle(0, 0, interfaceTexture[HUD_ICON_UNKNOWN_GAMER].Width, interfaceTexture[HUD_ICON_UNKNOWN_GAMER].Height);
            mapIconSelectRectangle = new Rectangle(0, 0, interfaceTexture[14].Width, interfaceTexture[14].Height);

            menuMessageBoxRectangle = new Rectangle(0, 0, interfaceTexture[15].Width, interfaceTexture[15].Height);

            menuControllerLeftstickRectangle = new Rectangle(0, 0, interfaceTexture[16].Width, interfaceTexture[16].Height);
            menuControllerButtonARectangle = new Rectangle(0, 0, interfaceTexture[buttonATexture].Width, interfaceTexture[buttonATexture].Height);
            menuControllerButtonBRectangle = new Rectangle(0, 0, interfaceTexture[18].Width, interfaceTexture[18].Height);
            menuControllerButtonXRectangle = new Rectangle(0, 0, interfaceTexture[buttonXTexture].Width, interfaceTexture[buttonXTexture].Height);
            menuControllerButtonYRectangle = new Rectangle(0, 0, interfaceTexture[20].Width, interfaceTexture[20].Height);

            menuBackgroundRectangle = new Rectangle(0, 0, interfaceTexture[21].Width, interfaceTexture[21].Height);
            menuBackground2Rectangle = new Rectangle(0, 0, interfaceTexture[22].Width, interfaceTexture[22].Height);

            menuInfoBlipRectangle = new Rectangle(0, 0, interfaceTexture[24].Width, interfaceTexture[24].Height);

            controlsImageBackgroundRectangle = new Rectangle(0, 0, interfaceTexture[25].Width, interfaceTexture[25].Height);
            controlsImageForegroundRectangle = new Rectangle(0, 0, interfaceTexture[26].Width, interfaceTexture[26].Height);

            // Slot 27, the item sheet, is cut into height-sized squares like the other strips.
            itemIconRectangle = new Rectangle[interfaceTexture[27].Width / interfaceTexture[27].Height];

            for (int a = 0; a < itemIconRectangle.Length; a++)
            {
                itemIconRectangle[a] = new Rectangle(interfaceTexture[27].Height * a, 0, interfaceTexture[27].Height, interfaceTexture[27].Height);
            }
        }

        /// <summary>
        /// Returns null for an index outside 0 to 27, for slot 23, or before Init, because the
        /// catch swallows the index or null-reference error.
        /// </summary>
        public static Texture2D getTexture(int textureIndex)
        {
            Texture2D texture = null;
            try
            {
                texture = interfaceTexture[textureIndex];
            }
            catch
            {
            }
            return texture;
        }
    }
}
