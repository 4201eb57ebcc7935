/*
 * Creates a short blood spray where a hit lands, and sets off the hit flash on the player who was
 * struck. The sender calls writeNetInit to write an opcode, the particle type, a low-accuracy
 * position and direction, and the hit entity id. fromNetInit reads the fields from the position
 * onward, spawns the effect through create and sets hitEffectTimer on the hit player. The effect
 * then lives for PARTICLE_LIFETIME ms, counted down in predictFrame. Its eight particles fly away
 * from the damage direction in straight lines and fade through the alpha byte.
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
    public class EntityBlood2 : EntityParticle
    {
        /// <summary>
        /// Of these constants, the code shown reads only PARTICLE_RAND_SPEED, PARTICLE_LIFETIME,
        /// NUM_PARTICLES, POINT_SIZE and GRAVITY.
        /// </summary>
        const float PARTICLE_SPEED = 64;
        const float PARTICLE_RAND_SPEED = 48;
        /// <summary>
        /// Lifetime in ms; calcParticleFrame divides by it, so 768 maps to full alpha.
        /// </summary>
        const int PARTICLE_LIFETIME = 768;
        const int NUM_PARTICLES = 8;
        const float POINT_SIZE = 8;
        const float SPEED_REDUCTION = 16;
        /// <summary>
        /// Negative, so multiplying the damage direction by it sends particles back along that
        /// direction at 64 units per second.
        /// </summary>
        const float GRAVITY = -64;

        /// <summary>
        /// Remaining ms; predictFrame counts it down from PARTICLE_LIFETIME, and calcParticleFrame
        /// derives the alpha from it.
        /// </summary>
        int lifetime;
        /// <summary>
        /// Always unit length after create, or Vector3.Up when the given direction is near zero.
        /// </summary>
        Vector3 normalizedDamageDirection;
        /// <summary>
        /// A second location copied from the entity's location with no owning entity; create builds
        /// it after the owned location.
        /// </summary>
        MapLocation particleLocation;

        /// <summary>
        /// Field order and bit widths must match what fromNetInit and the dispatcher read. The id
        /// is cast to ushort, so a negative short is written as its 16-bit pattern, truncated to
        /// numEntityIdBits.
        /// </summary>
        public static void writeNetInit(Vector3 position, Vector3 damageDirection, short hitEntityId, Writer writer)
        {
            writer.writeBitUnsignedValue(EntityParticle.XC_NET_FRAME_INIT_PARTICLE, EntityParticle.XC_NET_FRAME_OPCODE_NUM_BITS);
            writer.writeBitUnsignedValue(EntityParticle.XC_PARTICLE_TYPE_BLOOD_2, EntityParticle.XC_NUM_PARTICLE_TYPE_BITS);
            writer.writeCompactPositionVarBitsLowAccuracy(position);
            writer.writeLowAccuracyNormalVectorBits(damageDirection);
            writer.writeBitUnsignedValue((ushort)(hitEntityId), Entity.numEntityIdBits);
        }

        /// <summary>
        /// Reads from the position onward, in writeNetInit's order; the opcode and type bits are
        /// not read here.
        /// </summary>
        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position;

            position = reader.readCompactPositionVarBitsLowAccuracy();
            Vector3 direction = reader.readLowAccuracyNormalVectorBits();
            short hitEntityId;
            hitEntityId = (short)(reader.readBitUnsignedValue(Entity.numEntityIdBits));

            // A null location means the position could not be placed in the map. Then no particles
            // appear, but the hit flash below still runs.
            MapLocation location = MapLocation.createClient(ref position, game.GetMap(), null);
            if (location != null)
            {
                create(location, ref direction);
            }

            //  Find the player hit and set up an blood flash to start when this 
            //  player's turn comes around in this frame

            Entity entity = game.GetMap().iMapEntityClient.findEntity(hitEntityId);
            // The id may name no entity on this client, or an entity that is not a player; both
            // cases skip the flash.
            if (entity != null)
            {
                EntityPlayer p = entity as EntityPlayer;
                if (p != null)
                {
                    // Overwrites any running timer, so repeated hits restart it at 512 instead of
                    // adding to it.
                    p.hitEffectTimer = 512;
                }
            }
        }


        /// <summary>
        /// Builds and attaches the effect at a copy of the given location, stores the unit damage
        /// direction and sets the lifetime. initParticles later uses the direction to seed the
        /// particles.
        /// </summary>
        public static void create(MapLocation location, ref Vector3 damageDirection)
        {

            EntityBlood2 particle = new EntityBlood2();
            particle.location = MapLocation.create(location, particle);
            particle.location.attach();
            particle.angle = new Vector3(0, 0, 0);
            particle.lifetime = PARTICLE_LIFETIME;
            particle.normalizedDamageDirection = damageDirection;
            // Normalizing a near-zero vector would divide by almost nothing, so lengths of 0.0001
            // or less fall back to straight up.
            if (damageDirection.Length() > 0.0001f)
            {
                particle.normalizedDamageDirection.Normalize();
            }
            else
            {
                particle.normalizedDamageDirection = Vector3.Up;
            }

            particle.particleLocation = MapLocation.create(particle.location, null);

            particle.updateCurrentTransformation();
            particle.flags |= XC_FLAG_NO_NET_FRAMES;
        }


        /// <summary>
        /// Private, so instances come only from create; passes 8 particles, point size 8, the DOT
        /// texture and the alpha technique to the base.
        /// </summary>
        private EntityBlood2() :
            base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }


        /// <summary>
        /// Example: starting at 768 with 16 ms frames, lifetime reaches exactly 0 after 48 frames
        /// and the entity stays; the 49th frame gives -16 and removes it.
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


        /// <summary>
        /// Every particle starts at the entity's local origin. Its speed is the direction times
        /// -64, plus a per-axis jitter in [-24, 24). For a damage direction of (1,0,0), X lands
        /// between -88 and -40, and Y and Z between -24 and 24.
        /// </summary>
        public override void initParticles()
        {
            int i;

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i].X = 0;
                particles.particlePosition[i].Y = 0;
                particles.particlePosition[i].Z = 0;
                particles.particleSpeed[i] = normalizedDamageDirection * GRAVITY;
                particles.particleSpeed[i].X += clRandom.randF(PARTICLE_RAND_SPEED) - 24;
                particles.particleSpeed[i].Y += clRandom.randF(PARTICLE_RAND_SPEED) - 24;
                particles.particleSpeed[i].Z += clRandom.randF(PARTICLE_RAND_SPEED) - 24;
                // Initial colour only; calcParticleFrame overwrites it every frame with the alpha
                // byte added.
                particles.particleColor[i] = 0xff00;
            }

        }


        /// <summary>
        /// Moves each particle in a straight line; speeds never change, so there is no drag or
        /// fall.
        /// </summary>
        public override void calcParticleFrame(int ms) /* Needs mutex protection */
        {
            int i;

            float seconds = 0.001f * ms;
            // Integer alpha in the top byte: lifetime 768 gives 255, lifetime 384 gives 127.
            int color = 0xff00 | ((lifetime * 255 / PARTICLE_LIFETIME) << 24);

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                particles.particlePosition[i] += particles.particleSpeed[i] * seconds;
                particles.particleColor[i] = color;

            }
            // Runs once after all particles are updated, handing the new arrays to the particle
            // group.
            particles.setData();
        }
    }
}
