/*
 * Fading particle trail behind a projectile, holding up to 32 segments that each live
 * PARTICLE_LIFETIME ms. addBlipStep fills a free slot. calcParticleFrame, run through
 * asyncCalculation, ages the segments, scatters particles along the live ones and records their
 * bounding box. predictFrame recentres the location on that box and returns 0 once no segment is
 * alive. A lock on the entity keeps the segment array consistent between these callers.
 */
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
	public class EntityParticleTrail : EntityParticle
	{
		public const int PARTICLE_LIFETIME = 256;
		private const int NUM_BLIP_STEPS = 32;

		/// <summary>
		/// One segment; a lifetime below 0 marks a free slot.
		/// </summary>
		private struct ParticleTrailStep
		{
			public Vector3 startPosition;
			public Vector3 endPosition;
			public int lifetime;
		}
		private ParticleTrailStep[] blipStep;
		
		private float particleSize = 2.0f;

		private Vector3 minPosition = Vector3.Zero;
		private Vector3 maxPosition = Vector3.Zero;

		/// <summary>
		/// Disposes the partial object and returns null if the location cannot be created or
		/// placed.
		/// </summary>
		public static EntityParticleTrail create(MapLocation startLocation, float particleSize)
		{
			EntityParticleTrail particle = new EntityParticleTrail();
			
			particle.location = MapLocation.create(startLocation, particle);
			
			if (particle.location == null)
			{
				particle.Dispose();
				return null;
			}
			
			particle.location.attach();
			
			if (particle.location.setPosition(startLocation.getPosition()) == 0)
			{
				particle.Dispose();
				return null;
			}
			
			particle.particleSize = particleSize;

			particle.blipStep = new ParticleTrailStep[EntityParticleTrail.NUM_BLIP_STEPS];
			for (int i = 0; i < NUM_BLIP_STEPS; i++)
			{
				particle.blipStep[i].lifetime = -1;
			}
			
			particle.minPosition = startLocation.getPosition();
			particle.maxPosition = particle.minPosition;
			
			// A zero-length first segment keeps the trail alive from the start, before any
			// movement is added.
			particle.addBlipStep(particle.minPosition, particle.maxPosition);
			
			particle.updateCurrentTransformation();
			
			particle.flags |= Flag.EF_DRAW_TRANSPARENT;
			
			return particle;
		}
		
		private EntityParticleTrail()
			: base(NUM_BLIP_STEPS * 32, 2.0f, ParticleTextureImageDefines.DOT, ShaderTechniques.PARTICLE_ALPHA_AMBIEN)
		{}

		public void addBlipStep(Vector3 startPosition, Vector3 endPosition)
		{
			Monitor.Enter(this);
			// The first free slot is used; if all 32 are live, the step is dropped.
			for (int i = 0; i < NUM_BLIP_STEPS; i++)
			{
				if (blipStep[i].lifetime < 0)
				{
					blipStep[i].startPosition = startPosition;
					blipStep[i].endPosition = endPosition;
					blipStep[i].lifetime = PARTICLE_LIFETIME;
					Monitor.Exit(this);
					return;
				}
			}
			Monitor.Exit(this);
		}

		public override int predictFrame(int ms)
		{
			int i;
			bool anyAlive = false;
			
			Monitor.Enter(this);
			
			for (i = 0; i < NUM_BLIP_STEPS; i++)
			{
				// Any segment with a lifetime of 0 or more keeps the trail alive.
				if (blipStep[i].lifetime >= 0)
				{
					anyAlive = true;
				}
			}

			// Moves the location to the centre of the box from the last calcParticleFrame, and
			// grows the visibility box by 1 unit each way.
			Vector3 position = (minPosition + maxPosition) * 0.5f;
			if (location.setPosition(position) != 0)
			{
				visibilityBBox.min = minPosition - Vector3.One;
				visibilityBBox.max = maxPosition + Vector3.One;
				updateCurrentTransformation();
			}
			
			Monitor.Exit(this);
			
			if (!anyAlive)
			{
				return 0;
			}
			
			return 1;
		}
		
		
		public override void initParticles()
		{
		}
		
		public override void calcParticleFrame(int ms)
		{
			int i, j;
			int nParticles = 0;
			
			// The box restarts at the current location each frame, and particles are stored
			// relative to origin because drawing applies currentTransformation, which translates
			// to the location.
			minPosition = location.getPosition();
			maxPosition = minPosition;
			
			Vector3 origin = location.getPosition();
			
			for (i = 0; i < NUM_BLIP_STEPS; i++)
			{
				// Every slot is aged, free ones included; free slots just move further below zero.
				blipStep[i].lifetime -= ms;
				if (blipStep[i].lifetime > 0)
				{
					minPosition = Vector3.Min(minPosition, blipStep[i].startPosition);
					minPosition = Vector3.Min(minPosition, blipStep[i].endPosition);
					maxPosition = Vector3.Max(maxPosition, blipStep[i].startPosition);
					maxPosition = Vector3.Max(maxPosition, blipStep[i].endPosition);
					
					Vector3 delta = blipStep[i].endPosition - blipStep[i].startPosition;
					int nStep = 0;
					// One particle per quarter of the particle size: with particleSize 2, a
					// 10-unit segment gets 10 / 0.5 = 20 particles, and segments shorter than that
					// spacing get none.
					nStep = (int)(delta.Length() / (particleSize * 0.25f));
					if (nStep != 0)
					{
						// Keeps the total within the 1024-particle group, and the loop stops once
						// it is full.
						if (nParticles + nStep > 32 * 32)
						{
							nStep = 32 * 32 - nParticles;
						}
						Vector3 startPosition = blipStep[i].startPosition;
						for(j = 0; j < nStep; j++)
						{
							float f = ((float)j)/((float)nStep);
							particles.particlePosition[nParticles + j] = startPosition + delta * f - origin;
							particles.particlePosition[nParticles + j].X += clRandom.randF(particleSize) - particleSize * 0.5f;
							particles.particlePosition[nParticles + j].Y += clRandom.randF(particleSize) - particleSize * 0.5f;
							particles.particlePosition[nParticles + j].Z += clRandom.randF(particleSize) - particleSize * 0.5f;
						}
						// Alpha in the top byte fades with the remaining life, e.g. lifetime 128
						// gives 128 * 255 / 256 = 127; the low 24 bits are a fixed colour.
						int argbColor = 0x8080ff | ((blipStep[i].lifetime * 255 / PARTICLE_LIFETIME) << 24);
						for(j = 0; j < nStep; j++)
						{
							particles.particleColor[nParticles + j] = argbColor;
						}
						
						
						nParticles += nStep;
						if (nParticles == 32 * 32)
						{
							break;
						}
					}
				}
			}
			// Sets the group's count to the particles actually written before setData uploads
			// them.
			particles.set(nParticles, particleSize, ParticleTextureImageDefines.DOT, ShaderTechniques.PARTICLE_ALPHA_AMBIEN);
			particles.setData();
		}
	}
}
