/*
 * Enumerations of the player classes and the kinds of network effect used across the class mod.
 */
namespace UCHClasses
{
    internal enum ClassId { None, Sprinter, Glider, Climber, Hopper, Stomper, Grappler, Dwarf, Giant, Slider, Teleporter,
        Tank, Cat, Fireproof, Shield, Shover, Screamer, Swapper, Sticky, SlowMo, Avenger, Underdog,
        Stealth, Carrier, Thief, Doppelganger, Ghost, Architect, Demolitionist, Trapper, Hoarder, Copycat, Wrecker, TreasureHunter, Gambler, Lucky }

    internal enum EffectKind
    {
        /// <summary>
        /// Push starts at 1, so the default value 0 matches no effect kind.
        /// </summary>
        Push = 1, Swap, SlowMo, Shield, Rope, Carry, Throw, Steal, Fuse, Explode, Destroy, Ring, Haunt, Dash, Status, Release, Revenge, SlowMoEnd
    }
}
