using System.Collections.Generic;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 6: classes that change how a player moves. Player 2 is the plain animal beside them.</summary>
    public class MovementTests
    {
        [Fact]
        public void MovementClasses_ChangeFallJumpWallRunAndSize()
        {
            // Glider holding jump in the air, against a plain fall.
            Dictionary<int, Player> p = World.LastState(World.Play("1=Glider", "at 1 0 10;;at 2 5 10;;input 1 jump 1;;input 2 jump 1;;frames 30;;state"));
            Assert.Equal(-3.5f, p[1].VY, 2);
            Assert.True(p[2].VY < -5f);

            // Climber against a wall does not slide; Tank neither slides nor wall-jumps.
            string walls = "block 1 5 1 10;;block 6 5 1 10;;block 11 5 1 10;;at 1 0 6;;at 2 5 6;;at 3 10 6;;input 1 right 1;;input 2 right 1;;input 3 right 1;;frames 30;;state;;"
                + "input 2 jump 1;;input 3 jump 1;;frames 3;;state";
            List<Dictionary<int, Player>> s = World.States(World.Play("1=Climber;3=Tank", walls));
            Assert.Equal(0f, s[0][1].VY, 2);
            Assert.Equal(-2f, s[0][2].VY, 2);
            Assert.True(s[0][3].Y < 1f);
            Assert.True(s[1][2].VY > 10f);
            Assert.True(s[1][3].VY <= 0f);

            // Hopper jumps again in the air.
            p = World.LastState(World.Play("1=Hopper", "input 1 jump 1;;input 2 jump 1;;frames 10;;input 1 jump 0;;input 2 jump 0;;frames 2;;input 1 jump 1;;input 2 jump 1;;frames 2;;state"));
            Assert.True(p[1].VY > 14f);
            Assert.True(p[2].VY < 8f);

            // Dwarf and Giant: size and jump height; the dwarf is capped to 0.9 of a body 1.8 high.
            p = World.LastState(World.Play("1=Dwarf;3=Giant", "frames 10;;input 1 jump 1;;input 2 jump 1;;input 3 jump 1;;frames 20;;state"));
            Assert.Equal(0.5f, p[1].Scale, 2);
            Assert.Equal(1.3f, p[3].Scale, 2);
            Assert.True(p[1].Y < p[2].Y && p[2].Y < p[3].Y);

            // Slider accelerates slower; Grappler runs slower.
            s = World.States(World.Play("1=Slider;3=Grappler", "input 1 right 1;;input 2 right 1;;input 3 right 1;;frames 6;;state;;frames 60;;state"));
            Assert.Equal(3.6f, s[0][1].VX, 2);
            Assert.Equal(8.1f, s[1][3].VX, 2);
            // Ice holds the plain animal back from its 6.0; the Slider runs as on plain ground.
            p = World.LastState(World.Play("1=Slider", "block 0 0.5 40 1 0 ice;;at 1 0 1;;at 2 5 1;;frames 10;;input 1 right 1;;input 2 right 1;;frames 6;;state"));
            Assert.Equal(3.6f, p[1].VX, 2);
            Assert.True(p[2].VX < 6f);
        }

        [Fact]
        public void Lucky_HasLeftAndRightSwappedForThreeSecondsOnceARound()
        {
            string output = World.Play("1=Lucky", "input 1 right 1;;" + string.Concat(System.Linq.Enumerable.Repeat("frames 30;;state;;", 50)));
            Assert.Equal(1, World.Count(output, "A (Chicken): bad luck, left and right are swapped"));
            List<Dictionary<int, Player>> s = World.States(output);
            int backwards = s.FindAll(x => x[1].VX < 0f).Count;
            Assert.InRange(backwards, 5, 6);
        }

        [Fact]
        public void StickyTrail_SlowsOthers_NotItsOwnerASliderOrAFireproof()
        {
            string script = "input 1 right 1;;frames 60;;input 1 right 0;;frames 30;;at 2 1 0;;at 3 2 0;;input 2 right 1;;input 3 right 1;;frames 20;;state";
            Dictionary<int, Player> p = World.LastState(World.Play("1=Sticky;3=Fireproof", script));
            Assert.Equal(3.6f, p[2].VX, 2);
            Assert.Equal(8.28f, p[3].VX, 2);
            p = World.LastState(World.Play("1=Sticky;2=Slider", script));
            Assert.True(p[2].VX > 3.6f);
            Assert.Equal(3.6f, p[3].VX, 2);
        }
    }
}
