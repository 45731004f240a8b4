/*
 * Carries out each effect message on the receiving client, switching on its kind. Push, Swap,
 * Carry, Throw and Release act only on the client that owns the target player. Visuals, slow
 * motion and the Status and Haunt records run on every client. X, Y and F mean different things
 * per kind, and Status even puts a life count in Target. Nothing is done while Classes.Active is
 * false.
 */
using UnityEngine;

namespace UCHClasses
{
    /// <summary>What arrives on every client for each effect. Effects aimed at a player are applied
    /// by the client that owns that player.</summary>
    internal static class Effects
    {
        internal static void Apply(ClassMsg msg)
        {
            if (!Classes.Active) return;
            EffectKind kind = (EffectKind)msg.Kind;
            switch (kind)
            {
                case EffectKind.Push:
                {
                    Character target = Classes.Find(msg.Target);
                    // Only the target's own client applies the push, and a Giant ignores pushes
                    // entirely.
                    if (target == null || !Classes.IsLocal(target) || !Classes.Alive(target)) break;
                    if (Classes.Of(target) == ClassId.Giant) break;
                    Character source = Classes.Find(msg.Source);
                    // The checks run in order: Giant immunity, then a shield covering the source's
                    // position, then the Lucky 25% dodge. A shielded Lucky player therefore never
                    // spends its roll.
                    if (source != null && Runtime.ShieldCovers(target, source.transform.position))
                    {
                        Runtime.Flash(Classes.DisplayName(target) + ": shield held");
                        break;
                    }
                    if (Classes.Of(target) == ClassId.Lucky && UnityEngine.Random.value < 0.25f)
                    {
                        Runtime.Flash(Classes.DisplayName(target) + ": lucky, the shove missed");
                        break;
                    }
                    Vector2 impulse = new Vector2(msg.X, msg.Y);
                    // An airborne Glider turns a push into lift, keeping 30% of the sideways force
                    // and getting a fixed 26 up. A Dwarf takes 1.8 times the force, so a shove of
                    // (20, 9) becomes (36, 16.2).
                    if (Classes.Of(target) == ClassId.Glider && !target.OnGround)
                        impulse = new Vector2(impulse.x * 0.3f, 26f);
                    if (Classes.Of(target) == ClassId.Dwarf) impulse *= 1.8f;
                    // An F above zero, as sent by Shockwave, also makes the target drop coins.
                    if (msg.F > 0f) Runtime.DropCoins(target, "the shockwave");
                    target.AddImpulse(impulse, 0.2f, false);
                    Plugin.LogVerbose("[Effect] Player " + msg.Target + " knocked away by player " + msg.Source);
                    break;
                }
                case EffectKind.Swap:
                {
                    Character target = Classes.Find(msg.Target);
                    if (target == null || !Classes.IsLocal(target) || !Classes.Alive(target)) break;
                    if (Classes.Of(target) == ClassId.Lucky && UnityEngine.Random.value < 0.25f)
                    {
                        Runtime.Flash(Classes.DisplayName(target) + ": lucky, the swap missed");
                        break;
                    }
                    // The target keeps its own z, since the message carries only x and y.
                    target.PositionCharacter(new Vector3(msg.X, msg.Y, target.transform.position.z));
                    target.ClearVelocity();
                    Plugin.LogVerbose("[Effect] Player " + msg.Target + " swapped by player " + msg.Source);
                    break;
                }
                case EffectKind.SlowMo:
                    Runtime.StartSlowMo(msg.F);
                    break;
                case EffectKind.Shield:
                    Runtime.ShowShield(msg.Source, msg.F > 0f);
                    break;
                case EffectKind.Carry:
                {
                    Character target = Classes.Find(msg.Target);
                    if (target == null || !Classes.IsLocal(target) || !Classes.Alive(target)) break;
                    if (Classes.Of(target) == ClassId.Giant) break; // too heavy to ride
                    // Carry state is written on the rider's client, where Abilities.After pins the
                    // rider above the carrier until CarriedUntil, which is now plus F.
                    PlayerState carried = Classes.State(msg.Target);
                    carried.CarriedBy = msg.Source;
                    carried.CarriedUntil = Time.time + msg.F;
                    Plugin.LogVerbose("[Effect] Player " + msg.Target + " is carried by player " + msg.Source);
                    break;
                }
                case EffectKind.Throw:
                {
                    Character target = Classes.Find(msg.Target);
                    PlayerState carried = Classes.State(msg.Target);
                    // A throw is ignored unless the target is still carried by that same sender,
                    // so a throw that arrives after the carry lapsed or was jumped off does
                    // nothing.
                    if (target == null || !Classes.IsLocal(target) || carried.CarriedBy != msg.Source) break;
                    carried.CarriedBy = 0;
                    // Armour soaks one throw: a Tank keeps its footing on the first one.
                    if (Classes.Of(target) == ClassId.Tank && !carried.TankUsed)
                    {
                        carried.TankUsed = true;
                        // The Status message carries the Cat life count in Target and F 1 for
                        // armour used, and other clients copy both values.
                        ClassNet.SendEffect(EffectKind.Status, carried.Number, carried.CatLives, Vector2.zero, 1f);
                        Runtime.Flash(Classes.DisplayName(target) + ": armour took the throw");
                        break;
                    }
                    // Coins drop before the impulse, and a Dwarf takes the throw 1.8 times harder.
                    Runtime.DropCoins(target, "the throw");
                    Vector2 impulse = new Vector2(msg.X, msg.Y);
                    if (Classes.Of(target) == ClassId.Dwarf) impulse *= 1.8f;
                    target.AddImpulse(impulse, 0.2f, false);
                    Plugin.LogVerbose("[Effect] Player " + msg.Target + " thrown by player " + msg.Source);
                    break;
                }
                case EffectKind.Steal:
                    Runtime.StealCoins(msg.Source, msg.Target);
                    break;
                case EffectKind.Fuse:
                    Runtime.ShowFuse(msg.Source, msg.F);
                    break;
                case EffectKind.Ring:
                    Runtime.ShowRing(msg.Source, new Vector2(msg.X, msg.Y), msg.F);
                    break;
                case EffectKind.Status:
                    // A Cat life or a Tank armour use, kept by the player who owns them.
                    if (!Classes.IsLocalNumber(msg.Source))
                    {
                        // The owner's own client skips this, since it already holds the values it
                        // sent.
                        PlayerState owner = Classes.State(msg.Source);
                        owner.CatLives = msg.Target;
                        owner.TankUsed = msg.F > 0f;
                    }
                    break;
                case EffectKind.Release:
                {
                    // Release is sent by a rider to its carrier, and the carrier's client clears
                    // its carry.
                    Character target = Classes.Find(msg.Target);
                    if (target != null && Classes.IsLocal(target))
                    {
                        PlayerState carried = Classes.State(msg.Target);
                        carried.CarryTarget = 0; carried.CarryingUntil = 0f;
                    }
                    break;
                }
                case EffectKind.Revenge:
                    Classes.State(msg.Source).Mark = 0;
                    break;
                case EffectKind.SlowMoEnd:
                    Runtime.StopSlowMo();
                    break;
                case EffectKind.Haunt:
                {
                    // Every client records who haunts and the unscaled time of the haunt, and
                    // shows a ghost beside the target.
                    PlayerState target = Classes.State(msg.Target);
                    target.HauntedBy = msg.Source;
                    target.HauntedAt = Time.unscaledTime;
                    Runtime.ShowAttached(msg.Target, "ghost", new Vector3(1.1f, 0.5f, 0f), 1.4f, 0.9f);
                    break;
                }
                case EffectKind.Dash:
                    Runtime.NoteDash(msg.Source, msg.X, msg.F);
                    // The dash trail is drawn 1.2 units behind the dasher and flipped for a
                    // leftward dash.
                    Runtime.ShowAttached(msg.Source, "dash", new Vector3(-1.2f * msg.X, 0f, 0f), 1.8f, msg.F, msg.X < 0f);
                    break;
                case EffectKind.Explode:
                    Runtime.Explode(msg.Source, new Vector2(msg.X, msg.Y), msg.F);
                    break;
                case EffectKind.Destroy:
                    Runtime.DestroyPiece(msg.Source, msg.Target);
                    break;
                case EffectKind.Rope:
                    Runtime.ShowRope(msg.Source, new Vector2(msg.X, msg.Y), msg.F);
                    break;
                default:
                    break;
            }
        }
    }
}
