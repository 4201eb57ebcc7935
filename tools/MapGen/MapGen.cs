/*
 * Generates eight map files of one box room, written through the shared static writer in the order
 * the map loader reads: three collision cells, visibility, entities, materials and shadowmaps,
 * render geometry, floorplan light and the navigation floorplan. boxFaces and orderAbout build the
 * polygons that writePolygon emits for both collision and geometry. Only the item placement
 * changes with the map number. Main must assign a new writer before each writeMap, since every
 * helper writes to it.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace SelroBex
{
    // writes monke1m1.w32 .. monke1m8.w32 in the format MapRes.load reads: a box room
    // usage: MapGen [output folder, default Content]
    class MapGen
    {
        const float ROOM_HALF_WIDTH = 256;
        const float ROOM_HEIGHT = 256;
        const float FLOOR_HEIGHT = 32;      // a player's centre standing on the floor
        const float WALK_HALF_WIDTH = 240;  // where a player's centre can go
        /// <summary>
        /// Serves as diffuse texture and shadowmap.
        /// </summary>
        const string TEXTURE = "Particles/particle0";

        /// <summary>
        /// Rotated by mapNum: map 1 puts type 3 at the first place and type 2 at the last.
        /// </summary>
        static readonly int[] ITEM_TYPES = { 2, 3, 6, 9, 11, 12, 13, 4, 8 };
        /// <summary>
        /// Indexed in step with ITEM_TYPES, so it needs at least as many entries.
        /// </summary>
        static readonly Vector3[] ITEM_POSITIONS = {
            new Vector3(96, 32, 0), new Vector3(0, 32, 96), new Vector3(-96, 32, 0), new Vector3(0, 32, -96),
            new Vector3(200, 32, 200), new Vector3(-200, 32, 200), new Vector3(-200, 32, -200), new Vector3(200, 32, -200),
            new Vector3(0, 32, 0) };

        class Face
        {
            /// <summary>
            /// Face index 0 to 5: axis times 2 plus side, side 0 being the min plane.
            /// </summary>
            public int axisAligned;
            public Vector3 n;
            public Vector3[] v;
        }

        static Writer w;

        static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : "Content";
            for (int mapNum = 1; mapNum <= 8; mapNum++)
            {
                // A new writer per map; the folder must exist already, since File.Create does not
                // create it.
                w = new Writer(65536);
                writeMap(mapNum);
                using (FileStream file = File.Create(Path.Combine(folder, "monke1m" + mapNum + ".w32")))
                {
                    w.CopyTo(file);
                }
            }
        }

        static void writeMap(int mapNum)
        {
            Vector3 roomMin = new Vector3(-ROOM_HALF_WIDTH, 0, -ROOM_HALF_WIDTH);
            Vector3 roomMax = new Vector3(ROOM_HALF_WIDTH, ROOM_HEIGHT, ROOM_HALF_WIDTH);

            // collision maps for normal, medium and player sized entities: one cell each
            writeCell(roomMin, roomMax);
            writeCell(roomMin + new Vector3(16, 16, 16), roomMax - new Vector3(16, 16, 16));
            // Player map: 16 in from the walls and 32 from floor and ceiling, so its floor plane
            // is FLOOR_HEIGHT.
            writeCell(roomMin + new Vector3(16, 32, 16), roomMax - new Vector3(16, 32, 16));

            // PVS of cell 0: visible {0}, possibly visible {0}
            w.writeInt(1);
            w.writeInt(0);
            w.writeInt(1);
            w.writeInt(0);

            writeEntities(mapNum);

            // one material (diffuse, black fullbright); one shadowmap group of one shadowmap
            w.writeInt(1);
            w.writeInt(2);
            writeTexture(TEXTURE);
            writeTexture("interface/black_opaque");
            w.writeInt(1);
            w.writeInt(1);
            writeTexture(TEXTURE);

            writeGeometry(roomMin, roomMax);
            writeFloorplanLight();
            writeFloorplan();
        }

        static void writeFloat(float f)
        {
            // Floats go out as their 32-bit pattern.
            w.writeInt(BitConverter.SingleToInt32Bits(f));
        }

        static void writeVect(Vector3 v)
        {
            writeFloat(v.X);
            writeFloat(v.Y);
            writeFloat(v.Z);
        }

        static void writeTexture(string name)
        {
            // Length, then each char cast to one byte.
            w.writeInt(name.Length);
            foreach (char c in name)
            {
                w.writeByte((byte)c);
            }
        }

        static float component(Vector3 v, int axis)
        {
            return axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;
        }

        // corners counter-clockwise about n, so that cross(n, edge) points into the polygon
        static Vector3[] orderAbout(Vector3 n, Vector3[] v)
        {
            Vector3 center = Vector3.Zero;
            foreach (Vector3 p in v)
            {
                center += p / v.Length;
            }
            // If cross(n, first edge) points away from the corner average, the array is reversed
            // in place: for n = Up and corners (0,0,0), (1,0,0), (1,0,1), (0,0,1) it gives
            // (0,0,-1), dot -0.5, so they are reversed.
            if (Vector3.Dot(Vector3.Cross(n, v[1] - v[0]), center - v[0]) < 0)
            {
                Array.Reverse(v);
            }
            return v;
        }

        // the six faces of a box, normals into the box, grown by margin within their planes
        static Face[] boxFaces(Vector3 min, Vector3 max, float margin)
        {
            Face[] faces = new Face[6];
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = 0; side < 2; side++)
                {
                    Face face = new Face();
                    face.axisAligned = axis * 2 + side;
                    float[] n = new float[3];
                    n[axis] = side == 0 ? 1 : -1;
                    face.n = new Vector3(n[0], n[1], n[2]);
                    int b = (axis + 1) % 3, d = (axis + 2) % 3;
                    face.v = new Vector3[4];
                    for (int i = 0; i < 4; i++)
                    {
                        float[] c = new float[3];
                        c[axis] = component(side == 0 ? min : max, axis);
                        // Corners 0 to 3 sit at (min, min), (max, min), (max, max), (min, max) on
                        // the other two axes, each pushed out by margin.
                        c[b] = (i == 1 || i == 2) ? component(max, b) + margin : component(min, b) - margin;
                        c[d] = i >= 2 ? component(max, d) + margin : component(min, d) - margin;
                        face.v[i] = new Vector3(c[0], c[1], c[2]);
                    }
                    // Reorders face.v in place.
                    orderAbout(face.n, face.v);
                    faces[face.axisAligned] = face;
                }
            }
            return faces;
        }

        // ConvexPolygon.load
        static void writePolygon(int axisAligned, Vector3 n, Vector3[] v)
        {
            w.writeInt(axisAligned);
            writeVect(n);
            // Plane distance from the first corner; each edge then gets cross(n, edge), pointing
            // inward given orderAbout's order.
            writeFloat(Vector3.Dot(n, v[0]));
            w.writeInt(v.Length);
            foreach (Vector3 p in v)
            {
                writeVect(p);
            }
            for (int a = 0; a < v.Length; a++)
            {
                writeVect(Vector3.Normalize(Vector3.Cross(n, v[(a + 1) % v.Length] - v[a])));
            }
        }

        // Polyhedra.load of a single cell without neighbours
        static void writeCell(Vector3 min, Vector3 max)
        {
            w.writeInt(1);
            writeVect(min);
            writeVect(max);
            // Collision faces grown by 1 within their planes.
            Face[] faces = boxFaces(min, max, 1);
            w.writeInt(faces.Length);
            foreach (Face face in faces)
            {
                writePolygon(face.axisAligned, face.n, face.v);
                w.writeInt(0);
            }
        }

        static void writeEntity(int type, Vector3 position, Vector3 angle, int size)
        {
            w.writeInt(type);
            writeVect(position);
            writeVect(angle);
            w.writeInt(size);
        }

        static void writeEntities(int mapNum)
        {
            // 8 spawns, 9 items, light, jump pad and teleporter: 20; some types add fields after
            // their common part.
            w.writeInt(8 + ITEM_TYPES.Length + 3);

            // spawn points on a circle, facing the centre
            for (int i = 0; i < 8; i++)
            {
                float a = i * MathHelper.PiOver4;
                Vector3 p = new Vector3(160 * (float)Math.Cos(a), FLOOR_HEIGHT + 16, 160 * (float)Math.Sin(a));
                // Spawn 0 at (160, 48, 0) gets yaw atan2(-160, 0) + pi = pi/2.
                writeEntity(1, p, new Vector3(0, (float)Math.Atan2(-p.X, -p.Z) + MathHelper.Pi, 0), 2);
            }

            // the item types move round their places from map to map
            for (int i = 0; i < ITEM_TYPES.Length; i++)
            {
                writeEntity(ITEM_TYPES[(i + mapNum) % ITEM_TYPES.Length], ITEM_POSITIONS[i], Vector3.Zero, 0);
            }

            // a white light under the ceiling: shadowmap group 0, range
            writeEntity(16, new Vector3(0, 200, 0), Vector3.Zero, 0);
            w.writeInt(0);
            // Range 512, the room's full width.
            writeFloat(512);
            writeVect(Vector3.One);

            // a jump pad by the wall at -x throwing players across the room: its target above the floor
            writeEntity(15, new Vector3(-208, FLOOR_HEIGHT, 0), Vector3.Zero, 0);
            // Target 128 further in along x and 64 higher.
            writeVect(new Vector3(-80, FLOOR_HEIGHT + 64, 0));

            // a teleporter by the wall at +z, player sized as its target must be: target position, angles
            // (facing +z, into the room) and ejection speed
            writeEntity(14, new Vector3(0, FLOOR_HEIGHT, 208), Vector3.Zero, 2);
            writeVect(new Vector3(0, FLOOR_HEIGHT + 16, -208));
            writeVect(new Vector3(0, MathHelper.Pi, 0));
            writeVect(new Vector3(0, 0, 128));
        }

        static void writeGeometry(Vector3 min, Vector3 max)
        {
            // Margin 0: render faces match the room exactly.
            Face[] faces = boxFaces(min, max, 0);

            // one PolyhedronGeometry and one MapPolyhedronTriangles for the one cell
            w.writeInt(1);
            w.writeInt(faces.Length);
            foreach (Face face in faces)
            {
                writePolygon(face.axisAligned, face.n, face.v);
            }

            w.writeInt(1);
            // 12 triangles, two per face, 36 vertices per array below.
            w.writeInt(faces.Length * 2);
            w.writeInt(0);
            w.writeInt(0);
            w.writeInt(faces.Length * 2);

            // two triangles per face, clockwise seen from inside (front faces in XNA)
            int[] corner = { 0, 2, 1, 0, 3, 2 };
            foreach (Face face in faces)
            {
                foreach (int c in corner)
                {
                    writeVect(face.v[c]);
                }
            }
            // Normals follow in the same face and corner order as positions.
            foreach (Face face in faces)
            {
                foreach (int c in corner)
                {
                    writeVect(face.n);
                }
            }
            // Pass 0 writes texture coordinates, pass 1 shadowmap coordinates, over the two
            // in-plane axes as boxFaces sets them.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Face face in faces)
                {
                    int b = (face.axisAligned / 2 + 1) % 3, d = (face.axisAligned / 2 + 2) % 3;
                    foreach (int c in corner)
                    {
                        // A corner at 256 gives texture 2 and shadowmap 256 / 512 + 0.5 = 1; at
                        // -256, -2 and 0.
                        float u = component(face.v[c], b), v = component(face.v[c], d);
                        // texture repeats every 128 units; the shadowmap spans the room
                        writeFloat(pass == 0 ? u / 128 : u / (2 * ROOM_HALF_WIDTH) + 0.5f);
                        writeFloat(pass == 0 ? v / 128 : v / (2 * ROOM_HALF_WIDTH) + 0.5f);
                    }
                }
            }
        }

        // MapFloorplanLight.load: one leaf on the floor, shadowmap 0
        static void writeFloorplanLight()
        {
            w.writeInt(512);
            w.writeInt(512);
            // One over the 512-unit room width.
            writeFloat(1 / (2 * ROOM_HALF_WIDTH));
            writeFloat(1 / (2 * ROOM_HALF_WIDTH));
            writeVect(Vector3.Zero);
            writeVect(Vector3.UnitX);
            w.writeInt(0);
            w.writeInt(0);
            w.writeInt(1);
            writeVect(Vector3.Zero);
            writeFloat(0.5f);
            writeFloat(0.5f);
            w.writeInt(0);
        }

        // MapFloorplan.load: four quadrants at the players' centre height, polygon q = (x >= 0) + 2 * (z >= 0)
        static void writeFloorplan()
        {
            const int N = 4;
            Vector3[][] poly = new Vector3[N][];
            Vector3[] center = new Vector3[N];
            for (int q = 0; q < N; q++)
            {
                // Bit 0 picks x, bit 1 z: q = 3 spans 0..240 in both, centre (120, 32, 120).
                float x0 = (q & 1) == 0 ? -WALK_HALF_WIDTH : 0, z0 = (q & 2) == 0 ? -WALK_HALF_WIDTH : 0;
                float x1 = x0 + WALK_HALF_WIDTH, z1 = z0 + WALK_HALF_WIDTH;
                // Ordered about Up, so each edge's inward normal points into the quadrant.
                poly[q] = orderAbout(Vector3.Up, new Vector3[] {
                    new Vector3(x0, FLOOR_HEIGHT, z0), new Vector3(x1, FLOOR_HEIGHT, z0),
                    new Vector3(x1, FLOOR_HEIGHT, z1), new Vector3(x0, FLOOR_HEIGHT, z1) });
                center[q] = new Vector3((x0 + x1) / 2, FLOOR_HEIGHT, (z0 + z1) / 2);
            }

            // neighbours share an edge centre; first edges and costs of the shortest paths
            int[,] neighbor = new int[N, 4];
            float[,] cost = new float[N, N];
            int[,] firstEdge = new int[N, N];
            for (int p = 0; p < N; p++)
            {
                for (int q = 0; q < N; q++)
                {
                    cost[p, q] = p == q ? 0 : float.MaxValue;
                    firstEdge[p, q] = -1;
                }
                for (int a = 0; a < 4; a++)
                {
                    neighbor[p, a] = -1;
                    Vector3 edgeCenter = (poly[p][a] + poly[p][(a + 1) % 4]) / 2;
                    for (int q = 0; q < N; q++)
                    {
                        for (int e = 0; q != p && e < 4; e++)
                        {
                            // Neighbours share an edge midpoint within 0.01; side neighbours cost
                            // 240, and diagonal quadrants, sharing only a corner, stay unlinked.
                            if ((poly[q][e] + poly[q][(e + 1) % 4] - 2 * edgeCenter).Length() < 0.01f)
                            {
                                neighbor[p, a] = q;
                                cost[p, q] = (center[q] - center[p]).Length();
                                firstEdge[p, q] = a;
                            }
                        }
                    }
                }
            }
            // Floyd-Warshall; ties keep the first route, so quadrant 0 reaches 3 at cost 480
            // leaving toward quadrant 1.
            for (int k = 0; k < N; k++)
            {
                for (int p = 0; p < N; p++)
                {
                    for (int q = 0; q < N; q++)
                    {
                        // MaxValue means no path yet and is kept out of the sum.
                        if (cost[p, k] != float.MaxValue && cost[k, q] != float.MaxValue && cost[p, k] + cost[k, q] < cost[p, q])
                        {
                            cost[p, q] = cost[p, k] + cost[k, q];
                            firstEdge[p, q] = firstEdge[p, k];
                        }
                    }
                }
            }

            // BSP: x < 0 left, then z < 0 left
            writeBspNode(Vector3.UnitX, false);
            for (int x = 0; x < 2; x++)
            {
                writeBspNode(Vector3.UnitZ, false);
                for (int z = 0; z < 2; z++)
                {
                    writeBspNode(Vector3.Zero, true);
                    w.writeInt(1);
                    w.writeInt(x + 2 * z);
                    writeFloat(FLOOR_HEIGHT);
                }
            }

            // Per polygon: centre, polygon, unit edge directions, edge midpoints, neighbour per
            // edge (-1 at walls), a zero, then first edge and integer cost toward each polygon.
            w.writeInt(N);
            for (int p = 0; p < N; p++)
            {
                writeVect(center[p]);
                writePolygon(2, Vector3.Up, poly[p]);
                for (int a = 0; a < 4; a++)
                {
                    writeVect(Vector3.Normalize(poly[p][(a + 1) % 4] - poly[p][a]));
                }
                for (int a = 0; a < 4; a++)
                {
                    writeVect((poly[p][a] + poly[p][(a + 1) % 4]) / 2);
                }
                for (int a = 0; a < 4; a++)
                {
                    w.writeInt(neighbor[p, a]);
                }
                w.writeInt(0);
                for (int q = 0; q < N; q++)
                {
                    w.writeInt(firstEdge[p, q]);
                }
                for (int q = 0; q < N; q++)
                {
                    w.writeInt((int)cost[p, q]);
                }
            }
        }

        static void writeBspNode(Vector3 n, bool leaf)
        {
            // Every split plane passes through the origin; leaves write a zero normal and 0, 0.
            writeVect(Vector3.Zero);
            writeVect(n);
            w.writeInt(leaf ? 0 : 1);
            w.writeInt(leaf ? 0 : 1);
        }
    }
}
