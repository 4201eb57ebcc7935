/*
 * Loads one numbered map from a single stream, then drives its per-frame update and drawing. load
 * reads, in a fixed order: the collision maps, one PVS record per visibility polyhedron, entities,
 * materials, geometry, floorplan light and floorplan. Between steps it updates a shared load
 * percentage. Each drawn frame computes visibility, passes it to the lights, renders the
 * first-person entity to its own target, then renders the main view and HUD. It then marks the
 * frame done so showFrame copies the game target to the screen. The remaining methods pass
 * floorplan and collision queries to the loaded parts.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using System.Diagnostics;

namespace SelroBex
{
/*
	MAP

		MAP COLLISION

		MAP ENTITY

		MAP FLOORPLAN

		MAP GEOMETRY

		MAP VISIBILITY

*/

public class MapRes
{
	/// <summary>
	/// Entity flag bits, set with | and removed with &amp; ~ so the other bits in flags stay
	/// untouched.
	/// </summary>
	private const int FlagEntityHiddenInPlayerView = 0x100000;
	private const int FlagEntityDontDrawButUpdate = 0x200000;
	private const int ConstINTERFACE_scope = 5;

	private MapCollision[] collisionMap;
	private MapCollision[] clientCollisionMap;

	private PolyhedronPVS[] pvs;

	public MapGeometry iMapGeometry = null;
	public MapVisibility iMapVisibility = null;
	public MapFloorplan iMapFloorplan = null;
	public MapFloorplanLight iMapFloorplanLight = null;
	public MapEntity iMapEntity;
	public MapEntityClient iMapEntityClient;
	public bool initialized = false;
	public bool firstFrameRendered;
	public bool firstPersonEntityRendered;

	/// <summary>
	/// Reused between calls and passed by ref to getEntities; their entries are nulled after each
	/// use so no entity stays referenced between calls.
	/// </summary>
	private Entity[] drawIngameView_playerEntity = new Entity[1];
	private Entity[] drawAvatarFaceIcons_playerEntity = new Entity[1];

	public static MapRes load(int mapNum)
	{
		TConfiguration.loadPercentage = 0;

		// Every part below reads from this one Reader in sequence, so the order of the load calls
		// has to match the file's layout.
		Reader loader = new Reader("monke1m" + mapNum + ".w32");

		MapRes map = new MapRes();

		map.iMapEntity = null;
		map.iMapVisibility = null;
		map.iMapGeometry = null;
		map.iMapFloorplan = null;

		TConfiguration.loadPercentage = 10;
		map.collisionMap = new MapCollision[Common.NUM_COLLISION_MAPS];
		for (int i = 0; i < Common.NUM_COLLISION_MAPS; i++)
		{
			map.collisionMap[i] = MapCollision.load(ref loader);
			// Collision loading spans 10 to 40 percent: with 3 collision maps each step adds 30 /
			// 3 = 10, giving 20, 30 and 40; integer division leaves the last value below 40 when
			// the count does not divide 30.
			TConfiguration.loadPercentage = 10 + (i + 1) * (30 / Common.NUM_COLLISION_MAPS);
		}

        map.clientCollisionMap = new MapCollision[Common.NUM_COLLISION_MAPS];
        for (int i = 0; i < Common.NUM_COLLISION_MAPS; i++)
        {
            // Each client map is constructed from the matching server map, so client and server
            // lookups go through separate MapCollision objects.
            map.clientCollisionMap[i] = new MapCollision(map.collisionMap[i]);
        }

		BoundingBox bboxForPolyhedra = new BoundingBox();

		// Unites the boxes of all visibility polyhedra to set the range of the compact vector
		// encoding. The offset is the minimum less 1, cast to short, and the bit count covers the
		// extent plus 1. For min.X = -100.5 and max.X = 200, the offset is -101 and the bits must
		// hold 301, since the casts drop fractions toward zero.
		for (int i=0; i<map.collisionMap[Common.VIS_COLLISION_MAP].polyhedron.Length; i++)
		{
			bboxForPolyhedra.min = Vector3.Min(bboxForPolyhedra.min, map.collisionMap[Common.VIS_COLLISION_MAP].polyhedron[i].bbox.min);
			bboxForPolyhedra.max = Vector3.Max(bboxForPolyhedra.max, map.collisionMap[Common.VIS_COLLISION_MAP].polyhedron[i].bbox.max);
		}
		Common.minOffsetForCompactVectX = (short)(bboxForPolyhedra.min.X-1);
		Common.minOffsetForCompactVectY = (short)(bboxForPolyhedra.min.Y-1);
		Common.minOffsetForCompactVectZ = (short)(bboxForPolyhedra.min.Z-1);
		Common.numBitsForCompactVectX = (byte)Writer.numBitsForUnsignedValue((uint)(bboxForPolyhedra.max.X-bboxForPolyhedra.min.X+1));
		Common.numBitsForCompactVectY = (byte)Writer.numBitsForUnsignedValue((uint)(bboxForPolyhedra.max.Y-bboxForPolyhedra.min.Y+1));
		Common.numBitsForCompactVectZ = (byte)Writer.numBitsForUnsignedValue((uint)(bboxForPolyhedra.max.Z-bboxForPolyhedra.min.Z+1));

		// One PVS record per visibility polyhedron, read in polyhedron order, so getPVS(i) belongs
		// to polyhedron i.
		map.pvs = new PolyhedronPVS[map.collisionMap[Common.VIS_COLLISION_MAP].polyhedron.Length];
		for (int i=0; i<map.collisionMap[Common.VIS_COLLISION_MAP].polyhedron.Length; i++)
		{
			map.pvs[i] = PolyhedronPVS.load(ref loader);
		}

		TConfiguration.loadPercentage = 50;
		map.iMapEntity = MapEntity.load(map, ref loader);

		TConfiguration.loadPercentage = 60;
		// Materials come first because loadGeometry fills the MapGeometry that loadMaterials
		// returns.
		map.iMapGeometry = MapGeometry.loadMaterials(map, ref loader);
		TConfiguration.loadPercentage = 70;
		MapGeometry.loadGeometry(map.iMapGeometry, map, ref loader);

		map.iMapFloorplanLight = MapFloorplanLight.load(ref loader);

		TConfiguration.loadPercentage = 80;
		map.iMapFloorplan = MapFloorplan.load(ref loader);
		
		TConfiguration.loadPercentage = 90;
        map.iMapVisibility = new MapVisibility();

        // initialized is set, and entities initialized, after every part above has loaded.
        map.initialized = true;

        map.iMapEntity.init();

		TConfiguration.loadPercentage = 100;
		
		map.iMapEntityClient = new MapEntityClient();
		
		return map;
	}

	public void Dispose()
	{
		iMapEntity.Dispose();
		iMapEntityClient.Dispose();
		iMapVisibility.Dispose();
		iMapGeometry.Dispose();
		iMapFloorplan.Dispose();
	}

	public void calcFrame(int ms, Writer updateData, Writer updateDataReliable)
	{
        iMapEntity.calcFrame(ms, updateData, updateDataReliable);
    }

    private void renderFirstPersonEntity(UserViewData userViewData)
    {
		firstPersonEntityRendered = false;

        // A player entity is the one case drawn into the first-person target; otherwise
        // firstPersonEntityRendered stays false and drawIngameView composites nothing.
        EntityPlayer entityPlayer = userViewData.firstPersonEntity as EntityPlayer;
        if (entityPlayer != null)
        {
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.firstPersonGunRenderTarget);
            // Cleared to transparent so the later sprite pass lays only the drawn entity over the
            // scene.
            GameApp.graphics.GraphicsDevice.Clear(Color.Transparent);

            Model.drawEffectSkinned.CurrentTechnique = Model.drawEffectSkinnedEffectTechnique_AVPOV;
            Model.drawEffectStatic.CurrentTechnique = Model.drawEffectStaticEffectTechnique_AVPOV;

            Model.drawEffectSkinnedParameterLightColor.SetValue(entityPlayer.clAverageLightColor);
            Model.drawEffectSkinnedParameterLightPosition.SetValue(entityPlayer.clAverageLightDirection);
            Model.drawEffectStaticParameterLightColor.SetValue(entityPlayer.clAverageLightColor);
            Model.drawEffectStaticParameterLightPosition.SetValue(entityPlayer.clAverageLightDirection);

			// hide AV
            userViewData.firstPersonEntity.flags |= FlagEntityHiddenInPlayerView;
			// This draw runs with the hidden-in-player-view bit set, the next one with it cleared,
			// then the effects follow; the bit ends cleared even if it was set before the call.
			userViewData.firstPersonEntity.draw(true);
            userViewData.firstPersonEntity.flags &= ~FlagEntityHiddenInPlayerView;

			// draw AV
			userViewData.firstPersonEntity.draw(true);
			userViewData.firstPersonEntity.drawFX();

            GameApp.graphics.GraphicsDevice.SetRenderTarget(null);

            firstPersonEntityRendered = true;
        }
    }
		
	/// <summary>
	/// Sets or clears the hidden-in-player-view bit on every player entity returned, leaving its
	/// other flags unchanged.
	/// </summary>
	public void setAvatarVisibility(bool setVisible)
	{
		Int32 i;

		Int32 numEntities = 0;

		iMapEntityClient.getEntities(out numEntities, ref drawIngameView_playerEntity, EntityOfTypePlayer.OfType);

		for (i=0; i<numEntities; i++)
		{
			EntityPlayer entityPlayer = drawIngameView_playerEntity[i] as EntityPlayer;
			if (entityPlayer != null)
			{
				if (setVisible)
				{
					entityPlayer.flags &= ~FlagEntityHiddenInPlayerView;
				}
				else
				{
					entityPlayer.flags |= FlagEntityHiddenInPlayerView;
				}
			}
		}

		ArrayListHelper<Entity>.NullRefArray(drawIngameView_playerEntity);
	}

    private void drawIngameView(UserViewData userViewData, SpriteBatch spriteBatch)
    {
        MapRender.renderDeferred(userViewData, this);
		
		// Order: the scene, then the first-person image stretched over the whole viewport, then
		// PresentFXAA, then the HUD, and last the text messages in their own batch with
		// non-premultiplied blending.
		spriteBatch.Begin();
		
		if (firstPersonEntityRendered)
		{
			Rectangle destinationRectangle = new Rectangle(0,0,Camera.iCamera.viewportWidth,Camera.iCamera.viewportHeight);
			spriteBatch.Draw(QuadRenderComponent.firstPersonGunRenderTarget, destinationRectangle, Color.White);
		}
		
		spriteBatch.End();

		MapRender.PresentFXAA();

		spriteBatch.Begin();

		if (userViewData.drawScopeCrosshair)
		{
			Texture2D scopeCrosshairTexture = ResInterfaceTexture.getTexture(ConstINTERFACE_scope);
			QuadRenderComponent.RenderDiffuseKeepAspectRatio(scopeCrosshairTexture);
		}

		userViewData.drawHUD(spriteBatch);
        userViewData.drawObservedPlayerInfo(spriteBatch);
        userViewData.drawScore(spriteBatch);
		userViewData.drawNetdata(spriteBatch);
		
		spriteBatch.End();
		
		spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
        userViewData.drawTextMessages(spriteBatch);
		spriteBatch.End();
		
        GameApp.graphics.GraphicsDevice.SetRenderTarget(null);
    }

    private void showIngameView(SpriteBatch spriteBatch)
    {
		Rectangle destinationRectangle = new Rectangle(0,0,Camera.iCamera.viewportWidth,Camera.iCamera.viewportHeight);

        // Opaque blending copies the game target over the screen without mixing in what was
        // already there.
        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
		spriteBatch.Draw(QuadRenderComponent.gameRenderTarget, destinationRectangle, Color.White);
        spriteBatch.End();
    }

    /// <summary>
    /// Creates face icons lazily: a player whose model has none gets one, and later calls skip it.
    /// </summary>
    private void drawAvatarFaceIcons()
    {
		Int32 i;

		Int32 numEntities = 0;
		
		iMapEntityClient.getEntities(out numEntities, ref drawAvatarFaceIcons_playerEntity, EntityOfTypePlayer.OfType);

		for (i=0; i<numEntities; i++)
		{
			EntityPlayer entityPlayer = drawAvatarFaceIcons_playerEntity[i] as EntityPlayer;
			if (entityPlayer != null)
			{
				if (entityPlayer.avatarModel.avatarFaceIcon == null)
				{
					entityPlayer.avatarModel.setAvatarIcon();
				}
			}
		}

		ArrayListHelper<Entity>.NullRefArray(drawAvatarFaceIcons_playerEntity);
    }

    public void drawFrame(UserViewData userViewData, SpriteBatch spriteBatch)
    {
		// The timing covers only camera intersection setup and visibility; ticks become
		// milliseconds, so 30000 ticks at a frequency of 10000000 give 3 ms.
		long startTime = Stopwatch.GetTimestamp();

		Vector3 cameraPosition = userViewData.cameraLocation.getPosition();
		IntersectionData.forCamera(ref cameraPosition, ref userViewData.cameraAngle, ref userViewData.intersectionData);
		IntersectionData id = userViewData.intersectionData;


		// sets visible polyhedra and entities
		iMapVisibility.setVisibility(userViewData.cameraLocation, ref id);

		long endTime = Stopwatch.GetTimestamp();
		GameApp.frameDrawCalctime = (double)((endTime - startTime) * 1000) / Stopwatch.Frequency;
		
		
		// set light map according to visibility system
		for (int i = 0; i < iMapGeometry.light.Count; i++)
        {
            // Each light gets this frame's visible polyhedra and entity lists, so visibility must
            // be computed before this loop.
            iMapGeometry.light[i].calcFrame(id,
				iMapVisibility.polyhedronVisible,
				iMapVisibility.numVisibleEntities,
				iMapVisibility.visibleEntity,
                iMapVisibility.numPossibleVisibleEntities,
                iMapVisibility.possibleVisibleEntity,
				clientCollisionMap[Common.VIS_COLLISION_MAP].iMapCalcSet);
		}

		// render avatar first person view
		renderFirstPersonEntity(userViewData);
		
		if (userViewData.firstPersonEntity != null)
		{
            // While the main view renders, the first-person entity carries the
            // dont-draw-but-update bit; it is removed right after.
            userViewData.firstPersonEntity.flags |= FlagEntityDontDrawButUpdate;
		}
		
		// draw main in-game view
		drawIngameView(userViewData, spriteBatch);
		
		if (userViewData.firstPersonEntity != null)
		{
            userViewData.firstPersonEntity.flags &= ~FlagEntityDontDrawButUpdate;
		}

		drawAvatarFaceIcons();
		
		// finalize
		firstFrameRendered = true;
    }

    public void showFrame(SpriteBatch spriteBatch)
    {
		// Until drawFrame has completed once, the game target has not been filled by this map, so
		// the screen is cleared to black instead.
		if (firstFrameRendered)
		{
		    showIngameView(spriteBatch);
		}
		else
		{
    		GameApp.graphics.GraphicsDevice.Clear(Color.Black);
		}
    }

    public int findPath(MapLocation origin, MapLocation destination, ref float distance,
		ref Vector3 pointToMoveTo)
	{
		Vector3 vecOrigin = origin.getPosition();
		Vector3 vecDestination = destination.getPosition();

		// The return value, distance and pointToMoveTo all come straight from the floorplan
		// search.
		return iMapFloorplan.findPath(ref vecOrigin, ref vecDestination, ref distance, ref pointToMoveTo);
	}

	public bool positionOnFloorplan(ref Vector3 position)
	{
		return iMapFloorplan.positionOnFloorplan(ref position);
	}
	
	public bool getFloorplanHeight(ref Vector3 position, ref float height)
	{
		 return iMapFloorplan.getHeightForPosition(ref position, ref height);
	}

	public int getFloorplanPolygonIndexForPosition(ref Vector3 position)
	{
		 return iMapFloorplan.getFloorplanPolygonIndexForPosition(ref position);
	}
	
	public MapCollision[] getCollisionMaps(bool clientCollisionMaps)
	{
        // Returns the stored array itself, so changes made through it affect this map.
        if (clientCollisionMaps)
        {
            return clientCollisionMap;
        }
        else
        {
            return collisionMap;
        }
	}

    public MapCollision getClientCollisionMap(int i)
    {
        return clientCollisionMap[i];
    }
    
    public PolyhedronPVS getPVS(int index)
	{
		return pvs[index];
	}
}

}
