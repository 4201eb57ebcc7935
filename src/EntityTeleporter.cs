/*
 * A teleporter. The instance from load carries a target position, angles and ejection speed, and
 * calcFrame moves qualifying players onto that target. The client instance from readNetFrameInit
 * has no target but builds a cyan light and a pooled group of 400 particles that stream in toward
 * the pad. The particle group is used and freed only under Monitor on this, so asyncCalculation,
 * drawFX and Dispose never see it half-released.
 */
using System;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;

namespace SelroBex
{
    public class EntityTeleporter : Entity
    {
        private const int NUM_PARTICLES = 400;
        private const int PARTICLE_LIFETIME = 2000;
        private const float POINT_SIZE = 10;

        /// <summary>
        /// Set only by load; readNetFrameInit leaves it null.
        /// </summary>
        MapLocation teleportTargetLocation;

        Vector3 teleportTargetAngles;
        Vector3 teleportTargetEjectionSpeed;

        EntityParticleGroup particles;
        Vector3 [] particlePosition;
        MapLight mapLight;

        /// <summary>
        /// Created only in readNetFrameInit; calcParticleFrame returns before using it when there
        /// are no particles.
        /// </summary>
        RandomHelper clRandom;

        /// <summary>
        /// After the shared fields it reads three vectors in order: target position, target angles
        /// and ejection speed.
        /// </summary>
        public static EntityTeleporter load(MapRes map, ref Reader loader)
        {
            Vector3 position = new Vector3();
            EntityTeleporter clEntity = new EntityTeleporter();
            load(clEntity, map, ref loader);
            position = loader.readVect();
            clEntity.teleportTargetLocation = MapLocation.create(ref position, map, clEntity);
            clEntity.teleportTargetAngles = loader.readVect();
            clEntity.teleportTargetEjectionSpeed = loader.readVect();
            clEntity.assignNextUniqueEntityId();
            return clEntity;
        }


        /// <summary>
        /// The target location and light are released first. The particle group goes back to its
        /// pool under the lock so a concurrent draw or update cannot use it while it is freed.
        /// </summary>
        public override void Dispose()
        {
            if (teleportTargetLocation != null)
            {
                teleportTargetLocation.Dispose();
            }
            if (mapLight != null)
            {
                MapLight.RemoveSceneLight(mapLight);
                mapLight = null;
            }
            Monitor.Enter(this);
            if (particles != null)
            {
                EntityParticleGroupCollection.freeInstance(particles);
                particles = null;
            }
            Monitor.Exit(this);
            base.Dispose();
        }


        public static EntityTeleporter readNetFrameInit(Game game, Reader reader, short entityId)
        {
            EntityTeleporter clEntity = new EntityTeleporter();
            // No collision size for the client copy.
            clEntity.size = XC_COL_NONE;
            Vector3 position;
            position = reader.readVectAsInt();
            clEntity.location = MapLocation.createClient(ref position, game.GetMap(), clEntity);
            if (clEntity.location == null)
                goto error;
            clEntity.setEntityId(entityId);
            // Needs the location to exist, since init attaches it.
            clEntity.init();
            clEntity.particles = EntityParticleGroupCollection.getInstance();
            clEntity.particles.set(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);
            for (int i = 0; i < NUM_PARTICLES; i++)
            {
                // Staggers the start ages from 2000 up to 3995 ms (particle 200 starts at 3000).
                // Every particle is already due on the first calcParticleFrame, which subtracts
                // 2000 once and leaves ages 0–1995, so they respawn out of phase.
                clEntity.particles.particleLifetime[i] = PARTICLE_LIFETIME + (i * PARTICLE_LIFETIME) / NUM_PARTICLES;
            }
            clEntity.particlePosition = new Vector3[NUM_PARTICLES];
            clEntity.clRandom = new RandomHelper();
            clEntity.mapLight = MapLight.create(clEntity.location, new Vector3(0, 1, 1), 128, XC_PROJ_FIXED_POINT, MapLight.ALWAYS_PRESENT_MAP_LIGHT_GROUP);
            clEntity.flags |= XC_FLAG_NO_NET_FRAMES;
            return clEntity;

        error:
            clEntity.Dispose();
            return null;
        }


        public override int writeNetFrameInit(Writer writer)
        {
            writer.writeBitUnsignedValue(XC_NET_FRAME_INIT_ENTITY, XC_NET_FRAME_OPCODE_NUM_BITS);
            writer.writeBitUnsignedValue((ushort)getEntityId(), Entity.numEntityIdBits);
            writer.writeBitUnsignedValue(XC_ENTITY_TYPE_TELEPORTER, XC_ENTITY_TYPE_NUM_BITS);
            writer.writeVectAsInt(location.getPosition());
            return XC_OK;
        }


        public override void init()
        {
            // Model index 25 is passed as is.
            setModel(25);
            location.attach();
            updateCurrentTransformation();
        }


        /// <summary>
        /// Runs only with a target set; it relies on teleportTargetLocation, which load provides.
        /// </summary>
        public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
        {
            int i, numEntityInteractions = 0;
            Entity[] entityInteractions;
            location.getIntersectingEntities(ref collisionBBox, out numEntityInteractions, out entityInteractions);
            for (i = 0; i < numEntityInteractions; i++)
            {
                EntityPlayer player;
                player = entityInteractions[i] as EntityPlayer;
                // Only grounded players who are neither spectating nor flagged to exit are
                // teleported.
                if (player != null && (player.flags & (int)FLAGS.GROUNDED) != 0 &&
                    (player.flags & XC_FLAG_PLAYER_IS_SPECTATING) == 0 &&
                    (player.flags & XC_FLAG_PLAYER_EXIT_WHEN_POSSIBLE) == 0)
                {
                    // Detaches before the location data is overwritten and reattaches after, so
                    // the player is reattached at the target.
                    player.location.detach();
                    player.location.copyLocationDataFrom(teleportTargetLocation);
                    player.angle = teleportTargetAngles;
                    player.speed = teleportTargetEjectionSpeed;
                    player.location.attach();
                    // Clearing GROUNDED and asking for a collision check lets the player's own
                    // update settle them at the target.
                    player.flags &= ~(int)FLAGS.GROUNDED;
                    player.flags |= XC_FLAG_PLAYER_NEEDS_COLLISION_CHECK;
                    player.updateBoundingBox();
                    // One yellow pop at the pad and one at the target, both written to the
                    // unreliable writer.
                    EntityTeleportPop.writeNetInit(location.getPosition(), 0xffff00, false, writer);
                    EntityTeleportPop.writeNetInit(teleportTargetLocation.getPosition(), 0xffff00, false, writer);
                    WeaponSpawn.doDamage(player, writer, reliableWriter);
                }
            }
            // Clears the interaction array's entries so it holds no entity references after this
            // call.
            ArrayListHelper<Entity>.NullRefArray(entityInteractions);
            return (XC_OK);
        }


        /// <summary>
        /// The lock guards the particle group against Dispose and drawFX on other paths.
        /// </summary>
        public override void asyncCalculation(int ms)
        {
            Monitor.Enter(this);
            if ((this.flags & XC_FLAG_MODEL_DATA_VALID) == 0)
            {

                //  Simulate particle calculations so we don't
                //  get clumps of particles when this entity is created

                for (int i = 0; i <= PARTICLE_LIFETIME; i += 25)
                {
                    // The first call pre-runs 81 steps of 25 ms (i = 0 to 2000 inclusive), which
                    // spreads the staggered particles into a steady stream before the first real
                    // frame.
                    calcParticleFrame(25);
                }
                flags |= XC_FLAG_MODEL_DATA_VALID;
            }
            calcParticleFrame(ms);
            Monitor.Exit(this);
        }


        public override void drawFX()
        {
            Monitor.Enter(this);
            particles.draw(ref currentTransformation);
            Monitor.Exit(this);
        }


        /// <summary>
        /// Ages grow upward. When a particle reaches 2000 ms it respawns on a horizontal ring of
        /// radius 32 with Y in [-48, 48). It aims at a point within ±4 of the centre at half the
        /// offset per second, so it arrives in about 2 s, one full lifetime. Example: spawn
        /// (32,10,0) aimed at the origin moves at (-16,-5,0).
        /// </summary>
        public void calcParticleFrame(int ms) /* Needs mutex protection */
        {
            int i;
            float seconds = ms * 0.001f;

            if (particles == null)
            {
                return;
            }
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particleLifetime[i] += ms;
                particles.particlePosition[i] += particles.particleSpeed[i] * seconds;
                // A loop rather than an if, so a step longer than 2000 ms still brings the age
                // back below the lifetime.
                while (particles.particleLifetime[i] >= PARTICLE_LIFETIME)
                {
                    particles.particleLifetime[i] -= PARTICLE_LIFETIME;
                    Vector3 pos = new Vector3(clRandom.randF(32) - 16, 0, clRandom.randF(32) - 16);
                    pos.Normalize();
                    pos *= 32;
                    pos.Y = clRandom.randF(96) - 48;
                    particles.particlePosition[i] = pos;
                    Vector3 dest = new Vector3(clRandom.randF(8) - 4, clRandom.randF(8) - 4, clRandom.randF(8) - 4);
                    particles.particleSpeed[i] = dest - pos;
                    particles.particleSpeed[i] *= .5f;
                }
                // Alpha grows with age, so particles brighten as they close in: age 500 gives
                // 500*255/2000 = 63.
                particles.particleColor[i] = 0xffff00 | ((particles.particleLifetime[i] * 255 / (PARTICLE_LIFETIME)) << 24);
            }
            particles.setData();
        }
    }
}
