/*
 * These tests drive the example program through World, which runs a script of player, key, pad,
 * mouse and frame commands and returns its output. Each test then checks the printed screens, the
 * "[Class]" log lines, the "state" prints or the written config file. The tests cover the class
 * sheet, the Gambler's bet button, the match start, saved choices and the in-run HUD.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UCHClasses.Tests
{
    public class SheetTests
    {
        /// <summary>
        /// Two local players, on keyboard and pad, plus one remote player. Each entry ends in ";;",
        /// which World turns into a newline, so any script can follow this string directly.
        /// </summary>
        private const string Players = "player 1 local keyboard chicken Anna;;player 2 local pad horse Ben;;player 3 remote sheep Cleo;;";

        [Fact]
        public void LobbySheet_OpensPicksWithMouseAndPadDescribesListsAndCloses()
        {
            // World.Pick places the mouse on a 4-column grid: x = 516 + (i % 4) * 296 and y = 354
            // + (i / 4) * 36. For the class at index 5, that is (812, 390).
            string output = new World().Run(Players + "key F6;;screen;;" + World.Pick(ClassId.Sprinter)
                + "pad 2 jump;;frames 1;;screen;;mouse 468 782;;frames 1;;click;;frames 1;;screen;;key F6;;screen;;key F6;;frames 1;;screen");
            // Cutting the output at each "gl " gives one piece per printed screen. The pieces are
            // read in the order of the script's screen commands.
            string[] frames = output.Split("gl ");
            Assert.Contains("\"CLASSES\"", frames[0]);
            Assert.Contains("\"Chicken: No class\"", frames[0]);
            Assert.Contains("\"Horse: No class\"", frames[0]);
            // Counts how many classes in ClassDefs.All appear on the sheet as a font-drawn name.
            // Exactly 36 must match.
            Assert.Equal(36, ClassDefs.All.Count(c => frames[0].Contains("\"" + c.Name + "\" font")));
            Assert.Contains("\"Stick or mouse moves your pointer, jump or click picks.  Ability button in the run: F or R1.\"", frames[0]);
            // The remote player is listed by name and look. Local players are listed by look only.
            Assert.Contains("\"Cleo (Sheep): No class\"", frames[0]);
            // The pad's pointer starts over Stealth, the mouse was moved last, onto Sprinter.
            Assert.Contains("\"Chicken: Sprinter\"", frames[1]);
            Assert.Contains("\"Horse: Stealth\"", frames[1]);
            Assert.Contains("\"SPRINTER  (uses the ability button)\\nShort dash in the direction you hold.\\nDrawback: Accelerates slower.\"", frames[1]);
            Assert.Contains("[Class] Ben (Horse) is now Stealth", output);
            Assert.Contains("\"CLOSE\"", frames[1]);
            // The click at 468 782 hit CLOSE, so the third screen has no sheet. The next two F6
            // presses open the sheet and then close it again.
            Assert.DoesNotContain("CLASSES", frames[2]);
            Assert.Contains("\"CLASSES\"", frames[3]);
            Assert.DoesNotContain("CLASSES", frames[4]);
        }

        [Fact]
        public void GamblerBet_AppearsWithTheGamblerAndCyclesThroughTheOthers()
        {
            // Picking Gambler adds a bet button at 780 782.
            string output = new World().Run(Players + "key F6;;screen;;" + World.Pick(ClassId.Gambler)
                + "frames 1;;screen;;mouse 780 782;;frames 1;;click;;frames 1;;screen;;click;;frames 1;;screen;;click;;frames 1;;screen");
            string[] frames = output.Split("gl ");
            Assert.DoesNotContain("Bet on:", frames[0]);
            // Each click moves the bet to the next other player: nobody, then Ben, then Cleo, then
            // back to Ben. The Gambler herself and "nobody" are skipped on the way round.
            Assert.Contains("\"Bet on: nobody\"", frames[1]);
            Assert.Contains("\"Bet on: Ben (Horse)\"", frames[2]);
            Assert.Contains("\"Bet on: Cleo (Sheep)\"", frames[3]);
            Assert.Contains("\"Bet on: Ben (Horse)\"", frames[4]);
        }

        [Fact]
        public void MatchStart_WaitsForEveryoneReady_OrForTheTime()
        {
            string two = "player 1 local keyboard chicken Anna;;player 2 local pad horse Ben;;match;;frames 5;;screen;;";
            // Ben's pad pointer is held left for 34 frames and down for 15 before the jump. This
            // lands it on READY, so the match can leave STARTUP once both players are ready.
            string output = new World().Run(two + "mouse 468 782;;frames 1;;click;;frames 5;;screen;;state;;"
                + "pad 2 left 1;;frames 34;;pad 2 left 0;;pad 2 down 1;;frames 15;;pad 2 down 0;;pad 2 jump;;frames 3;;state");
            string[] frames = output.Split("gl ");
            Assert.Contains("\"CHOOSE YOUR CLASS\"", frames[0]);
            Assert.Contains("\"The match starts when everyone is ready, or in 60 s\"", frames[0]);
            Assert.Contains("\"READY\"", frames[0]);
            Assert.Contains("\"Chicken: No class  (ready)\"", frames[1]);
            Assert.Contains("phase STARTUP", frames[2]);
            Assert.Contains("[Class] Ben (Horse) is ready as No class", output);
            Assert.EndsWith("phase PICK", output.Split("time ").Last().Split('\n')[0]);

            // SelectTime = 5 lets the phase go from STARTUP to PICK with nobody ready. The state
            // is still STARTUP after 240 frames and is PICK 70 frames later.
            output = new World("[General];;SelectTime = 5").Run(two + "frames 240;;state;;frames 70;;state");
            string[] states = output.Split("time ");
            Assert.Contains("phase STARTUP", states[1]);
            Assert.Contains("phase PICK", states[2]);
        }

        [Fact]
        public void SavedChoice_IsWrittenPerSeatAndRestored_BadEntriesDropped()
        {
            // The entry for seat 1 names an unknown class and "x" is not a seat, so both are
            // dropped. Only 2=Glider survives.
            World world = new World("[General];;SavedClasses = 1=Bogus;x=Tank;2=Glider");
            string output = world.Run(Players + "frames 10;;screen;;key F6;;" + World.Pick(ClassId.Sprinter));
            Assert.DoesNotContain("Anna (Chicken):", output);
            Assert.Contains("\"Ben (Horse): Glider\"", output);
            // The kept entry stays first in the file, and the new pick for seat 1 is appended
            // after it.
            Assert.Contains("SavedClasses = 2=Glider;1=Sprinter\n", File.ReadAllText(world.ConfigFile));

            output = world.Run(Players + "frames 10;;screen");
            Assert.Contains("\"Anna (Chicken): Sprinter  (ready)\"", output);
        }

        [Fact]
        public void Hud_ShowsEachLocalClassWithItsStateAndTheFlash_NothingWhenOff()
        {
            // SelectAtStart = false skips the sheet, so the match runs straight on the saved
            // classes.
            string config = "[General];;SavedClasses = 1=SlowMo;2=Tank;;SelectAtStart = false";
            string script = Players + "match;;frames 3;;phase PLAY;;frames 3;;screen;;key F;;frames 3;;screen";
            string[] frames = new World(config).Run(script).Split("gl ");
            Assert.Contains("\"Anna (Chicken): Slow Motion  (ready)\"", frames[0]);
            Assert.Contains("\"Ben (Horse): Tank  (armour up)\"", frames[0]);
            // Only local players get a HUD line, so the remote player Cleo never shows.
            Assert.DoesNotContain("Cleo", frames[0]);
            Assert.Contains("\"Anna (Chicken): Slow Motion  (used)\"", frames[1]);
            Assert.Contains("\"Slow motion\"", frames[1]);

            // With ShowHud off, no label at all may be drawn.
            string output = new World(config + ";;ShowHud = false").Run(script);
            Assert.DoesNotContain("label", output);
        }
    }
}
