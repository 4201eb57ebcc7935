/*
 * Abstract base for particle effects. The constructor borrows a particle group from
 * EntityParticleGroupCollection, and Dispose returns it. asyncCalculation runs initParticles once,
 * marked by EF_SIMULATED, then calcParticleFrame on every call. drawFX draws the group only when
 * EF_DRAW_TRANSPARENT is set. Each of these steps locks the entity, so simulating, drawing and
 * disposing one effect never overlap.
 */
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
	public abstract class EntityParticle : Entity
	{
		public static class ParticleTextureImageDefines { public const int DOT = 2; }
		public static class ShaderTechniques { public const int PARTICLE_ALPHA_AMBIEN = 0; }

		protected EntityParticleGroup particles = null;
		protected RandomHelper clRandom = new RandomHelper();
		
		public EntityParticle(int numParticles, float pointSize, int particleTextureIndex, int technique)
			: base()
		{
			particles = EntityParticleGroupCollection.getInstance();
			// A null group is tolerated, and asyncCalculation then skips simulation.
			if (particles != null)
			{
				particles.set(numParticles, pointSize, particleTextureIndex, technique);
			}
		}

// NOTE if this gets modified, you must modify ALL the subclasses/descendants accordingly!!!	
		public override void Dispose()
		{
			Monitor.Enter(this);
			if (particles != null)
			{
				EntityParticleGroupCollection.freeInstance(particles);
				particles = null;
			}
			Monitor.Exit(this);
			base.Dispose();
		}	
		
		public abstract void initParticles();
		public abstract void calcParticleFrame(int ms);

		public override void asyncCalculation(int ms)
		{
			Monitor.Enter(this);
			if (particles != null)
			{
				if ((flags & Flag.EF_SIMULATED) == 0)
				{
					initParticles();
					flags |= Flag.EF_SIMULATED;
				}
				
				calcParticleFrame(ms);

			}
			Monitor.Exit(this);
		}

		public override void drawFX()
		{
			if ((flags & Flag.EF_DRAW_TRANSPARENT) == 0)
			{
				return;
			}
			Monitor.Enter(this);
			particles.draw(ref currentTransformation);
			Monitor.Exit(this);
		}
	}
}
