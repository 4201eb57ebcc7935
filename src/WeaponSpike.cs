/*
 * Implements a short melee poke. The first overload aims 64 units along the entity's local -Z,
 * moved into world space, and casts a line there. An entity hit takes 30 plus a random bonus; a
 * surface hit sends a spark burst. The second overload takes the amount and destination from the
 * caller and sends no sparks on a surface hit.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class WeaponSpike : Weapon
    {
        public const int DAMAGE = 30;
        public const int RANDOM_DAMAGE = 10;
        static RandomHelper svRandom = new RandomHelper();

        public static void doDamage(Entity pokingEntity, Writer updateWriter, Writer reliableUpdateWriter)
        {
            int damageAmount;
            Vector3 pokeDestination, pokeDirection;
            pokeDestination = new Vector3();
            pokeDirection = new Vector3();

            pokeDestination.X = 0;
            pokeDestination.Y = 0;
            // 16 * 4 = 64 units along -Z in the entity's own space.
            pokeDestination.Z = -16 * 4;

            // currentTransformation maps local space to world space, so the poke follows the
            // entity's facing.
            Vector3.Transform(ref pokeDestination, ref pokingEntity.currentTransformation, out pokeDestination);

            pokeDirection = pokeDestination - pokingEntity.location.getPosition();

            Entity collisionEntity;
            Vector3 collisionNormal;
            collisionNormal = new Vector3();
            // Nothing in range means no damage and no effect.
            if (pokingEntity.location.castLine(ref pokeDestination, EntityDefines.ENTITY_CATEGORY_MASK_ALL, 1, ref collisionNormal, out collisionEntity, pokingEntity) == MapLocation.CASTLINE_RESULT_LINE_NOT_INTERSECTED)
            {
                return;
            }
            // The direction runs from the entity's position to the poke point; a zero length falls
            // back to Up.
            if (pokeDirection.Length() > 0.0001f)
            {
                pokeDirection.Normalize();
            }
            else
            {
                pokeDirection = Vector3.Up;
            }
            if (collisionEntity != null)
            {
                damageAmount = DAMAGE + svRandom.randI(RANDOM_DAMAGE);
                DoInflictDamage(collisionEntity, pokingEntity, ref pokeDirection, damageAmount, pokeDestination, updateWriter, reliableUpdateWriter);
            }
            else
            {
                // nothing to kill. :(
                // but at least emit some particles.
                EntityGunhit.writeNetInit(pokeDestination, pokeDirection, collisionNormal, updateWriter);
            }
        }
        // You can poke entities with different arbitrary potency with this function.
        // Useful for scripting purposes.
        public static void doDamage(Entity pokingEntity, int amount, Vector3 spikeDestination, Writer updateWriter, Writer reliableUpdateWriter)
        {
            int damageAmount;
            Vector3 pokeDirection;
            pokeDirection = new Vector3();

            pokeDirection = spikeDestination - pokingEntity.location.getPosition();

            Entity collisionEntity;
            Vector3 collisionNormal;
            collisionNormal = new Vector3();
            // Same cast as the first overload, but toward the destination supplied by the caller.
            if (pokingEntity.location.castLine(ref spikeDestination, EntityDefines.ENTITY_CATEGORY_MASK_ALL, 1, ref collisionNormal, out collisionEntity, pokingEntity) == MapLocation.CASTLINE_RESULT_LINE_NOT_INTERSECTED)
            {
                return;
            }

            pokeDirection.Normalize();
            // A surface hit without an entity does nothing in this overload.
            if (collisionEntity != null)
            {
                // The caller's amount gets the same RANDOM_DAMAGE spread as the fixed poke.
                damageAmount = amount + svRandom.randI(RANDOM_DAMAGE);
                DoInflictDamage(collisionEntity, pokingEntity, ref pokeDirection, damageAmount, spikeDestination, updateWriter, reliableUpdateWriter);
            }
        }
    }
}
