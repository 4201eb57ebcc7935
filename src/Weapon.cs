/*
 * Holds weapon helpers for projectile direction, hit lookup, muzzle-position correction and damage
 * scoring, plus a replay player. WeaponEnergyBlip.doDamage corrects the weapon position with
 * nudgeToBoundingBox, then spawns one blip per requested shot at a randomly skewed angle.
 * GameReplay starts a thread in its constructor that builds a GameClient around a shared Reader.
 * The thread copies recorded packets into that Reader one at a time under a MyMutex, pacing them
 * by the timestamps in frame messages. Dispose raises doExit and waits for the thread to set
 * didExit.
 */
namespace SelroBex
{
    using System;
    using Microsoft.Xna.Framework;

    ///////////////////////////////////////////////////////////////////////
    /// \class Weapon
    /// \brief This is the weapon base class.  Weapons have the job of 
    /// creating entities that do damage/affect the gameplay.
    /// Weapons do not exist at locations, instead they will create objects 
    /// that are locally simulated and tick at a given location.  i.e., 
    /// blips are created from weapons.
    ///////////////////////////////////////////////////////////////////////
    public class Weapon
    {
        /// <summary>
        /// Scratch arrays kept per side, picked by isClientLocation, so client and server lookups
        /// each have their own buffer.
        /// </summary>
        private static Entity[] weapon_intersectingEntitiesSV = new Entity[1];
        private static Entity[] weapon_intersectingEntitiesCL = new Entity[1];

        ///////////////////////////////////////////////////////////////////////
        /// \Function
        /// \brief Finds a vector direction that is multiplied by the argument 'speed'
        ///////////////////////////////////////////////////////////////////////
        public static void yawTiltRotationForProjectileDirection(float tiltAngle, float yawAngle, float projectileSpeed, ref Vector3 projectileDirection)
        {
            // create the frame
            projectileDirection.X = (float)(Math.Sin(yawAngle) * (-projectileSpeed) * Math.Cos(tiltAngle));
            // Zero yaw and zero tilt point along negative Z: with speed 10, X is 0, Z is -10 and Y
            // is 0; a tilt of pi/2 gives X and Z near 0 and Y equal to speed.
            projectileDirection.Z = (float)(Math.Cos(yawAngle) * (-projectileSpeed) * Math.Cos(tiltAngle));
            projectileDirection.Y = (float)Math.Sin(tiltAngle) * projectileSpeed;
        }


        /// <summary>
        /// Returns the first player in the order getIntersectingEntities lists them, not the
        /// nearest one, or null when no player qualifies.
        /// </summary>
        public static EntityPlayer getFirstIntersectingPlayerEntityForPosition(MapLocation location, Entity entityToIgnore)
        {
            Entity[] entitiesArr = null;
            if (location.isClientLocation())
                entitiesArr = Weapon.weapon_intersectingEntitiesCL;
            else
                entitiesArr = Weapon.weapon_intersectingEntitiesSV;

            Vector3 point = location.getPosition();
            // The search box is a cube reaching one unit from the point on every axis, so only
            // entities overlapping that 2x2x2 region are candidates.
            BoundingBox bbox = new BoundingBox(point - Vector3.One, point + Vector3.One);

            int entitiesCount = 0;
            location.getIntersectingEntities(ref bbox, out entitiesCount, out entitiesArr);

            for (int a = 0; a < entitiesCount; a++)
            {
                // Skips the ignored entity, usually the shooter, and any entity flagged
                // IGNORE_PROJECTILE; non-player entities are passed over.
                if (entitiesArr[a] != entityToIgnore && (entitiesArr[a].flags & Entity.Flag.IGNORE_PROJECTILE) == 0)
                    if (entitiesArr[a] is EntityPlayer)
                    {
                        EntityPlayer player = (EntityPlayer)entitiesArr[a];
                        // The result array goes through ArrayListHelper.NullRefArray on both
                        // return paths, so no return skips that step.
                        ArrayListHelper<Entity>.NullRefArray(entitiesArr);
                        return player;
                    }
            }

            ArrayListHelper<Entity>.NullRefArray(entitiesArr);

            return null;
        }


        ///////////////////////////////////////////////////////////////////////
        /// \Function nudgeToBoundingBox
        /// \brief If a position is not in a boundingBox, we move it through
        ///        the map into its bounding box.
        ///////////////////////////////////////////////////////////////////////
        public static void nudgeToBoundingBox(Entity entity, ref Vector3 position)
        {
            // Nothing changes when the position already lies inside the entity's collision box.
            if (!entity.collisionBBox.pointInside(ref position))
            {
                Vector3 start = position;
                // The line runs from the given position back to the entity's own location.
                Vector3 end = entity.location.getPosition();
                Vector3 direction = end - start;

                direction.Normalize();

                Vector3 intersection = Vector3.Zero;


                BoundingBox bbox = new BoundingBox(new Vector3(-15, -15, -15), new Vector3(15, 15, 15));

                int collisionType = entity.collisionBBox.lineBBoxInt(ref start, ref end, ref direction, ref intersection, ref bbox, entity.location.getMap().getClientCollisionMap(0).iMapCalcSet);
                // On any collision along that line the position snaps to the entity's location;
                // with no collision it is left outside the box unchanged.
                if (collisionType != (int)CollisionMap.CollisionType.NONE)
                {
                    // Set the position to the end point
                    position = end;
                }
            }
        }


        ///////////////////////////////////////////////////////////////////////
        /// \Staticfunction doInflictDamage
        /// \brief Inflict damage to the receiver, if that entity is a player.
        ///////////////////////////////////////////////////////////////////////
        public static void DoInflictDamage(Entity receiver, Entity giver, ref Vector3 direction, int amount, Vector3 damagePosition, Writer updateWriter, Writer reliableUpdateWriter)
        {
            // if both are players, modify damage accordingly
            EntityPlayer giverPlayer = giver as EntityPlayer;
            EntityPlayer receiverPlayer = receiver as EntityPlayer;

            // Only player receivers are handled; damage to any other entity type does nothing
            // here.
            if (receiverPlayer != null)
            {
                // A player in REST_MODE takes no damage and gets no blood effect.
                if ((receiverPlayer.flags & Entity.Flag.REST_MODE) != 0)
                    return;

                // The blood message is written before damage is applied, so it is sent for every
                // hit, fatal or not.
                EntityBlood2.writeNetInit(damagePosition, direction, receiverPlayer.getEntityId(), updateWriter);
                // A nonzero result from inflictDamage is treated as a kill and triggers scoring.
                if (receiverPlayer.inflictDamage(giver, amount, ref direction) != 0)
                {
                    // A kill by a non-player giver changes no score.
                    if (giverPlayer != null)
                    {
                        // A self-kill costs the player one point, a kill of another player earns
                        // the giver one, and addKilledPlayer records the victim in both cases.
                        if (receiverPlayer == giverPlayer)
                        {
                            receiverPlayer.score--;
                        }
                        else
                        {
                            giverPlayer.score++;
                        }

                        giverPlayer.addKilledPlayer(receiverPlayer.getEntityId());
                    }
                }
            }
        }
    }

    ///////////////////////////////////////////////////////////////////////
    /// \class WeaponEnergyBlip
    /// \brief The Weapon Class for Energy Blip
    ///////////////////////////////////////////////////////////////////////
    public class WeaponEnergyBlip : SelroBex.Weapon
    {

        /// <summary>
        /// Base damage, extra random damage and spread angle, grouped by weapon name.
        /// </summary>
        public const int PISTOL_DAMAGE = 10;
        public const int PISTOL_RANDOM_DAMAGE = 5;
        public const float PISTOL_RAND_ANGLE = 0.05f;

        public const int MG_DAMAGE = 7;
        public const int MG_RANDOM_DAMAGE = 2;
        public const float MG_RAND_ANGLE = 0.1f;

        public const int SHOTGUN_DAMAGE = 9;
        public const int SHOTGUN_RANDOM_DAMAGE = 3;
        public const float SHOTGUN_RAND_ANGLE = 0.25f;

        // Seeds
        static RandomHelper svRandom = new RandomHelper();

        ///////////////////////////////////////////////////////////////////////
        /// \StaticFunction doDamage
        /// \brief Create a set of EntityEnergyBlips
        ///////////////////////////////////////////////////////////////////////
        public static void doDamage(EntityPlayer shootingPlayer, ref Vector3 weaponPosition, ref Vector3 angle, float max_angle_offset, int damageAmount, int randomDamageAmount, int numBlips, Writer updateWriter)
        {
            // if the hand is stuck in a wall, move it back towards the face
            Vector3 tempPosition = weaponPosition;
            // Working on a copy keeps the caller's weaponPosition unchanged when it is nudged
            // toward the shooter.
            Weapon.nudgeToBoundingBox(shootingPlayer, ref tempPosition);

            // One temporary location is reused for every blip and disposed after the loop.
            MapLocation tempLocation = MapLocation.create(shootingPlayer.location, null);
            tempLocation.setPosition(tempPosition);
            Vector3 tempRotation;

            for (int i = 0; i < numBlips; ++i)
            {
                // Get a little skewed for the shot pattern
                float randomOffset1 = svRandom.randF(max_angle_offset) - (max_angle_offset * 0.5f);
                // Subtracting half of max_angle_offset centers each offset on zero; if randF
                // yields 0 up to the max, an offset of 0.1 gives roughly -0.05 to +0.05.
                float randomOffset2 = svRandom.randF(max_angle_offset) - (max_angle_offset * 0.5f);

                // Each blip starts from the shooter's current angle, and the two random offsets
                // are added to its X and Y.
                tempRotation = shootingPlayer.angle;
                tempRotation.X += randomOffset1;
                tempRotation.Y += randomOffset2;

                // Create the entity
                EntityEnergyBlip.create(tempLocation, shootingPlayer, ref tempRotation, damageAmount, randomDamageAmount, updateWriter);
            }

            tempLocation.Dispose();
        }
    }

    /// <summary>
    /// Replays recorded server traffic into a locally created client as if it arrived over the
    /// network.
    /// </summary>
    public class GameReplay
    {

        private System.Threading.Thread replayThread;
        /// <summary>
        /// Shared with the GameClient created on the replay thread; an empty length means the
        /// client has taken the previous packet.
        /// </summary>
        private SelroBex.Reader localClientUpdateReader; // from the server
        private SelroBex.Reader replayReader; // the replay data we are pulling apart
        private SelroBex.Writer replayPacketWriter;
        /// <summary>
        /// Guards localClientUpdateReader between this thread and the client.
        /// </summary>
        public SelroBex.MyMutex localClientStreamSemaphore;
        /// <summary>
        /// doExit asks the thread to stop; didExit is set by the thread once its loop has ended.
        /// </summary>
        public bool doExit;
        public bool didExit;
        public string last_error_message;

        /// <summary>
        /// The thread starts at once, and GameApp.iGameClient is only assigned once that thread
        /// runs.
        /// </summary>
        public GameReplay(byte[] replayData)
        {
            replayReader = new Reader(replayData, replayData.Length);
            doExit = false;
            didExit = false;

            replayThread = new System.Threading.Thread(ReplayThread);
            replayThread.Name = "ReplayThread" + DateTime.Now.ToShortTimeString();
            replayThread.Start();
        }

        /// <summary>
        /// Polls every 100 ms until the thread reports it has finished or is no longer alive.
        /// </summary>
        public void Dispose()
        {
            doExit = true;
            while (!didExit && replayThread.IsAlive)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        protected void ReplayThread()
        {
            int[] procAffinity = new int[] { 4 };
            System.Threading.Thread.CurrentThread.SetProcessorAffinity(procAffinity);

            localClientUpdateReader = new SelroBex.Reader(1024);
            replayPacketWriter = new SelroBex.Writer();
            localClientStreamSemaphore = new SelroBex.MyMutex();
            SelroBex.GameApp.iGameClient = new SelroBex.GameClient(localClientUpdateReader, localClientStreamSemaphore);
            int packetTickCurrent = System.Environment.TickCount;
            int packetTickPrevious = packetTickCurrent;
            // -1 means no frame timestamp has been seen yet, so the first frame message sets a
            // reference point without any delay.
            int frameBegin = -1;
            int frameEnd = -1;

            try
            {
                while (!doExit)
                {
                    // Reached the end of our replay data? Go to sleep
                    if (replayReader.isEOF())
                    {
                        // At the end of the data the thread waits five seconds, then stops and
                        // records "ended" as its message.
                        System.Threading.Thread.Sleep(5000);
                        doExit = true;
                        last_error_message = "ended";
                    }
                    else
                    {
                        localClientStreamSemaphore.Lock();
                        // The client has not yet consumed the last packet, so the lock is released
                        // and the thread yields before retrying; only one packet is ever pending.
                        if (localClientUpdateReader.getLength() != 0)
                        {
                            localClientStreamSemaphore.Unlock();
                            // hey, the data is being used, release the process
                            System.Threading.Thread.Sleep(0);
                        }
                        else
                        {
                            // Each recorded packet is prefixed with its byte size; a size of zero
                            // consumes only the prefix and appends nothing.
                            int replayPacketSize = replayReader.readInt();

                            // We're not at EOF so read a packet, but only if it is of valid size
                            if (replayPacketSize != 0)
                            {
                                // Save the position
                                int curReadPos = replayReader.getPosition();

                                // Mimic getting the message with the timestamps
                                replayReader.beginReadBits();
                                // The message type is peeked from the packet's leading bits, and
                                // the read position is restored afterwards so the full packet is
                                // still copied.
                                byte messageType = (byte)replayReader.readBitUnsignedValue(Entity.numNetworkFrameBits);

                                // Type 8 carries a 32-bit timestamp; playback waits for the
                                // recorded gap since the previous one, clamped to 0..1000 ms.
                                if (messageType == 8)
                                {
                                    frameBegin = frameEnd;
                                    frameEnd = (int)replayReader.readBitUnsignedValue(32);

                                    if (frameBegin != -1)
                                    {
                                        // For example, timestamps 5000 and 5033 give 33 ms; if
                                        // only 10 ms of real time passed since the last frame
                                        // packet, the loop spins for about 23 ms more.
                                        int recordedFrameMs = frameEnd - frameBegin;
                                        if (recordedFrameMs < 0) recordedFrameMs = 0;
                                        if (recordedFrameMs > 1000) recordedFrameMs = 1000;
                                        packetTickPrevious = packetTickCurrent;
                                        packetTickCurrent = System.Environment.TickCount;
                                        int elapsedMs = packetTickCurrent - packetTickPrevious;
                                        if (elapsedMs < recordedFrameMs)
                                        {
                                            // The mutex is released during the wait so the client
                                            // can keep reading meanwhile.
                                            localClientStreamSemaphore.Unlock();
                                            // A busy spin on TickCount with no sleep, so timing
                                            // stays close to the recorded gap at the cost of a
                                            // busy core.
                                            while (elapsedMs < recordedFrameMs)
                                            {
                                                packetTickCurrent = System.Environment.TickCount;
                                                elapsedMs = packetTickCurrent - packetTickPrevious;
                                            }
                                            localClientStreamSemaphore.Lock();
                                        }
                                    }
                                }
                                replayReader.finishReadingBits();

                                // reset back to the beginning of the message
                                replayReader.setPosition(curReadPos);

                                // Copy the packet over
                                for (int packetByte = 0; packetByte < replayPacketSize; ++packetByte)
                                {
                                    // The bytes are copied from the saved position, including the
                                    // header bits peeked above.
                                    replayPacketWriter.writeByte(replayReader.readByte());
                                }

                                // Send it to the Client's packet stream
                                localClientUpdateReader.AppendWriter(replayPacketWriter);

                                // Reset the packet for re-write
                                replayPacketWriter.reset();
                            }

                            localClientStreamSemaphore.Unlock();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception the mutex is released and the message is kept in
                // last_error_message for callers to read.
                localClientStreamSemaphore.Unlock();
                last_error_message = e.Message;
            }

            // Lets a waiting Dispose return.
            didExit = true;
        }
    }

}
