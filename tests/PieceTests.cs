using System.Collections.Generic;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 10: pieces and coins.</summary>
    public class PieceTests
    {
        [Fact]
        public void PiecesAndCoins_ArchitectHoarderTrapperThiefAndDrops()
        {
            // Places pieces, traps and coins for the piece and coin classes. It checks the printed
            // piece lines, trap speeds, coin counts and carriers. Here, piece 1 is placed for
            // player 1, the Architect, and is printed indestructible, while player 2's piece is
            // not.
            string output = World.Play("1=Architect;2=Hoarder;3=Hoarder", "block 5 0.5 1 1 1;;block 7 0.5 1 1 2;;partybox 5;;state");
            Assert.Contains("piece 1 Block owner 1 shown yes indestructible yes", output);
            Assert.Contains("piece 2 Block owner 2 shown yes indestructible no", output);
            Assert.Contains("Party box: 7 piece(s)", output);

            output = World.Play("1=Trapper", "at 2 -10 0;;at 3 -20 0;;trap shot 2 1;;trap shot 3 2;;frames 10;;state");
            Assert.Contains("speed 15.60", output);
            Assert.Contains("speed 12.00", output);

            // The Thief and the Treasure Hunter pick no coin up; the Thief takes a carried one by touch.
            output = World.Play("1=Thief;3=TreasureHunter", "at 2 5 0;;at 3 10 0;;coin 1;;coin 2;;coin 3;;frames 3;;state;;at 1 5.5 0;;frames 10;;state");
            List<Dictionary<int, Player>> s = World.States(output);
            // Coins are listed for players 1 to 3. At first only player 2 holds one; after moving
            // to 5.5, player 1 has taken it.
            Assert.Equal(new[] { 0, 1, 0 }, new[] { s[0][1].Coins, s[0][2].Coins, s[0][3].Coins });
            Assert.Equal(new[] { 1, 0 }, new[] { s[1][1].Coins, s[1][2].Coins });
            Assert.Contains("coin 2 at (5.50, 2.20) carrier 1", output);

            // A shockwave or a throw drops what a player carries; a Hoarder keeps it.
            output = World.Play("1=Screamer;3=Hoarder", "at 2 2 0;;at 3 -2 0;;coin 2;;coin 3;;frames 3;;key F;;frames 3;;state");
            Assert.Contains("B (Horse) dropped 1 coin(s) in the shockwave", output);
            Assert.Contains("carrier 0", output);
            Assert.Contains("carrier 3", output);
            // The Carrier's second F throws player 2, and player 2's coin is left with no carrier.
            output = World.Play("1=Carrier", "at 2 1.2 0;;coin 2;;frames 3;;key F;;frames 10;;key F;;frames 3;;state");
            Assert.Contains("B (Horse) dropped 1 coin(s) in the throw", output);
            Assert.Contains("carrier 0", output);
        }
    }
}
