/*
 * Runs trap and kill scripts against classes meant to survive them. It checks the alive or dead
 * field of state dumps and the log lines for lost lives, luck and a broken shield.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 8: classes that keep a player alive.</summary>
    public class DeathTests
    {
        /// <summary>
        /// Reads player 1's Alive text from the final dump only, so earlier deaths or revivals are
        /// not seen.
        /// </summary>
        private static string Alive(string output) { return World.States(output).Last()[1].Alive; }

        [Fact]
        public void Deaths_ShieldFireproofTankLuckyAndCatSurviveAsTheirTextsSay()
        {
            // Each of the four trap kinds runs in its own World with the shield already raised.
            foreach (string trap in new[] { "punch", "plant", "puck", "shot" })
                Assert.Equal("alive", Alive(World.Play("1=Shield", "hold F;;frames 3;;trap " + trap + " 1 2;;frames 20;;state")));
            Assert.Equal("alive", Alive(World.Play("1=Fireproof", "kill 1 Spikes 2;;frames 3;;" + World.NextRound + "kill 1 Spikes 2;;frames 30;;kill 1 ClassBomb 2;;frames 2;;state")));
            Assert.Equal("alive", Alive(World.Play("1=Tank", "kill 1 Saw 2;;frames 2;;state")));
            string cat = World.Play("1=Cat", "kill 1 Saw 2;;frames 200;;kill 1 Saw 2;;frames 200;;" + World.NextRound + "kill 1 Saw 2;;frames 200;;state;;kill 1 Saw 2;;state");
            Assert.Contains("A (Chicken): lost a life to Saw, 0 left", cat);
            Assert.Equal("alive", World.States(cat)[0][1].Alive);
            Assert.Equal("dead", Alive(cat));
            // Eighty rounds of the same Saw kill. The range of 8 to 35 lucky misses leaves room
            // for chance while still failing a class that never or always dodges.
            string lucky = World.Play("1=Lucky", string.Concat(Enumerable.Repeat("kill 1 Saw 2;;frames 60;;" + World.NextRound, 80)));
            Assert.InRange(World.Count(lucky, "lucky, Saw missed"), 8, 35);
        }

        [Fact]
        public void Shield_OnlyCoversTheSideItFaces_AndATrappersShotBreaksIt()
        {
            // Turning left for one frame makes the shield face away from the trap, so every run
            // here ends dead. The third run never raises the shield at all.
            string turnLeft = "input 1 left 1;;frames 1;;input 1 left 0;;";
            Assert.Equal("dead", Alive(World.Play("1=Shield", turnLeft + "hold F;;frames 3;;trap punch 1 2;;frames 20;;state")));
            Assert.Equal("dead", Alive(World.Play("1=Shield", turnLeft + "hold F;;frames 3;;trap shot 1 2;;frames 20;;state")));
            Assert.Equal("dead", Alive(World.Play("1=Shield", "trap punch 1 2;;frames 20;;state")));
            string output = World.Play("1=Shield;2=Trapper", "hold F;;frames 3;;trap shot 1 2;;frames 20;;state");
            Assert.Contains("A (Chicken): the Trapper's shot broke the shield", output);
            Assert.Equal("dead", Alive(output));
        }

        [Fact]
        public void Tank_TakesOneHitARound_AndCausesThatAlwaysKillOrAForcedKillGoThrough()
        {
            // In the first dump, player 1 dies to a second Saw 120 frames after the first, player
            // 2 to Falling, and player 3 to a forced kill. After the new round, player 1 survives
            // a Saw again.
            List<Dictionary<int, Player>> s = World.States(World.Play("1=Tank;2=Tank;3=Cat", "kill 1 Saw 2;;frames 120;;kill 1 Saw 2;;kill 2 Falling;;kill 3 Saw 1 force;;frames 2;;state;;"
                + "phase RESULTS;;frames 1;;phase PICK;;frames 2;;kill 1 Saw 2;;frames 2;;state"));
            Assert.Equal("dead", s[0][1].Alive);
            Assert.Equal("dead", s[0][2].Alive);
            Assert.Equal("dead", s[0][3].Alive);
            Assert.Equal("alive", s[1][1].Alive);
        }
    }
}
