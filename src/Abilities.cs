/*
 * Runs each player's class ability on that player's own client. Tick reads the ability key,
 * decides what fires, updates the timers kept in PlayerState and sends each outcome through
 * ClassNet as an effect. After runs later in the frame and overwrites the body's velocity or
 * position for dashes, slams, grapple pulls and being carried. The two share state only through
 * PlayerState fields such as DashUntil, Slamming, PullUntil and CarriedBy, which Tick sets before
 * After reads them in the same frame. Helpers find a piece to wreck, push players within a radius
 * and cast for a grapple point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UCHClasses
{
    /// <summary>Per-frame behaviour of every class, runs on the player's own client. Every decision is
    /// flattened into a pack of plain floats and sent out, so the round looks the same for everyone.</summary>
    internal static class Abilities
    {
        /// <summary>
        /// A dash holds 26 units per second for 0.18 seconds, so it covers about 4.7 units, because
        /// After pins the vertical speed to zero for the whole dash.
        /// </summary>
        private const float DashSpeed = 26.0f;
        private const float DashTime = 0.18f;
        private const float SlamSpeed = 42.0f;
        private const float PullSpeed = 28.0f;
        /// <summary>
        /// GrappleRange caps the raycast in FindGrapplePoint, while PullSpeed is the fixed speed
        /// After gives the pull, whatever distance is left.
        /// </summary>
        private const float GrappleRange = 11.0f;

        /// <summary>
        /// The Sticky jump-off and the Ghost haunt come before the gate on abilities, liveness and
        /// freezing, which is what lets a dead Ghost still act. Every other class only reaches the
        /// switch while alive and free to move. Cooldowns and timers are stored as absolute times,
        /// so each check is a plain comparison with now.
        /// </summary>
        internal static void Tick(Character c, PlayerState s)
        {
            // The ability key: rotate right, and on a keyboard player also the mod's own key.
            Controller controller = c.LocalPlayer != null ? c.LocalPlayer.UseController : null;
            bool isKeyboard = controller != null && controller.GetControllerType() == Controller.ControllerType.Keyboard;
            // && binds tighter than ||, so this reads as (rotate right without rotate left) or (a
            // keyboard player holding the mod's key). Pressing both rotate directions together
            // counts as no press.
            bool keyHeld = c.rotateRight && !c.rotateLeft || isKeyboard && Runtime.KeyHeld;
            // Because of short-circuiting, Runtime.TakeKeyDown is only called for keyboard
            // players, and only when a rotate-right press has not already counted this frame.
            bool keyDown = c.rotateRightDown && !c.rotateLeftDown || isKeyboard && Runtime.TakeKeyDown();
            s.PrevKey = keyHeld;

            // Jump off a carrier.
            if (s.CarriedBy > 0 && s.Class == ClassId.Sticky && c.jumpDown)
            {
                // The Release goes to the carrier's client, where Effects.Apply clears its
                // CarryTarget so it can act again. The rider's own link is dropped on the next
                // line.
                ClassNet.SendEffect(EffectKind.Release, s.Number, s.CarriedBy, Vector2.zero);
                s.CarriedBy = 0;
                // The upward 14 gives a hop clear of the carrier, since After no longer pins this
                // body once CarriedBy is zero.
                Classes.Body(c).velocity = new Vector2(0f, 14f);
                Plugin.LogVerbose("[Ability] Player " + s.Number + ": jumped off the carrier");
            }

            // UsedThisRound is only set when a living target is found, so a press with nobody
            // alive left keeps the haunt available.
            if (s.Class == ClassId.Ghost && keyDown && !s.UsedThisRound && Runtime.AbilitiesAllowed)
            {
                // Only once dead.
                if (c.Dead || c.Dying)
                {
                    Character nearest = null;
                    float best = float.MaxValue;
                    // Picks the living player closest to this one. best starts at float.MaxValue,
                    // so the first eligible player always wins its comparison, and a tie keeps the
                    // earlier player in Players() order.
                    foreach (Character other in Classes.Players())
                    {
                        float distance = Vector2.Distance(other.transform.position, c.transform.position);
                        if (other != c && Classes.Alive(other) && distance < best) { best = distance; nearest = other; }
                    }
                    if (nearest != null)
                    {
                        // The shove direction is a coin flip, giving the haunted player an impulse
                        // of (-22, 16) or (22, 16).
                        float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                        ClassNet.SendEffect(EffectKind.Push, s.Number, nearest.networkNumber, new Vector2(side * 22f, 16f));
                        s.UsedThisRound = true;
                        ClassNet.SendEffect(EffectKind.Haunt, s.Number, nearest.networkNumber, Vector2.zero);
                        Runtime.Flash(Classes.DisplayName(c) + " haunts " + Classes.DisplayName(nearest));
                        // If the haunted player is the one recorded as this Ghost's last killer,
                        // the Ghost also gets a point of the Death_by_Cheating type.
                        if (nearest.networkNumber == s.LastKiller && ScoreKeeper.Instance != null)
                        {
                            ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.Death_by_Cheating, s.Number), false);
                            Runtime.Flash(Classes.DisplayName(c) + ": revenge from the grave");
                        }
                    }
                }
            }

            // Past this point, only living, unfrozen players with abilities allowed go on.
            // Otherwise every timer is zeroed so After stops forcing velocities, and a lit fuse is
            // dropped without exploding. A raised shield is lowered and announced only once, since
            // ShieldUp is cleared before the send.
            if (!Runtime.AbilitiesAllowed || !Classes.Alive(c) || c.Frozen)
            {
                s.ExplodeAt = 0f; s.Slamming = false; s.DashUntil = 0f; s.PullUntil = 0f;
                if (s.ShieldUp)
                {
                    s.ShieldUp = false;
                    ClassNet.SendEffect(EffectKind.Shield, s.Number, 0, Vector2.zero);
                }
                return;
            }

            float now = Time.time;
            Vector2 position = c.transform.position;

            // In the lobby, the once-per-round flag is reset every frame and any cooldown is cut
            // to at most 0.3 seconds ahead. For example, a scream at now = 10 sets CooldownUntil
            // to 18, and the next lobby frame lowers it to about 10.3.
            if (Runtime.InLobby) { s.UsedThisRound = false; s.CooldownUntil = Mathf.Min(s.CooldownUntil, now + 0.3f); }

            switch (s.Class)
            {
                case ClassId.Sprinter:
                {
                    if (keyDown && now >= s.CooldownUntil)
                    {
                        // The dash direction is right minus left, and if that is under 0.2 either
                        // way the facing is used instead. For example, right 0.1 and left 0 gives
                        // 0.1, so facing decides. Only the sign is kept, as -1 or 1.
                        float side = c.right - c.left;
                        if (Mathf.Abs(side) < 0.2f) side = Classes.Facing(c);
                        s.DashDir = side < 0f ? -1f : 1f;
                        s.DashUntil = now + DashTime;
                        // The 2.5 second cooldown starts at the press, so it includes the 0.18
                        // second dash itself.
                        s.CooldownUntil = now + 2.5f;
                        // Other clients pass this to Runtime.NoteDash and show a dash trail for
                        // 0.3 seconds.
                        ClassNet.SendEffect(EffectKind.Dash, s.Number, 0, new Vector2(s.DashDir, 0f), 0.3f);
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": dash");
                    }
                    if (now < s.DashUntil)
                    {
                        // Stuck against something: the dash ends at once.
                        if (now < s.StuckUntil) { s.DashUntil = 0f; break; }
                        foreach (Character other in Classes.Players())
                        {
                            Vector2 delta = (Vector2)other.transform.position - position;
                            // Another player counts as met when they are less than 1 unit apart
                            // vertically and under 1.4 units ahead in the dash direction. A
                            // meeting only stops the dash when that player's shield covers this
                            // position or that player is dashing head on the other way. Otherwise
                            // the dash goes through and nothing is sent.
                            if (other != c && Classes.Alive(other) && Mathf.Abs(delta.y) < 1f && delta.x * s.DashDir > 0f && Mathf.Abs(delta.x) < 1.4f)
                            {
                                if (Runtime.ShieldCovers(other, position) || Runtime.DashingTowards(other.networkNumber, -s.DashDir))
                                {
                                    s.DashUntil = 0f;
                                    // The rebound sends the dasher back against the dash at 14
                                    // sideways and 9 up. The break below only leaves the loop, and
                                    // the later case break ends the switch.
                                    Classes.Body(c).velocity = new Vector2(-s.DashDir * 14f, 9f);
                                    Runtime.Flash(Classes.DisplayName(c) + " bounced back");
                                    break;
                                }
                            }
                        }
                    }
                    break;
                }
                case ClassId.Stomper:
                {
                    // A slam starts only in the air, when not already slamming and off cooldown.
                    // DashUntil is reused here as a three-second limit on the slam.
                    if (keyDown && !c.OnGround && !s.Slamming && now >= s.CooldownUntil)
                    {
                        s.Slamming = true;
                        s.DashUntil = now + 3f;
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": slam");
                    }
                    if (s.Slamming)
                    {
                        // A slam that arrives on a Giant rebounds instead of flattening it.
                        foreach (Character other in Classes.Players())
                        {
                            // delta is this player minus the other, so a positive y means the
                            // Stomper is above. A Giant counts when it is under 1.2 units away
                            // sideways and 0 to 2.3 units below.
                            Vector2 delta = position - (Vector2)other.transform.position;
                            if (other != c && Classes.Alive(other) && Classes.Of(other) == ClassId.Giant && Mathf.Abs(delta.x) < 1.2f && delta.y > 0f && delta.y < 2.3f)
                            {
                                s.Slamming = false;
                                s.DashUntil = 0f; s.CooldownUntil = now + 1.5f;
                                // The Stomper leaves with 27 upward speed and a 1.5 second
                                // cooldown, and no shockwave is made.
                                Classes.Body(c).velocity = new Vector2(0f, 27f);
                                Runtime.Flash(Classes.DisplayName(c) + " bounced off the Giant");
                                break;
                            }
                        }
                    }
                    // A slam ends on landing or when the three-second limit passes. Only a landing
                    // makes the shockwave, with radius 3.5, 16 sideways and 12 up. Either way the
                    // cooldown is 1.5 seconds.
                    if (s.Slamming && (c.OnGround || now > s.DashUntil))
                    {
                        s.Slamming = false;
                        s.DashUntil = 0f;
                        s.CooldownUntil = now + 1.5f;
                        if (c.OnGround) Shockwave(c, 3.5f, 16f, 12f);
                    }
                    break;
                }
                case ClassId.Grappler:
                {
                    // Works once per round, and not while a pull is still running. UsedThisRound
                    // is only set when a point is found, so a miss can be tried again.
                    if (keyDown && !s.UsedThisRound && now >= s.PullUntil)
                    {
                        Vector2 aim = new Vector2(c.right - c.left, c.up - c.down);
                        // With the stick near neutral (magnitude under 0.3), the aim falls back to
                        // the forward upward diagonal (±1, 1), which normalizes to about (±0.71,
                        // 0.71).
                        if (aim.magnitude < 0.3f) aim = new Vector2(Classes.Facing(c) < 0 ? -1f : 1f, 1f);
                        aim.Normalize();
                        Vector2 point;
                        if (FindGrapplePoint(position, aim, out point))
                        {
                            s.PullTarget = point;
                            // The pull lasts at most 0.7 seconds. The Rope effect carries the same
                            // length, which other clients pass to Runtime.ShowRope.
                            s.PullUntil = now + 0.7f;
                            s.UsedThisRound = true;
                            ClassNet.SendEffect(EffectKind.Rope, s.Number, 0, point, 0.7f);
                            Plugin.LogVerbose("[Ability] Player " + s.Number + ": grapple to " + point);
                        }
                    }
                    if (now < s.PullUntil)
                    {
                        Vector2 delta = s.PullTarget - position;
                        // Arriving within 0.9 units ends the pull early and sends a Rope of length
                        // 0 for the same point.
                        if (delta.magnitude < 0.9f)
                        {
                            s.PullUntil = 0f;
                            ClassNet.SendEffect(EffectKind.Rope, s.Number, 0, s.PullTarget, 0f);
                        }
                    }
                    break;
                }
                case ClassId.Teleporter:
                {
                    if (!keyDown) break;
                    // The first press sets a mark where the player stands, and the second press
                    // returns to it. UsedThisRound is set only on the return, so a mark that is
                    // set but not yet used keeps the ability pending.
                    if (!s.HasMark && !s.UsedThisRound)
                    {
                        s.HasMark = true;
                        s.MarkPos = c.transform.position;
                        // A marker glow, drawn smaller when the marker art is missing.
                        s.MarkObj = Visuals.Dot(c, s.MarkPos, new Color(0.3f, 0.9f, 1f, 0.9f), Visuals.Art("marker") != null ? 1f : 0.5f, "marker");
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": mark set");
                    }
                    else if (s.HasMark)
                    {
                        // The return clears velocity and locks input for 0.7 seconds. ClearMark
                        // then drops the mark, so no further jump happens this round.
                        c.PositionCharacter(s.MarkPos);
                        c.ClearVelocity();
                        c.LockInputTemporarily(0.7f);
                        s.ClearMark();
                        s.UsedThisRound = true;
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": jumped back to the mark");
                    }
                    break;
                }
                case ClassId.Shield:
                {
                    // The shield is up only while the key is held on the ground and the shield is
                    // not broken. Leaving the ground drops it.
                    bool hold = keyHeld && c.OnGround && !s.ShieldBroken;
                    // A Shield effect goes out only when the state changes, with F 1 for up and 0
                    // for down.
                    if (hold != s.ShieldUp)
                    {
                        s.ShieldUp = hold;
                        ClassNet.SendEffect(EffectKind.Shield, s.Number, 0, Vector2.zero, hold ? 1f : 0f);
                    }
                    break;
                }
                case ClassId.Shover:
                {
                    if (keyDown && now >= s.CooldownUntil)
                    {
                        bool hit = false;
                        foreach (Character other in Classes.Players())
                        {
                            // Every living player within 1.9 units is shoved away from the Shover
                            // at 20 sideways and 9 up. A player exactly level sideways is pushed
                            // to the right.
                            if (other == c || !Classes.Alive(other)) continue;
                            Vector2 delta = (Vector2)other.transform.position - position;
                            if (delta.magnitude > 1.9f) continue;
                            float side = delta.x < 0f ? -1f : 1f;
                            ClassNet.SendEffect(EffectKind.Push, s.Number, other.networkNumber, new Vector2(side * 20f, 9f));
                            // Each hit also knocks the Shover back the opposite way by (9, 5), so
                            // shoving two players adds two recoils in one frame.
                            c.AddImpulse(new Vector2(-side * 9f, 5f), 0.1f, false);
                            hit = true;
                        }
                        // A shove that hits costs 3 seconds of cooldown, and a miss costs only 1.
                        s.CooldownUntil = now + (hit ? 3f : 1f);
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": shove, hit=" + hit);
                    }
                    break;
                }
                case ClassId.Screamer:
                {
                    if (keyDown && now >= s.CooldownUntil)
                    {
                        // The scream is a shockwave of radius 4.5 with 15 sideways and 9 up. The
                        // Screamer then loses input for 0.8 seconds and must wait 8 seconds to
                        // scream again.
                        Shockwave(c, 4.5f, 15f, 9f);
                        // A scream also ends any slow motion that is running.
                        if (Runtime.SlowMoActive) ClassNet.SendEffect(EffectKind.SlowMoEnd, s.Number);
                        c.LockInputTemporarily(0.8f);
                        s.CooldownUntil = now + 8f;
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": scream");
                    }
                    break;
                }
                case ClassId.Swapper:
                {
                    if (keyDown && !s.UsedThisRound)
                    {
                        // Players with their shield up cannot be swapped.
                        List<Character> possible = new List<Character>();
                        // Candidates are every other living player whose shield is not up. One is
                        // picked uniformly by the integer Random.Range, which excludes its upper
                        // bound.
                        foreach (Character other in Classes.Players())
                            if (other != c && Classes.Alive(other) && !Runtime.ShieldIsUp(other.networkNumber)) possible.Add(other);
                        if (possible.Count > 0)
                        {
                            Character other = possible[UnityEngine.Random.Range(0, possible.Count)];
                            // The target's position is read before this player moves, and this
                            // player's position goes in the Swap, so each player ends where the
                            // other stood.
                            Vector3 there = other.transform.position;
                            ClassNet.SendEffect(EffectKind.Swap, s.Number, other.networkNumber, c.transform.position);
                            c.PositionCharacter(there);
                            c.ClearVelocity();
                            s.UsedThisRound = true;
                            Plugin.LogVerbose("[Ability] Player " + s.Number + ": swapped with player " + other.networkNumber);
                        }
                    }
                    break;
                }
                case ClassId.SlowMo:
                {
                    if (keyDown && !s.UsedThisRound)
                    {
                        // Slow motion can be used once per round. The 2.5 goes to
                        // Runtime.StartSlowMo on every client.
                        ClassNet.SendEffect(EffectKind.SlowMo, s.Number, 0, Vector2.zero, 2.5f);
                        s.UsedThisRound = true;
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": slow motion");
                    }
                    break;
                }
                case ClassId.Carrier:
                {
                    // A carry lapses on its own after 2.5 seconds. Clearing CarryTarget then lets
                    // the next press pick someone up instead of throwing.
                    if (s.CarryTarget > 0 && now >= s.CarryingUntil) s.CarryTarget = 0;
                    if (!keyDown) break;
                    // A Sticky rider cannot be thrown. It stays until it jumps off, which sends a
                    // Release, or until the carry times out.
                    if (s.CarryTarget > 0 && Classes.Of(s.CarryTarget) == ClassId.Sticky)
                    {
                        Runtime.Flash(Classes.DisplayName(c) + " cannot shake off the Sticky player");
                        break;
                    }
                    if (s.CarryTarget > 0)
                    {
                        // The throw goes the way the sprite faces, at 24 sideways and 14 up. The
                        // target's client only applies it while that player is still carried by
                        // this one.
                        ClassNet.SendEffect(EffectKind.Throw, s.Number, s.CarryTarget, new Vector2(c.FlipSpriteX * 24f, 14f));
                        s.CarryTarget = 0; s.CarryingUntil = 0f; s.CooldownUntil = now + 4f;
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": throw");
                    }
                    else if (now >= s.CooldownUntil)
                    {
                        // Pick-up takes the first player in Players() order, not the nearest, that
                        // is alive, not a Giant, within 1.7 units and not shielded against this
                        // position. The carry lasts 2.5 seconds, and the 4 second cooldown starts
                        // at the pick-up.
                        foreach (Character other in Classes.Players())
                        {
                            if (other == c || !Classes.Alive(other) || Classes.Of(other) == ClassId.Giant) continue;
                            if (Vector2.Distance(other.transform.position, position) > 1.7f) continue;
                            if (Runtime.ShieldCovers(other, position)) continue;
                            ClassNet.SendEffect(EffectKind.Carry, s.Number, other.networkNumber, Vector2.zero, 2.5f);
                            s.CarryTarget = other.networkNumber; s.CarryingUntil = now + 2.5f; s.CooldownUntil = now + 4f;
                            Plugin.LogVerbose("[Ability] Player " + s.Number + ": picked up player " + other.networkNumber);
                            break;
                        }
                    }
                    break;
                }
                case ClassId.Demolitionist:
                {
                    // ExplodeAt above zero means a fuse is burning. It uses Time.unscaledTime,
                    // which ignores Time.timeScale, so the 1.5 second fuse counts real seconds
                    // whatever the time scale.
                    if (keyDown && !s.UsedThisRound && s.ExplodeAt <= 0f)
                    {
                        s.ExplodeAt = Time.unscaledTime + 1.5f;
                        s.UsedThisRound = true;
                        ClassNet.SendEffect(EffectKind.Fuse, s.Number, 0, Vector2.zero, 1.5f);
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": fuse lit");
                    }
                    if (s.ExplodeAt > 0f && Time.unscaledTime >= s.ExplodeAt)
                    {
                        s.ExplodeAt = 0f;
                        // The explosion is sent at the current position with radius 3.2. Dying or
                        // being frozen before then zeroes ExplodeAt at the gate above, which
                        // cancels it.
                        ClassNet.SendEffect(EffectKind.Explode, s.Number, 0, position, 3.2f);
                    }
                    break;
                }
                case ClassId.Wrecker:
                {
                    // Outside the lobby, a wreck needs at least three rounds since the last one.
                    // With LastWreckRound 5, round 7 gives 2 and is refused, while round 8 gives 3
                    // and passes.
                    if (!keyDown || (!Runtime.InLobby && Runtime.Round - s.LastWreckRound < 3)) break;
                    Placeable piece = NearestPiece(position, 2.5f);
                    if (piece != null)
                    {
                        s.LastWreckRound = Runtime.Round;
                        // The piece travels by its ID in the Target slot, and Effects.Apply passes
                        // it to Runtime.DestroyPiece. LastWreckRound changes only when a piece was
                        // found.
                        ClassNet.SendEffect(EffectKind.Destroy, s.Number, piece.ID);
                        Plugin.LogVerbose("[Ability] Player " + s.Number + ": wrecks '" + piece.name + "'");
                    }
                    break;
                }
            }
        }

        /// <summary>Done after the character's own update, when the real velocity has settled.</summary>
        internal static void After(Character c, PlayerState s)
        {
            float now = Time.time;
            Rigidbody2D body = Classes.Body(c);
            // A player has one class, so at most one of these three velocity branches applies. The
            // dash sets a flat horizontal speed with no fall, the slam a straight drop at 42, and
            // the pull a steady 28 toward the target.
            if (s.Class == ClassId.Sprinter && now < s.DashUntil)
                body.velocity = new Vector2(s.DashDir * DashSpeed, 0f);
            else if (s.Class == ClassId.Stomper && s.Slamming)
                body.velocity = new Vector2(0f, -SlamSpeed);
            else if (s.Class == ClassId.Grappler && now < s.PullUntil)
            {
                Vector2 toward = s.PullTarget - (Vector2)c.transform.position;
                // normalized keeps the speed at 28 however far the target is. Arrival within 0.9
                // units is handled by Tick, not here.
                body.velocity = toward.normalized * PullSpeed;
            }
            if (s.CarriedBy > 0)
            {
                // Riding the other player: held just above them.
                Character carrier = Classes.Find(s.CarriedBy);
                // The ride ends when its time runs out or either player is no longer alive. Until
                // then, the body is placed above the carrier every frame with its velocity zeroed,
                // so gravity and input cannot move it.
                if (now >= s.CarriedUntil || !Classes.Alive(carrier) || !Classes.Alive(c))
                    s.CarriedBy = 0;
                else
                {
                    // The height scales with the carrier's y scale: 1.25 units at scale 1 and 2.5
                    // units at scale 2.
                    Vector3 above = carrier.transform.position + new Vector3(0f, 1.25f * carrier.transform.localScale.y, 0f);
                    body.position = above;
                    body.velocity = Vector2.zero;
                }
            }
        }

        /// <summary>Finds the closest placed piece of the map within a short range.</summary>
        private static Placeable NearestPiece(Vector2 pos, float range)
        {
            Placeable best = null;
            // Because the best distance starts at the range, only a piece strictly closer than the
            // range can win.
            float bestDistance = range;
            foreach (Placeable p in Placeable.AllPlaceables)
            {
                // This skips pieces that are unplaced, indestructible or already marked for
                // destruction, pieces with no placing player number above zero, and coins.
                if (p == null || !p.Placed || p.inDestructible || p.MarkedForDestruction || p.placedByPlayerNumber <= 0) continue;
                if (p is Coin) continue;
                foreach (Collider2D col in p.GetComponentsInChildren<Collider2D>())
                {
                    if (!col.enabled || col.isTrigger) continue;
                    // Distance is measured to the closest point of each enabled, solid collider,
                    // so a large piece counts by its nearest edge. ClosestPoint gives the point
                    // itself when it lies inside, making the distance zero.
                    float d = Vector2.Distance(col.ClosestPoint(pos), pos);
                    if (d < bestDistance) { bestDistance = d; best = p; }
                }
            }
            return best;
        }

        /// <summary>
        /// Sends one Ring for the visual, then a Push with F 1 to each living player within the
        /// radius. The push points away from the centre sideways and always upward. Effects.Apply
        /// treats F above zero as the cue to drop coins.
        /// </summary>
        private static void Shockwave(Character c, float radius, float sideways, float upwards)
        {
            Vector2 at = c.transform.position;
            ClassNet.SendEffect(EffectKind.Ring, c.networkNumber, 0, at, radius);
            foreach (Character other in Classes.Players())
            {
                if (other == c || !Classes.Alive(other)) continue;
                Vector2 delta = (Vector2)other.transform.position - at;
                if (delta.magnitude > radius) continue;
                float side = delta.x < 0f ? -1f : 1f;
                ClassNet.SendEffect(EffectKind.Push, c.networkNumber, other.networkNumber, new Vector2(side * sideways, upwards), 1f);
            }
        }

        /// <summary>Finds something to attach to along the aim, up to the range.</summary>
        private static bool FindGrapplePoint(Vector2 origin, Vector2 dir, out Vector2 point)
        {
            point = origin;
            float best = float.MaxValue;
            // RaycastAll returns every hit along the ray, so the loop keeps the closest hit that
            // qualifies.
            RaycastHit2D[] hits = Physics2D.RaycastAll(origin, dir, GrappleRange);
            foreach (RaycastHit2D hit in hits)
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                // Hits closer than 1 unit, triggers and anything belonging to a character are
                // skipped, so the grapple cannot attach to a player.
                if (hit.distance < 1f || hit.distance >= best) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                best = hit.distance;
                point = hit.point;
            }
            // best drops below float.MaxValue only when some hit qualified. Otherwise the method
            // returns false and point stays at the origin.
            return best < float.MaxValue;
        }
    }
}
