/*
 * Tests axis-aligned boxes against a view frustum. forCamera extracts six planes from a view
 * matrix multiplied by the shared camera's projection, and normalises them so distances are in
 * world units. intersectBBox then returns 0 if the box is outside, 1 if it is partly inside and 2
 * if it is fully inside.
 */
using System;
using Microsoft.Xna.Framework;

namespace SelroBex
{
public class IntersectionData
{
	private const int IntersectionCompletelyOutside = 0;
	private const int IntersectionPartlyInside = 1;
	private const int IntersectionCompletelyInside = 2;

	// frustum planes, normals pointing into the frustum
	private Vector3[] planeNormal = new Vector3[6];
	private float[] planeDistance = new float[6];

	public static void forCamera(ref Vector3 position, ref Vector3 angle, ref IntersectionData intersectionData)
	{
		// Uses the given position and angles but the current projection of Camera.iCamera, so that
		// camera must already exist.
		Matrix m = Camera.getView(ref position, ref angle) * Camera.iCamera.projection;

		intersectionData.setPlane(0, m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41);	// left
		intersectionData.setPlane(1, m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41);	// right
		intersectionData.setPlane(2, m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42);	// bottom
		intersectionData.setPlane(3, m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42);	// top
		// With a depth range of 0 to 1, the near plane is the third column alone, not the fourth
		// column plus the third.
		intersectionData.setPlane(4, m.M13, m.M23, m.M33, m.M43);									// near
		intersectionData.setPlane(5, m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43);	// far
	}

	private void setPlane(int i, float x, float y, float z, float d)
	{
		planeNormal[i] = new Vector3(x, y, z);
		float length = planeNormal[i].Length();
		// Dividing the normal and the distance by the same length keeps the plane equation valid
		// and makes distances metric.
		planeNormal[i] /= length;
		planeDistance[i] = d / length;
	}

	public int intersectBBox(ref BoundingBox bbox, MapCalcSet mapCalcSet)
	{
		int result = IntersectionCompletelyInside;
		// The scratch arrays come from mapCalcSet, so no allocation happens per call.
		float[] vv = mapCalcSet.intersectBBox_vv;
		float[] minv = mapCalcSet.intersectBBox_bboxminv;
		float[] maxv = mapCalcSet.intersectBBox_bboxmaxv;
		Common.copyvect(ref bbox.min, minv);
		Common.copyvect(ref bbox.max, maxv);

		for (int i = 0; i < 6; i++)
		{
			// signed plane distances of the corners farthest and nearest along the normal
			Common.copyvect(ref planeNormal[i], vv);
			float far = planeDistance[i];
			float near = planeDistance[i];
			for (int a = 0; a < 3; a++)
			{
				// For each axis, the sign of the normal picks the coordinate: far is the box
				// corner furthest along the normal and near is the closest. If even far is behind
				// a plane, the box is fully outside; if only near is behind, the box straddles
				// that plane.
				far += vv[a] * (vv[a] >= 0 ? maxv[a] : minv[a]);
				near += vv[a] * (vv[a] >= 0 ? minv[a] : maxv[a]);
			}
			if (far < 0)
			{
				return IntersectionCompletelyOutside;
			}
			if (near < 0)
			{
				result = IntersectionPartlyInside;
			}
		}
		return result;
	}
}

}
