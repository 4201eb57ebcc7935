/*
 * Tests the server-side simulation. One test starts a full single-player match and watches the
 * server's players through reflection while bots spawn, move, pick up items, fight and score.
 * Others build a Game on map 1 through OnMap and step MapRes.calcFrame with chosen millisecond
 * steps, or call the damage methods on stand-alone EntityPlayer objects. Active tests the INACTIVE
 * flag, Entities collects map entities minus those a predicate drops, and Frame supplies throwaway
 * bit-mode Writers for a frame's output.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace SelroBex.Tests
{
    [Collection("Game")]
    public class SimulationTests
    {
        readonly GameFixture fixture;

        public SimulationTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Limited by wall-clock seconds, not frames. The condition is checked before each frame,
        /// so it returns true at once if it already holds.
        /// </summary>
        bool FramesUntil(Func<bool> done, int seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    return false;
                fixture.Frames(1);
            }
            return true;
        }

        static Entity[] Entities(MapRes map, Predicate<Entity> drop)
        {
            // The array starts at length 1 and is passed by ref, so getEntities can hand back a
            // larger one; only the first n entries are valid. The predicate drops matching
            // entities, which is why the callers pass !(e is X) to keep only X.
            Entity[] list = new Entity[1];
            int n;
            map.iMapEntity.getEntities(out n, ref list, drop);
            return list.Take(n).ToArray();
        }

        static bool Active(Entity e)
        {
            // Active means the INACTIVE bit is clear.
            return (e.flags & (int)FLAGS.INACTIVE) == 0;
        }

        // Runs the map's server frames on the game thread (map loading builds vertex buffers there).
        void OnMap(Action<MapRes> play)
        {
            fixture.Run(() =>
            {
                // Set before the Game is built; Dispose in finally releases it even when play
                // throws.
                TConfiguration.mapToPlay = 1;
                Game game = new Game();
                try
                {
                    play(game.GetMap());
                }
                finally
                {
                    game.Dispose();
                }
            });
        }

        static void Frame(MapRes map, int ms)
        {
            Writer writer = new Writer();
            Writer reliable = new Writer();
            // calcFrame is given both writers already in bit mode; what it writes is discarded.
            writer.beginWriteBits();
            reliable.beginWriteBits();
            map.calcFrame(ms, writer, reliable);
        }

        [Fact]
        public void SinglePlayerMatchRunsOnTheServerThreadWithSevenBots()
        {
            // Saved and restored in finally; -1 is replaced by pad 0 for the match.
            int pad = TConfiguration.controllingPlayerGamePadIndex;
            if (pad == -1)
                TConfiguration.controllingPlayerGamePadIndex = 0;
            TConfiguration.gameType = TConfiguration.GAME_TYPE_SINGLEPLAYER;
            TConfiguration.numPlayers = 8;
            TConfiguration.mapToPlay = 2;
            GameApp.startGame(null, null);
            try
            {
                // playerEntity is private, so it is read by reflection.
                EntityPlayer[] players = (EntityPlayer[])typeof(GameServer).GetField("playerEntity", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameApp.iGameServer);
                Assert.True(FramesUntil(() => players.All(p => p != null), 20), GameApp.iGameServer.last_error_message);
                EntityPlayer[] bots = players.Where(p => p.isAIControlled).ToArray();
                Assert.Equal(7, bots.Length);
                // Bots start with a negative gamer id and inactive.
                Assert.True(bots.All(b => b.controllingGamerId < 0 && !Active(b)));

                bool[] spawned = new bool[bots.Length];
                // |= keeps a bot counted once it has been seen active, because it may die and go
                // inactive again; ToArray runs the Select for every bot on each poll before All is
                // checked.
                Assert.True(FramesUntil(() => bots.Select((b, i) => spawned[i] |= Active(b)).ToArray().All(s => s), 30));
                EntityPlayer human = players.Single(p => !p.isAIControlled);
                Assert.False(Active(human));
                fixture.Hold(Microsoft.Xna.Framework.Input.Buttons.Start);
                Assert.True(FramesUntil(() => Active(human), 20), "the Start button joins the match");
                fixture.Hold(0);
                MapRes map = bots[0].location.getMap();
                Vector3[] start = bots.Select(b => b.location.getPosition()).ToArray();
                EntityItem[] items = null;
                // The server thread changes the entity list while it is read, and getEntities can
                // then throw IndexOutOfRangeException, so the read is retried until it succeeds.
                while (items == null)
                {
                    try { items = Entities(map, e => !(e is EntityItem)).Cast<EntityItem>().ToArray(); }
                    catch (IndexOutOfRangeException) { }
                }
                Assert.NotEmpty(items);

                bool moved = false, hurt = false, taken = false, scored = false;
                FramesUntil(() =>
                {
                    for (int i = 0; i < bots.Length; i++)
                    {
                        Vector3 pos = bots[i].location.getPosition();
                        // A bot counts as moved only 64 units from its start and on the floorplan.
                        moved |= Vector3.Distance(pos, start[i]) > 64 && map.positionOnFloorplan(ref pos);
                        hurt |= bots[i].health < 100;
                        scored |= bots[i].score != 0;
                    }
                    taken |= items.Any(it => (it.flags & Define.ENTITY_FLAG_TOBEREMOVED) != 0);
                    return moved && hurt && taken && scored;
                }, 90);
                Assert.True(moved, "bots walk the floorplan");
                Assert.True(taken, "bots pick up items");
                Assert.True(hurt, "bots shoot each other");
                Assert.True(scored, "kills are scored");
                Assert.Equal("", GameApp.iGameServer.last_error_message);
            }
            finally
            {
                GameApp.terminateGame();
                TConfiguration.controllingPlayerGamePadIndex = pad;
            }
        }

        [Fact]
        public void ArmorAbsorbsDamageAndOnlyTheKillingHitCounts()
        {
            EntityPlayer victim = new EntityPlayer();
            EntityPlayer attacker = new EntityPlayer();
            Vector3 direction = Vector3.Forward;
            victim.health = 100;
            victim.armor = 100;

            Assert.Equal(0, victim.inflictDamage(attacker, 42, ref direction));
            // Health loses damage × (210 − armor) / 210 in integer math: 110 × 42 / 210 = 22,
            // giving 78. Armor loses half the damage, 21, giving 79.
            Assert.Equal(100 - 110 * 42 / 210, victim.health);
            Assert.Equal(100 - 21, victim.armor);
            Assert.Same(attacker, victim.previousAttacker);
            Assert.NotEqual(0, victim.flags & Define.ENTITY_FLAG_PREVIOUSLY_HIT);

            Assert.Equal(0, victim.inflictDamage(attacker, 100, ref direction));
            // Second hit: 131 is 210 − 79, and 13100 / 210 = 62, leaving 16; armor drops to 29.
            // The 60-point hit then kills, returns 1 and leaves both values at 0.
            Assert.Equal(78 - 131 * 100 / 210, victim.health);
            Assert.Equal(1, victim.inflictDamage(attacker, 60, ref direction));
            Assert.Equal(0, victim.armor);
            Assert.Equal(0, victim.health);
            // A further hit on the dead victim returns 0, so the kill is counted only once.
            Assert.Equal(0, victim.inflictDamage(attacker, 50, ref direction));
            victim.Dispose();
            attacker.Dispose();
        }

        [Fact]
        public void KillsScoreForTheAttackerAndSuicidesCostOne()
        {
            Writer writer = new Writer();
            writer.beginWriteBits();
            EntityPlayer a = new EntityPlayer(), b = new EntityPlayer();
            Vector3 direction = Vector3.Up;
            a.health = b.health = 10;

            // b is the victim and a the attacker, so a scores 1; a then killing itself takes the
            // score back to 0.
            Weapon.DoInflictDamage(b, a, ref direction, 50, Vector3.Zero, writer, writer);
            Assert.Equal(1, a.score);
            Weapon.DoInflictDamage(a, a, ref direction, 50, Vector3.Zero, writer, writer);
            Assert.Equal(0, a.score);

            b.health = 10;
            b.flags |= (int)FLAGS.INACTIVE;
            // An inactive player takes no damage.
            Weapon.DoInflictDamage(b, a, ref direction, 50, Vector3.Zero, writer, writer);
            Assert.Equal(10, b.health);
            a.Dispose();
            b.Dispose();
        }

        [Fact]
        public void PickedUpAmmoIsCappedAndTheItemIsTaken()
        {
            OnMap(map =>
            {
                EntityPlayer player = EntityPlayer.create(map, -1, "CPU1", null);
                Frame(map, 1);
                // A 1 ms frame and then 6100 ms lets the player spawn; the respawn test below sees
                // spawning between 4000 and 6050 ms.
                Frame(map, 6100);
                Assert.True(Active(player));
                Entity[] items = Entities(map, e => !(e is EntityItem));
                player.ammo_bullets = 90;
                player.ammo_rockets = 15;
                player.ammo_rod = 2;
                EntityItem.CreateBackpackForPlayer(player);
                // Two short frames let the backpack appear and be picked up where the player
                // stands.
                Frame(map, 1);
                Frame(map, 1);

                // The only new item is the backpack, already flagged for removal.
                Entity backpack = Entities(map, e => !(e is EntityItem)).Except(items).Single();
                Assert.NotEqual(0, backpack.flags & Define.ENTITY_FLAG_TOBEREMOVED);
                Assert.Equal(100, player.ammo_bullets);
                Assert.Equal(20, player.ammo_rockets);
                Assert.Equal(4, player.ammo_rod);
            });
        }

        [Fact]
        public void BotsSpawnWithStartEquipmentAndRespawnAfterDeath()
        {
            OnMap(map =>
            {
                EntityPlayer player = EntityPlayer.create(map, -1, "CPU1", null);
                Entity[] spawns = Entities(map, e => !(e is EntityPlayerSpawn));
                Frame(map, 1);
                int ms = 0;
                // Steps in 50 ms until active and checks that the spawn came between 4000 and 6050
                // ms.
                for (; !Active(player) && ms < 10000; ms += 50)
                    Frame(map, 50);
                Assert.InRange(ms, 4000, 6050);
                Assert.Equal(100, player.health);
                Assert.Equal(0, player.armor);
                Assert.Equal(20, player.ammo_bullets);
                Assert.Equal(3, player.svAvailableWeaponsFlag);
                Vector3 pos = player.location.getPosition();
                // Only X and Z are compared with the spawn points.
                Assert.Contains(spawns, s => Math.Abs(s.location.getPosition().X - pos.X) < 1 && Math.Abs(s.location.getPosition().Z - pos.Z) < 1);

                Entity[] items = Entities(map, e => !(e is EntityItem));
                Vector3 direction = Vector3.Up;
                // 500 damage with no attacker kills and returns 1.
                Assert.Equal(1, player.inflictDamage(null, 500, ref direction));
                Frame(map, 50);
                Assert.False(Active(player));
                Assert.NotEqual(0, player.flags & (int)FLAGS.NONSOLID);
                // Exactly one new item appears after death.
                Assert.Single(Entities(map, e => !(e is EntityItem)).Except(items));
                // Starts at 50 to count the frame run just after the kill.
                for (ms = 50; !Active(player) && ms < 10000; ms += 50)
                    Frame(map, 50);
                Assert.InRange(ms, 4000, 6050);
                Assert.Equal(100, player.health);
            });
        }

        [Fact]
        public void JumpPadThrowsTowardsItsTargetAndTheTeleporterPutsAtItsTarget()
        {
            OnMap(map =>
            {
                EntityPlayer player = EntityPlayer.create(map, -1, "CPU1", null);
                Frame(map, 1);
                Frame(map, 6100);
                // Ten 50 ms frames let the spawned player land.
                for (int i = 0; i < 10; i++)
                    Frame(map, 50);
                Assert.NotEqual(0, player.flags & (int)FLAGS.GROUNDED);

                Entity pad = Entities(map, e => !(e is EntityJumpPad)).Single();
                Vector3 from = pad.location.getPosition(), target = NetworkTests.Field<Vector3>(pad, "jumpPadTarget");
                Vector2 toward = new Vector2(target.X - from.X, target.Z - from.Z);
                player.location.setPosition(from);
                Frame(map, 20);
                // A 20 ms frame on the pad makes the player airborne, rising and moving.
                Assert.Equal(0, player.flags & (int)FLAGS.GROUNDED);
                Assert.True(player.location.getPosition().Y > from.Y && player.speed.Y > 0);
                // cos > 0.99 puts the horizontal speed within about 8° of the direction to the
                // target.
                Assert.True(Vector2.Dot(Vector2.Normalize(new Vector2(player.speed.X, player.speed.Z)), Vector2.Normalize(toward)) > 0.99f);
                for (int ms = 0; (player.flags & (int)FLAGS.GROUNDED) == 0 && ms < 5000; ms += 50)
                    Frame(map, 50);
                Vector3 landed = player.location.getPosition();
                Assert.InRange(landed.Y, 32f, 33f);
                Assert.True(new Vector2(landed.X - from.X, landed.Z - from.Z).Length() > toward.Length(), "thrown past the target");

                Entity teleporter = Entities(map, e => !(e is EntityTeleporter)).Single();
                // Zeroed so the facing check shows the teleporter itself set the angle.
                player.angle = Vector3.Zero;
                player.location.setPosition(teleporter.location.getPosition());
                Frame(map, 1);
                Assert.InRange(Vector3.Distance(player.location.getPosition(), NetworkTests.Field<MapLocation>(teleporter, "teleportTargetLocation").getPosition()), 0f, 1f);
                Assert.True(Math.Cos(player.angle.Y - NetworkTests.Field<Vector3>(teleporter, "teleportTargetAngles").Y) > 0.99, "facing the target angles");
                Assert.True(Active(player) && player.health > 0);

                // an explosion right where the player stands throws it straight up
                Writer writer = new Writer();
                writer.beginWriteBits();
                Vector3 before = player.speed;
                WeaponExplosion.doDamage(MapLocation.create(player.location, null), null, writer, writer);
                // An explosion at the player's own location adds exactly 384 upward and nothing
                // sideways.
                Assert.Equal(before + Vector3.Up * 384, player.speed);
            });
        }
    }
}
