// The class definitions, the shared vocabulary on every
// machine: ClassInfo, what a class is called and what
// its ability and drawback say in the menu. ClassDefs.All
// is that list, with the order and the texts identical on
// every client; the little helpers Get, Step and TryParse
// look a definition up and move through the menu.
using System.Collections.Generic;
namespace UCHClasses
{
    // What a class is called and what it does, for the menu.
    internal class ClassInfo
    {
        /// <summary>
        /// Id is the key that Get, Step and TryParse match on. Every entry in All has a different
        /// Id, so a lookup by Id can only ever find one entry.
        /// </summary>
        public ClassId Id;
        /// <summary>
        /// Name is only the menu label and can differ from the enum text: SlowMo shows as "Slow
        /// Motion" and TreasureHunter as "Treasure Hunter". That is why TryParse compares against
        /// Id.ToString() and never against Name.
        /// </summary>
        public string Name;
        public string Ability;
        /// <summary>
        /// Left as an empty string for None, Stealth, Architect, Hoarder and Wrecker, so anything
        /// that shows it has to handle an empty drawback line.
        /// </summary>
        public string Drawback;
        /// <summary>
        /// Stays false, the field default, unless an entry sets it. Thirteen entries in All set it
        /// to true: Sprinter, Stomper, Grappler, Teleporter, Shield, Shover, Screamer, Swapper,
        /// SlowMo, Carrier, Ghost, Demolitionist and Wrecker.
        /// </summary>
        public bool Active;
    }
    /// <summary>
    /// Holds one fixed list plus lookups over it. There is no state apart from All, so these
    /// helpers give the same answers on every machine as long as the list is the same.
    /// </summary>
    internal static class ClassDefs
    {
        /// <summary>
        /// The order of this list is the menu order that Step walks, and Get falls back to index 0
        /// for an unknown id. The None entry therefore has to stay first. Adding an entry here is
        /// enough for its class to appear in the menu cycle and to parse back from saved text.
        /// </summary>
        internal static readonly List<ClassInfo> All = new List<ClassInfo> {
            new ClassInfo { Id = ClassId.None, Name = "No class",
                Ability = "Plain animal.",
                Drawback = "" },
            new ClassInfo { Id = ClassId.Sprinter, Name = "Sprinter",
                Active = true,
                Ability = "Short dash in the direction you hold.",
                Drawback = "Accelerates slower." },
            new ClassInfo { Id = ClassId.Glider, Name = "Glider",
                Ability = "Hold jump in the air to fall slowly.",
                Drawback = "Jumps a bit lower." },
            new ClassInfo { Id = ClassId.Climber, Name = "Climber",
                Ability = "Does not slide down walls "
                        + "(hold down to slide).",
                Drawback = "Runs a bit slower." },
            new ClassInfo { Id = ClassId.Hopper, Name = "Hopper",
                Ability = "Double jump.",
                Drawback = "No wall jump, no wall slide." },
            new ClassInfo { Id = ClassId.Stomper, Name = "Stomper",
                Active = true,
                Ability = "In the air: slam down and knock nearby "
                        + "players away.",
                Drawback = "Jumps a bit lower." },
            new ClassInfo { Id = ClassId.Grappler, Name = "Grappler",
                Active = true,
                Ability = "Once per round: pull yourself to a block "
                        + "in the direction you hold.",
                Drawback = "Runs a bit slower." },
            new ClassInfo { Id = ClassId.Dwarf, Name = "Dwarf",
                Ability = "Small enough to fit through a gap one block "
                        + "high.",
                Drawback = "Jumps a bit lower." },
            new ClassInfo { Id = ClassId.Giant, Name = "Giant",
                Ability = "Bigger, jumps higher, cannot be shoved.",
                Drawback = "Easier to hit." },
            new ClassInfo { Id = ClassId.Slider, Name = "Slider",
                Ability = "Ice and honey do not affect you.",
                Drawback = "Accelerates much slower." },
            new ClassInfo { Id = ClassId.Teleporter, Name = "Teleporter",
                Active = true,
                Ability = "First press sets a mark, second press jumps back "
                        + "to it (once per round).",
                Drawback = "Cannot move for a moment after the jump." },
            new ClassInfo { Id = ClassId.Tank, Name = "Tank",
                Ability = "Survives the first hit of every round.",
                Drawback = "No wall jump, no wall slide." },
            new ClassInfo { Id = ClassId.Cat, Name = "Cat",
                Ability = "Three extra lives per match.",
                Drawback = "Never gets the bonus for finishing first." },
            new ClassInfo { Id = ClassId.Fireproof, Name = "Fireproof",
                Ability = "Immune to the kind of trap that killed you last.",
                Drawback = "Runs a bit slower." },
            new ClassInfo { Id = ClassId.Shield, Name = "Shield",
                Active = true,
                Ability = "Hold the button while standing: nothing that "
                        + "hits you from the front can kill you.",
                Drawback = "Cannot move while the shield is up." },
            new ClassInfo { Id = ClassId.Shover, Name = "Shover",
                Active = true,
                Ability = "Shove players right next to you.",
                Drawback = "You are pushed back yourself." },
            new ClassInfo { Id = ClassId.Screamer, Name = "Screamer",
                Active = true,
                Ability = "Knock back everyone around you.",
                Drawback = "Long cooldown, you cannot move "
                         + "for a moment." },
            new ClassInfo { Id = ClassId.Swapper, Name = "Swapper",
                Active = true,
                Ability = "Once per round: swap places with a random "
                        + "living player.",
                Drawback = "You do not know with whom." },
            new ClassInfo { Id = ClassId.Sticky, Name = "Sticky",
                Ability = "Leaves a sticky trail that slows other players.",
                Drawback = "Gets stuck in the trails of other Sticky "
                         + "players." },
            new ClassInfo { Id = ClassId.SlowMo, Name = "Slow Motion",
                Active = true,
                Ability = "Once per round: the whole game runs at half "
                        + "speed for a moment.",
                Drawback = "It slows you down too." },
            new ClassInfo { Id = ClassId.Avenger, Name = "Avenger",
                Ability = "Whoever kills you with a trap is marked. "
                        + "Killing them with your trap gives an extra point.",
                Drawback = "Trap kills on anyone else give no points." },
            new ClassInfo { Id = ClassId.Underdog, Name = "Underdog",
                Ability = "Reaching the goal while in last place gives "
                        + "an extra point.",
                Drawback = "No bonus for finishing first while in the "
                         + "lead." },
            new ClassInfo { Id = ClassId.Stealth, Name = "Stealth",
                Ability = "The piece you place is invisible to the "
                        + "others for one round.",
                Drawback = "" },
            new ClassInfo { Id = ClassId.Carrier, Name = "Carrier",
                Active = true,
                Ability = "Pick up a player next to you, press again "
                        + "to throw them.",
                Drawback = "Slow while carrying." },
            new ClassInfo { Id = ClassId.Thief, Name = "Thief",
                Ability = "Touch a player who carries a coin to steal it.",
                Drawback = "Cannot pick up coins from the level." },
            new ClassInfo { Id = ClassId.Doppelganger, Name = "Doppelganger",
                Ability = "Looks like another player's animal during "
                        + "the run.",
                Drawback = "Keeps their own hat and name." },
            new ClassInfo { Id = ClassId.Ghost, Name = "Ghost",
                Active = true,
                Ability = "Once per round, after dying: knock the nearest "
                        + "living player away.",
                Drawback = "Does nothing while alive." },
            new ClassInfo { Id = ClassId.Architect, Name = "Architect",
                Ability = "The pieces you place cannot be blown up.",
                Drawback = "" },
            new ClassInfo { Id = ClassId.Demolitionist, Name = "Demolitionist",
                Active = true,
                Ability = "Once per round: light a fuse and explode. "
                        + "Kills everyone close by.",
                Drawback = "Including yourself. Your traps give no points." },
            new ClassInfo { Id = ClassId.Trapper, Name = "Trapper",
                Ability = "Projectiles from your traps fly faster.",
                Drawback = "Dying to your own trap costs a point." },
            new ClassInfo { Id = ClassId.Hoarder, Name = "Hoarder",
                Ability = "The Party Box holds one more piece while "
                        + "you play.",
                Drawback = "" },
            new ClassInfo { Id = ClassId.Copycat, Name = "Copycat",
                Ability = "Gets the class of a random other player "
                        + "every round.",
                Drawback = "Nothing if nobody has a class." },
            new ClassInfo { Id = ClassId.Wrecker, Name = "Wrecker",
                Active = true,
                Ability = "Every third round: destroy the piece right "
                        + "next to you.",
                Drawback = "" },
            new ClassInfo { Id = ClassId.TreasureHunter, Name = "Treasure Hunter",
                Ability = "Every round a treasure appears that only you can "
                        + "see. Carry it to the goal for a point.",
                Drawback = "Cannot pick up normal coins." },
            new ClassInfo { Id = ClassId.Gambler, Name = "Gambler",
                Ability = "Bet on a player in the class menu. If they reach "
                        + "the goal first, you get a point.",
                Drawback = "You cannot bet on yourself." },
            new ClassInfo { Id = ClassId.Lucky, Name = "Lucky",
                Ability = "One in four deadly hits misses you.",
                Drawback = "Once per round your left and right are swapped "
                         + "for a moment." },
        };
        /// <summary>
        /// Searches All from the front and returns the first entry whose Id matches. It never
        /// returns null: an id that is not in the list gives the "No class" entry, so callers can
        /// read Name or Ability without checking.
        /// </summary>
        internal static ClassInfo Get(ClassId id)
        {
            foreach (ClassInfo info in All)
                if (info.Id == id) return info;
            // This fallback is index 0, which is the None entry as long as the list order above is
            // kept.
            return All[0];
        }
        /// <summary>
        /// Moves dir places through All and wraps around at both ends. With the 36 entries listed,
        /// stepping Lucky (index 35) by +1 gives (35 + 1 + 36) % 36 = 0, which is None. Stepping
        /// None by -1 gives (0 - 1 + 36) % 36 = 35, which is Lucky.
        /// </summary>
        internal static ClassId Step(ClassId id, int dir)
        {
            // Get hands back the very object stored in All, so IndexOf finds it by reference. An
            // id missing from the list becomes index 0, and stepping then starts from None.
            int index = All.IndexOf(Get(id));
            // Adding All.Count keeps the left side non-negative for any dir down to -All.Count.
            // This matters because C# % keeps the sign of the dividend, and a negative index would
            // throw.
            index = (index + dir + All.Count) % All.Count;
            return All[index].Id;
        }
        /// <summary>
        /// Matches the text exactly and with case against each Id's enum name, which is the form
        /// Classes.Save writes. Only ids that are listed in All can parse, so a name for a class
        /// missing from the list is rejected.
        /// </summary>
        internal static bool TryParse(string name, out ClassId id)
        {
            foreach (ClassInfo info in All)
                if (info.Id.ToString() == name) { id = info.Id; return true; }
            // On failure id is set to None, so a caller that ignores the return value still gets a
            // usable class.
            id = ClassId.None;
            return false;
        }
    }
}
