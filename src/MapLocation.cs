using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
    /// <summary>
    /// A position in the map plus one polyhedron index per collision map, where -1 means untracked.
    /// While attached, the owner is registered in each tracked polyhedron.
    /// </summary>
    public class MapLocation
    {
        public const int CASTLINE_RESULT_LINE_NOT_INTERSECTED = 0, CASTLINE_RESULT_LINE_INTERSECTED = 1;

        // If this is the location of an entity, it must be set so that we can call 
        // addEntityAfterMove/removeEntityBeforeMove, as they are dependent on the entities position.
        Vector3 position = new Vector3();
        //the polyhedron that the entity 
        //is currently positioned is, -1 is not inside any polyhedron
        int[] collisionMapPolyhedronNum = new int[Common.NUM_COLLISION_MAPS];
        /// <summary>
        /// True while the owner is registered in the polyhedra of its tracked collision maps.
        /// </summary>
        bool attached;              
        // true if this is a location of an entity or monk, so that we know that
        // 'removeEntityBeforeMove' and 'addEntityAfterMove' should be called
        Entity owner;               
        // pointer to map
        MapRes map;
        /// <summary>
        /// Selects the client or server collision maps and entity list.
        /// </summary>
        bool clientLocation;

        /// <summary>
        /// Every map starts untracked (-1); the create methods decide which maps get tracked.
        /// </summary>
        private MapLocation()
        {
            for (int i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                collisionMapPolyhedronNum[i] = -1;
            }
            attached = false;
            owner = null;
            map = null;
            clientLocation = false;
        }

        /// <summary>
        /// Copies position, side and the polyhedron indices for maps 0, 1 and owner.size; any other
        /// map stays -1. The owner is added to the server or client entity list according to the
        /// source's side. The result is not attached.
        /// </summary>
        public static MapLocation create(MapLocation location, Entity owner)
        {
            MapLocation mapLocation = new MapLocation();
            mapLocation.position = location.position;
            mapLocation.clientLocation = location.clientLocation;

            mapLocation.collisionMapPolyhedronNum[0] = location.collisionMapPolyhedronNum[0];
            mapLocation.collisionMapPolyhedronNum[1] = location.collisionMapPolyhedronNum[1];

            if (owner != null)
            {
                mapLocation.collisionMapPolyhedronNum[owner.size] = location.collisionMapPolyhedronNum[owner.size];

                if (!(mapLocation.clientLocation))
                {
                    location.map.iMapEntity.addEntity(owner);
                }
                else
                {
                    location.map.iMapEntityClient.addEntity(owner);
                }
            }
            mapLocation.map = location.map;
            mapLocation.owner = owner;

            return mapLocation;
        }


        /// <summary>
        /// Index 0 is only a starting hint for setLocation's search in each tracked map. Returns
        /// null when the point lies in no polyhedron. Unlike createClient, the owner is not added
        /// to the map's entity list here.
        /// </summary>
        public static MapLocation create(ref Vector3 position, MapRes map, Entity owner)
        {
            MapLocation mapLocation = new MapLocation();
            mapLocation.map = map;

            mapLocation.collisionMapPolyhedronNum[0] = 0;
            mapLocation.collisionMapPolyhedronNum[1] = 0;
            
            if (owner != null)
            {
                mapLocation.collisionMapPolyhedronNum[owner.size] = 0;
            }

            if (mapLocation.setLocation(ref position) == 0)
            {
                mapLocation.Dispose();
                return null;
            }

            mapLocation.owner = owner;

            return mapLocation;
        }

        public static MapLocation createClient(ref Vector3 position, MapRes map, Entity owner)
        {
            MapLocation mapLocation = new MapLocation();
            mapLocation.map = map;
            mapLocation.clientLocation = true;

            mapLocation.collisionMapPolyhedronNum[0] = 0;
            mapLocation.collisionMapPolyhedronNum[1] = 0;
            if (owner != null)
            {
                mapLocation.collisionMapPolyhedronNum[owner.size] = 0;
            }

            if (mapLocation.setLocation(ref position) == 0)
            {
                mapLocation.Dispose();
                return null;
            }

            // Registration happens only after setLocation succeeded, so a failed location leaves
            // nothing in the client entity list.
            if (owner != null)
            {
                mapLocation.map.iMapEntityClient.addEntity(owner);
            }
            mapLocation.owner = owner;
            return mapLocation;
        }

        /// <summary>
        /// Only unregisters the owner from the polyhedra; the entity list still holds it.
        /// </summary>
        public void Dispose()
        {
            if (attached == true)
            {
                detach();
            }
        }

        // we need to call this between levels, so that
        // destroyed entities dont stay in an array
        public static void Clear()
        {
            ArrayListHelper<Entity>.NullRefArray(intersectingEntitiesClient);
            ArrayListHelper<Entity>.NullRefArray(intersectingEntitiesServer);
        }

        public Vector3 getPosition()
        {
            return position;
        }

        public int getPolyhedronNum(int i)
        {
            return collisionMapPolyhedronNum[i];
        }

        /// <summary>
        /// While attached with an owner, re-registers the owner in map i. j == -1 unregisters it
        /// and stops tracking that map.
        /// </summary>
        public void setPolyhedronNum(int i, int j)
        {
            // Move from one polyhedron to another polyhedron in the
            // same collisionmap
            if (attached == true && owner != null)
            {
                MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);
                if (collisionMapPolyhedronNum[i] != -1)
                {
                    collisionMaps[i].removeEntityFromPolyhedron(collisionMapPolyhedronNum[i], owner);
                }
                if (j != -1)
                {
                    collisionMaps[i].addEntityToPolyhedron(j, owner);
                }
            }
            collisionMapPolyhedronNum[i] = j;
        }



        public Entity getOwner()
        {
            return owner;
        }

        public MapRes getMap()
        {
            return map;
        }

        public bool isAttached()
        {
            return attached;
        }

        public bool isClientLocation()
        {
            return clientLocation;
        }

        /// <summary>
        /// The owner is taken out of its old polyhedra before the move and put back afterwards. If
        /// setLocation returns 0, the old position is kept and the reattach restores the old
        /// registration.
        /// </summary>
        public int setPosition(Vector3 pos)
        {
            int ret;
            bool oldAttached = attached;

            // Entities stay in polyhedra and cellgraphs, and we dont want that when moving monks
            if (owner != null)
            {
                if (oldAttached == true)
                {
                    detach();
                }
            }
            ret = setLocation(ref pos);
            if (owner != null)
            {
                if (oldAttached == true)
                {
                    attach();
                }
            }

            return ret;
        }

        /// <summary>
        /// Only maps this location already tracks are overwritten, so untracked maps stay -1.
        /// Polyhedron registration is not updated here.
        /// </summary>
        public void copyLocationDataFrom(MapLocation mapLocation)
        {
            position = mapLocation.position;
            for (int i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                if (collisionMapPolyhedronNum[i] != -1)
                {
                    collisionMapPolyhedronNum[i] = mapLocation.collisionMapPolyhedronNum[i];
                }
            }

        }

        public void print()
        {
            Console.Write("position ");
            Console.Write(position.X);
            Console.Write(" ");
            Console.Write(position.Y);
            Console.Write(" ");
            Console.Write(position.Z);
            for (int i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                Console.Write(" polyhedron ");
                Console.Write(collisionMapPolyhedronNum[i]);
            }
        }

        /// <summary>
        /// Requires a non-null owner, because it always calls owner.updateBoundingBox.
        /// </summary>
        public void attach()
        {
            int i;
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);

            attached = true;

            for (i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                // Only move if position is known, which it isnt if -1
                if (collisionMapPolyhedronNum[i] != -1)
                {
                    collisionMaps[i].addEntityToPolyhedron(collisionMapPolyhedronNum[i], owner);
                }
            }

            // update the entity's bounding box, now that it's in a new position
            owner.updateBoundingBox();
        }

        public void detach()
        {
            int i;
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);

            attached = false;

            for (i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                // Only remove if we had a position to begin with, which we hadnt if -1
                if (collisionMapPolyhedronNum[i] != -1)
                {
                    collisionMaps[i].removeEntityFromPolyhedron(collisionMapPolyhedronNum[i], owner);
                }
            }
        }

        /// <summary>
        /// Shared result buffers, one per side, reused by getIntersectingEntities. Their contents
        /// are valid only until the next call on the same side, and slots past the returned count
        /// may be stale.
        /// </summary>
        static private Entity[] intersectingEntitiesServer = new Entity[1]; //server side
        static private Entity[] intersectingEntitiesClient = new Entity[1]; //client side

        /** Check collision from here to morigin and adjusts 'mdestination'
         * collisionNormal now contains the negative normal of the
         * surface we hit
         * cEntity contains the Entity we collided with
         * The return values are:
         *   0 if destination cannot be reached
         *   1 if destination was successfully reached
         *  -1 if there is no movement. 
         * 
         * collisionMapNum is the number of the collision map that we
         * test against (the other collisionMap is just colliding with the floor,
         * and the walls of the world
         * 
         */
        public int lineMapInt(MapLocation morigin, ref Vector3 mdestination, ref BoundingBox dimensions, out Entity cEntity,
            ref Vector3 collisionNormal, int collisionMapNum, int entityCollisionFlag, Entity ownEntity)
        {
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);
            cEntity = null;
            int collMapRetval;
            int collEntityRetval;
            // A length under 0.0001 counts as no movement and returns -1. The reported normal is
            // then the negated, near-zero displacement.
            Vector3 vel = mdestination - morigin.getPosition();
            float mlen = vel.Length();

            // No point in moving if the entity is only supposed to rotate
            if (mlen < 0.0001f)
            {
                mdestination = morigin.getPosition();
                collisionNormal = vel;
                collisionNormal *= -1;
                return -1;
            }
            vel.Normalize();

            // bring us into the central polyhedron if we are outside. Should be true for all levels, but
            // the first one it could be possible that this fails
            if (collisionMaps[0].polyhedron[morigin.getPolyhedronNum(0)].pointInside(morigin.getPosition()) == false)
            {
                mdestination = morigin.getPosition();
                return 0;
            }

            // If the entity is completely or partially outside the collisionmap, return 0
            if (collisionMaps[collisionMapNum].polyhedron[morigin.getPolyhedronNum(collisionMapNum)].pointInside(morigin.getPosition()) == false)
            {
                mdestination = morigin.getPosition();
                return 0;
            }

            Vector3 startPosition = morigin.getPosition();
            collMapRetval = 0;
            // The map test may shorten mdestination, and the entity test below starts from that
            // clipped destination.
            collMapRetval = collisionMaps[collisionMapNum].lineCollisionMapInt(ref startPosition, ref mdestination, morigin.getPolyhedronNum(collisionMapNum), ref collisionNormal);

            // Only try detect collision with entities if the first collision map detected a general collison
            if (collMapRetval != 0)
            {
                // we only allow collisions with entities from the collisionmap
                // with normal sized monks. This to avoid medium sized monks colliding
                // first with a wall and then running through an entity
                collEntityRetval = collisionMaps[0].lineEntityInt(ref startPosition, ref mdestination, ref dimensions, ref vel,
                    morigin.getPolyhedronNum(0), out cEntity, ref collisionNormal, entityCollisionFlag, ownEntity);
            }
            else
            {
                collEntityRetval = -1;
            }

            // If either test blocks, the move is cancelled entirely: the destination returns to
            // the origin and the normal is the reversed direction of travel.
            if (collEntityRetval == 0 || collMapRetval == 0)
            {
                mdestination = morigin.getPosition();
                collisionNormal = vel;
                collisionNormal *= -1f;
                return 0;
            }
            else if (collEntityRetval == 1 || collMapRetval == 1)
            {
                return 1;
            }
            return -1; 
        }


        /** 
         * This function encapsulates moving everything nessecary. After the move,
         * is also adjusts the destination and passed to it, to what the entity
         * should actually be set to, because the destination cannot be reached
         * It will return 0 if the destination cannot be reached
         */
        public int moveEntity(ref Vector3 destination)
        {
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);

            // Remove the entity from the entity management (cellgraphs, polyhedra and the bounding box tree)
            owner.location.detach();

            int collisionStatus;
            Entity collEntity;
            int collisionMapNum = owner.size;

            BoundingBox dimensions;
            dimensions = new BoundingBox();

            //include center point in dimensions
            dimensions.min.X = - (owner.volumeDimensions.X * 0.5f);
            dimensions.min.Y = - (owner.volumeDimensions.Y * 0.5f);
            dimensions.min.Z = - (owner.volumeDimensions.Z * 0.5f);
            dimensions.max.X = owner.volumeDimensions.X * 0.5f;
            dimensions.max.Y = owner.volumeDimensions.Y * 0.5f;
            dimensions.max.Z = owner.volumeDimensions.Z * 0.5f;

            collisionStatus = -1;
            collisionStatus = lineMapInt(this, ref destination, ref dimensions, out collEntity,
                    ref owner.collisionNormal, collisionMapNum, owner.collisionFlags, owner);
            // Only status 1 is kept. A no-movement result (-1) is reported as 0, the same as a
            // blocked move.
            if (collisionStatus == 1)
            {
                if (collEntity != null)
                {
                    owner.collidedWithEntity = collEntity;
                }
                else
                {
                    owner.collidedWithEntity = null;
                }
            }
            else
            {
                collisionStatus = 0;
                owner.collidedWithEntity = null;
            }

            // Dont allow an 'infinite' vector as destination
            if (float.IsNaN(destination.X) || float.IsNaN(destination.Y) || float.IsNaN(destination.Z))
            {
                destination = position;
            }

            // Move the entity
            if (setPosition(destination) == 0)
            {
                collisionStatus = 0;
                destination = position;
            }

            // Attach the entity again to the entity management
            attach();

            return collisionStatus;
        }

        /** Get the entities inside a bounding box
        */
        public void getIntersectingEntities(ref BoundingBox bbox, out int numIntersectingEntities, out Entity[] entities)
        {
            int i, j;
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);
            numIntersectingEntities = 0;
            
            int numCatchedPolyhedra;
            int[] catchedPolyhedraList;

            BoundingBox tempBbox = bbox;
            tempBbox.min -= new Vector3(BoundingBox.MAX_BBOX_HALF_EDGELENGTH, BoundingBox.MAX_BBOX_HALF_EDGELENGTH, BoundingBox.MAX_BBOX_HALF_EDGELENGTH);
            tempBbox.max += new Vector3(BoundingBox.MAX_BBOX_HALF_EDGELENGTH, BoundingBox.MAX_BBOX_HALF_EDGELENGTH, BoundingBox.MAX_BBOX_HALF_EDGELENGTH);
            // The search always starts from this location's NORMAL polyhedron in collision map 0.
            collisionMaps[0].catchPolyhedra(ref tempBbox, collisionMapPolyhedronNum[(int)Entity.size_type.NORMAL], out numCatchedPolyhedra, out catchedPolyhedraList);

            for (i = 0; i < numCatchedPolyhedra; i++)
            {
                int numEntities;
                Entity[] entitySet = null;
                collisionMaps[0].getPolyhedronEntities(catchedPolyhedraList[i], out numEntities, out entitySet);
                for (j = 0; j < numEntities; j++)
                {
                    if (entitySet[j].collisionBBox.intersect(ref bbox))
                    {
                        if (clientLocation)
                        {
                            ArrayListHelper<Entity>.EnsureAddCapacity(ref intersectingEntitiesClient, numIntersectingEntities);
                            intersectingEntitiesClient[numIntersectingEntities++] = entitySet[j];
                        }
                        else
                        {
                            ArrayListHelper<Entity>.EnsureAddCapacity(ref intersectingEntitiesServer, numIntersectingEntities);
                            intersectingEntitiesServer[numIntersectingEntities++] = entitySet[j];
                        }
                        
                    }
                }
            }
            if (clientLocation)
            {
                entities = intersectingEntitiesClient;
            }
            else
            {
                entities = intersectingEntitiesServer;
            }
        }

        /** Function is used when the position of the entity is initialy set
         */
        public int setLocation(ref Vector3 newPosition)
        {
            int i;
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);
            MapCalcSet cs = (collisionMaps[(int)Entity.size_type.NORMAL]).iMapCalcSet;

            for (i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                if (collisionMapPolyhedronNum[i] == -1)
                {
                    cs.location_setPosition_tmpPolyhedronNum[i] = -1;
                }
                else
                {
                    cs.location_setPosition_tmpPolyhedronNum[i] = collisionMaps[i].getVectorPolyhedronIndex(ref newPosition, collisionMapPolyhedronNum[i]);
                    if (cs.location_setPosition_tmpPolyhedronNum[i] == -1)
                    {
                        return 0;
                    }
                }
            }

            position = newPosition;
            for (i = 0; i < Common.NUM_COLLISION_MAPS; i++)
            {
                collisionMapPolyhedronNum[i] = cs.location_setPosition_tmpPolyhedronNum[i];
            }
            return 1;
        }

        /* This function moves to the end of the line, but
         * clever use causes the function to return the first thing that it hits
         *
         * An explanation of the function;
         * returns 1 if there is no collision along the way to the destination,
         * otherwise returns 0, and sets the normal of the
         * plane in which the collision spot resides in collisionNormal.
         */

        public int castLine(ref Vector3 destination, int collisionFlags,
            int collisionMapNum, ref Vector3 collisionNormal, out Entity collidedWithEntity, Entity entityToIgnore)
        {
            // Traces with a unit box of edge 1 (half-extent 0.5).
            BoundingBox dimensions;
            dimensions = new BoundingBox();
            dimensions.min = new Vector3(-0.5f, -0.5f, -0.5f);
            dimensions.max = new Vector3(0.5f, 0.5f, 0.5f);

            // Blocked and zero-length casts both return 0, and a blocked cast moves destination
            // back to this position.
            if (lineMapInt(this, ref destination, ref dimensions, out collidedWithEntity, ref collisionNormal, collisionMapNum, collisionFlags, entityToIgnore) == 1)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the server-side entity list, even for client locations.
        /// </summary>
        public void getEntities(out int numSelectedEntities, ref Entity[] selectedEntity, Predicate<Entity> es)
        {
            map.iMapEntity.getEntities(out numSelectedEntities, ref selectedEntity, es);
        }

        public void catchPolyhedra(int collisionMapIndex, ref BoundingBox bbox, int startPolyhedronIndex, out int numCatchedPolyhedra, out int[] catchedPolyhedraList)
        {
            MapCollision[] collisionMaps = map.getCollisionMaps(clientLocation);
            collisionMaps[collisionMapIndex].catchPolyhedra(ref bbox, startPolyhedronIndex, out numCatchedPolyhedra, out catchedPolyhedraList);
        }

        public int findPath(MapLocation destination, ref float distance, ref Vector3 pointToMoveTo)
        {
            return map.findPath(this, destination, ref distance, ref pointToMoveTo);
        }

        public int getFloorplanPolygonIndex()
        {
            return map.getFloorplanPolygonIndexForPosition(ref position);
        }

    }
}
