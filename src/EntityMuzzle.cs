/*
 * Shows a muzzle flash, made of a particle burst and a map light, that can follow the shooter's
 * weapon muzzle. create attaches the entity, stores the muzzle type and shooter, and adds the
 * light. initParticles picks the particle count, size, spawn pattern and colour by comparing
 * muzzleType with WeaponData.WeaponTypes values; an unmatched value sets lifetime to -1.
 * predictFrame counts down and moves the flash and light to the shooter's muzzle, and it removes
 * the light before returning REMOVE_ENTITY. calcParticleFrame advances the particles and fades
 * them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
    public class EntityMuzzle : EntityParticle
    {
        public enum MuzzleTypes { NONE = 0, PISTOL = 1, MACHINE_GUN = 2, SHOTGUN = 3, AMMO_ROCKET = 4, PASRIFLE = 5 }

        /// <summary>
        /// Milliseconds; also the divisor for the alpha fade in calcParticleFrame.
        /// </summary>
        const int PARTICLE_LIFETIME = 128;

		int lifetime;
		/// <summary>
		/// Owned by this entity; predictFrame removes it from the scene and clears it when the
		/// entity expires.
		/// </summary>
		MapLight mapLight;
		/// <summary>
		/// May be null, in which case the flash stays at its creation point and the light is not
		/// repositioned or recoloured.
		/// </summary>
		EntityPlayer shootingPlayer;
		/// <summary>
		/// Holds only the RGB part; calcParticleFrame ORs in a fading alpha byte every frame.
		/// </summary>
		int intColor;
		/// <summary>
		/// initParticles matches this against WeaponData.WeaponTypes values, not against
		/// MuzzleTypes.
		/// </summary>
		int muzzleType;

        public static void create(MapLocation location, ref Vector3 angle, int muzzleType, EntityPlayer shootingPlayer)
        {
            EntityMuzzle entity = new EntityMuzzle();
            entity.flags |= EntityDefines.ENTITY_FLAGS_CLIENT_LOCAL_ONLY;
            entity.location = MapLocation.create(location, entity);
            // If no location can be created, the entity is disposed before any attach or light
            // creation, so nothing is left in the map.
            if (entity.location == null)
            {
				entity.Dispose();
                return;
            }
            entity.location.attach();

            entity.angle = angle;
            entity.lifetime = PARTICLE_LIFETIME;
			entity.muzzleType = muzzleType;
			entity.shootingPlayer = shootingPlayer;

            entity.updateCurrentTransformation();
            entity.flags |= EntityDefines.ENTITY_FLAGS_DONT_KILL_ON_NET_UPDATE;
			if (entity.lifetime >= 0)
			{
				// predictFrame later moves this light and sets its colour to floatColor each frame
				// while a shooter is set.
				entity.mapLight = MapLight.create(entity.location, Vector3.Zero, 128, MapLight.DEFAULT_FADE_SPEED, MapLight.ALWAYS_PRESENT_MAP_LIGHT_GROUP);
			}
        }

        /// <summary>
        /// Stays zero until initParticles assigns a per-weapon colour.
        /// </summary>
        private Vector3 floatColor = new Vector3();
        /// <summary>
        /// Starts with zero particles; initParticles resizes the group with particles.set once the
        /// weapon type is known.
        /// </summary>
        private EntityMuzzle() : base(0, 1.0f, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
        {
        }

        public override int predictFrame(int ms)
        {
            lifetime -= ms;
            if (lifetime < 0)
            {
                // The light is removed before the entity reports removal, so it does not outlive
                // the flash.
                if (mapLight != null)
                {
                    MapLight.RemoveSceneLight(mapLight);
                    mapLight = null;
                }
                
                return EntityDefines.REMOVE_ENTITY;
            }
			if (shootingPlayer != null)
			{
				// Copying the shooter's current muzzle pose each frame keeps the flash attached to
				// a moving weapon.
				location.setPosition(shootingPlayer.clWeaponMuzzlePosition);
				angle = shootingPlayer.clWeaponMuzzleAngle;
				// The transformation must be rebuilt after the position and angle change, or the
				// particles would draw at the old pose.
				updateCurrentTransformation();
				if (mapLight != null)
				{
					mapLight.setPosition(location.getPosition());
					mapLight.setColor(floatColor);
				}
			}
            return EntityDefines.STAY_ENTITY;
        }
        public override void initParticles()
        {
            switch (muzzleType)
            {
                case (int)WeaponData.WeaponTypes.GUN:
                    {
                        // 20 small particles for this weapon type.
                        particles.set(20, 2.0f, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

                        for (int i = 0; i < particles.numParticles; i++)
                        {
                            // Picks a random point in a unit disc by radius and angle. Z = -2 + 2r
                            // puts points near the centre further along -Z; for example, r = 0.25
                            // gives Z = -1.5.
                            float cRadius = clRandom.randF(1.0f);
                            float angle = clRandom.randF((float)Math.PI * 2);
                            particles.particlePosition[i].X = (float)Math.Sin(angle) * cRadius;
                            particles.particlePosition[i].Y = (float)Math.Cos(angle) * cRadius;
                            particles.particlePosition[i].Z = -2 + cRadius * 2;

                            particles.particleSpeed[i].X = (clRandom.randF(1.0f) - 0.5f);
                            particles.particleSpeed[i].Y = (clRandom.randF(1.0f) - 0.5f);
                            particles.particleSpeed[i].Z = clRandom.randF(-64);
                        }
                        intColor = 0x008080FF;
                        floatColor = new Vector3(1, 0, 0);
                    }
                    break;
                case (int)WeaponData.WeaponTypes.RAPID:
                    {
                        // 320 particles, the largest count among these cases.
                        particles.set(320, 2.0f, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

                        for (int i = 0; i < particles.numParticles; i++)
                        {
                            float cRadius = clRandom.randF(1.0f);
                            float angle = clRandom.randF((float)Math.PI * 2);
                            // factor = |sin 2a|^4, which is 1 on the diagonals and 0 on the axes,
                            // giving a four-armed star. Example: a = π/8 gives sin(π/4) ≈ 0.707,
                            // so factor ≈ 0.25, sideways speed ≈ 16 and the Z term is scaled by
                            // 0.75.
                            float factor = (float)Math.Abs(Math.Sin(angle * 2));
                            factor = factor * factor * factor * factor;
                            particles.particlePosition[i].X = (float)Math.Sin(angle) * cRadius;
                            particles.particlePosition[i].Y = (float)Math.Cos(angle) * cRadius;
                            particles.particlePosition[i].Z = -4 + cRadius * 4;

                            particles.particleSpeed[i].X = (float)Math.Sin(angle) * 64 * factor;
                            particles.particleSpeed[i].Y = (float)Math.Cos(angle) * 64 * factor;
                            // The Z speed shrinks as the sideways speed grows; at factor 1 the
                            // particle moves only sideways.
                            particles.particleSpeed[i].Z = clRandom.randF(-128) * (1 - factor);
                        }
                        intColor = 0x008080FF;
                        floatColor = new Vector3(1, 0, 0);
                    }
                    break;
                case (int)WeaponData.WeaponTypes.SCATTER:
                    {
                        // 200 larger particles spawned in a disc of radius up to 2.
                        particles.set(200, 4.0f, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

                        for (int i = 0; i < particles.numParticles; i++)
                        {
                            float cRadius = clRandom.randF(2.0f);
                            float angle = clRandom.randF((float)Math.PI * 2);
                            particles.particlePosition[i].X = (float)Math.Sin(angle) * cRadius;
                            particles.particlePosition[i].Y = (float)Math.Cos(angle) * cRadius;
                            particles.particlePosition[i].Z = -4 + cRadius * 2;

                            // Subtracting 32 centres the X and Y speeds on zero; Z is shifted by a
                            // further -64.
                            particles.particleSpeed[i].X = clRandom.randF(64) - 32;
                            particles.particleSpeed[i].Y = clRandom.randF(64) - 32;
                            particles.particleSpeed[i].Z = clRandom.randF(64) - 32 - 64;
                        }
                        intColor = 0x008080FF;
                        floatColor = new Vector3(1, 0, 0);
                    }
                    break;
                case (int)WeaponData.WeaponTypes.PLASMA_CANON:
                    {
                        particles.set(300, 4.0f, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

                        for (int i = 0; i < particles.numParticles; i++)
                        {
                            float cRadius = clRandom.randF(2.0f);
                            float angle = clRandom.randF((float)Math.PI * 2);
                            particles.particlePosition[i].X = (float)Math.Sin(angle) * cRadius;
                            particles.particlePosition[i].Y = (float)Math.Cos(angle) * cRadius;
                            // Depth comes from randF rather than from the radius, unlike the other
                            // cases.
                            particles.particlePosition[i].Z = clRandom.randF(-4);

                            // Sideways speed is proportional to the spawn offset, so the ring
                            // expands outward; a particle at radius 2 moves at 64 units per
                            // second.
                            particles.particleSpeed[i].X = particles.particlePosition[i].X * 32;
                            particles.particleSpeed[i].Y = particles.particlePosition[i].Y * 32;
                            particles.particleSpeed[i].Z = clRandom.randF(-128) - 32;
                        }
                        intColor = 0x008080FF;
                        floatColor = new Vector3(1, 0, 0);
                    }
                    break;
                    case (int)WeaponData.WeaponTypes.BAZOOKA:
                    {
                        // Same spawn pattern and speeds as the SCATTER case; only floatColor
                        // differs.
                        particles.set(200, 4.0f, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

                        for (int i = 0; i < particles.numParticles; i++)
                        {
                            float cRadius = clRandom.randF(2.0f);
                            float angle = clRandom.randF((float)Math.PI * 2);
                            particles.particlePosition[i].X = (float)Math.Sin(angle) * cRadius;
                            particles.particlePosition[i].Y = (float)Math.Cos(angle) * cRadius;
                            particles.particlePosition[i].Z = -4 + cRadius * 2;

                            particles.particleSpeed[i].X = clRandom.randF(64) - 32;
                            particles.particleSpeed[i].Y = clRandom.randF(64) - 32;
                            particles.particleSpeed[i].Z = clRandom.randF(64) - 32 - 64;
                        }
                        intColor = 0x008080FF;
                        floatColor = new Vector3(1, 0.5f, 0.5f);
                    }
                    break;
                default:
                    {
                        // Any other type gets no particles, and lifetime -1 makes the next
                        // predictFrame remove the entity and its light.
                        lifetime = -1;
                        return;
                    }
            }
        }
        public override void calcParticleFrame(int ms)
        {
            int i;
            float scalar = 0.001f * ms;
            // Same fade as the other particle entities, but over 128 ms. Example: 64 ms left gives
            // an alpha of 255*64/128 = 127.
            int color = intColor | (((0xff * lifetime) / PARTICLE_LIFETIME) << 24);
            // Loops over particles.numParticles because the count depends on the weapon type
            // chosen in initParticles.
            for (i = 0; i < particles.numParticles; i++)
            {
				particles.particlePosition[i] += particles.particleSpeed[i] * scalar;
                particles.particleColor[i] = color;
            }
            particles.setData();
        }
    }
}
