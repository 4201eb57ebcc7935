/*
 * Lists fifteen item kinds numbered 0 to 14 in declaration order, so they can serve as array
 * indexes. Inserting a member shifts the value of every later one.
 */
namespace SelroBex
{
    public class GameArenaItem
    {
        public enum CategoryFlags
        {
            SMALL_COMBAT_ENERGY_INDEX,
            MEDIUM_COMBAT_ENERGY_INDEX,
            LARGE_COMBAT_ENERGY_INDEX,
            YELLOW_ARMOR_ENERGY_INDEX,
            RED_ARMOR_ENERGY_INDEX,
            SINGLE_ENERGY_BLIP_INDEX,
            ENERGY_SCATTER_BLIP_INDEX,
            ENERGY_BLIP_BOMB_INDEX,
            ENERGY_BLIP_RAY_INDEX,
            ADRIFT_ENERGY_BLIP_INDEX,
            MULTI_PURPOSE_ENERGY_RIFLE_INDEX,
            ENERGY_ROCKET_LAUNCHER_INDEX,
            ENERGY_RIFLE_INDEX,
            JUMPPAD_INDEX,
            TELEPORTER_INDEX
        }
    }
}
