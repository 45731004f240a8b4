using System;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace UCHClasses
{
    /// <summary>
    /// Synchronisation of the classes between the players of one match.
    ///
    /// There is no network of its own: the game already has one, UNET (NetworkServer /
    /// NetworkClient), and the mod registers its own ids: 20201 = 'what class does the sender
    /// play' (client to host), 20202 = 'player X plays class C' (host to clients), 20203 = effect
    /// request (client to host), 20204 = effect (host to clients).
    ///
    /// How it works: every player reports its mod version as lobby member data under the key
    /// 'uchclasses'. Only when EVERY player in the Steam lobby reports the same version,
    /// netEnabled becomes true; otherwise every machine assumes it is alone. Hereby the two sides
    /// can never have different assumptions about one player: without the mod there is no class
    /// at all, and a player with another version is simply not online with this one.
    ///
    /// Offline (not in a lobby, or nobody else has the mod) the classes run locally only.
    /// </summary>
    internal class ClassNet : MonoBehaviour
    {
        /// <summary>
        /// These ids only need to match between machines running the same mod version, which is the
        /// one case in which sync is turned on.
        /// </summary>
        private const short MsgAssignReq = 20201;
        private const short MsgAssign = 20202;
        private const short MsgEffectReq = 20203;
        private const short MsgEffect = 20204;
        private const string PresenceKey = "uchclasses";
        /// <summary>
        /// Seconds between two Tick calls; together with tickCount % 3 the class is re-announced
        /// about every 3 seconds.
        /// </summary>
        private const float TickInterval = 1f;

        /// <summary>
        /// Static so the static Send methods can check it without an instance.
        /// </summary>
        private static bool netEnabled;
        private static string reason = "no lobby";
        /// <summary>
        /// Keeps the last logged exception message so an error repeating every tick is logged once.
        /// </summary>
        private string lastError = "";
        private float nextTick;
        private int tickCount;

        internal static bool NetEnabled { get { return netEnabled; } }

        internal static string Status
        {
            get { return netEnabled ? "synced with all players" : "local (" + reason + ")"; }
        }

        private static bool IsHost
        {
            get
            {
                LobbyManager lm = LobbyManager.instance;
                return lm != null && lm.IsHost;
            }
        }

        internal static bool OnlineWithoutMod
        {
            get
            {
                LobbyManager lm = LobbyManager.instance;
                // A host with no connected clients counts as playing alone, not as online without
                // the mod.
                return lm != null && !netEnabled && (!lm.IsHost || lm.CountClients() > 0);
            }
        }

        private void Update()
        {
            // Unscaled time keeps the tick running while the game's time scale is 0.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + TickInterval;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                if (e.Message != lastError)
                {
                    lastError = e.Message;
                    Plugin.Log.LogWarning("[Net] Error while syncing, classes run locally: " + e);
                }
                // Any failure turns sync off for this tick; the next successful Tick can turn it
                // on again.
                SetEnabled(false, "error");
            }
        }

        private void Tick()
        {
            LobbyManager lm = LobbyManager.instance;
            if (lm == null || !Plugin.NetSync.Value)
            {
                SetEnabled(false, lm == null ? "no lobby" : "off in the config");
                return;
            }

            CSteamID lobby = FindSteamLobby();

            // Report the mod and its version in the lobby (the only way to find out about the other
            // players before their messages can reach us).
            if (lobby.IsValid()
                && SteamMatchmaking.GetLobbyMemberData(lobby, SteamUser.GetSteamID(), PresenceKey) != Plugin.Version)
            {
                // Written only when it differs, so the lobby data is not rewritten every second.
                SteamMatchmaking.SetLobbyMemberData(lobby, PresenceKey, Plugin.Version);
                Plugin.LogVerbose("[Net] Reported version " + Plugin.Version + " in the Steam lobby");
            }

            // Our own message handlers (the game registers its own ids only).
            if (lm.client != null)
            {
                // Registered again on every tick: a UNET registration for an id replaces the
                // previous one, and a client or server started after the mod loaded is picked up
                // too.
                lm.client.RegisterHandler(MsgAssign, OnAssign);
                lm.client.RegisterHandler(MsgEffect, OnEffect);
            }
            // Only the host's server receives the request messages.
            if (lm.IsHost && NetworkServer.active)
            {
                NetworkServer.RegisterHandler(MsgAssignReq, OnAssignReq);
                NetworkServer.RegisterHandler(MsgEffectReq, OnEffectReq);
            }

            string why;
            SetEnabled(AllHaveMod(lobby, out why), why);

            // Re-announce the class every few seconds, so late joiners and clients that missed
            // an update learn about the local players.
            tickCount++;
            // netEnabled is checked after SetEnabled, so nothing is sent in a tick that just found
            // a mismatch.
            if (netEnabled && tickCount % 3 == 0)
            {
                foreach (Character c in Classes.Players())
                {
                    if (Classes.IsLocal(c))
                    {
                        // SendAssign also sends the Confirmed flag of that player.
                        SendAssign(c.networkNumber, Classes.State(c.networkNumber).Class);
                    }
                }
            }
        }

        private static void SetEnabled(bool value, string why)
        {
            // Logs only on a change, so the per-second tick does not fill the log.
            if (value != netEnabled || why != reason)
            {
                netEnabled = value;
                reason = why;
                Plugin.Log.LogInfo("[Net] Classes: " + Status);
            }
        }

        /// <summary>
        /// The Steam lobby the players are in: the one of the game's own SteamMatchmaker.
        /// </summary>
        private static CSteamID FindSteamLobby()
        {
            SteamMatchmaker sm = UnityEngine.Object.FindObjectOfType<SteamMatchmaker>();
            if (sm != null && sm.SteamLobby != null && sm.SteamLobby.IsValid())
            {
                return sm.SteamLobby.LobbyID;
            }
            // AllHaveMod turns Nil into "no Steam lobby".
            return CSteamID.Nil;
        }

        private static bool AllHaveMod(CSteamID lobby, out string why)
        {
            if (!lobby.IsValid())
            {
                why = "no Steam lobby";
                return false;
            }
            int members = SteamMatchmaking.GetNumLobbyMembers(lobby);
            // Alone in the lobby there is nobody to sync with.
            if (members < 2)
            {
                why = "no other players";
                return false;
            }
            // The local user is checked too, so sync stays off until its own reported version
            // reads back as Plugin.Version.
            for (int i = 0; i < members; i++)
            {
                CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                string version = SteamMatchmaking.GetLobbyMemberData(lobby, member, PresenceKey);
                // An empty or missing value means the member does not have the mod at all.
                if (version != Plugin.Version)
                {
                    string name = SteamFriends.GetFriendPersonaName(member);
                    why = string.IsNullOrEmpty(version)
                        ? "'" + name + "' does not have the mod"
                        : "'" + name + "' has version " + version + " instead of " + Plugin.Version;
                    return false;
                }
            }
            why = "";
            return true;
        }

        // ---- Sending: requests to the host, authority broadcasts

        private static void Broadcast(short id, MessageBase msg)
        {
            foreach (NetworkConnection c in NetworkServer.connections)
            {
                // Connections with hostId -1 are skipped; the host applies its own changes without
                // a message.
                if (c != null && c.hostId != -1) c.Send(id, msg);
            }
        }

        internal static void SendAssign(int number, ClassId id)
        {
            if (!netEnabled) return;
            ClassMsg m = new ClassMsg();
            m.Source = number;
            m.Kind = (int)id;
            // Target is reused for assign messages: 1 = confirmed, 0 = not yet.
            m.Target = Classes.State(number).Confirmed ? 1 : 0;
            if (IsHost)
            {
                // The host is the authority and broadcasts directly. A client only asks, and the
                // host applies the request and sends it back to everyone.
                Broadcast(MsgAssign, m);
            }
            else
            {
                LobbyManager lm = LobbyManager.instance;
                if (lm != null && lm.client != null) lm.client.Send(MsgAssignReq, m);
            }
        }

        internal static void SendEffect(EffectKind kind, int source, int target = 0, Vector2 v = default(Vector2), float f = 0f)
        {
            ClassMsg m = new ClassMsg();
            m.Kind = (int)kind;
            m.Source = source;
            m.Target = target;
            m.X = v.x;
            m.Y = v.y;
            m.F = f;
            // Offline and on the host the effect is applied at once. A client does not apply it
            // here and waits for the host's broadcast, so every machine applies it exactly once.
            if (!netEnabled || IsHost)
            {
                Effects.Apply(m);
                if (netEnabled) Broadcast(MsgEffect, m);
            }
            else
            {
                LobbyManager lm = LobbyManager.instance;
                if (lm != null && lm.client != null) lm.client.Send(MsgEffectReq, m);
            }
        }

        // ---- Receiving: only the authority applies change requests from clients, so two
        // actions of the same ability in the same tick (one locally and one from a client) can
        // never leave the two sides with different assignments.

        private static void OnAssignReq(NetworkMessage netMsg)
        {
            ClassMsg m = netMsg.ReadMessage<ClassMsg>();
            // The host applies the request first, then relays it so all clients end up with the
            // same assignment.
            Classes.ApplyAssign(m.Source, (ClassId)m.Kind, m.Target == 1);
            Broadcast(MsgAssign, m);
        }

        private static void OnAssign(NetworkMessage netMsg)
        {
            ClassMsg m = netMsg.ReadMessage<ClassMsg>();
            // The host already applied its own broadcast; clients apply what the server announces,
            // except for their own local players.
            if (IsHost || Classes.IsLocalNumber(m.Source)) return;
            Classes.ApplyAssign(m.Source, (ClassId)m.Kind, m.Target == 1);
        }

        private static void OnEffectReq(NetworkMessage netMsg)
        {
            ClassMsg m = netMsg.ReadMessage<ClassMsg>();
            Effects.Apply(m);
            Broadcast(MsgEffect, m);
        }

        private static void OnEffect(NetworkMessage netMsg)
        {
            ClassMsg m = netMsg.ReadMessage<ClassMsg>();
            // The host already applied its own effects before broadcasting them.
            if (!IsHost) Effects.Apply(m);
        }
    }

    /// <summary>
    /// One message of the class system: the same for both directions (only the receiver differs).
    /// Reading and writing refer to the same field order, so unused fields simply stay 0.
    /// </summary>
    internal class ClassMsg : MessageBase
    {
        public int Kind;     // ClassId for 20201/20202, EffectKind for 20203/20204
        public int Source;   // networkNumber of the player managing the effect
        public int Target;   // networkNumber of the target
        public float X;
        public float Y;
        public float F;

        /// <summary>
        /// Must write the fields in the same order Deserialize reads them: 3 ints and 3 floats, 24
        /// bytes for every message.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Kind);
            writer.Write(Source);
            writer.Write(Target);
            writer.Write(X);
            writer.Write(Y);
            writer.Write(F);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Kind = reader.ReadInt32();
            Source = reader.ReadInt32();
            Target = reader.ReadInt32();
            X = reader.ReadSingle();
            Y = reader.ReadSingle();
            F = reader.ReadSingle();
        }
    }
}
