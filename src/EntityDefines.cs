/*
 * Integer constants for entity keep-or-remove codes, entity flag bits and network message bit
 * widths and type ids.
 */
namespace SelroBex
{
    public static class EntityDefines
    {
        public const int REMOVE_ENTITY = 0;
        public const int STAY_ENTITY = 1;

        public const int ENTITY_FLAGS_NO_EXTERNAL_GRAVITY = 0x8;
        public const int ENTITY_FLAGS_DONT_COLLIDE_WITH_IT = 1024;
        public const int ENTITY_FLAGS_DONT_KILL_ON_NET_UPDATE = 0x2000000;
        public const int ENTITY_FLAGS_CLIENT_LOCAL_ONLY = 0x8000000;
        public const int ENTITY_CATEGORY_MASK_ALL = 0x30002;
    }

    public static class EntityNetDefines
    {
        /// <summary>
        /// These are bit widths: 4 bits allow 16 message values and 5 bits allow 32 entity types.
        /// </summary>
        public const int NET_INIT_ENTITIES_MSG_BITS = 4;
        public const int NET_INIT_ENTITIES_TYPE_BITS = 5;
        public const int GUNHIT_ENTITY = 24;
        public const int TELEPORTPOP_ENTITY = 26;
    }

    public static class NetDefines
    {
        public const int NET_INIT_ENTITIES = 7;
    }
}
