// Stands in for XNA's Xbox gamer profiles: one local profile, signed in at PlayerIndex.One with online privileges.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection(
            new List<SignedInGamer> { new SignedInGamer(PlayerIndex.One, Environment.UserName) });

        public string Gamertag { get; protected set; }
        public string DisplayName { get; protected set; }

        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> gamers)
            : base(gamers)
        {
        }
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer(PlayerIndex playerIndex, string gamertag)
        {
            PlayerIndex = playerIndex;
            Gamertag = gamertag;
            DisplayName = gamertag;
            Privileges = new GamerPrivileges(true);
            Presence = new GamerPresence();
            IsSignedInToLive = true;
        }

        public PlayerIndex PlayerIndex { get; private set; }
        public GamerPrivileges Privileges { get; private set; }
        public GamerPresence Presence { get; private set; }
        public bool IsSignedInToLive { get; private set; }
    }

    public class GamerPrivileges
    {
        internal GamerPrivileges(bool allowOnlineSessions)
        {
            AllowOnlineSessions = allowOnlineSessions;
        }

        public bool AllowOnlineSessions { get; private set; }
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
        public int PresenceValue { get; set; }
    }

    /// <summary>
    /// The enum declares no modes in this stub, so PresenceMode keeps its default of zero, whereas
    /// XNA's GamerPresenceMode names many presence modes.
    /// </summary>
    public enum GamerPresenceMode
    {
    }
}
