/*
 * A player spawn point entity. load reads it from map data and gives it a new unique id.
 * writeNetFrameInit sends its opcode, id, type, integer position and compact angle.
 * readNetFrameInit rebuilds it on a client from the position and angle, taking the id the caller
 * has already read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Media;

namespace SelroBex
{
    public class EntityPlayerSpawn : Entity
    {
        /// <summary>
        /// Reads the shared entity fields through the base load, then assigns the next unique id
        /// and sets up bounds and transform.
        /// </summary>
        public static EntityPlayerSpawn load(MapRes map, ref Reader loader)
        {
            EntityPlayerSpawn clEntity = new EntityPlayerSpawn();
            load(clEntity, map, ref loader);
            clEntity.assignNextUniqueEntityId();
            clEntity.updateBoundingBox();
            clEntity.updateCurrentTransformation();
            return clEntity;
        }

        /// <summary>
        /// Expects the stream to be positioned at the integer position, with the opcode, id and
        /// type already consumed.
        /// </summary>
        public static EntityPlayerSpawn readNetFrameInit(Game game, Reader reader, short entityId)
        {
            EntityPlayerSpawn clEntity = new EntityPlayerSpawn();
            clEntity.size = XC_COL_NORMAL;
            Vector3 position;
            position = reader.readVectAsInt();
            clEntity.location = MapLocation.createClient(ref position, game.GetMap(), clEntity);
            // No map location for the position: the partly built entity is disposed and null is
            // returned.
            if (clEntity.location == null)
                goto error;
            clEntity.angle = reader.readCompactVectBits();
            clEntity.setEntityId(entityId);
            clEntity.updateBoundingBox();
            clEntity.updateCurrentTransformation();
            return clEntity;

        error:
            clEntity.Dispose();
            return null;
        }


        /// <summary>
        /// Position and angle are written in the order readNetFrameInit reads them.
        /// </summary>
        public override int writeNetFrameInit(Writer writer)
        {
            writer.writeBitUnsignedValue(XC_NET_FRAME_INIT_ENTITY, XC_NET_FRAME_OPCODE_NUM_BITS);
            writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
            writer.writeBitUnsignedValue(XC_ENTITY_TYPE_PLAYER_SPAWN, XC_ENTITY_TYPE_NUM_BITS);
            writer.writeVectAsInt(location.getPosition());
            writer.writeCompactVectBits(angle);
            return XC_OK;
        }
    }
}
