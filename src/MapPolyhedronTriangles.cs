/*
 * Turns the triangle data read from a stream into one shared vertex buffer, and draws it with a
 * single effect. load reads one object's triangle lists and flat vertex arrays.
 * createVerticesForList then copies the triangles of every object into a single buffer, grouped by
 * material and shadowmap pair, and records where each group and each list starts. drawAllDeferred
 * draws per group, drawAllNoTextures draws the whole range at once, and draw draws one object's
 * lists. Init must run first, since every draw method uses the static effect and parameters it
 * caches.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
public class MapPolyhedronTriangles
{
	/// <summary>
	/// Last textures handed to the effect, kept across calls so drawAllDeferred sets a parameter
	/// only when the material's texture differs; Clear nulls them so the next draw sets all three
	/// again.
	/// </summary>
	private static Texture2D currentDiffuseTexture = null;
	private static Texture2D currentBumpmapTexture = null;
	private static Texture2D currentFullbrightTexture = null;
	/// <summary>
	/// Reads, in this order: the list count; then per list its triangle count, material index and
	/// shadowmap index; then the total triangle count and four float blocks. Each material index
	/// must lie within the passed array. vertexBufferOffset stays null here until
	/// createVerticesForList fills it.
	/// </summary>
	public static MapPolyhedronTriangles load(Material[] material, ref Reader loader)
	{
		MapPolyhedronTriangles triangles = new MapPolyhedronTriangles();
		
		triangles.numTriangleLists = loader.readInt();
		triangles.numListTriangles = new int[triangles.numTriangleLists];
		triangles.material = new Material[triangles.numTriangleLists];
		triangles.materialIndex = new int[triangles.numTriangleLists];
		triangles.shadowmapIndex = new int[triangles.numTriangleLists];
		triangles.listTriangleOffset = new int[triangles.numTriangleLists];
		// Running sum of earlier lists' triangle counts, so each list starts where the previous
		// one ends; counts 4, 2 and 5 give offsets 0, 4 and 6.
		int offset = 0;
		for (int i=0; i<triangles.numTriangleLists; i++)
		{
			triangles.numListTriangles[i] = loader.readInt();

			triangles.materialIndex[i] = loader.readInt();
			triangles.material[i] = material[triangles.materialIndex[i]];

			triangles.shadowmapIndex[i] = loader.readInt();
			triangles.listTriangleOffset[i] = offset;
			offset += triangles.numListTriangles[i];
		}

		triangles.numTriangles = loader.readInt();
		// Three vertices per triangle, with three floats per position and normal and two per
		// texture coordinate; the four blocks below are read back to back, so the file layout must
		// follow this order.
		triangles.position = new float[triangles.numTriangles * 3 * 3];
		triangles.normal = new float[triangles.numTriangles * 3 * 3];
		triangles.texCoord = new float[triangles.numTriangles * 3 * 2];
		triangles.texCoord2 = new float[triangles.numTriangles * 3 * 2];
		
		for (int j=0; j<triangles.numTriangles*3*3; j++)
			triangles.position[j] = loader.readFloat();

		for (int j=0; j<triangles.numTriangles*3*3; j++)
			triangles.normal[j] = loader.readFloat();

		for (int j=0; j<triangles.numTriangles*3*2; j++)
			triangles.texCoord[j] = loader.readFloat();

		for (int j=0; j<triangles.numTriangles*3*2; j++)
			triangles.texCoord2[j] = loader.readFloat();
	
		return triangles;
	}
	
	public static void Clear()
	{
		currentBumpmapTexture = null;
		currentDiffuseTexture = null;
		currentFullbrightTexture = null;
	}
	
	public static void createVerticesForList(MapGeometry mapGeometry)
	{
		int i,j,k, m, n, o;

		// One vertex slot per triangle corner across all objects; each object also gets a
		// start-vertex array with one entry per list, filled below.
		int totalNumTriangles = 0;
		for (i=0; i<mapGeometry.triList.Length; i++)
		{
			totalNumTriangles += mapGeometry.triList[i].numTriangles;
			mapGeometry.triList[i].vertexBufferOffset = new int[mapGeometry.triList[i].numTriangleLists];
		}
		// Flattened material by shadowmap table: material o with shadowmap n sits at o *
		// numShadowmaps + n, so material 2, shadowmap 1 with 4 shadowmaps is entry 9.
		mapGeometry.materialShadowmapVertexBufferOffset = new int[mapGeometry.material.Length * mapGeometry.numShadowmaps];
		mapGeometry.materialShadowmapNumTriangles = new int[mapGeometry.material.Length * mapGeometry.numShadowmaps];

		PositionNormalTextureTBN[] vertexDataTBN = new PositionNormalTextureTBN[totalNumTriangles * 3];
		mapGeometry.numTriangles = totalNumTriangles;

		int vertexBufferOffset = 0;
		// Material-major, then shadowmap order: every list of every object matching the current
		// pair is appended here, so each pair's triangles form one contiguous run that
		// drawAllDeferred draws in one call. A list whose indices fall outside both loop ranges is
		// never copied.
		for (o=0; o<mapGeometry.material.Length; o++)
		{
			for (n=0; n<mapGeometry.numShadowmaps; n++)
			{
				mapGeometry.materialShadowmapNumTriangles[o * mapGeometry.numShadowmaps + n] = 0;
				// The group starts at the next free vertex, counted in vertices, which is the unit
				// DrawPrimitives takes as its start vertex.
				mapGeometry.materialShadowmapVertexBufferOffset[o * mapGeometry.numShadowmaps + n] = vertexBufferOffset;
				for (i=0; i<mapGeometry.triList.Length; i++)
				{
					for (k=0; k<mapGeometry.triList[i].numTriangleLists; k++)
					{
						if (mapGeometry.triList[i].materialIndex[k] == o
							&& mapGeometry.triList[i].shadowmapIndex[k] == n)
						{
							mapGeometry.triList[i].vertexBufferOffset[k] = vertexBufferOffset;
							
							// t is the triangle index inside this object's arrays; corner m of
							// triangle t is vertex t*3+m, so t = 2, m = 1 reads position floats 21
							// to 23 and texture floats 14 and 15.
							int t = mapGeometry.triList[i].listTriangleOffset[k];
							for (j=0; j<mapGeometry.triList[i].numListTriangles[k]; j++)
							{
								for (m=0; m<3; m++)
								{
									vertexDataTBN[vertexBufferOffset].Position.X = mapGeometry.triList[i].position[(t*3+m)*3];
									vertexDataTBN[vertexBufferOffset].Position.Y = mapGeometry.triList[i].position[(t*3+m)*3+1];
									vertexDataTBN[vertexBufferOffset].Position.Z = mapGeometry.triList[i].position[(t*3+m)*3+2];
									vertexDataTBN[vertexBufferOffset].Normal.X = mapGeometry.triList[i].normal[(t*3+m)*3];
									vertexDataTBN[vertexBufferOffset].Normal.Y = mapGeometry.triList[i].normal[(t*3+m)*3+1];
									vertexDataTBN[vertexBufferOffset].Normal.Z = mapGeometry.triList[i].normal[(t*3+m)*3+2];
									vertexDataTBN[vertexBufferOffset].TexCoord0.X = mapGeometry.triList[i].texCoord[(t*3+m)*2];
									vertexDataTBN[vertexBufferOffset].TexCoord0.Y = mapGeometry.triList[i].texCoord[(t*3+m)*2+1];
									vertexDataTBN[vertexBufferOffset].TexCoord1.X = mapGeometry.triList[i].texCoord2[(t*3+m)*2];
									vertexDataTBN[vertexBufferOffset].TexCoord1.Y = mapGeometry.triList[i].texCoord2[(t*3+m)*2+1];

									// The triangle index passed here equals t, so all three
									// corners of a triangle get their tangent frame from the same
									// triangle's data.
									Common.FindTBN(
										mapGeometry.triList[i].position,
										mapGeometry.triList[i].normal,
										mapGeometry.triList[i].texCoord,
										mapGeometry.triList[i].listTriangleOffset[k]+j,
										out vertexDataTBN[vertexBufferOffset].Tangent,
										out vertexDataTBN[vertexBufferOffset].Binormal,
										out vertexDataTBN[vertexBufferOffset].TNormal);

									vertexBufferOffset++;
								}
								t++;
								// Counted in triangles, the unit DrawPrimitives takes as its
								// primitive count.
								mapGeometry.materialShadowmapNumTriangles[o * mapGeometry.numShadowmaps + n]++;
							}
						}
					}
				}
			}
		}

		// Byte offsets follow the field sizes: two Vector3 of 12 bytes, two Vector2 of 8 bytes,
		// then three Vector3 for Tangent, Binormal and TNormal sent as texture coordinates 2 to 4,
		// ending at byte 76. The declaration has to match the PositionNormalTextureTBN field
		// layout for SetData to place values correctly.
		VertexDeclaration vertexDeclaration = new VertexDeclaration(
			new VertexElement[]
			{
				new VertexElement(0, VertexElementFormat.Vector3, 
				    VertexElementUsage.Position, 0),
				new VertexElement(12, VertexElementFormat.Vector3, 
				    VertexElementUsage.Normal, 0),
				new VertexElement(24, VertexElementFormat.Vector2, 
				    VertexElementUsage.TextureCoordinate, 0),
				new VertexElement(32, VertexElementFormat.Vector2, 
				    VertexElementUsage.TextureCoordinate, 1),
				new VertexElement(40, VertexElementFormat.Vector3, 
				    VertexElementUsage.TextureCoordinate, 2),
				new VertexElement(52, VertexElementFormat.Vector3, 
				    VertexElementUsage.TextureCoordinate, 3),
				new VertexElement(64, VertexElementFormat.Vector3, 
				    VertexElementUsage.TextureCoordinate, 4)
			});
		// Sized by vertexBufferOffset, which after the loops equals the number of vertices
		// written.
		mapGeometry.triStripVertexBuffer = new VertexBuffer(GameApp.graphics.GraphicsDevice, 
			vertexDeclaration, vertexBufferOffset, BufferUsage.WriteOnly);
		mapGeometry.triStripVertexBuffer.SetData(vertexDataTBN);
	}
	
	/// <summary>
	/// Walks the table built by createVerticesForList and skips empty pairs, so each non-empty pair
	/// costs one draw per pass. Material texture slots 0, 3 and 1 feed the diffuse, bumpmap and
	/// fullbright parameters. DrawPrimitives reads whatever vertex buffer is set on the device, and
	/// the stored offsets refer to triStripVertexBuffer.
	/// </summary>
	public static void drawAllDeferred(MapGeometry mapGeometry)
	{
		for (int i=0; i<mapGeometry.material.Length; i++)
		{
			for (int j=0; j<mapGeometry.numShadowmaps; j++)
			{
				if (mapGeometry.materialShadowmapNumTriangles[(i * mapGeometry.numShadowmaps) + j] != 0)
				{
					if (currentDiffuseTexture != mapGeometry.material[i].getTexture(0).texture2D)
					{
						effectParameterDiffuseTexture.SetValue(mapGeometry.material[i].getTexture(0).texture2D);
						currentDiffuseTexture = mapGeometry.material[i].getTexture(0).texture2D;
					}
					
					if (currentBumpmapTexture != mapGeometry.material[i].getTexture(3).texture2D)
					{
						effectParameterBumpmapTexture.SetValue(mapGeometry.material[i].getTexture(3).texture2D);
						currentBumpmapTexture = mapGeometry.material[i].getTexture(3).texture2D;
					}
					
					if (currentFullbrightTexture != mapGeometry.material[i].getTexture(1).texture2D)
					{
						effectParameterFullbrightTexture.SetValue(mapGeometry.material[i].getTexture(1).texture2D);
						currentFullbrightTexture = mapGeometry.material[i].getTexture(1).texture2D;
					}
					
					// Textures are set before the passes so each Apply carries them to the device.
					for (var pass=0; pass<drawEffect.CurrentTechnique.Passes.Count; pass++)
					{
						drawEffect.CurrentTechnique.Passes[pass].Apply();
						GameApp.graphics.GraphicsDevice.DrawPrimitives(
							PrimitiveType.TriangleList,
							mapGeometry.materialShadowmapVertexBufferOffset[(i * mapGeometry.numShadowmaps) + j], 
							mapGeometry.materialShadowmapNumTriangles[(i * mapGeometry.numShadowmaps) + j]);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Draws the buffer as one range from vertex 0 with mapGeometry.numTriangles as the count,
	/// ignoring materials.
	/// </summary>
	public static void drawAllNoTextures(MapGeometry mapGeometry)
	{
					for (var pass=0; pass<drawEffect.CurrentTechnique.Passes.Count; pass++)
					{
						drawEffect.CurrentTechnique.Passes[pass].Apply();
							GameApp.graphics.GraphicsDevice.DrawPrimitives(
								PrimitiveType.TriangleList,
								0, 
								mapGeometry.numTriangles);
					}
	}
	
	/// <summary>
	/// Draws this object's lists one at a time from the start vertices recorded by
	/// createVerticesForList, which must have run first; an object with no triangles returns before
	/// reading them.
	/// </summary>
	public void draw()
	{
		if (numTriangles == 0)
			return;

		for (int i=0; i<numListTriangles.Length; i++)
		{
	        for (var pass=0; pass<drawEffect.CurrentTechnique.Passes.Count; pass++)
	        {
	            drawEffect.CurrentTechnique.Passes[pass].Apply();
				GameApp.graphics.GraphicsDevice.DrawPrimitives(
					PrimitiveType.TriangleList, 
					vertexBufferOffset[i],
					numListTriangles[i]);
	        }
		}
	}

	private int numTriangles;

	private int numTriangleLists;
	private int[] numListTriangles;

	/// <summary>
	/// Index of each list's first triangle within this object's vertex arrays, set in load.
	/// </summary>
	private int[] listTriangleOffset;

	// TRIANGLE LISTS:
	//  [i*9+0]   v0.x
	//  [i*9+1]   v0.y
	//  [i*9+2]   v0.z
	//  [i*9+3]   v1.x
	//  [i*9+4]   v1.y
	//  [i*9+5]   v1.z
	//  [i*9+6]   v2.x
	//  [i*9+7]   v2.y
	//  [i*9+8]   v2.z
	float[] position;

	// per-vertex normal
	float[] normal;

	// UV-coordinates
	//  [i*2]
	//  [i*2+1]
	float[] texCoord;
	float[] texCoord2;

	int[] materialIndex;
	Material[] material;
	int[] shadowmapIndex; 

	int[] vertexBufferOffset;  // index within the game-map geometry defined vertex buffer


	public static Effect drawEffect;
	public static EffectTechnique effectTechnique_TDECAL;
	public static EffectTechnique effectTechnique_TDEF;
	public static EffectTechnique effectTechnique_TDEF2;
	
	public static EffectParameter effectParameterDecalTexture;
	public static EffectParameter effectParameterDecalPosition;
	public static EffectParameter effectParameterDecalSize;

	public static EffectParameter effectParameterDecalOpacity;

	public static EffectParameter effectParameterLightPosition;
	public static EffectParameter effectParameterLightRange;
	public static EffectParameter effectParameterLightColor;

	public static EffectParameter effectParameterDiffuseTexture;
	public static EffectParameter effectParameterBumpmapTexture;
	public static EffectParameter effectParameterFullbrightTexture;

	public static CameraEffectParameters effectParameterCamera;
	


	/// <summary>
	/// Loads the map effect, then caches its three techniques and the parameter handles by name,
	/// bundling the camera transforms and position into one CameraEffectParameters.
	/// </summary>
	public static void Init(ContentManager contentManager)
	{
		drawEffect = contentManager.Load<Effect>("Effects/mapdiffx");


		effectTechnique_TDECAL = drawEffect.Techniques["TDECAL"];		
		effectTechnique_TDEF = drawEffect.Techniques["TDEF"];
		effectTechnique_TDEF2 = drawEffect.Techniques["TDEF2"];

		effectParameterDecalTexture = drawEffect.Parameters["decalTexture"];
		effectParameterDecalPosition = drawEffect.Parameters["decalPosition"];
		effectParameterDecalSize = drawEffect.Parameters["decalSize"];

		effectParameterDecalOpacity = drawEffect.Parameters["decalOpacity"];

		effectParameterLightPosition = drawEffect.Parameters["lightPosition"];
		effectParameterLightRange = drawEffect.Parameters["lightRange"];
		effectParameterLightColor = drawEffect.Parameters["lightColor"];
		
		effectParameterDiffuseTexture = drawEffect.Parameters["diffuseTexture"];
		effectParameterBumpmapTexture = drawEffect.Parameters["bumpmapTexture"];
		effectParameterFullbrightTexture = drawEffect.Parameters["fullbrightTexture"];
		
		effectParameterCamera = new CameraEffectParameters(
			drawEffect.Parameters["worldTransform"],
			drawEffect.Parameters["viewTransform"],
			drawEffect.Parameters["projectionTransform"],
			drawEffect.Parameters["worldViewProjTransform"],
			drawEffect.Parameters["cameraPosition"]);
	}
}

}
