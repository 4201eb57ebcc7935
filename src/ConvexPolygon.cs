/*
 * Holds a flat convex polygon read from a binary stream and answers geometric queries on it. load
 * reads the plane data, the vertices and the per-edge normals in file order, and
 * calculateEdgeNormals can rebuild the edge normals from the vertices and n. lineIntersect finds
 * where a segment crosses the polygon's plane and keeps that point only if pointInside accepts it.
 * The crossing comes from the axis-aligned routine when axisAligned is not -1, and from the
 * general plane routine otherwise. getNearestPolygonPoint projects a position onto the plane and
 * clamps it to the interior, an edge or a vertex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    //Convex Polygon format as in datafile format V7
    public class ConvexPolygon
    {
	    /// <summary>
	    /// -1 selects the general plane test with n; other values hold an axis in the bits above
	    /// the lowest (0 X, 1 Y, 2 Z), and a set lowest bit flips the normal to the negative axis.
	    /// </summary>
	    public int axisAligned;
	    public Vector3 n = new Vector3(0,0,0);
	    public float distanceToOrigin;
        public Vector3[] v;
        /// <summary>
        /// en[a] belongs to the edge from v[a] to v[(a + 1) % v.Length], so both arrays must have
        /// the same length.
        /// </summary>
        public Vector3[] en;		//edge normals

        //Polygon file IO
        public static ConvexPolygon load(ref Reader loader)
        {
            int a;
            ConvexPolygon polygon = new ConvexPolygon();

            // The read order is axis code, normal, distance, vertex count, that many vertices,
            // then the same number of edge normals; a negative count makes the array allocation
            // throw.
            polygon.axisAligned = loader.readInt();
            polygon.n = loader.readVect();
            polygon.distanceToOrigin = loader.readFloat();

            int len = loader.readInt();

            polygon.v = new Vector3[len];
            polygon.en = new Vector3[len];

            for (a = 0; a < polygon.v.Length; a++)
            {
                polygon.v[a] = loader.readVect();
            }

            for (a = 0; a < polygon.en.Length; a++)
            {
                polygon.en[a] = loader.readVect();
            }

            return polygon;
        }

        public ConvexPolygon()
        {
        }
        public ConvexPolygon(ConvexPolygon convexPolygon)
        {
            copyFrom(convexPolygon);
        }
        public void CopyFrom(ConvexPolygon convexPolygon)
        {
            copyFrom(convexPolygon);
        }




        /// <summary>
        /// A point counts as inside when its dot product with every en[a] is zero or more, so en
        /// must point inward. Because calculateEdgeNormals makes each en perpendicular to n, any
        /// offset along n is ignored.
        /// </summary>
        public int pointInside(ref Vector3 point)
        {
            int a;
            Vector3 v1 = new Vector3();

            for (a = 0; a < v.Length; a++)
            {
                v1 = point - v[a];
                if (Vector3.Dot(v1, en[a]) < 0)
                {
                    return 0;
                }
            }
            return 1;
        }
	    /// <summary>
	    /// Both branches use v[0] as the point on the plane. intersection can be overwritten even
	    /// when 0 is returned, because the plane routines store the point before their same-side
	    /// check.
	    /// </summary>
	    public int lineIntersect(ref  Vector3 v1, ref Vector3 v2, ref Vector3 intersection, int backfaceCulling)
	    {
	        if(axisAligned != -1)
	        {
                Vector3 point = v[0];
		        if(lineAxisAlignedPlaneInt(ref v1, ref v2, ref point, axisAligned, ref intersection, backfaceCulling)!= 0 && pointInside(ref  intersection)!= 0)
                {
			        return 1;
                }
	        }
	        else
	        {
                Vector3 point = v[0];
                if (linePlaneIntersection(ref  v1, ref  v2, ref point, ref n, ref  intersection, backfaceCulling) == 1 && pointInside(ref  intersection)!= 0)
		        {
			        return 1;
		        }
	        }
	        return 0;
	    }

        public void draw()
        {
            Common.DrawLineLoop(v.ToArray<Vector3>());
        }

        /// <summary>
        /// nd1 and nd2 are the signed distances of v1 and v2 from the plane, scaled by the length
        /// of pn. With culling on, a segment going from behind the plane toward its front (nd1 &lt;
        /// nd2) is rejected, and so is a nearly parallel one.
        /// </summary>
        public static int linePlaneIntersection(ref Vector3 v1, ref Vector3 v2, ref Vector3 po, ref Vector3 pn, ref Vector3 vi, int bfCulling)
        {
            float f, nd1, nd2;
            Vector3 v;


            v = new Vector3();

            // load point into vector
            v = v1 - po; 		// v is now a vector from origin to point
            nd1 = Vector3.Dot(v, pn);

            v = v2 - po;		// v is now a vector from origin to point
            nd2 = Vector3.Dot(v, pn);

            // backface culling (line in same direction as polygon normal)
            if ((bfCulling != 0) && (nd1 < nd2))
		    {
                return 0;
            }
            else
            {
                // line is parallel to polygon plane
                if (Math.Abs(nd1 - nd2) < 0.0001f)
                {
                    return 0;
                }
            }


            // Example: nd1 = 2 and nd2 = -1 give f = 2 / 3, so vi lies two thirds of the way from
            // v1 to v2.
            f = nd1 / (nd1 - nd2); 	// 'percentage' from v1 to v2 where intersection is
            vi = ((v2 - v1)) * f + v1;

            // if v1 and v2 are on the same side of the polygon plane it can't have intersected
            if ((nd1 > 0.0001f && nd2 > 0.0001f) || (nd1 < -0.0001f && nd2 < -0.0001f))
            {
                return 0;
            }
            // Endpoints within 0.0001 of the plane count as touching it, so a segment that ends on
            // the plane still returns 1.
            return 1;
        }

        /// <summary>
        /// Does the same calculation as linePlaneIntersection with a unit axis as the normal. For
        /// example, planeOrientation 3 gives planeType 1 with the sign flipped, so x1 =
        /// planePosition.Y - v1.Y. Values above 5 match no case and leave x1 and x2 at 0, which the
        /// parallel check rejects.
        /// </summary>
        private static int lineAxisAlignedPlaneInt(ref Vector3 v1, ref Vector3 v2, ref Vector3 planePosition, int planeOrientation, ref Vector3 vi, int bfCulling)
        {
	        int planeType = planeOrientation>>1;
	        // allow only the three axis planes
	        float f, x1 = 0, x2 = 0, planePosition_sub = 0;

            f = 0;
            x1 = 0;
            x2 = 0;
            
            switch (planeType)
		    {
		        case 0:
                    planePosition_sub = planePosition.X;
        		    
			        if ((planeOrientation & 1 )== 0)
			        {
				        x1 = v1.X - planePosition_sub;
				        x2 = v2.X - planePosition_sub;
			        }
			        else
			        {
				        x1 = planePosition_sub - v1.X;
				        x2 = planePosition_sub - v2.X;
			        }
			        break;
		        case 1:
                    planePosition_sub = planePosition.Y;
        		    
			        if ((planeOrientation & 1 )== 0)
			        {
				        x1 = v1.Y - planePosition_sub;
				        x2 = v2.Y - planePosition_sub;
			        }
			        else
			        {
				        x1 = planePosition_sub - v1.Y;
				        x2 = planePosition_sub - v2.Y;
			        }
			        break;
		        case 2:
                    planePosition_sub = planePosition.Z;
        		    
			        if ((planeOrientation & 1 )== 0)
			        {
				        x1 = v1.Z - planePosition_sub;
				        x2 = v2.Z - planePosition_sub;
			        }
			        else
			        {
				        x1 = planePosition_sub - v1.Z;
				        x2 = planePosition_sub - v2.Z;
			        }
			        break;
            }

            // backface culling (line in same direction as polygon normal)
	        if(bfCulling !=0 && (x1<x2))
                return 0;
	        else
	        {
	            // line is parallel to polygon plane
	            if(Math.Abs(x1-x2) < 0.0001f)
		            return 0;            
	        }
            // 'percentage' from v1 to v2 where intersection is
            f = x1 / (x1 - x2);

	        vi = ((v2-v1))*f+v1;

	        // if v1 and v2 are on the same side of the polygon plane it can't have intersected
	        if ((x1 > 0.0001f && x2 > 0.0001f) || (x1 < -0.0001f && x2 < -0.0001f))
		        return 0;
	        
	        return 1;
        }

        /// <summary>
        /// Each normal is n crossed with the edge and is not normalised, since pointInside uses
        /// only its sign. Example: n = (0,0,1) and edge (1,0,0) give (0,1,0), which points inward
        /// for vertices wound counterclockwise as seen from the side n faces.
        /// </summary>
        public void calculateEdgeNormals()
        {
            int a;
            Vector3 edge_vector = new Vector3();
            Vector3 rc = new Vector3();
            if (v == null)
            {
                en = null;
                return;
            }
            if (en == null || en.Length != v.Length)
            {
                en = new Vector3[v.Length];
            }
            for (a = 0; a < v.Length; a++)
            {
                edge_vector = v[(a + 1) % v.Length] - v[(a)];
                rc = Vector3.Cross(n, edge_vector);
                en[a] = rc;
            }
        }

        /// <summary>
        /// Needs at least one vertex and a unit-length n for an exact projection. If the projected
        /// point passes pointInside, it is returned as is.
        /// </summary>
        public Vector3 getNearestPolygonPoint(ref Vector3 pos)
        {
            int num_edges = v.Length;
            int edge = 0;
            float distance = -1;
            float d;
            float dir;
            Vector3 o;
            Vector3 p = pos;
            Vector3 d_v;
            Vector3 nearest = new Vector3();

            d = Vector3.Dot((pos - v[0]), n);
            if (Math.Abs(d) > 0.0001)
            {
                p = pos - (n * d);
            }

            if (pointInside(ref p) != 0)
                return p;

            // dir and d project p onto the edge direction from the start and from the end vertex.
            // dir >= 0 and d <= 0 means the foot o falls on the segment, and the closest such foot
            // is kept.
            for (edge = 0; edge < num_edges; edge++)
            {
                d_v = v[(edge+1) % num_edges] - v[edge];
                d_v.Normalize();

                dir = Vector3.Dot((p - v[edge]), d_v);
                d = Vector3.Dot((p - v[(edge + 1) % num_edges]), d_v);
                if ((dir >= 0) && (d <= 0))
                {
                    o = v[edge] + d_v*dir;
                    dir = (o - p).Length();
                    if ((dir < distance) || (distance < 0))
                    {
                        nearest = o;
                        distance = dir;
                    }
                }
            }

            // distance stays -1 when no foot lands on any edge, and then the nearest vertex is
            // used.
            if (distance > 0)
                return nearest;

            for (edge = 0; edge < num_edges; edge++)
	        {
                dir = (v[edge] - p).Length();
                if ((dir < distance) || (distance < 0))
                {
                    nearest = v[edge];
			        distance = dir;
                }
	        }
	        return nearest;
        }





        /// <summary>
        /// Puts the vertex and edge-normal arrays into new arrays, so the two polygons do not share
        /// them. When the source has vertices, its en must not be null, because its length is read.
        /// </summary>
        void copyFrom(ConvexPolygon convexPolygon)
        {
            if (convexPolygon.v != null)
            {
                v = new Vector3[convexPolygon.v.Length];
                en = new Vector3[convexPolygon.en.Length];

                convexPolygon.v.CopyTo(v, 0);
                convexPolygon.en.CopyTo(en, 0);
            }
            else
            {
                v = null;
                en = null;
            }
            n = convexPolygon.n;
            axisAligned = convexPolygon.axisAligned;
            distanceToOrigin = convexPolygon.distanceToOrigin;
        }
    }
}
