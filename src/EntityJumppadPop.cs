/*
 * Client-side particle puff for a jump pad: a disc of particles that shoots along a direction sent
 * by the server. writeNetInit sends the position and direction, and fromNetInit rebuilds them and
 * calls create. create attaches the entity, stores the direction, starts a 512 ms countdown and
 * plays a sound. initParticles reads the stored direction, and calcParticleFrame fades alpha from
 * the same countdown that predictFrame uses for removal.
 */
using Microsoft.Xna.Framework;
using System;

namespace SelroBex
{
    public class EntityJumppadPop : EntityParticle
    {
        private const int PARTICLE_LIFETIME = 512;
        private const int NUM_PARTICLES = 200;
        private const float POINT_SIZE = 4f;
        private int lifetime;
        private Vector3 direction;

        /// <summary>
        /// Must match fromNetInit: position then direction, after the header fields.
        /// </summary>
        public static void writeNetInit(Vector3 startPosition, Vector3 direction, Writer writer)
        {
            writer.writeBitUnsignedValue((uint)SelroBex.networkframe.entityEffectInit, numNetworkFrameBits);
            writer.writeBitUnsignedValue(28, numEntityClassBits);
            writer.writeCompactPositionVarBitsLowAccuracy(startPosition);
            writer.writeCompactVectBits(direction);
        }

        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position = reader.readCompactPositionVarBitsLowAccuracy();
            Vector3 direction = reader.readCompactVectBits();
            // No effect is created if no location exists at the position.
            MapLocation location = MapLocation.createClient(ref position, game.GetMap(), null);
            if (location != null)
            {
                create(location, direction);
            }
        }

        public static void create(MapLocation location, Vector3 direction)
        {
            EntityJumppadPop entity = new EntityJumppadPop();

            entity.location = MapLocation.create(location, entity);
            entity.location.attach();
            entity.lifetime = PARTICLE_LIFETIME;
            entity.direction = direction;
            entity.updateCurrentTransformation();
            entity.flags |= Flag.NEED_CALC_ASYNC;
            Sound.playSound(15, location.getPosition());
        }

        private EntityJumppadPop()
            : base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }

        public override int predictFrame(int ms)
        {
            lifetime -= ms;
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
                // A random point on a disc of radius below 16 in the local XZ plane, 32 units
                // below the origin.
                float angle = clRandom.randF(2f) * (float)Math.PI;
                float radius = clRandom.randF(16f);
                particles.particlePosition[i].X = (float)Math.Sin(angle) * radius;
                particles.particlePosition[i].Y = -32f;
                particles.particlePosition[i].Z = (float)Math.Cos(angle) * radius;
                // Particles near the centre move fastest: radius 4 gives 12 × direction, while a
                // particle near the rim barely moves.
                particles.particleSpeed[i] = direction * (16f - radius);
            }
        }

        public override void calcParticleFrame(int ms)
        {
            int i, color;
            float deltaTime = 0.001f * ms;

            // Alpha fades from 255 toward 0 over the 512 ms countdown; the lower bytes stay fixed.
            color = (((lifetime * 0xff) / PARTICLE_LIFETIME) << 24) | 15 << 16 | 186 << 8 | 255;
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * deltaTime;
                particles.particleColor[i] = color;
            }
            particles.setData();
        }
    }
}
