/*
 * Short client-side burst of particles at a position sent by the server. writeNetInit sends the
 * position, and fromNetInit turns it into a map location and calls create. create attaches the
 * entity and starts a 1000 ms countdown. predictFrame removes the entity when that countdown runs
 * out, while calcParticleFrame moves the particles and fades their alpha from the same lifetime
 * value.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
    public class EntityItemSpawnPop : EntityParticle
    {
        private const int PARTICLE_LIFETIME = 1000;
        private const int NUM_PARTICLES = 100;
        private const float INITIAL_PARTICLE_SPEED = 32f;
        private const float POINT_SIZE = 4f;
        private int lifetime;

        /// <summary>
        /// Effect record with no entity id: frame kind, class id, then a low-accuracy position.
        /// fromNetInit reads only the position, so the two header fields are not read there.
        /// </summary>
        public static void writeNetInit(Vector3 startPosition, Writer writer)
        {
            writer.writeBitUnsignedValue((uint)SelroBex.networkframe.entityEffectInit, numNetworkFrameBits);
            writer.writeBitUnsignedValue(27, numEntityClassBits);
            writer.writeCompactPositionVarBitsLowAccuracy(startPosition);
        }

        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position = reader.readCompactPositionVarBitsLowAccuracy();
            // Nothing is spawned if no location can be made at the position; create then gives the
            // entity its own location built from this one.
            MapLocation itemSpawnPointLocation = MapLocation.createClient(ref position, game.GetMap(), null);
            if (itemSpawnPointLocation != null)
            {
                create(itemSpawnPointLocation);
            }
        }

        public static void create(MapLocation location)
        {
            EntityItemSpawnPop entity = new EntityItemSpawnPop();

            entity.location = MapLocation.create(location, entity);
            entity.location.attach();
            entity.lifetime = PARTICLE_LIFETIME;
            entity.updateCurrentTransformation();
            entity.flags |= Flag.NEED_CALC_ASYNC;
        }

        private EntityItemSpawnPop()
            : base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }

        public override int predictFrame(int ms)
        {
            // Counts down by the frame's ms; the same value drives the fade in calcParticleFrame.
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
                // Start positions and speeds are both randF(32) minus 16 per axis, so both are
                // centred on the origin.
                particles.particlePosition[i] = new Vector3(
                    clRandom.randF(INITIAL_PARTICLE_SPEED) - INITIAL_PARTICLE_SPEED / 2f,
                    clRandom.randF(INITIAL_PARTICLE_SPEED) - INITIAL_PARTICLE_SPEED / 2f,
                    clRandom.randF(INITIAL_PARTICLE_SPEED) - INITIAL_PARTICLE_SPEED / 2f);
                particles.particleSpeed[i] = new Vector3(
                    clRandom.randF(INITIAL_PARTICLE_SPEED) - INITIAL_PARTICLE_SPEED / 2f,
                    clRandom.randF(INITIAL_PARTICLE_SPEED) - INITIAL_PARTICLE_SPEED / 2f,
                    clRandom.randF(INITIAL_PARTICLE_SPEED) - INITIAL_PARTICLE_SPEED / 2f);
            }
        }

        public override void calcParticleFrame(int ms)
        {
            int i, color;
            float deltaTime = 0.001f * ms;

            // One colour for every particle; only the top byte changes, fading with lifetime. For
            // example, 500 ms left gives 500 × 255 / 1000 = 127.
            color = (((lifetime * 0xff) / PARTICLE_LIFETIME) << 24) | 0 << 16 | 128 << 8 | 255;
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * deltaTime;
                particles.particleColor[i] = color;
            }
            particles.setData();
        }
    }
}
