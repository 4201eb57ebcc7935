/*
 * Bit flags for entity state. Each member is a distinct power of two, so members can be combined
 * with bitwise OR.
 */
namespace SelroBex
{
    public enum FLAGS
    {
        HURT = 0x1,
        SOLID = 0x2,
        GROUNDED = 0x8,
        RESET = 0x200,
        NONSOLID = 0x400,
        INACTIVE = 0x4000,
        TELEPORTED = 0x8000,
        USE_MD5ANIM_INSTEAD_OF_AVATARMODEL = 0x100000,
        INVISIBLE = 0x200000,
        PLAYER_NO_RESPAWN = 0x1000000,
        CLIENT_PREDICTED = 0x2000000
    }
}
