/*
 * Marks which polyhedra of the visibility collision map are in view from a location and gathers
 * the entities in them. setVisibility seeds marks from the location's PVS, walks neighbor
 * polyhedra whose boxes meet the view, then fills the entity lists. MapRes.drawFrame passes the
 * resulting arrays and counts to the lights. Each call resets the marks, counts and entity lists.
 */
using System;
using Microsoft.Xna.Framework;

namespace SelroBex
{
public class MapVisibility
{
	private const int IntersectionCompletelyOutside = 0;

	public void setVisibility(MapLocation referenceLocation,
		ref IntersectionData intersectionData)
	{
		int i;

		int numEntities = 0;
		Entity[] entities = null;

		Entity entity;
		
		MapCollision mapCollision = null;
		PolyhedronPVS polyhedronPVS = null;
		try
		{
			mapCollision = referenceLocation.getMap().getClientCollisionMap(Common.VIS_COLLISION_MAP);

			polyhedronPVS = referenceLocation.getMap().getPVS(referenceLocation.getPolyhedronNum(Common.VIS_COLLISION_MAP));
		}
		catch
		{
 		}
		originPolyhedronNum = referenceLocation.getPolyhedronNum(Common.VIS_COLLISION_MAP);
		// Arrays are reallocated when the polyhedron count changes; otherwise they are reused and
		// zeroed below.
		if (polyhedronVisible == null || polyhedronVisible.Length != mapCollision.polyhedron.Length)
		{
			this.polyhedronVisible = new int[mapCollision.polyhedron.Length];
			this.visiblePolyhedron = new int[mapCollision.polyhedron.Length];
			this.polyhedronVisitedByRecoursion = new int[mapCollision.polyhedron.Length];
		}
		for (i=0; i<polyhedronVisible.Length; i++)
		{
			polyhedronVisible[i] = 0;
			this.polyhedronVisitedByRecoursion[i] = 0;
		}
		numVisiblePolyhedra = 0;
        numVisibleEntities = 0;
		numPossibleVisibleEntities = 0;
        for (i = 0; i < MAX_VISIBLE_ENTITIES; i++)
        {
            visibleEntity[i] = null;
            possibleVisibleEntity[i] = null;
        }

		// Marks: 0 is outside the PVS, 1 is possibly visible, 2 is reached by the walk. The walk
		// enters only polyhedra already marked non-zero, so the PVS bounds it.
		for (i=0; i<polyhedronPVS.visiblePolyhedron.Length; i++)
		{
			polyhedronVisible[polyhedronPVS.visiblePolyhedron[i]] = 1;
		}
		recourseScenePolyhedraVisibility(referenceLocation.getPolyhedronNum(Common.VIS_COLLISION_MAP), ref intersectionData, mapCollision);

		// These are marked 1 only while still 0, so a 2 set by the walk is kept.
		for (i=0; i<polyhedronPVS.possibleVisiblePolyhedron.Length; i++)
		{
			int p = polyhedronPVS.possibleVisiblePolyhedron[i];
			if (polyhedronVisible[p] == 0)
			{
				polyhedronVisible[p] = 1;
			}

			// Entities come from the possible-visible list alone. Each is recorded as possibly
			// visible. It also counts as visible when its box is not completely outside the view
			// and reaches a polyhedron marked 2. Both lists stop growing at MAX_VISIBLE_ENTITIES
			// and drop further entities.
			mapCollision.getPolyhedronEntities(p, out numEntities, out entities);

			for (int j=0; j<numEntities; j++)
			{
				entity = entities[j];
				
                if (numPossibleVisibleEntities < MAX_VISIBLE_ENTITIES)
                {
                    possibleVisibleEntity[numPossibleVisibleEntities++] = entity;
                }                

				if(intersectionData.intersectBBox(ref entity.visibilityBBox, mapCollision.iMapCalcSet) != IntersectionCompletelyOutside)
				{				
					if (isEntityBBoxVisible(entity, polyhedronVisible))
			        {
		                if (numVisibleEntities < MAX_VISIBLE_ENTITIES)
		                {
		                    visibleEntity[numVisibleEntities++] = entity;
		                }
					}
				}
			}
		}
	}

    /// <summary>
    /// Finds the polyhedra the entity's visibility box reaches from its own polyhedron and reports
    /// whether any of them was marked 2 by the walk.
    /// </summary>
    private bool isEntityBBoxVisible(Entity currentEntity, int[] polyhedronVisible)
    {
		int numPolyhedra;
		int[] polyhedra;
		
		currentEntity.location.catchPolyhedra(Common.VIS_COLLISION_MAP, ref currentEntity.visibilityBBox, currentEntity.location.getPolyhedronNum(Common.VIS_COLLISION_MAP), out numPolyhedra, out polyhedra);
		for (int j=0; j<numPolyhedra; j++)
		{
			if (polyhedronVisible[polyhedra[j]] == 2)
                return true;
		}

        return false;
	}

	public int originPolyhedronNum = -1;

	public int[] polyhedronVisible;
    public int numVisiblePolyhedra;
	public int[] visiblePolyhedron;
    private int[] polyhedronVisitedByRecoursion;
	
	public Entity[] visibleEntity = new Entity[MAX_VISIBLE_ENTITIES];
    public int numVisibleEntities;
	
	public Entity[] possibleVisibleEntity = new Entity[MAX_VISIBLE_ENTITIES];
	public int numPossibleVisibleEntities;

    private const int MAX_RECOURSION_DEPTH = 64;
    public const int MAX_VISIBLE_ENTITIES = 1024;

    /// <summary>
    /// Marks the polyhedron as in view and appends it to visiblePolyhedron. It then recurses
    /// through the first neighbor of each polygon, when that neighbor is unvisited, marked non-zero
    /// and has a box not completely outside the view. The visited flag keeps any polyhedron from
    /// being entered twice.
    /// </summary>
    private void recourseScenePolyhedraVisibility(int currentPolyhedronIndex, ref IntersectionData intersectionData, MapCollision cm)
    {
		polyhedronVisible[currentPolyhedronIndex] = 2;	// 2 marks polyhedra that are actually in view
        visiblePolyhedron[numVisiblePolyhedra++] = currentPolyhedronIndex;
        this.polyhedronVisitedByRecoursion[currentPolyhedronIndex] = 1;

		Polyhedron currentPolyhedron = cm.polyhedron[currentPolyhedronIndex];

		for (int i=0; i<currentPolyhedron.polygon.Length; i++)
		{
			if(currentPolyhedron.polygon[i].neighbor.Length > 0)
			{
				int possiblyVisiblePolyhedronIndex = currentPolyhedron.polygon[i].neighbor[0].polyhedronNum;

				if (this.polyhedronVisitedByRecoursion[possiblyVisiblePolyhedronIndex] == 0
					&& this.polyhedronVisible[possiblyVisiblePolyhedronIndex]!=0
	                && intersectionData.intersectBBox(ref cm.polyhedron[possiblyVisiblePolyhedronIndex].bbox, cm.iMapCalcSet)!=IntersectionCompletelyOutside)
				{
	                    recourseScenePolyhedraVisibility(possiblyVisiblePolyhedronIndex, ref intersectionData, cm);
				}
			}
		}
    }
	
	#region IDisposable Members

	public void Dispose()
	{
			this.polyhedronVisible = null;
			this.visiblePolyhedron = null;
			this.visibleEntity = null;
			this.possibleVisibleEntity = null;
			this.polyhedronVisitedByRecoursion = null;
	}

	#endregion
}

}
