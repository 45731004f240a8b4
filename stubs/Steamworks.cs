// Stand-in for Steam (Steamworks.NET): the lobby's members and their member data. Every process
// that is in a lobby keeps a file in a shared folder (the setting STEAM_LOBBY_DIR, else a folder in
// the temp folder), so processes on one machine see each other. The process's Steam id and persona
// name are the settings STEAM_ID and STEAM_NAME.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public static readonly CSteamID Nil = new CSteamID(0);
        /// <summary>
        /// Only a nonzero id is checked here, while Steamworks.NET's IsValid also rejects ids whose
        /// account type, universe or instance bits are out of range, so any nonzero STEAM_ID counts
        /// as valid in this stub.
        /// </summary>
        public bool IsValid() { return m_SteamID != 0; }
        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object obj) { return obj is CSteamID && Equals((CSteamID)obj); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            ulong id;
            string setting = Environment.GetEnvironmentVariable("STEAM_ID");
            return new CSteamID(ulong.TryParse(setting, out id) ? id : 76561190000000000UL + (ulong)Environment.ProcessId);
        }

        internal static string PersonaName
        {
            get { return Environment.GetEnvironmentVariable("STEAM_NAME") ?? "Player"; }
        }
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID id)
        {
            if (id.Equals(SteamUser.GetSteamID())) return SteamUser.PersonaName;
            foreach (string dir in Directory.Exists(SteamMatchmaking.Root) ? Directory.GetDirectories(SteamMatchmaking.Root) : new string[0])
            {
                string name = SteamMatchmaking.Read(Path.Combine(dir, id + ".member")).GetValueOrDefault("name");
                if (name != null) return name;
            }
            return "[unknown]";
        }
    }

    public static class SteamMatchmaking
    {
        internal static string Root
        {
            get { return Environment.GetEnvironmentVariable("STEAM_LOBBY_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-lobbies"); }
        }

        private static string MemberFile(CSteamID lobby, CSteamID member)
        {
            return Path.Combine(Root, lobby.ToString(), member + ".member");
        }

        internal static Dictionary<string, string> Read(string file)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (!File.Exists(file)) return data;
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) data[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return data;
        }

        private static void Write(string file, Dictionary<string, string> data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, data.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>Enters the lobby as this process's user.</summary>
        public static void JoinLobby(CSteamID lobby)
        {
            // Joining takes effect at once and returns nothing, unlike Steam, where JoinLobby
            // returns a SteamAPICall_t and entry is reported later by a LobbyEnter_t callback.
            // Joining again rewrites the file and drops member data set before.
            Write(MemberFile(lobby, SteamUser.GetSteamID()), new Dictionary<string, string> { { "name", SteamUser.PersonaName } });
        }

        public static void LeaveLobby(CSteamID lobby)
        {
            File.Delete(MemberFile(lobby, SteamUser.GetSteamID()));
        }

        public static int GetNumLobbyMembers(CSteamID lobby) { return Members(lobby).Length; }

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) { return Members(lobby)[index]; }

        private static CSteamID[] Members(CSteamID lobby)
        {
            string dir = Path.Combine(Root, lobby.ToString());
            if (!Directory.Exists(dir)) return new CSteamID[0];
            return Directory.GetFiles(dir, "*.member")
                .Select(f => new CSteamID(ulong.Parse(Path.GetFileNameWithoutExtension(f))))
                .OrderBy(id => id.m_SteamID).ToArray();
        }

        /// <summary>Empty when the member or the key is unknown, as in Steam.</summary>
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
        {
            return Read(MemberFile(lobby, member)).GetValueOrDefault(key) ?? "";
        }

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            string file = MemberFile(lobby, SteamUser.GetSteamID());
            if (!File.Exists(file)) return;
            Dictionary<string, string> data = Read(file);
            data[key] = value;
            Write(file, data);
        }
    }
}
