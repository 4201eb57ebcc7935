/*
 * Kills whatever overlaps a spawning entity. It queries entities within the spawner's collision
 * box and inflicts 9999 damage on each one, skipping the spawner itself and any entity flagged
 * ENTITY_FLAGS_DONT_COLLIDE_WITH_IT.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class WeaponSpawn : Weapon
    {
        public static void doDamage(Entity spawningEntity, Writer updateWriter, Writer reliableUpdateWriter)
        {
            int i;
            int numEntities = 0;
            Entity[] entities;

            spawningEntity.location.getIntersectingEntities(ref spawningEntity.collisionBBox, out numEntities, out entities);

            for(i=0; i<numEntities; i++)
            {
                // ReferenceEquals excludes the spawner even though its own box always contains it.
                if (!ReferenceEquals(spawningEntity, entities[i]) && (entities[i].flags & EntityDefines.ENTITY_FLAGS_DONT_COLLIDE_WITH_IT) == 0)
                {
                    Vector3 blowDirection = entities[i].location.getPosition() - spawningEntity.location.getPosition();
                    // If two positions coincide, the direction stays the zero vector rather than
                    // falling back to Up as the other weapons do.
                    if (blowDirection.Length() > 0.0001f)
                    {
                        blowDirection.Normalize();
                    }
                    // The reported hit point lies 16 units from the victim, back toward the
                    // spawner.
                    DoInflictDamage(entities[i], spawningEntity, ref blowDirection, 9999, entities[i].location.getPosition() - blowDirection * 16, updateWriter,reliableUpdateWriter);
                }
            }
            ArrayListHelper<Entity>.NullRefArray(entities);
        }
    }
}
