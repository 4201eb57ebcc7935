/*
 * A 500 ms spherical burst of 1000 particles, created at a map location together with an explosion
 * sound there. Particles start at the centre, moving in random directions at up to 256 units per
 * second. Each frame they slow down in proportion to their speed and fade through the alpha byte.
 */
using System;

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
    public class EntityExplosion : EntityParticle
    {
        const int PARTICLE_LIFETIME = 500;
        const int NUM_PARTICLES = 1000;
        const float INITIAL_PARTICLE_SPEED = 256;
        const float POINT_SIZE = 10;

        int lifetime;

        public static void create(MapLocation location)
        {

            EntityExplosion particle = new EntityExplosion();
            particle.location = MapLocation.create(location, particle);
            // If no location can be made, the entity is disposed and no sound plays.
            if (particle.location == null)
            {
                particle.Dispose();
                return;
            }
            particle.location.attach();
            particle.lifetime = PARTICLE_LIFETIME;
            particle.updateCurrentTransformation();
            particle.flags |= XC_FLAG_NO_NET_FRAMES;
            Sound.playSound(Sound.SND_EXPLOSION, location.getPosition());
        }


        private EntityExplosion() :
            base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }


        /// <summary>
        /// Removes the burst once the lifetime drops below 0, that is, after just over 500 ms.
        /// </summary>
        public override int predictFrame(int ms) /* Needs mutex protection */ /* Data members needed: flags, lifetime, XC_FLAG_TIME_REMOVED */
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
            int i;

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] = new Vector3(0, 0, 0);
                // A random vector in the cube [-1,1)³, normalized to a direction and then given a
                // random speed in [0, 256).
                particles.particleSpeed[i].X = clRandom.randF(2) - 1;
                particles.particleSpeed[i].Y = clRandom.randF(2) - 1;
                particles.particleSpeed[i].Z = clRandom.randF(2) - 1;
                particles.particleSpeed[i].Normalize();
                particles.particleSpeed[i] *= clRandom.randF(INITIAL_PARTICLE_SPEED);
            }

        }


        public override void calcParticleFrame(int ms) /* Needs mutex protection */
        {
            int i, color;

            float seconds = 0.001f * ms;

            color = 0x8080ff | ((lifetime * 255 / PARTICLE_LIFETIME) << 24);
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * seconds;
                particles.particleColor[i] = color;
                // Damping of 3 per second, applied per frame. A 16 ms frame multiplies speed by
                // 0.952, so after 31 such frames (about 500 ms) about 22% of the starting speed is
                // left.
                particles.particleSpeed[i] -= particles.particleSpeed[i] * seconds * 3;
            }
            particles.setData();
        }
    }
}
