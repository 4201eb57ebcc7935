/*
 * Keeps an entity list that is stepped by predictFrame, with no network writes. Like MapEntity,
 * entities are stepped in two passes split by flag bit 8192; those whose predictFrame returns 0
 * are disposed and compacted away, and entities queued by addEntity join at the end of the frame.
 * Lookup and removal cover both the main list and the queue. Two scratch arrays are reused by the
 * player and spawn queries and cleared after use.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MapEntityClient
    {
        public MapEntityClient()
        {
        }

        /// <summary>
        /// Null checks are needed because removeEntity can leave nulled slots in either list
        /// between frames.
        /// </summary>
        public void Dispose()
        {
            for (int index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null)
                {
                    this.entity[index].Dispose();
                    this.entity[index] = null;
                }
            }

            for (int index = 0; index < this.numNewEntities; index++)
            {
                if (this.newEntity[index] != null)
                {
                    this.newEntity[index].Dispose();
                    this.newEntity[index] = null;
                }
            }

            this.entity = null;
            this.numEntities = 0;
            this.newEntity = null;
            this.numNewEntities = 0;
        }

        public void predictFrame(int ms)
        {
            int index;

            for (index = 0; index < this.numEntities; index++)
            {
                // Bit-8192 entities are held back to the second pass, as in MapEntity.calcFrame.
                if (this.entity[index] != null &&
                    (this.entity[index].flags & 8192 /* 13 */) == 0 &&
                    this.entity[index].predictFrame(ms) == 0)
                {
                    this.entity[index].Dispose();
                    this.entity[index] = null;
                }
            }

            for (index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null &&
                    (this.entity[index].flags & 8192 /* 13 */) != 0 &&
                    this.entity[index].predictFrame(ms) == 0)
                {
                    this.entity[index].Dispose();
                    this.entity[index] = null;
                }
            }

            ArrayListHelper<Entity>.RemoveFromList(ref this.numEntities, this.entity, EntityIsNull.IsNull);

            // Queued slots nulled by removeEntity are skipped rather than added.
            for (index = 0; index < this.numNewEntities; index++)
            {
                if (this.newEntity[index] != null)
                {
                    ArrayListHelper<Entity>.AddToList(ref this.numEntities, ref this.entity, this.newEntity[index]);
                    this.newEntity[index] = null;
                }
            }
            this.numNewEntities = 0;
        }

        public void addEntity(Entity addedEntity)
        {
            ArrayListHelper<Entity>.AddToList(ref this.numNewEntities, ref this.newEntity, addedEntity);
        }

        /// <summary>
        /// The result shares the semantics of MapEntity.getEntities; nulls left by removeEntity are
        /// filtered out.
        /// </summary>
        public void getEntities(out int numSelectedEntities, ref Entity[] selectedEntities, Predicate<Entity> es)
        {
            ArrayListHelper<Entity>.EnsureAddCapacity(ref selectedEntities, this.entity.Length);

            for (int index = 0; index < this.numEntities; index++)
            {
                selectedEntities[index] = this.entity[index];
            }
            numSelectedEntities = this.numEntities;
            ArrayListHelper<Entity>.RemoveFromList(ref numSelectedEntities, selectedEntities, EntityIsNull.IsNull);
            ArrayListHelper<Entity>.RemoveFromList(ref numSelectedEntities, selectedEntities, es);
        }

        /// <summary>
        /// Also searches the queue, so an entity added this frame can be found before predictFrame
        /// admits it.
        /// </summary>
        public Entity findEntity(int entityId)
        {
            int index;
            for (index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null)
                {
                    if (this.entity[index].getEntityId() == entityId)
                    {
                        return this.entity[index];
                    }
                }
            }
            for (index = 0; index < this.numNewEntities; index++)
            {
                if (this.newEntity[index] != null)
                {
                    if (this.newEntity[index].getEntityId() == entityId)
                    {
                        return this.newEntity[index];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Disposes and nulls every match in both lists, not only the first; main list holes are
        /// compacted by the next predictFrame. Returns whether anything matched.
        /// </summary>
        public bool removeEntity(int entityId)
        {
            int index;
            bool removed = false;

            for (index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null)
                {
                    if (this.entity[index].getEntityId() == entityId)
                    {
                        this.entity[index].Dispose();
                        this.entity[index] = null;
                        removed = true;
                    }
                }
            }
            for (index = 0; index < this.numNewEntities; index++)
            {
                if (this.newEntity[index] != null)
                {
                    if (this.newEntity[index].getEntityId() == entityId)
                    {
                        this.newEntity[index].Dispose();
                        this.newEntity[index] = null;
                        removed = true;
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// If several player entities share the gamer id, the last one in list order is returned;
        /// null when none matches.
        /// </summary>
        public EntityPlayer findPlayerEntityForGamer(int gamerId)
        {
            int index;
            EntityPlayer entityPlayer = null;

            for (index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null)
                {
                    if (this.entity[index] is EntityPlayer)
                    {
                        if (((EntityPlayer)this.entity[index]).controllingGamerId == gamerId)
                        {
                            entityPlayer = (EntityPlayer)this.entity[index];
                        }
                    }
                }
            }
            return entityPlayer;
        }

        /// <summary>
        /// Returns the first entity left after filtering with EntityOfTypePlayerSpawn.OfType, or
        /// null when none is left. The whole scratch array is then cleared so it holds no entity
        /// references between calls.
        /// </summary>
        public Entity findEntityForIntermissionCamera()
        {
            Entity entity = null;

            int index;
            int numAvailablePlayerSpawns = 0;
            this.getEntities(out numAvailablePlayerSpawns, ref this.findEntityForIntermissionCamera_playerSpawnList,
                EntityOfTypePlayerSpawn.OfType);
            if (numAvailablePlayerSpawns != 0)
            {
                entity = this.findEntityForIntermissionCamera_playerSpawnList[0];
            }
            for (index = 0; index < this.findEntityForIntermissionCamera_playerSpawnList.Length; index++)
            {
                this.findEntityForIntermissionCamera_playerSpawnList[index] = null;
            }

            return entity;
        }

        /// <summary>
        /// Returns the gamer id of the next respawnable player after the given gamer's entry,
        /// wrapping around the list, or int.MinValue when there are no players or none is
        /// respawnable.
        /// </summary>
        public int getNextSpawningPlayerEntity(int gamerId)
        {
            int index;
            int startIndex = 0;
            int numAvailablePlayers = 0;
            EntityPlayer entityPlayer = null;

            this.getEntities(out numAvailablePlayers, ref this.getNextPlayerEntity_playerList,
                EntityOfTypePlayer.OfType);
            if (numAvailablePlayers == 0)
            {
                return int.MinValue;
            }

            // Finds the given gamer among respawnable players; the search then starts just after
            // it. If the gamer is not found, startIndex stays 0.
            for (index = 0; index < numAvailablePlayers; index++)
            {
                entityPlayer = this.getNextPlayerEntity_playerList[index] as EntityPlayer;
                if (entityPlayer != null)
                {
                    if ((entityPlayer.clCurrentSvFlags & (int)FLAGS.PLAYER_NO_RESPAWN) == 0)
                    {
                        if (entityPlayer.controllingGamerId == gamerId)
                        {
                            startIndex = index + 1;
                            break;
                        }
                    }
                }
            }

            for (index = 0; index < numAvailablePlayers; index++)
            {
                // The modulo wraps the scan. Example: 3 players with the gamer at index 1 give
                // startIndex 2, so indexes 2, 0, 1 are checked, and the gamer itself is returned
                // if it is the only respawnable one.
                entityPlayer = this.getNextPlayerEntity_playerList[(startIndex + index) % numAvailablePlayers] as EntityPlayer;
                if (entityPlayer != null)
                {
                    if ((entityPlayer.clCurrentSvFlags & (int)FLAGS.PLAYER_NO_RESPAWN) == 0)
                    {
                        break;
                    }
                }
            }
            // index equals numAvailablePlayers only when the loop ended without a break.
            if (index == numAvailablePlayers)
            {
                return int.MinValue;
            }

            for (index = 0; index < this.getNextPlayerEntity_playerList.Length; index++)
            {
                this.getNextPlayerEntity_playerList[index] = null;
            }
            return entityPlayer.controllingGamerId;
        }

        private Entity[] findEntityForIntermissionCamera_playerSpawnList = new Entity[1];
        private Entity[] getNextPlayerEntity_playerList = new Entity[1];

        private Entity[] entity = new Entity[1];
        private Entity[] newEntity = new Entity[1];

        private int numEntities;
        private int numNewEntities;
    }
}
