/*
 * Reads a polygon count, then that many convex polygons into a list; copyFrom makes this object
 * share the other's list instead of copying its polygons.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using SelroBex;

namespace SelroBex
{
public class PolyhedronGeometry
{
	public List<ConvexPolygon>	polygon = new List<ConvexPolygon>();

	public static PolyhedronGeometry load(ref Reader loader)
    {
        int numPolygons = loader.readInt();

        PolyhedronGeometry polyhedronGeometry = new PolyhedronGeometry();

        for (int i = 0; i < numPolygons; i++)
            polyhedronGeometry.polygon.Add(ConvexPolygon.load(ref loader));

        return polyhedronGeometry;
    }

    private void copyFrom(PolyhedronGeometry polyhedronGeometry)
    {
        this.polygon = polyhedronGeometry.polygon;
    }
}



}
