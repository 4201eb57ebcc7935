/*
 * Loads a floorplan polygon: a center point, the convex polygon itself, three per-edge arrays
 * sized by its vertex count, a list of special positions, and two tables with one entry per
 * floorplan polygon. Instances come only from load, since the constructor is private.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class FloorplanPolygon:ConvexPolygon
    {
	    public Vector3 center;
        public Vector3[] edgeDirection; // floorplan specific
        public Vector3[] edgeCenter;
        public int[] edgeNeighbor;

        public Vector3[] specialPosition;//special positions of objects inside the poly
        public int[] edgeForPathToTarget;
        public int[] pathToTargetCost;

        /// <summary>
        /// Fields are read in this exact order. The edge arrays are sized from the vertex count
        /// just loaded, so the base polygon must be read first. numFloorplanPolygons comes from the
        /// caller and must match the stream, or every later read shifts.
        /// </summary>
        public static FloorplanPolygon load(int numFloorplanPolygons, ref Reader loader)
        {
            int a, specialPositionNum;
            FloorplanPolygon floorplanPolygon = new FloorplanPolygon();

            floorplanPolygon.center = loader.readVect();
            floorplanPolygon.CopyFrom(ConvexPolygon.load(ref loader));

            //set up data arrays
            floorplanPolygon.edgeDirection = new Vector3[floorplanPolygon.v.Length];
            floorplanPolygon.edgeCenter = new Vector3[floorplanPolygon.v.Length];
            floorplanPolygon.edgeNeighbor = new int[floorplanPolygon.v.Length];
            
            for (a = 0; a < floorplanPolygon.v.Length; a++)
            {
                floorplanPolygon.edgeDirection[a] = loader.readVect();
            }

            for (a = 0; a < floorplanPolygon.v.Length; a++)
            {
                floorplanPolygon.edgeCenter[a] = loader.readVect();
            }
            
            for (a = 0; a < floorplanPolygon.v.Length; a++)
            {
                floorplanPolygon.edgeNeighbor[a] = loader.readInt();
            }

            specialPositionNum = loader.readInt();
            floorplanPolygon.specialPosition = new Vector3[specialPositionNum];
            // Both tables are indexed by target polygon number, from 0 to numFloorplanPolygons -
            // 1.
            floorplanPolygon.edgeForPathToTarget = new int[numFloorplanPolygons];
            floorplanPolygon.pathToTargetCost = new int[numFloorplanPolygons];

            for (a = 0; a < specialPositionNum; a++)
            {
                floorplanPolygon.specialPosition[a] = loader.readVect();
            }
            
            for (a = 0; a < numFloorplanPolygons; a++)
            {
                floorplanPolygon.edgeForPathToTarget[a] = loader.readInt();
            }
            
            for (a = 0; a < numFloorplanPolygons; a++)
            {
                floorplanPolygon.pathToTargetCost[a] = loader.readInt();
            }

            return floorplanPolygon;
        }


        private FloorplanPolygon()
        {
        }

    }
}
