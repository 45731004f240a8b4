/*
 * Starts two game processes on one lobby and port, one hosting and one joining, each with its own
 * config and script. Both outputs are read after the processes finish. The checks cover the
 * version and sync log lines, class names shown across the link, effects reaching the other side,
 * the fall back to local classes, and how another player's Stealth pieces are shown to a Wrecker.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running beside any other. The process
    /// pairs here and the static server in NetRuleTests therefore never overlap.
    /// </summary>
    [CollectionDefinition("Online", DisableParallelization = true)]
    public class OnlineCollection { }

    /// <summary>Job 12: two examples on this machine, one hosting and one joining, over the stand-ins' loopback.</summary>
    [Collection("Online")]
    public class OnlineTests
    {
        [Fact]
        public void Online_VersionInTheLobby_ChoicesReadyAndEffectsPassBetweenHostAndClient()
        {
            int port = World.FreePort();
            string lobby = World.Lobby();
            // Both processes run at once. The host's player 1 is a Shover and the client's player
            // 2 is SlowMo, and each script presses F later in PLAY.
            Process host = new World("[General];;SavedClasses = 1=Shover").Start("player 1 local keyboard chicken Host;;player 2 remote horse Client;;host " + port
                + ";;frames 480;;key F6;;frames 1;;screen;;key F6;;match;;frames 180;;screen;;mouse 468 782;;frames 1;;click;;frames 5;;phase PLAY;;at 2 1.5 0;;frames 60;;key F;;frames 150;;state", lobby, "100", "Hoster");
            Process client = new World("[General];;SavedClasses = 1=SlowMo").Start("player 1 remote chicken Host;;player 2 local keyboard horse Client;;join " + port
                + ";;frames 480;;key F6;;frames 1;;screen;;key F6;;match;;frames 30;;mouse 468 782;;frames 1;;click;;frames 120;;phase PLAY;;at 2 1.5 0;;frames 150;;state;;key F;;frames 30;;state;;frames 150", lobby, "200", "Joiner");
            string hostOut = World.Finish(host), clientOut = World.Finish(client);
            foreach (string output in new[] { hostOut, clientOut })
            {
                Assert.Contains("[Net] Reported version 0.5.3 in the Steam lobby", output);
                Assert.Contains("[Net] Classes: synced with all players", output);
            }
            Assert.Contains("\"Client (Horse): Slow Motion\"", hostOut);
            Assert.Contains("\"Client (Horse): Slow Motion (ready)\"", hostOut);
            Assert.Contains("\"Host (Chicken): Shover\"", clientOut);
            // The client sees player 2 pushed past x 3 by the host's shove. The last dump on both
            // sides shows the client's slow motion at 0.50.
            Assert.True(World.States(clientOut)[0][2].X > 3f);
            Assert.Contains("timescale 0.50", clientOut.Split("time ").Last());
            Assert.Contains("timescale 0.50", hostOut.Split("time ").Last());
        }

        [Fact]
        public void Online_AMemberWithoutTheModTurnsClassesOff_AndSyncOffSendsNothing()
        {
            int port = World.FreePort();
            string lobby = World.Lobby();
            Process host = new World("[General];;SavedClasses = 1=Tank").Start("player 1 local keyboard chicken Host;;player 2 remote horse Client;;host " + port
                + ";;frames 240;;key F6;;frames 1;;screen", lobby, "100", "Hoster");
            // The client runs with the mod disabled, so the host must fall back to local classes
            // and never draw the class menu.
            Process client = new World("[General];;Enabled = false").Start("player 1 remote chicken Host;;player 2 local keyboard horse Bare;;join " + port + ";;frames 240", lobby, "300", "Bare");
            string hostOut = World.Finish(host);
            World.Finish(client);
            Assert.Contains("[Net] Classes: local ('Bare' does not have the mod)", hostOut);
            Assert.DoesNotContain("CLASSES", hostOut);

            port = World.FreePort();
            lobby = World.Lobby();
            // Sync is off on the host. The host logs that, the client logs the host as lacking the
            // mod, and the host's Tank never reaches the client.
            host = new World("[General];;SavedClasses = 1=Tank;;[Online];;Sync = false").Start("player 1 local keyboard chicken Host;;player 2 remote horse Client;;host " + port
                + ";;frames 240", lobby, "100", "Hoster");
            client = new World("[General];;SavedClasses = 1=Glider").Start("player 1 remote chicken Host;;player 2 local keyboard horse Client;;join " + port
                + ";;frames 240;;key F6;;frames 1;;screen", lobby, "200", "Joiner");
            hostOut = World.Finish(host);
            string clientOut = World.Finish(client);
            Assert.Contains("[Net] Classes: local (off in the config)", hostOut);
            Assert.Contains("[Net] Classes: local ('Hoster' does not have the mod)", clientOut);
            Assert.DoesNotContain("is now Tank", clientOut);
        }

        [Fact]
        public void StealthPieces_HiddenFromOthersUntilTheNextPlace_FadedForALocalWrecker()
        {
            int port = World.FreePort();
            string lobby = World.Lobby();
            // The host places a piece, picks Wrecker, places another, then places a third in PLAY.
            // It dumps state after each step and again at the next PLACE.
            Process host = new World().Start("player 1 local keyboard chicken Host;;player 2 remote horse Client;;host " + port
                + ";;frames 480;;block 3 0.5 1 1 2;;state;;key F6;;" + World.Pick(ClassId.Wrecker) + "key F6;;block 5 0.5 1 1 2;;state;;"
                + "match;;frames 3;;state;;phase PLAY;;frames 2;;block 7 0.5 1 1 2;;state;;phase RESULTS;;frames 1;;phase PICK;;frames 1;;phase PLACE;;frames 1;;state", lobby, "100", "Hoster");
            Process client = new World("[General];;SavedClasses = 1=Stealth").Start("player 1 remote chicken Host;;player 2 local keyboard horse Client;;join " + port
                + ";;frames 720;;block 3 0.5 1 1 2;;state", lobby, "200", "Joiner");
            string hostOut = World.Finish(host), clientOut = World.Finish(client);
            // The chunks show piece 1 hidden at first and piece 2 faded once the host is a
            // Wrecker. Both are shown after the match starts, piece 3 is faded in PLAY and shown
            // at the next PLACE, and the owner's own client sees its piece.
            string[] states = hostOut.Split("time ");
            Assert.Contains("piece 1 Block owner 2 shown no", states[1]);
            Assert.Contains("piece 2 Block owner 2 shown faded", states[2]);
            Assert.Contains("piece 1 Block owner 2 shown yes", states[3]);
            Assert.Contains("piece 2 Block owner 2 shown yes", states[3]);
            Assert.Contains("piece 3 Block owner 2 shown faded", states[4]);
            Assert.Contains("piece 3 Block owner 2 shown yes", states[5]);
            Assert.Contains("piece 1 Block owner 2 shown yes", clientOut);
        }
    }
}
