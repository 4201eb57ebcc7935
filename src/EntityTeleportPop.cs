/*
 * Plays a ring of particles that burst outward, slow down and fall, in a colour chosen by the
 * sender. writeNetInit serializes a position, a 32-bit colour and a silent bit. fromNetInit reads
 * them back in the same order and calls create, which stores the colour and plays a sound unless
 * the effect is silent. initParticles places particles on a ring. calcParticleFrame moves them,
 * applies horizontal drag and downward acceleration, and fades alpha over one second.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class EntityTeleportPop : EntityParticle
    {
        /// <summary>
        /// Milliseconds, so the effect lasts about one second.
        /// </summary>
        const int PARTICLE_LIFETIME = 1000;
        const int NUM_PARTICLES = 200;
        const float INITIAL_PARTICLE_SPEED = 128;
		private const float POINT_SIZE = 10.0f;

		int lifetime;
		/// <summary>
		/// ORed with the fade alpha in calcParticleFrame, so any bits already set in its top byte
		/// stay set.
		/// </summary>
		int color;

        public static void writeNetInit(Vector3 startPosition, int color, bool silent, Writer writer)
        {
            writer.writeBitUnsignedValue((uint)NetDefines.NET_INIT_ENTITIES, EntityNetDefines.NET_INIT_ENTITIES_MSG_BITS);
            writer.writeBitUnsignedValue((uint)EntityNetDefines.TELEPORTPOP_ENTITY, EntityNetDefines.NET_INIT_ENTITIES_TYPE_BITS);

            writer.writeCompactPositionVarBits(startPosition);
            writer.writeBitValue(color, 32);
            // The silent flag is sent as a single bit.
            writer.writeBitUnsignedValue((uint)(silent ? 1 : 0), 1);
        }
        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 startPosition = reader.readCompactPositionVarBits();
            int color = reader.readBitValue(32);
            bool silent = reader.readBitUnsignedValue(1) != 0;
            MapLocation location = MapLocation.createClient(ref startPosition, game.GetMap(), null);
            // A position that cannot be placed in the map produces no entity.
            if (location == null)
            {
                return;
            }

            create(location, color, silent);
        }
        public static void create(MapLocation location, int color, bool isSilent)
        {
            EntityTeleportPop entity = new EntityTeleportPop();
            entity.location = MapLocation.create(location, entity);
            entity.location.attach();
            entity.lifetime = PARTICLE_LIFETIME;

            entity.updateCurrentTransformation();
            entity.flags |= EntityDefines.ENTITY_FLAGS_DONT_KILL_ON_NET_UPDATE;
            entity.color = color;
            // Silent suppresses only the sound; the particles still play.
            if (!isSilent)
            {
                Sound.playSound(Sound.SMALL_EXPLOSION, location.getPosition());
            }
            
        }

        private EntityTeleportPop() : base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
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
                // randF(2.0f)*π spans a full turn, putting each particle on a circle of radius 16
                // in the XZ plane with its height spread over a 64-unit band.
                float angle = clRandom.randF(2.0f) * (float)Math.PI;
                particles.particlePosition[i].X = (float)Math.Sin(angle) * 16;
                particles.particlePosition[i].Y = -32 + clRandom.randF(64);
                particles.particlePosition[i].Z = (float)Math.Cos(angle) * 16;

                // The horizontal speed is at most 128 * 0.2 = 25.6 per axis, centred on zero.
                particles.particleSpeed[i].X = (clRandom.randF(2.0f) - 1) * INITIAL_PARTICLE_SPEED * 0.2f;
                particles.particleSpeed[i].Y = clRandom.randF(16);
                particles.particleSpeed[i].Z = (clRandom.randF(2.0f) - 1) * INITIAL_PARTICLE_SPEED * 0.2f;
            }
        }
        public override void calcParticleFrame(int ms)
        {
            int i;
            float scalar = 0.001f * ms;
            // Example: 500 ms left gives an alpha of 255*500/1000 = 127.
            int color = this.color | (((255 * lifetime) / PARTICLE_LIFETIME) << 24);

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * scalar;
                particles.particleColor[i] = color;

                // Horizontal drag removes 3*scalar of the speed each frame; at 16 ms that is 4.8%.
                particles.particleSpeed[i].X -= particles.particleSpeed[i].X * scalar * 3;
                // Y speed drops by 128 units per second every second, so a particle starting at Y
                // speed 16 begins falling after 0.125 s.
                particles.particleSpeed[i].Y -= INITIAL_PARTICLE_SPEED * scalar;
                particles.particleSpeed[i].Z -= particles.particleSpeed[i].Z * scalar * 3;
            }
            particles.setData();
        }
    }
}
