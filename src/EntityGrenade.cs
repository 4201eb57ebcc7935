/*
 * Grenade projectile simulated on the server and mirrored on clients. On the server, create spawns
 * it and calcFrame runs moveGrenade each frame to apply bounces, gravity and a resting test. The
 * grenade then either explodes (writing an explosion effect and damage) when it hits an entity or
 * its lifetime runs out, or it streams a delta holding the frame's start and end positions. On the
 * client, readNetFrameInit builds the grenade from the init frame, readNetFrameDelta stores each
 * position pair, and predictFrame interpolates between them while moving the light and trail.
 * asyncCalculation and drawFX share the particle group under a lock on the grenade itself, and
 * EF_SIMULATED holds back drawing until the first warm-up pass is done.
 */
using Microsoft.Xna.Framework;
using System;

namespace SelroBex
{
    public class EntityGrenade : Entity
    {
        /// <summary>
        /// Milliseconds before the grenade explodes on the server or is detached on the client;
        /// both sides count it down by each frame's ms.
        /// </summary>
        public const int LIFETIME = 5000;
        /// <summary>
        /// Launch speed in units per second; each bounce in moveGrenade also takes 38.4 (a tenth of
        /// this) off the speed.
        /// </summary>
        public const float SPEED = 384f;
        /// <summary>
        /// Added to speed.Y per second of simulation, after the movement loop in moveGrenade.
        /// </summary>
        public const float GRAVITY = -256f;
        public const int TRAILINTERVAL = 50;

        /// <summary>
        /// Scratch bit writer reused by writeNetFrameDelta; it is reset before each use, so its
        /// contents never carry over between frames.
        /// </summary>
        private Writer deltaUpdateWriter = new Writer(200);

        private int lifetime;
        /// <summary>
        /// Client ms since the latest delta arrived; predictFrame divides it by the server frame
        /// length to interpolate.
        /// </summary>
        private int timeSinceUpdate;
        /// <summary>
        /// The two positions from the latest delta; the client interpolates from the first to the
        /// second.
        /// </summary>
        private Vector3 clPrevServerPosition;
        private Vector3 clCurrServerPosition;

        private Vector3 speed = new Vector3();
        private Vector3 angleSpeed = new Vector3();
        /// <summary>
        /// Cleared when the grenade comes to rest; moveGrenade then returns at once, so the grenade
        /// neither moves nor spins.
        /// </summary>
        private bool moving;

        /// <summary>
        /// Server position at the start of the current calcFrame, sent alongside the end position
        /// in each delta.
        /// </summary>
        private Vector3 svPreviousPosition = new Vector3();

        private MapLight mapLight;

        /// <summary>
        /// Client particle ball: each of these particles is recycled every PARTICLE_LIFETIME ms
        /// onto a sphere of GRENADE_BALL_RADIUS.
        /// </summary>
        private const int NUM_PARTICLES = 196;
        private const float PARTICLE_SIZE = 4f;
        private const int PARTICLE_LIFETIME = 512;
        private EntityParticleGroup corpseParticles;

        private const float GRENADE_BALL_RADIUS = 3f;
        EntityParticleTrail trail;
        RandomHelper clRandom;

        /// <summary>
        /// Init record: frame kind, entity id and class id, then position, angle and speed;
        /// readNetFrameInit reads the last three in the same order, so the two must change
        /// together.
        /// </summary>
        public override int writeNetFrameInit(Writer writer)
        {
            writer.writeBitUnsignedValue((uint)SelroBex.networkframe.entityInit, numNetworkFrameBits);
            writer.writeBitUnsignedValue((ushort)this.getEntityId(), numEntityIdBits);
            writer.writeBitUnsignedValue(19, numEntityClassBits);
            writer.writeVectAsInt(this.location.getPosition());
            writer.writeCompactVectBits(this.angle);
            writer.writeCompactVectBits(this.speed);
            return 1;
        }

        /// <summary>
        /// Shared by all client grenades, so each one gets a different random spin.
        /// </summary>
        static RandomHelper readNetFrameInit_random = new RandomHelper();

        /// <summary>
        /// Client-side build from an init record whose header fields are not read here; the id
        /// arrives as entityId. Returns null if no map location can be made at the position.
        /// </summary>
        public static EntityGrenade readNetFrameInit(Game game, Reader reader, short entityId)
        {
            EntityGrenade grenade = new EntityGrenade();
            Vector3 position = reader.readVectAsInt();
            Vector3 angle = reader.readCompactVectBits();
            Vector3 speed = reader.readCompactVectBits();

            grenade.location = MapLocation.createClient(ref position, game.GetMap(), grenade);
            // Both server positions start at the spawn point, so predictFrame holds the grenade
            // still until the first delta arrives.
            grenade.clPrevServerPosition = position;
            grenade.clCurrServerPosition = position;
            if (grenade.location == null)
            {
                grenade.Dispose();
                return null;
            }
            grenade.location.attach();
            grenade.angle = angle;
            grenade.speed = speed;

            grenade.setEntityId(entityId);
            grenade.setModel(22);
            grenade.lifetime = LIFETIME;

            // Each spin axis gets a random rate centred on zero, from randF(π) minus π/2.
            grenade.angleSpeed.X = readNetFrameInit_random.randF((float)Math.PI) - (float)Math.PI / 2f;
            grenade.angleSpeed.Y = readNetFrameInit_random.randF((float)Math.PI) - (float)Math.PI / 2f;
            grenade.angleSpeed.Z = readNetFrameInit_random.randF((float)Math.PI) - (float)Math.PI / 2f;
            grenade.moving = true;

            grenade.mapLight = MapLight.create(grenade.location, new Vector3(1f, 0.5f, 0.5f), 32f, 3, MapLight.ALWAYS_PRESENT_MAP_LIGHT_GROUP);

            grenade.corpseParticles = EntityParticleGroupCollection.getInstance();
            if (grenade.corpseParticles != null)
            {
                grenade.corpseParticles.set(NUM_PARTICLES, PARTICLE_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);
                for (int i = 0; i < NUM_PARTICLES; i++)
                {
                    // Staggers the starting ages from 512 up to 1021 ms (i = 195 gives 512 + 509).
                    // Because every age is at least PARTICLE_LIFETIME, the first calcParticleFrame
                    // respawns every particle, each at a different phase.
                    grenade.corpseParticles.particleLifetime[i] = PARTICLE_LIFETIME + i * PARTICLE_LIFETIME / NUM_PARTICLES;
                }
            }
            grenade.trail = EntityParticleTrail.create(grenade.location, PARTICLE_SIZE);

            grenade.clRandom = new RandomHelper();
            grenade.updateCurrentTransformation();
            // Plain assignment replaces any earlier flags, EF_SIMULATED included, so the warm-up
            // in asyncCalculation runs on the first call.
            grenade.flags = Flag.NEED_CALC_ASYNC;
            return grenade;
        }

        /// <summary>
        /// Removes the light, then frees the particle group under the same lock that
        /// asyncCalculation and drawFX take, so a particle update or draw on another thread cannot
        /// touch the group while it is released.
        /// </summary>
        public override void Dispose()
        {
            if (this.mapLight != null)
            {
                MapLight.RemoveSceneLight(mapLight);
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
        /// Server-side spawn. The speed vector comes from angle's yaw and tilt scaled to SPEED, and
        /// the start point is the weapon position moved by Weapon.nudgeToBoundingBox. Attaching the
        /// location and assigning an id happen here.
        /// </summary>
        public static void create(EntityPlayer shootingPlayer, ref Vector3 weaponPosition, ref Vector3 angle, Writer updateWriter)
        {
            EntityGrenade grenade = new EntityGrenade();
            grenade.flags = Flag.EF_PROJECTILE;
            grenade.collisionFlags = Flag.MASK_SHOT | Flag.CONTENTS_SOLID;
            grenade.owner = shootingPlayer;
            grenade.angle = shootingPlayer.angle;
            grenade.lifetime = LIFETIME;
            Weapon.yawTiltRotationForProjectileDirection(angle.X, angle.Y, SPEED, ref grenade.speed);
            grenade.location = MapLocation.create(shootingPlayer.location, grenade);
            Vector3 position = weaponPosition;
            Weapon.nudgeToBoundingBox(shootingPlayer, ref position);
            grenade.location.setPosition(position);
            grenade.location.attach();
            grenade.assignNextUniqueEntityId();
            grenade.setModel(0);
            grenade.updateCurrentTransformation();
            grenade.moving = true;
        }

        /// <summary>
        /// Advances the grenade by speed × deltaTime, splitting the move at each surface hit. Each
        /// pass aims the whole remaining distance along the current speed direction, and
        /// translationLeft shrinks by the distance actually covered plus 0.0001, so a blocked pass
        /// still counts down toward the loop's end.
        /// </summary>
        private void moveGrenade(float deltaTimeInSeconds)
        {
            Vector3 newPosition = new Vector3();
            Vector3 clipNormal = new Vector3();
            Entity hitEntity = null;
            int collisionStatus;
            if (!moving)
            {
                return;
            }
            // Spin is applied once per call, before the movement loop, and bounces do not change
            // it.
            angle += angleSpeed * deltaTimeInSeconds;
            Vector3 translation = speed * deltaTimeInSeconds;
            float translationLeft = translation.Length();
            // Speed magnitude at the start of this call. Each bounce lowers it by 38.4, floored at
            // zero, and the reflected speed is rescaled to it.
            float speedLeft = speed.Length();
            while (translationLeft > 0.0001f)
            {
                if (speed.Length() < 0.0001f)
                {
                    break;
                }
                Vector3 step = speed;
                step.Normalize();
                step *= translationLeft;
                newPosition = location.getPosition() + step;
                Vector3 oldPosition = location.getPosition();
                collisionStatus = location.moveEntity(ref newPosition);
                translationLeft -= (oldPosition - location.getPosition()).Length() + 0.0001f;
                // Hitting an entity ends the move at once and skips gravity; calcFrame checks the
                // same field and explodes the grenade.
                if (collidedWithEntity != null)
                {
                    return;
                }
                if (collisionStatus != 0)
                {
                    // Reflection that removes 1.5 times the normal component, so for a unit normal
                    // the normal part flips and halves. Falling at Y = -100 onto a floor with
                    // normal (0,1,0) gives dot = -100 and speed.Y = -100 + 150 = 50.
                    float dotProd = Vector3.Dot(speed, collisionNormal);
                    speed += collisionNormal * (1.5f * -dotProd);
                    if (speed.Length() < 0.0001f)
                    {
                        break;
                    }
                    speedLeft -= 38.4f;
                    if (speedLeft < 0f)
                    {
                        speedLeft = 0f;
                    }
                    // Keeps the reflected direction but resets its length to speedLeft: a call
                    // that starts at speed 200 leaves the first bounce at 161.6.
                    speed.Normalize();
                    speed *= speedLeft;
                }

                // Probe point 2 units straight down, to test whether the grenade sits on
                // something.
                newPosition = location.getPosition();
                newPosition.Y = newPosition.Y - 2f;

                if (location.castLine(ref newPosition, 0, 1, ref clipNormal, out hitEntity, null) != MapLocation.CASTLINE_RESULT_LINE_NOT_INTERSECTED)
                {
                    Vector3 flatSpeed = speed;
                    flatSpeed.Y = 0f;
                    // Stops only when something is below, the horizontal speed is under 76.8, and
                    // the vertical speed is between -51.2 and about zero. On stopping, speed and
                    // spin are zeroed and moving is cleared.
                    if (flatSpeed.Length() < 76.8f && speed.Y < 0.0001f && speed.Y > -51.2f)
                    {
                        angleSpeed = new Vector3(0f, 0f, 0f);
                        speed = new Vector3(0f, 0f, 0f);
                        moving = false;
                        break;
                    }
                }
            }

            // Gravity is applied after the move, so it affects the next step. It also runs on the
            // step where the grenade comes to rest, leaving speed.Y at GRAVITY × deltaTime, but
            // later calls return early.
            speed.Y += GRAVITY * deltaTimeInSeconds;
        }

        /// <summary>
        /// Delta record: the header goes straight to writer, then the previous and current
        /// positions are packed into the scratch bit writer and copied across. readNetFrameDelta
        /// reads the two positions in that order.
        /// </summary>
        int writeNetFrameDelta(Writer writer)
        {
            writer.writeBitUnsignedValue((uint)SelroBex.networkframe.entityDelta, numNetworkFrameBits);
            writer.writeBitUnsignedValue((ushort)this.getEntityId(), numEntityIdBits);
            deltaUpdateWriter.reset();
            deltaUpdateWriter.beginWriteBits();
            deltaUpdateWriter.writeCompactPositionVarBitsLowAccuracy(svPreviousPosition);
            deltaUpdateWriter.writeCompactPositionVarBitsLowAccuracy(location.getPosition());
            deltaUpdateWriter.WriteBitsToWriter(writer);
            deltaUpdateWriter.finishWriteBits();
            return 1;
        }

        public override int readNetFrameDelta(Reader reader)
        {
            // The client keeps the pair and restarts interpolation from the first position.
            clPrevServerPosition = reader.readCompactPositionVarBitsLowAccuracy();
            clCurrServerPosition = reader.readCompactPositionVarBitsLowAccuracy();
            timeSinceUpdate = 0;
            return 1;
        }

        /// <summary>
        /// Server frame: counts down lifetime, records the start position, moves, then either
        /// explodes or sends the delta. Only an entity hit or a lifetime below zero triggers the
        /// explosion; bouncing off map surfaces does not. The explosion writes the effect and
        /// damage and removes the entity, so no delta follows that frame.
        /// </summary>
        public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
        {
            float deltaTimeInSeconds = ms * 0.001f;
            lifetime -= ms;
            // Must come before moveGrenade so the delta carries this frame's start point.
            svPreviousPosition = location.getPosition();
            moveGrenade(deltaTimeInSeconds);
            if (collidedWithEntity != null || lifetime < 0)
            {
                SelroBex.EntityExplosionCenter.writeNetInit(location.getPosition(), writer);
                WeaponExplosion.doDamage(location, owner, writer, reliableWriter);
                return EntityDefines.REMOVE_ENTITY;
            }
            updateCurrentTransformation();
            writeNetFrameDelta(writer);
            return EntityDefines.STAY_ENTITY;
        }

        /// <summary>
        /// Client frame: interpolates between the last two server positions and moves the light and
        /// trail along with it.
        /// </summary>
        public override int predictFrame(int ms)
        {
            // Once detached, only the light is dropped and the entity stays.
            if (!location.isAttached())
            {
                if (mapLight != null)
                {
                    MapLight.RemoveSceneLight(mapLight);
                    mapLight = null;
                }
                return EntityDefines.STAY_ENTITY;
            }

            // When the client countdown runs out, the grenade is detached and its light removed,
            // but STAY_ENTITY keeps the entity object.
            lifetime -= ms;
            if (lifetime < 0)
            {
                location.detach();
                if (mapLight != null)
                {
                    MapLight.RemoveSceneLight(mapLight);
                    mapLight = null;
                }
                return EntityDefines.STAY_ENTITY;
            }
            timeSinceUpdate += ms;
            Vector3 prevPosition = location.getPosition();
            if (timeSinceUpdate < Common.serverFrameMs)
            {
                // Fraction of a server frame elapsed: with a 50 ms server frame and 20 ms since
                // the delta, the grenade sits 40% of the way from clPrevServerPosition to
                // clCurrServerPosition.
                float lerpAmount = ((float)timeSinceUpdate) / ((float)Common.serverFrameMs);
                Vector3 lerpedPosition = clPrevServerPosition + (clCurrServerPosition - clPrevServerPosition) * lerpAmount;
                location.setPosition(lerpedPosition);
            }
            else
            {
                // After a full server frame with no new delta, the grenade holds at the latest
                // server position instead of extrapolating.
                location.setPosition(clCurrServerPosition);
            }
            if (mapLight != null)
            {
                mapLight.setPosition(location.getPosition());
            }
            if (trail != null)
            {
                // Adds a trail segment from the position before this update to the new one.
                trail.addBlipStep(prevPosition, location.getPosition());
            }
            updateCurrentTransformation();
            return EntityDefines.STAY_ENTITY;
        }

        /// <summary>
        /// Moves each particle by its speed, respawns any whose age reaches PARTICLE_LIFETIME, and
        /// sets each alpha from its age. Positions are local; drawFX draws them with the grenade's
        /// transformation.
        /// </summary>
        public void calcParticleFrame(int ms)
        {
            const float TRAIL_SPREAD_VARIANCE = 6f * 0.0625f;
            const float TRAIL_SPREAD = TRAIL_SPREAD_VARIANCE / 2f;

            int i;
            float deltaTimeInSeconds = ms * 0.001f;
            if (corpseParticles == null)
            {
                return;
            }
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                corpseParticles.particleLifetime[i] += ms;
                corpseParticles.particlePosition[i] += corpseParticles.particleSpeed[i] * deltaTimeInSeconds;

                // A while rather than an if, so a frame longer than 512 ms still leaves the age
                // below PARTICLE_LIFETIME. Rotating Vector3.Forward yields a unit vector, so every
                // respawn point lies exactly 3 units from the centre.
                while (corpseParticles.particleLifetime[i] >= PARTICLE_LIFETIME)
                {
                    const float TWO_PI = (float)Math.PI * 2f;
                    corpseParticles.particleLifetime[i] -= PARTICLE_LIFETIME;
                    Vector3 unitVect = Vector3.Transform(Vector3.Forward,
                        Matrix.CreateFromYawPitchRoll(clRandom.randF(TWO_PI), clRandom.randF(TWO_PI), clRandom.randF(TWO_PI)));
                    corpseParticles.particlePosition[i] = unitVect * GRENADE_BALL_RADIUS;
                    Vector3 slightlyOffset = new Vector3(
                        clRandom.randF(TRAIL_SPREAD_VARIANCE) - TRAIL_SPREAD,
                        clRandom.randF(TRAIL_SPREAD_VARIANCE) - TRAIL_SPREAD,
                        clRandom.randF(TRAIL_SPREAD_VARIANCE) - TRAIL_SPREAD);
                    // Velocity points inward (the negated unit vector) plus a small per-axis
                    // offset of randF(0.375) minus 0.1875. Scaling by 1000/512 ≈ 1.95 makes a
                    // particle drift about one unit inward over its 512 ms life.
                    corpseParticles.particleSpeed[i] = slightlyOffset - unitVect;
                    corpseParticles.particleSpeed[i] *= 1f / PARTICLE_LIFETIME * 1000f;
                }

                // The alpha byte grows with age: 0 just after respawn and 127 at 256 ms. The low
                // 24 bits are a fixed colour.
                corpseParticles.particleColor[i] = (0x807fff | (((corpseParticles.particleLifetime[i] * 0xff) / PARTICLE_LIFETIME) << 24));
            }

            corpseParticles.setData();
        }

        /// <summary>
        /// Runs under the grenade's lock. The first call steps the particles 21 times by 25 ms (525
        /// ms, just over one particle lifetime) before setting EF_SIMULATED, which drawFX waits
        /// for.
        /// </summary>
        public override void asyncCalculation(int ms)
        {
            //first frame we fake particle calcFrame's so animation doesn't "start paused"
            System.Threading.Monitor.Enter(this);
            if ((flags & Flag.EF_SIMULATED) == 0)
            {
                for (int i = 0; i <= PARTICLE_LIFETIME; i += 25)
                {
                    calcParticleFrame(25);
                }
                flags |= Flag.EF_SIMULATED;
            }

            calcParticleFrame(ms);
            System.Threading.Monitor.Exit(this);
        }

        /// <summary>
        /// This override draws nothing; the particle ball is drawn in drawFX.
        /// </summary>
        public override void draw(bool shaderUsesTextures)
        {
        }

        /// <summary>
        /// Skips drawing until asyncCalculation has set EF_SIMULATED, then draws under the same
        /// lock so the particles are never drawn mid-update.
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
