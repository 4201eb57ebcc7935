/*
 * Looks up floor lighting reference data by position. The stored BSP tree is split on X and Z, and
 * its leaves list reference positions, shadowmap texture coordinates and shadowmap indices.
 * MapFloorplanLight.load reads the shadowmap size and world-to-shadowmap scale, then the tree.
 * getFloorplanPolygonForPosition descends the tree and picks one leaf entry by height.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio; 
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics; 
using Microsoft.Xna.Framework.GamerServices;

namespace SelroBex {
	public class FloorplanLeafLightInfo_t {
		
		public Vector3 position;
		public Vector2 texCoord;
		public int shadowmapIndex;
		
	}
	
	public class FloorplanBspNodeLight {
		
		public FloorplanBspNodeLight left;
		public FloorplanBspNodeLight right;

		public Vector3 p = new Vector3(0, 0, 0);
		public Vector3 n = new Vector3(0, 0, 0);
		public List<FloorplanLeafLightInfo_t> leafInfo = new List<FloorplanLeafLightInfo_t>();
		
		
		/// <summary>
		/// Each node stores a split point and normal, then two flags. If both are zero the node is
		/// a leaf followed by its entry list; otherwise the present children follow, left before
		/// right, so the read order must match the stream.
		/// </summary>
		public static FloorplanBspNodeLight load( ref Reader loader ) {
			int i;
			
			FloorplanBspNodeLight result = new FloorplanBspNodeLight();
			result.p = loader.readVect();
			result.n = loader.readVect();
			
			int hasLeft = loader.readInt();
			int hasRight = loader.readInt();
			if( hasLeft == 0 && hasRight == 0 ) {
				result.left = null;
				result.right = null;
				int len = loader.readInt();
				for( i = 0; i < len; ++i ) {
					FloorplanLeafLightInfo_t leafInfo = new FloorplanLeafLightInfo_t();
					leafInfo.position = loader.readVect( );
					leafInfo.texCoord.X = loader.readFloat();
					leafInfo.texCoord.Y = loader.readFloat();
					leafInfo.shadowmapIndex = loader.readInt();
					result.leafInfo.Add( leafInfo );
				}
			} else {
				if( hasLeft != 0 ) {
					result.left = load( ref loader );
				} else {
					result.left = null;
				}
				if( hasRight != 0 ) {
					result.right = load( ref loader );
				} else {
					result.right = null;
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Only recurses into the children; leaves release nothing.
		/// </summary>
		public void Dispose() {
			if( left != null ) {
				left.Dispose();
			}
			if( right != null ) {
				right.Dispose();
			}
		}
	}
	
	public class MapFloorplanLight {
		
		private FloorplanBspNodeLight rootNode;
		private int shadowmap_width;
		private int shadowmap_height;
		public Vector2 worldToShadowmapScale = new Vector2(0f, 0f);

		public static MapFloorplanLight load( ref Reader loader ) {
			
			MapFloorplanLight result = new MapFloorplanLight();
			
			result.shadowmap_width = loader.readInt();
			result.shadowmap_height = loader.readInt();
			result.worldToShadowmapScale.X = loader.readFloat();
			result.worldToShadowmapScale.Y = loader.readFloat();
			result.rootNode = FloorplanBspNodeLight.load( ref loader );
			
			return result;
		}
		
		/// <summary>
		/// Descends with the same XZ side test as the walking floorplan. In a leaf it keeps the
		/// last entry whose position.Y is at most one unit above pos.Y and copies that entry's
		/// position, texture coordinate and shadowmap index. It returns false, leaving the outputs
		/// unchanged, when no entry fits or a null child is reached.
		/// </summary>
		public bool getFloorplanPolygonForPosition( ref Vector3 pos, ref Vector3 referencePosition, ref Vector2 referenceTextureCoord, ref int shadowmapIndex ) {
			FloorplanBspNodeLight thisNode = rootNode;
			Vector3 a = new Vector3();
			int bestPolygon;
			while( thisNode != null ) {
				if( thisNode.leafInfo.Count != 0 ) {
					bestPolygon = thisNode.leafInfo.Count - 1;
					while( bestPolygon >= 0 && pos.Y < thisNode.leafInfo[bestPolygon].position.Y - 1.0f ) {
						bestPolygon--;
					}
					if( bestPolygon < 0 ) {
						return false;	
					}
					referencePosition = thisNode.leafInfo[bestPolygon].position;
					referenceTextureCoord = thisNode.leafInfo[bestPolygon].texCoord;
					shadowmapIndex = thisNode.leafInfo[bestPolygon].shadowmapIndex;
					return true;
				}
				
				a = pos - thisNode.p;
				a.Y = 0;
				if( Vector3.Dot( a, thisNode.n ) < 0 ) {
					thisNode = thisNode.left;
				} else {
					thisNode = thisNode.right;
				}
			}
				
			return false;
		}
	}
}
