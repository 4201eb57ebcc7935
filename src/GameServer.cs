/*
 * Runs the game host on its own thread. The constructor sizes the per-player tables from
 * TConfiguration and starts ServerThread, which creates the Game, the network session, the shared
 * buffers and a GameClient; the GameClient talks to the server through in-memory streams guarded
 * by localClientStreamSemaphore. Joining gamers come in through the GamerJoined event, wait for
 * their avatar description asynchronously, and sit in gamerToJoin until the frame loop moves them
 * into gamerInGame and sends them the init packets. Each frame, under netSendSemaphore, updates
 * the session, admits or drops gamers, retunes the frame and update rates, decodes client input
 * and runs the map frame into an unreliable and a reliable writer. Those writers are then sent to
 * remote gamers and appended to the local client's stream. When the loop ends, the teardown
 * disconnects every gamer, disposes the session and the game, and sets didExit, which Dispose
 * waits on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace SelroBex
{
    public class GameServer
    {
        /// <summary>
        /// Per-gamer record, kept in gamerToJoin while waiting for admission and in gamerInGame
        /// afterwards. isSendingUpdates starts false and is set by a hello or player update from
        /// the gamer. sendUpdates checks it before sending the unreliable stream to a remote gamer.
        /// </summary>
        private class GamerIngameDescription
        {
            public NetworkGamer gamer;
            public AvatarDescription avatarDescription;
            public bool isSendingUpdates;
        }

        /// <summary>
        /// Runs ServerThread; Dispose polls its IsAlive state together with didExit.
        /// </summary>
        private Thread svThread;

        /// <summary>
        /// The session and all the buffers and semaphores below stay null until ServerThread
        /// creates them after the constructor has returned.
        /// </summary>
        private NetworkSession iNetworkSession;
        private NetworkSessionProperties iNetworkSessionProperties;
        private PacketReader packetReader;
        /// <summary>
        /// Staging buffer for every network send: a Writer is copied into its BaseStream just
        /// before SendData.
        /// </summary>
        private PacketWriter packetWriter;

        /// <summary>
        /// Per-frame broadcast buffer sent unordered-unreliable (InOrder only); sendUpdates resets
        /// it at the end of every frame.
        /// </summary>
        private Writer updateWriter;
        /// <summary>
        /// Per-frame broadcast buffer sent reliably; join, leave and text messages go here, and it
        /// is reset together with updateWriter.
        /// </summary>
        private Writer updateWriterReliable;
        /// <summary>
        /// Scratch buffer for packets addressed to one gamer (handshake, map init, disconnect
        /// reason, delta prediction); each use starts with reset.
        /// </summary>
        private Writer updateWriterPlayer;
        /// <summary>
        /// Scratch buffer holding the int length prefix that goes before each chunk appended to the
        /// local client stream.
        /// </summary>
        private Writer updateWriterHeader;

        /// <summary>
        /// Handed to GameClient; readClientInput drains it as int-length-prefixed packets and
        /// resets it.
        /// </summary>
        private Writer localClientUpdateWriter;

        /// <summary>
        /// Wraps packetReader for bit-level reading of network packets and of the copied local
        /// stream.
        /// </summary>
        private Reader updateReader;
        /// <summary>
        /// Holds one local chunk at a time; it has room for 128000 bytes.
        /// </summary>
        byte[] localPacketUpdateBuffer;
        private Reader localPacketUpdateReader;
        /// <summary>
        /// Outgoing stream for the local client; the server appends length-prefixed chunks here
        /// under localClientStreamSemaphore.
        /// </summary>
        private Reader localClientUpdateReader;

        /// <summary>
        /// Held by the frame loop for a whole frame and by addGamerToGamersToJoin. This serializes
        /// access to gamerToJoin and to the writers that disconnectPlayer uses.
        /// </summary>
        private MyMutex netSendSemaphore;
        /// <summary>
        /// Guards localClientUpdateReader and localClientUpdateWriter, which are shared with
        /// GameClient through its constructor.
        /// </summary>
        public MyMutex localClientStreamSemaphore;

        private Game iGame;

        /// <summary>
        /// Entity slots; a slot index is not tied to a gamerInGame index, and entities are matched
        /// to gamers through controllingGamerId.
        /// </summary>
        private EntityPlayer[] playerEntity;
        GamerIngameDescription[] gamerToJoin;
        GamerIngameDescription[] gamerInGame;

        private RandomHelper random;

        /// <summary>
        /// Number of frames between the round-robin ping refreshes in updateNetPlayerData.
        /// </summary>
        private int PLAYER_NET_UPDATE_INVERVAL = 10;
        /// <summary>
        /// Countdown toward the next ping refresh; it starts at 0, so the first frame already
        /// refreshes.
        /// </summary>
        private int netUpdateTickCount = 0;
        /// <summary>
        /// Round-robin slot index into playerEntity, advanced once per refresh.
        /// </summary>
        private int lastUpdatedNetPlayer = 0;
        private int maxPlayers;
        private bool isSinglePlayer;

        /// <summary>
        /// Set by the session-ended event, by a local disconnect command, by errors and by Dispose;
        /// the frame loop checks it once per pass.
        /// </summary>
        public bool doExit = false;
        /// <summary>
        /// Set by ServerThread once the teardown is finished, or at once when setup fails.
        /// </summary>
        public bool didExit = false;
        public string last_error_message = "";

        /// <summary>
        /// True only on frames where the updateNetPlayerData countdown expired, that is, once every
        /// PLAYER_NET_UPDATE_INVERVAL frames.
        /// </summary>
        public static bool doFlushNonTimeCriticalReliable = true;


        /// <summary>
        /// Reads TConfiguration once: numPlayers fixes the size of all three tables, and
        /// unlockBandwidth is set only for system link, which makes updateGamersInGame skip its
        /// bandwidth-based rate tuning. The thread starts at once, so session creation happens
        /// after the constructor returns.
        /// </summary>
        public GameServer()
        {
            maxPlayers = TConfiguration.numPlayers;
            isSinglePlayer = (TConfiguration.gameType == TConfiguration.GAME_TYPE_SINGLEPLAYER);
            TConfiguration.unlockBandwidth = (TConfiguration.gameType == TConfiguration.GAME_TYPE_MULTIPLAYER_SYSTEM_LINK);

            playerEntity = new EntityPlayer[maxPlayers];
            gamerInGame = new GamerIngameDescription[maxPlayers];
            gamerToJoin = new GamerIngameDescription[maxPlayers];

            random = new RandomHelper();

            doExit = false;
            didExit = false;

            svThread = new Thread(ServerThread);
            svThread.Name = "SvThread " + DateTime.Now.ToShortTimeString();
            svThread.Start();
        }


        /// <summary>
        /// Signals the loop to stop, then blocks, checking every 100 ms, until ServerThread sets
        /// didExit or the thread has ended. ServerThread nulls the game and the session when it
        /// tears down, so the checks below only act on whatever it left set, such as the Game when
        /// it returned early during setup.
        /// </summary>
        public void Dispose()
        {
            //Stop clientthread
            doExit = true;
            while (!didExit && svThread.IsAlive)
            {
                Thread.Sleep(100);
            }

            if (iGame != null)
            {
                iGame.Dispose();
                iGame = null;
            }
            if (iNetworkSession != null)
            {
                iNetworkSession.Dispose();
                iNetworkSession = null;
            }
        }


        /// <summary>
        /// Writes a text message record: type code 10 in Entity.numNetworkFrameBits bits, then the
        /// string. Within this class it always goes to updateWriterReliable, so every gamer gets it
        /// in the next sendUpdates.
        /// </summary>
        public static void svTextMessage(string msg, Writer writer)
        {
            writer.writeBitUnsignedValue(10, Entity.numNetworkFrameBits);
            writer.writeBitString(msg);
        }


        /// <summary>
        /// Writes the delta prediction update of the first entity the gamer controls and returns
        /// true. It returns false, writing nothing, when the gamer has no entity, for example right
        /// after a disconnect.
        /// </summary>
        bool createEntityDeltaPredictionUpdate(NetworkGamer gamer, Writer writer)
        {
            for (int i = 0; i < playerEntity.Length; i++)
            {
                if (playerEntity[i] != null && playerEntity[i].controllingGamerId == gamer.Id)
                {
                    playerEntity[i].writeEntityDeltaPredictionUpdate(writer);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Delivers the frame's two shared buffers. Each remote gamer gets the reliable buffer, if
        /// it is not empty, as a reliable packet. Once the gamer is sending updates, it also gets
        /// the unreliable buffer and its own delta prediction packet, both as InOrder packets. The
        /// first local gamer gets the same data through the in-memory stream instead. Both buffers
        /// are reset at the end, so this has to run once per frame, after finishWriteBits.
        /// </summary>
        void sendUpdates()
        {
            int i;
            // The host is this machine's gamer, and all remote sends go out through it.
            LocalNetworkGamer localGamer = iNetworkSession.Host as LocalNetworkGamer;

            for (i = 0; i < gamerInGame.Length; i++)
            {
                if (gamerInGame[i] != null && !gamerInGame[i].gamer.IsLocal)
                {
                    if (updateWriterReliable.getPosition() != 0)
                    {
                        // Running byte counter for statistics; it counts each copy sent, so it
                        // grows with the number of gamers.
                        GameApp.serverSendData += updateWriterReliable.getPosition();
                        updateWriterReliable.CopyTo(packetWriter.BaseStream);
                        try
                        {
                            localGamer.SendData(packetWriter, SendDataOptions.InOrder | SendDataOptions.ReliableInOrder, gamerInGame[i].gamer);
                        }
                        catch (Exception e)
                        {
                            // A failed send can leave the copied bytes in packetWriter; rewinding
                            // and truncating it keeps them out of the next copy before the gamer
                            // is dropped.
                            packetWriter.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                            packetWriter.BaseStream.SetLength(0);
                            disconnectPlayer(gamerInGame[i].gamer, "Net send error " + e.Message);
                        }
                    }
                    if (gamerInGame[i].isSendingUpdates && updateWriter.getPosition() != 0)
                    {
                        GameApp.serverSendData += updateWriter.getPosition();
                        updateWriter.CopyTo(packetWriter.BaseStream);
                        try
                        {
                            localGamer.SendData(packetWriter, SendDataOptions.InOrder, gamerInGame[i].gamer);
                        }
                        catch (Exception e)
                        {
                            packetWriter.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                            packetWriter.BaseStream.SetLength(0);
                            disconnectPlayer(gamerInGame[i].gamer, "Net send error " + e.Message);
                        }

                        // updateWriterPlayer is shared scratch space, so it is rebuilt for each
                        // gamer. Both branches call finishWriteBits, so every beginWriteBits is
                        // paired with one.
                        updateWriterPlayer.reset();
                        updateWriterPlayer.beginWriteBits();
                        if (createEntityDeltaPredictionUpdate(gamerInGame[i].gamer, updateWriterPlayer))
                        {
                            updateWriterPlayer.finishWriteBits();
                            updateWriterPlayer.CopyTo(packetWriter.BaseStream);
                            try
                            {
                                localGamer.SendData(packetWriter, SendDataOptions.InOrder, gamerInGame[i].gamer);
                            }
                            catch (Exception e)
                            {
                                packetWriter.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                                packetWriter.BaseStream.SetLength(0);
                                disconnectPlayer(gamerInGame[i].gamer, "Net send error " + e.Message);
                            }
                        }
                        else
                        {
                            updateWriterPlayer.finishWriteBits();
                        }
                    }
                }
            }

            // Held while appending to the stream shared with GameClient, and released after the
            // loop.
            localClientStreamSemaphore.Lock();

            for (i = 0; i < gamerInGame.Length; i++)
            {
                if (gamerInGame[i] != null && gamerInGame[i].gamer.IsLocal)
                {
                    // Each local chunk is an int length followed by the bytes: first the reliable
                    // buffer, then the unreliable buffer, both written even when empty. For
                    // example, 40 reliable bytes and no unreliable bytes append [40][40 bytes][0].
                    updateWriterHeader.reset();
                    updateWriterHeader.writeInt(updateWriterReliable.getPosition());
                    localClientUpdateReader.AppendWriter(updateWriterHeader);
                    localClientUpdateReader.AppendWriter(updateWriterReliable);
                    updateWriterHeader.reset();
                    updateWriterHeader.writeInt(updateWriter.getPosition());
                    localClientUpdateReader.AppendWriter(updateWriterHeader);
                    localClientUpdateReader.AppendWriter(updateWriter);

                    updateWriterPlayer.reset();
                    updateWriterPlayer.beginWriteBits();
                    // The delta prediction chunk, with its own length prefix, is appended only
                    // when the gamer controls an entity.
                    if (createEntityDeltaPredictionUpdate(gamerInGame[i].gamer, updateWriterPlayer))
                    {
                        updateWriterPlayer.finishWriteBits();
                        updateWriterHeader.reset();
                        updateWriterHeader.writeInt(updateWriterPlayer.getPosition());
                        localClientUpdateReader.AppendWriter(updateWriterHeader);
                        localClientUpdateReader.AppendWriter(updateWriterPlayer);
                    }
                    else
                    {
                        updateWriterPlayer.finishWriteBits();
                    }

                    // Recording stops adding once recorderWriter reaches Common.MAX_RECORDER_SIZE.
                    // Only non-empty broadcast buffers are recorded, each with the same int length
                    // prefix; the per-player chunk is not recorded here.
                    if (TConfiguration.doRecordNetdata && GameClient.recorderWriter.getPosition() < Common.MAX_RECORDER_SIZE)
                    {
                        if (updateWriterReliable.getPosition() != 0)
                        {
                            GameClient.recorderWriter.writeInt(updateWriterReliable.getPosition());
                            updateWriterReliable.AppendToWriter(GameClient.recorderWriter);
                        }
                        if (updateWriter.getPosition() != 0)
                        {
                            GameClient.recorderWriter.writeInt(updateWriter.getPosition());
                            updateWriter.AppendToWriter(GameClient.recorderWriter);
                        }
                    }

                    GameApp.serverSendData += updateWriterReliable.getPosition();
                    GameApp.serverSendData += updateWriter.getPosition();
                    // Only the first local gamer found gets the data.
                    break;
                }
            }

            localClientStreamSemaphore.Unlock();

            // Cleared only after both the remote and the local delivery, since both read the same
            // buffers.
            updateWriterReliable.reset();
            updateWriter.reset();
        }


        /// <summary>
        /// Runs every frame but acts only when the countdown reaches zero, which happens on every
        /// tenth call. It then moves to the next player slot and copies the controlling gamer's
        /// round-trip time into that entity's ping. With 4 slots, each player's ping is refreshed
        /// every 40 frames. Empty slots and CPU players, which have no matching gamer, still use up
        /// their turn.
        /// </summary>
        private void updateNetPlayerData()
        {
            netUpdateTickCount--;
            if (netUpdateTickCount > 0)
            {
                doFlushNonTimeCriticalReliable = false;
                return;
            }
            doFlushNonTimeCriticalReliable = true;
            netUpdateTickCount = PLAYER_NET_UPDATE_INVERVAL;

            lastUpdatedNetPlayer++;
            lastUpdatedNetPlayer %= playerEntity.Length;

            if (playerEntity[lastUpdatedNetPlayer] == null)
            {
                return;
            }

            int i;
            for (i = 0; i < gamerInGame.Length; i++)
            {
                if (gamerInGame[i] != null && gamerInGame[i].gamer.Id == playerEntity[lastUpdatedNetPlayer].controllingGamerId)
                {
                    break;
                }
            }
            if (i == gamerInGame.Length)
            {
                return;
            }

            // A TimeSpan tick is 100 ns, so dividing by 10000 gives milliseconds. The result is
            // clamped to the range of short before the cast; for example, 40000 ms is stored as
            // 32767.
            long roundTripTime = gamerInGame[i].gamer.RoundtripTime.Ticks / 10000;
            if (roundTripTime < -32768)
            {
                roundTripTime = -32768;
            }
            if (roundTripTime > 32767)
            {
                roundTripTime = 32767;
            }

            playerEntity[lastUpdatedNetPlayer].ping = (short)roundTripTime;
        }


        /// <summary>
        /// Places a new EntityPlayer, built on the current map, in the first free slot. It returns
        /// null, creating nothing, when all maxPlayers slots are taken. CPU players in single
        /// player pass negative ids and a null avatar.
        /// </summary>
        public EntityPlayer createPlayer(int gamerId, string name, byte[] avatarDescription)
        {
            int i;
            MapRes room;
            EntityPlayer entity;

            room = iGame.GetMap();

            for (i = 0; i < playerEntity.Length; i++)
            {
                if (playerEntity[i] == null)
                {
                    break;
                }
            }
            if (i == playerEntity.Length)
            {
                // List full
                return null;
            }

            entity = EntityPlayer.create(room, gamerId, name, avatarDescription);
            playerEntity[i] = entity;


            return entity;
        }
        
        /// <summary>
        /// Sends updateWriterPlayer's contents to one gamer. A remote gamer gets a reliable ordered
        /// packet sent through the first local gamer. The local gamer gets a length-prefixed chunk
        /// in the in-memory stream, and in the recording when that is on. It returns false for a
        /// disposed or departed gamer, when there is no local gamer, or when the send throws.
        /// </summary>
        private bool sendDataToGamer(Writer writer, NetworkGamer gamer)
        {
            if (gamer.IsDisposed)
            {
                return false;
            }
            if (gamer.HasLeftSession)
            {
                return false;
            }
            if (iNetworkSession.LocalGamers.Count == 0)
            {
                return false;
            }
            LocalNetworkGamer localGamer = iNetworkSession.LocalGamers[0];

            if (!gamer.IsLocal)
            {
                updateWriterPlayer.CopyTo(packetWriter.BaseStream);
                try
                {
                    localGamer.SendData(packetWriter, (SendDataOptions.InOrder | SendDataOptions.ReliableInOrder), gamer);
                }
                catch (Exception)
                {
                    // Clears the leftover copy so the next send starts from an empty packetWriter.
                    packetWriter.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                    packetWriter.BaseStream.SetLength(0);
                    return false;
                }
            }
            else
            {
                // Same length-prefixed format that sendUpdates uses for the local client.
                localClientStreamSemaphore.Lock();

                updateWriterHeader.reset();
                updateWriterHeader.writeInt(updateWriterPlayer.getPosition());
                localClientUpdateReader.AppendWriter(updateWriterHeader);
                localClientUpdateReader.AppendWriter(updateWriterPlayer);

                if (TConfiguration.doRecordNetdata && GameClient.recorderWriter.getPosition() < Common.MAX_RECORDER_SIZE)
                {
                    GameClient.recorderWriter.writeInt(updateWriterPlayer.getPosition());
                    updateWriterPlayer.AppendToWriter(GameClient.recorderWriter);
                }

                localClientStreamSemaphore.Unlock();
            }

            return true;
        }


        /// <summary>
        /// Admits a gamer who is already in gamerInGame. A remote gamer in a single-player session
        /// is refused. Otherwise it creates the entity, named after DisplayName or, when that is
        /// null, the Gamertag. It then sends, in order, a handshake packet and the map's init
        /// packet, and finally queues a joined message for everyone. A failure at any step
        /// disconnects the gamer.
        /// </summary>
        void connectPlayer(GamerIngameDescription gamerDescription)
        {
            if (iNetworkSession.LocalGamers.Count == 0)
            {
                return;
            }
            LocalNetworkGamer localGamer = iNetworkSession.LocalGamers[0];

            MapRes map = iGame.GetMap();

            if (!gamerDescription.gamer.IsLocal && isSinglePlayer)
            {
                disconnectPlayer(gamerDescription.gamer, "Server is a local session");
                return;
            }

            EntityPlayer entity = createPlayer(gamerDescription.gamer.Id, ((gamerDescription.gamer.DisplayName != null) ? gamerDescription.gamer.DisplayName : gamerDescription.gamer.Gamertag), gamerDescription.avatarDescription.Description);
            if (entity == null)
            {
                disconnectPlayer(gamerDescription.gamer, "Server Full");
                return;
            }

            // Handshake layout: type code 2, the version in 32 bits, the map in 8, and
            // serverFrameMs and clientUpdateRate in 16 bits each. Any reader of it has to use the
            // same order and widths.
            updateWriterPlayer.reset();
            updateWriterPlayer.beginWriteBits();
            updateWriterPlayer.writeBitUnsignedValue(2, Entity.numNetworkFrameBits);
            updateWriterPlayer.writeBitUnsignedValue((uint)TConfiguration.version_number, 32);
            updateWriterPlayer.writeBitUnsignedValue((byte)TConfiguration.mapToPlay, 8);
            // updateGamersInGame calls this before it recomputes the rates, so the handshake
            // carries the rates from before this gamer was counted.
            updateWriterPlayer.writeBitUnsignedValue((ushort)Common.serverFrameMs, 16);
            updateWriterPlayer.writeBitUnsignedValue((ushort)Common.clientUpdateRate, 16);
            updateWriterPlayer.finishWriteBits();
            if (!sendDataToGamer(updateWriterPlayer, gamerDescription.gamer))
            {
                disconnectPlayer(gamerDescription.gamer, "Net send error");
                return;
            }

            updateWriterPlayer.reset();
            updateWriterPlayer.beginWriteBits();

            // The map entity writes the init payload the joining client needs before it can read
            // frame updates.
            map.iMapEntity.writeInitPacket(updateWriterPlayer);

            updateWriterPlayer.finishWriteBits();
            if (!sendDataToGamer(updateWriterPlayer, gamerDescription.gamer))
            {
                disconnectPlayer(gamerDescription.gamer, "Net send error");
                return;
            }

            updateWriterPlayer.reset();

            // Queued on the reliable buffer, so it reaches all admitted gamers with this frame's
            // sendUpdates.
            svTextMessage("Player " + entity.name + " joined", updateWriterReliable);
        }


        /// <summary>
        /// Clears every entity the gamer controls, marking each one svDisconnected before dropping
        /// it, and queues a left message per entity. If the gamer is still in the session and a
        /// local gamer exists, it also sends the gamer a packet with type code 3 and the reason. It
        /// does not remove the gamer from gamerToJoin or gamerInGame.
        /// </summary>
        void disconnectPlayer(NetworkGamer gamer, string reason)
        {
            for (int i = 0; i < playerEntity.Length; i++)
            {
                if (playerEntity[i] != null && playerEntity[i].controllingGamerId == gamer.Id)
                {
                    svTextMessage("Player " + playerEntity[i].name + " left", updateWriterReliable);

                    playerEntity[i].svDisconnected = true;
                    playerEntity[i] = null;
                }
            }

            if (gamer.IsDisposed || gamer.HasLeftSession)
            {
                return;
            }
            if (iNetworkSession.LocalGamers.Count == 0)
            {
                return;
            }
            LocalNetworkGamer localGamer = iNetworkSession.LocalGamers[0];

            updateWriterPlayer.reset();
            updateWriterPlayer.beginWriteBits();
            updateWriterPlayer.writeBitUnsignedValue(3, Entity.numNetworkFrameBits);
            updateWriterPlayer.writeBitString(reason);
            updateWriterPlayer.finishWriteBits();

            sendDataToGamer(updateWriterPlayer, gamer);

            updateWriterPlayer.reset();
        }


        /// <summary>
        /// Type 0 disconnects with its own reason; returning false also ends processing of the
        /// packet in processClientPacket.
        /// </summary>
        bool ProcessPacket_Invalid(NetworkGamer gamer, Reader updateReader)
        {
            disconnectPlayer(gamer, "Invalid Command received (0)");
            return false;
        }

        /// <summary>
        /// Type 1 has no payload and is accepted.
        /// </summary>
        bool ProcessPacket_Nop(NetworkGamer gamer, Reader updateReader)
        {
            return true;
        }

        /// <summary>
        /// Type 2: a disconnect from the local gamer stops the whole server through doExit.
        /// </summary>
        bool ProcessPacket_PlayerDisconnect(NetworkGamer gamer, Reader updateReader)
        {
            disconnectPlayer(gamer, "Disconnect on disconnect");
            if (gamer.IsLocal)
            {
                doExit = true;
            }
            return true;
        }

        /// <summary>
        /// Reads an entity id of Entity.numEntityIdBits bits, and the matching entity reads the
        /// rest of its update and writes any output into the frame's writers. The entity has to
        /// have that id and also be controlled by the sender, so updates aimed at another gamer's
        /// entity are ignored. When nothing matches, the payload stays unread and false is
        /// returned, although the sender is still marked as sending updates.
        /// </summary>
        bool ProcessPacket_PlayerUpdate(NetworkGamer gamer, Reader updateReader, Writer updateWriter, Writer updateWriterReliable)
        {
            int i;
            bool result = false;

            int playerId = (int)updateReader.readBitUnsignedValue(Entity.numEntityIdBits);
            for (i = 0; i < playerEntity.Length; i++)
            {
                if (playerEntity[i] != null && playerEntity[i].getEntityId() == playerId && playerEntity[i].controllingGamerId == gamer.Id)
                {
                    result = playerEntity[i].readUpdateFromClient(updateReader, updateWriter, updateWriterReliable);
                    if (!result)
                    {
                        // A failed entity read returns before the sender is marked, so
                        // processClientPacket disconnects it.
                        return false;
                    }
                }
            }

            for (i = 0; i < gamerInGame.Length; i++)
            {
                if (gamerInGame[i] != null && gamerInGame[i].gamer.Id == gamer.Id)
                {
                    gamerInGame[i].isSendingUpdates = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Type 5 has no payload; it marks the sender as sending updates, so sendUpdates starts its
        /// unreliable stream. It returns false, which leads to a disconnect, when the sender is not
        /// yet in gamerInGame.
        /// </summary>
        bool ProcessPacket_PlayerHello(NetworkGamer gamer, Reader updateReader)
        {
            int i;
            bool result = false;
            for (i = 0; i < gamerInGame.Length; i++)
            {
                if (gamerInGame[i] != null && gamerInGame[i].gamer.Id == gamer.Id)
                {
                    gamerInGame[i].isSendingUpdates = true;
                    result = true;
                }
            }
            return result;
        }
        

        /// <summary>
        /// A packet is a sequence of commands, each starting with a 3-bit type, and they are
        /// handled until the reader reaches the end. Type 6 ends the packet early. Types 4 and 7
        /// have no case, so ret stays false. A handler returning false, an unlisted type, or an
        /// exception while reading all disconnect the sender.
        /// </summary>
        private void processClientPacket(Reader reader, Writer updateWriter, Writer updateWriterReliable, NetworkGamer sender)
        {
            try
            {
                while (!reader.isEOF())
                {
                    byte packetType = (byte)reader.readBitUnsignedValue(3);
                    bool ret = false;
                    switch (packetType)
                    {
                        case 0:
                            ret = ProcessPacket_Invalid(sender, reader);
                            break;
                        case 1:
                            ret = ProcessPacket_Nop(sender, reader);
                            break;
                        case 3:
                            ret = ProcessPacket_PlayerUpdate(sender, reader, updateWriter, updateWriterReliable);
                            break;
                        case 2:
                            ret = ProcessPacket_PlayerDisconnect(sender, reader);
                            break;
                        case 5:
                            ret = ProcessPacket_PlayerHello(sender, reader);
                            break;
                        case 6:
                            return;
                    }
                    if (!ret)
                    {
                        disconnectPlayer(sender, "Invalid Command received (1)");
                        break;
                    }
                }
            }
            catch (Exception )
            {
                disconnectPlayer(sender, "Invalid Command received (2)");
            }
        }


        /// <summary>
        /// Runs once per frame under netSendSemaphore. It first moves queued gamers into free
        /// gamerInGame slots and connects them, then drops entries whose gamer was disposed or has
        /// left the session. Last, it recomputes Common.serverFrameMs and Common.clientUpdateRate
        /// from the player count. The frame header writes these in 10 and 3 bits, so they have to
        /// stay within 1023 and 7.
        /// </summary>
        public void updateGamersInGame()
        {
            if (iNetworkSession.LocalGamers.Count == 0)
            {
                return;
            }
            LocalNetworkGamer localGamer = iNetworkSession.LocalGamers[0];

            MapRes room = iGame.GetMap();

            int i;

            for (i = 0; i < gamerToJoin.Length; i++)
            {
                if (gamerToJoin[i] != null)
                {
                    int iIn;
                    for (iIn = 0; iIn < gamerInGame.Length; iIn++)
                    {
                        if (gamerInGame[iIn] == null)
                        {
                            gamerInGame[iIn] = gamerToJoin[i];
                            gamerToJoin[i] = null;
                            break;
                        }
                    }
                    // No free slot was found, so the queued gamer is turned away and its queue
                    // entry cleared.
                    if (iIn == gamerInGame.Length)
                    {
                        /* Server Full */
                        disconnectPlayer(gamerToJoin[i].gamer, "Server Full (3)");
                        gamerToJoin[i] = null;
                    }
                    else
                    {
                        connectPlayer(gamerInGame[iIn]);
                    }
                }
            }

            for (i = 0; i < gamerInGame.Length; i++)
            {
                if (gamerInGame[i] != null)
                {
                    // A departed gamer's entity is removed through disconnectPlayer; the
                    // disconnect packet itself is skipped because the gamer has already left.
                    if (gamerInGame[i].gamer.IsDisposed || gamerInGame[i].gamer.HasLeftSession)
                    {
                        /* Gamer left */
                        disconnectPlayer(gamerInGame[i].gamer, "Disconnected on leave (1)");
                        gamerInGame[i] = null;
                    }
                }
            }

            if (!isSinglePlayer)
            {
                int numPlayersInGame = 0;
                for (i = 0; i < playerEntity.Length; i++)
                {
                    if (playerEntity[i] != null)
                    {
                        numPlayersInGame++;
                    }
                }
                if (numPlayersInGame >= 2 && (!TConfiguration.unlockBandwidth))
                {
                    // The bandwidth budget is split among the other players, and the update rate
                    // follows from it by integer division. For example, a budget of 1000 bytes per
                    // second per client gives 3300/1000+1 = 4, and 4000 gives 0+1 = 1. The result
                    // is then clamped to the range 1 to 4.
                    int maxBytesPerSecondPerClient = Common.MAX_BANDWIDTH_USAGE / (numPlayersInGame - 1);
                    Common.clientUpdateRate = 3300 / maxBytesPerSecondPerClient + 1;
                    if (Common.clientUpdateRate > 4)
                    {
                        Common.clientUpdateRate = 4;
                    }
                    if (Common.clientUpdateRate < 1)
                    {
                        Common.clientUpdateRate = 1;
                    }
                    // How often clients send, in ms: for example, a rate of 2 at 20 client frames
                    // per second gives 100 ms.
                    int serverFrameMsRequestedByClients = 1000 * Common.clientUpdateRate / Common.CLIENT_FRAMES_PER_SECOND;

                    int maxBytesPerFrameOutputRequired = (numPlayersInGame - 1) * Common.ESTIMATED_SERVER_PACKET_SIZE;
                    // Frame length needed to send one estimated packet to each other player within
                    // the budget. It is raised to at least 100 ms and to at least twice the client
                    // interval plus 10, so a 100 ms client interval gives at least 210 ms.
                    Common.serverFrameMs = 1000 * maxBytesPerFrameOutputRequired / Common.MAX_BANDWIDTH_USAGE;
                    if (Common.serverFrameMs < 100)
                    {
                        Common.serverFrameMs = 100;
                    }
                    if (Common.serverFrameMs < (serverFrameMsRequestedByClients * 2) + 10)
                    {
                        Common.serverFrameMs = (serverFrameMsRequestedByClients * 2) + 10;
                    }
                }
                else
                {
                    // Fewer than two players, or system link with bandwidth unlocked: fixed
                    // defaults.
                    Common.serverFrameMs = 100;
                    Common.clientUpdateRate = 1;
                }
            }
            else
            {
                // Single player runs at twice the default server frame rate.
                Common.serverFrameMs = 50;
                Common.clientUpdateRate = 1;
            }
        }


        /// <summary>
        /// Feeds two input sources into processClientPacket: first every packet waiting on the
        /// network from remote gamers, then the chunks the local GameClient wrote into
        /// localClientUpdateWriter. Chunks from the local stream are attributed to the local gamer.
        /// </summary>
        void readClientInput(Writer updateWriter, Writer updateWriterReliable)
        {
            if (iNetworkSession.LocalGamers.Count == 0)
            {
                return;
            }
            LocalNetworkGamer localGamer = iNetworkSession.LocalGamers[0];

            while (localGamer.IsDataAvailable)
            {
                NetworkGamer sender;

                // Read a single packet from the network.
                localGamer.ReceiveData(packetReader, out sender);

                // Read the contents of this packet
                updateReader.setBinaryReader(packetReader);

                updateReader.beginReadBits();
                this.processClientPacket(updateReader, updateWriter, updateWriterReliable, sender);
                updateReader.finishReadingBits();

                // Counts bytes received for statistics.
                GameApp.serverRecvData += packetReader.Length;
            }

            // The local stream is copied into packetReader and the writer is reset while the lock
            // is held. The lock is then released during parsing so the client is not blocked, and
            // it is taken again, so both paths end with the single Unlock below.
            localClientStreamSemaphore.Lock();
            if (localClientUpdateWriter.getPosition() != 0)
            {
                // Reuses packetReader, sizing its stream to exactly the copied bytes before
                // copying, then rewinding it for reading.
                packetReader.BaseStream.SetLength(localClientUpdateWriter.getPosition());
                packetReader.Position = 0;
                localClientUpdateWriter.CopyTo(packetReader.BaseStream);
                packetReader.Position = 0;
                localClientUpdateWriter.reset();

                updateReader.setBinaryReader(packetReader);

                localClientStreamSemaphore.Unlock();

                while (!updateReader.isEOF())
                {
                    // Each chunk is an int length followed by that many bytes, and zero lengths
                    // are skipped. A chunk is copied out and read with its own bit reader, so the
                    // position in the outer stream depends only on the length prefix.
                    int updateLength = updateReader.readInt();
                    if (updateLength != 0)
                    {
                        updateReader.readByteArray(localPacketUpdateBuffer, updateLength);

                        localPacketUpdateReader.reset();
                        localPacketUpdateReader.AppendData(localPacketUpdateBuffer, updateLength);
                        localPacketUpdateReader.beginReadBits();

                        this.processClientPacket(localPacketUpdateReader, updateWriter, updateWriterReliable, localGamer);
                        localPacketUpdateReader.finishReadingBits();
                    }
                }

                localClientStreamSemaphore.Lock();

                GameApp.serverRecvData += packetReader.Length;
            }
            localClientStreamSemaphore.Unlock();
        }


        #region networkSessionCallbacks
        /// <summary>
        /// Starts an asynchronous avatar lookup; the gamer is queued only when
        /// addGamerToGamersToJoin completes, so nobody is admitted before an avatar description
        /// exists.
        /// </summary>
        void networkSession_GamerJoined(object sender, GamerJoinedEventArgs args)
        {
            GamerIngameDescription newGamer = new GamerIngameDescription();
            newGamer.gamer = args.Gamer;
            newGamer.avatarDescription = null;
            newGamer.isSendingUpdates = false;
            AvatarDescription.BeginGetFromGamer(args.Gamer, addGamerToGamersToJoin, newGamer);
        }

        /// <summary>
        /// Completion callback of BeginGetFromGamer. An invalid avatar is replaced with a random
        /// one. It takes netSendSemaphore because gamerToJoin, and the writers disconnectPlayer
        /// uses, are shared with the frame loop. When all maxPlayers queue slots are taken, the
        /// gamer is disconnected at once.
        /// </summary>
        public void addGamerToGamersToJoin(IAsyncResult result)
        {
            GamerIngameDescription newGamer = (GamerIngameDescription)result.AsyncState;
            newGamer.avatarDescription = AvatarDescription.EndGetFromGamer(result);

            if (!newGamer.avatarDescription.IsValid)
            {
                newGamer.avatarDescription = AvatarDescription.CreateRandom();
            }

            netSendSemaphore.Lock();

            int i;
            for (i = 0; i < gamerToJoin.Length; i++)
            {
                if (gamerToJoin[i] == null)
                {
                    gamerToJoin[i] = newGamer;
                    break;
                }
            }
            if (i == gamerToJoin.Length)
            {
                disconnectPlayer(newGamer.gamer, "Server Full (2)");
            }

            netSendSemaphore.Unlock();
        }

        void networkSession_GamerLeft(object sender, GamerLeftEventArgs args)
        {
        }

        void networkSession_GameStarted(object sender, GameStartedEventArgs args)
        {
        }

        void networkSession_GameEnded(object sender, GameEndedEventArgs args)
        {
        }

        /// <summary>
        /// Ends the frame loop at its next check.
        /// </summary>
        void networkSession_SessionEnded(object sender, NetworkSessionEndedEventArgs args)
        {
            doExit = true;
        }
        #endregion


        /// <summary>
        /// Sets up the game, the session and the buffers, then runs the frame loop until doExit is
        /// set, then tears everything down. Setup failures set both doExit and didExit so Dispose
        /// does not wait.
        /// </summary>
        protected void ServerThread()
        {
            int i;
            int oldTickCount = Environment.TickCount;
            int totalFrameMs;
            int curTickCount;

            // Pins the server to the hardware thread Common.PROCESSOR_SERVER_THREAD.
            Thread.CurrentThread.SetProcessorAffinity(new int[] { Common.PROCESSOR_SERVER_THREAD });

            // Starting rates until updateGamersInGame tunes them once gamers are admitted.
            Common.serverFrameMs = 100;
            Common.clientUpdateRate = 1;

            iGame = new Game();

            /* Setup the network session */
            iNetworkSessionProperties = new NetworkSessionProperties();
            // Session properties hold the map and the game type, plus the region only when a
            // specific region filter is configured.
            iNetworkSessionProperties[0] = TConfiguration.mapToPlay;
            iNetworkSessionProperties[1] = TConfiguration.gameType;
            if (TConfiguration.multiplayerFilterRegion != TConfiguration.MULTIPLAYER_FILTER_REGION_ANY)
            {
                iNetworkSessionProperties[TConfiguration.PROPERTY_INDEX_FOR_REGION_FILTER] = TConfiguration.multiplayerFilterRegion;
            }

            List<SignedInGamer> gamersInSession = new List<SignedInGamer>();
            // A value of -1 means no controlling gamer is signed in, so the server cannot create a
            // session.
            int controllingGamerIndex = TConfiguration.getControllingGamerIndex();
            if (controllingGamerIndex == -1)
            {
                last_error_message = "Gamer signing off not expected";
                doExit = true;
                didExit = true;
                return;
            }
            gamersInSession.Add(SignedInGamer.SignedInGamers[controllingGamerIndex]);

            try
            {
                switch (TConfiguration.gameType)
                {
                    // Single player uses a local session with one gamer. Private matches reserve
                    // numPlayers-1 private slots; public matches and system link reserve none.
                    case TConfiguration.GAME_TYPE_SINGLEPLAYER:
                        iNetworkSession = NetworkSession.Create(
                            NetworkSessionType.Local,
                            gamersInSession,
                            1, 0,
                            iNetworkSessionProperties);
                        break;
                    case TConfiguration.GAME_TYPE_MULTIPLAYER_SYSTEM_LINK:
                        iNetworkSession = NetworkSession.Create(
                            NetworkSessionType.SystemLink,
                            gamersInSession,
                            TConfiguration.numPlayers, 0,
                            iNetworkSessionProperties);
                        break;
                    case TConfiguration.GAME_TYPE_MULTIPLAYER_PRIVATE:
                        iNetworkSession = NetworkSession.Create(
                            NetworkSessionType.PlayerMatch,
                            gamersInSession,
                            TConfiguration.numPlayers, TConfiguration.numPlayers - 1,
                            iNetworkSessionProperties);
                        break;
                    case TConfiguration.GAME_TYPE_MULTIPLAYER_PUBLIC:
                        iNetworkSession = NetworkSession.Create(
                            NetworkSessionType.PlayerMatch,
                            gamersInSession,
                            TConfiguration.numPlayers, 0,
                            iNetworkSessionProperties);
                        break;
                }
            }
            catch (Exception e)
            {
                last_error_message = e.Message;
                doExit = true;
                didExit = true;
                return;
            }
            gamersInSession = null;

            // Lets gamers join a session whose game is already running.
            iNetworkSession.AllowJoinInProgress = true;

            packetWriter = new PacketWriter(1024);
            packetReader = new PacketReader(1024);
            updateReader = new Reader();
            localPacketUpdateReader = new Reader(1024);
            localPacketUpdateBuffer = new byte[128000];
            localClientUpdateReader = new Reader(1024);
            updateWriter = new Writer();
            updateWriterReliable = new Writer();
            updateWriterPlayer = new Writer();
            updateWriterHeader = new Writer();
            localClientUpdateWriter = new Writer();
            netSendSemaphore = new MyMutex();
            localClientStreamSemaphore = new MyMutex();

            /* Add CPU gamers in Singleplayer mode */
            if (isSinglePlayer)
            {
                // In single player, CPU players fill slots starting at 0 before anyone joins,
                // using ids -1, -2 and so on. With 4 players, CPU1 to CPU3 take slots 0 to 2 and
                // the local gamer's entity gets slot 3.
                for (i = 1; i < maxPlayers; i++)
                {
                    createPlayer(-i, "CPU" + i, null);
                }
            }

            /* Setup Callbacks */
            iNetworkSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(networkSession_GamerJoined);
            iNetworkSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(networkSession_GamerLeft);
            iNetworkSession.GameStarted += new EventHandler<GameStartedEventArgs>(networkSession_GameStarted);
            iNetworkSession.GameEnded += new EventHandler<GameEndedEventArgs>(networkSession_GameEnded);
            iNetworkSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(networkSession_SessionEnded);

            // The client gets the same game and session plus both ends of the in-memory streams
            // and the semaphore that guards them.
            GameApp.iGameClient = new GameClient(iGame, iNetworkSession, localClientUpdateReader, localClientUpdateWriter, localClientStreamSemaphore);

            try
            {
                bool errorLastFrame = false;
                while (!doExit)
                {
                    netSendSemaphore.Lock();
                    try
                    {
                        // The session is updated on every pass, including the waiting passes. One
                        // failed update is tolerated; a second one in a row stops the server.
                        iNetworkSession.Update();
                        GameApp.clientRecvData = iNetworkSession.BytesPerSecondReceived;
                        GameApp.clientSendData = iNetworkSession.BytesPerSecondSent;
                    }
                    catch
                    {
                        netSendSemaphore.Unlock();
                        if (errorLastFrame)
                        {
                            last_error_message = "Network communication failure";
                            doExit = true;
                        }
                        errorLastFrame = true;
                        continue;
                    }
                    errorLastFrame = false;

                    curTickCount = Environment.TickCount;
                    // Frames run once at least serverFrameMs has passed, checking every 5 ms. The
                    // time passed to calcFrame is capped at twice serverFrameMs, so after a 500 ms
                    // stall at 100 ms per frame the simulation advances by 200 ms.
                    totalFrameMs = curTickCount - oldTickCount;
                    if (totalFrameMs > Common.serverFrameMs * 2)
                    {
                        totalFrameMs = Common.serverFrameMs * 2;
                    }
                    if (totalFrameMs < Common.serverFrameMs)
                    {
                        netSendSemaphore.Unlock();
                        Thread.Sleep(5);
                        continue;
                    }

                    // Without a local gamer there is nothing to send from, so the server stops.
                    if (iNetworkSession.LocalGamers.Count == 0)
                    {
                        doExit = true;
                        netSendSemaphore.Unlock();
                        break;
                    }
                    LocalNetworkGamer localGamer = iNetworkSession.LocalGamers[0];

                    MapRes room = iGame.GetMap();

                    // Both broadcast buffers stay open for bit writing until finishWriteBits
                    // below; the join and leave messages and the map output all go into them.
                    updateWriter.beginWriteBits();
                    updateWriterReliable.beginWriteBits();

                    // Gamers are admitted before input is read, so new gamers' commands are
                    // accepted in this frame.
                    updateGamersInGame();
                    updateNetPlayerData();

                    // Frame header: type code 8, the tick count in 32 bits, serverFrameMs in 10
                    // bits and clientUpdateRate in 3 bits.
                    updateWriter.writeBitUnsignedValue(8, Entity.numNetworkFrameBits);
                    updateWriter.writeBitUnsignedValue((uint)curTickCount, 32);
                    updateWriter.writeBitUnsignedValue((ushort)Common.serverFrameMs, 10);
                    updateWriter.writeBitUnsignedValue((ushort)Common.clientUpdateRate, 3);

                    // Input is applied before calcFrame, so it affects this frame.
                    readClientInput(updateWriter, updateWriterReliable);

                    room.calcFrame(totalFrameMs, updateWriter, updateWriterReliable);

                    // Code 13 closes any buffer that has content. updateWriter always has the
                    // header; the reliable buffer gets the code only when something was queued.
                    if (updateWriter.getPosition() != 0 || updateWriter.writeBitsBitOffset != 0)
                    {
                        updateWriter.writeBitUnsignedValue(13, Entity.numNetworkFrameBits);
                    }
                    if (updateWriterReliable.getPosition() != 0 || updateWriterReliable.writeBitsBitOffset != 0)
                    {
                        updateWriterReliable.writeBitUnsignedValue(13, Entity.numNetworkFrameBits);
                    }

                    updateWriter.finishWriteBits();
                    updateWriterReliable.finishWriteBits();

                    // Must come after finishWriteBits, since it copies and then resets both
                    // buffers.
                    sendUpdates();

                    netSendSemaphore.Unlock();

                    // Advanced only on frames that were processed, so the waiting passes add up
                    // into the next frame's elapsed time.
                    oldTickCount = curTickCount;
                }
            }
            catch (Exception e)
            {
                netSendSemaphore.Unlock();
                last_error_message = e.Message;
            }

            try
            {
                // Only while the session is still playing, every queued and admitted gamer is told
                // the server terminated and the game is ended. Errors here are ignored so that
                // disposal still happens.
                if (iNetworkSession.SessionState == NetworkSessionState.Playing)
                {
                    for (i = 0; i < gamerToJoin.Length; i++)
                    {
                        if (gamerToJoin[i] != null)
                        {
                            disconnectPlayer(gamerToJoin[i].gamer, "Server terminated");
                        }
                    }
                    for (i = 0; i < gamerInGame.Length; i++)
                    {
                        if (gamerInGame[i] != null)
                        {
                            disconnectPlayer(gamerInGame[i].gamer, "Server terminated");
                        }
                    }
                    iNetworkSession.EndGame();
                }
            }
            catch
            {
            }
            
            iNetworkSession.Dispose();
            iNetworkSession = null;
            iGame.Dispose();
            iGame = null;

            // Set last, so Dispose keeps waiting until the teardown above has finished.
            didExit = true;
        }
    }
}
