/*
 * Holds the particle arrays for one emitter and the GPU buffer they are drawn from, plus a pool of
 * such holders. An owner fills the position and colour arrays. setData copies them into a vertex
 * array and marks it dirty. draw uploads dirty data once and then hands the buffer to
 * ParticleRenderComponent. EntityParticleGroupCollection prefills a free list with 500 groups in
 * Init, which must run before getInstance. getInstance pops from that list or allocates a new
 * group when it is empty, and freeInstance pushes a group back.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace SelroBex
{
	public class EntityParticleGroup
	{
		/// <summary>
		/// Every array and the vertex buffer have this capacity, so the count passed to set must
		/// not exceed it.
		/// </summary>
		public const int MAX_PARTICLES = 1024;

		public float pointSize;
		public int numParticles;
		public Texture2D particleTexture;
		public Vector3[] particlePosition;
		public Vector3[] particleSpeed;
		public int[] particleColor;
		public int[] particleLifetime;
		private DynamicVertexBuffer vertexBuffer;
		public int techniqueIndex;
		private bool dataChanged;
		public ParticleRenderComponent.PositionTextureCoord[] vertexPositionTexCoord;

		public EntityParticleGroup()
		{
			pointSize = 0.0f;
			numParticles = 0;
			particlePosition = new Vector3[MAX_PARTICLES];
			particleSpeed = new Vector3[MAX_PARTICLES];
			particleColor = new int[MAX_PARTICLES];
			particleLifetime = new int[MAX_PARTICLES];
			vertexPositionTexCoord = new ParticleRenderComponent.PositionTextureCoord[MAX_PARTICLES];
			// The constructor needs a live graphics device, so the pool's Init can only run after
			// the device exists.
			vertexBuffer = new DynamicVertexBuffer(GameApp.graphics.GraphicsDevice, ParticleRenderComponent.vertexDecl, MAX_PARTICLES, BufferUsage.WriteOnly);
		}
		public void set(int numparticles, float pointsize, int particleTextureIndex, int shadertechnique)
		{
			// set does not clear the arrays; data from an earlier use remains until the owner
			// overwrites it.
			numParticles = numparticles;
			pointSize = pointsize;
			particleTexture = ResParticleTexture.getTexture(particleTextureIndex);
			techniqueIndex = shadertechnique;
		}
		public void Dispose()
		{
			// After Dispose the arrays are null, so setData or draw on this group would fail.
			particlePosition = null;
			particleSpeed = null;
			particleColor = null;
			particleLifetime = null;
			if (vertexBuffer != null)
			{
				vertexBuffer.Dispose();
				vertexBuffer = null;
			}
		}
		public void setData()
		{
			if (numParticles == 0)
			{
				return;
			}

			for (int i = 0; i < numParticles; i++)
			{
				vertexPositionTexCoord[i].Position = particlePosition[i];
				vertexPositionTexCoord[i].Color = particleColor[i];
			}
			dataChanged = true;
		}
		private void uploadData()
		{
			// The flag is cleared before the attempt, so a failed upload is not retried until
			// setData runs again.
			dataChanged = false;
			try
			{
				// Discard lets the buffer be rewritten every frame without waiting on draws that
				// still use the old contents.
				vertexBuffer.SetData<ParticleRenderComponent.PositionTextureCoord>(vertexPositionTexCoord, 0, numParticles, SetDataOptions.Discard);
			}
			catch
			{
				// On failure the buffer is recreated if the device is alive, but this frame's data
				// is not written to it. If the device is gone, the buffer is nulled so draw skips
				// rendering.
				if (!GameApp.graphics.GraphicsDevice.IsDisposed)
				{
					vertexBuffer = new DynamicVertexBuffer(GameApp.graphics.GraphicsDevice, ParticleRenderComponent.vertexDecl, MAX_PARTICLES, BufferUsage.WriteOnly);
				}
				else
				{
					vertexBuffer = null;
				}
			}
		}
		public void draw(ref Matrix transformation)
		{
			if (numParticles == 0)
			{
				return;
			}

			if (dataChanged)
			{
				uploadData();
			}
			if (vertexBuffer != null)
			{
				ParticleRenderComponent.drawParticles(ref transformation, vertexBuffer, particleTexture, numParticles, pointSize, techniqueIndex);
			}
		}
	}

	class EntityParticleGroupCollection
	{
		private const int MAX_PARTICLE_GROUPS = 500;

		static List<EntityParticleGroup> freeParticleGroup;

		public static void Init()
		{
			freeParticleGroup = new List<EntityParticleGroup>();
			for (int i = 0; i < MAX_PARTICLE_GROUPS; i++)
			{
				freeParticleGroup.Add(new EntityParticleGroup());
			}
		}
		public static EntityParticleGroup getInstance()
		{
			if (freeParticleGroup.Count == 0)
			{
				return new EntityParticleGroup();
			}
			// Taking from the end of the list avoids shifting the remaining elements.
			EntityParticleGroup tInstance = freeParticleGroup[freeParticleGroup.Count - 1];
			freeParticleGroup.RemoveAt(freeParticleGroup.Count - 1);
			return tInstance;
		}
		public static void freeInstance(EntityParticleGroup instance)
		{
			// No duplicate check is made, so freeing the same instance twice would let two callers
			// receive it.
			freeParticleGroup.Add(instance);
		}
	}
}
