/*
 * Checks what a new round sets up for three local players: a Copycat takes the class of the other
 * classed player, a Doppelganger's look shifts each round, and a TreasureHunter's treasure is laid
 * on a placed piece.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 11: what every PICK sets up.</summary>
    public class RoundTests
    {
        [Fact]
        public void EachRound_CopycatCopiesDoppelgangerDisguisesAndTheTreasureIsLaid()
        {
            // The three state prints come from the first round, the round after NextRound and the
            // RESULTS phase, in that order.
            string output = World.Play("1=Copycat;2=Doppelganger", "frames 2;;screen;;state;;" + World.NextRound + "frames 2;;state;;phase RESULTS;;frames 2;;state");
            // One copy line appears per round the script runs through, so two here.
            Assert.Equal(2, World.Count(output, "[Class] A (Chicken) copies Doppelganger"));
            Assert.Contains("\"A (Chicken): Copycat as Doppelganger\"", output);
            List<Dictionary<int, Player>> s = World.States(output);
            // The look follows the round and the numbers only: the others by number, at (round + number) % count.
            Assert.Equal(new[] { "HORSE", "SHEEP" }, new[] { s[0][1].Look, s[0][2].Look });
            // From one print to the next, each look moves one step along chicken, horse, sheep and
            // wraps back to chicken.
            Assert.Equal(new[] { "SHEEP", "CHICKEN" }, new[] { s[1][1].Look, s[1][2].Look });
            Assert.Equal(new[] { "CHICKEN", "HORSE" }, new[] { s[2][1].Look, s[2][2].Look });

            // Nobody else with a class: the Copycat has none.
            Assert.Contains("A (Chicken) copies No class", World.Play("1=Copycat", "frames 2"));

            // Player 2 holds right through 45 prints of 30 frames each, so its Lucky swap should
            // show exactly once.
            output = World.Play("1=TreasureHunter;2=Lucky", "block 5 0.5 1 1 2;;block 9 0.5 1 1;;" + World.NextRound + "at 1 5 1;;input 2 right 1;;"
                + string.Concat(Enumerable.Repeat("frames 30;;state;;", 45)));
            Assert.Contains("[Class] Treasure for player 1 at (5.00, 1.90, 0.00)", output);
            // Player 1 was moved onto the piece at x 5, where the treasure lies.
            Assert.Contains("A (Chicken) found the treasure", output);
            Assert.Equal(1, World.Count(output, "B (Horse): bad luck, left and right are swapped"));
        }
    }
}
