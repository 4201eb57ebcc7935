/*
 * MapCalcSet pre-allocates small fixed-size working arrays. Polyhedra loads an array of Polyhedron
 * objects from a stream, finds which one contains a point, and draws them all. The point lookup
 * tries a caller's hint first, then the first neighbor listed on each polygon of the hinted
 * polyhedron, and only then scans every polyhedron.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace SelroBex
{
    public class MapCalcSet
    {
        public float[] lineBBoxInt_bboxLineminv;
        public float[] lineBBoxInt_bboxLinemaxv;
        public float[] lineBBoxInt_rayv;
        public float[] lineBBoxInt_originv;
        public float[] lineBBoxInt_destinationv;
        public float[] lineBBoxInt_deltav;
        public float[] lineBBoxInt_minv;
        public float[] lineBBoxInt_maxv;
        public float[] lineBBoxInt_collisionNormalv;
        public Vector3[] intersectBBox_bboxPoint;
        public float[] intersectBBox_vv;
        public float[] intersectBBox_bboxminv;
        public float[] intersectBBox_bboxmaxv;
        public int[] location_setPosition_tmpPolyhedronNum;

        /// <summary>
        /// Allocates three-element float arrays, an eight-element Vector3 array and an int array
        /// with one slot per Common.NUM_COLLISION_MAPS; all sizes are fixed here.
        /// </summary>
        public MapCalcSet()
        {
            lineBBoxInt_bboxLineminv = new float[3];
            lineBBoxInt_bboxLinemaxv = new float[3];
            lineBBoxInt_rayv = new float[3];
            lineBBoxInt_originv = new float[3];
            lineBBoxInt_destinationv = new float[3];
            lineBBoxInt_deltav = new float[3];
            lineBBoxInt_minv = new float[3];
            lineBBoxInt_maxv = new float[3];
            lineBBoxInt_collisionNormalv = new float[3];
            intersectBBox_bboxPoint = new Vector3[8];
            intersectBBox_vv = new float[3];
            intersectBBox_bboxminv = new float[3];
            intersectBBox_bboxmaxv = new float[3];
            location_setPosition_tmpPolyhedronNum = new int[Common.NUM_COLLISION_MAPS];
        }

    }

    public class Polyhedra
    {
	    public Polyhedron[] polyhedron;

        //datafile io
        public static Polyhedra load(ref Reader loader)
        {
            // Reads a count, then that many Polyhedron records in order.
            Int32 a, numPolyhedron;
            
            Polyhedra polyhedra = new Polyhedra();

            numPolyhedron = loader.readInt();

            polyhedra.polyhedron = new Polyhedron[numPolyhedron];
                        
            for (a = 0; a < numPolyhedron; a++)
            {
                polyhedra.polyhedron[a] = Polyhedron.load(ref loader);
            }

            return polyhedra;
        }

        public Polyhedra()
        {
        }
        public Polyhedra(Polyhedra polyhedra)
        {
            copyFrom(polyhedra);
        }
        public void CopyFrom(Polyhedra polyhedra)
        {
            copyFrom(polyhedra);
        }

        /// <summary>
        /// Returns the index of the containing polyhedron, or -1 if none contains the point. A hint
        /// that is out of range or points at a null entry leaves p null and goes straight to the
        /// full scan, because the catch swallows the index error. Only neighbor[0] of each polygon
        /// is tried.
        /// </summary>
        public int getVectorPolyhedronIndex(ref Vector3 v, int hint)
        {
            int a, b;
            Polyhedron p = null;

            if (hint != -1)
            {
                try
                {
                    p = polyhedron[hint];
                }
                catch
                {
                }
            }

            if (p != null)
            {
                if(p.pointInside(v))
                {
                    return hint;
                }

                for (a = 0; a < p.polygon.Length; a++)
                {
                    if (p.polygon[a].neighbor.Length != 0)
                    {
                        //get neighbouring polyhedra index
                        b = p.polygon[a].neighbor[0].polyhedronNum;
                        
                        if (polyhedron[b].pointInside(v))
                        {
                            return b;
                        }
                    }
                }
            }

            // The cheap bounding-box test runs first, and && skips the full polyhedron test when
            // it fails. The hinted polyhedron is tested again here.
            for (a = 0; a < polyhedron.Length; a++)
            {
                if (polyhedron[a].bbox.pointInside(ref v) && polyhedron[a].pointInside(v))
                {
                    return a;
                }
            }
            return -1;
        }

        //"Polyhedra draw"
        public void draw()
        {
            for (int a = 0; a < polyhedron.Length; a++)
            {
                polyhedron[a].draw();
            }
        }

        /// <summary>
        /// Copies only the reference, so both objects share one polyhedron array.
        /// </summary>
        void copyFrom(Polyhedra polyhedra)
        {
            polyhedron = polyhedra.polyhedron;
        }
    }
}
