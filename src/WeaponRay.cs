/*
 * Resolves an instant-hit ray shot. A temporary location starts at the weapon position, nudged to
 * the shooter's bounds, and the destination is set 2048 units along the aim. A player returned by
 * getFirstIntersectingPlayerEntityForPosition is damaged directly. Otherwise a line cast toward
 * the destination decides whether anything was hit, and any entity it hit is damaged. Hit effects
 * are written to updateWriter.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class WeaponRay : Weapon
    {
        public const int PULSE_DAMAGE = 45;
        public const int PULSE_RANDOM_DAMAGE = 4;
        public const int SNIPE_DAMAGE = 70;
        public const int SNIPE_RANDOM_DAMAGE = 20;
        /// <summary>
        /// Shared random source for the extra damage spread.
        /// </summary>
        static RandomHelper svRandom = new RandomHelper();

        public static void doDamage(EntityPlayer shootingPlayer, ref Vector3 weaponPosition, ref Vector3 angle, int damageAmount, int randomDamageAmount, Writer updateWriter, Writer reliableUpdateWriter)
        {
            Vector3 collisionPos;
            Vector3 rayDirection;
            float angleXFault = 0;
            float angleYFault = 0;
            // A temporary location with no owning entity; it is disposed at the end of the method.
            MapLocation nLocation = MapLocation.create(shootingPlayer.location, null);
            collisionPos = weaponPosition;
            nudgeToBoundingBox(shootingPlayer, ref collisionPos);
            nLocation.setPosition(collisionPos);


            Vector3 destination;
            destination = new Vector3();
            yawTiltRotationForProjectileDirection(angle.X + angleXFault, angle.Y + angleYFault, 2048, ref destination);

            // yawTiltRotationForProjectileDirection produced an offset; adding the start position
            // turns it into a world-space end point.
            destination += nLocation.getPosition();

            rayDirection = destination - nLocation.getPosition();
            if (rayDirection.Length() > 0.0001f)
            {
                rayDirection.Normalize();
            }
            else
            {
                rayDirection = Vector3.Up;
            }

            // Check opponent players on the way first:
            EntityPlayer hitPlayer = getFirstIntersectingPlayerEntityForPosition(nLocation, shootingPlayer);
            if (hitPlayer != null)
            {
                // Example: PULSE_DAMAGE 45 plus randI(PULSE_RANDOM_DAMAGE) adds a small random
                // spread to the base damage.
                int totalDamage = damageAmount + svRandom.randI(randomDamageAmount);
                DoInflictDamage(hitPlayer, shootingPlayer, ref rayDirection, totalDamage, destination, updateWriter, reliableUpdateWriter);
                // In this branch the effect is written at the weapon position, while the hit
                // position passed to DoInflictDamage is the ray's far end.
                EntityRayOfDeathHit.writeNetInit(weaponPosition, rayDirection, updateWriter);
            }
            else
            {
                Entity hitEntity;
                collisionPos = new Vector3();
                // Effects and damage are written only when the line intersects something; a miss
                // writes nothing.
                if (nLocation.castLine(ref destination, EntityDefines.ENTITY_CATEGORY_MASK_ALL, 1, ref collisionPos, out hitEntity, shootingPlayer) == MapLocation.CASTLINE_RESULT_LINE_INTERSECTED)
                {
                    EntityBlueSpark.writeNetInit(nLocation.getPosition(), destination, updateWriter);
                    EntityRayOfDeathHit.writeNetInit(destination, rayDirection, updateWriter);
                    if (hitEntity != null)
                    {
                        int totalDamage = damageAmount + svRandom.randI(randomDamageAmount);
                        DoInflictDamage(hitEntity, shootingPlayer, ref rayDirection, totalDamage, destination, updateWriter, reliableUpdateWriter);
                    }
                }
            }
            // The method has no early return, so the temporary location is disposed on every path.
            nLocation.Dispose();
        }
    }
}
