// The local, single player side.
// It keeps the status of every player (the states dictionary)
// and answers questions about them (Of, Animator, Body,
// Facing, DisplayName, Active), sets and confirms a class
// and remembers the choice per local player number (SetLocal,
// RestoreSaved).
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
namespace UCHClasses
{
    // The status of every player and the basic questions about them.
    internal static class Classes
    {
        /// <summary>
        /// Keyed by network number. State creates entries on demand, and nothing in this class
        /// removes them. Per-round and per-match values are cleared through the PlayerState reset
        /// methods instead.
        /// </summary>
        private static readonly Dictionary<int, PlayerState> states
            = new Dictionary<int, PlayerState>();
        /// <summary>
        /// These delegates read Character's non-public fields by name through Harmony's
        /// AccessTools. They are built once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody2D>
            bodyRef = AccessTools.FieldRefAccess<Character, Rigidbody2D>(
                "chrRigidBody");
        private static readonly AccessTools.FieldRef<Character, int> facingRef =
            AccessTools.FieldRefAccess<Character, int>("facing");
        private static readonly AccessTools.FieldRef<Character, Animator>
            animatorRef = AccessTools.FieldRefAccess<Character, Animator>(
                "animator");
        internal static Animator Animator(Character c) { return animatorRef(c); }

        /// <summary>
        /// Counts through Of. While Active is false, Of reports None for everyone, so
        /// CountClass(None) then equals the number of players and every other class counts 0.
        /// </summary>
        internal static int CountClass(ClassId id)
        {
            int count = 0;
            foreach (Character c in Players()) if (Of(c) == id) count++;
            return count;
        }
        internal static bool Active
        {
            // While this is false, Of answers None for every player, which switches all classes
            // off without touching the stored states.
            get { return Plugin.ModEnabled.Value && !ClassNet.OnlineWithoutMod; }
        }

        internal static IEnumerable<PlayerState> AllStates { get { return states.Values; } }

        /// <summary>
        /// Get-or-create, so it never returns null. A new entry starts with its field defaults and
        /// the given number.
        /// </summary>
        internal static PlayerState State(int number)
        {
            PlayerState s;
            if (!states.TryGetValue(number, out s))
            {
                s = new PlayerState { Number = number };
                states[number] = s;
            }
            return s;
        }

        // The class of a player - known and remembered on every machine.
        internal static ClassId Of(int number)
        {
            // Numbers of zero or below are never players here; Players skips the same characters.
            if (!Active || number <= 0) return ClassId.None;
            PlayerState s;
            return states.TryGetValue(number, out s) ? s.Class : ClassId.None;
        }

        internal static ClassId Of(Character c)
        {
            // Replay characters always count as classless, so a replay never carries a class.
            if (c == null || c.isReplay) return ClassId.None;
            return Of(c.networkNumber);
        }

        internal static Rigidbody2D Body(Character c) { return bodyRef(c); }

        internal static int Facing(Character c) { return facingRef(c); }

        // Is this character me?
        internal static bool IsLocal(Character c)
        {
            // The game player is preferred over the lobby player. The lobby player is only checked
            // when there is no game player.
            if (c == null) return false;
            GamePlayer gp = c.AssociatedGamePlayer;
            if (gp != null) return gp.IsLocalPlayer;
            LobbyPlayer lp = c.AssociatedLobbyPlayer;
            return lp != null && lp.IsLocalPlayer;
        }

        internal static bool IsLocalNumber(int number)
        {
            // When no character has this number, Find returns null and the answer is false.
            return IsLocal(Find(number));
        }

        /// <summary>
        /// Builds a new list on each call. Callers can keep or change it while the game's character
        /// list changes.
        /// </summary>
        internal static List<Character> Players()
        {
            List<Character> result = new List<Character>();
            if (Character.AllCharacters == null) return result;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.networkNumber <= 0) continue;
                if (c.isReplay || c.isExtraCorpse) continue;
                // A character that belongs to neither a game player nor a lobby player is left
                // out.
                if (c.AssociatedGamePlayer == null && c.AssociatedLobbyPlayer == null) continue;
                result.Add(c);
            }
            return result;
        }

        internal static Character Find(int number)
        {
            foreach (Character c in Players()) if (c.networkNumber == number) return c;
            return null;
        }

        internal static bool Alive(Character c)
        {
            // A character that has reached the goal (Success) no longer counts as alive.
            return c != null && c.Enabled && !c.Dead && !c.Dying && !c.Success;
        }

        internal static string DisplayName(Character c)
        {
            string playerName = null;
            if (c.AssociatedGamePlayer != null)
                playerName = c.AssociatedGamePlayer.playerName;
            else if (c.AssociatedLobbyPlayer != null)
                playerName = c.AssociatedLobbyPlayer.playerName;
            string animal = c.CharacterSprite.ToString();
            // Keeps the first letter as is and lowercases the rest; for example, a sprite name
            // "HORSE" becomes "Horse", giving "P1 (Horse)".
            animal = animal.Substring(0, 1) + animal.Substring(1).ToLowerInvariant();
            return string.IsNullOrEmpty(playerName) ? animal : playerName + " (" + animal + ")";
        }

        // Set my own class and remember it for next time.
        internal static void SetLocal(Character c, ClassId id)
        {
            PlayerState s = State(c.networkNumber);
            // Picking the same class again returns here, so repeated menu presses neither reset
            // the round state nor resend anything.
            if (s.Chosen == id) return;
            // Clears the timers, marks and treasure of the old choice before the class changes.
            s.ResetRound();
            // Make sure a raised shield is also lowered for the others.
            ClassNet.SendEffect(EffectKind.Shield, c.networkNumber, 0,
                Vector2.zero, 0f);
            s.Chosen = id;
            // Copycat is kept in Chosen, for the menu and the save, while the effective Class
            // stays None.
            s.Class = id == ClassId.Copycat ? ClassId.None : id;
            // Save reads Chosen for every local player, so it has to run after Chosen is set.
            Save();
            // Sends Class rather than Chosen, so other machines see a Copycat as classless.
            ClassNet.SendAssign(c.networkNumber, s.Class);
            Plugin.LogVerbose("[Class] " + DisplayName(c) + " is now "
                + ClassDefs.Get(id).Name);
        }

        // Player pressed READY: lock the choice in.
        internal static void Confirm(Character c)
        {
            PlayerState s = State(c.networkNumber);
            s.Confirmed = true;
            // Sends the class again when the player confirms.
            ClassNet.SendAssign(c.networkNumber, s.Class);
            Plugin.LogVerbose("[Class] " + DisplayName(c) + " is ready as "
                + ClassDefs.Get(s.Chosen).Name);
        }

        // A class arrived for a player over the network.
        internal static void ApplyAssign(int number, ClassId id, bool confirmed)
        {
            if (number <= 0) return;
            PlayerState s = State(number);
            // A confirmation can only set the flag here, never clear it; PlayerState.ResetMatch
            // clears it.
            if (confirmed) s.Confirmed = true;
            if (s.Class != id)
            {
                s.Class = id;
                Plugin.LogVerbose("[Class] Player " + number + " is now "
                    + ClassDefs.Get(id).Name);
            }
        }

        // Pick up a remembered class for a character we know nothing about.
        internal static void RestoreSaved(Character c)
        {
            PlayerState s = State(c.networkNumber);
            // Only a player whose choice is still None picks up a saved class.
            if (s.Chosen != ClassId.None) return;
            // Saved text looks like "1=Glider;2=Hopper" and is keyed by local player number, not
            // network number. Malformed entries are skipped, and the first matching entry wins.
            foreach (string entry in Plugin.SavedClasses.Value.Split(';'))
            {
                string[] kv = entry.Split('=');
                ClassId id;
                if (kv.Length == 2 && kv[0] == c.localNumber.ToString()
                    && ClassDefs.TryParse(kv[1], out id))
                {
                    s.Chosen = id;
                    s.Class = id == ClassId.Copycat ? ClassId.None : id;
                    ClassNet.SendAssign(c.networkNumber, s.Class);
                    return;
                }
            }
        }

        /// <summary>
        /// Merges with what is already saved: entries for local numbers that no current local
        /// player has are kept, and entries for current local players are overwritten.
        /// </summary>
        private static void Save()
        {
            Dictionary<int, ClassId> map = new Dictionary<int, ClassId>();
            foreach (string entry in Plugin.SavedClasses.Value.Split(';'))
            {
                string[] kv = entry.Split('=');
                int number; ClassId id;
                if (kv.Length == 2 && int.TryParse(kv[0], out number)
                    && ClassDefs.TryParse(kv[1], out id)) map[number] = id;
            }
            foreach (Character c in Players())
            {
                if (!IsLocal(c)) continue;
                // Writes Chosen, so a Copycat is saved as Copycat and RestoreSaved turns it back
                // into Class None.
                map[c.localNumber] = State(c.networkNumber).Chosen;
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, ClassId> kv in map)
            {
                if (sb.Length > 0) sb.Append(';');
                // The enum is appended as its name, which is the form ClassDefs.TryParse reads
                // back.
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            Plugin.SavedClasses.Value = sb.ToString();
        }
    }
}
