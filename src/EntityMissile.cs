/*
 * Straight-flying missile whose path is decided by the server, with clients running their own copy
 * from the init record. On the server, create spawns it and calcFrame checks for a player hit,
 * moves it one step, and on a hit, a blocked move or expiry writes an explosion and damage and
 * removes it. calcFrame sends no per-frame delta, so a client advances the missile from its
 * initial speed alone. On the client, predictFrame moves it in 25 ms steps, drops trail puffs,
 * spins it and flickers its light. asyncCalculation builds a fixed particle spiral once under the
 * missile's lock, and drawFX draws it after that.
 */
using Microsoft.Xna.Framework;
using System;

namespace SelroBex
{
    public class EntityMissile : Entity
    {
        public const int LIFETIME = 5000;
        public const float SPEED = 1024f;
        public const int TRAILINTERVAL = 50;
        /// <summary>
        /// Client prediction step in ms; predictFrame splits each frame into steps of at most this
        /// length.
        /// </summary>
        public const int TICKINTERVAL = 25;

        private int lifetime;
        /// <summary>
        /// Client ms since the last trail puff.
        /// </summary>
        private int trailTimer;

        private Vector3 speed = new Vector3();

        private MapLight mapLight;

        /// <summary>
        /// Particles forming a fixed spiral that asyncCalculation builds once.
        /// </summary>
        private const int NUM_PARTICLES = 256;
        private const float PARTICLE_SIZE = 4f;
        EntityParticleGroup corpseParticles;
        RandomHelper clRandom;

        /// <summary>
        /// Init record: header fields, then position, a low-accuracy tilt/yaw angle and speed,
        /// which readNetFrameInit reads back in that order.
        /// </summary>
        public override int writeNetFrameInit(Writer writer)
        {
            writer.writeBitUnsignedValue((uint)SelroBex.networkframe.entityInit, numNetworkFrameBits);
            writer.writeBitUnsignedValue((ushort)this.getEntityId(), numEntityIdBits);
            writer.writeBitUnsignedValue(18, numEntityClassBits);
            writer.writeVectAsInt(this.location.getPosition());
            writer.writeLowAccuracyTiltYawAngleBits(this.angle);
            writer.writeCompactVectBits(this.speed);
            return 1;
        }

        /// <summary>
        /// Client-side build; returns null when no map location exists at the position. The flags
        /// assignment leaves EF_SIMULATED clear, so asyncCalculation will build the spiral.
        /// </summary>
        public static EntityMissile readNetFrameInit(Game game, Reader reader, short entityId)
        {
            EntityMissile missile = new EntityMissile();
            Vector3 position = reader.readVectAsInt();
            Vector3 angle = reader.readLowAccuracyTiltYawAngleBits();
            Vector3 speed = reader.readCompactVectBits();

            missile.location = MapLocation.createClient(ref position, game.GetMap(), missile);
            if (missile.location == null)
            {
                missile.Dispose();
                return null;
            }
            missile.location.attach();
            missile.angle = angle;
            missile.speed = speed;

            missile.setEntityId(entityId);
            missile.setModel(23);
            missile.mapLight = MapLight.create(missile.location, new Vector3(1f, 0.5f, 0.5f), 128f, 3, MapLight.ALWAYS_PRESENT_MAP_LIGHT_GROUP);

            missile.corpseParticles = EntityParticleGroupCollection.getInstance();
            if (missile.corpseParticles != null)
            {
                missile.corpseParticles.set(NUM_PARTICLES, PARTICLE_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);
            }

            missile.lifetime = LIFETIME;
            missile.clRandom = new RandomHelper();
            missile.updateCurrentTransformation();
            missile.flags = Flag.NEED_CALC_ASYNC;
            return missile;
        }

        /// <summary>
        /// Removes the light, then frees the particle group under the lock that asyncCalculation
        /// and drawFX also take, so neither uses the group while it is released.
        /// </summary>
        public override void Dispose()
        {
            if (this.mapLight != null)
            {
                MapLight.RemoveSceneLight(mapLight);
                mapLight = null;
            }

            System.Threading.Monitor.Enter(this);
            if (this.corpseParticles != null)
            {
                EntityParticleGroupCollection.freeInstance(corpseParticles);
                this.corpseParticles = null;
            }
            System.Threading.Monitor.Exit(this);
            base.Dispose();
        }

        /// <summary>
        /// Server-side spawn: speed comes from angle's yaw and tilt scaled to SPEED, and the start
        /// point is the weapon position moved by Weapon.nudgeToBoundingBox. The location is
        /// attached and an id assigned here.
        /// </summary>
        public static void create(EntityPlayer shootingPlayer, ref Vector3 weaponPosition, ref Vector3 angle, Writer updateWriter)
        {
            EntityMissile missile = new EntityMissile();
            missile.flags = Flag.EF_PROJECTILE;
            missile.collisionFlags = Flag.MASK_SHOT | Flag.CONTENTS_SOLID;
            missile.owner = shootingPlayer;
            missile.angle = shootingPlayer.angle;
            missile.lifetime = LIFETIME;
            missile.trailTimer = 0;
            Weapon.yawTiltRotationForProjectileDirection(angle.X, angle.Y, SPEED, ref missile.speed);
            missile.location = MapLocation.create(shootingPlayer.location, missile);
            Vector3 position = weaponPosition;
            Weapon.nudgeToBoundingBox(shootingPlayer, ref position);
            missile.location.setPosition(position);
            missile.location.attach();
            missile.assignNextUniqueEntityId();
            missile.setModel(23);
            missile.updateCurrentTransformation();
        }

        /// <summary>
        /// Server frame: first checks for a player overlapping the current position (the lookup is
        /// given owner), then moves the missile by one whole frame. Either a player hit, a nonzero
        /// moveEntity result, or a lifetime below zero writes the explosion effect and damage and
        /// removes the missile.
        /// </summary>
        public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
        {
            float deltaTimeInSeconds = ms * 0.001f;
            lifetime -= ms;
            EntityPlayer collidedPlayer = Weapon.getFirstIntersectingPlayerEntityForPosition(location, owner);

            if (collidedPlayer != null)
            {
                SelroBex.EntityExplosionCenter.writeNetInit(location.getPosition(), writer);
                WeaponExplosion.doDamage(location, owner, writer, reliableWriter);
                return EntityDefines.REMOVE_ENTITY;
            }

            Vector3 newPosition = location.getPosition() + speed * deltaTimeInSeconds;
            if (location.moveEntity(ref newPosition) != 0 || lifetime < 0)
            {
                SelroBex.EntityExplosionCenter.writeNetInit(location.getPosition(), writer);
                WeaponExplosion.doDamage(location, owner, writer, reliableWriter);
                return EntityDefines.REMOVE_ENTITY;
            }
            updateCurrentTransformation();
            return EntityDefines.STAY_ENTITY;
        }

        /// <summary>
        /// Client frame: moves in steps of at most TICKINTERVAL ms, so collision checks and trail
        /// spacing do not depend on frame length. A blocked step or expiry detaches the missile and
        /// drops its light, but the entity stays.
        /// </summary>
        public override int predictFrame(int ms)
        {
            if (!location.isAttached())
            {
                return EntityDefines.STAY_ENTITY;
            }
            float deltaTimeInSeconds;
            Vector3 newPosition = new Vector3();
            while(ms > 0)
            {
                // For example, ms = 60 runs steps of 25, 25 and 10 ms.
                int msThisTick = ms < TICKINTERVAL ? ms : TICKINTERVAL;
                ms -= msThisTick;
                deltaTimeInSeconds = msThisTick * 0.001f;
                lifetime -= msThisTick;
                newPosition = location.getPosition() + speed * deltaTimeInSeconds;
                if (location.moveEntity(ref newPosition) != 0 || lifetime < 0)
                {
                    location.detach();
                    if (mapLight != null)
                    {
                        MapLight.RemoveSceneLight(mapLight);
                        mapLight = null;
                    }
                    return EntityDefines.STAY_ENTITY;
                }
                trailTimer += msThisTick;
                // The test is strictly greater, so with full 25 ms steps the timer reads 25, 50,
                // 75: a puff every third step (75 ms), with 25 carried over.
                if (trailTimer > TRAILINTERVAL)
                {
                    SelroBex.EntityMissileTrail.create(location, ref angle);
                    trailTimer -= TRAILINTERVAL;
                }

                // Rolls the missile by 4π radians per second, which is two turns a second.
                angle.Z -= deltaTimeInSeconds * (float)Math.PI * 4f;
            }
            mapLight.setPosition(location.getPosition());
            // Flickers the light by adding randF(32) to a base range of 128 each frame.
            mapLight.setRange(128f + clRandom.randF(32f));
            updateCurrentTransformation();
            return EntityDefines.STAY_ENTITY;
        }

        /// <summary>
        /// One-time spiral build: once EF_SIMULATED is set, the check at the top returns at once.
        /// Particle d values start at 0 and rise by 0.0625 per particle.
        /// </summary>
        public override void asyncCalculation(int ms)
        {
            if ((flags & Flag.EF_SIMULATED) != 0)
            {
                return;
            }
            System.Threading.Monitor.Enter(this);
            if (corpseParticles == null)
            {
                System.Threading.Monitor.Exit(this);
                return;
            }
            float distFromCenterLerp;
            float distAdder = 0f;
            float distMultiplier = 0.0625f;
            {
                int i;
                for (i = 0; i < NUM_PARTICLES; i++)
                {
                    // Radius factor 1 - 1/(1 + d²/8) starts at 0 and approaches 1: d = 1 gives
                    // 0.111, and the last particle (d = 15.9375) gives about 0.969.
                    distFromCenterLerp = 1f - 1f / (1f + (distAdder * distAdder) * 0.125f);
                    corpseParticles.particlePosition[i] = new Vector3();
                    // Each particle turns d × π around the Z axis at up to 3 units from it, and
                    // sits 2d along Z, so the spiral runs from the origin to Z = 31.875.
                    corpseParticles.particlePosition[i].X = (float)Math.Cos(distAdder * Math.PI) * 3f * distFromCenterLerp;
                    corpseParticles.particlePosition[i].Y = (float)Math.Sin(distAdder * Math.PI) * 3f * distFromCenterLerp;
                    corpseParticles.particlePosition[i].Z = distAdder * 2f;
                    distAdder += distMultiplier;
                    // Alpha falls from 255 for the first particle to 0 for the last (255 × 1 / 256
                    // rounds down to 0).
                    corpseParticles.particleColor[i] = 0x807fff | ((byte)(0xff * (NUM_PARTICLES - i) / NUM_PARTICLES) << 24);
                }
            }
            // Set under the lock, so drawFX starts drawing only once the spiral exists.
            flags |= Flag.EF_SIMULATED;
            corpseParticles.setData();
            System.Threading.Monitor.Exit(this);
        }

        public override void draw(bool shaderUsesTextures)
        {
        }

        /// <summary>
        /// Draws only after asyncCalculation has built the spiral, and under the same lock.
        /// </summary>
        public override void drawFX()
        {
            if ((flags & Flag.EF_SIMULATED) == 0)
            {
                return;
            }
            System.Threading.Monitor.Enter(this);
            corpseParticles.draw(ref currentTransformation);
            System.Threading.Monitor.Exit(this);
        }
    }
}
