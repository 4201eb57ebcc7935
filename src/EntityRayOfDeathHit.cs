/*
 * Client-side impact effect for a ray hit, sent by the server as a position and a direction.
 * writeNetInit sends both, and fromNetInit rebuilds them and calls create. create attaches the
 * entity, stores the direction, starts a 512 ms countdown and leaves a decal. initParticles sprays
 * particles back along the reversed direction, and calcParticleFrame moves them and fades them
 * with the countdown that predictFrame also uses for removal.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class EntityRayOfDeathHit : EntityParticle
    {
        private const int PARTICLE_LIFETIME = 512;
        private const int NUM_PARTICLES = 128;
        private const float PARTICLE_SPEED = 64f;
        private const float POINT_SIZE = 4f;
        private int lifetime;
        private Vector3 direction;

        /// <summary>
        /// Uses the full-accuracy position encoding rather than the low-accuracy one, plus a
        /// low-accuracy normal for the direction; fromNetInit reads them in this order.
        /// </summary>
        public static void writeNetInit(Vector3 startPosition, Vector3 direction, Writer writer)
        {
            writer.writeBitUnsignedValue((uint)SelroBex.networkframe.entityEffectInit, numNetworkFrameBits);
            writer.writeBitUnsignedValue(23, numEntityClassBits);
            writer.writeCompactPositionVarBits(startPosition);
            writer.writeLowAccuracyNormalVectorBits(direction);
        }

        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position = reader.readCompactPositionVarBits();
            Vector3 direction = reader.readLowAccuracyNormalVectorBits();
            MapLocation location = MapLocation.createClient(ref position, game.GetMap(), null);
            if (location != null)
            {
                create(location, ref direction);
            }
        }

        public static void create(MapLocation location, ref Vector3 direction)
        {
            EntityRayOfDeathHit entity = new EntityRayOfDeathHit();

            entity.location = MapLocation.create(location, entity);
            entity.location.attach();
            entity.direction = direction;
            entity.lifetime = PARTICLE_LIFETIME;
            entity.updateCurrentTransformation();
            entity.flags |= Flag.NEED_CALC_ASYNC;
            // Also leaves a decal at the hit location.
            SelroBex.EntityDecal.create(entity.location, 4, 15000, 8f);
        }

        private EntityRayOfDeathHit()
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
                // Each particle starts in a unit cube around the hit point and is then pushed back
                // along -direction by randF(2).
                particles.particlePosition[i].X = clRandom.randF(1f) - 0.5f;
                particles.particlePosition[i].Y = clRandom.randF(1f) - 0.5f;
                particles.particlePosition[i].Z = clRandom.randF(1f) - 0.5f;
                particles.particlePosition[i] -= direction * clRandom.randF(2f);
                // Speed points back along -direction with per-axis jitter of randF(0.4) minus 0.2,
                // scaled by 64 and a random factor from randF(1), so particles leave at different
                // speeds.
                particles.particleSpeed[i].X = (-direction.X + (clRandom.randF(0.4f) - 0.2f)) * PARTICLE_SPEED * clRandom.randF(1f);
                particles.particleSpeed[i].Y = (-direction.Y + (clRandom.randF(0.4f) - 0.2f)) * PARTICLE_SPEED * clRandom.randF(1f);
                particles.particleSpeed[i].Z = (-direction.Z + (clRandom.randF(0.4f) - 0.2f)) * PARTICLE_SPEED * clRandom.randF(1f);
            }
        }

        public override void calcParticleFrame(int ms)
        {
            int i;
            int color;
            float deltaTime = 0.001f * ms;

            // Alpha fades linearly over 512 ms, so 256 ms left gives 127; the lower 24 bits stay
            // fixed.
            color = 0x807fff | (((lifetime * 255) / PARTICLE_LIFETIME) << 24);
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * deltaTime;
                particles.particleColor[i] = color;
            }
            particles.setData();
        }
    }
}
