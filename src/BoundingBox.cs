/*
 * Represents an axis-aligned box by its min and max corners. It answers three questions: whether
 * another box overlaps it within a 0.1 tolerance, whether a point lies inside it, and how far a
 * box moving along a segment can travel before hitting it. load fills a box from six consecutive
 * floats. lineBBoxInt first handles a box that already overlaps, treating it as blocked or free by
 * the direction of travel. Otherwise it sweeps the moving box face by face, shortening the
 * destination and reporting the face normal, with its working values held in scratch arrays of the
 * passed MapCalcSet.
 */
using System;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public struct BoundingBox {
        public Vector3 min;
        public Vector3 max;

        public static float MAX_BBOX_HALF_EDGELENGTH = 256f;


        public BoundingBox (Vector3 bbmin, Vector3 bbmax) {
            min = bbmin;
            max = bbmax;
        }

        /// <summary>
        /// Reads six floats in the order min X, Y, Z then max X, Y, Z; nothing checks that min lies
        /// below max.
        /// </summary>
        public static BoundingBox load (ref Reader loader) {
            BoundingBox rv = new BoundingBox();
            rv.min.X = loader.readFloat();
            rv.min.Y = loader.readFloat();
            rv.min.Z = loader.readFloat();
            rv.max.X = loader.readFloat();
            rv.max.Y = loader.readFloat();
            rv.max.Z = loader.readFloat();
            return rv;
        }


        /// <summary>
        /// Separating-axis test with 0.1 of slack on each side, so boxes apart by less than 0.1
        /// still count as overlapping: with max.X = 10 and bbox.min.X = 10.05, the test 10 &lt;
        /// 9.95 is false and the X axis passes.
        /// </summary>
        public bool intersect (ref BoundingBox bbox) {
            if (max.X < bbox.min.X - 0.1f || min.X > bbox.max.X + 0.1f) return false;
            if (max.Y < bbox.min.Y - 0.1f || min.Y > bbox.max.Y + 0.1f) return false;
            if (max.Z < bbox.min.Z - 0.1f || min.Z > bbox.max.Z + 0.1f) return false;
            return true;
        }

        /// <summary>
        /// Inclusive on every face, so a point exactly on min or max counts as inside; unlike
        /// intersect there is no tolerance.
        /// </summary>
        public bool pointInside (ref Vector3 point) {
            if (min.X > point.X || max.X < point.X) return false;
            if (min.Y > point.Y || max.Y < point.Y) return false;
            if (min.Z > point.Z || max.Z < point.Z) return false;
            return true;
        }

        public void draw () {
        }



        
        /// <summary>
        /// Sweeps bboxLine, given relative to the moving point, from origin toward destination
        /// against this box. Returns 1 on a hit, with destination pulled back to where the moving
        /// box touches and collisionNormal set to the unit axis of the face hit, pointing out of
        /// this box; returns 0 otherwise. ray supplies the direction and the proportions between
        /// axes, while the length of travel comes from destination - origin.
        /// </summary>
        public int lineBBoxInt (ref Vector3 origin, ref Vector3 destination, ref Vector3 ray, ref Vector3 collisionNormal, ref BoundingBox bboxLine, MapCalcSet mapCalcSet) {
            int i;

            // offset the bounding box to the ray origin
            BoundingBox bb = new BoundingBox();
            // bb is the moving box placed at its start position; it is used only for the overlap
            // test that follows.
            bb.CopyFrom(bboxLine);
            bb.min = bb.min + origin;
            bb.max = bb.max + origin;

            // already intersecting: resolve along the smallest overlap axis
            if (intersect(ref bb)) {
                // Comparing this centre with origin decides which side the moving object is on,
                // and so the sign of the normal.
                Vector3 center = (min + max) * 0.5f;

                // bbIntersect is the overlap region, each face clamped to the tighter box, and
                // delta holds its extent per axis, so the thinnest axis is the shortest way out.
                // Example: this box X 0..10 and bb X 9..12 give overlap 9..10 and delta.X = 1.
                BoundingBox bbIntersect = new BoundingBox();
                Vector3 delta = new Vector3();

                // find intersect bounding box
                if (bb.min.X < min.X)
                    bbIntersect.min.X = min.X;
                else
                    bbIntersect.min.X = bb.min.X;
                if (bb.max.X > max.X)
                    bbIntersect.max.X = max.X;
                else
                    bbIntersect.max.X = bb.max.X;
                delta.X = bbIntersect.max.X-bbIntersect.min.X;
                if (bb.min.Y < min.Y)
                    bbIntersect.min.Y = min.Y;
                else
                    bbIntersect.min.Y = bb.min.Y;
                if (bb.max.Y > max.Y)
                    bbIntersect.max.Y = max.Y;
                else
                    bbIntersect.max.Y = bb.max.Y;
                delta.Y = bbIntersect.max.Y-bbIntersect.min.Y;
                if (bb.min.Z < min.Z)
                    bbIntersect.min.Z = min.Z;
                else
                    bbIntersect.min.Z = bb.min.Z;
                if (bb.max.Z > max.Z)
                    bbIntersect.max.Z = max.Z;
                else
                    bbIntersect.max.Z = bb.max.Z;
                delta.Z = bbIntersect.max.Z-bbIntersect.min.Z;

                // determine smallest axis
                int axis = Common.smallestAxis(ref delta);

                // determine collision normal
                Vector3 normal = new Vector3();
                // The normal points from this box's centre toward the origin side on the chosen
                // axis: center.X 0 with origin.X 5 gives (1,0,0). An axis value outside 0..2
                // leaves the normal zero, the dot product below is then 0, and the call returns 0.
                switch (axis) {
                case 0:
                    if (center.X < origin.X)
                        normal = new Vector3(1, 0, 0);
                    else
                        normal = new Vector3(-1, 0, 0);
                    break;
                case 1:
                    if (center.Y < origin.Y)
                        normal = new Vector3(0, 1, 0);
                    else
                        normal = new Vector3(0, -1, 0);
                    break;
                case 2:
                    if (center.Z < origin.Z)
                        normal = new Vector3(0, 0, 1);
                    else
                        normal = new Vector3(0, 0, -1);
                    break;
                }

                // if the ray moves along the normal (away from the box), no collision
                if (Vector3.Dot(ray, normal) >= 0) return 0;

                // otherwise collide
                destination = origin;
                // Blocked: the object stays at origin. With ray (-1,0,0) against normal (1,0,0)
                // the dot product is -1, which leads here.
                collisionNormal = normal;

                return 1;
            }

            // convert to array-based calculations

            int Result = 0;
            // Full travel vector; its scratch copy is shrunk after each hit, so later axes are
            // tested only against the shortened segment.
            Vector3 dx = destination-origin;

            // The vectors are placed in MapCalcSet arrays so each axis can be reached by index i.
            // These arrays are scratch space shared by every call given the same MapCalcSet.
            Common.copyvect(ref bboxLine.min, mapCalcSet.lineBBoxInt_bboxLineminv);
            Common.copyvect(ref bboxLine.max, mapCalcSet.lineBBoxInt_bboxLinemaxv);
            Common.copyvect(ref ray, mapCalcSet.lineBBoxInt_rayv);
            Common.copyvect(ref origin, mapCalcSet.lineBBoxInt_originv);
            Common.copyvect(ref destination, mapCalcSet.lineBBoxInt_destinationv);
            Common.copyvect(ref dx, mapCalcSet.lineBBoxInt_deltav);
            Common.copyvect(ref min, mapCalcSet.lineBBoxInt_minv);
            Common.copyvect(ref max, mapCalcSet.lineBBoxInt_maxv);
            Common.copyvect(ref collisionNormal, mapCalcSet.lineBBoxInt_collisionNormalv);

            // Check [-X, -Y, -Z, +X, +Y, +Z] boundaries of bounding box.
            for(i=0; i<3; i++) {
                // inext and iprev are the other two axes in cyclic order: i = 0 gives 1 and 2, i =
                // 1 gives 2 and 0, i = 2 gives 0 and 1. An axis whose ray component is zero is
                // skipped by both branches.
                int inext = (i+1) % 3;
                int iprev = (i+2) % 3;

                // Check beginning of the line segment with iface-th negative boundary plane.
                if (mapCalcSet.lineBBoxInt_rayv[i] < 0) {
                    // cp is the gap from the moving box's min face to this box's max face. A hit
                    // needs the gap to be non-negative and no longer than the travel on this axis,
                    // -delta[i].
                    float cp = (mapCalcSet.lineBBoxInt_originv[i] + mapCalcSet.lineBBoxInt_bboxLineminv[i] - mapCalcSet.lineBBoxInt_maxv[i]);
                    if ((cp>=0) && (cp <= (-mapCalcSet.lineBBoxInt_deltav[i]))) {
                        float ly = 1.0f/mapCalcSet.lineBBoxInt_rayv[i];
                        // These are the coordinates on the other two axes at contact. Because
                        // ray[i] is negative, -cp*ly is positive, so each coordinate advances by
                        // its ray component times cp/|ray[i]|.
                        float w1 = mapCalcSet.lineBBoxInt_originv[inext] - mapCalcSet.lineBBoxInt_rayv[inext]*cp*ly;
                        float w2 = mapCalcSet.lineBBoxInt_originv[iprev] - mapCalcSet.lineBBoxInt_rayv[iprev]*cp*ly;
                        // The moving box's extent on the other two axes, centred at w1 and w2,
                        // must overlap this box exactly, without intersect's 0.1 slack, or the
                        // face is missed.
                        if(!((w1+mapCalcSet.lineBBoxInt_bboxLinemaxv[inext]<mapCalcSet.lineBBoxInt_minv[inext])
                                || (w1+mapCalcSet.lineBBoxInt_bboxLineminv[inext]>mapCalcSet.lineBBoxInt_maxv[inext])
                                || (w2+mapCalcSet.lineBBoxInt_bboxLinemaxv[iprev]<mapCalcSet.lineBBoxInt_minv[iprev])
                                || (w2+mapCalcSet.lineBBoxInt_bboxLineminv[iprev]>mapCalcSet.lineBBoxInt_maxv[iprev])
                            )){

                                // Rests the moving box's min face on this box's max face, clamped
                                // so the result never lies beyond origin and a contact never
                                // pushes the object backward.
                                mapCalcSet.lineBBoxInt_destinationv[i] = mapCalcSet.lineBBoxInt_maxv[i] - mapCalcSet.lineBBoxInt_bboxLineminv[i];
                                if (mapCalcSet.lineBBoxInt_destinationv[i] > mapCalcSet.lineBBoxInt_originv[i]) mapCalcSet.lineBBoxInt_destinationv[i] = mapCalcSet.lineBBoxInt_originv[i];
                                mapCalcSet.lineBBoxInt_destinationv[inext] = w1;
                                mapCalcSet.lineBBoxInt_destinationv[iprev] = w2;

                                // delta is recomputed from the new destination so later axes of
                                // the loop test the shortened move; a later hit overwrites
                                // destination and normal again.
                                for (int j=0; j<3; j++)
                                    mapCalcSet.lineBBoxInt_deltav[j] = mapCalcSet.lineBBoxInt_destinationv[j] - mapCalcSet.lineBBoxInt_originv[j];

                                mapCalcSet.lineBBoxInt_collisionNormalv[i] = 1;
                                mapCalcSet.lineBBoxInt_collisionNormalv[inext] = 0;
                                mapCalcSet.lineBBoxInt_collisionNormalv[iprev] = 0;


                                Result = 1;
                            }
                    }
                }
                
                // Check beginning of the line segment with iface-th positive boundary plane.
                if (mapCalcSet.lineBBoxInt_rayv[i] > 0) {
                    // Mirror of the negative case: ca is the gap from the moving box's max face to
                    // this box's min face. Example: min.X 10, origin.X 0 and bboxLine.max.X 1 give
                    // ca 9; with destination.X 15, delta is 15 and the hit is taken.
                    float ca = mapCalcSet.lineBBoxInt_minv[i] - (mapCalcSet.lineBBoxInt_originv[i] + mapCalcSet.lineBBoxInt_bboxLinemaxv[i]);
                    if ((ca>=0) && (ca <= mapCalcSet.lineBBoxInt_deltav[i])){
                        float ly = 1.0f/mapCalcSet.lineBBoxInt_rayv[i];
                        float w1 = mapCalcSet.lineBBoxInt_originv[inext] + mapCalcSet.lineBBoxInt_rayv[inext]*ca*ly;
                        float w2 = mapCalcSet.lineBBoxInt_originv[iprev] + mapCalcSet.lineBBoxInt_rayv[iprev]*ca*ly;
                        if(!((w1+mapCalcSet.lineBBoxInt_bboxLinemaxv[inext]<mapCalcSet.lineBBoxInt_minv[inext])
                                || (w1+mapCalcSet.lineBBoxInt_bboxLineminv[inext]>mapCalcSet.lineBBoxInt_maxv[inext])
                                || (w2+mapCalcSet.lineBBoxInt_bboxLinemaxv[iprev]<mapCalcSet.lineBBoxInt_minv[iprev])
                                || (w2+mapCalcSet.lineBBoxInt_bboxLineminv[iprev]>mapCalcSet.lineBBoxInt_maxv[iprev])
                            )){
                                // Continuing the example, destination.X becomes 10 - 1 = 9,
                                // clamped so it is not less than origin, and the normal becomes
                                // (-1,0,0).
                                mapCalcSet.lineBBoxInt_destinationv[i] = mapCalcSet.lineBBoxInt_minv[i] - mapCalcSet.lineBBoxInt_bboxLinemaxv[i];
                                if (mapCalcSet.lineBBoxInt_destinationv[i] < mapCalcSet.lineBBoxInt_originv[i]) mapCalcSet.lineBBoxInt_destinationv[i] = mapCalcSet.lineBBoxInt_originv[i];
                                mapCalcSet.lineBBoxInt_destinationv[inext] = w1;
                                mapCalcSet.lineBBoxInt_destinationv[iprev] = w2;

                                for (int j=0; j<3; j++)
                                    mapCalcSet.lineBBoxInt_deltav[j] = mapCalcSet.lineBBoxInt_destinationv[j] - mapCalcSet.lineBBoxInt_originv[j];

                                mapCalcSet.lineBBoxInt_collisionNormalv[i] = -1;
                                mapCalcSet.lineBBoxInt_collisionNormalv[inext] = 0;
                                mapCalcSet.lineBBoxInt_collisionNormalv[iprev] = 0;

                                Result = 1;
                            }
                    }
                }
            }

            // Convert back to float based output values
            Common.copyvect(mapCalcSet.lineBBoxInt_collisionNormalv, ref collisionNormal); 
            // When nothing was hit, the arrays still hold the values copied in, so destination and
            // collisionNormal come back as they were passed.
            Common.copyvect(mapCalcSet.lineBBoxInt_destinationv, ref destination);

            return Result;

        }

        // copy from another bounding box
        public void CopyFrom (BoundingBox bbox) {
            min = bbox.min;
            max = bbox.max;
        }
    };


}
