/*
 * Loads a map's renderable geometry in two calls that must run in order. loadMaterials reads the
 * materials and the groups of shadowmap textures. loadGeometry then reads the triangle lists
 * against those materials and builds the shared vertex data through
 * MapPolyhedronTriangles.createVerticesForList.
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
	public class MapGeometry {
		
		public MapPolyhedronTriangles[] triList;
		public Material[] material;
		public int numTriangles = 0;
		public int numShadowmaps = 0;
		public Texture[][] shadowmap;
		public List<MapLight> light = new List<MapLight>();
		public List<MapLight> inactiveLight = new List<MapLight>();
		
		public VertexDeclaration triStripVertexDecl;
		public VertexBuffer triStripVertexBuffer;
		public int[] materialShadowmapVertexBufferOffset;
		public int[] materialShadowmapNumTriangles;

		
		#region MapGeometry Loading 
		
		
		public static MapGeometry loadMaterials( MapRes map, ref Reader loader ) {
			int i, j;
			
			MapGeometry result = new MapGeometry();
			
			//load materials
			result.material = new Material[loader.readInt()];
			for( i = 0; i < result.material.Length; ++i ) {
				result.material[i] = Material.load( ref loader );
			}
			
			//load shadowmaps
			int numShadowmapGroups = loader.readInt();
			result.shadowmap = new Texture[numShadowmapGroups][];
			for( i = 0; i < numShadowmapGroups; ++i ) {
				// Overwritten for every group, so after loading it holds the count of the last
				// group only.
				result.numShadowmaps = loader.readInt();
				result.shadowmap[i] = new Texture[result.numShadowmaps];
				for( j = 0; j < result.numShadowmaps; ++j ) {
					result.shadowmap[i][j] = Texture.load( ref loader, false, -1 );
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Needs mapGeometry.material from loadMaterials already set, because every triangle list
		/// is loaded against it.
		/// </summary>
		public static void loadGeometry( MapGeometry mapGeometry, MapRes map, ref Reader loader ) {
			
			int i;
			int numTriLists = loader.readInt();
			// The stream stores all PolyhedronGeometry records before the triangle lists, so these
			// reads must run first even though their results are not stored here.
			for( i = 0; i < numTriLists; ++i ) {
				//load tristrip vertices
				PolyhedronGeometry.load( ref loader );
			}
			mapGeometry.triList = new MapPolyhedronTriangles[numTriLists];
			for( i = 0; i < numTriLists; ++i ) {
				mapGeometry.triList[i] = MapPolyhedronTriangles.load( mapGeometry.material, ref loader );
			}
			MapPolyhedronTriangles.createVerticesForList( mapGeometry );
		}
		
		
		#endregion
		
		public void Dispose() {
		}
	}
	
}
