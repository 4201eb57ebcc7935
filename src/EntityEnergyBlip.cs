/*
 * Energy projectile. On the server, create sets its velocity from the firing angle, stores damage
 * values, reserves an id and writes an init message. calcFrame then advances it, damages the first
 * player or entity it touches, and ends it on any hit or after LIFETIME ms. On a client,
 * fromNetInit reads that message and builds a local copy with a particle trail; predictFrame moves
 * that copy, feeds the trail, spawns a gunhit on world hits and detaches the location when the
 * blip ends.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace SelroBex
{
	public class EntityEnergyBlip : Entity
	{
		public static void writeNetInit(Vector3 position, Vector3 angle, Entity owner, Writer writer)
		{
			// The field order here (message type, class value, position, angle, owner id) must
			// match the reads in fromNetInit.
			writer.writeBitUnsignedValue(Message.ENTITY, Message.MESSAGE_TYPE_NUM_BITS);
			writer.writeBitUnsignedValue(31, Message.MESSAGE_ENTITY_NUM_BITS);
			writer.writeCompactPositionVarBitsLowAccuracy(position);
			writer.writeTiltYawAngleBits(angle);
			if (owner != null)
			{
				writer.writeBitUnsignedValue((ushort)owner.getEntityId(), Entity.numEntityIdBits);
			}
			else
			{
				// 0 is the reserved no-entity id, so fromNetInit leaves owner unset.
				writer.writeBitUnsignedValue(0, Entity.numEntityIdBits);
			}
		}

		public static void fromNetInit(Game game, Reader reader)
		{
			EntityEnergyBlip newEntity = null;
			
			newEntity = new EntityEnergyBlip();
				
			Vector3 position = reader.readCompactPositionVarBitsLowAccuracy();
			Vector3 angle = reader.readTiltYawAngleBits();
			short ownerEntityId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
			
			newEntity.location = MapLocation.createClient(ref position, game.GetMap(), newEntity);
			// If no client location can be made at the position, the blip is dropped.
			if (newEntity.location == null)
			{
				newEntity.Dispose();
				return;
			}
			newEntity.location.attach();
			
			newEntity.angle = angle;
			// Velocity of SPEED units per second along the given tilt and yaw.
			Weapon.yawTiltRotationForProjectileDirection(angle.X, angle.Y, SPEED, ref newEntity.speed);
			newEntity.lifetime = LIFETIME;
			newEntity.updateCurrentTransformation();
			newEntity.collisionFlags = Flag.MASK_SHOT | Flag.CONTENTS_SOLID;
			
			// trail may be null if its creation failed; predictFrame checks for that before use.
			newEntity.trail = EntityParticleTrail.create(newEntity.location, POINT_SIZE);
			
			if (ownerEntityId != 0)
			{
				newEntity.owner = game.GetMap().iMapEntityClient.findEntity(ownerEntityId);
			}
		}


		/// <summary>
		/// Milliseconds, so 5000 is 5 seconds of flight.
		/// </summary>
		public const int LIFETIME = 5000;
		/// <summary>
		/// Units per second; a 100 ms frame moves 2048 * 0.1 = 204.8 units.
		/// </summary>
		public const float SPEED = 2048.0f;

		private const int NUM_PARTICLES = 64;
		private const float POINT_SIZE = 2.0f;

		private int lifetime;
		private Vector3 speed = new Vector3();

		private EntityParticleTrail trail;

		private int damageAmount;
		private int randomDamageAmount;
		
		private RandomHelper svRandom;
		
		public static void create(MapLocation startLocation, EntityPlayer shootingPlayer, ref Vector3 angle, int damage, int randomDamage, Writer updateWriter)
		{
			EntityEnergyBlip n = new EntityEnergyBlip();
			n.flags = Flag.EF_PROJECTILE|Flag.EF_FAST_CLIENT_DRAW;
			n.collisionFlags = Flag.MASK_SHOT | Flag.CONTENTS_SOLID;
			n.owner = shootingPlayer;
			n.angle = angle;
			n.lifetime = LIFETIME;
			Weapon.yawTiltRotationForProjectileDirection(angle.X, angle.Y, SPEED, ref n.speed);
			n.location = MapLocation.create(startLocation, n);
			n.damageAmount = damage;
			n.randomDamageAmount = randomDamage;
			n.location.attach();
			
			// The server copy reserves an id from the shared table.
			n.assignNextUniqueEntityId();
			n.updateCurrentTransformation();
			n.svRandom = new RandomHelper();
			
			// The message carries the start location's position and the shooter's id as owner.
			writeNetInit(startLocation.getPosition(), angle, shootingPlayer, updateWriter);
		}

		public override int calcFrame(int ms, Writer writer, Writer reliableWriter)
		{
			float dtime = ((float)ms) * 0.001f;
			
			lifetime -= ms;
			if (lifetime < 0)
			{
				return 0;
			}
			
			// aim
			Vector3 direction = speed;
			direction.Normalize();
			
			//CHECK FOR COLLISION WITH ANY ENTITIES, CHECK STATIC MAP COLLISION LATER!!!
			EntityPlayer firstPlayerIntersected = Weapon.getFirstIntersectingPlayerEntityForPosition(location, owner);
			if (firstPlayerIntersected != null)
			{
				int damage = damageAmount + svRandom.randI(randomDamageAmount);
				Weapon.DoInflictDamage(firstPlayerIntersected, owner, ref direction, damage, location.getPosition(), writer, reliableWriter);
				return 0;
			}
			
			Vector3 newPosition = Vector3.Zero;
			
			newPosition = location.getPosition() + speed * dtime;
			
			Entity hitEntity;
			
			Vector3 hitNormal;
			hitNormal = Vector3.Zero;
			
			// Casts from the current position to newPosition. Any result other than
			// not-intersected ends the blip, but damage is dealt only when an entity was hit, and
			// it is applied at newPosition.
			if (location.castLine(ref newPosition, Flag.MASK_SHOT | Flag.CONTENTS_SOLID, 1, ref hitNormal, out hitEntity, owner) != MapLocation.CASTLINE_RESULT_LINE_NOT_INTERSECTED)
			{	// hit either sky or world
				if(hitEntity != null)
				{
					int damage = damageAmount + svRandom.randI(randomDamageAmount);
					Weapon.DoInflictDamage(hitEntity, owner, ref direction, damage, newPosition, writer, reliableWriter);
				}
				
				return 0;
			}

			// A failed position update also ends the blip.
			if (location.setPosition(newPosition) == 0)
			{
				return 0;
			}
			
			updateCurrentTransformation();//not sure we want this?
			
			return 1;
		}

		public override int predictFrame(int ms)
		{
			// A detached location means an earlier call already ended this copy, so it stays
			// ended.
			if (!location.isAttached())
			{
				return 0;
			}
			
			float dtime = ((float)ms) * 0.001f;
			Vector3 newPosition = Vector3.Zero;

			lifetime -= ms;
			if (lifetime < 0)
			{
				location.detach();
				return 0;
			}

			// Mirrors the server's checks so the client copy stops where the server's would, but
			// deals no damage.
			if (Weapon.getFirstIntersectingPlayerEntityForPosition(location, owner) != null)
			{
				location.detach();
				return 0;
			}
			
			newPosition = location.getPosition() + speed * dtime;
			
			Entity hitEntity = null;

			Vector3 hitNormal;
			hitNormal = Vector3.Zero;
			if (location.castLine(ref newPosition, Flag.MASK_SHOT | Flag.CONTENTS_SOLID, 1, ref hitNormal, out hitEntity, owner) != MapLocation.CASTLINE_RESULT_LINE_NOT_INTERSECTED)
			{
				// The trail gets this last segment too, so it reaches the hit point.
				if (trail != null)
				{
					trail.addBlipStep(location.getPosition(), newPosition);
				}
				if (hitEntity == null)
				{//only if the gunhit was on a wall (or the sky), generate a 'gunhit'
					// speed is normalized in place to serve as the hit direction; the copy ends
					// right after, so the velocity is not needed again.
					speed.Normalize();
					location.setPosition(newPosition);
					EntityGunhit.create(location, ref speed, ref hitNormal);
				}
				
				location.detach();
				return 0;
			}

			if (trail != null)
			{
				trail.addBlipStep(location.getPosition(), newPosition);
			}
			
			if (location.setPosition(newPosition) == 0)
			{
				location.detach();
				return 0;
			}
			
			updateCurrentTransformation();
			
			return 1;
		}
	}
}
