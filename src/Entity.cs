/*
 * Base class for game objects on a map. The constructor registers each object with
 * AsyncCalcEntityHelper, and Dispose removes it, frees its server-side id slot, and disposes its
 * location and animation state. Subclasses override the virtual hooks: calcFrame for server
 * simulation, predictFrame for client prediction, asyncCalculation, network reads and writes, and
 * draw or drawFX; the base versions do nothing or return fixed defaults. Ids come from one static
 * 1024-slot table shared by all entities, and collisionSlide moves the entity through its location
 * with wall sliding and optional stair stepping.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SelroBex;

namespace SelroBex
{
	public class Entity
	{
		/// <summary>
		/// Bit values combined into flags and collisionFlags.
		/// </summary>
		public static class Flag
		{
			public const int EF_STAIR_STEPPING = 0x2, EF_NO_CLIENT_DRAW = 0x4, IGNORE_PROJECTILE = 0x400, REST_MODE = 0x4000;
			public const int MASK_SHOT = 0x10002, CONTENTS_SOLID = 0x20000, EF_PROJECTILE = 0x40000;
			public const int NEED_CALC_ASYNC = 0x2000000, EF_DRAW_TRANSPARENT = 0x2000000;
			public const int EF_SIMULATED = 0x4000000, EF_FAST_CLIENT_DRAW = 0x8000000, EF_ASYNC_CALCULATED = 0x10000000;
		}
		public enum size_type { NORMAL = 0 }

		public const int XC_OK = 1, XC_COL_NONE = 0, XC_COL_NORMAL = 2, XC_PROJ_FIXED_POINT = 3;
		public const float XC_WORLD_DIMENSIONS = 2048;
		public const int numNetworkFrameBits = 4, numEntityClassBits = 5;
		public const int XC_NET_FRAME_OPCODE_NUM_BITS = 4, XC_NET_FRAME_INIT_ENTITY = 4, XC_NET_FRAME_INIT_PARTICLE = 7;
		public const int XC_ENTITY_TYPE_NUM_BITS = 5, XC_NUM_PARTICLE_TYPE_BITS = 5, XC_ENTITY_TYPE_PLAYER_SPAWN = 1, XC_ENTITY_TYPE_TELEPORTER = 14;
		public const int XC_PARTICLE_TYPE_BLUE_SPARK = 22, XC_PARTICLE_TYPE_BLOOD_2 = 29, XC_PARTICLE_TYPE_EXPLOSION_CENTER = 30;
		public const int XC_FLAG_NO_INTERACTION = 0x1000, XC_FLAG_PLAYER_EXIT_WHEN_POSSIBLE = 0x4000, XC_FLAG_PLAYER_NEEDS_COLLISION_CHECK = 0x8000;
		public const int XC_FLAG_PLAYER_IS_SPECTATING = 0x1000000, XC_FLAG_NO_NET_FRAMES = 0x2000000, XC_FLAG_MODEL_DATA_VALID = 0x4000000;

		/// <summary>
		/// Position and map membership; most members dereference it, so it must be set (by load, a
		/// create method or directly) before drawing, moving or updating boxes.
		/// </summary>
		public MapLocation		location = null;
		
		public Vector3			angle = new Vector3();
		public int				flags;
		public int				size;
		public Model			model = null;
		public ModelAnimationState	modelAnimationState = null;
		public Entity			owner = null;
		public BoundingBox		collisionBBox = new BoundingBox();
		public BoundingBox		visibilityBBox = new BoundingBox();
		public int				collisionFlags = 0;
		public Vector3			collisionNormal = new Vector3();
		public Entity			collidedWithEntity = null;
		/// <summary>
		/// World matrix built by updateCurrentTransformation and passed to model and particle
		/// drawing.
		/// </summary>
		public Matrix currentTransformation = new Matrix();
		public Vector3 candyColorEffect = Vector3.Zero;
		public int previousAsyncCalculationTicks;
		
		
		private short entityId;
		public Vector3 volumeDimensions;
		
		public Entity()
		{
			size = 1;
			volumeDimensions = new Vector3(32, 32, 32);
			entityId = -1;
			previousAsyncCalculationTicks = Environment.TickCount;
			// Registration happens in the base constructor, before any subclass constructor body
			// has run.
			AsyncCalcEntityHelper.AddEntity(this);
		}

// NOTE if this gets modified, you must modify ALL the subclasses/descendants accordingly!!!	
		public virtual void Dispose()
		{
			// Holds the entity's lock so that teardown does not overlap other code locking the
			// same entity, such as the particle work in subclasses.
			Monitor.Enter(this);
			AsyncCalcEntityHelper.RemoveEntity(this);
			if (location != null)
			{
				// Only server-side locations own a slot in entityIdUsed; client copies take their
				// ids from the network and do not free slots.
				if (!location.isClientLocation() && entityId != -1)
				{
					entityIdUsed[entityId] = 0;
				}
				location.Dispose();
			}
			if (modelAnimationState != null)
			{
				modelAnimationState.Dispose();
			}
			Monitor.Exit(this);
		}

		/// <summary>
		/// 10 bits encode ids 0 to 1023, matching the 1024 entries of entityIdUsed; id 0 is written
		/// on the wire to mean no entity.
		/// </summary>
		public static byte numEntityIdBits = 10;
		private static int numEntityIds = 1024;
		private static byte[] entityIdUsed = new byte[numEntityIds];
		private static int currentEntityIdUsedIndex = 1;//skips entityId 0, which is reserved for nothing
		/// <summary>
		/// Round-robin search that starts after the last id handed out, so a freed id is not reused
		/// at once, and it checks at most 1024 slots. For example, after id 1023 the index becomes
		/// 1024, wraps to 1, and slot 1 is taken if free. If every slot is in use the entity gets
		/// -1, which Dispose treats as holding no slot.
		/// </summary>
		public void assignNextUniqueEntityId()
		{
			for(int i = 0; i < numEntityIds; i++)
			{
				currentEntityIdUsedIndex++;
				if(currentEntityIdUsedIndex == numEntityIds)
				{//skips entityId 0, which is reserved for nothing
					currentEntityIdUsedIndex = 1;
				}
				if(entityIdUsed[currentEntityIdUsedIndex] == 0)
				{
					entityIdUsed[currentEntityIdUsedIndex] = 1;
					entityId = (short)currentEntityIdUsedIndex;
					return;
				}
			}
			entityId = -1;
		}

		public static void load(Entity entity, MapRes map, ref Reader loader)
		{
			// Reads position, then angle, then size; the data must have been written in that same
			// order.
			Vector3 position = loader.readVect();
			entity.angle = loader.readVect();
			entity.size = loader.readInt();
				
			entity.location = MapLocation.create(ref position, map, entity);
		}

		public virtual void init()
		{
		}

		/// <summary>
		/// The base camera looks from the entity's own location and angle, with zoom 1, no HUD and
		/// no first-person entity.
		/// </summary>
		public virtual void setUserView(ref UserViewData userViewData)
		{
			// Creates the camera location once and copies into it on later calls, instead of
			// making a new location every frame.
			if (userViewData.cameraLocation == null)
			{
				userViewData.cameraLocation = MapLocation.create(location, null);
			}
			else
			{
				userViewData.cameraLocation.copyLocationDataFrom(location);
			}
			userViewData.cameraAngle = angle;
			userViewData.cameraZoom = 1.0f;
			userViewData.drawHud = 0;
			userViewData.firstPersonEntity = null;
		}

		/// <summary>
		/// In the subclasses shown, 0 means the entity is finished and 1 means it continues; the
		/// base always returns 1.
		/// </summary>
		public virtual int calcFrame(int ms, Writer writer, Writer reliableWriter)
		{
			return 1;
		}

		public virtual int predictFrame(int ms)
		{
			return 1;
		}


		public virtual void asyncCalculation(int ms)
		{}


		public virtual int writeNetFrameInit(Writer writer)
		{
			return 1;
		}

		public virtual int readNetFrameDelta(Reader reader)
		{
			return 0;
		}

		public virtual int readNetFrameDeltaReliable(Reader reader)
		{
			return 0;
		}

		public virtual void draw(bool shaderUsesTextures)
		{
			// Skipped when there is no model or when EF_NO_CLIENT_DRAW is set.
			if (model != null && (flags & Flag.EF_NO_CLIENT_DRAW) == 0)
			{
				Vector3 position = location.getPosition();
				
				Vector3	normal              = new Vector3();
				Vector2	uvwLightPosition    = new Vector2();
				int		floorPolygonIndex   = 0;
					
				MapRes map = location.getMap();
				// If the position lies on a floorplan polygon, the floor normal, light uv and
				// polygon index are passed on to the model draw; otherwise the simpler overload is
				// used.
				bool	foundInPlan = map.iMapFloorplanLight.getFloorplanPolygonForPosition(ref position, ref normal, ref uvwLightPosition, ref floorPolygonIndex);
					
				if (foundInPlan)
				{
					model.draw(modelAnimationState, ref currentTransformation, ref normal, ref uvwLightPosition, floorPolygonIndex, map, candyColorEffect, shaderUsesTextures);
				}
				else
				{
					model.draw(modelAnimationState, ref currentTransformation, map, candyColorEffect, shaderUsesTextures);
				}
			}
		}
		
		
		public virtual void drawFX()
		{
		}


		public void setModel(int modelId)
		{
			// The old animation state is disposed before the model changes.
			if (modelAnimationState != null)
			{
				modelAnimationState.Dispose();
				modelAnimationState = null;
			}
			
			model = ModelRes.iModelRes.getModel(modelId);
			// Only animated models get a state, and the new state is reset and advanced once
			// before first use.
			if (model != null && model.modelStruct.animated)
			{
				modelAnimationState = model.getModelAnimationStateInstance();
				model.resetAnimation(modelAnimationState, 32);
				model.animate(modelAnimationState, 32, 1, true);
			}
			// Requires location to be set, because both boxes are placed at its position.
			updateBoundingBox();
		}

		/// <summary>
		/// Moves toward destination and slides along walls for up to COLLISION_SLIDE_ITERATIONS
		/// tries, updating destination in place. Returns true if the last try collided, and false
		/// once a move completes with no collision.
		/// </summary>
		public bool collisionSlide(ref Vector3 destination)
		{
			bool	anyCollision = false;
			int	tryStairStepping = 0;
			int	loop;
			Vector3	origVelocity, originalDestination;
			
			originalDestination = destination;
			// Original direction of travel, used later to stop a slide that turns back.
			origVelocity = destination - location.getPosition();
			
			for (loop = 0; loop < Common.COLLISION_SLIDE_ITERATIONS; loop++)
			{
				Vector3	originalLocationIter = location.getPosition();
				Vector3	destinationIter      = destination;
				
				// A result of 0 means the whole move completed; after a collision the surface
				// normal is read from collisionNormal.
				int collisionSlideResult = location.moveEntity(ref destination);
				if (collisionSlideResult == 0)
				{	// no collision, the move is complete
					anyCollision = false;
					break;
				}
				
				anyCollision = true;
				
				Vector3 normal = collisionNormal;
				
				// stair-stepping
				if (normal.Y == 0 && tryStairStepping == 0 && (flags & Flag.EF_STAIR_STEPPING) != 0)
				{	// try a stair walk
					tryStairStepping = 1;
					
					// Height reached by the blocked move, which the entity returns to if the climb
					// is blocked.
					float movedOnY = location.getPosition().Y;
					
					destination = originalLocationIter;
					destination.Y += Common.STAIR_STEP_SIZE;
					
					if (location.moveEntity(ref destination) != 0)
					{	// the stair walk was stopped, go back down to the height reached before
						destination = location.getPosition();
						destination.Y = movedOnY;
						location.moveEntity(ref destination);
					}
					else
					{	// moved up the stair, retry the original move from above the stair
						// Retries this iteration's target raised by the step height; on success
						// the loop ends, and the lowering after the loop puts the entity back
						// down.
						destination = destinationIter;
						destination.Y += Common.STAIR_STEP_SIZE;
						
						originalDestination.Y += Common.STAIR_STEP_SIZE;
						
						if (location.moveEntity(ref destination) == 0)
						{	// the move above the stair completed, break;
							break;
						}
					}
				}
				
				// nudge if the wall is a really hard wall (not on the floor exactly)
				if (normal.Y < 0.7071f)
				{	// nudge using the 2d normal
					normal.Y = 0.0f;
					if (normal.Length() < Common.___EPSILON)
					{
						break;
					}
					normal.Normalize();
				}
				
				// proj is the distance along the normal from the target back to the reached
				// position, plus 0.1. For example, with normal (1, 0, 0), reached x = 10 and
				// target x = 5, proj = 5.1 and the new target x is 10.1, so only the along-wall
				// part of the move remains and the entity stays 0.1 off the wall.
				destination = (location.getPosition() - destinationIter);
				
				float proj = Vector3.Dot(destination, normal);
				proj += 0.1f; // nudge the entity slightly away from the collision normal
				
				destination.X = destinationIter.X + (proj * normal.X);
				destination.Y = destinationIter.Y + (proj * normal.Y);
				destination.Z = destinationIter.Z + (proj * normal.Z);
				
				Vector3 newVelocity = destination - location.getPosition();
				
				// Stops when the slide would run against the original motion, so sliding never
				// carries the entity backward.
				if (Vector3.Dot(newVelocity, origVelocity) <= 0.0f)
				{	// slide is in the opposite direction of original velocity, stop
					break;
				}
			}
			
			// Undoes the stair lift whether or not the climb succeeded.
			if (tryStairStepping != 0)
			{	// come back down by the stair step size
				destination = location.getPosition();
				destination.Y -= Common.STAIR_STEP_SIZE;
				location.moveEntity(ref destination);
			}
			
			return anyCollision;
		}

		public void updateCurrentTransformation()
		{
			// The tilt axis is world X turned by the yaw, so tilting pitches about the entity's
			// own sideways axis.
			Vector3 tiltAxis;
			tiltAxis.X = 1.0f;
			tiltAxis.Y = 0.0f;
			tiltAxis.Z = 0.0f;
			Common.yawRotate(ref tiltAxis, angle.Y);

			// XNA matrices act on row vectors, so the transforms apply in order: roll about Z, yaw
			// about Y, tilt, then translation to the position.
			currentTransformation = Matrix.Identity;
			currentTransformation *= Matrix.CreateRotationZ(angle.Z);
			currentTransformation *= Matrix.CreateRotationY(angle.Y);
			currentTransformation *= Matrix.CreateFromAxisAngle(tiltAxis, angle.X);
			currentTransformation *= Matrix.CreateTranslation(location.getPosition());
		}

		public void updateBoundingBox()
		{
			if (model != null)
			{
				// The visibility box is the model's box offset by the position, or a ±32 cube when
				// there is no model.
				visibilityBBox.min = location.getPosition() + model.bbox.min;
				visibilityBBox.max = location.getPosition() + model.bbox.max;
			}
			else
			{
				visibilityBBox.min = location.getPosition() - new Vector3(32, 32, 32);
				visibilityBBox.max = location.getPosition() + new Vector3(32, 32, 32);
			}
				
			// The collision box is centred on the position with volumeDimensions as its full size;
			// the default 32 cube gives ±16.
			collisionBBox.min = location.getPosition();
			collisionBBox.max = location.getPosition();
			collisionBBox.min -= volumeDimensions * 0.5f;
			collisionBBox.max += volumeDimensions * 0.5f;
		}

		public short getEntityId()
		{
			return entityId;
		}

		public void setEntityId(short id)
		{
			entityId = id;
		}
	}
}
