/*
 * Draws a line of blue sparks from a start point to a destination. writeNetInit sends both points
 * at full compact precision. fromNetInit walks the line in 16-unit steps and creates one spark
 * entity at each step whose position the map location accepts. Each entity carries the 16-unit
 * step vector, spreads its 40 particles along it and moves them along it, fading over 512 ms.
 */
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
    public class EntityBlueSpark : EntityParticle
    {
        const int PARTICLE_LIFETIME = 512;
        const int NUM_PARTICLES = 40;
        const float POINT_SIZE = 4;

        int lifetime;
        /// <summary>
        /// The 16-unit step vector along the line; it serves as both the spread of the particles
        /// and their velocity in units per second.
        /// </summary>
        Vector3 speed;

        public static void writeNetInit(Vector3 startPosition, Vector3 destinationPosition, Writer writer)
        {
            writer.writeBitUnsignedValue(EntityParticle.XC_NET_FRAME_INIT_PARTICLE, EntityParticle.XC_NET_FRAME_OPCODE_NUM_BITS);
            writer.writeBitUnsignedValue(EntityParticle.XC_PARTICLE_TYPE_BLUE_SPARK, EntityParticle.XC_NUM_PARTICLE_TYPE_BITS);
            writer.writeCompactPositionVarBits(startPosition);
            writer.writeCompactPositionVarBits(destinationPosition);
        }

        /// <summary>
        /// Reads the two points in writeNetInit's order; the opcode and type bits are not read
        /// here.
        /// </summary>
        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position1, position2, speed;
            MapLocation location;

            position1 = reader.readCompactPositionVarBits();
            position2 = reader.readCompactPositionVarBits();
            location = MapLocation.createClient(ref position1, game.GetMap(), null);
            // If the start point cannot be placed in the map, the whole trail is dropped.
            if (location == null)
            {
                return;
            }
            // Scales the direction to length 16. Example: start (0,0,0) and end (0,0,100) give
            // length 100 and a step of (0,0,16). The loop then runs at distances 0, 16, …, 96,
            // which gives up to 7 sparks.
            speed = position2 - position1;
            float vectorLength = speed.Length();
            float distanceTraveled = 0;
            speed *= 16 / vectorLength;

            Vector3 currentPosition = location.getPosition();
            // Caps the walk at XC_WORLD_DIMENSIONS, which bounds the number of sparks however far
            // apart the points are. When the points coincide, the length is 0 and the loop body
            // never runs.
            if (vectorLength>XC_WORLD_DIMENSIONS) { vectorLength = XC_WORLD_DIMENSIONS; }
            for (; distanceTraveled < vectorLength; distanceTraveled += 16)
            {
                // The same location object is moved for each step; a nonzero return is treated as
                // success. Steps that fail get no spark, but the walk goes on to the next one.
                if (location.setPosition(currentPosition) != 0)
                {
                    create(location, ref speed);
                }
                currentPosition += speed;
            }
        }


        /// <summary>
        /// Each spark copies the moved location into its own attached location, so the shared
        /// walker can keep moving afterwards.
        /// </summary>
        private static void create(MapLocation location, ref Vector3 speed)
        {

            EntityBlueSpark particle = new EntityBlueSpark();
            particle.location = MapLocation.create(location, particle);
            particle.location.attach();
            particle.lifetime = PARTICLE_LIFETIME;
            particle.speed = speed;
            particle.updateCurrentTransformation();
            particle.flags |= XC_FLAG_NO_NET_FRAMES;
        }


        private EntityBlueSpark() :
            base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }


        public override int predictFrame(int ms) /* Needs mutex protection */ /* Data members needed: flags, lifetime, XC_FLAG_TIME_REMOVED */
        {
            lifetime -= ms;
            if (lifetime < 0)
            {
                return EntityDefines.REMOVE_ENTITY;
            }
            return EntityDefines.STAY_ENTITY;
        }


        /// <summary>
        /// n in [0,1) places each particle somewhere along the 16-unit step, with jitter in [-2, 2)
        /// per axis, so neighbouring sparks together fill the line.
        /// </summary>
        public override void initParticles()
        {
            int i;

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                float n = clRandom.randF(1);
                particles.particlePosition[i] = speed;
                particles.particlePosition[i] *= n;
                particles.particlePosition[i].X += clRandom.randF(4) - 2;
                particles.particlePosition[i].Y += clRandom.randF(4) - 2;
                particles.particlePosition[i].Z += clRandom.randF(4) - 2;

                // All particles share the step vector as their velocity, so the whole cloud drifts
                // 16 units per second along the line.
                particles.particleSpeed[i] = speed;
            }

        }


        public override void calcParticleFrame(int ms) /* Needs mutex protection */
        {
            int i, color;
            float seconds = 0.001f * ms;
            // Fixed low 24 bits with an alpha of lifetime*255/512, for example 127 at 256 ms left.
            color = 0x8080ff | ((lifetime * 255 / PARTICLE_LIFETIME) << 24);

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * seconds;
                particles.particleColor[i] = color;

            }
            particles.setData();
        }
    }
}
