// What is shared for a whole player. PlayerState
// holds what is known about one player for the match - their
// class, the lives of the Cat, the last cause that ended their
// round, a chosen mark, a treasure - plus the per-round ability
// timers; ResetRound puts the per-round state back and
// ResetMatch all of it for the new match.
using UnityEngine;
namespace UCHClasses
{
    // Everything we know about a player for the current match.
    internal class PlayerState
    {
        public int Number;
        public ClassId Class;
        // What they chose in the run-up menu.
        public ClassId Chosen;
        public bool Confirmed;
        public int CarriedBy;
        public float CarriedUntil;
        public int CarryTarget;
        public float CarryingUntil;
        public float ExplodeAt;
        // Treasure Hunter: this round's treasure.
        public bool HasTreasure;
        public bool CarryTreasure;
        public Vector3 TreasurePos;
        public GameObject TreasureObj;
        public int Bet;                // Gambler: who this player bet on
        public bool BetPaid;           // bet already checked this round
        public bool MirrorShown;       // Doppelganger
        public bool ShieldBroken;
        public int LastKiller;         // Avenger: who ended the player's round
        public int HauntedBy;          // Ghost
        public int Mark;
        // Grappler pull.
        public float PullUntil;
        public Vector2 PullTarget;
        // Shared class abilities and conditions.
        public bool TankUsed;
        public string ImmuneCause;     // Fireproof: the last round-end cause
        public bool ShieldUp;          // Shield: the shield is raised
        public float StuckUntil;       // cannot move until then
        public bool ReachedGoal;       // Underdog: this player reached the goal
        public Vector3 LastTrail;      // Sticky: last trail position
        /// <summary>
        /// -99 means no wreck yet, so the every-third-round check passes in the very first rounds.
        /// </summary>
        public int LastWreckRound = -99;  // Wrecker: ability only every 3rd round
        public float MirrorFrom = -1f;    // Doppelganger
        /// <summary>
        /// -99 stands for never, far enough back that no time window measured from it is open at
        /// the start.
        /// </summary>
        public float LastDeathTime = -99f;
        public float HauntedAt = -99f;      // Ghost
        /// <summary>
        /// Refilled only by ResetMatch, not by ResetRound, so the lives last across the rounds of a
        /// match.
        /// </summary>
        public int CatLives = 3;            // Cat: extra lives this match
        /// <summary>
        /// Leaves Class, Chosen, Confirmed, CatLives, ImmuneCause, Mark and LastWreckRound alone;
        /// those last a whole match.
        /// </summary>
        internal void ResetRound()
        {
            // Everything a player carries out of a finished round.
            UsedThisRound = false;
            CooldownUntil = 0f;
            DashUntil = 0f;
            Slamming = false;
            PullUntil = 0f;
            TankUsed = false;
            ShieldUp = false;
            StuckUntil = 0f;
            ReachedGoal = false;
            CarriedBy = 0;
            CarriedUntil = 0f;
            CarryTarget = 0;
            CarryingUntil = 0f;
            ExplodeAt = 0f;
            BetPaid = false;
            ShieldBroken = false;
            LastKiller = 0;
            HauntedBy = 0;
            MirrorFrom = -1f;
            MirrorShown = false;
            // Destroys the teleport mark and treasure objects in the scene, not just the flags, so
            // nothing lingers into the next round.
            ClearMark();
            ClearTreasure();
        }
        internal void ClearTreasure()
        {
            HasTreasure = false;
            CarryTreasure = false;
            if (TreasureObj != null)
            {
                GameObject.Destroy(TreasureObj);
                TreasureObj = null;
            }
        }
        /// <summary>
        /// Does all the round resetting first and then clears what lasts a match; Class and Chosen
        /// stay, so a choice carries over into the new match.
        /// </summary>
        internal void ResetMatch()
        {
            ResetRound();
            CatLives = 3;
            ImmuneCause = null;
            Mark = 0;
            LastWreckRound = -99;
            Confirmed = false;
        }
        internal void ClearMark()
        {
            HasMark = false;
            if (MarkObj != null)
            {
                GameObject.Destroy(MarkObj);
                MarkObj = null;
            }
        }
        public bool HasMark;
        public Vector3 MarkPos;
        public GameObject MarkObj;
        public bool PrevKey;
        public float CooldownUntil;
        public bool UsedThisRound;
        public float DashUntil;
        public float DashDir;
        public bool Slamming;
    }
}
