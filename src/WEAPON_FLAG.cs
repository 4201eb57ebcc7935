/*
 * Weapons as bit flags, one bit each. Each WEAPON_TYPE value is the OR of a run of them, for
 * example 28 = 4 | 8 | 16.
 */
namespace SelroBex
{
    public enum WEAPON_FLAG
    {
        WEAPON_KICK = 1,
        WEAPON_SHOTGUN = 2,
        WEAPON_HK_MP5 = 4,
        WEAPON_SPAS12 = 8,
        WEAPON_M9 = 16,
        WEAPON_M249 = 32,
        WEAPON_M4 = 64,
        WEAPON_RAILGUN = 128
    }

    public enum WEAPON_TYPE
    {
        WEAPON_TYPE_1 = 3,
        WEAPON_TYPE_2 = 28,
        WEAPON_TYPE_3 = 32,
        WEAPON_TYPE_4 = 192
    }
}
