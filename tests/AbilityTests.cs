/*
 * Drives scripted rounds for each class with an ability and checks the effect on position, speed,
 * life, pieces and the time scale printed in the output. Play is the shared path: it runs a class
 * list and a ;;-separated script through World.Play, then parses the output into one dictionary
 * per state dump, keyed by player number. The tests index that list as s[dump][player].
 */
using System.Collections.Generic;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 7: the ability button (F for player 1 on the keyboard, rotate for the pads).</summary>
    public class AbilityTests
    {
        /// <summary>
        /// Class lists are number=Class pairs joined by ;. The tests read the list in the same
        /// order as the script's state commands.
        /// </summary>
        private static List<Dictionary<int, Player>> Play(string classes, string script) { return World.States(World.Play(classes, script)); }

        [Fact]
        public void AbilityButton_DashSlamGrappleTeleportShieldShoveScreamSwap()
        {
            List<Dictionary<int, Player>> s = Play("1=Sprinter", "key F;;frames 5;;state;;frames 10;;state");
            // The third argument makes xUnit round both values to 2 decimals before comparing, so
            // the dash must give exactly 26.00. The second dump, ten frames later, only has to
            // show the speed falling off.
            Assert.Equal(26f, s[0][1].VX, 2);
            Assert.True(s[1][1].VX < 26f);

            s = Play("1=Stomper", "at 2 2 0;;at 3 10 0;;input 1 jump 1;;frames 15;;key F;;frames 20;;state");
            Assert.True(s[0][2].X > 4f);
            Assert.Equal(10f, s[0][3].X, 2);

            s = Play("2=Grappler", "at 2 20 0;;block 26 6 2 2;;input 2 right 1;;input 2 up 1;;input 2 rotate 1;;frames 2;;input 2 rotate 0;;frames 20;;state");
            Assert.True(s[0][2].X > 24f && s[0][2].Y > 4f);

            // F is pressed at x 3, and the player is then moved to 10. After the second F, both
            // dumps expect x 3 again, the second even after ten frames of holding right.
            s = Play("1=Teleporter", "at 1 3 0;;key F;;at 1 10 0;;frames 2;;key F;;state;;input 1 right 1;;frames 10;;state");
            Assert.Equal(3f, s[0][1].X, 2);
            Assert.Equal(3f, s[1][1].X, 2);

            s = Play("1=Shield", "hold F;;input 1 right 1;;input 2 right 1;;frames 30;;state");
            Assert.Equal(0.45f, s[0][1].VX, 2);

            s = Play("1=Shover;3=Screamer", "at 2 1.5 0;;at 3 -4 0;;key F;;frames 10;;state;;at 1 -2 0;;at 2 -6 0;;input 3 rotate 1;;frames 10;;state");
            // In the first dump, player 2 is pushed right faster than 15 and player 1 ends left of
            // 0. Player 3, behind at -4, is untouched. In the second dump, the players on either
            // side of the Screamer move away from it.
            Assert.True(s[0][2].VX > 15f && s[0][1].X < 0f && s[0][3].X == -4f);
            Assert.True(s[1][1].VX > 10f && s[1][2].VX < -10f);

            s = Play("1=Swapper", "at 2 5 0;;at 3 -4 0;;kill 3 Spikes;;key F;;frames 2;;state");
            // Player 3 is dead before the swap, so the Swapper must trade places with player 2 at
            // 5, which leaves player 2 at 0.
            Assert.Equal(5f, s[0][1].X, 2);
            Assert.Equal(0f, s[0][2].X, 2);
        }

        [Fact]
        public void AbilityButton_SlowMotionCarryExplodeWreckHaunt()
        {
            string output = World.Play("1=SlowMo;3=Screamer", "key F;;frames 2;;state;;frames 140;;state;;frames 20;;state;;"
                + "phase RESULTS;;frames 1;;phase PICK;;frames 1;;phase PLAY;;frames 1;;key F;;frames 30;;state;;input 3 rotate 1;;frames 5;;state");
            List<Dictionary<int, Player>> s = World.States(output);
            // Chunk 0 of Split("time ") is the text before the first marker, so indices 1 to 5
            // walk the dumps in order. They show the time scale slowed, still slowed after 140
            // frames, back to 1.00, slowed in the next round, and normal again once it is cut
            // short.
            Assert.Contains("timescale 0.50", output.Split("time ")[1]);
            Assert.Contains("timescale 0.50", output.Split("time ")[2]);
            Assert.Contains("timescale 1.00", output.Split("time ")[3]);
            Assert.Contains("timescale 0.50", output.Split("time ")[4]);
            Assert.Contains("Slow motion cut short", output);
            Assert.Contains("timescale 1.00", output.Split("time ")[5]);

            s = Play("1=Carrier", "at 2 1.2 0;;key F;;frames 10;;state;;input 1 right 1;;frames 20;;state;;key F;;frames 5;;state");
            Assert.Equal(1.25f, s[0][2].Y, 2);
            Assert.Equal(5.4f, s[1][1].VX, 2);
            Assert.True(s[2][2].VX > 20f);

            s = Play("1=Demolitionist", "at 2 3 0;;at 3 4 0;;key F;;frames 80;;state;;frames 15;;state");
            Assert.Equal("alive", s[0][1].Alive);
            Assert.Equal("dead", s[1][1].Alive);
            Assert.Equal("dead", s[1][2].Alive);
            Assert.Equal("alive", s[1][3].Alive);

            // Both blocks are owned by player 2, and F is pressed in two rounds, the second time
            // after moving to x 8. The output must then hold no piece 1 line and exactly two
            // shown-yes lines for piece 2.
            output = World.Play("1=Wrecker", "block 2 0.5 1 1 2;;block 9 0.5 1 1 2;;key F;;frames 5;;state;;phase RESULTS;;frames 1;;phase PICK;;frames 1;;phase PLAY;;frames 1;;at 1 8 0;;key F;;frames 5;;state");
            Assert.DoesNotContain("piece 1 ", output);
            Assert.Equal(2, World.Count(output, "piece 2 Block owner 2 shown yes"));

            s = Play("1=Ghost", "at 2 3 0;;at 3 -8 0;;key F;;frames 3;;state;;kill 1 Spikes;;frames 3;;key F;;frames 5;;state");
            Assert.Equal(3f, s[0][2].X, 2);
            Assert.True(s[1][2].VX > 20f || s[1][2].VX < -20f);
        }

        [Fact]
        public void Abilities_OnlyInPickAndPlay_AndFreeOfCooldownsInTheLobby()
        {
            World world = new World("[General];;SelectAtStart = false;;SavedClasses = 1=Sprinter");
            string output = world.Run(World.ThreeLocals + "frames 10;;key F;;frames 3;;state;;frames 30;;key F;;frames 3;;state;;frames 60;;match;;frames 3;;phase PLACE;;frames 3;;key F;;frames 3;;state");
            List<Dictionary<int, Player>> s = World.States(output);
            // Two dashes 33 frames apart both reach 26, so there is no cooldown in the lobby.
            // After the match starts and PLACE begins, F leaves the speed at 0.
            Assert.Equal(26f, s[0][1].VX, 2);
            Assert.Equal(26f, s[1][1].VX, 2);
            Assert.Equal(0f, s[2][1].VX, 2);
        }

        [Fact]
        public void Cooldowns_AndOnceARound_HoldUntilTheNextRound()
        {
            List<Dictionary<int, Player>> s = Play("1=Sprinter;3=Swapper", "frames 20;;key F;;frames 30;;key F;;frames 3;;state;;frames 120;;key F;;frames 3;;state;;"
                + "at 2 5 0;;input 3 rotate 1;;frames 2;;input 3 rotate 0;;frames 2;;at 3 -5 0;;input 3 rotate 1;;frames 2;;state;;input 3 rotate 0;;phase RESULTS;;phase PICK;;frames 2;;input 3 rotate 1;;frames 2;;state");
            Assert.True(s[0][1].VX < 26f);
            Assert.Equal(26f, s[1][1].VX, 2);
            // A second swap in the same round does nothing, so player 3 stays at -5. After RESULTS
            // and PICK start a new round, the swap works again.
            Assert.Equal(-5f, s[2][3].X, 2);
            Assert.NotEqual(-5f, s[3][3].X);
        }

        [Fact]
        public void Shield_BlocksAPushFromTheFrontOnly_AndAGiantCannotBeShovedOrCarried()
        {
            // Player 2 turns left to face the Shover before raising its shield, so the push leaves
            // it within 1 of standing still. The next run skips the turn and expects a push past
            // 15.
            List<Dictionary<int, Player>> s = Play("1=Shover;2=Shield", "at 2 1.5 0;;input 2 left 1;;frames 2;;input 2 left 0;;input 2 rotate 1;;frames 3;;key F;;frames 3;;state");
            Assert.InRange(s[0][2].VX, -1f, 1f);
            s = Play("1=Shover;2=Shield", "at 2 1.5 0;;input 2 rotate 1;;frames 3;;key F;;frames 3;;state");
            Assert.True(s[0][2].VX > 15f);

            s = Play("1=Shover;2=Giant", "frames 10;;at 2 1.5 0;;key F;;frames 3;;state");
            Assert.Equal(0f, s[0][2].VX, 2);
            s = Play("1=Carrier;2=Giant", "frames 10;;at 2 1.2 0;;key F;;frames 10;;state");
            Assert.Equal(0f, s[0][2].Y, 2);
        }
    }
}
