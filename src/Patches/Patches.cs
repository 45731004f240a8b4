/*
 * Harmony patches that apply each player's class to the game: prefixes change a character's stats
 * or block a kill, postfixes adjust getter results, and finalizers undo or clear what the prefixes
 * set. The fullUpdate patch publishes a player's state in a static field for the length of that
 * update, so the Modifiers getter patches know whose class applies. The projectile,
 * punching-hazard and puck patches likewise record the current source of a hit, which the
 * KillCharacter patch reads to aim the Shield and to spot Trapper shots. setupDeath keeps its
 * victim and cause for the length of the call so the AwardPoint patch can filter death points
 * granted inside it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UCHClasses.Patches
{
    [HarmonyPatch(typeof(Character), "fullUpdate")]
    internal static class Character_fullUpdate_Patch
    {
        /// <summary>
        /// Set only while a character with a class, a stun or a carrier is inside fullUpdate, and
        /// null otherwise, so the getter postfixes leave other callers alone.
        /// </summary>
        internal static PlayerState Current;

        static Character ch;
        /// <summary>
        /// Stat values as they were before Prefix changed them; Finalizer writes them back, so
        /// multipliers never compound from one update to the next.
        /// </summary>
        static float runSpeed, runAccel, fallTerminal, slide, slowSlide;
        /// <summary>
        /// The set values record what Prefix left in place, so Finalizer can keep any change the
        /// game made during the update on top of the saved value.
        /// </summary>
        static float groundFriction, wallFriction, setGroundFriction, setWallFriction;
        static Vector2 vMax;
        /// <summary>
        /// True only while left and right input are swapped, so Finalizer swaps them back exactly
        /// once.
        /// </summary>
        static bool mirrored;

        static void Prefix(Character __instance)
        {
            // Replays and characters without a positive network number are never touched.
            if (!Classes.Active || __instance.isReplay || __instance.networkNumber <= 0) return;

            Character me = __instance;
            PlayerState st = Classes.State(me.networkNumber);

            // Abilities tick for every live networked character, including classless ones, because
            // this runs before the early return below.
            Abilities.Tick(me, st);

            float now = Time.time;
            bool stunned = now < st.StuckUntil;
            // ch stays null on this path, so Finalizer does nothing for this character.
            if (st.Class == ClassId.None && !stunned && st.CarriedBy <= 0) return;

            ch = me;
            Current = st;

            runSpeed = me.RunSpeed; runAccel = me.RunAccel; fallTerminal = me.FallTerminalVelocity;
            slide = me.SlideTerminalVelocity; slowSlide = me.SlowSlideTerminalVelocity;
            groundFriction = setGroundFriction = me.groundFrictionModifier;
            wallFriction = setWallFriction = me.wallFrictionModifier;
            vMax = me.VMax;

            // Each multiplier applies to this update's base value, because Finalizer restores the
            // saved stats afterwards.
            switch (st.Class)
            {
                case ClassId.Sprinter:
                    me.RunAccel *= 0.8f;
                    if (Runtime.SlowMoActive) me.RunSpeed *= 2f;
                    break;
                case ClassId.Tank:
                    if (st.TankUsed) me.RunSpeed *= 1.15f;
                    break;
                case ClassId.Glider:
                    if (me.jump && !me.OnGround) me.FallTerminalVelocity = 3.5f;
                    break;
                case ClassId.Climber:
                    me.SlideTerminalVelocity = 0f; me.SlowSlideTerminalVelocity = 0f;
                    me.RunSpeed *= 0.9f;
                    break;
                case ClassId.Grappler:
                    me.RunSpeed *= 0.9f;
                    break;
                case ClassId.Slider:
                    me.groundFrictionModifier = setGroundFriction = 0f;
                    me.wallFrictionModifier = setWallFriction = 0f;
                    me.RunAccel *= 0.6f;
                    break;
                case ClassId.Fireproof:
                    me.RunSpeed *= 0.92f;
                    break;
                case ClassId.Carrier:
                    if (st.CarryTarget > 0) me.RunSpeed *= 0.6f;
                    break;
                case ClassId.Lucky:
                    // A negative MirrorFrom means no mirror is set; otherwise the swap lasts three
                    // seconds, for example MirrorFrom 10 swaps input from 10 up to but not
                    // including 13.
                    if (st.MirrorFrom >= 0f && now >= st.MirrorFrom && now < st.MirrorFrom + 3f)
                    {
                        float swapTmp = me.left; me.left = me.right; me.right = swapTmp;
                        mirrored = true;
                        // MirrorShown keeps the message to one flash per mirror window.
                        if (!st.MirrorShown)
                        {
                            st.MirrorShown = true;
                            Runtime.Flash(Classes.DisplayName(me) + ": bad luck, left and right are swapped");
                        }
                    }
                    break;
                case ClassId.Shield:
                    if (st.ShieldUp) me.RunSpeed *= 0.05f;
                    break;
            }

            // The stun stacks with the class multiplier, for example a stunned Climber runs at 0.9
            // × 0.4 = 0.36 of its normal speed.
            if (stunned) me.RunSpeed *= 0.4f;

            // Dashing, pulling or slamming raises both speed caps to 60, which also overrides the
            // Glider's 3.5 fall cap.
            if (now < st.DashUntil || now < st.PullUntil || st.Slamming)
            {
                me.VMax = new Vector2(60f, 60f);
                me.FallTerminalVelocity = 60f;
            }
        }

        /// <summary>
        /// As a Harmony finalizer this runs even if fullUpdate throws; Abilities.After still sees
        /// the class-modified stats, which are restored only after it returns.
        /// </summary>
        static void Finalizer()
        {
            if (ch == null) return;
            Abilities.After(ch, Current);

            if (mirrored)
            {
                float swapTmp = ch.left; ch.left = ch.right; ch.right = swapTmp;
                mirrored = false;
            }

            ch.RunSpeed = runSpeed;
            ch.RunAccel = runAccel;
            ch.FallTerminalVelocity = fallTerminal;
            ch.SlideTerminalVelocity = slide;
            ch.SlowSlideTerminalVelocity = slowSlide;
            // Keeps the game's own change during the update: saved 1, Slider set 0, game raised it
            // to 0.2, so the result is 1 + (0.2 − 0) = 1.2.
            ch.groundFrictionModifier = groundFriction + (ch.groundFrictionModifier - setGroundFriction);
            ch.wallFrictionModifier = wallFriction + (ch.wallFrictionModifier - setWallFriction);
            ch.VMax = vMax;
            // Clearing both fields stops the getter patches from applying this player's class
            // outside the update.
            ch = null;
            Current = null;
        }
    }

    [HarmonyPatch(typeof(Modifiers), "JumpSpeed", MethodType.Getter)]
    internal static class Modifiers_JumpSpeed_Patch
    {
        static void Postfix(ref float __result)
        {
            PlayerState st = Character_fullUpdate_Patch.Current;
            if (st == null) return;
            // Factors stack: a stunned Giant jumps at 1.12 × 0.75 = 0.84 of the base speed.
            if (st.Class == ClassId.Glider || st.Class == ClassId.Stomper || st.Class == ClassId.Dwarf) __result *= 0.9f;
            if (st.Class == ClassId.Giant) __result *= 1.12f;
            if (Time.time < st.StuckUntil) __result *= 0.75f;
        }
    }

    [HarmonyPatch(typeof(Modifiers), "MaxAirJumps", MethodType.Getter)]
    internal static class Modifiers_MaxAirJumps_Patch
    {
        static void Postfix(ref int __result)
        {
            PlayerState st = Character_fullUpdate_Patch.Current;
            // A Hopper gets at least one air jump; any higher count is kept.
            if (st != null && st.Class == ClassId.Hopper && __result < 1) __result = 1;
        }
    }

    [HarmonyPatch(typeof(Modifiers), "GameSpeed", MethodType.Getter)]
    internal static class Modifiers_GameSpeed_Patch
    {
        static void Postfix(ref float __result)
        {
            // Unlike the other getter patches, this one does not depend on Current, so slow motion
            // halves game speed for every caller.
            if (Runtime.SlowMoActive) __result *= 0.5f;
        }
    }

    [HarmonyPatch(typeof(Modifiers), "WallJumpsDisabled", MethodType.Getter)]
    internal static class Modifiers_WallJumpsDisabled_Patch
    {
        static void Postfix(ref bool __result)
        {
            PlayerState st = Character_fullUpdate_Patch.Current;
            if (st == null) return;
            if (st.Class == ClassId.Hopper || st.Class == ClassId.Tank) __result = true;
        }
    }

    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    internal static class Projectile_FixedUpdate_Patch
    {
        /// <summary>
        /// The projectile whose FixedUpdate or Launch is running, so the speed getter and the kill
        /// patch can find the shot and the player who placed its launcher.
        /// </summary>
        internal static Projectile Current;
        static void Prefix(Projectile __instance) { Current = __instance; }
        static void Finalizer() { Current = null; }
    }

    [HarmonyPatch(typeof(PunchingBlockHazard), "OnTriggerEnter2D")]
    internal static class PunchingBlockHazard_OnTriggerEnter2D_Patch
    {
        static void Prefix(PunchingBlockHazard __instance)
        {
            // Gives the Shield check the hazard's position as the hit point while this trigger
            // runs; the finalizer clears the flag even if the trigger throws.
            HazardContext.Set = true;
            HazardContext.Position = __instance.transform.position;
        }
        static void Finalizer() { HazardContext.Set = false; }
    }

    [HarmonyPatch(typeof(PunchingPlant), "punch")]
    internal static class PunchingPlant_punch_Patch
    {
        static void Prefix(PunchingPlant __instance)
        {
            HazardContext.Set = true;
            HazardContext.Position = __instance.transform.position;
        }
        static void Finalizer() { HazardContext.Set = false; }
    }

    [HarmonyPatch(typeof(HockeyShooter), "ThrowPuck")]
    internal static class HockeyShooter_ThrowPuck_Patch
    {
        /// <summary>
        /// Counts nested ThrowPuck calls; the finalizer floors it at zero, so a puck counts as the
        /// hit source only while some throw is still running.
        /// </summary>
        internal static int Depth;
        internal static Vector3 Direction;
        static void Prefix(Vector3 rayDir)
        {
            Depth++;
            Direction = rayDir;
        }
        static void Finalizer() { Depth = Mathf.Max(0, Depth - 1); }
    }

    [HarmonyPatch(typeof(Projectile), "Launch")]
    internal static class Projectile_Launch_Patch
    {
        static void Prefix(Projectile __instance)
        {
            // Shares the FixedUpdate slot, so the speed getter also sees the shot while it is
            // launched.
            Projectile_FixedUpdate_Patch.Current = __instance;
        }
        static void Finalizer()
        {
            Projectile_FixedUpdate_Patch.Current = null;
        }
    }

    [HarmonyPatch(typeof(Modifiers), "ProjectileSpeed", MethodType.Getter)]
    internal static class Modifiers_ProjectileSpeed_Patch
    {
        static void Postfix(ref float __result)
        {
            Projectile shot = Projectile_FixedUpdate_Patch.Current;
            // Shots from launchers placed by a Trapper fly 30% faster.
            if (shot != null && shot.LaunchedFrom != null && Classes.Of(shot.LaunchedFrom.placedByPlayerNumber) == ClassId.Trapper) __result *= 1.3f;
        }
    }

    [HarmonyPatch(typeof(Coin), "OnTriggerEnter2D")]
    internal static class Coin_OnTriggerEnter2D_Patch
    {
        /// <summary>
        /// Returning false skips the coin's trigger for Thief and TreasureHunter; a null collider
        /// leaves the game's own handling in place.
        /// </summary>
        static bool Prefix(Collider2D c)
        {
            if (c == null) return true;
            ClassId by = Classes.Of(c.gameObject.GetComponentInParent<Character>());
            return by != ClassId.Thief && by != ClassId.TreasureHunter;
        }
    }

    [HarmonyPatch(typeof(PartyBox), "ChoosePieces")]
    internal static class PartyBox_ChoosePieces_Patch
    {
        static void Prefix(ref int amount)
        {
            // One extra piece per Hoarder in play, capped at two.
            int extra = Mathf.Min(2, Classes.CountClass(ClassId.Hoarder));
            if (extra <= 0) return;
            amount += extra;
            Plugin.LogVerbose("[Class] Party Box: " + extra + " extra piece(s) for the Hoarder");
        }
    }

    [HarmonyPatch(typeof(Character), "KillCharacter")]
    internal static class Character_KillCharacter_Patch
    {
        /// <summary>
        /// Causes that no class defence ever blocks.
        /// </summary>
        static bool Unstoppable(string cause)
        {
            return cause == "Suicide" || cause == "Retry" || cause == "Run Timer" || cause == "AFK Auto-Kill" || cause == "Falling";
        }

        static bool Prefix(Character __instance, string cause, int causedByPlayerNumber, bool force)
        {
            Character self = __instance;
            // Only the character with authority decides, and a forced kill always goes through.
            if (!Classes.Active || force || !self.hasAuthority || self.isReplay || Unstoppable(cause)) return true;
            // Characters that are already dead, dying, finished or invincible are left to the
            // game's own handling.
            if (self.Dead || self.Dying || self.Success || self.Invincible) return true;

            PlayerState st = Classes.State(self.networkNumber);
            switch (st.Class)
            {
                case ClassId.Shield:
                {
                    Projectile shot = Projectile_FixedUpdate_Patch.Current;
                    // The hit point's x comes from the first source found: a punching hazard, a
                    // puck throw, a projectile, then the lower and upper body hazard points; with
                    // none, the hit has no side.
                    bool hasHit = true;
                    float hitX = 0f;
                    if (HazardContext.Set) hitX = HazardContext.Position.x;
                    else if (HockeyShooter_ThrowPuck_Patch.Depth > 0) { float aim = HockeyShooter_ThrowPuck_Patch.Direction.x; hasHit = Mathf.Abs(aim) > 0.05f; hitX = self.transform.position.x - Mathf.Sign(aim); }
                    else if (shot != null) hitX = shot.transform.position.x;
                    else if (self.LowerBodyCollider != null && self.LowerBodyCollider.Hazard) hitX = self.LowerBodyCollider.HazardPoint.x;
                    else if (self.UpperBodyCollider != null && self.UpperBodyCollider.Hazard) hitX = self.UpperBodyCollider.HazardPoint.x;
                    else hasHit = false;
                    // Blocked only when the hit lies on the side the sprite faces: FlipSpriteX 1,
                    // hit x 5, player x 3 gives (5 − 3) × 1 = 2 > 0; a hit exactly level with the
                    // player is not blocked.
                    bool direct = st.ShieldUp && hasHit && (hitX - self.transform.position.x) * self.FlipSpriteX > 0f;
                    // A Trapper's shot breaks the raised shield, tells other players, and then
                    // falls through to the kill.
                    if (direct && shot != null && shot.LaunchedFrom != null && Classes.Of(shot.LaunchedFrom.placedByPlayerNumber) == ClassId.Trapper)
                    {
                        st.ShieldBroken = true;
                        st.ShieldUp = false;
                        ClassNet.SendEffect(EffectKind.Shield, st.Number, 0, Vector2.zero, 0f);
                        Runtime.Flash(Classes.DisplayName(self) + ": the Trapper's shot broke the shield");
                        direct = false;
                    }
                    if (direct)
                    {
                        // Returning false skips the kill, and the short invincibility covers the
                        // rest of the contact.
                        self.StartInvincibleTimer(0.15f);
                        Runtime.Flash(Classes.DisplayName(self) + ": shield blocked " + cause);
                        return false;
                    }
                    break;
                }
                case ClassId.Fireproof:
                {
                    bool trapper = causedByPlayerNumber > 0 && Classes.Of(causedByPlayerNumber) == ClassId.Trapper;
                    // A bomb never kills a Fireproof player; the remembered cause from their last
                    // player-caused death is also ignored, unless a Trapper caused this one.
                    if (cause == Runtime.BombCause || (!trapper && !string.IsNullOrEmpty(st.ImmuneCause) && st.ImmuneCause == cause))
                    {
                        self.StartInvincibleTimer(0.4f);
                        return false;
                    }
                    break;
                }
                case ClassId.Tank:
                    // The armour absorbs only the first hit; TankUsed then stays set and gives the
                    // 1.15 run-speed bonus in fullUpdate.
                    if (!st.TankUsed)
                    {
                        st.TankUsed = true;
                        // The Status effect carries the Cat life count and 1 for used armour, the
                        // same layout as the Cat case below.
                        ClassNet.SendEffect(EffectKind.Status, st.Number, st.CatLives, Vector2.zero, 1f);
                        self.StartInvincibleTimer(1.5f);
                        Projectile shot = Projectile_FixedUpdate_Patch.Current;
                        if (shot != null && shot.LaunchedFrom != null && Classes.Of(shot.LaunchedFrom.placedByPlayerNumber) == ClassId.Trapper)
                        {
                            // Knocks the Tank away from the shot: a player left of the shot is
                            // pushed left.
                            float dir = self.transform.position.x < shot.transform.position.x ? -1f : 1f;
                            self.AddImpulse(new Vector2(dir * 20f, 9f), 0.2f, false);
                        }
                        Runtime.Flash(Classes.DisplayName(self) + ": armour took the hit (" + cause + ")");
                        return false;
                    }
                    break;
                case ClassId.Lucky:
                    // A 25% chance to dodge any blockable cause.
                    if (UnityEngine.Random.value < 0.25f)
                    {
                        self.StartInvincibleTimer(0.6f);
                        Runtime.Flash(Classes.DisplayName(self) + ": lucky, " + cause + " missed");
                        return false;
                    }
                    break;
                case ClassId.Cat:
                    // Each saved death costs one life; at zero lives the kill goes through.
                    if (st.CatLives > 0)
                    {
                        st.CatLives--;
                        ClassNet.SendEffect(EffectKind.Status, st.Number, st.CatLives, Vector2.zero, st.TankUsed ? 1f : 0f);
                        self.StartInvincibleTimer(2f);
                        Runtime.Flash(Classes.DisplayName(self) + ": lost a life to " + cause + ", " + st.CatLives + " left");
                        // An Avenger whose mark is this Cat still earns a TOTAL_TAG point even
                        // though the Cat survives.
                        if (causedByPlayerNumber > 0 && causedByPlayerNumber != st.Number && Classes.Of(causedByPlayerNumber) == ClassId.Avenger && Classes.State(causedByPlayerNumber).Mark == st.Number && ScoreKeeper.Instance != null)
                        {
                            ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.TOTAL_TAG, causedByPlayerNumber), false);
                            ClassNet.SendEffect(EffectKind.Revenge, causedByPlayerNumber, st.Number, Vector2.zero, 0f);
                            Runtime.Flash("Player " + causedByPlayerNumber + ": revenge on the Cat");
                        }
                        return false;
                    }
                    break;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "setupDeath")]
    internal static class Character_setupDeath_Patch
    {
        /// <summary>
        /// Valid only while setupDeath runs, so AwardPoint can tell which death a point belongs to.
        /// </summary>
        internal static Character Victim;
        internal static string Cause;

        static void Prefix(Character __instance, string cause)
        {
            Victim = __instance;
            Cause = cause;
        }

        static void Postfix(Character __instance, string cause, int causedByPlayerNumber)
        {
            if (!Classes.Active || __instance.isReplay || __instance.networkNumber <= 0) return;
            int number = __instance.networkNumber;
            PlayerState st = Classes.State(number);
            // Self-kills and deaths with no player cause set LastKiller to 0.
            bool fromPlayer = causedByPlayerNumber > 0 && causedByPlayerNumber != number;
            st.LastKiller = fromPlayer ? causedByPlayerNumber : 0;
            if (fromPlayer)
            {
                PlayerState killer = Classes.State(causedByPlayerNumber);
                // An Avenger who kills their mark drops the mark.
                if (killer.Class == ClassId.Avenger && killer.Mark == number) killer.Mark = 0;
            }

            if (st.Class == ClassId.Avenger && fromPlayer) st.Mark = causedByPlayerNumber;
            // A haunt on the Avenger within the last four seconds replaces the killer as the mark.
            if (st.Class == ClassId.Avenger && st.HauntedBy > 0 && st.HauntedBy != number && Time.unscaledTime - st.HauntedAt < 4f) st.Mark = st.HauntedBy;
            // Remembers this cause so the Fireproof player is immune to it in the KillCharacter
            // patch.
            if (st.Class == ClassId.Fireproof && causedByPlayerNumber > 0 && !string.IsNullOrEmpty(cause)) st.ImmuneCause = cause;

            // A death within 0.5 s of the last one counts as overlapping: deaths at 10.0 and 10.3
            // cost the Trapper only one penalty.
            bool overlapping = Time.unscaledTime - st.LastDeathTime < 0.5f;
            st.LastDeathTime = Time.unscaledTime;
            if (!overlapping && st.Class == ClassId.Trapper && causedByPlayerNumber == number && __instance.AssociatedGamePlayer != null && ScoreKeeper.Instance != null)
            {
                int penalty = GameSettings.GetInstance().PointTypeValue(PointBlock.pointBlockType.DEATH);
                int total = ScoreKeeper.Instance.GetPlayerTotal(__instance.AssociatedGamePlayer);
                // The penalty is capped at the current total: penalty 2 with total 1 removes 1.
                ScoreKeeper.Instance.AddPointsDirectly(__instance.AssociatedGamePlayer, -Mathf.Min(penalty, total));
                Runtime.Flash(Classes.DisplayName(__instance) + ": caught in their own trap, a point is gone");
            }
        }

        /// <summary>
        /// Clears both fields even if setupDeath throws, so later AwardPoint calls are not
        /// filtered.
        /// </summary>
        static void Finalizer()
        {
            Victim = null;
            Cause = null;
        }
    }

    [HarmonyPatch(typeof(ScoreKeeper), "AwardPoint")]
    internal static class ScoreKeeper_AwardPoint_Patch
    {
        static bool Prefix(ScoreKeeper __instance, PointBlock pointBlock, ref bool __result)
        {
            Character victim = Character_setupDeath_Patch.Victim;
            // Only DEATH points awarded during setupDeath are filtered; the TOTAL_TAG call below
            // passes straight through.
            if (!Classes.Active || victim == null || pointBlock == null || pointBlock.type != PointBlock.pointBlockType.DEATH) return true;

            int n = pointBlock.playerNumber;
            // A Demolitionist gets death points only for bomb kills; __result false reports the
            // point as not awarded.
            if (Classes.Of(n) == ClassId.Demolitionist && Character_setupDeath_Patch.Cause != Runtime.BombCause)
            {
                __result = false;
                return false;
            }
            if (Classes.Of(n) != ClassId.Avenger) return true;

            // An Avenger scores only on their mark, gets an extra TOTAL_TAG point and keeps the
            // death point; any other kill earns nothing.
            if (Classes.State(n).Mark == victim.networkNumber)
            {
                __instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.TOTAL_TAG, n), false);
                Runtime.Flash("Player " + n + ": revenge");
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ScoreKeeper), "addPointBlock")]
    internal static class ScoreKeeper_addPointBlock_Patch
    {
        static bool Prefix(PointBlock pointBlock)
        {
            // Only TIMER points are filtered.
            if (!Classes.Active || pointBlock == null || pointBlock.type != PointBlock.pointBlockType.TIMER) return true;

            ClassId cls = Classes.Of(pointBlock.playerNumber);
            if (cls == ClassId.Cat) return false;
            // A Cat never gets timer points, and an Underdog loses them while leading.
            if (cls == ClassId.Underdog && Runtime.IsLeader(pointBlock.playerNumber)) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(VersusControl), "ToPlaceMode")]
    internal static class VersusControl_ToPlaceMode_Patch
    {
        static bool Prefix()
        {
            // While HoldStart is set, place mode never starts.
            return !Runtime.HoldStart;
        }
    }

    /// <summary>
    /// Targets the Place overload that takes an int and two bools.
    /// </summary>
    [HarmonyPatch(typeof(Placeable), "Place", new Type[] { typeof(int), typeof(bool), typeof(bool) })]
    internal static class Placeable_Place_Patch
    {
        static void Postfix(Placeable __instance, int playerNumber)
        {
            Runtime.OnPlaced(__instance, playerNumber);
        }
    }

    /// <summary>
    /// Set by the punching hazard patches while their hit code runs, and read by the Shield check
    /// in KillCharacter.
    /// </summary>
    internal static class HazardContext
    {
        internal static bool Set;
        internal static Vector3 Position;
    }
}
