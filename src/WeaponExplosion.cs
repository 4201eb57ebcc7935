/*
 * Applies area damage and knockback around an explosion point. Entities are gathered from a cube
 * extending 128 units on each side of the point. The first pass damages each collidable entity
 * inside the radius, scaled linearly by distance. The second pass pushes only players away from
 * the centre with the same falloff. Splitting the work into two passes keeps knockback from moving
 * an entity before its damage is computed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class WeaponExplosion : Weapon
    {
        public const int EXPLOSION_RADIUS = 128;
        public const int EXPLOSION_DAMAGE = 120;

        public static void doDamage(MapLocation explosionLocation, Entity owner, Writer updateWriter, Writer reliableUpdateWriter)
        {
            int i;
            int numEntities;
            Entity[] entities;
            BoundingBox bb;
            bb = new BoundingBox();
            bb.min = explosionLocation.getPosition();
            // The query box is a cube, so entities in its corners can lie beyond the radius; the
            // scalar test below filters them out.
            bb.min = bb.min - new Vector3(EXPLOSION_RADIUS);
            bb.max = explosionLocation.getPosition();
            bb.max = bb.max + new Vector3(EXPLOSION_RADIUS);

            numEntities = 0;
            explosionLocation.getIntersectingEntities(ref bb, out numEntities, out entities);
            // first loop inflicts damage before knockback
            // because the knockback can make it not inflict any damage
            for (i = 0; i < numEntities; i++)
            {
                Vector3 blowDirection = entities[i].location.getPosition() - explosionLocation.getPosition();
                // Damage falls off linearly with distance. Example: an entity 32 units away gives
                // scalar 0.75 and damage 90; at 128 units or more it takes none.
                float scalar = 1 - blowDirection.Length() / EXPLOSION_RADIUS;
                if (scalar > 0)
                {
                    if (blowDirection.Length() > 0.0001f)
                    {
                        blowDirection.Normalize();
                    }
                    else
                    {
                        // An entity exactly at the centre has no direction, so it is pushed upward
                        // instead.
                        blowDirection = Vector3.Up;
                    }
                    int damage = (int)(scalar * EXPLOSION_DAMAGE);
                    
                    // Make sure stationary type of entities like jump gems can't take damage.
                    if (((entities[i].flags & EntityDefines.ENTITY_FLAGS_DONT_COLLIDE_WITH_IT) == 0))
                    {
                        // The reported hit point lies 16 units from the entity, back toward the
                        // explosion.
                        WeaponExplosion.DoInflictDamage(entities[i], owner, ref blowDirection, damage, entities[i].location.getPosition() - blowDirection * 16, updateWriter, reliableUpdateWriter);
                    }
                }
            }
            // second loop for knockback
            for (i = 0; i < numEntities; i++)
            {
                if ((entities[i].flags & EntityDefines.ENTITY_FLAGS_DONT_COLLIDE_WITH_IT) == 0)
                {
                    EntityPlayer player = entities[i] as EntityPlayer;
                    if (player != null)
                    {
                        // Even although the entity knockback isn't a "weapon", it seems right having
                        // it here with the rest of the weapon explosion logic.
                        Vector3 blowDirection = player.location.getPosition() - explosionLocation.getPosition();
                        // This is the same falloff as the first pass, written as (R - d)/R.
                        float scalar = (EXPLOSION_RADIUS - blowDirection.Length()) / EXPLOSION_RADIUS;
                        if (scalar > 0)
                        {
                            if (blowDirection.Length() > 0.0001f)
                            {
                                blowDirection.Normalize();
                            }
                            else
                            {
                                blowDirection = Vector3.Up;
                            }
                            // Knockback speed is up to 384 at the centre; at 64 units it is 384 *
                            // 0.5 = 192.
                            player.speed += blowDirection * (384 * scalar);
                            // The flag is cleared only when the push has an upward component.
                            if (blowDirection.Y > 0.0001f)
                            {
                                player.flags &= ~EntityDefines.ENTITY_FLAGS_NO_EXTERNAL_GRAVITY;
                            }
                        }
                    }
                }
            }



            // Called only after both passes, because both read the entities array.
            ArrayListHelper<Entity>.NullRefArray(entities);
        }
    }
}
