// Stands in for XNA's Xbox network sessions (Local, System Link, Player Match). Local sessions live in this process. A System Link
// or Player Match host listens on this machine (NetworkLink.cs: AVATARARENA_NET_ADDRESS, AVATARARENA_NET_PORT), where any program
// finds and joins it; the host carries the data between its gamers in order and tells them of gamers joining and leaving.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Ranked, which XNA also defines, has no value in this stub.
    /// </summary>
    public enum NetworkSessionType
    {
        Local,
        SystemLink,
        PlayerMatch
    }

    public enum NetworkSessionState
    {
        Lobby,
        Playing,
        Ended
    }

    public sealed class NetworkSession : IDisposable
    {
        readonly NetworkSessionType type;
        readonly int maxGamers;
        readonly int privateGamerSlots;
        internal readonly NetworkSessionProperties properties;
        TcpListener listener;
        readonly List<NetworkLink> links = new List<NetworkLink>();
        NetworkLink hostLink;
        readonly List<Action> inbox = new List<Action>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        byte nextGamerId;
        int bytesSent;
        int bytesReceived;
        long rateWindowStart = Stopwatch.GetTimestamp();

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        /// <summary>
        /// This stub never raises GameStarted or GameEnded and never sets SessionState to Playing,
        /// because it offers no StartGame.
        /// </summary>
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        NetworkSession(NetworkSessionType type, int maxGamers, int privateGamerSlots, NetworkSessionProperties properties)
        {
            this.type = type;
            this.maxGamers = maxGamers;
            this.privateGamerSlots = privateGamerSlots;
            this.properties = properties ?? new NetworkSessionProperties();
            LocalGamers = new ReadOnlyCollection<LocalNetworkGamer>(localGamers);
            RemoteGamers = new ReadOnlyCollection<NetworkGamer>(remoteGamers);
        }

        public ReadOnlyCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public ReadOnlyCollection<NetworkGamer> RemoteGamers { get; private set; }
        public NetworkGamer Host { get; private set; }
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// This flag is stored but never read, so Serve lets a gamer join whatever its value; in
        /// XNA it decides whether joins are allowed while a game is playing.
        /// </summary>
        public bool AllowJoinInProgress { get; set; }
        public NetworkSessionState SessionState { get; private set; }
        public int BytesPerSecondSent { get; private set; }
        public int BytesPerSecondReceived { get; private set; }

        int OpenPublicGamerSlots
        {
            get { return Math.Max(0, maxGamers - privateGamerSlots - 1 - links.Count); }
        }

        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            NetworkSession session = new NetworkSession(sessionType, maxGamers, privateGamerSlots, sessionProperties);
            // Only the first of localGamers joins, and the others are ignored; XNA lets several
            // local gamers share one session, each as its own LocalNetworkGamer.
            LocalNetworkGamer host = new LocalNetworkGamer(session, session.nextGamerId++, true, localGamers.First().Gamertag);
            session.Host = host;
            session.localGamers.Add(host);
            session.Post(() => session.Joined(host));
            if (sessionType != NetworkSessionType.Local)
            {
                session.listener = NetworkLink.Listen(session.Serve);
            }
            return session;
        }

        // asks every port a host may listen on; a session answers with what the list shows
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            // The whole search runs on the caller's thread, so the result handed back is already
            // complete; XNA's BeginFind searches in the background.
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            for (int port = NetworkLink.FirstPort; port < NetworkLink.FirstPort + NetworkLink.Ports; port++)
            {
                NetworkLink link = null;
                try
                {
                    link = NetworkLink.Connect(port);
                    long askedAt = Stopwatch.GetTimestamp();
                    int asked = link.Send(NetworkLink.Find, w => w.Write(new byte[NetworkLink.Probe]));
                    BinaryReader answer = link.Receive();
                    TimeSpan roundtrip = Stopwatch.GetElapsedTime(askedAt);
                    if (answer.ReadByte() != NetworkLink.Found)
                    {
                        continue;
                    }
                    AvailableNetworkSession s = new AvailableNetworkSession(port, localGamers.First(), answer,
                        new QualityOfService(roundtrip, asked, (int)answer.BaseStream.Length + 4));
                    if (s.type == sessionType && s.OpenPublicGamerSlots > 0 && s.SessionProperties.Matches(searchProperties))
                    {
                        found.Add(s);
                    }
                }
                catch (Exception)
                {
                    // no session on this port
                }
                finally
                {
                    if (link != null)
                    {
                        link.Close();
                    }
                }
            }
            return CompletedAsyncResult.Complete(new AvailableNetworkSessionCollection(found), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return (AvailableNetworkSessionCollection)CompletedAsyncResult.End(result);
        }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            // The join also finishes on the caller's thread before this returns, unlike XNA's
            // asynchronous BeginJoin.
            NetworkLink link = null;
            BinaryReader answer;
            try
            {
                link = NetworkLink.Connect(availableSession.port);
                link.Send(NetworkLink.Join, w => w.Write(availableSession.gamer.Gamertag));
                answer = link.Receive();
            }
            catch (Exception)
            {
                if (link != null)
                {
                    link.Close();
                }
                // A lost host, and below a refusal such as a full session, surfaces as
                // InvalidOperationException, where XNA throws NetworkSessionJoinException carrying
                // a NetworkSessionJoinError.
                throw new InvalidOperationException("The session is no longer available");
            }
            if (answer.ReadByte() == NetworkLink.Refused)
            {
                link.Close();
                throw new InvalidOperationException(answer.ReadString());
            }
            NetworkSession session = new NetworkSession(availableSession.type, availableSession.maxGamers,
                availableSession.OpenPrivateGamerSlots, availableSession.SessionProperties);
            session.hostLink = link;
            LocalNetworkGamer me = new LocalNetworkGamer(session, answer.ReadByte(), false, availableSession.gamer.Gamertag);
            session.localGamers.Add(me);
            session.Post(() => session.Joined(me));
            for (int n = answer.ReadByte(); n > 0; n--)
            {
                NetworkGamer other = session.ReadGamer(answer);
                if (other.IsHost)
                {
                    session.Host = link.gamer = other;
                }
                session.Post(() => session.Joined(other));
            }
            link.KeepOpen();
            NetworkLink.Start(() =>
            {
                try
                {
                    session.Relay(link);
                }
                catch (Exception)
                {
                    // the host has gone
                }
                session.Post(() => session.Left(session.Host.Id, true));
            });
            return CompletedAsyncResult.Complete(session, callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result)
        {
            return (NetworkSession)CompletedAsyncResult.End(result);
        }

        public void Update()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("NetworkSession");
            }
            Action[] pending;
            lock (inbox)
            {
                pending = inbox.ToArray();
                inbox.Clear();
            }
            foreach (Action a in pending)
            {
                a();
            }
            long now = Stopwatch.GetTimestamp();
            if (now - rateWindowStart >= Stopwatch.Frequency)
            {
                BytesPerSecondSent = (int)(Interlocked.Exchange(ref bytesSent, 0) * Stopwatch.Frequency / (now - rateWindowStart));
                BytesPerSecondReceived = (int)(Interlocked.Exchange(ref bytesReceived, 0) * Stopwatch.Frequency / (now - rateWindowStart));
                rateWindowStart = now;
                NetworkLink[] others;
                lock (links)
                {
                    others = hostLink != null ? new[] { hostLink } : links.ToArray();
                }
                foreach (NetworkLink link in others)
                {
                    Send(link, NetworkLink.Ping, w => w.Write(now));
                }
            }
        }

        public void EndGame()
        {
            // This only sets the state; XNA's EndGame also raises GameEnded when the session goes
            // from Playing back to Lobby.
            SessionState = NetworkSessionState.Lobby;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            NetworkLink[] others;
            lock (links)
            {
                IsDisposed = true;
                others = links.ToArray();
                links.Clear();
            }
            SessionState = NetworkSessionState.Ended;
            if (listener != null)
            {
                listener.Stop();
            }
            foreach (NetworkLink link in others)
            {
                link.Close();
            }
            if (hostLink != null)
            {
                hostLink.Close();
            }
            foreach (NetworkGamer g in localGamers.Concat<NetworkGamer>(remoteGamers))
            {
                g.IsDisposed = true;
            }
        }

        void Post(Action a)
        {
            lock (inbox)
            {
                inbox.Add(a);
            }
        }

        void Joined(NetworkGamer gamer)
        {
            if (!gamer.IsLocal)
            {
                remoteGamers.Add(gamer);
            }
            if (GamerJoined != null)
            {
                GamerJoined(this, new GamerJoinedEventArgs(gamer));
            }
        }

        void Left(byte id, bool sessionEnded)
        {
            NetworkGamer gamer = remoteGamers.Find(g => g.Id == id);
            if (gamer != null)
            {
                gamer.HasLeftSession = true;
                remoteGamers.Remove(gamer);
                if (GamerLeft != null)
                {
                    GamerLeft(this, new GamerLeftEventArgs(gamer));
                }
            }
            if (sessionEnded)
            {
                SessionState = NetworkSessionState.Ended;
                if (SessionEnded != null)
                {
                    SessionEnded(this, new NetworkSessionEndedEventArgs());
                }
            }
        }

        // the host's side of a link from another program: a search is answered, a joining gamer is let in or refused
        void Serve(NetworkLink link)
        {
            try
            {
                BinaryReader request = Receive(link);
                lock (links)
                {
                    if (request.ReadByte() == NetworkLink.Find)
                    {
                        Send(link, NetworkLink.Found, w =>
                        {
                            WriteDescription(w);
                            w.Write(new byte[NetworkLink.Probe]);
                        });
                        return;
                    }
                    string refusal = IsDisposed ? "The session is no longer available" : OpenPublicGamerSlots == 0 ? "The session is full" : null;
                    if (refusal != null)
                    {
                        Send(link, NetworkLink.Refused, w => w.Write(refusal));
                        return;
                    }
                    NetworkGamer gamer = link.gamer = new NetworkGamer(this, nextGamerId++, false, request.ReadString());
                    Send(link, NetworkLink.Welcome, w =>
                    {
                        w.Write(gamer.Id);
                        w.Write((byte)(links.Count + 1));
                        WriteGamer(w, Host);
                        links.ForEach(l => WriteGamer(w, l.gamer));
                    });
                    links.ForEach(l => Send(l, NetworkLink.Joined, w => WriteGamer(w, gamer)));
                    links.Add(link);
                    Post(() => Joined(gamer));
                }
                Relay(link);
            }
            catch (Exception)
            {
                // the other program has gone
            }
            finally
            {
                link.Close();
                lock (links)
                {
                    if (links.Remove(link))
                    {
                        byte id = link.gamer.Id;
                        links.ForEach(l => Send(l, NetworkLink.Left, w => w.Write(id)));
                        Post(() => Left(id, false));
                    }
                }
            }
        }

        // carries the messages of one link until it closes; the host passes data for another gamer on to that gamer's link
        void Relay(NetworkLink link)
        {
            while (true)
            {
                BinaryReader message = Receive(link);
                switch (message.ReadByte())
                {
                    case NetworkLink.Data:
                        byte senderId = message.ReadByte();
                        byte recipientId = message.ReadByte();
                        byte[] data = message.ReadBytes(message.ReadInt32());
                        if (recipientId == localGamers[0].Id)
                        {
                            Post(() => Receive(data, senderId));
                        }
                        else
                        {
                            SendData(data, senderId, recipientId);
                        }
                        break;
                    case NetworkLink.Joined:
                        NetworkGamer gamer = ReadGamer(message);
                        Post(() => Joined(gamer));
                        break;
                    case NetworkLink.Left:
                        byte id = message.ReadByte();
                        Post(() => Left(id, false));
                        break;
                    case NetworkLink.Ping:
                        long pingedAt = message.ReadInt64();
                        Send(link, NetworkLink.Pong, w => w.Write(pingedAt));
                        break;
                    case NetworkLink.Pong:
                        TimeSpan roundtrip = Stopwatch.GetElapsedTime(message.ReadInt64());
                        Post(() => link.gamer.RoundtripTime = roundtrip);
                        break;
                }
            }
        }

        BinaryReader Receive(NetworkLink link)
        {
            BinaryReader message = link.Receive();
            Interlocked.Add(ref bytesReceived, (int)message.BaseStream.Length + 4);
            return message;
        }

        void Send(NetworkLink link, byte kind, Action<BinaryWriter> body)
        {
            Interlocked.Add(ref bytesSent, link.Send(kind, body));
        }

        void WriteDescription(BinaryWriter w)
        {
            w.Write((byte)type);
            w.Write(maxGamers);
            w.Write(privateGamerSlots);
            properties.Write(w);
            w.Write(Host.Gamertag);
            w.Write(links.Count + 1);
            w.Write(OpenPublicGamerSlots);
        }

        static void WriteGamer(BinaryWriter w, NetworkGamer gamer)
        {
            w.Write(gamer.Id);
            w.Write(gamer.IsHost);
            w.Write(gamer.Gamertag);
        }

        NetworkGamer ReadGamer(BinaryReader r)
        {
            return new NetworkGamer(this, r.ReadByte(), r.ReadBoolean(), r.ReadString());
        }

        internal void Send(byte[] data, LocalNetworkGamer sender, NetworkGamer recipient)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("NetworkSession");
            }
            if (recipient.IsLocal)
            {
                Post(() => Receive(data, sender.Id));
                return;
            }
            SendData(data, sender.Id, recipient.Id);
        }

        // a joiner's data goes to the host, who passes it on; the host's goes to the recipient's link
        void SendData(byte[] data, byte senderId, byte recipientId)
        {
            NetworkLink link;
            lock (links)
            {
                link = hostLink ?? links.Find(l => l.gamer.Id == recipientId);
            }
            if (link != null)
            {
                Send(link, NetworkLink.Data, w =>
                {
                    w.Write(senderId);
                    w.Write(recipientId);
                    w.Write(data.Length);
                    w.Write(data);
                });
            }
        }

        void Receive(byte[] data, byte senderId)
        {
            NetworkGamer sender = localGamers.Concat<NetworkGamer>(remoteGamers).FirstOrDefault(g => g.Id == senderId);
            if (sender == null)
            {
                return;
            }
            localGamers[0].received.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, data));
        }
    }

    public class NetworkSessionProperties
    {
        readonly int?[] values = new int?[8];

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        internal bool Matches(NetworkSessionProperties search)
        {
            for (int i = 0; search != null && i < values.Length; i++)
            {
                if (search[i] != null && search[i] != values[i])
                {
                    return false;
                }
            }
            return true;
        }

        internal void Write(BinaryWriter w)
        {
            foreach (int? value in values)
            {
                w.Write(value.HasValue);
                w.Write(value ?? 0);
            }
        }

        internal static NetworkSessionProperties Read(BinaryReader r)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            for (int i = 0; i < properties.values.Length; i++)
            {
                bool hasValue = r.ReadBoolean();
                int value = r.ReadInt32();
                properties.values[i] = hasValue ? value : (int?)null;
            }
            return properties;
        }
    }

    public class AvailableNetworkSession
    {
        internal readonly int port;
        internal readonly SignedInGamer gamer;
        internal readonly NetworkSessionType type;
        internal readonly int maxGamers;

        internal AvailableNetworkSession(int port, SignedInGamer gamer, BinaryReader description, QualityOfService qualityOfService)
        {
            this.port = port;
            this.gamer = gamer;
            type = (NetworkSessionType)description.ReadByte();
            maxGamers = description.ReadInt32();
            OpenPrivateGamerSlots = description.ReadInt32();
            SessionProperties = NetworkSessionProperties.Read(description);
            HostGamertag = description.ReadString();
            CurrentGamerCount = description.ReadInt32();
            OpenPublicGamerSlots = description.ReadInt32();
            QualityOfService = qualityOfService;
        }

        public string HostGamertag { get; private set; }
        public int CurrentGamerCount { get; private set; }
        public int OpenPublicGamerSlots { get; private set; }
        public int OpenPrivateGamerSlots { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public QualityOfService QualityOfService { get; private set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions)
            : base(sessions)
        {
        }
    }

    // measured from the search's own question and answer, each taken to need half the roundtrip
    public class QualityOfService
    {
        internal QualityOfService(TimeSpan roundtrip, int bytesUp, int bytesDown)
        {
            AverageRoundtripTime = roundtrip;
            BytesPerSecondUpstream = (int)Math.Min(int.MaxValue, bytesUp * 2 / roundtrip.TotalSeconds);
            BytesPerSecondDownstream = (int)Math.Min(int.MaxValue, bytesDown * 2 / roundtrip.TotalSeconds);
            // This is true as soon as the search answers; in XNA IsAvailable stays false until
            // quality-of-service measuring has finished.
            IsAvailable = true;
        }

        public bool IsAvailable { get; private set; }
        public TimeSpan AverageRoundtripTime { get; private set; }
        public int BytesPerSecondDownstream { get; private set; }
        public int BytesPerSecondUpstream { get; private set; }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class GameStartedEventArgs : EventArgs
    {
    }

    public class GameEndedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
    }
}
