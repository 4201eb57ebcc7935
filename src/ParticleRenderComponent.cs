/*
 * Draws particles by hardware instancing: one shared four-corner quad is drawn once per particle,
 * and each particle's position and colour come from a second vertex stream. Init must run once to
 * load the particle effect, look up its parameters and build the shared corner and index buffers.
 * drawParticles then sets the camera matrices, texture, point size and technique, and issues the
 * instanced draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
	public class ParticleRenderComponent
	{
		/// <summary>
		/// Per-particle instance data: 12 bytes of position followed by a packed 32-bit colour,
		/// matching the offsets 0 and 12 in vertexDecl.
		/// </summary>
		public struct PositionTextureCoord
		{
			public Vector3 Position;
			public int Color;
		}

		public static VertexDeclaration vertexDecl = new VertexDeclaration(
			new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
			new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0));

		private static Effect effect;
		private static CameraEffectParameters effectCameraParameters;
		private static EffectParameter effectParameterDiffuseTexture;
		private static EffectParameter effectParameterPointSize;
		private static IndexBuffer cornerIndexBuffer;
		private static VertexBufferBinding[] vertexBufferBindings = new VertexBufferBinding[2];

		public static void Init(GraphicsDevice graphics, ContentManager contentManager)
		{
			effect = contentManager.Load<Effect>("Effects/particlefx");
			effectCameraParameters = new CameraEffectParameters(effect.Parameters["worldTransform"],
				effect.Parameters["viewTransform"],
				effect.Parameters["projectionTransform"],
				effect.Parameters["worldViewProjTransform"],
				effect.Parameters["cameraPosition"]);
			effectParameterDiffuseTexture = effect.Parameters["diffuseTexture"];
			effectParameterPointSize = effect.Parameters["pointSize"];

			// one quad per particle: the corners are drawn once for every particle of the buffer (instancing)
			VertexBuffer cornerVertexBuffer = new VertexBuffer(graphics, new VertexDeclaration(
				new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)), 4, BufferUsage.WriteOnly);
			cornerVertexBuffer.SetData(new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
			cornerIndexBuffer = new IndexBuffer(graphics, IndexElementSize.SixteenBits, 6, BufferUsage.WriteOnly);
			// The two triangles 0-1-2 and 2-3-0 cover the quad, whose texture coordinates run from
			// 0 to 1 on both axes.
			cornerIndexBuffer.SetData(new short[] { 0, 1, 2, 2, 3, 0 });
			vertexBufferBindings[0] = new VertexBufferBinding(cornerVertexBuffer);
		}

		public static void drawParticles(ref Matrix world, DynamicVertexBuffer vb, Texture2D tex, int numParticles, float pointSize, int techniqueIndex)
		{
			GraphicsDevice graphics = vb.GraphicsDevice;

			Camera.iCamera.setEffect(effectCameraParameters, world);
			effectParameterDiffuseTexture.SetValue(tex);
			effectParameterPointSize.SetValue(pointSize);
			effect.CurrentTechnique = effect.Techniques[techniqueIndex];
			effect.CurrentTechnique.Passes[0].Apply();

			// Slot 1 advances one entry per instance (frequency 1), while slot 0 repeats the four
			// corners for every instance.
			vertexBufferBindings[1] = new VertexBufferBinding(vb, 0, 1);
			graphics.SetVertexBuffers(vertexBufferBindings);
			graphics.Indices = cornerIndexBuffer;
			// Draws two triangles per instance, so vb must hold at least numParticles entries.
			graphics.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 2, numParticles);
			// Unbinds the streams, so later drawing starts with no particle buffer bound.
			graphics.SetVertexBuffer(null);
		}
	}
}
