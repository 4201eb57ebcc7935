/*
 * Keeps dynamic map lights in a per-map pool: create takes a light from the map's inactive list or
 * makes a new one, and Dispose moves it back there. setPosition rebuilds the light's cube-shaped
 * bounding box and the list of visibility polyhedra it touches. calcFrame, called each frame with
 * the user's visibility data, decides whether the light is visible and collects the visible
 * entities it lights or shadows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex {
	public class MapLight {
		
		const int MAX_LIGHTED_ENTTIIES		= 1024;
		const int MAX_TOUCHED_POLYHEDRA		= 1024;
		public const int DEFAULT_FADE_SPEED = 3;
		public const int ALWAYS_PRESENT_MAP_LIGHT_GROUP = -1;
		
		public MapLocation location;
		public float range;
		public Vector3 color;
		public int shadowmapIndex;
		public bool isVisible;

		protected int numLightedEntities;
		protected int numShadowedEntities;
		protected int flags;
		protected int numTouchedPolyhedra;
		
		/// <summary>
		/// Fixed-size buffers; only the first numLightedEntities and numShadowedEntities slots are
		/// valid after calcFrame.
		/// </summary>
		protected Entity[] lightedEntities = new Entity[MAX_LIGHTED_ENTTIIES];
		protected Entity[] shadowedEntities = new Entity[MAX_LIGHTED_ENTTIIES];
		
		protected BoundingBox bbox = new BoundingBox();
		protected int[] touchedPolyhedron = new int[MAX_TOUCHED_POLYHEDRA];

		public static int numSceneLights = 0;


		#region Creation, destruction
		
		/// <summary>
		/// Reused lights keep only what the steps below overwrite; their entity lists were cleared
		/// when RemoveSceneLight pooled them.
		/// </summary>
		public static MapLight create( MapLocation location, Vector3 lightColor, float lightRange, int lightFlags, int shadowmapIndex ) {

			MapLight result = null;
			
			if( location.getMap().iMapGeometry.inactiveLight.Count != 0 ) {
				result = location.getMap().iMapGeometry.inactiveLight[0];
				location.getMap().iMapGeometry.inactiveLight.RemoveAt(0);
			} else {
				result = new MapLight();
			}
			
			result.location = MapLocation.create( location, null);
			// Every collision map except maps 0 and 1 has its polyhedron number reset to -1 on the
			// copied location.
			for( int i = 0; i < Common.NUM_COLLISION_MAPS; ++i ) {
				if( i == 0 || i == 1 ) {
					continue;
				}
				result.location.setPolyhedronNum( i, -1 );
			}
			result.range = lightRange;
			result.color = lightColor;
			if(shadowmapIndex == ALWAYS_PRESENT_MAP_LIGHT_GROUP) {
				// Lights in the always-present group are created at double the given colour.
				result.color *= 2.0f;
			}
			result.flags = lightFlags;
			// Clears bit 1 of the flags, which calcFrame requires before it adds any shadowed
			// entity.
			result.flags &= ~2;
			result.shadowmapIndex = shadowmapIndex;
			result.setPosition( result.location.getPosition() );

			AddSceneLight( result );

			
			return result;
		}
		
		public virtual void Dispose() {
			RemoveSceneLight( this );
		}
		
		public static void AddSceneLight( MapLight light ) {
			light.location.getMap().iMapGeometry.light.Add(light);
		}
		
		/// <summary>
		/// Detaches the location, empties the entity lists and moves the light from the active to
		/// the inactive list; the Contains checks keep a second call from adding the light twice.
		/// </summary>
		public static void RemoveSceneLight( MapLight light ) {
			if( light.location.isAttached() ) {
				light.location.detach();
			}
			light.numLightedEntities = 0;
			light.numShadowedEntities = 0;
			light.numTouchedPolyhedra = 0;
			ArrayListHelper<Entity>.NullRefArray( light.lightedEntities );
			ArrayListHelper<Entity>.NullRefArray( light.shadowedEntities );
			
			if( light.location.getMap().iMapGeometry.light.Contains(light) ) {
				light.location.getMap().iMapGeometry.light.Remove(light);
			}
			if( !light.location.getMap().iMapGeometry.inactiveLight.Contains(light) ) {
				light.location.getMap().iMapGeometry.inactiveLight.Add(light);
			}
		}

		public void setPosition( Vector3 position ) {
			location.setPosition( position );
			// The box is a cube of half-size range: range 100 at (5,0,0) spans (-95,-100,-100) to
			// (105,100,100).
			bbox.min = location.getPosition() - new Vector3( range, range, range );
			bbox.max = location.getPosition() + new Vector3( range, range, range );
			numTouchedPolyhedra = 0;	int[] catchedPolyhedraList;
			location.catchPolyhedra( Common.VIS_COLLISION_MAP, ref bbox, location.getPolyhedronNum(Common.VIS_COLLISION_MAP), out numTouchedPolyhedra, out catchedPolyhedraList );
			// Copies at most MAX_TOUCHED_POLYHEDRA entries, and the count is clamped to match so
			// later loops stay inside touchedPolyhedron.
			for (int i = 0; i < numTouchedPolyhedra && i < MAX_TOUCHED_POLYHEDRA; ++i) {
				touchedPolyhedron[i] = catchedPolyhedraList[i];
			}
			if( numTouchedPolyhedra > MAX_TOUCHED_POLYHEDRA ) {
				numTouchedPolyhedra = MAX_TOUCHED_POLYHEDRA;
			}
		}

		public void setRange( float newRange ) {
			range = newRange;
			// Reapplying the current position rebuilds the bounding box and touched polyhedra for
			// the new range.
			setPosition( location.getPosition() );
		}

		public void setColor( Vector3 newColor ) {
			color = newColor;
		}

		#endregion
		
		#region  calcFrame
		
		public void calcFrame( IntersectionData cameraFrustumIntersectionData, int[] polyhedronVisibilityFromUser, int numVisibleEntitiesFromUser, Entity[] visibleEntitiesFromUser,
		                      int numPossibleVisibleEntitiesFromUser, Entity[] possibleVisibleEntitiesFromUser, MapCalcSet mapCalcSet ) {
			
			numLightedEntities = 0;
			numShadowedEntities = 0;
			
			for (int i = 0; i < MAX_LIGHTED_ENTTIIES; ++i) {
				lightedEntities[ i ] = null;
				shadowedEntities[ i ] = null;
			}
			isVisible = true;

			// A visibility value of 0 for the light's own polyhedron hides it before any entity
			// work is done.
			if( polyhedronVisibilityFromUser[location.getPolyhedronNum(Common.VIS_COLLISION_MAP)] == 0 ) {
				isVisible = false;
				return;
			}
			
			{
				// check whether lighted entities are still within the light's radius
				
				if( ( flags & ( 1 << 0 ) ) != 0 ) {
					for( int i = 0; i < numVisibleEntitiesFromUser; ++i ) {
						Entity entity = visibleEntitiesFromUser[ i ];
						if( ( entity.model != null || ( entity.flags & ( 1 << 22 ) ) != 0 ) ) {
							
							if( ( entity.flags & Entity.Flag.EF_NO_CLIENT_DRAW ) == 0 &&
							   bbox.intersect( ref entity.visibilityBBox ) ) {	// if it's within the lights bounding box
								
								if( numLightedEntities < MAX_LIGHTED_ENTTIIES ) {
									lightedEntities[ numLightedEntities++ ] = entity;
								}
								// An entity is also shadowed unless it has flag bit 23, provided
								// the light has bit 1 set and the shadow list has room.
								if( ( entity.flags & ( 1 << 23 ) ) == 0 && ( flags & ( 1 << 1 ) ) != 0 && numShadowedEntities < MAX_LIGHTED_ENTTIIES ) {
									shadowedEntities[ numShadowedEntities++ ] = entity;
								}
							}
						}
					}					
				}
			}

			
			// with no lighted entities, the light stays visible only if one of its touched polyhedra is visible
			if( numLightedEntities == 0 && numShadowedEntities == 0 ) {
				int i;
				for( i = 0; i < numTouchedPolyhedra; ++i ) {
					// Only the value 2 counts here, while the earlier check hides the light only
					// on 0.
					if( polyhedronVisibilityFromUser[touchedPolyhedron[i]] == 2 ) {
						break;
					}
				}
				if( i == numTouchedPolyhedra ) {
					isVisible = false;
				}
			}
		}
		
		#endregion
		
	}

}
