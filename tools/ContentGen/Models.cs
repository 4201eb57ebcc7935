/*
 * Writes placeholder box models. WriteModels picks half extents per model number, and WriteBox
 * writes the model object followed by its three shared resources. Each number written before an
 * object is a reader index plus one: 2 is StringReader, 3 VertexBufferReader, 5 IndexBufferReader
 * and 6 BasicEffectReader. The mesh part refers to the shared resources as 1, 2 and 3, in the
 * order they follow.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

// XNA Model: one bone, one mesh, one part (a box, VertexPositionNormalTexture, faces clockwise from outside),
// shared vertex buffer, index buffer and BasicEffect (texture Models/model_texture).
static partial class ContentGen
{
	static void WriteModels()
	{
		Texture("Models/model_texture", 16, 16, 0xFFC0C0C0);
		for (int id = 0; id < 28; id++)
		{
			if (id == 1)
				continue;
			// Model 15 gets half extents (3, 3, 12), a 6 by 6 by 24 box; numbers not listed get a
			// 24-unit cube.
			Vector3 half = id == 0 ? new Vector3(1) : id == 21 || id == 26 ? new Vector3(16, 32, 16) : id >= 11 && id <= 20 ? new Vector3(3, 3, 12)
				: id == 22 ? new Vector3(3) : id == 23 ? new Vector3(3, 3, 8) : id == 24 ? new Vector3(16, 2, 16) : id == 25 ? new Vector3(16, 32, 16) : new Vector3(12);
			Xnb("Models/model" + id, new[] { "ModelReader", "StringReader", "VertexBufferReader", "VertexDeclarationReader", "IndexBufferReader", "BasicEffectReader" }, 3,
				w => WriteBox(w, half));
		}
	}

	static void WriteMatrix(BinaryWriter w, Matrix m)
	{
		foreach (float f in Matrix.ToFloatArray(m))
			w.Write(f);
	}

	static void WriteBox(BinaryWriter w, Vector3 half)
	{
		w.Write7BitEncodedInt(1);
		w.Write(1u);
		w.Write7BitEncodedInt(2); w.Write("root");
		WriteMatrix(w, Matrix.Identity);
		w.Write((byte)0); w.Write(0u);
		w.Write(1);
		w.Write7BitEncodedInt(2); w.Write("box");
		w.Write((byte)1);
		// Bounding sphere at the origin through the box corners.
		w.Write(0f); w.Write(0f); w.Write(0f); w.Write(half.Length());
		w.Write7BitEncodedInt(0);
		w.Write(1);
		// One part: 24 vertices and 12 triangles, both from 0.
		w.Write(0); w.Write(24); w.Write(0); w.Write(12);
		w.Write7BitEncodedInt(0);
		w.Write7BitEncodedInt(1); w.Write7BitEncodedInt(2); w.Write7BitEncodedInt(3);
		w.Write((byte)1);
		w.Write7BitEncodedInt(0);

		// shared resource 1: vertex buffer
		w.Write7BitEncodedInt(3);
		w.Write(32); w.Write(3);
		foreach (var e in VertexPositionNormalTexture.VertexDeclaration.GetVertexElements())
		{
			w.Write(e.Offset); w.Write((int)e.VertexElementFormat); w.Write((int)e.VertexElementUsage); w.Write(e.UsageIndex);
		}
		w.Write(24u);
		Vector3[] axis = { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
		for (int face = 0; face < 6; face++)
		{
			// Faces run +X, -X, +Y, -Y, +Z, -Z; swapping the in-plane axes on negative faces keeps
			// the corner turn the same seen from outside. On face 0 the first corner is (1, -1,
			// -1) times half, texture (0, 1).
			Vector3 n = axis[face / 2] * (face % 2 == 0 ? 1 : -1);
			Vector3 u = face % 2 == 0 ? axis[(face / 2 + 1) % 3] : axis[(face / 2 + 2) % 3];
			Vector3 v = face % 2 == 0 ? axis[(face / 2 + 2) % 3] : axis[(face / 2 + 1) % 3];
			foreach (var (su, sv) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
			{
				Vector3 p = (n + u * su + v * sv) * half;
				w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
				w.Write(n.X); w.Write(n.Y); w.Write(n.Z);
				w.Write((su + 1) * 0.5f); w.Write((1 - sv) * 0.5f);
			}
		}
		// shared resource 2: index buffer
		w.Write7BitEncodedInt(5);
		// 16-bit indices: 72 bytes hold 36, two triangles per face.
		w.Write(true); w.Write(72);
		for (short face = 0; face < 6; face++)
			foreach (short i in new short[] { 0, 1, 2, 0, 2, 3 })
				w.Write((short)(face * 4 + i));
		// shared resource 3: BasicEffect
		w.Write7BitEncodedInt(6);
		w.Write("model_texture");
		w.Write(1f); w.Write(1f); w.Write(1f);
		w.Write(0f); w.Write(0f); w.Write(0f);
		w.Write(0f); w.Write(0f); w.Write(0f);
		w.Write(16f); w.Write(1f); w.Write(false);
	}
}
