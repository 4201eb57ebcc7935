/*
 * Extends Polyhedra, a set of polyhedra joined through polygon neighbor links, with a list of
 * entities for each polyhedron and two line tests. load builds the map from stream data and sizes
 * the per-polyhedron arrays from the polyhedron count. lineEntityInt first gathers nearby
 * polyhedra through catchPolyhedra, a flood fill from a start polyhedron pruned by a bounding box,
 * and then tests the entities registered in them. lineCollisionMapInt walks a segment from
 * polyhedron to polyhedron until it ends inside one or hits a polygon with no neighbor.
 * catchedPolyhedra and catchPolyhedronWasTouched are scratch arrays shared by every catch call, so
 * each call overwrites the list returned by the one before.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class MapCollision : Polyhedra
    {
        private MapCollision()
        {
        }

        public static MapCollision load(ref Reader loader)
        {
            MapCollision collisionMap = new MapCollision();
            // The polyhedron array must be in place before the arrays below, since all of them are
            // sized from polyhedron.Length.
            collisionMap.CopyFrom(Polyhedra.load(ref loader));

            collisionMap.numPolyhedronEntities = new int[collisionMap.polyhedron.Length];
            collisionMap.polyhedronEntities = new Entity[collisionMap.polyhedron.Length][];
            // One slot per polyhedron is enough because the visited marks add each polyhedron to
            // the catch list at most once.
            collisionMap.catchedPolyhedra = new int[collisionMap.polyhedron.Length];
            collisionMap.catchPolyhedronWasTouched = new int[collisionMap.polyhedron.Length];
            for (int index = 0; index < collisionMap.polyhedronEntities.Length; index++)
            {
                // Each entity list starts with capacity 1 and is grown by addEntityToPolyhedron as
                // needed.
                collisionMap.polyhedronEntities[index] = new Entity[1];
            }
            return collisionMap;
        }

        public void CopyFrom(MapCollision cm)
        {
            this.copyFrom(cm);
        }

        /// <summary>
        /// Passed on to each entity's lineBBoxInt in lineEntityInt.
        /// </summary>
        public MapCalcSet iMapCalcSet = new MapCalcSet();

        /// <summary>
        /// Copy constructor; it shares copyFrom with CopyFrom, so both yield the same deep array
        /// copies.
        /// </summary>
        public MapCollision(MapCollision cm)
        {
            this.copyFrom(cm);
        }

        /// <summary>
        /// Grows the list when the count reaches its capacity, then stores at index count and
        /// increments it. There is no duplicate check: adding one entity twice stores it twice, and
        /// each remove call takes out only one copy.
        /// </summary>
        public void addEntityToPolyhedron(int polyhedronNum, Entity entity)
        {
            ArrayListHelper<Entity>.EnsureAddCapacity(
                ref this.polyhedronEntities[polyhedronNum],
                this.numPolyhedronEntities[polyhedronNum]);
            this.polyhedronEntities[polyhedronNum][
                this.numPolyhedronEntities[polyhedronNum]++] = entity;
        }

        /// <summary>
        /// Removes the first match by moving the last used entry into its slot and nulling the
        /// freed slot, so order is not kept. Example: [A,B,C] with count 3, removing A gives count
        /// 2 and [C,B,null]. An entity not in the list leaves it unchanged.
        /// </summary>
        public void removeEntityFromPolyhedron(int polyhedronNum, Entity entity)
        {
            for (int index = 0; index < this.numPolyhedronEntities[polyhedronNum]; index++)
            {
                if (this.polyhedronEntities[polyhedronNum][index] == entity)
                {
                    this.numPolyhedronEntities[polyhedronNum]--;
                    this.polyhedronEntities[polyhedronNum][index] =
                        this.polyhedronEntities[polyhedronNum][this.numPolyhedronEntities[polyhedronNum]];
                    this.polyhedronEntities[polyhedronNum][this.numPolyhedronEntities[polyhedronNum]] = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns -1 when entityCollisionFlag is 0 or no entity is hit, and 1 on a hit, with
        /// cEntity and collisionNormal set. The loops do not stop at a hit, so each later hit
        /// overwrites cEntity and collisionNormal and the result is the last hit in loop order.
        /// </summary>
        public int lineEntityInt(
            ref Vector3 morigin,
            ref Vector3 mdestination,
            ref BoundingBox lineBBox,
            ref Vector3 moveVectorRay,
            int originPolyhedronNum,
            out Entity cEntity,
            ref Vector3 collisionNormal,
            int entityCollisionFlag,
            Entity ownEntity)
        {
            int i;
            int j;

            BoundingBox boundingBox = new BoundingBox();
            int ret;
            cEntity = null;

            if (entityCollisionFlag == 0)
            {
                ret = -1;
            }
            else
            {
                // On each axis the box runs from the smaller to the larger coordinate of the
                // segment, padded by MAX_BBOX_HALF_EDGELENGTH plus 1. Example with that constant
                // called H: origin X 10 and destination X 4 give min 4-H-1 and max 10+H+1.
                if (morigin.X <= mdestination.X)
                {
                    boundingBox.min.X = morigin.X - BoundingBox.MAX_BBOX_HALF_EDGELENGTH - 1f;
                    boundingBox.max.X = mdestination.X + BoundingBox.MAX_BBOX_HALF_EDGELENGTH + 1f;
                }
                else
                {
                    boundingBox.min.X = mdestination.X - BoundingBox.MAX_BBOX_HALF_EDGELENGTH - 1f;
                    boundingBox.max.X = morigin.X + BoundingBox.MAX_BBOX_HALF_EDGELENGTH + 1f;
                }
                if (morigin.Y <= mdestination.Y)
                {
                    boundingBox.min.Y = morigin.Y - BoundingBox.MAX_BBOX_HALF_EDGELENGTH - 1f;
                    boundingBox.max.Y = mdestination.Y + BoundingBox.MAX_BBOX_HALF_EDGELENGTH + 1f;
                }
                else
                {
                    boundingBox.min.Y = mdestination.Y - BoundingBox.MAX_BBOX_HALF_EDGELENGTH - 1f;
                    boundingBox.max.Y = morigin.Y + BoundingBox.MAX_BBOX_HALF_EDGELENGTH + 1f;
                }
                if (morigin.Z <= mdestination.Z)
                {
                    boundingBox.min.Z = morigin.Z - BoundingBox.MAX_BBOX_HALF_EDGELENGTH - 1f;
                    boundingBox.max.Z = mdestination.Z + BoundingBox.MAX_BBOX_HALF_EDGELENGTH + 1f;
                }
                else
                {
                    boundingBox.min.Z = mdestination.Z - BoundingBox.MAX_BBOX_HALF_EDGELENGTH - 1f;
                    boundingBox.max.Z = morigin.Z + BoundingBox.MAX_BBOX_HALF_EDGELENGTH + 1f;
                }
                // The moving box's own min and max are then added to the matching corners.
                boundingBox.min += lineBBox.min;
                boundingBox.max += lineBBox.max;
                int numCatchedPolyhedra;
                // catchedPolyhedra is handed back as the out list, so the field keeps pointing to
                // the same scratch array.
                this.catchPolyhedra(ref boundingBox, originPolyhedronNum, out numCatchedPolyhedra, out this.catchedPolyhedra);
                ret = -1;
                cEntity = null;
                for (i = 0; i < numCatchedPolyhedra; i++)
                {
                    for (j = 0; j < this.numPolyhedronEntities[this.catchedPolyhedra[i]]; j++)
                    {
                        Entity entity = this.polyhedronEntities[this.catchedPolyhedra[i]][j];
                        // An entity is a candidate only if it shares at least one bit with
                        // entityCollisionFlag and lacks the don't-collide flag.
                        if ((entity.flags & entityCollisionFlag) != 0 && (entity.flags & EntityDefines.ENTITY_FLAGS_DONT_COLLIDE_WITH_IT) == 0)
                        {
                            // Skips the moving entity itself, its owner, and any entity it owns;
                            // with a null ownEntity every candidate passes.
                            if (ownEntity == null || !((ownEntity == entity || ownEntity.owner == entity) || entity.owner == ownEntity))
                            {
                                // The box overlap check filters entities before the more exact
                                // line and box test.
                                if (entity.collisionBBox.intersect(ref boundingBox))
                                {
                                    Vector3 normal = new Vector3();
                                    if (entity.collisionBBox.lineBBoxInt(ref morigin, ref mdestination, ref moveVectorRay,
                                        ref normal, ref lineBBox, this.iMapCalcSet) != 0)
                                    {
                                        cEntity = entity;
                                        ret = 1;
                                        collisionNormal = normal;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns -1 when the destination lies inside a polyhedron, 1 when the segment crosses a
        /// polygon that has no neighbor, and 0 when no polygon of the current polyhedron is
        /// crossed. On 1, mdestination is moved to the crossing point and collisionNormal is set to
        /// that polygon's n. Whenever unstick fails, mdestination falls back to morigin.
        /// </summary>
        public int lineCollisionMapInt(
            ref Vector3 morigin,
            ref Vector3 mdestination,
            int originPolyhedronNum,
            ref Vector3 collisionNormal)
        {
            int i;
            Vector3 intersectionPoint = new Vector3();
            int ret;
            Polyhedron currentPolyhedron = null;
            currentPolyhedron = this.polyhedron[originPolyhedronNum];
            // A destination already inside the starting polyhedron needs no walk.
            if (currentPolyhedron.pointInside(mdestination))
            {
                if (currentPolyhedron.unstick(ref mdestination) == false)
                {
                    mdestination = morigin;
                }
                return -1;
            }
            int nextPolyhedronNum = originPolyhedronNum;
            while (true)
            {
                int enteredNeighbor = 0;
                int pass = 0;
                // Pass 0 tests only polygons with neighbors and pass 1 only those without, so
                // moving into a neighbor wins over a neighborless polygon of the same polyhedron.
                while (pass < 2)
                {
                    for (i = 0; i < currentPolyhedron.polygon.Length; i++)
                    {
                        if (pass != 0 || currentPolyhedron.polygon[i].neighbor.Length != 0)
                        {
                            if (pass != 1 || currentPolyhedron.polygon[i].neighbor.Length == 0)
                            {
                                if (currentPolyhedron.polygon[i].lineIntersect(ref morigin, ref mdestination,
                                    ref intersectionPoint, 1) != 0)
                                {
                                    if (currentPolyhedron.polygon[i].neighbor.Length == 0)
                                    {
                                        mdestination = intersectionPoint;
                                        collisionNormal = currentPolyhedron.polygon[i].n;
                                        if (currentPolyhedron.unstick(ref mdestination) == false)
                                        {
                                            mdestination = morigin;
                                        }
                                        return 1;
                                    }
                                    else
                                    {
                                        // Only the first neighbor entry is followed.
                                        nextPolyhedronNum = currentPolyhedron.polygon[i].neighbor[0].polyhedronNum;
                                        enteredNeighbor = 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (enteredNeighbor != 0)
                    {
                        break;
                    }
                    pass++;
                }
                // pass reaches 2 only when both passes ran without a crossing.
                if (pass == 2)
                {
                    ret = 0;
                }
                else
                {
                    currentPolyhedron = this.polyhedron[nextPolyhedronNum];
                    // morigin is not advanced, so the next round tests the same segment against
                    // the new polyhedron's polygons.
                    if (!currentPolyhedron.pointInside(mdestination))
                    {
                        continue;
                    }
                    if (currentPolyhedron.unstick(ref mdestination) == false)
                    {
                        mdestination = morigin;
                    }
                    ret = -1;
                }
                break;
            }
            return ret;
        }

        /// <summary>
        /// Hands out the live array, not a copy: callers must read only the first numEntities
        /// slots, and later add or remove calls change what they see.
        /// </summary>
        public void getPolyhedronEntities(int polyhedronNum, out int numEntities, out Entity[] entities)
        {
            numEntities = this.numPolyhedronEntities[polyhedronNum];
            entities = this.polyhedronEntities[polyhedronNum];
        }
        
        /// <summary>
        /// Clears every visited mark, then adds the start polyhedron without testing it against
        /// volume and floods into its unvisited neighbors.
        /// </summary>
        public void catchPolyhedra(ref BoundingBox volume, int startPolyhedronIndex,
            out int numCatchedPolyhedra, out int[] catchedPolyhedraList)
        {
            int i;
            int neighborPolyhedronNum;
            Polyhedron polyhedron = null;
            numCatchedPolyhedra = 0;
            for (int polyhedronNum = 0; polyhedronNum < this.catchPolyhedronWasTouched.Length; polyhedronNum++)
            {
                this.catchPolyhedronWasTouched[polyhedronNum] = 0;
            }
            polyhedron = this.polyhedron[startPolyhedronIndex];
            this.catchPolyhedronWasTouched[startPolyhedronIndex] = 1;
            this.catchedPolyhedra[numCatchedPolyhedra++] = startPolyhedronIndex;
            for (i = 0; i < polyhedron.polygon.Length; i++)
            {
                if (polyhedron.polygon[i].neighbor.Length != 0)
                {
                    neighborPolyhedronNum = polyhedron.polygon[i].neighbor[0].polyhedronNum;
                    if (this.catchPolyhedronWasTouched[neighborPolyhedronNum] == 0)
                    {
                        this.recurseCatchPolyhedra(ref volume, neighborPolyhedronNum, ref numCatchedPolyhedra);
                    }
                }
            }
            catchedPolyhedraList = this.catchedPolyhedra;
        }

        /// <summary>
        /// The visited mark is set before the box test, so a polyhedron outside the volume is
        /// neither revisited nor used as a path; polyhedra reachable only through one are left out.
        /// </summary>
        private void recurseCatchPolyhedra(ref BoundingBox volume, int currentPolyhedronIndex,
            ref int numCatchedPolyhedra)
        {
            int i;
            int neighborPolyhedronNum;
            Polyhedron polyhedron = null;
            polyhedron = this.polyhedron[currentPolyhedronIndex];
            this.catchPolyhedronWasTouched[currentPolyhedronIndex] = 1;
            if (!volume.intersect(ref polyhedron.bbox))
            {
                return;
            }
            this.catchedPolyhedra[numCatchedPolyhedra++] = currentPolyhedronIndex;
            for (i = 0; i < polyhedron.polygon.Length; i++)
            {
                if (polyhedron.polygon[i].neighbor.Length != 0)
                {
                    neighborPolyhedronNum = polyhedron.polygon[i].neighbor[0].polyhedronNum;
                    if (this.catchPolyhedronWasTouched[neighborPolyhedronNum] == 0)
                    {
                        this.recurseCatchPolyhedra(ref volume, neighborPolyhedronNum, ref numCatchedPolyhedra);
                    }
                }
            }
        }

        /// <summary>
        /// The Entity references are shared with the source; only the arrays are new. The scratch
        /// arrays start zeroed rather than copied.
        /// </summary>
        private void copyFrom(MapCollision cm)
        {
            base.CopyFrom(cm); //  Polyhedra.copyFrom
            this.catchedPolyhedra = new int[cm.catchedPolyhedra.Length];
            this.catchPolyhedronWasTouched = new int[cm.catchedPolyhedra.Length];
            this.numPolyhedronEntities = new int[cm.polyhedron.Length];
            this.polyhedronEntities = new Entity[cm.polyhedron.Length][];
            for (int i = 0; i < cm.polyhedronEntities.Length; i++)
            {
                this.numPolyhedronEntities[i] = cm.numPolyhedronEntities[i];
                this.polyhedronEntities[i] = new Entity[cm.polyhedronEntities[i].Length];
                for (int j = 0; j < cm.polyhedronEntities[i].Length; j++)
                {
                    this.polyhedronEntities[i][j] = cm.polyhedronEntities[i][j];
                }
            }
        }

        /// <summary>
        /// Scratch list filled by catchPolyhedra; valid up to the count that call returns.
        /// </summary>
        private int[] catchedPolyhedra;
        /// <summary>
        /// Visited flags for the flood fill, 1 for touched, reset on each catchPolyhedra call.
        /// </summary>
        private int[] catchPolyhedronWasTouched;
        /// <summary>
        /// Used slots of the matching polyhedronEntities row; entries past this count are null or
        /// unused.
        /// </summary>
        private int[] numPolyhedronEntities;
        private Entity[][] polyhedronEntities;
    }
}
