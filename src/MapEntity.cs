/*
 * Holds a map's entity list and steps it each frame while writing network updates. load reads an
 * entity count and then type-tagged records, passing each to the loader for its type. calcFrame
 * steps entities in two passes, disposes any whose calcFrame returns 0 and writes a removal record
 * for it, compacts the list, then admits entities queued by addEntity and writes their init data.
 * An entity added during a frame therefore joins the list only at the end of calcFrame.
 */
using System;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MapEntity
    {
        public MapEntity()
        {
        }

        public static MapEntity load(MapRes map, ref Reader loader)
        {
            int index;
            int entityCount;
            int entityType;

            MapEntity mapEntity = new MapEntity();
            for (entityCount = loader.readInt(), index = 0; index < entityCount; index++)
            {
                Entity entity = null;

                entityType = loader.readInt();
                // An unlisted type leaves entity null, and that null is still added to the list.
                switch (entityType)
                {
                    default:
                        break;

                    case Entity.XC_ENTITY_TYPE_PLAYER_SPAWN:
                        entity = EntityPlayerSpawn.load(map, ref loader);
                        break;

                    // Types 2 through 13 all go to EntityItem.load, which receives the type so it
                    // can tell them apart.
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 11:
                    case 12:
                    case 13:
                        entity = EntityItem.load(entityType, map, ref loader);
                        break;

                    case Entity.XC_ENTITY_TYPE_TELEPORTER:
                        entity = EntityTeleporter.load(map, ref loader);
                        break;

                    case 15:
                        entity = EntityJumpPad.load(map, ref loader);
                        break;

                    case 16:
                        entity = EntityLight.load(map, ref loader);
                        break;
                }
                ArrayListHelper<Entity>.AddToList(ref mapEntity.numEntities, ref mapEntity.entity, entity);
            }
            return mapEntity;
        }

        /// <summary>
        /// Main list entries are disposed without a null check; queued entries are disposed and
        /// cleared too.
        /// </summary>
        public void Dispose()
        {
            for (int index = 0; index < this.numEntities; index++)
            {
                this.entity[index].Dispose();
            }

            for (int index = 0; index < this.numNewEntities; index++)
            {
                this.newEntity[index].Dispose();
                this.newEntity[index] = null;
            }

            this.entity = null;
            this.numEntities = 0;
            this.numNewEntities = 0;
        }

        /// <summary>
        /// Runs each loaded entity's init.
        /// </summary>
        public void init()
        {
            for (int index = 0; index < this.numEntities; index++)
            {
                this.entity[index].init();
            }
        }

        public void calcFrame(int ms, Writer updateData, Writer updateDataReliable)
        {
            int index;

            for (index = 0; index < this.numEntities; index++)
            {
                // The first pass steps entities with flag bit 8192 clear and the second those with
                // it set, so flagged entities always step after all others.
                if (this.entity[index] != null &&
                    (this.entity[index].flags & 8192 /* 13 */) == 0 &&
                    this.entity[index].calcFrame(ms, updateData, updateDataReliable) == 0)
                {
                    // Bit 134217728 suppresses the removal record. Otherwise the record is the
                    // value 6 in numNetworkFrameBits bits, followed by the entity id in
                    // numEntityIdBits bits, written to the reliable stream.
                    if ((this.entity[index].flags & 134217728 /* 27 */) == 0)
                    {
                        updateDataReliable.writeBitUnsignedValue(6, Entity.numNetworkFrameBits);
                        updateDataReliable.writeBitUnsignedValue((ushort)this.entity[index].getEntityId(),
                            Entity.numEntityIdBits);
                    }
                    this.entity[index].Dispose();
                    // The slot is nulled here and compacted after both passes, so indexes stay
                    // stable while the loops run.
                    this.entity[index] = null;
                }
            }

            for (index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null &&
                    (this.entity[index].flags & 8192 /* 13 */) != 0 &&
                    this.entity[index].calcFrame(ms, updateData, updateDataReliable) == 0)
                {
                    if ((this.entity[index].flags & 134217728 /* 27 */) == 0)
                    {
                        updateDataReliable.writeBitUnsignedValue(6, Entity.numNetworkFrameBits);
                        updateDataReliable.writeBitUnsignedValue((ushort)this.entity[index].getEntityId(),
                            Entity.numEntityIdBits);
                    }
                    this.entity[index].Dispose();
                    this.entity[index] = null;
                }
            }

            // Drops the slots nulled above and lowers numEntities to match.
            ArrayListHelper<Entity>.RemoveFromList(ref this.numEntities, this.entity, EntityIsNull.IsNull);

            // Queued entities are added after removals, so on the reliable stream their init data
            // follows that frame's removal records.
            for (index = 0; index < this.numNewEntities; index++)
            {
                ArrayListHelper<Entity>.AddToList(ref this.numEntities, ref this.entity, this.newEntity[index]);
                this.newEntity[index].writeNetFrameInit(updateDataReliable);
                this.newEntity[index] = null;
            }
            this.numNewEntities = 0;
        }

        /// <summary>
        /// Queues the entity; it is not stepped or found by findEntity until the next calcFrame
        /// adds it.
        /// </summary>
        public void addEntity(Entity addedEntity)
        {
            ArrayListHelper<Entity>.AddToList(ref this.numNewEntities, ref this.newEntity, addedEntity);
        }

        /// <summary>
        /// Copies the used entries into the caller's buffer, growing it to at least entity.Length,
        /// then filters out null entries and filters again with es through RemoveFromList.
        /// numSelectedEntities gives the count left.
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
        /// Returns 0 at the first entity whose init write returns 0, leaving later entities
        /// unwritten; returns 1 when all succeed or the list is empty.
        /// </summary>
        public int writeInitPacket(Writer updateWriter)
        {
            for (int index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index].writeNetFrameInit(updateWriter) == 0)
                {
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Searches only the main list; entities still queued by addEntity are not found.
        /// </summary>
        public Entity findEntity(int entityId)
        {
            for (int index = 0; index < this.numEntities; index++)
            {
                if (this.entity[index] != null)
                {
                    if (this.entity[index].getEntityId() == entityId)
                    {
                        return this.entity[index];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Both arrays start with capacity 1 and grow through ArrayListHelper; the count fields
        /// below say how many slots are in use.
        /// </summary>
        private Entity[] entity = new Entity[1];
        private Entity[] newEntity = new Entity[1];

        private int numEntities;
        private int numNewEntities;
    }
}
