/*
 * Integer constants for mission kinds, entity flag bits and player weapon bits.
 */
namespace SelroBex
{
    public static class Define
    {
        public const int MISSION_NONE = 0;
        public const int MISSION_PICKUP_ITEM = 1;

        /// <summary>
        /// Entity flags are single bits meant to be combined with bitwise OR and tested with AND;
        /// 0x2 is simply 2.
        /// </summary>
        public const int ENTITY_FLAG_PREVIOUSLY_HIT = 1;
        public const int ENTITY_FLAG_POTENTIALLY_BLOCKING = 0x2;
        public const int ENTITY_FLAG_ITEM_WEAPON = 16;
        public const int ENTITY_FLAG_ITEM_HEALTH = 32;
        public const int ENTITY_FLAG_ITEM_ARMOR = 64;
        public const int ENTITY_FLAG_ITEM_RANDOM = 2048;
        public const int ENTITY_FLAG_TOBEREMOVED = 16384;

        /// <summary>
        /// The weapon flags are the successive powers of two from 1 to 128, so all eight fit in one
        /// byte.
        /// </summary>
        public const int PLAYER_WEAPON_FLAG_FIST = 1;
        public const int PLAYER_WEAPON_FLAG_MACHINEGUN = 2;
        public const int PLAYER_WEAPON_FLAG_SHOTGUN = 4;
        public const int PLAYER_WEAPON_FLAG_GAUSS = 8;
        public const int PLAYER_WEAPON_FLAG_BFG = 16;
        public const int PLAYER_WEAPON_FLAG_PLASMA = 32;
        public const int PLAYER_WEAPON_FLAG_LIGHTNING = 64;
        public const int PLAYER_WEAPON_FLAG_CELL = 128;
    }
}
