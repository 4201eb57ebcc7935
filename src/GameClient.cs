/*
 * Runs the client side of a networked match in one of three modes picked by the constructor: a
 * remote host reached through a NetworkSession, a local server that shares byte streams guarded by
 * a mutex, or playback of recorded update data. Each calculateFrame call first pulls pending
 * update data from the mode's source. It passes that data to processUpdateReader, which reads a
 * packet tag and dispatches to handlers that create, change or remove entities in the map owned by
 * iGame. The frame then runs prediction, picks the entity the camera follows, fills userViewData
 * for the HUD, and writes the controlled player's input back toward the server. On the remote and
 * replay paths, a MapInit packet builds a new Game on a background thread; reading pauses until
 * that thread clears mapLoadThread. Most errors keep the first message in last_error_message and
 * make calculateFrame return false.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace SelroBex
{
    public class GameClient
    {
        /// <summary>
        /// Bit of a player's clCurrentSvFlags that marks the player as an observer. Observers sort
        /// after all playing players on the scoreboard and are passed over when the view follows a
        /// gamer by id or by the controlled player.
        /// </summary>
        private const int SVFLAG_OBSERVER = 0x1000000;

        /// <summary>
        /// Gamertag of the host for the client constructed most recently. It is shared across
        /// instances and becomes null after a replay client is constructed.
        /// </summary>
        public static string last_host_name = null;
        /// <summary>
        /// Shared recording buffer, reset by every constructor. processNetdataFromNetworkSession
        /// appends each host packet to it as an int length followed by the packet bytes, while
        /// recording is enabled and the position is below the same limit used for its capacity.
        /// </summary>
        public static Writer recorderWriter = new Writer(Common.MAX_RECORDER_SIZE);

        /// <summary>
        /// Set by Dispose, by the end of the session, or by a failed local decode. calculateFrame
        /// stops only once this is set and no map load thread is running.
        /// </summary>
        private bool doExit;
        private bool isLocalSession;
        private bool isReplay;
        /// <summary>
        /// True once the hello update has been queued for the host, so it is sent at most once per
        /// client.
        /// </summary>
        private bool sentHello;
        private NetworkSession iNetworkSession;
        private PacketWriter packetWriter;
        private Writer updateWriter;
        private Writer packetUpdateWriter;
        private PacketReader packetReader;
        private Reader updateReader;
        /// <summary>
        /// Scratch buffer, used in local and replay modes only, that receives one length-prefixed
        /// chunk copied out of the shared stream before updateReaderLocalData decodes it.
        /// </summary>
        private byte[] updateReaderLocalDataBuffer;
        private Reader updateReaderLocalData;
        private LocalNetworkGamer localNetworkGamer;
        private Game iGame;
        /// <summary>
        /// Mutex guarding updateReader and updateWriter, which are shared with the server or the
        /// replay producer. It is null for a remote client, and that path never locks it.
        /// </summary>
        private MyMutex localClientStreamSemaphore;
        private UserViewData userViewData;
        /// <summary>
        /// Edge detector for the A button: holding A advances the observed player only once, until
        /// the button is released.
        /// </summary>
        private bool didChangeObservedGamer;
        /// <summary>
        /// Stays false until a view entity has filled userViewData. While false, no sound is
        /// updated and drawFrame draws nothing.
        /// </summary>
        private bool userviewIsValid;
        /// <summary>
        /// Non-null while ClientMapLoadThread builds the Game. The thread clears the field itself
        /// when it finishes, whether the load succeeded or failed.
        /// </summary>
        private Thread mapLoadThread;
        public string last_error_message;
        /// <summary>
        /// Reusable array that setHUDOverlay passes by ref to getEntities. Its slots are nulled
        /// after each use so it does not keep entities alive.
        /// </summary>
        private Entity[] setHUDOverlay_playerEntities = new Entity[1];
        /// <summary>
        /// Gamer id followed in observer mode. It starts at int.MinValue and is replaced once the A
        /// button or the fallback path picks a spawning player.
        /// </summary>
        private int observedGamerId = int.MinValue;
        /// <summary>
        /// Sent with every client update from the controlled player. The Start button clears it,
        /// and nothing shown sets it back to true.
        /// </summary>
        public bool doObserveGame = true;

        // client of a remote host
        public GameClient(NetworkSession networkSessionToJoin)
        {
            // Remote mode starts with no Game. iGame stays null until a MapInit packet from the
            // host launches the map load thread. Of the three subscribed events, only SessionEnded
            // has an effect.
            iNetworkSession = networkSessionToJoin;
            iNetworkSession.GameStarted += new EventHandler<GameStartedEventArgs>(networkSession_GameStarted);
            iNetworkSession.GameEnded += new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
            iNetworkSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);
            isLocalSession = false;
            isReplay = false;
            localNetworkGamer = iNetworkSession.LocalGamers[0];
            // Buffers of 1024 bytes used to send to and receive from the host through the XNA
            // packet API.
            packetWriter = new PacketWriter(1024);
            packetReader = new PacketReader(1024);
            updateReader = new Reader();
            updateReaderLocalDataBuffer = null;
            updateReaderLocalData = null;
            updateWriter = new Writer();
            packetUpdateWriter = new Writer();
            userViewData = new UserViewData();
            userviewIsValid = false;
            // Written on every construction, so the static always reflects the newest client
            // rather than a particular instance.
            last_host_name = iNetworkSession.Host.Gamertag;
            recorderWriter.reset();
        }

        // client of the local server
        public GameClient(Game game, NetworkSession localSession, Reader localUpdateReader,
            Writer localUpdateWriter, MyMutex streamMutex)
        {
            // Local mode receives an existing Game and shares the server's reader and writer.
            // isLocalSession is true and isReplay is false, so MapInit updates configuration but
            // does not reload the map here.
            iGame = game;
            iNetworkSession = localSession;
            isLocalSession = true;
            isReplay = false;
            localNetworkGamer = iNetworkSession.LocalGamers[0];
            packetReader = null;
            packetWriter = null;
            updateReader = localUpdateReader;
            updateWriter = localUpdateWriter;
            // Holds one frame of client input bits, which calculateFrame then appends to the
            // shared writer behind an int length.
            packetUpdateWriter = new Writer();
            // Holds a single incoming chunk; the length read from the shared stream decides how
            // much of it is filled.
            updateReaderLocalDataBuffer = new byte[128000];
            updateReaderLocalData = new Reader(1024);
            localClientStreamSemaphore = streamMutex;
            userViewData = new UserViewData();
            userviewIsValid = false;
            last_host_name = iNetworkSession.Host.Gamertag;
            recorderWriter.reset();
        }

        // replay of recorded network data
        public GameClient(Reader localUpdateReader, MyMutex streamMutex)
        {
            // Replay mode has no session, no game and no outgoing writer. isLocalSession and
            // isReplay are both true, so calculateFrame takes the replay branch and MapInit still
            // loads the map on a thread.
            iGame = null;
            iNetworkSession = null;
            isLocalSession = true;
            isReplay = true;
            localNetworkGamer = null;
            packetReader = null;
            packetWriter = null;
            updateReader = localUpdateReader;
            updateReaderLocalDataBuffer = new byte[128000];
            updateReaderLocalData = new Reader(1024);
            updateWriter = null;
            localClientStreamSemaphore = streamMutex;
            userViewData = new UserViewData();
            userviewIsValid = false;
            // A replay has no host, so the shared host name is cleared.
            last_host_name = null;
            recorderWriter.reset();
        }

        public void Dispose()
        {
            // Set before waiting so that calculateFrame, if called again, stops once the load
            // thread is gone.
            doExit = true;
            // Copied to a local because ClientMapLoadThread nulls the field when it finishes. Join
            // then waits for any map still being built before the Game is disposed.
            Thread loadThread = mapLoadThread;
            if (loadThread != null)
            {
                loadThread.Join();
                mapLoadThread = null;
            }
            // Only remote and replay clients dispose the session and the Game. A local-mode client
            // leaves both untouched.
            if (!isLocalSession || isReplay)
            {
                if (iNetworkSession != null)
                {
                    iNetworkSession.Dispose();
                    iNetworkSession = null;
                }
                if (iGame != null)
                {
                    iGame.Dispose();
                    iGame = null;
                }
            }
            MapPolyhedronTriangles.Clear();
        }

        protected void ClientMapLoadThread()
        {
            // Pins the loader thread to a fixed processor before building the map.
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 4 });
            try
            {
                // Building the Game loads the map chosen by the MapInit packet through
                // TConfiguration.mapToPlay. If it throws, the error is recorded and iGame stays
                // null.
                iGame = new Game();
            }
            catch (Exception)
            {
                last_error_message = "Error loading map";
                iGame = null;
            }
            // Clearing the field tells calculateFrame and processNetdataFromNetworkSession that
            // loading is over, so reading incoming data resumes.
            mapLoadThread = null;
        }

        private void networkSession_GameStarted(object sender, GameStartedEventArgs args)
        {
        }

        private void networkSession_GameEnded(object sender, GameEndedEventArgs args)
        {
        }

        /// <summary>
        /// Stops the client on its next frame. A more specific earlier error, such as a disconnect
        /// reason, is kept instead of the generic message.
        /// </summary>
        private void networkSession_SessionEnded(object sender, NetworkSessionEndedEventArgs args)
        {
            doExit = true;
            if (last_error_message == null)
            {
                last_error_message = "The game session was ended.";
            }
        }

        #region Packets

        /// <summary>
        /// Tag 0 never decodes, so a zeroed stream fails at once instead of being read as data.
        /// </summary>
        private bool ProcessPacket_Invalid(Reader reader)
        {
            return false;
        }

        /// <summary>
        /// Carries no payload, so nothing is read.
        /// </summary>
        private bool ProcessPacket_Nop(Reader reader)
        {
            return true;
        }

        /// <summary>
        /// Reads a 32-bit protocol version, an 8-bit map index, then two 16-bit timing values. The
        /// version is checked before anything is stored, so a mismatched host changes no global
        /// settings.
        /// </summary>
        private bool ProcessPacket_MapInit(Reader reader)
        {
            int version = (int)reader.readBitUnsignedValue(32);
            byte mapIndex = (byte)reader.readBitUnsignedValue(8);
            ushort serverFrameMs = (ushort)reader.readBitUnsignedValue(16);
            ushort clientUpdateRate = (ushort)reader.readBitUnsignedValue(16);

            if (version != TConfiguration.version_number)
            {
                last_error_message = "network protocol version mismatch";
                return false;
            }

            TConfiguration.mapToPlay = mapIndex;
            Common.serverFrameMs = serverFrameMs;
            Common.clientUpdateRate = clientUpdateRate;

            // Remote and replay clients discard any current Game and rebuild it on a thread. Local
            // clients already share the server's Game.
            if (!isLocalSession || isReplay)
            {
                if (iGame != null)
                {
                    iGame.Dispose();
                    iGame = null;
                }
                mapLoadThread = new Thread(new ThreadStart(ClientMapLoadThread));
                mapLoadThread.Name = "MapLoadThread" + DateTime.Now.ToShortTimeString();
                mapLoadThread.Start();
            }
            return true;
        }

        /// <summary>
        /// Creates one networked entity from its id, type and type-specific fields. An id that
        /// already exists fails decoding. So does an unrecognised type: the packet has no length
        /// field, so its body could not be skipped.
        /// </summary>
        private bool ProcessPacket_EntityInit(Reader reader)
        {
            short entityId;
            int entityType;
            Entity entity = null;

            entityId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            // iGame is used without a null check here. On the remote path, packets are not read
            // while the map thread runs, so the Game normally exists by the time entity packets
            // arrive.
            if (iGame.GetMap().iMapEntityClient.findEntity(entityId) != null)
            {
                return false;
            }

            entityType = (int)reader.readBitUnsignedValue(Entity.numEntityClassBits);
            // Several item types share one reader that takes the type as an argument. Players,
            // spawns, jump pads, teleporters, missiles and grenades each have their own
            // initialiser.
            switch (entityType)
            {
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 21:
                    entity = EntityItem.readNetFrameInit(iGame, reader, entityId, entityType);
                    break;
                case 17:
                    entity = EntityPlayer.readNetFrameInit(iGame, reader, entityId);
                    break;
                case Entity.XC_ENTITY_TYPE_PLAYER_SPAWN:
                    entity = EntityPlayerSpawn.readNetFrameInit(iGame, reader, entityId);
                    break;
                case 15:
                    entity = EntityJumpPad.readNetFrameInit(iGame, reader, entityId);
                    break;
                case Entity.XC_ENTITY_TYPE_TELEPORTER:
                    entity = EntityTeleporter.readNetFrameInit(iGame, reader, entityId);
                    break;
                case 18:
                    entity = EntityMissile.readNetFrameInit(iGame, reader, entityId);
                    break;
                case 19:
                    entity = EntityGrenade.readNetFrameInit(iGame, reader, entityId);
                    break;
            }

            return entity != null;
        }

        /// <summary>
        /// The header gives the payload size as whole bytes plus 0 to 7 leftover bits, from the
        /// 3-bit field. For example, 2 bytes and 5 bits skip 21 bits. For a known entity the size
        /// is not used, because the entity reads its own delta. An unknown id is not an error.
        /// </summary>
        private bool ProcessPacket_EntityDelta(Reader reader)
        {
            short entityId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            byte numBytes = (byte)reader.readBitUnsignedValue(8);
            byte numBits = (byte)reader.readBitUnsignedValue(3);
            Entity entity = iGame.GetMap().iMapEntityClient.findEntity(entityId);

            if (entity == null)
            {
                // skip the data of an unknown entity
                for (int i = 0; i < numBytes; i++)
                {
                    reader.readBitUnsignedValue(8);
                }
                reader.readBitUnsignedValue(numBits);
            }
            else
            {
                entity.readNetFrameDelta(reader);
            }
            return true;
        }

        /// <summary>
        /// Same header and skipping rule as ProcessPacket_EntityDelta, but the entity reads the
        /// data through its reliable-delta method.
        /// </summary>
        private bool ProcessPacket_EntityDeltaReliable(Reader reader)
        {
            short entityId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            byte numBytes = (byte)reader.readBitUnsignedValue(8);
            byte numBits = (byte)reader.readBitUnsignedValue(3);
            Entity entity = iGame.GetMap().iMapEntityClient.findEntity(entityId);

            if (entity == null)
            {
                for (int i = 0; i < numBytes; i++)
                {
                    reader.readBitUnsignedValue(8);
                }
                reader.readBitUnsignedValue(numBits);
            }
            else
            {
                entity.readNetFrameDeltaReliable(reader);
            }
            return true;
        }

        /// <summary>
        /// Only an EntityPlayer consumes prediction data. A missing entity, or one of any other
        /// type, has its payload skipped using the header size, just like an unknown delta.
        /// </summary>
        private bool ProcessPacket_EntityPredictionDelta(Reader reader)
        {
            short entityId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            byte numBytes = (byte)reader.readBitUnsignedValue(8);
            byte numBits = (byte)reader.readBitUnsignedValue(3);
            Entity entity = iGame.GetMap().iMapEntityClient.findEntity(entityId);
            EntityPlayer player = null;

            if (entity != null)
            {
                player = entity as EntityPlayer;
            }

            if (player == null)
            {
                for (int i = 0; i < numBytes; i++)
                {
                    reader.readBitUnsignedValue(8);
                }
                reader.readBitUnsignedValue(numBits);
            }
            else
            {
                player.readEntityDeltaPredictionUpdate(reader);
            }
            return true;
        }

        /// <summary>
        /// Success depends on the result of removeEntity, so removing an unknown id ends the update
        /// as corrupted.
        /// </summary>
        private bool ProcessPacket_EntityRemove(Reader reader)
        {
            int entityId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            return iGame.GetMap().iMapEntityClient.removeEntity(entityId);
        }

        /// <summary>
        /// Spawns a one-shot effect from its type and data. No id is kept for these effects, and an
        /// unknown type fails because its body cannot be skipped.
        /// </summary>
        private bool ProcessPacket_EntityTmp(Reader reader)
        {
            int entityType = (short)reader.readBitUnsignedValue(Entity.numEntityClassBits);
            switch (entityType)
            {
                case 23:
                    EntityRayOfDeathHit.fromNetInit(iGame, reader);
                    break;
                case Entity.XC_PARTICLE_TYPE_BLUE_SPARK:
                    EntityBlueSpark.fromNetInit(iGame, reader);
                    break;
                case EntityNetDefines.GUNHIT_ENTITY:
                    EntityGunhit.fromNetInit(iGame, reader);
                    break;
                case Entity.XC_PARTICLE_TYPE_BLOOD_2:
                    EntityBlood2.fromNetInit(iGame, reader);
                    break;
                case EntityNetDefines.TELEPORTPOP_ENTITY:
                    EntityTeleportPop.fromNetInit(iGame, reader);
                    break;
                case 28:
                    EntityJumppadPop.fromNetInit(iGame, reader);
                    break;
                case 27:
                    EntityItemSpawnPop.fromNetInit(iGame, reader);
                    break;
                case 31:
                    EntityEnergyBlip.fromNetInit(iGame, reader);
                    break;
                case Entity.XC_PARTICLE_TYPE_EXPLOSION_CENTER:
                    EntityExplosionCenter.fromNetInit(iGame, reader);
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The server's reason replaces any earlier message, unlike most error paths. Returning
        /// false then stops decoding and ends the client.
        /// </summary>
        private bool ProcessPacket_Disconnect(Reader reader)
        {
            string message = reader.readBitString();
            last_error_message = message;
            return false;
        }

        /// <summary>
        /// Discards a 32-bit field, then reads the frame time in 10 bits (0 to 1023) and the update
        /// rate in 3 bits (0 to 7) into the globals that MapInit also sets.
        /// </summary>
        private bool ProcessPacket_FrameStart(Reader reader)
        {
            reader.readBitUnsignedValue(32);
            Common.serverFrameMs = (short)reader.readBitUnsignedValue(10);
            Common.clientUpdateRate = (short)reader.readBitUnsignedValue(3);
            return true;
        }

        private bool ProcessPacket_TextMessage(Reader reader)
        {
            string message = reader.readBitString();
            userViewData.addTextMessage(message);
            return true;
        }

        /// <summary>
        /// Builds a kill line for the HUD. Equal ids mean a self kill. A name stays at its
        /// placeholder when the entity is missing or is not a player. For example, killer "Ann" and
        /// victim "Bo" give "Ann scores Bo", and a self kill by Bo gives "Bo scores self".
        /// </summary>
        private bool ProcessPacket_KillMessage(Reader reader)
        {
            string victimName = "unknow";
            string killerName = "unknow";
            Entity victim = null;
            Entity killer = null;
            short victimId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            short killerId = (short)reader.readBitUnsignedValue(Entity.numEntityIdBits);
            string message = "unspecified";

            if (killerId != victimId)
            {
                victim = iGame.GetMap().iMapEntityClient.findEntity(victimId);
                killer = iGame.GetMap().iMapEntityClient.findEntity(killerId);
                if (victim != null)
                {
                    EntityPlayer victimPlayer = victim as EntityPlayer;
                    if (victimPlayer != null)
                    {
                        victimName = victimPlayer.name;
                    }
                }
                if (killer != null)
                {
                    EntityPlayer killerPlayer = killer as EntityPlayer;
                    if (killerPlayer != null)
                    {
                        killerName = killerPlayer.name;
                    }
                }
                message = killerName + " scores " + victimName;
            }
            else
            {
                victim = iGame.GetMap().iMapEntityClient.findEntity(victimId);
                if (victim != null)
                {
                    EntityPlayer victimPlayer = victim as EntityPlayer;
                    if (victimPlayer != null)
                    {
                        victimName = victimPlayer.name;
                    }
                }
                message = victimName + " scores self";
            }

            userViewData.addTextMessage(message);
            return true;
        }

        /// <summary>
        /// Decodes tagged packets until the reader runs out or a tag 13 end marker appears; both
        /// count as success. An unknown tag leaves ok false, and so does any handler that returns
        /// false. Either case ends decoding with a generic corruption message, unless a handler
        /// already set one. Exceptions, such as reading past the end, are caught, and their message
        /// is kept only when none exists.
        /// </summary>
        public bool processUpdateReader(Reader updateReader)
        {
            byte packetType;
            bool ok;

            try
            {
                while (!updateReader.isEOF())
                {
                    // Each packet starts with a tag of numNetworkFrameBits bits, which the switch
                    // below maps to its handler.
                    packetType = (byte)updateReader.readBitUnsignedValue(Entity.numNetworkFrameBits);
                    ok = false;
                    switch (packetType)
                    {
                        case 0:
                            ok = ProcessPacket_Invalid(updateReader);
                            break;
                        case 1:
                            ok = ProcessPacket_Nop(updateReader);
                            break;
                        case 2:
                            ok = ProcessPacket_MapInit(updateReader);
                            break;
                        case 3:
                            ok = ProcessPacket_Disconnect(updateReader);
                            break;
                        case (byte)networkframe.entityInit:
                            ok = ProcessPacket_EntityInit(updateReader);
                            break;
                        case (byte)networkframe.entityDelta:
                            ok = ProcessPacket_EntityDelta(updateReader);
                            break;
                        case 9:
                            ok = ProcessPacket_EntityDeltaReliable(updateReader);
                            break;
                        case 6:
                            ok = ProcessPacket_EntityRemove(updateReader);
                            break;
                        case (byte)networkframe.entityEffectInit:
                            ok = ProcessPacket_EntityTmp(updateReader);
                            break;
                        case 8:
                            ok = ProcessPacket_FrameStart(updateReader);
                            break;
                        case 10:
                            ok = ProcessPacket_TextMessage(updateReader);
                            break;
                        case 11:
                            ok = ProcessPacket_EntityPredictionDelta(updateReader);
                            break;
                        case 12:
                            ok = ProcessPacket_KillMessage(updateReader);
                            break;
                        case 13:
                            // end of the update
                            return true;
                    }

                    if (!ok)
                    {
                        if (last_error_message == null)
                        {
                            last_error_message = "corrupted network message received";
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (last_error_message == null)
                {
                    last_error_message = ex.Message;
                }
                return false;
            }
            return true;
        }

        #endregion

        #region Userview

        /// <summary>
        /// Rebuilds the scoreboard rows each frame. Left shoulder shows scores; left plus right
        /// shoulder shows network data instead. Every row is first marked invalid, so players who
        /// have left disappear. Only the first playerInfo.Length sorted players are shown.
        /// </summary>
        public void setHUDOverlay(GamePadState gamePadState, UserViewData userViewData)
        {
            userViewData.drawScores = false;
            userViewData.drawNetdatas = false;

            int i, numPlayers, index;
            EntityPlayer current, next;
            Entity swap;
            EntityPlayer player;

            if (gamePadState.Buttons.LeftShoulder == ButtonState.Pressed)
            {
                if (gamePadState.Buttons.RightShoulder == ButtonState.Pressed)
                {
                    userViewData.drawNetdatas = true;
                }
                else
                {
                    userViewData.drawScores = true;
                }
            }

            for (i = 0; i < userViewData.playerInfo.Length; i++)
            {
                userViewData.playerInfo[i].valid = false;
            }

            numPlayers = 0;
            // Collects only player entities through the predicate. The array is passed by ref so
            // the helper can replace it with a larger one.
            iGame.GetMap().iMapEntityClient.getEntities(out numPlayers, ref setHUDOverlay_playerEntities,
                new Predicate<Entity>(EntityOfTypePlayer.OfType));

            if (numPlayers != 0)
            {
                // sort by score, observers last
                index = 0;
                // An in-place exchange sort. After a swap it steps back one place to recheck,
                // otherwise it moves forward, and it ends when index reaches the last pair.
                // Result: playing players by descending score, then observers. For example, scores
                // 3 and 7: swap to 7, 3, index stays at 0, no swap, index becomes 1 and the loop
                // stops. A non-player entry ends the sort early.
                while (index != numPlayers - 1)
                {
                    current = setHUDOverlay_playerEntities[index] as EntityPlayer;
                    next = setHUDOverlay_playerEntities[index + 1] as EntityPlayer;
                    if (current == null || next == null)
                    {
                        break;
                    }

                    bool currentObserver = (current.clCurrentSvFlags & SVFLAG_OBSERVER) != 0;
                    bool nextObserver = (next.clCurrentSvFlags & SVFLAG_OBSERVER) != 0;

                    if ((current.score < next.score && !currentObserver && !nextObserver)
                        || (currentObserver && !nextObserver))
                    {
                        swap = setHUDOverlay_playerEntities[index];
                        setHUDOverlay_playerEntities[index] = setHUDOverlay_playerEntities[index + 1];
                        setHUDOverlay_playerEntities[index + 1] = swap;
                        if (index > 0)
                        {
                            index--;
                        }
                    }
                    else
                    {
                        index++;
                    }
                }

                for (i = 0; i < numPlayers && i < userViewData.playerInfo.Length; i++)
                {
                    player = setHUDOverlay_playerEntities[i] as EntityPlayer;
                    if (player != null)
                    {
                        userViewData.playerInfo[i].valid = true;
                        userViewData.playerInfo[i].name = player.name;
                        userViewData.playerInfo[i].score = player.score;
                        userViewData.playerInfo[i].ping = player.ping;
                        userViewData.playerInfo[i].observer = (player.clCurrentSvFlags & SVFLAG_OBSERVER) != 0;
                        userViewData.playerInfo[i].avatarFaceIcon = player.avatarModel.avatarFaceIcon;
                    }
                }
            }

            // Drops references so the reused array does not keep removed entities alive between
            // frames.
            ArrayListHelper<Entity>.NullRefArray(setHUDOverlay_playerEntities);
        }

        /// <summary>
        /// Chooses the entity whose view the camera uses, in order: the controlled player if not an
        /// observer; else the gamer in observedGamerId if not an observer; else the first spawning
        /// player, found from id 0; else the intermission camera. If all of these come up empty,
        /// userViewData and userviewIsValid keep their previous values.
        /// </summary>
        private void setObservedEntityAndUserview(GamePadState gamePadState, EntityPlayer controlledPlayer,
            MapRes iMapRes, bool processPlayerInput)
        {
            bool isPlaying;
            Entity viewEntity = null;
            EntityPlayer observedPlayer = null;

            isPlaying = false;
            if (controlledPlayer != null && (controlledPlayer.clCurrentSvFlags & SVFLAG_OBSERVER) == 0)
            {
                viewEntity = controlledPlayer;
                isPlaying = true;
            }

            // Observed-player cycling applies only when not playing. The A press counts once and
            // is re-armed only when A is released or input processing is off.
            if (!isPlaying)
            {
                // A switches to the next observed player
                if (gamePadState.Buttons.A == ButtonState.Pressed && processPlayerInput)
                {
                    if (!didChangeObservedGamer)
                    {
                        observedGamerId = iMapRes.iMapEntityClient.getNextSpawningPlayerEntity(observedGamerId);
                        didChangeObservedGamer = true;
                    }
                }
                else
                {
                    didChangeObservedGamer = false;
                }
            }

            userViewData.isObserver = false;
            userViewData.isReplayObserver = isReplay;
            userViewData.observingPlayernameString = null;

            if (viewEntity == null)
            {
                observedPlayer = iMapRes.iMapEntityClient.findPlayerEntityForGamer(observedGamerId);
                if (observedPlayer != null && (observedPlayer.clCurrentSvFlags & SVFLAG_OBSERVER) == 0)
                {
                    userViewData.observingPlayernameString = observedPlayer.name;
                    userViewData.isObserver = true;
                    viewEntity = observedPlayer;
                }
            }

            // The fallback overwrites observedGamerId, so A-cycling continues from this player.
            // This step does not check the observer flag.
            if (viewEntity == null)
            {
                observedGamerId = iMapRes.iMapEntityClient.getNextSpawningPlayerEntity(0);
                observedPlayer = iMapRes.iMapEntityClient.findPlayerEntityForGamer(observedGamerId);
                if (observedPlayer != null)
                {
                    userViewData.observingPlayernameString = observedPlayer.name;
                    userViewData.isObserver = true;
                    viewEntity = observedPlayer;
                }
            }

            if (viewEntity == null)
            {
                viewEntity = iMapRes.iMapEntityClient.findEntityForIntermissionCamera();
                userViewData.isObserver = true;
            }

            if (viewEntity != null)
            {
                viewEntity.setUserView(ref userViewData);
                // Passes the field to setHUDOverlay, whose parameter shadows the field of the same
                // name.
                setHUDOverlay(gamePadState, userViewData);
                userviewIsValid = true;
            }
        }

        #endregion

        /// <summary>
        /// Enables or disables sending voice to each remote gamer according to the mute setting.
        /// Any exception from the session is ignored, so voice problems never stop the frame.
        /// </summary>
        public void applySendVoiceFilter()
        {
            try
            {
                for (int i = 0; i < iNetworkSession.RemoteGamers.Count; i++)
                {
                    iNetworkSession.LocalGamers[0].EnableSendVoice(iNetworkSession.RemoteGamers[i],
                        !TConfiguration.muteOtherPlayers);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drains queued packets: each pass updates the session and receives one packet. Reading
        /// stops while the map load thread runs, so packets stay queued until the new Game exists.
        /// Only packets from the host are decoded; others are received and dropped. A failed decode
        /// disposes the session and returns false.
        /// </summary>
        private bool processNetdataFromNetworkSession()
        {
            int bytesRead;
            NetworkGamer sender = null;

            if (iNetworkSession == null)
            {
                return false;
            }

            while (true)
            {
                try
                {
                    if (iNetworkSession.IsDisposed)
                    {
                        last_error_message = "Network session has ended";
                        return false;
                    }
                    iNetworkSession.Update();
                }
                catch (Exception ex)
                {
                    last_error_message = ex.Message;
                    return false;
                }

                if (iNetworkSession.IsDisposed)
                {
                    return false;
                }
                if (iNetworkSession.LocalGamers == null)
                {
                    return false;
                }
                if (iNetworkSession.LocalGamers.Count == 0)
                {
                    return false;
                }

                localNetworkGamer = iNetworkSession.LocalGamers[0];
                if (!localNetworkGamer.IsDataAvailable || mapLoadThread != null)
                {
                    break;
                }

                bytesRead = localNetworkGamer.ReceiveData(packetReader, out sender);
                if (bytesRead == 0)
                {
                    break;
                }

                if (sender.IsHost)
                {
                    updateReader.setBinaryReader(packetReader);
                    // The raw packet is recorded before it is decoded, as an int length and then
                    // the bytes, so the recording also holds packets that fail to decode.
                    if (TConfiguration.doRecordNetdata && recorderWriter.getPosition() < Common.MAX_RECORDER_SIZE)
                    {
                        recorderWriter.writeInt(updateReader.getLength());
                        updateReader.AppendToWriter(recorderWriter);
                    }
                    updateReader.beginReadBits();
                    if (!processUpdateReader(updateReader))
                    {
                        updateReader.finishReadingBits();
                        iNetworkSession.Dispose();
                        iNetworkSession = null;
                        return false;
                    }
                    updateReader.finishReadingBits();
                }
            }
            return true;
        }

        /// <summary>
        /// Drains the shared local stream under the mutex. Each item is an int length followed by
        /// that many bytes, copied into a private reader and decoded on its own. Afterwards the
        /// shared reader is reset for the server to refill. A decode failure unlocks, sets doExit
        /// and returns false. A missing or exited server also returns false.
        /// </summary>
        private bool processNetdataFromLocalSession()
        {
            if (GameApp.iGameServer == null)
            {
                return false;
            }
            if (GameApp.iGameServer.didExit)
            {
                return false;
            }

            localClientStreamSemaphore.Lock();
            while (!updateReader.isEOF())
            {
                int length = updateReader.readInt();
                updateReader.readByteArray(updateReaderLocalDataBuffer, length);
                updateReaderLocalData.reset();
                updateReaderLocalData.AppendData(updateReaderLocalDataBuffer, length);
                updateReaderLocalData.beginReadBits();
                if (!processUpdateReader(updateReaderLocalData))
                {
                    updateReaderLocalData.finishReadingBits();
                    localClientStreamSemaphore.Unlock();
                    doExit = true;
                    return false;
                }
                updateReaderLocalData.finishReadingBits();
            }
            updateReader.reset();
            localClientStreamSemaphore.Unlock();
            return true;
        }

        /// <summary>
        /// Advances one client frame: take in data for the current mode, read the pad, predict,
        /// choose the view, then send input. It returns false when the client should end, and true
        /// otherwise, including frames skipped while no Game exists yet.
        /// </summary>
        public bool calculateFrame(int ms, bool processPlayerInput)
        {
            MapRes map = null;
            EntityPlayer controlledPlayer = null;

            // An exit request waits for any map load thread to finish before the client reports
            // that it is done.
            if (doExit && mapLoadThread == null)
            {
                return false;
            }

            if (!isReplay)
            {
                applySendVoiceFilter();
            }

            if (!isLocalSession && !isReplay)
            {
                if (!processNetdataFromNetworkSession())
                {
                    return false;
                }
                if (iGame == null)
                {
                    return true;
                }
            }
            else if (isLocalSession && !isReplay)
            {
                if (!processNetdataFromLocalSession())
                {
                    return false;
                }
            }
            else
            {
                // Replay decodes the whole shared buffer at once under the mutex and then resets
                // it. While the map is loading, decoding is skipped so the data stays buffered.
                localClientStreamSemaphore.Lock();
                if (mapLoadThread == null)
                {
                    updateReader.beginReadBits();
                    if (!processUpdateReader(updateReader))
                    {
                        updateReader.finishReadingBits();
                        localClientStreamSemaphore.Unlock();
                        return false;
                    }
                    updateReader.finishReadingBits();
                    updateReader.reset();
                }
                localClientStreamSemaphore.Unlock();
                if (iGame == null)
                {
                    return true;
                }
            }

            map = iGame.GetMap();
            GamePadState gamePadState = GamePad.GetState((PlayerIndex)TConfiguration.controllingPlayerGamePadIndex);

            if (!isReplay)
            {
                // The local player is found by the local gamer's id. In a replay there is no local
                // gamer, so the view is always an observed one.
                controlledPlayer = map.iMapEntityClient.findPlayerEntityForGamer(localNetworkGamer.Id);
            }
            else
            {
                controlledPlayer = null;
            }

            if (controlledPlayer != null)
            {
                // When input processing is off, the player's input is cleared rather than left as
                // it was last frame.
                controlledPlayer.isLocalPlayer = true;
                if (processPlayerInput)
                {
                    PlayerInputKeypad.setInput(gamePadState, controlledPlayer, ms);
                }
                else
                {
                    PlayerInputKeypad.clearInput(controlledPlayer, ms);
                }
            }

            if (gamePadState.Buttons.Back == ButtonState.Pressed)
            {
                GameApp.iMenu.menuShown = true;
            }
            if (gamePadState.Buttons.Start == ButtonState.Pressed)
            {
                doObserveGame = false;
            }

            // Prediction runs before the view is chosen, so the camera and HUD use predicted
            // positions.
            map.iMapEntityClient.predictFrame(ms);
            userViewData.update(ms);
            setObservedEntityAndUserview(gamePadState, controlledPlayer, map, processPlayerInput);

            if (!isReplay)
            {
                if (controlledPlayer != null)
                {
                    // In local mode, the frame's input is built in its own writer and then
                    // appended to the shared writer behind an int length. This matches the
                    // length-plus-bytes framing of the incoming local stream. The mutex is held
                    // across the append.
                    if (isLocalSession)
                    {
                        localClientStreamSemaphore.Lock();
                        packetUpdateWriter.reset();
                        packetUpdateWriter.beginWriteBits();
                        controlledPlayer.writeUpdateClient(doObserveGame, ms, packetUpdateWriter);
                        packetUpdateWriter.writeBitUnsignedValue(6u, 3);
                        packetUpdateWriter.finishWriteBits();
                        updateWriter.writeInt(packetUpdateWriter.getPosition());
                        packetUpdateWriter.AppendToWriter(updateWriter);
                        localClientStreamSemaphore.Unlock();
                    }
                    else
                    {
                        // In remote mode, input bits accumulate in updateWriter and are sent to
                        // the host below.
                        updateWriter.beginWriteBits();
                        controlledPlayer.writeUpdateClient(doObserveGame, ms, updateWriter);
                        updateWriter.finishWriteBits();
                    }
                }

                if (!isLocalSession)
                {
                    bool isHello = false;
                    // The hello is queued only once, only when nothing is pending and a controlled
                    // player exists. It is sent ReliableInOrder, while normal updates use InOrder.
                    if (!sentHello && updateWriter.getPosition() == 0 && controlledPlayer != null)
                    {
                        updateWriter.beginWriteBits();
                        updateWriter.writeBitUnsignedValue(5u, 3);
                        updateWriter.writeBitUnsignedValue(6u, 3);
                        updateWriter.finishWriteBits();
                        sentHello = true;
                        isHello = true;
                    }

                    if (updateWriter.getPosition() != 0)
                    {
                        // updateWriter is reset only after a successful send. On failure, the
                        // packet writer's position is rewound and the frame returns false.
                        updateWriter.CopyTo(packetWriter.BaseStream);
                        try
                        {
                            localNetworkGamer.SendData(packetWriter,
                                isHello ? SendDataOptions.ReliableInOrder : SendDataOptions.InOrder,
                                iNetworkSession.Host);
                        }
                        catch (Exception ex)
                        {
                            packetWriter.Position = 0;
                            if (last_error_message == null)
                            {
                                last_error_message = ex.Message;
                            }
                            return false;
                        }
                        updateWriter.reset();
                    }

                    try
                    {
                        // Flushes the send and refreshes the bandwidth figures that GameApp shows.
                        iNetworkSession.Update();
                        GameApp.clientRecvData = iNetworkSession.BytesPerSecondReceived;
                        GameApp.clientSendData = iNetworkSession.BytesPerSecondSent;
                    }
                    catch (Exception ex)
                    {
                        if (last_error_message == null)
                        {
                            last_error_message = ex.Message;
                        }
                        return false;
                    }
                }
            }

            if (userviewIsValid)
            {
                // Sound uses the camera from userViewData, so nothing is updated until a view
                // entity has set it.
                Sound.calcFrame(userViewData.cameraLocation.getPosition(), userViewData.cameraAngle);
            }
            return true;
        }

        /// <summary>
        /// Draws only once a Game exists and a view has been chosen, after pointing the shared
        /// camera at the current view.
        /// </summary>
        public void drawFrame(SpriteBatch spriteBatch)
        {
            if (iGame != null && userviewIsValid)
            {
                Camera.iCamera.forUserview(userViewData);
                iGame.GetMap().drawFrame(userViewData, spriteBatch);
            }
        }

        /// <summary>
        /// Needs only a Game, not a valid view.
        /// </summary>
        public void showFrame(SpriteBatch spriteBatch)
        {
            if (iGame != null)
            {
                iGame.GetMap().showFrame(spriteBatch);
            }
        }
    }
}
