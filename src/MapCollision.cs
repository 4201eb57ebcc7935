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
            MapCollision polyhedron = new MapCollision();
            polyhedron.CopyFrom(Polyhedra.load(ref loader));

            polyhedron.numPolyhedronEntities = new int[polyhedron.polyhedron.Length];
            polyhedron.polyhedronEntities = new Entity[polyhedron.polyhedron.Length][];
            polyhedron.catchedPolyhedra = new int[polyhedron.polyhedron.Length];
            polyhedron.catchPolyhedronWasTouched = new int[polyhedron.polyhedron.Length];
            for (int index = 0; index < polyhedron.polyhedronEntities.Length; index++)
            {
                polyhedron.polyhedronEntities[index] = new Entity[1];
            }
            return polyhedron;
        }

        public void CopyFrom(MapCollision cm)
        {
            this.copyFrom(cm);
        }

        public MapCalcSet iMapCalcSet = new MapCalcSet();

        public MapCollision(MapCollision cm)
        {
            this.copyFrom(cm);
        }

        public void addEntityToPolyhedron(int polyhedronNum, Entity entity)
        {
            ArrayListHelper<Entity>.EnsureAddCapacity(
                ref this.polyhedronEntities[polyhedronNum],
                this.numPolyhedronEntities[polyhedronNum]);
            this.polyhedronEntities[polyhedronNum][
                this.numPolyhedronEntities[polyhedronNum]++] = entity;
        }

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
            int index1;
            int index2;

            BoundingBox boundingBox = new BoundingBox();
            int num1;
            cEntity = null;

            if (entityCollisionFlag == 0)
            {
                num1 = -1;
            }
            else
            {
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
                boundingBox.min += lineBBox.min;
                boundingBox.max += lineBBox.max;
                int numCatchedPolyhedra;
                this.catchPolyhedra(ref boundingBox, originPolyhedronNum, out numCatchedPolyhedra, out this.catchedPolyhedra);
                num1 = -1;
                cEntity = null;
                for (index1 = 0; index1 < numCatchedPolyhedra; index1++)
                {
                    for (index2 = 0; index2 < this.numPolyhedronEntities[this.catchedPolyhedra[index1]]; index2++)
                    {
                        Entity entity = this.polyhedronEntities[this.catchedPolyhedra[index1]][index2];
                        if ((entity.flags & entityCollisionFlag) != 0 && (entity.flags & 1024 /* 10 */) == 0)
                        {
                            if (ownEntity == null || !((ownEntity == entity || ownEntity.owner == entity) || entity.owner == ownEntity))
                            {
                                if (entity.collisionBBox.intersect(ref boundingBox))
                                {
                                    Vector3 normal = new Vector3();
                                    if (entity.collisionBBox.lineBBoxInt(ref morigin, ref mdestination, ref moveVectorRay,
                                        ref normal, ref lineBBox, this.iMapCalcSet) != 0)
                                    {
                                        cEntity = entity;
                                        num1 = 1;
                                        collisionNormal = normal;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return num1;
        }

        public int lineCollisionMapInt(
            ref Vector3 morigin,
            ref Vector3 mdestination,
            int originPolyhedronNum,
            ref Vector3 collisionNormal)
        {
            int index1;
            Vector3 intersectionPoint = new Vector3();
            int num4;
            Polyhedron polyhedron1 = null;
            polyhedron1 = this.polyhedron[originPolyhedronNum];
            if (polyhedron1.pointInside(mdestination))
            {
                if (polyhedron1.unstick(ref mdestination) == false)
                {
                    mdestination = morigin;
                }
                return -1;
            }
            int index3 = originPolyhedronNum;
            while (true)
            {
                int num1 = 0;
                int num2 = 0;
                while (num2 < 2)
                {
                    for (index1 = 0; index1 < polyhedron1.polygon.Length; index1++)
                    {
                        if (num2 != 0 || polyhedron1.polygon[index1].neighbor.Length != 0)
                        {
                            if (num2 != 1 || polyhedron1.polygon[index1].neighbor.Length == 0)
                            {
                                if (polyhedron1.polygon[index1].lineIntersect(ref morigin, ref mdestination,
                                    ref intersectionPoint, 1) != 0)
                                {
                                    if (polyhedron1.polygon[index1].neighbor.Length == 0)
                                    {
                                        mdestination = intersectionPoint;
                                        collisionNormal = polyhedron1.polygon[index1].n;
                                        if (polyhedron1.unstick(ref mdestination) == false)
                                        {
                                            mdestination = morigin;
                                        }
                                        return 1;
                                    }
                                    else
                                    {
                                        index3 = polyhedron1.polygon[index1].neighbor[0].polyhedronNum;
                                        num1 = 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (num1 != 0)
                    {
                        break;
                    }
                    num2++;
                }
                if (num2 == 2)
                {
                    num4 = 0;
                }
                else
                {
                    polyhedron1 = this.polyhedron[index3];
                    if (!polyhedron1.pointInside(mdestination))
                    {
                        continue;
                    }
                    if (polyhedron1.unstick(ref mdestination) == false)
                    {
                        mdestination = morigin;
                    }
                    num4 = -1;
                }
                break;
            }
            return num4;
        }

        public void getPolyhedronEntities(int polyhedronNum, out int numEntities, out Entity[] entities)
        {
            numEntities = this.numPolyhedronEntities[polyhedronNum];
            entities = this.polyhedronEntities[polyhedronNum];
        }
        
        public void catchPolyhedra(ref BoundingBox volume, int startPolyhedronIndex,
            out int numCatchedPolyhedra, out int[] catchedPolyhedraList)
        {
            int index1;
            int index2;
            Polyhedron polyhedron = null;
            numCatchedPolyhedra = 0;
            for (int index3 = 0; index3 < this.catchPolyhedronWasTouched.Length; index3++)
            {
                this.catchPolyhedronWasTouched[index3] = 0;
            }
            polyhedron = this.polyhedron[startPolyhedronIndex];
            this.catchPolyhedronWasTouched[startPolyhedronIndex] = 1;
            this.catchedPolyhedra[numCatchedPolyhedra++] = startPolyhedronIndex;
            for (index1 = 0; index1 < polyhedron.polygon.Length; index1++)
            {
                if (polyhedron.polygon[index1].neighbor.Length != 0)
                {
                    index2 = polyhedron.polygon[index1].neighbor[0].polyhedronNum;
                    if (this.catchPolyhedronWasTouched[index2] == 0)
                    {
                        this.recurseCatchPolyhedra(ref volume, index2, ref numCatchedPolyhedra);
                    }
                }
            }
            catchedPolyhedraList = this.catchedPolyhedra;
        }

        private void recurseCatchPolyhedra(ref BoundingBox volume, int currentPolyhedronIndex,
            ref int numCatchedPolyhedra)
        {
            int num1;
            int num2;
            Polyhedron polyhedron = null;
            polyhedron = this.polyhedron[currentPolyhedronIndex];
            this.catchPolyhedronWasTouched[currentPolyhedronIndex] = 1;
            if (!volume.intersect(ref polyhedron.bbox))
            {
                return;
            }
            this.catchedPolyhedra[numCatchedPolyhedra++] = currentPolyhedronIndex;
            for (num1 = 0; num1 < polyhedron.polygon.Length; num1++)
            {
                if (polyhedron.polygon[num1].neighbor.Length != 0)
                {
                    num2 = polyhedron.polygon[num1].neighbor[0].polyhedronNum;
                    if (this.catchPolyhedronWasTouched[num2] == 0)
                    {
                        this.recurseCatchPolyhedra(ref volume, num2, ref numCatchedPolyhedra);
                    }
                }
            }
        }

        private void copyFrom(MapCollision cm)
        {
            base.CopyFrom(cm); //  Polyhedra.copyFrom
            this.catchedPolyhedra = new int[cm.catchedPolyhedra.Length];
            this.catchPolyhedronWasTouched = new int[cm.catchedPolyhedra.Length];
            this.numPolyhedronEntities = new int[cm.polyhedron.Length];
            this.polyhedronEntities = new Entity[cm.polyhedron.Length][];
            for (int index1 = 0; index1 < cm.polyhedronEntities.Length; index1++)
            {
                this.numPolyhedronEntities[index1] = cm.numPolyhedronEntities[index1];
                this.polyhedronEntities[index1] = new Entity[cm.polyhedronEntities[index1].Length];
                for (int index2 = 0; index2 < cm.polyhedronEntities[index1].Length; index2++)
                {
                    this.polyhedronEntities[index1][index2] = cm.polyhedronEntities[index1][index2];
                }
            }
        }

        private int[] catchedPolyhedra;
        private int[] catchPolyhedronWasTouched;
        private int[] numPolyhedronEntities;
        private Entity[][] polyhedronEntities;
    }
}
