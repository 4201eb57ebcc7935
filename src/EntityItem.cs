/*
 * Defines three map entities: pickup items, jump pads and lights. On the server, items are loaded
 * from the map or spawned as backpacks. Each calcFrame they look for an intersecting solid player,
 * add their amounts with clamping, detach and count down to respawn, and send changes of their
 * attached bit as delta messages. Clients build items from init frames, play sounds when the
 * reliable state bit changes, and spin and scale the models. They also run particle effects under
 * a lock on the entity, which Dispose and drawFX share. Jump pads work out a launch velocity once
 * in init and give it to grounded players that touch them.
 */
using System;
using Microsoft.Xna.Framework;

namespace SelroBex
{
	public class EntityItem : Entity
	{
		/// <summary>
		/// Used both as the lifetime of a backpack and as the respawn delay of the ammo item types,
		/// in milliseconds.
		/// </summary>
		private const int BACKPACK_LIFETIME = 20000;
		/// <summary>
		/// Particle settings for the backpack effect; lifetimes are in milliseconds.
		/// </summary>
		private const int NUM_PARTICLES = 100;
		private const int PARTICLE_LIFETIME = 2000;
		private const float POINT_SIZE = 5.0f;

		/// <summary>
		/// Selects model, amounts and respawn delay in init; 21 is the backpack type, which alone
		/// gets particles and a light on the client.
		/// </summary>
		private int itemType;

		/// <summary>
		/// The amounts from here to weapon_flag are added to the picking player in calcFrame;
		/// weapon_flag is ORed in as a byte.
		/// </summary>
		private int health;
		private int armor;
		private int ammo_bullets;
		private int ammo_shells;
		private int ammo_rockets;
		private int ammo_rod;
		private int weapon_flag;

		private EntityParticleGroup particles;
		private MapLight mapLight;

		/// <summary>
		/// clRandom drives particle respawns on the client; svRandom adds the random respawn delay
		/// on the server.
		/// </summary>
		private RandomHelper clRandom;
		private RandomHelper svRandom;

		/// <summary>
		/// -1 means no expiry; only a positive value counts down in calcFrame, and reaching zero
		/// makes calcFrame return 0.
		/// </summary>
		private int lifetime = -1;
		/// <summary>
		/// Milliseconds to wait after a pickup; rand_respawn_time is the bound of an extra random
		/// delay, and 0 adds none.
		/// </summary>
		private int respawn_time;
		private int rand_respawn_time;

		// server variable
		private bool svLastTransmittedStateReliable;
		/// <summary>
		/// Separate from the reliable tracker above, so a change sent on one writer is still sent
		/// on the other writer later.
		/// </summary>
		private bool svLastTransmittedStateUnreliable;

		// client variables
		private DelayedValue itemSize;
		/// <summary>
		/// Positive while the item is taken and waiting to respawn; calcFrame only checks for
		/// pickups while this is not positive.
		/// </summary>
		private int timeToRespawn;

		/// <summary>
		/// Builds a server item from map data; the type comes from the caller rather than the
		/// reader.
		/// </summary>
		public static EntityItem load(int type, MapRes map, ref Reader loader)
		{
			// read item type
			EntityItem item = new EntityItem();
			Entity.load(item, map, ref loader);
			item.itemType = type;

			item.svRandom = new RandomHelper();

			item.assignNextUniqueEntityId();

			return item;
		}

		/// <summary>
		/// Spawns a type 21 item at the player's location holding all of the player's ammo and
		/// weapon flags, expiring after BACKPACK_LIFETIME.
		/// </summary>
		static public void CreateBackpackForPlayer(EntityPlayer playerEntity)
		{
			EntityItem backpackEntity = new EntityItem();
			backpackEntity.itemType = 21;
			backpackEntity.location = MapLocation.create(playerEntity.location, backpackEntity);
			backpackEntity.lifetime = BACKPACK_LIFETIME;
			backpackEntity.respawn_time = BACKPACK_LIFETIME;
			// init runs before the copies below; its case 21 sets no amounts, so the copied values
			// are kept.
			backpackEntity.init();

			backpackEntity.ammo_bullets = playerEntity.ammo_bullets;
			backpackEntity.ammo_shells = playerEntity.ammo_shells;
			backpackEntity.ammo_rockets = playerEntity.ammo_rockets;
			backpackEntity.ammo_rod = playerEntity.ammo_rod;
			backpackEntity.weapon_flag = playerEntity.svAvailableWeaponsFlag;

			backpackEntity.svRandom = new RandomHelper();
			backpackEntity.assignNextUniqueEntityId();
		}

		/// <summary>
		/// Locks the same object as asyncCalculation and drawFX, so particles are not freed while
		/// being simulated or drawn; nulling the fields makes later calls skip them.
		/// </summary>
		public override void Dispose()
		{
			lock (this) {
				if (particles != null) {
					EntityParticleGroupCollection.freeInstance(particles);
					particles = null;
				}
				if (mapLight != null) {
					MapLight.RemoveSceneLight(mapLight);
					mapLight = null;
				}
			}

			base.Dispose();
		}

		public override void init()
		{
			// Bit 2048 is the "attached" state used by writeNetFrameInit, the delta writer and
			// calcFrame; every item starts present.
			flags = 2048;
			collisionFlags = 0;
			timeToRespawn = -1;

			switch (itemType) {
				case 6:
					setModel(8);
					candyColorEffect = new Vector3(1.0f, 0.0f, 0.0f);
					flags |= Define.ENTITY_FLAG_ITEM_HEALTH;
					health = 10;
					respawn_time = 25 * 1000;
					break;

				case 7:
					setModel(9);
					candyColorEffect = new Vector3(1.0f, 0.0f, 0.0f);
					flags |= Define.ENTITY_FLAG_ITEM_HEALTH;
					health = 25;
					respawn_time = 25 * 1000;
					break;

				case 8:
					setModel(10);
					candyColorEffect = new Vector3(1.0f, 0.0f, 0.0f);
					flags |= Define.ENTITY_FLAG_ITEM_HEALTH;
					health = 100;
					respawn_time = 50 * 1000;
					break;

				case 9:
					setModel(6);
					candyColorEffect = new Vector3(1.0f, 1.0f, 0.0f);
					flags |= Define.ENTITY_FLAG_ITEM_ARMOR;
					armor = 50;
					respawn_time = 30 * 1000;
					break;

				case 10:
					setModel(7);
					candyColorEffect = new Vector3(1.0f, 0.0f, 0.0f);
					flags |= Define.ENTITY_FLAG_ITEM_ARMOR;
					armor = 100;
					respawn_time = 45 * 1000;
					break;

				case 2:
					setModel(2);
					candyColorEffect = new Vector3(1.0f, 1.0f, 1.0f);
					// Flag 128 marks ammo pickups; the client's pickup sound check tests it before
					// the other categories.
					flags |= 128;
					ammo_bullets = 20;
					// Ammo items reuse BACKPACK_LIFETIME as a 20 s respawn delay.
					respawn_time = BACKPACK_LIFETIME;
					break;

				case 3:
					setModel(3);
					candyColorEffect = new Vector3(1.0f, 1.0f, 1.0f);
					flags |= 128;
					ammo_shells = 5;
					respawn_time = BACKPACK_LIFETIME;
					break;

				case 4:
					setModel(4);
					candyColorEffect = new Vector3(1.0f, 1.0f, 1.0f);
					flags |= 128;
					ammo_rockets = 5;
					respawn_time = BACKPACK_LIFETIME;
					break;

				case 5:
					setModel(5);
					candyColorEffect = new Vector3(1.0f, 1.0f, 1.0f);
					flags |= 128;
					ammo_rod = 5;
					respawn_time = BACKPACK_LIFETIME;
					break;

				case 11:
					setModel(13);
					candyColorEffect = new Vector3(0.0f, 0.0f, 1.0f);
					flags |= Define.ENTITY_FLAG_ITEM_WEAPON;
					weapon_flag = (int)WEAPON_TYPE.WEAPON_TYPE_2;
					// Weapons add ammo with +=, so this pickup gives 20 bullets, 5 shells, 2
					// rockets and the weapon bit, and respawns after 10000 ms plus up to 5000 ms
					// more.
					ammo_bullets += 20;
					ammo_shells += 5;
					ammo_rockets += 2;
					respawn_time = 10000;
					rand_respawn_time = 5000;
					break;

				case 12:
					setModel(14);
					candyColorEffect = new Vector3(0.0f, 0.0f, 1.0f);
					flags |= Define.ENTITY_FLAG_ITEM_WEAPON;
					weapon_flag = (int)WEAPON_TYPE.WEAPON_TYPE_3;
					ammo_rockets += 5;
					respawn_time = 10000;
					rand_respawn_time = 5000;
					break;

				case 13:
					setModel(15);
					candyColorEffect = new Vector3(0.0f, 0.0f, 1.0f);
					flags |= Define.ENTITY_FLAG_ITEM_WEAPON;
					weapon_flag = (int)WEAPON_TYPE.WEAPON_TYPE_4;
					ammo_rod += 5;
					respawn_time = 10000;
					rand_respawn_time = 5000;
					break;

				// Backpacks get no amounts here; the server fills them in CreateBackpackForPlayer.
				case 21:
					setModel(27);
					candyColorEffect = new Vector3(0.0f, 1.0f, 0.0f);
					break;

				default:
					setModel(0);
					break;
			}

			location.attach();

			// Both trackers match the 2048 bit set above, so no delta is written until a pickup or
			// respawn changes it.
			svLastTransmittedStateReliable = true;
			svLastTransmittedStateUnreliable = true;

			updateCurrentTransformation();
		}


		/// <summary>
		/// Client side: reads the position and then the attached bit, in the order
		/// writeNetFrameInit writes them after the type.
		/// </summary>
		public static EntityItem readNetFrameInit(Game game, Reader reader, short entityId, int entityType)
		{
			EntityItem item = new EntityItem();
			Vector3 position = reader.readVectAsInt();
			item.size = XC_COL_NONE;

			// Create location
			item.location = MapLocation.createClient(ref position, game.GetMap(), item);
			// A position the client map cannot place gives no entity; the item is disposed and
			// null is returned.
			if (item.location == null) {
				item.Dispose();
				return null;
			}

			item.setEntityId(entityId);
			item.itemType = entityType;

			item.clRandom = new RandomHelper();
			// init attaches the item and sets bit 2048 on the client too; the attached bit read
			// below may then detach it.
			item.init();

			item.itemSize = new DelayedValue(0, 500);

			byte attached = (byte)reader.readBitUnsignedValue(1);
			if (attached == 0) {
				item.location.detach();
				// Setting the value directly means a newly seen item shows at full size or not at
				// all, instead of growing in.
				item.itemSize.SetValue(0);
			}
			else {
				item.itemSize.SetValue(1);
			}

			if (item.itemType == 21) {
				item.particles = EntityParticleGroupCollection.getInstance();
				item.particles.set(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

				int i;
				for (i = 0; i < NUM_PARTICLES; i++) {
					// Staggers the start ages as 2000 + 20*i ms (particle 50 starts at 3000), so
					// the first wrap spreads the particles over the whole cycle.
					item.particles.particleLifetime[i] = (PARTICLE_LIFETIME + i * PARTICLE_LIFETIME / NUM_PARTICLES);
				}

				if (item.location.isAttached()) {
					// The green light exists only while the backpack is attached; a pickup removes
					// it in readNetFrameDeltaReliable.
					item.mapLight = MapLight.create(item.location, new Vector3(0.0f, 1.0f, 0.0f), 64.0f, 1, MapLight.ALWAYS_PRESENT_MAP_LIGHT_GROUP);
				}

				// drawFX draws particles only with this flag set.
				item.flags |= Flag.EF_DRAW_TRANSPARENT;
			}

			return (item);
		}

		/// <summary>
		/// Must match readNetFrameInit: opcode, id, type cut to a byte, position, then one attached
		/// bit taken from flag 2048.
		/// </summary>
		public override int writeNetFrameInit(Writer writer)
		{
			writer.writeBitUnsignedValue(XC_NET_FRAME_INIT_ENTITY, XC_NET_FRAME_OPCODE_NUM_BITS);
			writer.writeBitUnsignedValue((ushort)getEntityId(), numEntityIdBits);
			writer.writeBitUnsignedValue((byte)itemType, XC_ENTITY_TYPE_NUM_BITS);
			writer.writeVectAsInt(location.getPosition());
			writer.writeBitUnsignedValue((uint)((flags & 2048) != 0 ? 1 : 0), 1);
			return (1);
		}

		public override int readNetFrameDeltaReliable(Reader reader)
		{
			// Reads only the state bit at the end of the message from
			// writeNetFrameDeltaReliable(Writer, bool); the header fields before it are not read
			// here.
			byte attached = (byte)reader.readBitUnsignedValue(1);

			if (attached != 0) {
				// Respawn
				if (!location.isAttached()) {
					location.attach();
					EntityItemSpawnPop.create(location);

					Sound.playSound(12, location.getPosition());
				}
			}
			else {
				if (location.isAttached()) {
					location.detach();

					// pickup
					if ((flags & 128) != 0) {
						Sound.playSound(8, location.getPosition());
					}
					else if ((flags & Define.ENTITY_FLAG_ITEM_HEALTH) != 0) {
						Sound.playSound(10, location.getPosition());
					}
					else if ((flags & Define.ENTITY_FLAG_ITEM_ARMOR) != 0) {
						Sound.playSound(9, location.getPosition());
					}
					else if ((flags & Define.ENTITY_FLAG_ITEM_WEAPON) != 0) {
						Sound.playSound(11, location.getPosition());
					}
					else {
						Sound.playSound(17, location.getPosition());
					}

					if (mapLight != null) {
						MapLight.RemoveSceneLight(mapLight);
						mapLight = null;
					}
				}
			}

			return (1);
		}

		/// <summary>
		/// Writes a message only when the attached bit differs from the last one sent on the chosen
		/// writer: opcode 9, id, an 8-bit zero, a 3-bit count of 1, then the bit.
		/// </summary>
		private int writeNetFrameDeltaReliable(Writer writer, bool isReliable)
		{
			bool attached = (flags & 2048) != 0;

			if ((isReliable && attached != svLastTransmittedStateReliable) ||
				(!isReliable && attached != svLastTransmittedStateUnreliable))
			{
				writer.writeBitUnsignedValue(9, XC_NET_FRAME_OPCODE_NUM_BITS);
				writer.writeBitUnsignedValue((ushort)getEntityId(), numEntityIdBits);
				writer.writeBitUnsignedValue(0, 8);
				writer.writeBitUnsignedValue(1, 3); // one var follows
				writer.writeBitUnsignedValue(attached ? (uint)1 : 0, 1);

				if (isReliable) {
					svLastTransmittedStateReliable = attached;
				}
				else {
					svLastTransmittedStateUnreliable = attached;
				}
			}

			return (1);
		}


		/// <summary>
		/// Server step: backpack expiry, then either the respawn countdown or the pickup check,
		/// then a delta on one of the two writers.
		/// </summary>
		public override int calcFrame(int ms, Writer updateWriter, Writer reliableWriter)
		{
			// A backpack starts at 20000; at 50 ms per frame it expires after 400 frames.
			if (lifetime > 0) {
				lifetime -= ms;
				if (lifetime <= 0) {
					if (location.isAttached()) {
						EntityItemSpawnPop.writeNetInit(location.getPosition(), updateWriter);
					}
					// Returning 0 skips the pickup check and the delta write for this frame.
					return 0;
				}
			}

			// respawn
			if (timeToRespawn > 0) {
				timeToRespawn -= ms;
				// When the wait ends, the item reattaches and sets bit 2048 again, so the next
				// delta sends 1.
				if (timeToRespawn <= 0) {
					location.attach();
					flags |= 2048;
					flags &= ~Define.ENTITY_FLAG_TOBEREMOVED;
				}
			}
			else {
				// see if we hit somebody
				int numEntities;
				Entity[] locationEntities;
				location.getIntersectingEntities(ref collisionBBox,
												 out numEntities, out locationEntities);
				int i;
				for (i = 0; i < numEntities; i++) {
					EntityPlayer player = locationEntities[i] as EntityPlayer;

					// Only solid players can pick up, and the break below lets at most one player
					// take the item per frame.
					if (player != null && (player.flags & (int)FLAGS.NONSOLID) == 0) {
						// hit
						player.ammo_bullets += ammo_bullets;
						player.ammo_shells += ammo_shells;
						player.ammo_rockets += ammo_rockets;
						player.ammo_rod += ammo_rod;

						player.health += health;
						player.armor += armor;

						player.svAvailableWeaponsFlag |= (byte)weapon_flag;

						// Example: type 11 waits 10000 ms plus svRandom.randI(5000); while
						// positive, the pickup branch is skipped.
						timeToRespawn = respawn_time;
						if (rand_respawn_time != 0) {
							timeToRespawn += svRandom.randI(rand_respawn_time);
						}

						// Clamping comes after adding: health 95 plus a 25 pickup gives 120, which
						// is cut to MAX_HEALTH.
						if (player.health > EntityPlayer.MAX_HEALTH) {
							player.health = EntityPlayer.MAX_HEALTH;
						}
						if (player.armor > EntityPlayer.MAX_ARMOR) {
							player.armor = EntityPlayer.MAX_ARMOR;
						}
						if (player.ammo_bullets > EntityPlayer.MAX_AMMO_BULLETS) {
							player.ammo_bullets = EntityPlayer.MAX_AMMO_BULLETS;
						}
						if (player.ammo_shells > EntityPlayer.MAX_AMMO_SHELLS) {
							player.ammo_shells = EntityPlayer.MAX_AMMO_SHELLS;
						}
						if (player.ammo_rockets > EntityPlayer.MAX_AMMO_ROCKETS) {
							player.ammo_rockets = EntityPlayer.MAX_AMMO_ROCKETS;
						}
						if (player.ammo_rod > EntityPlayer.MAX_AMMO_ENERGY) {
							player.ammo_rod = EntityPlayer.MAX_AMMO_ENERGY;
						}
						location.detach();

						// Clearing bit 2048 makes the next delta send 0, which makes clients
						// detach and play the pickup sound.
						flags &= ~2048;
						flags |= Define.ENTITY_FLAG_TOBEREMOVED;
						break;
					}
				}
				ArrayListHelper<Entity>.NullRefArray(locationEntities);
			}

			// The same change tracking serves both writers; each keeps its own last-sent state.
			if (GameServer.doFlushNonTimeCriticalReliable) {
				// flush all non-time critical to reliable
				writeNetFrameDeltaReliable(reliableWriter, true);
			}
			else {
				// Frame is all time critical updates.
				// But its still reliable
				writeNetFrameDeltaReliable(updateWriter, false);
			}

			return (1);
		}

		public override int predictFrame(int ms)
		{
			// Spins pi radians per second; a 16 ms frame turns about 0.05 rad.
			this.angle.Y += MathHelper.Pi * (float)ms * 0.001f; // 180 degrees per second

			updateCurrentTransformation();

			// Set weight according to state
			itemSize.tick(location.isAttached() ? 1 : 0, ms);

			// Scale model (optimization)
			if (location.isAttached() && itemSize.isSwitching()) {
				// Model scaled before translation
				this.currentTransformation = Matrix.CreateScale(itemSize.weight()) * this.currentTransformation;
			}
			return (1);
		}

		public override void asyncCalculation(int ms)
		{
			// The lock keeps Dispose from freeing particles during the update.
			lock (this) {
				if (particles != null) {

					if ((flags & Flag.EF_SIMULATED) == 0) {
						// make first move
						int passedTime;
						// Warm-up runs 81 steps of 25 ms (0 to 2000 inclusive), so the effect is
						// in steady state when first drawn.
						for (passedTime = 0; passedTime <= PARTICLE_LIFETIME; passedTime += 25) {
							calcParticleFrame(25);
						}
						flags |= Flag.EF_SIMULATED;
					}

					calcParticleFrame(ms);
				}
			}
		}

		public override void drawFX()
		{
			// Only backpacks have particles; the lock guards against Dispose freeing them
			// mid-draw.
			if (itemType == 21 && (flags & Flag.EF_DRAW_TRANSPARENT) != 0) {
				lock (this) {
					if (particles != null) {
						this.particles.draw(ref this.currentTransformation);
					}
				}
			}
		}

		// item particles
		public void calcParticleFrame(int ms)
		{
			// Ages and moves each particle. On wrapping, a particle is placed on a sphere of
			// radius 32 and given half the vector toward a point within 4 of the centre. Over the
			// 2 s life it travels dir + (endDir - dir) * 0.5 * 2 = endDir.
			int i;
			float delta = (float)ms * 0.001f; // convert to sec
			for (i = 0; i < NUM_PARTICLES; i++) {
				particles.particleLifetime[i] += ms;
				particles.particlePosition[i] += particles.particleSpeed[i] * delta;
				// A loop rather than an if, so a step longer than the lifetime still leaves the
				// age below PARTICLE_LIFETIME.
				while (particles.particleLifetime[i] >= PARTICLE_LIFETIME) {
					particles.particleLifetime[i] -= PARTICLE_LIFETIME;
					Vector3 dir = new Vector3(
									clRandom.randF(32) - 16,
									clRandom.randF(32) - 16,
									clRandom.randF(32) - 16);
					// Guards Normalize against a near-zero random vector.
					if (dir.LengthSquared() < 0.0001) {
						dir = new Vector3(1.0f, 1.0f, 1.0f);
					}
					dir.Normalize();
					dir *= 32.0f;
					particles.particlePosition[i] = dir;
					// End position = 0, 0, 0
					Vector3 endDir = new Vector3(
									clRandom.randF(8) - 4,
									clRandom.randF(8) - 4,
									clRandom.randF(8) - 4);
					particles.particleSpeed[i] = endDir - dir;
					particles.particleSpeed[i] *= 0.5f;
				}
				// Green with alpha rising with age: at 1000 ms, 1000*255/2000 = 127, so particles
				// fade in as they close on the centre.
				particles.particleColor[i] =
					0xFF00 |
					((particles.particleLifetime[i] * 0xFF / PARTICLE_LIFETIME) << 24);
			}
			// Hands the updated arrays to the particle group after all particles are done.
			particles.setData();
		}
	};  // class EntityItem

	public class EntityJumpPad : Entity
	{
		/// <summary>
		/// Units per second squared, used only in init's flight simulation.
		/// </summary>
		private const float GRAVITY = -256.0f;

		private Vector3 jumpPadTarget;
		/// <summary>
		/// accelerationVector is the velocity given to players; accelerationDirection is its unit
		/// vector, used to bend the particle path.
		/// </summary>
		private Vector3 accelerationVector;
		private Vector3 accelerationDirection;

		private const int NUM_PARTICLES = 64;
		private const int PARTICLE_LIFETIME = 2048;
		private const float POINT_SIZE = 4.0f;
		private const float PARTICLE_SPEED = 32.0f;

		private EntityParticleGroup particles;
		/// <summary>
		/// Unrotated local positions; the group receives rotated copies, so the spiral motion does
		/// not build up in the stored positions.
		/// </summary>
		private Vector3[] particlePosition;

		private RandomHelper clRandom;

		public static EntityJumpPad load(MapRes map, ref Reader loader)
		{
			EntityJumpPad jumpPad = new EntityJumpPad();
			Entity.load(jumpPad, map, ref loader);
			jumpPad.jumpPadTarget = loader.readVect();

			jumpPad.assignNextUniqueEntityId();
			return jumpPad;
		}

		public override void Dispose()
		{
			lock (this) {
				if (particles != null) {
					EntityParticleGroupCollection.freeInstance(particles);
					particles = null;
				}
			}

			base.Dispose();
		}

		public static EntityJumpPad readNetFrameInit(Game game, Reader reader, short entityId)
		{
			EntityJumpPad jumpPad = new EntityJumpPad();
			jumpPad.size = XC_COL_NONE;

			Vector3 position = reader.readVectAsInt();
			// Read in the order writeNetFrameInit writes them: position, then target.
			jumpPad.jumpPadTarget = reader.readVectAsInt();

			jumpPad.location = MapLocation.createClient(ref position, game.GetMap(), jumpPad);
			if (jumpPad.location == null) {
				jumpPad.Dispose();
				return null;
			}

			jumpPad.setEntityId(entityId);

			jumpPad.init();

			jumpPad.particles = EntityParticleGroupCollection.getInstance();
			jumpPad.particles.set(NUM_PARTICLES, POINT_SIZE, EntityParticle.ParticleTextureImageDefines.DOT, EntityParticle.ShaderTechniques.PARTICLE_ALPHA_AMBIEN);

			int i;
			for (i = 0; i < NUM_PARTICLES; i++) {
				// Start ages are 2048 + 32*i ms, which spreads the first wraps over one cycle.
				jumpPad.particles.particleLifetime[i] = (PARTICLE_LIFETIME + i * PARTICLE_LIFETIME / NUM_PARTICLES);
			}
			jumpPad.particlePosition = new Vector3[NUM_PARTICLES];
			jumpPad.clRandom = new RandomHelper();
			jumpPad.flags |= Flag.EF_DRAW_TRANSPARENT;

			return (jumpPad);
		}

		public override int writeNetFrameInit(Writer writer)
		{
			writer.writeBitUnsignedValue(XC_NET_FRAME_INIT_ENTITY, XC_NET_FRAME_OPCODE_NUM_BITS);
			writer.writeBitUnsignedValue((ushort)getEntityId(), numEntityIdBits);
			// 15 is the type code for jump pads in the init message; the target follows the
			// position.
			writer.writeBitUnsignedValue(15, XC_ENTITY_TYPE_NUM_BITS);
			writer.writeVectAsInt(location.getPosition());
			writer.writeVectAsInt(jumpPadTarget);
			return (1);
		}

		/// <summary>
		/// Finds a vertical launch speed by trial. Each try starts at height -32 and steps 10 ms
		/// under GRAVITY until the height reaches the target's Y or the upward speed runs out. A
		/// try that is still rising at the target height is kept; otherwise the speed goes up by 10
		/// and the search repeats.
		/// </summary>
		public override void init()
		{
			setModel(24);

			location.attach();
			updateCurrentTransformation();

			Vector3 toTarget = jumpPadTarget - location.getPosition();

			float Y = toTarget.Y;
			float Yacceleration = 10.0f;

			// Starting just above zero keeps the divisions below finite when the inner loop makes
			// no steps.
			float time = 0.0001f;
			while (true) {
				float height;
				float speedY;

				height = -32.0f;
				speedY = Yacceleration;
				time = 0.0001f;
				while (height < Y && speedY > 0) {
					speedY += 0.01f * GRAVITY;
					height += speedY * 0.01f;
					time += 0.01f;
				}

				if (speedY > 0) {
					break;
				}
				else {
					Yacceleration += 10.0f;
				}
			}

			// The horizontal parts cover the X and Z distance in the flight time found, so the
			// player lands near the target.
			accelerationVector = new Vector3(toTarget.X / time, Yacceleration, toTarget.Z / time);
			accelerationDirection = accelerationVector;
			accelerationDirection.Normalize();
		}

		public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
		{
			// see if we hit somebody
			int numEntities;
			Entity[] locationEntities;
			location.getIntersectingEntities(ref collisionBBox,
											 out numEntities, out locationEntities);
			int i;
			for (i = 0; i < numEntities; i++) {
				EntityPlayer player = locationEntities[i] as EntityPlayer;

				// Requiring GROUNDED, then clearing it, launches a player once per landing rather
				// than every frame they overlap the pad.
				if (player != null && (player.flags & (int)FLAGS.GROUNDED) != 0) {
					// hit
					player.flags &= ~(int)FLAGS.GROUNDED;
					// The velocity replaces the player's speed instead of adding to it.
					player.speed = accelerationVector;

					Vector3 accelerationNormal = accelerationVector;
					accelerationNormal.Normalize();

					EntityJumppadPop.writeNetInit(location.getPosition(), accelerationNormal, writer);
				}
			}
			ArrayListHelper<Entity>.NullRefArray(locationEntities);

			return 1;
		}

		/// <summary>
		/// Particles start in a disk of radius r up to 16 and drift outward at (16 - r) * 1000 /
		/// 2048 per second, so they reach radius 16 after one life. They also move at -32 per
		/// second along Z.
		/// </summary>
		public void calcParticleFrame(int ms)
		{
			int i;
			float delta = (float)ms * 0.001f; // convert to sec

			float t;
			Vector3 tangent1, tangent2;
			Vector3 tangent;
			Vector3 anglev;
			Matrix matrix = Matrix.Identity;

			Vector3 zero = new Vector3(0, 0, 0);
			Vector3 heightVector = new Vector3(0, 64.0f, 0);

			if (particles == null) {
				return;
			}
			for (i = 0; i < NUM_PARTICLES; i++) {
				particles.particleLifetime[i] += ms;

				while (particles.particleLifetime[i] >= PARTICLE_LIFETIME) {
					particles.particleLifetime[i] -= PARTICLE_LIFETIME;
					float angle = clRandom.randF(2 * MathHelper.Pi);
					float radius = clRandom.randF(16.0f);

					particlePosition[i].X = (float)Math.Cos(angle) * radius;
					particlePosition[i].Y = (float)Math.Sin(angle) * radius;
					// The start height is the negated bottom of the model's bounding box.
					particlePosition[i].Z = -model.bbox.min.Y;

					particles.particleSpeed[i].X = (float)Math.Cos(angle) * (16.0f - radius) * 1000.0f / PARTICLE_LIFETIME;
					particles.particleSpeed[i].Y = (float)Math.Sin(angle) * (16.0f - radius) * 1000.0f / PARTICLE_LIFETIME;
					particles.particleSpeed[i].Z = -32.0f;
				}

				t = (float)particles.particleLifetime[i] / (float)PARTICLE_LIFETIME;

				particlePosition[i] += particles.particleSpeed[i] * delta;

				// Two samples 0.01 apart on a Hermite curve from the origin to height 64 give the
				// tangent that orients each particle along the launch direction.
				tangent1 = Vector3.Hermite(zero, heightVector, accelerationDirection * 64.0f, accelerationDirection * 64.0f, t);
				tangent2 = Vector3.Hermite(zero, heightVector, accelerationDirection * 64.0f, accelerationDirection * 64.0f, t + 0.01f);

				tangent = tangent2 - tangent1;
				anglev = Common.getTiltYawFromDirection(ref tangent);

				// (i & 3) - 1 gives -1, 0, 1 or 2 turns per life, so a quarter of the particles do
				// not rotate about Z.
				matrix = Matrix.CreateRotationZ(MathHelper.Pi * 2.0f * t * ((i & 3) - 1));
				matrix *= Matrix.CreateFromYawPitchRoll(
							anglev.Y,
							anglev.X,
							anglev.Z);

				particles.particlePosition[i] = Vector3.Transform(particlePosition[i], matrix);

				// Alpha falls with age, 255 - age*255/2048, so particles fade out as they rise.
				particles.particleColor[i] = 0x0FBAFF |
						((0xFF - particles.particleLifetime[i]
							* 0xFF / PARTICLE_LIFETIME) << 24);
			}
			particles.setData();
		}

		public override void asyncCalculation(int ms)
		{
			lock (this) {
				if ((flags & Flag.EF_SIMULATED) == 0) {
					// make first move
					int passedTime;
					// Warm-up runs 82 steps of 25 ms (0 to 2048 inclusive) before the first draw.
					for (passedTime = 0; passedTime <= PARTICLE_LIFETIME; passedTime += 25) {
						calcParticleFrame(25);
					}
					flags |= Flag.EF_SIMULATED;
				}

				calcParticleFrame(ms);
			}
		}

		public override void drawFX()
		{
			if ((flags & Flag.EF_DRAW_TRANSPARENT) != 0) {
				lock (this) {
					particles.draw(ref this.currentTransformation);
				}
			}
		}

	} // class EntityJumpPad


	/// <summary>
	/// A static light whose range, color and shadowmap index come from the map; it has no per-frame
	/// work.
	/// </summary>
	public class EntityLight : Entity
	{
		private float range;
		private Vector3 color;
		private int shadowmapIndex;

		private MapLight mapLight;

		public static EntityLight load(MapRes map, ref Reader loader)
		{
			EntityLight light = new EntityLight();
			Entity.load(light, map, ref loader);
			// Read order is shadowmap index, range, then color.
			light.shadowmapIndex = loader.readInt();
			light.range = loader.readFloat();
			light.color = loader.readVect();
			return (light);
		}

		public override void init()
		{
			flags = 0;
			location.attach();
			updateCurrentTransformation();

			mapLight = MapLight.create(location, color, range, 3, shadowmapIndex);
		}

		public override void Dispose()
		{
			// mapLight is set only in init, so Dispose expects init to have run.
			mapLight.Dispose();
			base.Dispose();
		}

		public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
		{
			return 1;
		}
	}
}
