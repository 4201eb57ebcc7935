/*
 * Client side of a network-triggered explosion. writeNetInit sends only a position. fromNetInit
 * builds the centre effect with a reddish flickering light, an EntityExplosion burst at the same
 * spot, and a 64-size scorch decal lasting 15000 ms. predictFrame shrinks the light's range as
 * life runs out, then removes the light and detaches. Dispose also removes the light if it is
 * still there, and both paths null the field so it is removed once.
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
    public class EntityExplosionCenter : EntityParticle
    {
        /// <summary>
        /// predictFrame sets the light range to lifetime/500 × 128 plus a flicker in [0, 32): about
        /// 128–160 at the start and 64–96 at 250 ms left.
        /// </summary>
        const float LIGHT_RADIUS = 256;
        const float PARTICLE_SPEED = 16;
        const int NUM_PARTICLES = 200;
        const int PARTICLE_LIFETIME = 500;
        const float POINT_SIZE = 10;

        int lifetime;
        /// <summary>
        /// The scene light for this effect; null once it has been removed.
        /// </summary>
        MapLight mapLight;

        public static void writeNetInit(Vector3 position, Writer writer)
        {
            writer.writeBitUnsignedValue(EntityParticle.XC_NET_FRAME_INIT_PARTICLE, EntityParticle.XC_NET_FRAME_OPCODE_NUM_BITS);
            writer.writeBitUnsignedValue(EntityParticle.XC_PARTICLE_TYPE_EXPLOSION_CENTER, EntityParticle.XC_NUM_PARTICLE_TYPE_BITS);
            writer.writeCompactPositionVarBits(position);
        }

        /// <summary>
        /// Reads the position written by writeNetInit; the opcode and type bits are not read here.
        /// </summary>
        public static void fromNetInit(Game game, Reader reader)
        {
            Vector3 position;

            position = reader.readCompactPositionVarBits();

            EntityExplosionCenter particle = new EntityExplosionCenter();
            particle.location = MapLocation.createClient(ref position, game.GetMap(), particle);
            // Disposes the unused entity when the position cannot be placed; no light, burst or
            // decal is made.
            if (particle.location == null)
            {
                particle.Dispose();
                return;
            }
            particle.lifetime = PARTICLE_LIFETIME;
            particle.location.attach();
            particle.mapLight = MapLight.create(particle.location, new Vector3(1, .5f, .5f), 128, XC_PROJ_FIXED_POINT, MapLight.ALWAYS_PRESENT_MAP_LIGHT_GROUP);
            particle.updateCurrentTransformation();
            particle.flags |= XC_FLAG_NO_NET_FRAMES;
            // The burst and the decal each copy this location into their own, so they outlive this
            // entity on their own lifetimes.
            EntityExplosion.create(particle.location);

            EntityDecal.create(particle.location,ResParticleTexture.SCORCH_MARK_CORRECT_ASPECT_RATIO, 15000, 64);

        }


        private EntityExplosionCenter() :
            base(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }

        /// <summary>
        /// Null check and reset make this safe to run after predictFrame has already removed the
        /// light.
        /// </summary>
        public override void Dispose() {
            if (mapLight !=null){
                MapLight.RemoveSceneLight(mapLight);
                mapLight = null;
            }
            base.Dispose();
        }

        public override int predictFrame(int ms) /* Needs mutex protection */ /* Data members needed: flags, lifetime, XC_FLAG_TIME_REMOVED */
        {
            // If the location was detached elsewhere, the entity goes away and leaves the light to
            // Dispose.
            if (!location.isAttached())
            {
                return EntityDefines.REMOVE_ENTITY;
            }
            lifetime -= ms;
            if (lifetime < 0)
            {
                if (mapLight != null)
                {
                    MapLight.RemoveSceneLight(mapLight);
                    mapLight = null;
                }
                // Removes the light before detaching, so it does not outlast the effect.
                location.detach();
                return EntityDefines.REMOVE_ENTITY;
            }
            mapLight.setRange(lifetime / (float)PARTICLE_LIFETIME * (LIGHT_RADIUS / 2) + clRandom.randF(LIGHT_RADIUS / 8));

            return EntityDefines.STAY_ENTITY;
        }


        public override void initParticles()
        {
            int i;

            // Seeds particles only for a client location; otherwise the particle arrays are left
            // as they are.
            if (!location.isClientLocation())
            {
                return;
            }

            for (i = 0; i < NUM_PARTICLES; i++)
            {
                // Positions in a cube ±8 around the centre and speeds in [-16, 16) per axis.
                particles.particlePosition[i] = new Vector3(clRandom.randF(2) - 1, clRandom.randF(2) - 1, clRandom.randF(2) - 1);
                particles.particlePosition[i] *= 8;
                particles.particleSpeed[i].X = (clRandom.randF(2) - 1) * PARTICLE_SPEED;
                particles.particleSpeed[i].Y = (clRandom.randF(2) - 1) * PARTICLE_SPEED;
                particles.particleSpeed[i].Z = (clRandom.randF(2) - 1) * PARTICLE_SPEED;
            }

        }


        public override void calcParticleFrame(int ms) /* Needs mutex protection */
        {
            int i, color;

            float seconds = 0.001f * ms;

            // Alpha falls from 255 to 0 with the remaining life, over a fixed low 24-bit colour.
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
