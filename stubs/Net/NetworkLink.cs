// Stands in for the Xbox's System Link / LIVE transport: one TCP connection on this machine between a session's host and another
// program, carrying framed messages. The address is AVATARARENA_NET_ADDRESS (default 127.0.0.1); hosts listen on the first free of
// the Ports ports from AVATARARENA_NET_PORT (default 3074), where a search asks each of them.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Microsoft.Xna.Framework.Net
{
    internal sealed class NetworkLink
    {
        public const byte Find = 1, Found = 2, Join = 3, Welcome = 4, Refused = 5, Joined = 6, Left = 7, Data = 8, Ping = 9, Pong = 10;
        public const int Ports = 8;
        // a search's question and answer each carry this many bytes more, to measure the link's bandwidth by
        public const int Probe = 4096;
        const int Timeout = 2000;

        public static readonly IPAddress Address = IPAddress.Parse(Environment.GetEnvironmentVariable("AVATARARENA_NET_ADDRESS") ?? "127.0.0.1");
        public static readonly int FirstPort = int.Parse(Environment.GetEnvironmentVariable("AVATARARENA_NET_PORT") ?? "3074");

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly BinaryReader reader;

        // the gamer at the other end: a joined gamer for the host, the host for a joiner
        public NetworkGamer gamer;

        NetworkLink(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            reader = new BinaryReader(stream);
        }

        public static NetworkLink Connect(int port)
        {
            TcpClient client = new TcpClient(Address.AddressFamily);
            try
            {
                if (!client.ConnectAsync(Address, port).Wait(Timeout))
                {
                    throw new TimeoutException();
                }
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }
            client.ReceiveTimeout = Timeout;
            return new NetworkLink(client);
        }

        public static TcpListener Listen(Action<NetworkLink> serve)
        {
            for (int port = FirstPort; ; port++)
            {
                TcpListener listener = new TcpListener(Address, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    listener.Start();
                }
                catch (SocketException)
                {
                    if (port == FirstPort + Ports - 1)
                    {
                        throw;
                    }
                    continue;
                }
                Start(() =>
                {
                    try
                    {
                        while (true)
                        {
                            NetworkLink link = new NetworkLink(listener.AcceptTcpClient());
                            Start(() => serve(link));
                        }
                    }
                    catch (Exception)
                    {
                        // the listener was stopped
                    }
                });
                return listener;
            }
        }

        public static void Start(ThreadStart body)
        {
            Thread thread = new Thread(body);
            thread.IsBackground = true;
            thread.Start();
        }

        // once joined, the link waits as long as the other end stays
        public void KeepOpen()
        {
            client.ReceiveTimeout = 0;
        }

        // sends one message, answering its length; a message to an end that has gone is dropped (its reader tells)
        public int Send(byte kind, Action<BinaryWriter> body)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(frame);
            writer.Write(0);
            writer.Write(kind);
            body(writer);
            frame.Position = 0;
            writer.Write((int)frame.Length - 4);
            try
            {
                lock (stream)
                {
                    stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return (int)frame.Length;
        }

        // waits for the next message: its kind is its first byte
        public BinaryReader Receive()
        {
            int length = reader.ReadInt32();
            if (length < 1 || length > 1 << 20)
            {
                throw new InvalidDataException("Not a session message");
            }
            byte[] frame = reader.ReadBytes(length);
            if (frame.Length < length)
            {
                throw new EndOfStreamException();
            }
            return new BinaryReader(new MemoryStream(frame));
        }

        public void Close()
        {
            client.Dispose();
        }
    }
}
