/*
 * Short-lived smoke puff that EntityMissile.predictFrame spawns along a missile's path. create
 * copies the missile's angle into the puff's own angle, attaches the puff and starts a 256 ms
 * countdown. predictFrame uses that countdown for removal and calcParticleFrame uses it for
 * fading.
 */
using Microsoft.Xna.Framework;
using System;

namespace SelroBex
{
    public class EntityMissileTrail : EntityParticle
    {
        private const int PARTICLE_LIFETIME = 256;
        private const int NUM_PARTICLES = 200;
        private const float PARTICLE_SPEED = 96f;
        private const float POINT_SIZE = 4f;
        private int lifetime;

        public static void create(MapLocation location, ref Vector3 angle)
        {
            EntityMissileTrail entity = new EntityMissileTrail();

            entity.location = MapLocation.create(location, entity);
            // With no location there is no puff; the half-built entity is disposed.
            if (entity.location == null)
            {
                entity.Dispose();
                return;
            }
            entity.location.attach();
            entity.angle = angle;

            entity.lifetime = PARTICLE_LIFETIME;
            entity.updateCurrentTransformation();
            entity.flags |= Flag.NEED_CALC_ASYNC;
        }

        private EntityMissileTrail()
            : base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }

        public override int predictFrame(int ms)
        {
            // Counts down by the frame's ms and removes the puff once the count drops below zero.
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
                // Particles start within radius 4 of the local Z axis and spread up to 64 along
                // it. They drift along +Z at about 96, plus randF(32) minus 16 jitter on each
                // axis.
                float radius = clRandom.randF(4f);
                float angle = clRandom.randF((float)Math.PI * 2f);
                particles.particlePosition[i].X = (float)Math.Sin(angle) * radius;
                particles.particlePosition[i].Y = (float)Math.Cos(angle) * radius;
                particles.particlePosition[i].Z = clRandom.randF(64f);
                particles.particleSpeed[i].X = clRandom.randF(32f) - 16f;
                particles.particleSpeed[i].Y = clRandom.randF(32f) - 16f;
                particles.particleSpeed[i].Z = clRandom.randF(32f) - 16f + PARTICLE_SPEED;
            }
        }

        public override void calcParticleFrame(int ms)
        {
            int i, color;
            float deltaTime = 0.001f * ms;
            // Alpha starts at 128 rather than 255 and fades linearly: 128 ms left gives 64.
            color = 0x807fff | (((lifetime * 128) / PARTICLE_LIFETIME) << 24);
            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * deltaTime;
                particles.particleColor[i] = color;
            }
            particles.setData();
        }
    }
}
