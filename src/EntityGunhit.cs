/*
 * Spawns a short burst of sparks where a shot struck a surface. writeNetInit serializes the hit
 * position, shot direction and surface normal. fromNetInit reads them back in the same order,
 * resolves a map location and calls create. create reflects the shot direction off the surface to
 * get the burst velocity, plays a sound and attaches the entity. After that, predictFrame counts
 * lifetime down to removal, initParticles seeds ten particles around the origin, and
 * calcParticleFrame moves them and fades their alpha.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class EntityGunhit : EntityParticle
    {
        /// <summary>
        /// Milliseconds, because predictFrame subtracts elapsed ms from it; it is also the divisor
        /// for the alpha fade.
        /// </summary>
        public const int PARTICLE_LIFETIME = 256;
        public const int NUM_PARTICLES = 10;
        /// <summary>
        /// Used both as the magnitude of the reflected velocity and as the width of the random
        /// per-axis jitter added to it.
        /// </summary>
        public const float PARTICLE_SPEED = 64;
		private const float POINT_SIZE = 4.0f;

		int lifetime;

        public static void writeNetInit(Vector3 position, Vector3 direction, Vector3 collisionNormal, Writer writer)
        {
            // The field order written here must match the reads in fromNetInit exactly, since the
            // fields carry no tags.
            writer.writeBitUnsignedValue((uint)NetDefines.NET_INIT_ENTITIES, EntityNetDefines.NET_INIT_ENTITIES_MSG_BITS);
            writer.writeBitUnsignedValue((uint)EntityNetDefines.GUNHIT_ENTITY, EntityNetDefines.NET_INIT_ENTITIES_TYPE_BITS);

            writer.writeCompactPositionVarBits(position);
            writer.writeLowAccuracyNormalVectorBits(direction);
            writer.writeLowAccuracyNormalVectorBits(collisionNormal);
        }
        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position = reader.readCompactPositionVarBits();
            Vector3 direction = reader.readLowAccuracyNormalVectorBits();
            Vector3 collisionNormal = reader.readLowAccuracyNormalVectorBits();
            MapLocation location = MapLocation.createClient(ref position, game.GetMap(),null);
            // A position that cannot be placed in the map produces no entity and no sound.
            if (location == null)
            {
                return;
            }

            create(location, ref direction, ref collisionNormal);
        }
        public static void create(MapLocation location, ref Vector3 direction, ref Vector3 collisionNormal)
        {
            EntityGunhit entity = new EntityGunhit();
            entity.location = MapLocation.create(location, entity);
            entity.location.attach();
            entity.lifetime = PARTICLE_LIFETIME;

            // Reverse the impact direction and rotate it by half-circle aroung the terrain's normal.
            float directionComponent = Vector3.Dot(collisionNormal, direction);
            // This is the reflection d - 2(n·d)n. Example: direction (0,-1,0) hitting a floor with
            // normal (0,1,0) gives dot -1, so the result is (0,-1,0) + (0,2,0) = (0,1,0), straight
            // back up.
            entity.impactParticleSpeed = direction + collisionNormal * 2 * (-directionComponent);
            // Normalizing before scaling gives a base speed of exactly PARTICLE_SPEED, whatever
            // the length of the incoming direction.
            entity.impactParticleSpeed.Normalize();
            entity.impactParticleSpeed *= PARTICLE_SPEED;

            entity.updateCurrentTransformation();
            entity.flags |= EntityDefines.ENTITY_FLAGS_DONT_KILL_ON_NET_UPDATE;
            Sound.playSound(Sound.CONCUSSION_EXPLOSION, location.getPosition());
        }

        private Vector3 impactParticleSpeed = new Vector3();
        private EntityGunhit() : base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }

        public override int predictFrame(int ms)
        {
            lifetime -= ms;
            // The test is strictly less than zero, so a frame that lands lifetime exactly on 0
            // still keeps the entity.
            if (lifetime < 0)
            {
                return EntityDefines.REMOVE_ENTITY;
            }
            return EntityDefines.STAY_ENTITY;
        }
        public override void initParticles()
        {
            for (int i = 0; i < NUM_PARTICLES; i++)
            {
                // Subtracting 0.5 from randF(1.0f) centres each offset on zero, so the particles
                // start clustered around the origin.
                particles.particlePosition[i].X = clRandom.randF(1.0f) - 0.5f;
                particles.particlePosition[i].Y = clRandom.randF(1.0f) - 0.5f;
                particles.particlePosition[i].Z = clRandom.randF(1.0f) - 0.5f;


                // Each particle's velocity is the shared bounce velocity plus its own jitter,
                // which spreads the burst around the reflected direction.
                particles.particleSpeed[i].X = impactParticleSpeed.X + (clRandom.randF(1.0f) - 0.5f) * PARTICLE_SPEED;
                particles.particleSpeed[i].Y = impactParticleSpeed.Y + (clRandom.randF(1.0f) - 0.5f) * PARTICLE_SPEED;
                particles.particleSpeed[i].Z = impactParticleSpeed.Z + (clRandom.randF(1.0f) - 0.5f) * PARTICLE_SPEED;
            }
        }
        public override void calcParticleFrame(int ms)
        {
            int i, color;
            // Converts ms to seconds, so particle speeds are in units per second.
            float scalar = 0.001f * ms;
            // The alpha byte is scaled by remaining lifetime while the low 24 bits stay fixed.
            // Example: 256 ms left gives 255, and 128 ms left gives 255*128/256 = 127.
            color = 0x008080FF | (((255 * lifetime) / PARTICLE_LIFETIME) << 24);

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * scalar;
                particles.particleColor[i] = color;
            }
            // Copies positions and colours into the vertex array and marks them for upload on the
            // next draw.
            particles.setData();
        }
    }
}
