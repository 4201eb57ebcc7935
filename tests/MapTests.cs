/*
 * Loads maps through MapRes on the fixture's game thread and checks them against fixed
 * expectations: spawn points on every map, collision of moving points and boxes against walls,
 * floor and a crate, and floorplan pathfinding. Load and Unload wrap fixture.Run, so map creation
 * and disposal happen on the same thread as the game's frames. Each test unloads the maps it
 * loaded. The coordinates and distances are specific to map 1.
 */
using System;
using Microsoft.Xna.Framework;
using Xunit;

namespace SelroBex.Tests
{
    [Collection("Game")]
    public class MapTests
    {
        readonly GameFixture fixture;

        public MapTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The map is assigned inside the closure; Run blocks until it has run, so the returned
        /// value is set unless Run throws.
        /// </summary>
        MapRes Load(int mapNum)
        {
            MapRes map = null;
            fixture.Run(() => map = MapRes.load(mapNum));
            return map;
        }

        void Unload(MapRes map)
        {
            fixture.Run(() => map.Dispose());
        }

        [Fact]
        public void EveryMapTheMenusOfferLoadsWithASpawnPointPerPlayer()
        {
            // Goes over every map number from 1 to NUM_MAPS inclusive.
            for (int n = 1; n <= TConfiguration.NUM_MAPS; n++)
            {
                MapRes map = Load(n);
                int numSpawns;
                Entity[] spawns = null;
                // Fills spawns with the entities the predicate accepts and returns their count in
                // numSpawns; the array starts null and is passed by ref for getEntities to fill.
                map.iMapEntity.getEntities(out numSpawns, ref spawns, new Predicate<Entity>(EntityOfTypePlayerSpawn.OfType));
                Assert.True(map.initialized);
                // Each map must have exactly 8 spawn points.
                Assert.Equal(8, numSpawns);
                for (int i = 0; i < numSpawns; i++)
                {
                    Vector3 p = spawns[i].location.getPosition();
                    Assert.Equal(0, spawns[i].location.getPolyhedronNum(2));
                    // Each spawn position must map onto the floorplan.
                    Assert.True(map.positionOnFloorplan(ref p));
                }
                Unload(map);
            }
        }

        [Fact]
        public void PlayerSizedMovesStopAtTheWallsAndFloor()
        {
            MapRes map = Load(1);
            MapCollision players = map.getCollisionMaps(false)[Common.WALK_COLLISION_MAP];
            Vector3 start = new Vector3(0, 100, 0);
            Vector3 normal = Vector3.Zero;

            Vector3 inside = new Vector3(50, 100, 50);
            // A result of -1 means no collision, and the end point comes back unchanged.
            Assert.Equal(-1, players.lineCollisionMapInt(ref start, ref inside, 0, ref normal));
            Assert.Equal(new Vector3(50, 100, 50), inside);

            Vector3 throughWall = new Vector3(400, 100, 0);
            // Moving along +X from 0 to 400 hits a wall: the end point is pulled back to between
            // 239.8 and 240, the normal faces back along -X and the point stays inside polyhedron
            // 0.
            Assert.Equal(1, players.lineCollisionMapInt(ref start, ref throughWall, 0, ref normal));
            Assert.Equal(new Vector3(-1, 0, 0), normal);
            Assert.InRange(throughWall.X, 239.8f, 240f);
            Assert.True(players.polyhedron[0].pointInside(throughWall));

            Vector3 throughFloor = new Vector3(0, -50, 0);
            Assert.Equal(1, players.lineCollisionMapInt(ref start, ref throughFloor, 0, ref normal));
            // Moving straight down from y 100 to -50 stops on the floor, between 32 and 32.2.
            Assert.InRange(throughFloor.Y, 32f, 32.2f);

            // a box whose origin is at its feet stops with its feet on a crate's top, and its head under the crate's bottom
            BoundingBox crate = new BoundingBox(new Vector3(0, 0, 0), new Vector3(10, 10, 10));
            BoundingBox feetAtOrigin = new BoundingBox(new Vector3(-1, 0, -1), new Vector3(1, 4, 1));
            Vector3 from = new Vector3(5, 20, 5), to = new Vector3(5, -20, 5), down = Vector3.Down, up = Vector3.Up;
            // Moving down from y 20, the box's feet stop on the crate's top at y 10.
            Assert.Equal(1, crate.lineBBoxInt(ref from, ref to, ref down, ref normal, ref feetAtOrigin, new MapCalcSet()));
            Assert.Equal(new Vector3(5, 10, 5), to);
            from = new Vector3(5, -20, 5);
            to = new Vector3(5, 20, 5);
            Assert.Equal(1, crate.lineBBoxInt(ref from, ref to, ref up, ref normal, ref feetAtOrigin, new MapCalcSet()));
            // Moving up from y -20, the box is 4 tall, so it stops at y -4 with its head at 0, the
            // crate's bottom.
            Assert.Equal(new Vector3(5, -4, 5), to);

            Vector3 outside = new Vector3(0, 100, 250);
            Assert.False(players.polyhedron[0].pointInside(outside));
            // A point outside every polyhedron gives index -1.
            Assert.Equal(-1, players.getVectorPolyhedronIndex(ref outside, 0));
            Unload(map);
        }

        [Fact]
        public void BotsFindAPathAcrossTheFloorplan()
        {
            MapRes map = Load(1);
            Vector3 from = new Vector3(-100, 32.1f, -100);
            Vector3 to = new Vector3(100, 32.1f, 100);
            Vector3 next = Vector3.Zero;
            float distance = 0;

            // A result of 1 means a path was found. From (-100, -100) to (100, 100) at floor
            // height, the distance is 481 and the next waypoint lies on the line x = 0 or z = 0,
            // at floor height 32.
            Assert.Equal(1, map.iMapFloorplan.findPath(ref from, ref to, ref distance, ref next));
            Assert.Equal(481f, distance);
            Assert.True(Math.Abs(next.X) < 0.01f || Math.Abs(next.Z) < 0.01f);
            Assert.Equal(32f, next.Y, 2);

            Vector3 near = new Vector3(-50, 32.1f, -150);
            Assert.Equal(1, map.iMapFloorplan.findPath(ref from, ref near, ref distance, ref next));
            // When the target is reached directly, the next waypoint is the target itself and
            // distance is 0.
            Assert.Equal(near, next);
            Assert.Equal(0f, distance);

            Vector3 inTheAir = new Vector3(100, 150, 100);
            // A target at y 150, far above the floor, gives 0: no path.
            Assert.Equal(0, map.iMapFloorplan.findPath(ref from, ref inTheAir, ref distance, ref next));
            Unload(map);
        }
    }
}
