using System.Collections.Generic;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 9: classes that change the points. Totals count from RESULTS; a goal is worth 2, the rest 1.</summary>
    public class PointTests
    {
        [Fact]
        public void Points_AvengerTrapperDemolitionistCatUnderdogTreasureAndGhost()
        {
            // The Avenger marks its killer, gets nothing for another kill, and a bonus for the mark.
            Dictionary<int, Player> p = World.LastState(World.Play("1=Avenger", "kill 1 Spikes 2;;frames 3;;kill 3 Saw 1;;frames 2;;" + World.NextRound + "kill 2 Saw 1;;frames 2;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(2, p[1].Points);

            // A Trapper in its own trap loses a point, and never goes below zero.
            p = World.LastState(World.Play("1=Trapper", "kill 2 Saw 1;;frames 2;;" + World.NextRound + "kill 1 Saw 1;;frames 2;;state;;" + World.NextRound + "kill 1 Saw 1;;frames 2;;state"));
            Assert.Equal(0, p[1].Points);
            Assert.Equal(0, World.States(World.Play("1=Trapper", "kill 2 Saw 1;;frames 2;;" + World.NextRound + "kill 1 Saw 1;;frames 2;;state"))[0][1].Points);

            // A Demolitionist's trap kill gives nothing; its bomb does.
            p = World.LastState(World.Play("1=Demolitionist", "kill 2 Saw 1;;frames 2;;" + World.NextRound + "at 2 20 0;;at 3 2 0;;key F;;frames 100;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(1, p[1].Points);

            // A Cat never gets the first finisher's point; the next one does not either.
            p = World.LastState(World.Play("1=Cat", "goal 1;;goal 2;;frames 2;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(2, p[1].Points);
            Assert.Equal(2, p[2].Points);

            // An Underdog in last place gets one more at the goal; leading, no first finisher's point.
            p = World.LastState(World.Play("1=Underdog", "kill 3 Saw 2;;frames 2;;" + World.NextRound + "goal 1;;frames 2;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(4, p[1].Points);
            p = World.LastState(World.Play("1=Underdog", "kill 3 Saw 1;;frames 2;;" + World.NextRound + "goal 1;;frames 2;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(3, p[1].Points);

            // The treasure on a placed piece: carried home it is worth a point, dying loses it.
            string treasure = "block 5 0.5 1 1 2;;" + World.NextRound + "at 1 5 1;;frames 10;;";
            p = World.LastState(World.Play("1=TreasureHunter", treasure + "goal 1;;frames 10;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(4, p[1].Points);
            string output = World.Play("1=TreasureHunter", treasure + "kill 1 Saw;;frames 10;;state");
            Assert.Contains("A (Chicken) lost the treasure", output);

            // A Ghost that haunts its killer scores.
            p = World.LastState(World.Play("1=Ghost", "at 2 3 0;;at 3 -8 0;;kill 1 Spikes 2;;frames 3;;key F;;frames 5;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(1, p[1].Points);
        }

        [Fact]
        public void Trapper_TwoDeathsWithinHalfASecondCostOnePoint()
        {
            List<Dictionary<int, Player>> s = World.States(World.Play("1=Trapper", "kill 2 Saw 1;;kill 3 Saw 1;;frames 2;;" + World.NextRound
                + "kill 1 Saw 1;;kill 1 Saw 1 force;;frames 2;;state;;frames 60;;kill 1 Saw 1 force;;frames 2;;state"));
            Assert.Equal(1, s[0][1].Points);
            Assert.Equal(0, s[1][1].Points);
        }

        [Fact]
        public void Gambler_WinsWhenTheBetFinishesFirst()
        {
            World world = new World("[General];;SelectAtStart = false");
            string bet = World.ThreeLocals + "key F6;;" + World.Pick(ClassId.Gambler) + "mouse 780 782;;frames 1;;click;;key F6;;match;;frames 3;;phase PLAY;;frames 3;;";
            Assert.Equal(1, World.LastState(world.Run(bet + "goal 2;;frames 10;;phase RESULTS;;frames 1;;state"))[1].Points);
            Assert.Equal(0, World.LastState(world.Run(bet + "goal 3;;frames 10;;goal 2;;frames 10;;phase RESULTS;;frames 1;;state"))[1].Points);
        }

        [Fact]
        public void LastPlaceAndLead_NeedAnotherTotalAndCountOnlyStrictly()
        {
            // All equal: an Underdog is neither last nor leading, so it gets the first finisher's point and no bonus.
            Dictionary<int, Player> p = World.LastState(World.Play("1=Underdog", "goal 1;;frames 2;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(3, p[1].Points);
            // Tied for the lead is no lead.
            p = World.LastState(World.Play("1=Underdog", "kill 3 Saw 1;;kill 2 Saw 3 force;;frames 2;;" + World.NextRound + "goal 1;;frames 2;;phase RESULTS;;frames 1;;state"));
            Assert.Equal(4, p[1].Points);
        }
    }
}
