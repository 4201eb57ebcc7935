// Stands in for XNA's Xbox network sessions (Local, System Link, Player Match): sessions live in this process, hosts are found and joined and data is carried between them in order.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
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
        static readonly List<NetworkSession> hostedSessions = new List<NetworkSession>();

        readonly NetworkSessionType type;
        readonly int maxGamers;
        readonly int privateGamerSlots;
        internal readonly NetworkSessionProperties properties;
        readonly NetworkSession hostSession;
        readonly List<NetworkSession> peers = new List<NetworkSession>();
        readonly List<Action> inbox = new List<Action>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        byte nextGamerId;
        int bytesSent;
        int bytesReceived;
        long rateWindowStart = Stopwatch.GetTimestamp();

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        NetworkSession(NetworkSessionType type, int maxGamers, int privateGamerSlots, NetworkSessionProperties properties, NetworkSession hostSession)
        {
            this.type = type;
            this.maxGamers = maxGamers;
            this.privateGamerSlots = privateGamerSlots;
            this.properties = properties ?? new NetworkSessionProperties();
            this.hostSession = hostSession ?? this;
            LocalGamers = new ReadOnlyCollection<LocalNetworkGamer>(localGamers);
            RemoteGamers = new ReadOnlyCollection<NetworkGamer>(remoteGamers);
        }

        public ReadOnlyCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public ReadOnlyCollection<NetworkGamer> RemoteGamers { get; private set; }
        public NetworkGamer Host { get; private set; }
        public bool IsDisposed { get; private set; }
        public bool AllowJoinInProgress { get; set; }
        public NetworkSessionState SessionState { get; private set; }
        public int BytesPerSecondSent { get; private set; }
        public int BytesPerSecondReceived { get; private set; }

        int OpenPublicGamerSlots
        {
            get { return Math.Max(0, maxGamers - privateGamerSlots - peers.Count); }
        }

        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            NetworkSession session = new NetworkSession(sessionType, maxGamers, privateGamerSlots, sessionProperties, null);
            LocalNetworkGamer host = new LocalNetworkGamer(session, session.nextGamerId++, true, localGamers.First().Gamertag);
            session.Host = host;
            session.localGamers.Add(host);
            session.peers.Add(session);
            session.Post(() => session.Joined(host));
            if (sessionType != NetworkSessionType.Local)
            {
                lock (hostedSessions)
                {
                    hostedSessions.Add(session);
                }
            }
            return session;
        }

        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            lock (hostedSessions)
            {
                foreach (NetworkSession s in hostedSessions)
                {
                    lock (s.peers)
                    {
                        if (s.type == sessionType && s.OpenPublicGamerSlots > 0 && s.properties.Matches(searchProperties))
                        {
                            found.Add(new AvailableNetworkSession(s, localGamers.First(), s.Host.Gamertag, s.peers.Count,
                                s.OpenPublicGamerSlots, s.privateGamerSlots));
                        }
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
            NetworkSession host = availableSession.hostSession;
            NetworkSession session;
            lock (host.peers)
            {
                if (host.IsDisposed)
                {
                    throw new InvalidOperationException("The session is no longer available");
                }
                if (host.OpenPublicGamerSlots == 0)
                {
                    throw new InvalidOperationException("The session is full");
                }
                session = new NetworkSession(host.type, host.maxGamers, host.privateGamerSlots, host.properties, host);
                LocalNetworkGamer me = new LocalNetworkGamer(session, host.nextGamerId++, false, availableSession.gamer.Gamertag);
                session.localGamers.Add(me);
                session.Post(() => session.Joined(me));
                foreach (NetworkSession peer in host.peers)
                {
                    NetworkSession p = peer;
                    NetworkGamer other = p.localGamers[0];
                    NetworkGamer otherHere = new NetworkGamer(session, other.Id, other.IsHost, other.Gamertag);
                    if (other.IsHost)
                    {
                        session.Host = otherHere;
                    }
                    session.Post(() => session.Joined(otherHere));
                    NetworkGamer meThere = new NetworkGamer(p, me.Id, false, me.Gamertag);
                    p.Post(() => p.Joined(meThere));
                }
                host.peers.Add(session);
            }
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
                BytesPerSecondSent = (int)(bytesSent * Stopwatch.Frequency / (now - rateWindowStart));
                BytesPerSecondReceived = (int)(bytesReceived * Stopwatch.Frequency / (now - rateWindowStart));
                bytesSent = bytesReceived = 0;
                rateWindowStart = now;
            }
        }

        public void EndGame()
        {
            SessionState = NetworkSessionState.Lobby;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            SessionState = NetworkSessionState.Ended;
            lock (hostedSessions)
            {
                hostedSessions.Remove(this);
            }
            byte id = localGamers[0].Id;
            lock (hostSession.peers)
            {
                hostSession.peers.Remove(this);
                foreach (NetworkSession peer in hostSession.peers)
                {
                    NetworkSession p = peer;
                    p.Post(() => p.Left(id, this == hostSession));
                }
                if (this == hostSession)
                {
                    peers.Clear();
                }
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

        internal void Send(byte[] data, LocalNetworkGamer sender, NetworkGamer recipient)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("NetworkSession");
            }
            bytesSent += data.Length;
            long sentAt = Stopwatch.GetTimestamp();
            byte senderId = sender.Id;
            lock (hostSession.peers)
            {
                foreach (NetworkSession peer in hostSession.peers)
                {
                    NetworkSession p = peer;
                    if (p.localGamers[0].Id == recipient.Id)
                    {
                        p.Post(() => p.Receive(data, senderId, sentAt));
                    }
                }
            }
        }

        void Receive(byte[] data, byte senderId, long sentAt)
        {
            NetworkGamer sender = localGamers.Concat<NetworkGamer>(remoteGamers).FirstOrDefault(g => g.Id == senderId);
            if (sender == null)
            {
                return;
            }
            if (!sender.IsLocal)
            {
                sender.RoundtripTime = Stopwatch.GetElapsedTime(sentAt) * 2;
            }
            bytesReceived += data.Length;
            localGamers[0].received.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, data));
        }

        internal void MeasureQualityOfService(QualityOfService qos)
        {
            long sentAt = Stopwatch.GetTimestamp();
            Post(() => qos.Measured(Stopwatch.GetElapsedTime(sentAt)));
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
    }

    public class AvailableNetworkSession
    {
        internal readonly NetworkSession hostSession;
        internal readonly SignedInGamer gamer;

        internal AvailableNetworkSession(NetworkSession hostSession, SignedInGamer gamer, string hostGamertag, int currentGamerCount,
            int openPublicGamerSlots, int openPrivateGamerSlots)
        {
            this.hostSession = hostSession;
            this.gamer = gamer;
            HostGamertag = hostGamertag;
            CurrentGamerCount = currentGamerCount;
            OpenPublicGamerSlots = openPublicGamerSlots;
            OpenPrivateGamerSlots = openPrivateGamerSlots;
            QualityOfService = new QualityOfService();
            hostSession.MeasureQualityOfService(QualityOfService);
        }

        public string HostGamertag { get; private set; }
        public int CurrentGamerCount { get; private set; }
        public int OpenPublicGamerSlots { get; private set; }
        public int OpenPrivateGamerSlots { get; private set; }
        public NetworkSessionProperties SessionProperties { get { return hostSession.properties; } }
        public QualityOfService QualityOfService { get; private set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions)
            : base(sessions)
        {
        }
    }

    public class QualityOfService
    {
        public bool IsAvailable { get; private set; }
        public TimeSpan AverageRoundtripTime { get; private set; }
        public int BytesPerSecondDownstream { get; private set; }
        public int BytesPerSecondUpstream { get; private set; }

        internal void Measured(TimeSpan oneWay)
        {
            AverageRoundtripTime = oneWay + oneWay;
            BytesPerSecondDownstream = BytesPerSecondUpstream = int.MaxValue;
            IsAvailable = true;
        }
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
