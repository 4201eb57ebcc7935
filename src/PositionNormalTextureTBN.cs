/*
 * Vertex layout: a position, a normal, two texture coordinate sets, and a tangent frame of
 * tangent, binormal and a second normal.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
public struct PositionNormalTextureTBN
{
	public Vector3 Position;
	public Vector3 Normal;
	public Vector2 TexCoord0;
	public Vector2 TexCoord1;
	public Vector3 Tangent;
	public Vector3 Binormal;
	public Vector3 TNormal;
}

}
