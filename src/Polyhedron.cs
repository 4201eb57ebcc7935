/*
 * Loads convex collision cells from a Reader and tests points against them. Each cell is a
 * bounding box plus polygons whose normals point inward. A point counts as inside when its signed
 * distance to every polygon's plane, measured from that polygon's first vertex, is at least -0.01.
 * Polygons with no neighbor cells act as solid walls, and unstick pushes a point to 0.1 from each
 * of them before testing it. Visibility records load the same way as the cells, with each list's
 * count first and then its values.
 */
using System;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    // a convex collision cell; polygon normals point into the cell
    public class Polyhedron
    {
        const float POINT_INSIDE_EPSILON = 0.01f;
        const float UNSTICK_DISTANCE = 0.1f;

        public BoundingBox bbox;
        public PolyhedronPolygon[] polygon;

        /// <summary>
        /// Reads in a fixed order: the bounding box, the polygon count, then each polygon. The
        /// reader must already sit at the start of a cell record.
        /// </summary>
        public static Polyhedron load(ref Reader loader)
        {
            Polyhedron polyhedron = new Polyhedron();

            polyhedron.bbox = BoundingBox.load(ref loader);
            polyhedron.polygon = new PolyhedronPolygon[loader.readInt()];
            for (int a = 0; a < polyhedron.polygon.Length; a++)
            {
                polyhedron.polygon[a] = PolyhedronPolygon.load(ref loader);
            }
            return polyhedron;
        }

        public bool pointInside(Vector3 point)
        {
            for (int a = 0; a < polygon.Length; a++)
            {
                // The epsilon lets points on or slightly past a face count as inside. For example,
                // a point 0.005 behind a face gives a dot of -0.005, which passes.
                if (Vector3.Dot(point - polygon[a].v[0], polygon[a].n) < -POINT_INSIDE_EPSILON)
                {
                    return false;
                }
            }
            return true;
        }

        // push the point away from the solid walls it touches
        public bool unstick(ref Vector3 point)
        {
            for (int a = 0; a < polygon.Length; a++)
            {
                // Only faces without neighbor cells are walls. Faces that open onto another cell
                // are skipped, so a point near them is not moved.
                if (polygon[a].neighbor.Length == 0)
                {
                    float d = Vector3.Dot(point - polygon[a].v[0], polygon[a].n);
                    if (d < UNSTICK_DISTANCE)
                    {
                        // Moves the point along the inward normal by the shortfall. With a unit
                        // normal, d = 0.04 moves it 0.06, which leaves it 0.1 from that plane.
                        // Walls later in the loop can move it again.
                        point += polygon[a].n * (UNSTICK_DISTANCE - d);
                    }
                }
            }
            // The point stays moved even when the result is false, meaning it has left this cell.
            return pointInside(point);
        }

        public void draw()
        {
            for (int a = 0; a < polygon.Length; a++)
            {
                polygon[a].draw();
            }
        }
    }

    public class PolyhedronPolygon : ConvexPolygon
    {
        public PolygonNeighbor[] neighbor;

        public static PolyhedronPolygon load(ref Reader loader)
        {
            PolyhedronPolygon polygon = new PolyhedronPolygon();

            // The base polygon fields come first, then the neighbor count, then one cell index per
            // neighbor.
            polygon.CopyFrom(ConvexPolygon.load(ref loader));
            polygon.neighbor = new PolygonNeighbor[loader.readInt()];
            for (int a = 0; a < polygon.neighbor.Length; a++)
            {
                polygon.neighbor[a].polyhedronNum = loader.readInt();
            }
            return polygon;
        }
    }

    public struct PolygonNeighbor
    {
        public int polyhedronNum;
    }

    // potentially visible set of one polyhedron
    public class PolyhedronPVS
    {
        public int[] visiblePolyhedron;
        public int[] possibleVisiblePolyhedron;

        public static PolyhedronPVS load(ref Reader loader)
        {
            PolyhedronPVS pvs = new PolyhedronPVS();

            pvs.visiblePolyhedron = new int[loader.readInt()];
            for (int a = 0; a < pvs.visiblePolyhedron.Length; a++)
            {
                pvs.visiblePolyhedron[a] = loader.readInt();
            }
            pvs.possibleVisiblePolyhedron = new int[loader.readInt()];
            for (int a = 0; a < pvs.possibleVisiblePolyhedron.Length; a++)
            {
                pvs.possibleVisiblePolyhedron[a] = loader.readInt();
            }
            return pvs;
        }
    }
}
