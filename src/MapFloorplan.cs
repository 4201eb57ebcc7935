/*
 * Answers walking queries on a map's floor: which floor polygon holds a point, the floor height
 * there, the next point to steer toward on a route, and how far a flat move gets before a wall
 * stops it. A position is mapped to a polygon by descending a BSP tree on X and Z, then confirmed
 * with a short vertical ray against that polygon. Routing reads per-polygon tables of cost and
 * exit edge for each goal polygon. These tables and the tree come from load, which must run before
 * any query.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio; 
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics; 
using Microsoft.Xna.Framework.GamerServices;

namespace SelroBex {
	public class MapFloorplan {

		/// <summary>
		/// Sideways offset in X and Z used by the four fallback probes in
		/// getBestFloorplanPolygonForPosition when the probe straight above the position misses.
		/// </summary>
		const float FLOORPLAN_POINT_GRIDSIZE			= 16.0f;
		const float FLOORPLAN_POINT_SEARCH_RADIUS		= 256.0f * 16.0f;
		const int	FLOORPLAN_POINT_MAX_RECURSION_DEPTH = 1024;

		/// <summary>
		/// Root of the BSP tree whose leaves list polygon indices by minimum height;
		/// getFloorplanPolygonForPosition walks it.
		/// </summary>
		FloorplanBspNode									rootNode;
		/// <summary>
		/// Indexed by the polygon numbers held in BSP leaves, edgeNeighbor entries and the path
		/// tables.
		/// </summary>
		FloorplanPolygon[]									floorplanPolygon;

		#region Floorplan Loading
		/// <summary>
		/// The stream holds the BSP tree first, then a polygon count, then that many polygons, so
		/// the reads must stay in this order.
		/// </summary>
		public static MapFloorplan load( ref Reader loader ) {
			MapFloorplan result = new MapFloorplan();
			result.rootNode = FloorplanBspNode.load( ref loader );
			
			int numFloorplanPolygons = loader.readInt();
			result.floorplanPolygon = new FloorplanPolygon[numFloorplanPolygons];
			for( int i = 0; i < numFloorplanPolygons; ++i ) {
				// Every polygon is loaded with the total count; findPath indexes each polygon's
				// pathToTargetCost and edgeForPathToTarget by goal polygon number.
				result.floorplanPolygon[i] = FloorplanPolygon.load( numFloorplanPolygons, ref loader );
			}

			return result;
		}
		#endregion

		#region Floorplan Destruction
		public void Dispose() {
			rootNode.Dispose();
		}
		#endregion

		#region Path Finding and Editing
	
		/// <summary>
		/// Returns 1 and sets distance and pointToMoveTo to the next steering point, or 0 when
		/// either end is off the floorplan or no exit edge is recorded. It gives only the next
		/// waypoint, so callers repeat the call as the mover advances.
		/// </summary>
		public int findPath( ref Vector3 origin, ref Vector3 destination, ref float distance, ref Vector3 pointToMoveTo ) {
			int goalFloorplanPolygon = getBestFloorplanPolygonForPosition( ref destination );
			int startFloorplanPolygon = getBestFloorplanPolygonForPosition( ref origin );
			// On this early 0 the outputs keep their old values; the later 0 at edgePath == -1
			// returns them with pointToMoveTo already zeroed.
			if( startFloorplanPolygon == -1 || goalFloorplanPolygon == -1 ) {
				return 0;
			}
			pointToMoveTo.X = 0;
			pointToMoveTo.Y = 0;
			pointToMoveTo.Z = 0;

			if( goalFloorplanPolygon == startFloorplanPolygon ) {
				pointToMoveTo = destination;
				distance = 0;
			} else {
				// The same-polygon branch reports 0, so adding 1 keeps any route that crosses
				// polygons at 1 or more.
				distance = floorplanPolygon[startFloorplanPolygon].pathToTargetCost[goalFloorplanPolygon] + 1;
				int edgePath = floorplanPolygon[startFloorplanPolygon].edgeForPathToTarget[goalFloorplanPolygon];
				if( edgePath == -1 ) {
					return 0;
				}
				// Edge indices past the vertex count select special positions: with 4 vertices,
				// edgePath 5 reads specialPosition[1].
				if( edgePath >= floorplanPolygon[startFloorplanPolygon].v.Count() ) {
					pointToMoveTo = floorplanPolygon[startFloorplanPolygon].specialPosition[edgePath - floorplanPolygon[startFloorplanPolygon].v.Count()];
				} else {
					
					// startFloorplanPolygon is the floorplan we are currently on.
					// edgePath is the edge of that floorplan that will lead us closest to our goal.

					// Get a point on the current edge that has the
					// shortest route to our destinaion.
					//    =  P
					//    |  /
					//    |D/
					//    | /
					//	  |/
					// *B.A
					// A = Current starting edge end that is nearest to goal.
					// P = Goal position.
					// * = Start position.
					Vector3 cornerVectorTest = origin - floorplanPolygon[startFloorplanPolygon].v[((edgePath + 1) % floorplanPolygon[startFloorplanPolygon].v.Count())];
					
					// The dot product tests whether the origin lies beyond the edge's far end A
					// along the edge direction. For an edge from (0,0,0) to (10,0,0) with
					// direction (1,0,0), origin (4,0,3) gives -6, so it projects to (4,0,0);
					// origin (12,0,3) gives 2, so it heads for A at (10,0,0).
					if( Vector3.Dot( cornerVectorTest, floorplanPolygon[startFloorplanPolygon].edgeDirection[edgePath] ) <= 0 ) {
						Vector3 pointVector = origin;
						pointVector -= floorplanPolygon[startFloorplanPolygon].v[edgePath];
						// The projection length is exact when edgeDirection has unit length; a
						// negative value means the origin lies before the edge start.
						float distanceFromEdge = Vector3.Dot( pointVector, floorplanPolygon[startFloorplanPolygon].edgeDirection[edgePath] );
						if( distanceFromEdge >= 0.0f ) {
							pointToMoveTo = floorplanPolygon[startFloorplanPolygon].edgeDirection[edgePath];
							pointToMoveTo *= distanceFromEdge;
							pointToMoveTo += floorplanPolygon[startFloorplanPolygon].v[edgePath];
						} else {
							// Clamps to the edge start so the target never falls outside the edge.
							pointToMoveTo = floorplanPolygon[startFloorplanPolygon].v[edgePath];
						}
					} else {
						pointToMoveTo = floorplanPolygon[startFloorplanPolygon].v[(edgePath + 1) % floorplanPolygon[startFloorplanPolygon].v.Count()];
					}

					// Already at the edge point, head for the center of the neighboring polygon.
					if( ( pointToMoveTo - origin ).Length() < 1.0f ) {
						// Within one unit of the chosen edge point, steering on toward it would
						// stall, so the target becomes the centre of the polygon across that edge.
						pointToMoveTo = floorplanPolygon[floorplanPolygon[startFloorplanPolygon].edgeNeighbor[edgePath]].center;
					}
					
				}
			}

			return 1;
		}
		#endregion

		
		#region LineIntersect vs the floorplan
		
		
		/// <summary>
		/// Moves from origin toward destination across neighbouring polygons on the flat XZ plane
		/// and rewrites destination to where the move ends. It returns -1 when the destination is
		/// reached inside a polygon, 1 when stopped by a wall or a height step, or when it snaps
		/// early, and 0 when no edge crossing is found. originFloorplanPolygonIndex is updated only
		/// on the paths that fall through the loop.
		/// </summary>
		public int floorplanLineIntersect( ref Vector3 origin, ref int originFloorplanPolygonIndex, ref Vector3 destination, ref Vector3 collisionNormal ) {

			FloorplanPolygon currentPolygon = null;
			int currentPolygonIndex = originFloorplanPolygonIndex;
			currentPolygon = floorplanPolygon[currentPolygonIndex];
			Vector3 nearestPositionInPolygon = floorplanPolygon[currentPolygonIndex].getNearestPolygonPoint( ref origin );
			Vector3 waypointDirection = destination - origin;
			waypointDirection.Y = 0;
			Vector3 originToPoly = destination - nearestPositionInPolygon;
			originToPoly.Y = 0;
			// A near-zero move, or a destination right at the polygon's nearest point, cannot be
			// normalized, so the result becomes the origin set to floor height with an upward
			// normal.
			if( waypointDirection.Length() < 0.0001f || originToPoly.Length() < 0.0001f ) {
				destination = origin;
				destination.Y = getHeightForPositionInPolygon( ref origin, originFloorplanPolygonIndex );						
				collisionNormal = new Vector3( 0, 1, 0 );
				return 1;
			}
			originToPoly.Normalize();
			waypointDirection.Normalize();
			// The destination lies back behind the polygon's nearest point relative to the move,
			// so the move stops at that point.
			if( Vector3.Dot( originToPoly, waypointDirection ) < 0 ) {
				destination = nearestPositionInPolygon;
				collisionNormal = -waypointDirection;
				return 1;
			}
			// Backs the segment start one unit against the travel direction so a crossing on an
			// edge the start already touches is still detected.
			nearestPositionInPolygon -= originToPoly;

			bool floorplanCollisionDone = false;
			while( true ) {
				bool floorplanCollisionFound = false;
				floorplanCollisionDone = false;
				// A destination inside the current polygon ends the walk with no collision, giving
				// -1.
				if( currentPolygon.pointInside( ref destination ) != 0 ) {
					break;
				}
				// Pass 0 tests only edges that have a neighbour and pass 1 only wall edges, so a
				// shared edge the segment crosses is taken before a wall at the same spot.
				for( int j = 0; j < 2; ++j ) {
					if( floorplanCollisionDone == true || floorplanCollisionFound == true ) {
						break;
					}
					for( int i = 0; i < currentPolygon.v.Length; ++i ) {
						if( floorplanCollisionDone == true || floorplanCollisionFound == true ) {
							break;
						}
						
						// Only edges whose normal opposes the travel direction can be crossed by
						// this move.
						if( Vector3.Dot( currentPolygon.en[i], originToPoly ) >= 0 ) {
							continue;
						}

						// If we are Going from one polygon to another, 
						if( ( currentPolygon.edgeNeighbor[i] == -1 && j == 0 ) || ( currentPolygon.edgeNeighbor[i] != -1 && j == 1 ) ) {
							continue;
						}
						
						Vector3 p = currentPolygon.v[i];
						Vector3 n = currentPolygon.en[i];
						Vector3 intersectPoint = new Vector3();
						
						if( ConvexPolygon.linePlaneIntersection( ref nearestPositionInPolygon, ref destination, ref p, ref n, ref intersectPoint, 0 ) == 1 ) {
							Vector3 edgeStart = intersectPoint - currentPolygon.v[i];
							Vector3 edgeEnd = intersectPoint - currentPolygon.v[( i + 1 ) % currentPolygon.v.Length];
							// The hit counts only between the edge's endpoints, where the vectors
							// to the two ends point opposite ways, or within 0.0001 of either
							// endpoint.
							if( Vector3.Dot( edgeStart, edgeEnd ) <= 0 || edgeStart.Length() < 0.0001f || edgeEnd.Length() < 0.0001f ) {

								collisionNormal = currentPolygon.en[i];
								if(  currentPolygon.edgeNeighbor[i] == -1 ) {
									destination = intersectPoint;
									floorplanCollisionDone = true;
									break;
								} else if( Math.Abs( getHeightForPositionInPolygon( ref intersectPoint, currentPolygon.edgeNeighbor[i] ) - origin.Y ) > 16 + 1 ) {
									destination = intersectPoint;
									floorplanCollisionDone = true;
									break;
								} else {
									currentPolygonIndex = currentPolygon.edgeNeighbor[i];
									currentPolygon = floorplanPolygon[currentPolygonIndex];
									floorplanCollisionFound = true;
									break;
								}
							}
						}
					}
				}


				if( floorplanCollisionDone == false ) {
					if( floorplanCollisionFound == true ) {
						continue;
					}
					
					// No edge took the segment, so the move is cancelled and the polygon index is
					// left as it was.
					destination = origin;
					collisionNormal = -waypointDirection;
					return 0;
				}
				
				break;
			}
			
			// The small lift keeps the end point just above the floor surface.
			destination.Y = getHeightForPositionInPolygon( ref destination, currentPolygonIndex ) + 0.0001f;
			
			originFloorplanPolygonIndex = currentPolygonIndex;
			
			if( floorplanCollisionDone == true ) {
				return 1;
			} else {
				return -1;
			}
		}
		
		#endregion
		
		#region Floorplan Drawing 
		
		/// <summary>
		/// Delegates drawing to each polygon in index order.
		/// </summary>
		public void draw() {
			for( uint i = 0; i < floorplanPolygon.Length; ++i ) {
				floorplanPolygon[i].draw();
			}
		}
		
		#endregion

		
		#region Floorplan Querying 
		
		public bool positionOnFloorplan( ref Vector3 position ) {
			int currentPolygon = getBestFloorplanPolygonForPosition( ref position );
			if( currentPolygon == -1 ) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tries five probes, each raised by STAIR_STEP_SIZE: straight above, then 16 units toward
		/// +X, -X, +Z and -Z. It returns the first polygon that the BSP lookup finds and a downward
		/// ray confirms, or -1 if all five miss.
		/// </summary>
		private int getBestFloorplanPolygonForPosition( ref Vector3 position ) {
			int currentPolygon;

			// Try 'directly ' above the position.
			Vector3 position2 = position;
			// Raising the probe lets a point just below a step still find the floor it stands on.
			position2.Y+=Common.STAIR_STEP_SIZE;
			currentPolygon = getFloorplanPolygonForPosition( ref position2 );
			if( currentPolygon != -1 && pointOnFloorplanPolygon( ref position2, currentPolygon ) == true ) {
				return currentPolygon;
			}

			position2 = position + new Vector3( FLOORPLAN_POINT_GRIDSIZE, Common.STAIR_STEP_SIZE, 0 );
			currentPolygon = getFloorplanPolygonForPosition( ref position2 );
			if( currentPolygon != -1 && pointOnFloorplanPolygon( ref position2, currentPolygon ) == true ) {
				return currentPolygon;
			}
			position2 = position + new Vector3( -FLOORPLAN_POINT_GRIDSIZE, Common.STAIR_STEP_SIZE, 0 );
			currentPolygon = getFloorplanPolygonForPosition( ref position2 );
			if( currentPolygon != -1 && pointOnFloorplanPolygon( ref position2, currentPolygon ) == true ) {
				return currentPolygon;
			}
			position2 = position + new Vector3( 0, Common.STAIR_STEP_SIZE, FLOORPLAN_POINT_GRIDSIZE );
			currentPolygon = getFloorplanPolygonForPosition( ref position2 );
			if( currentPolygon != -1 && pointOnFloorplanPolygon( ref position2, currentPolygon ) == true ) {
				return currentPolygon;
			}
			position2 = position + new Vector3( 0, Common.STAIR_STEP_SIZE, -FLOORPLAN_POINT_GRIDSIZE );
			currentPolygon = getFloorplanPolygonForPosition( ref position2 );
			if( currentPolygon != -1 && pointOnFloorplanPolygon( ref position2, currentPolygon ) == true ) {
				return currentPolygon;
			}

			// Didn't see a polygon, punt!
			return -1;
		}

		private bool pointOnFloorplanPolygon( ref Vector3 p, int floorplanPolygonIndex ) {
			if( floorplanPolygonIndex == -1 ) {
				return false;
			}
			Vector3 normal = new Vector3(0,0,0);
			Vector3 d = p;
			Vector3 d2 = d;
			// The downward segment spans 32.0002 units, so a probe raised by the step size can
			// still hit a floor below its start.
			d2.Y -= 16*2+0.0002f;
			if( floorplanPolygon[floorplanPolygonIndex].lineIntersect( ref d, ref d2, ref normal, 0 ) != 0 ) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Intersects a vertical line through p with the polygon; since newP starts as p, the input
		/// height is returned if the call leaves newP unchanged.
		/// </summary>
		private float getHeightForPositionInPolygon( ref Vector3 p, int floorplanPolygonIndex ) {
			Vector3 p1 = p;
			Vector3 p2 = p;
			p2.Y += 1;
			Vector3 newP = p;
			floorplanPolygon[floorplanPolygonIndex].lineIntersect( ref p1, ref p2, ref newP, 0 );
			return newP.Y;
		}
		
		/// <summary>
		/// Descends the BSP tree to a leaf and returns one of its polygon indices, or -1 if a null
		/// child is reached or no leaf entry fits the height.
		/// </summary>
		public int getFloorplanPolygonForPosition( ref Vector3 pos ) {
			FloorplanBspNode thisNode = rootNode;
			Vector3 a = new Vector3();
			int bestPolygon;
			while( thisNode != null ) {
				if( thisNode.polygonInfo.Count != 0 ) {
					bestPolygon = thisNode.polygonInfo.Count - 1;
					// Scans the leaf's entries from the end and keeps the first whose minHeight is
					// at most one unit above pos.Y: with minHeights [0, 100] and pos.Y 50, entry 1
					// fails (50 < 99) and entry 0 is returned.
					while( bestPolygon >= 0 && pos.Y < thisNode.polygonInfo[bestPolygon].minHeight - 1.0f ) {
						bestPolygon--;
					}
					if( bestPolygon < 0 ) {
						return -1;	
					}
					return thisNode.polygonInfo[bestPolygon].polygonIndex;
				}
				
				// The side test drops Y, so the tree splits only on X and Z and height is settled
				// in the leaf.
				a = pos - thisNode.p;
				a.Y = 0;
				if( Vector3.Dot( a, thisNode.n ) < 0 ) {
					thisNode = thisNode.left;
				} else {
					thisNode = thisNode.right;
				}
			}
				
			return -1;
		}

		/// <summary>
		/// Returns false and leaves height unchanged when no polygon is found under the position.
		/// </summary>
		public bool getHeightForPosition( ref Vector3 pos, ref float height ) {
			int floorplanPolygonIndex = getBestFloorplanPolygonForPosition( ref pos );
			if( floorplanPolygonIndex == -1 ) {
				return false;
			}

			height = getHeightForPositionInPolygon( ref pos , floorplanPolygonIndex );

			return true;
		}

		public int getFloorplanPolygonIndexForPosition( ref Vector3 pos ) {
			return getBestFloorplanPolygonForPosition( ref pos );
		}
		#endregion
	}
}
