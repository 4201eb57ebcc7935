// Stands in for XNA's Xbox network gamers and packets: NetworkGamer, LocalNetworkGamer, PacketReader, PacketWriter, SendDataOptions.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Only InOrder and ReliableInOrder are declared, with XNA's values; XNA also defines None,
    /// Reliable and Chat.
    /// </summary>
    [Flags]
    public enum SendDataOptions
    {
        InOrder = 2,
        ReliableInOrder = 3
    }

    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession session;

        internal NetworkGamer(NetworkSession session, byte id, bool isHost, string gamertag)
        {
            this.session = session;
            Id = id;
            IsHost = isHost;
            Gamertag = gamertag;
            DisplayName = gamertag;
        }

        public byte Id { get; private set; }
        public bool IsHost { get; private set; }
        public virtual bool IsLocal { get { return false; } }
        public bool IsDisposed { get; internal set; }
        public bool HasLeftSession { get; internal set; }
        public TimeSpan RoundtripTime { get; internal set; }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        internal readonly Queue<KeyValuePair<NetworkGamer, byte[]>> received = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, byte id, bool isHost, string gamertag)
            : base(session, id, isHost, gamertag)
        {
        }

        public override bool IsLocal { get { return true; } }
        public bool IsDataAvailable { get { return received.Count != 0; } }

        /// <summary>
        /// The options argument is not read in this stub.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            data.Flush();
            byte[] bytes = ((MemoryStream)data.BaseStream).ToArray();
            session.Send(bytes, this, recipient);
            data.BaseStream.SetLength(0);
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            sender = null;
            if (received.Count == 0)
            {
                return 0;
            }
            KeyValuePair<NetworkGamer, byte[]> packet = received.Dequeue();
            sender = packet.Key;
            data.BaseStream.SetLength(0);
            data.BaseStream.Write(packet.Value, 0, packet.Value.Length);
            data.BaseStream.Position = 0;
            return packet.Value.Length;
        }

        /// <summary>
        /// Does nothing in this stub, whereas XNA turns voice sending to the given remote gamer on
        /// or off.
        /// </summary>
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable)
        {
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader(int capacity)
            : base(new MemoryStream(capacity))
        {
        }

        public int Length { get { return (int)BaseStream.Length; } }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter(int capacity)
            : base(new MemoryStream(capacity))
        {
        }

        public int Length { get { return (int)BaseStream.Length; } }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }
    }
}
