using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UCHClasses;

namespace UCHClasses.Tests
{
    /// <summary>
    /// A fresh game folder in which the example starts the plug-in, runs a script and is read back.
    /// Each test gets its own folder, config and Steam lobby folder, so every world starts afresh.
    /// </summary>
    internal sealed class World
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "uch-test-" + Guid.NewGuid().ToString("N"));

        internal World(string config = null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            if (config != null) File.WriteAllText(ConfigFile, config.Replace(";;", "\n"));
        }

        internal string ConfigFile { get { return Path.Combine(Folder, "BepInEx", "config", "pelmevia.uch.classes.cfg"); } }

        internal static string ExampleDll
        {
            get
            {
                string bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string configuration = new DirectoryInfo(bin).Parent.Name;
                return Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "example", "bin", configuration, "net10.0", "Example.dll"));
            }
        }

        /// <summary>Starts the example on the script; the lobby folder is shared by the worlds of one test.</summary>
        internal Process Start(string script, string lobbyFolder = null, string steamId = null, string steamName = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(ExampleDll);
            info.Environment["STEAM_LOBBY_DIR"] = lobbyFolder ?? Path.Combine(Folder, "lobbies");
            if (steamId != null) info.Environment["STEAM_ID"] = steamId;
            if (steamName != null) info.Environment["STEAM_NAME"] = steamName;
            Process p = Process.Start(info);
            p.StandardInput.Write(script.Replace(";;", "\n"));
            p.StandardInput.Close();
            return p;
        }

        internal static string Finish(Process p)
        {
            System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
            if (!output.Wait(120000)) p.Kill();
            p.WaitForExit();
            return output.Result;
        }

        internal string Run(string script) { return Finish(Start(script)); }

        internal const string NextRound = "phase RESULTS;;frames 1;;phase PICK;;frames 1;;phase PLACE;;frames 1;;phase PLAY;;frames 1;;";

        internal const string ThreeLocals = "player 1 local keyboard chicken A;;player 2 local pad horse B;;player 3 local pad sheep C;;";

        /// <summary>Three local players with the given saved classes, in a match that is in PLAY.</summary>
        internal static string Play(string classes, string script, string config = "")
        {
            World world = new World("[General];;SelectAtStart = false;;SavedClasses = " + classes + ";;" + config);
            return world.Run(ThreeLocals + "match;;frames 3;;phase PLAY;;frames 3;;" + script);
        }

        internal static int FreePort()
        {
            System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A Steam lobby folder for the worlds of one test.</summary>
        internal static string Lobby() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uch-lobby-" + Guid.NewGuid().ToString("N"))).FullName; }

        /// <summary>Moves the mouse onto the class's cell of the sheet and clicks it.</summary>
        internal static string Pick(ClassId id)
        {
            int i = ClassDefs.All.FindIndex(c => c.Id == id);
            return string.Format("mouse {0} {1};;click;;", 516 + (i % 4) * 296, 354 + (i / 4) * 36);
        }

        /// <summary>Each state print of the output: per player number its line.</summary>
        internal static List<Dictionary<int, Player>> States(string output)
        {
            List<Dictionary<int, Player>> states = new List<Dictionary<int, Player>>();
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith("time ")) states.Add(new Dictionary<int, Player>());
                Match m = Regex.Match(line, @"^player (\d+) at \(([-\d.]+), ([-\d.]+)\) vel \(([-\d.]+), ([-\d.]+)\) scale ([-\d.]+) look (\w+) (\w+) coins (\d+) points (-?\d+) \(\+(\d+)\)");
                if (!m.Success) continue;
                Func<int, float> f = g => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                states[states.Count - 1][int.Parse(m.Groups[1].Value)] = new Player
                {
                    X = f(2), Y = f(3), VX = f(4), VY = f(5), Scale = f(6), Look = m.Groups[7].Value, Alive = m.Groups[8].Value,
                    Coins = (int)f(9), Points = (int)f(10), RoundPoints = (int)f(11),
                };
            }
            return states;
        }

        /// <summary>The last state print of the output.</summary>
        internal static Dictionary<int, Player> LastState(string output) { return States(output).Last(); }

        internal static int Count(string output, string text)
        {
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }
    }

    internal class Player
    {
        internal float X, Y, VX, VY, Scale;
        internal string Look, Alive;
        internal int Coins, Points, RoundPoints;
    }
}
