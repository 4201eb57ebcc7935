/*
 * Shared static helpers and tuning values for the game: picking vector axes, copying to and from
 * float arrays, rotating about Y, turning a direction into angles, wrapping angles, building
 * per-triangle tangent frames, and drawing white line loops. The line drawing depends on state
 * that Init sets up: the loaded line effect, a GPU vertex buffer and a matching scratch array. So
 * Init must run before DrawLineLoop, which also reads the current camera matrices and the game's
 * graphics device. The constants and static fields hold collision-map indices, slide and
 * stair-step sizes, server frame length, processor choices, network size estimates and compact
 * vector encoding parameters.
 */
using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
	public class Common
	{
		public const string application_name = "Avatar Arena Action";
		public const string replay_container_name = "Avatar Arena Action Replays";
		
		
//		-- Constants -----------------------------------------------------------------
		
		public const float ___EPSILON = 0.0001f;
		
//		-- Constants -----------------------------------------------------------------
		
//		-- Module Variables ----------------------------------------------------------
		
//		-- Resource Variables --
		public static VertexBuffer lineVertexBuffer;
		public static Effect lineEffect;
		
//		-- Particle Variables --
		public static VertexPositionColor[] vtx;
		
//		-- Module Variables ----------------------------------------------------------
		
		public static int dominantAxis(ref Vector3 v)
		{	// find dominant component eh?
			// Compares absolute values, so sign is ignored; with >= ties go to the earlier axis,
			// e.g. (3, -3, 1) gives 0 (X) and (1, 4, -4) gives 1 (Y).
			if (Math.Abs(v.X) >= Math.Abs(v.Y) && Math.Abs(v.X) >= Math.Abs(v.Z))
			{
				return 0;
			}
			else if (Math.Abs(v.Y) >= Math.Abs(v.X) && Math.Abs(v.Y) >= Math.Abs(v.Z))
			{
				return 1;
			}
			return 2;
		}

		public static int smallestAxis(ref Vector3 v)
		{	// find smallest component eh?
			// Mirror of dominantAxis using <=, so ties again favour the earlier axis: (0, 0, 5)
			// gives 0 and (2, 1, 1) gives 1.
			if (Math.Abs(v.X) <= Math.Abs(v.Y) && Math.Abs(v.X) <= Math.Abs(v.Z))
			{
				return 0;
			}
			else if (Math.Abs(v.Y) <= Math.Abs(v.X) && Math.Abs(v.Y) <= Math.Abs(v.Z))
			{
				return 1;
			}
			return 2;
		}

		/// <summary>
		/// The array must hold at least three floats; only indices 0 to 2 are touched.
		/// </summary>
		public static void copyvect(ref Vector3 v, float[] vt)
		{	// copy vector3 to float[]
			vt[0] = v.X;
			vt[1] = v.Y;
			vt[2] = v.Z;
		}

		public static void copyvect(float[] vt, ref Vector3 v)
		{	// copy float[] to vector3
			v.X = vt[0];
			v.Y = vt[1];
			v.Z = vt[2];
		}

		/// <summary>
		/// Rotates in place about +Y by angle radians and leaves Y unchanged; with angle = π/2, (1,
		/// 0, 0) becomes (0, 0, -1).
		/// </summary>
		public static void yawRotate(ref Vector3 vector, float angle)
		{	// rotate around the Y axis
			float	sin0, cos0;
			Vector3	cvec = new Vector3();
			
			sin0 = (float)Math.Sin(angle);
			cos0 = (float)Math.Cos(angle);
			
			// Results go to cvec first because the Z formula still needs the original X, which
			// writing vector.X directly would overwrite.
			cvec.X=(cos0 * vector.X + sin0 * vector.Z);
			cvec.Y=vector.Y;
			cvec.Z=(cos0 * vector.Z - sin0 * vector.X);

			vector.X = cvec.X;
			vector.Y = cvec.Y;
			vector.Z = cvec.Z;
		}

		/// <summary>
		/// Returns tilt in X, yaw in Y and zero roll in Z, all in radians.
		/// </summary>
		public static Vector3 getTiltYawFromDirection(ref Vector3 direction)
		{	// change to spherical coordinates
			Vector3 tmp = direction;
			Vector3 returnAngle = new Vector3();
			
			tmp.Y = 0;
			// Length of the horizontal XZ part, so the tilt is the elevation above the ground
			// plane: (0, 1, 0) gives π/2, and any level direction gives 0.
			float xzDist = tmp.Length();
			
			returnAngle.X = (float)Math.Atan2(direction.Y, xzDist);
			// Atan2 gives a value in (-π, π]; adding π shifts it to (0, 2π], so a direction of (0,
			// 0, 1) gets yaw π.
			returnAngle.Y = (float)Math.Atan2(direction.X, direction.Z);
			returnAngle.Y += (float)Math.PI;
			returnAngle.Z = 0;
			
			return returnAngle;
		}

		public static void Init(ContentManager content, GraphicsDevice graphics)
		{
			// Must be called before DrawLineLoop; the buffer and vtx both hold 50 * 2 * 12 = 1200
			// vertices, so one loop may have at most 600 points.
			lineEffect = content.Load<Effect>("Effects/linefx");
			lineVertexBuffer = new VertexBuffer(graphics, VertexPositionColor.VertexDeclaration, 50 * 2 * 12, BufferUsage.None);
			vtx = new VertexPositionColor[50 * 2 * 12];
		}

		public static void DrawLineLoop(Vector3[] position)
		{
			// Each point i is paired with point (i + 1) mod n, which closes the loop: three points
			// give pairs 0-1, 1-2, 2-0, six vertices and three lines.
			for (int i = 0; i < position.Length; i++)
			{
				vtx[i * 2].Position = position[i];
				vtx[i * 2].Color = Color.White;
				vtx[(i * 2) + 1].Position = position[(i + 1) % position.Length];
				vtx[(i * 2) + 1].Color = Color.White;
			}
			// Uploads only the 2 * n vertices written by this call.
			lineVertexBuffer.SetData<VertexPositionColor>(vtx, 0, (position.Length * 2));

			lineEffect.Parameters["worldTransform"].SetValue(Camera.iCamera.world);
			lineEffect.Parameters["viewTransform"].SetValue(Camera.iCamera.view);
			lineEffect.Parameters["projectionTransform"].SetValue(Camera.iCamera.projection);
			// The combined matrix is world * view * projection, the row-vector order XNA uses.
			lineEffect.Parameters["worldViewProjTransform"].SetValue(Camera.iCamera.world * Camera.iCamera.view * Camera.iCamera.projection);
			lineEffect.CurrentTechnique = lineEffect.Techniques["T0"];
			GameApp.graphics.GraphicsDevice.SetVertexBuffer(lineVertexBuffer);
			foreach (EffectPass pass in lineEffect.CurrentTechnique.Passes)
			{
				pass.Apply();
				// The primitive count equals the point count because a closed loop has as many
				// segments as points.
				GameApp.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, position.Length);
			}
			// Unbinds the line buffer so that later draws do not use it.
			GameApp.graphics.GraphicsDevice.SetVertexBuffer(null);
		}

		/// <summary>
		/// Points every mesh part of the model at the same effect instance, so parameters set on
		/// that effect apply to the whole model.
		/// </summary>
		public static void RemapModel(Microsoft.Xna.Framework.Graphics.Model model, Effect effect)
		{
			foreach (ModelMesh mesh in model.Meshes)
			{
				foreach (ModelMeshPart part in mesh.MeshParts)
				{
					part.Effect = effect;
				}
			}
		}

		/// <summary>
		/// The arrays are flat per-triangle streams: 9 floats (three xyz vertices) per triangle in
		/// vertex and normal, and 6 floats (three uv pairs) in texCoord, hence the triangle * 9 and
		/// triangle * 6 offsets.
		/// </summary>
		public static void FindTBN(float[] vertex, float[] normal, float[] texCoord, int triangle, out Vector3 tangent, out Vector3 binormal, out Vector3 triNormal)
		{
			int vrtIndex = triangle * 3 * 3;
			int texIndex = triangle * 3 * 2;
			// Both edges are measured from the triangle's third vertex.
			Vector3 vEdge1 = new Vector3(vertex[vrtIndex + (0 * 3) + 0] - vertex[vrtIndex + (2 * 3) + 0], vertex[vrtIndex + (0 * 3) + 1] - vertex[vrtIndex + (2 * 3) + 1], vertex[vrtIndex + (0 * 3) + 2] - vertex[vrtIndex + (2 * 3) + 2]);
			Vector3 vEdge2 = new Vector3(vertex[vrtIndex + (1 * 3) + 0] - vertex[vrtIndex + (2 * 3) + 0], vertex[vrtIndex + (1 * 3) + 1] - vertex[vrtIndex + (2 * 3) + 1], vertex[vrtIndex + (1 * 3) + 2] - vertex[vrtIndex + (2 * 3) + 2]);
			// The returned normal is the first vertex's stored normal, not one computed from the
			// edges.
			Vector3 vTriNormal = new Vector3(normal[vrtIndex + 0], normal[vrtIndex + 1], normal[vrtIndex + 2]);
			// Determinant of the 2x2 matrix of uv edges, again taken relative to the third vertex;
			// near zero means the uvs are collinear or repeated and the frame cannot be solved.
			float fDetA = ((texCoord[texIndex + (0 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * (texCoord[texIndex + (1 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1])) - ((texCoord[texIndex + (0 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * (texCoord[texIndex + (1 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]));
			if (Math.Abs(fDetA) < 0.001f)
			{	// won't work, TBN degenerates
				// The fallback is the identity axes, so callers still get unit vectors.
				tangent = new Vector3(1, 0, 0);
				binormal = new Vector3(0, 1, 0);
				triNormal = new Vector3(0, 0, 1);
			}
			else
			{
				float fInvDetA = 1.0f / fDetA;
				// T and B come from multiplying the position edges by the inverse uv matrix (1/det
				// times the adjugate), so T follows increasing u and B follows increasing v across
				// the triangle.
				Vector3 T = new Vector3(((texCoord[texIndex + (1 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * vEdge1.X - (texCoord[texIndex + (0 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * vEdge2.X) * fInvDetA, ((texCoord[texIndex + (1 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * vEdge1.Y - (texCoord[texIndex + (0 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * vEdge2.Y) * fInvDetA, ((texCoord[texIndex + (1 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * vEdge1.Z - (texCoord[texIndex + (0 * 2) + 1] - texCoord[texIndex + (2 * 2) + 1]) * vEdge2.Z) * fInvDetA);
				Vector3 B = new Vector3((-(texCoord[texIndex + (1 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * vEdge1.X + (texCoord[texIndex + (0 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * vEdge2.X) * fInvDetA, (-(texCoord[texIndex + (1 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * vEdge1.Y + (texCoord[texIndex + (0 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * vEdge2.Y) * fInvDetA, (-(texCoord[texIndex + (1 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * vEdge1.Z + (texCoord[texIndex + (0 * 2) + 0] - texCoord[texIndex + (2 * 2) + 0]) * vEdge2.Z) * fInvDetA);
				Vector3 N = Vector3.Cross(T, B);
				// All three outputs are normalized, so only their directions carry meaning.
				tangent = T; tangent.Normalize();
				binormal = B; binormal.Normalize();
				triNormal = vTriNormal; triNormal.Normalize();
			}
		}

		/// <summary>
		/// Wraps each component into [-π, π] by adding or subtracting 2π until it fits, e.g. 4
		/// becomes 4 - 6.283 = -2.283; values far out of range take one loop pass per full turn.
		/// </summary>
		public static void normalizeAngles(ref Vector3 angle)
		{
			while (angle.X < -(float)Math.PI)
			{
				angle.X += (float)(Math.PI * 2);
			}
			while (angle.X > (float)Math.PI)
			{
				angle.X -= (float)(Math.PI * 2);
			}
			while (angle.Y < -(float)Math.PI)
			{
				angle.Y += (float)(Math.PI * 2);
			}
			while (angle.Y > (float)Math.PI)
			{
				angle.Y -= (float)(Math.PI * 2);
			}
			while (angle.Z < -(float)Math.PI)
			{
				angle.Z += (float)(Math.PI * 2);
			}
			while (angle.Z > (float)Math.PI)
			{
				angle.Z -= (float)(Math.PI * 2);
			}
		}

		/// <summary>
		/// Indices 0 to 2 into a set of NUM_COLLISION_MAPS collision maps.
		/// </summary>
		public const int	NUM_COLLISION_MAPS        = 3;
		public const int	VIS_COLLISION_MAP         = 0;
		public const int	DEF_COLLISION_MAP         = 1;
		public const int	WALK_COLLISION_MAP        = 2;
		
		public const int	COLLISION_SLIDE_ITERATIONS   = 5;
		/// <summary>
		/// Height that Entity.collisionSlide lifts an entity by when it tries to step over a wall,
		/// and lowers it by afterwards.
		/// </summary>
		public const float	STAIR_STEP_SIZE              = 16.0001f;

		/// <summary>
		/// Static rather than const, so the frame length can change at run time; it starts at 100
		/// ms.
		/// </summary>
		public static int	serverFrameMs                = 100;
		public const int	PROCESSOR_SERVER_THREAD      = 4;
		public const int	PROCESSOR_CLIENT_CALC_THREAD = 1;
		public const int	PROCESSOR_CLIENT_DRAW_THREAD = 3;
		
		public const int	PROCESSOR_CLIENT_ASYNC_CALC_THREAD = 4;
		
		public const int	MAX_RECORDER_SIZE            = 16000000;
		
		public const int	MAX_BANDWIDTH_USAGE          = 8 * 1024; // 64 kbit, ala 1024 bits
		public const int	ESTIMATED_CLIENT_PACKET_SIZE = 110;
		public const int	ESTIMATED_SERVER_PACKET_SIZE = 250;
		
		/// <summary>
		/// Per-axis minimum offset and bit width for compact vector encoding, held as shared static
		/// state that starts at zero.
		/// </summary>
		public static short	minOffsetForCompactVectX;
		public static short	minOffsetForCompactVectY;
		public static short	minOffsetForCompactVectZ;
		public static byte	numBitsForCompactVectX;
		public static byte	numBitsForCompactVectY;
		public static byte	numBitsForCompactVectZ;
		
		public const int	CLIENT_FRAMES_PER_SECOND     = 30;
		public static int	clientUpdateRate             = 1;
	}
}
