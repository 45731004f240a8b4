// The start: plays the host's part. It loads the plug-in as BepInEx's chainloader does, keeps the
// game folder's layout in the working directory (BepInEx/config, BepInEx/plugins) and runs the engine's frames
// while it reads commands, one a line, from the script file given as its argument or from standard
// input. README.md lists the commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// Parsing goes through the invariant culture, so "1.5" in a script reads as one and a half
    /// whatever the machine's language settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The one lobby for the run, made at the start of Main and used by every command that touches
    /// players, the match or the network.
    /// </summary>
    private static LobbyManager lobby;
    // Online the frames keep pace with the clock, so the other process can follow.
    private static bool online;

    private static int Main(string[] args)
    {
        // The lobby comes before the plug-in, so its static instance, matchmaker and party box are
        // in place when the plug-in's components are added.
        lobby = new GameObject("Lobby").AddComponent<LobbyManager>();
        // The plug-in sits in BepInEx/plugins, where its own art goes too.
        string plugin = Path.Combine(Directory.CreateDirectory(Path.Combine("BepInEx", "plugins")).FullName, "UCHClasses.dll");
        // The build's copy overwrites the one in BepInEx/plugins on every run, so a copy left from
        // an earlier run is replaced.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "UCHClasses.dll"), plugin, true);
        GameObject plugins = LoadPlugins(plugin);
        // With no argument the commands come from the console, typed or piped in.
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are comments in a script.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Empty entries are dropped, so several spaces between words count as one; any
            // exception, from a bad number, a missing word or an unknown player, is printed with
            // its line and the script goes on.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine("[Example] " + line + ": " + e.Message); }
        }
        // Unity carries out Destroy at the end of a frame, so one more frame runs after the
        // plug-in's host and the lobby are destroyed.
        UnityEngine.Object.Destroy(plugins);
        UnityEngine.Object.Destroy(lobby.gameObject);
        Engine.Frame();
        return 0;
    }

    // Every BaseUnityPlugin with [BepInPlugin] in the assembly, added to one GameObject.
    private static GameObject LoadPlugins(string path)
    {
        // Every plug-in component goes on this one object, named as BepInEx names its manager
        // object, so destroying it removes them all together.
        GameObject host = new GameObject("BepInEx_Manager");
        // A context of its own, so the plug-in is the file in BepInEx/plugins and not the build's copy.
        foreach (Type t in new AssemblyLoadContext("BepInEx").LoadFromAssemblyPath(path).GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                host.AddComponent(t);
        return host;
    }

    /// <summary>
    /// Both helpers throw FormatException on a word that isn't a number, and Main reports it for
    /// the command.
    /// </summary>
    private static float F(string s) { return float.Parse(s, Inv); }

    private static int I(string s) { return int.Parse(s, Inv); }

    private static Character Player(string number)
    {
        // First throws when no character has the number, so a command for an unknown player fails
        // with a message instead of acting on someone else.
        return Character.AllCharacters.First(c => c.networkNumber == I(number));
    }

    private static void Frames(int n)
    {
        Stopwatch clock = Stopwatch.StartNew();
        for (int i = 1; i <= n; i++)
        {
            Engine.Frame();
            // How far the frames run ahead of the clock started with the call: with 20 ms frames,
            // five frames done after 60 ms leave 40 ms to sleep; measured from the start, a slow
            // frame is made up by shorter sleeps later instead of adding up.
            int ahead = (int)(i * Engine.FrameSeconds * 1000f - clock.ElapsedMilliseconds);
            if (online && ahead > 0) Thread.Sleep(ahead);
        }
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "player":
            {
                // Any word other than "local" makes a remote player, which gets no controller.
                bool local = w[2] == "local";
                int next = 3;
                bool keyboard = true;
                // Optional words come in a fixed order, controller kind, then animal, then the
                // name from the rest: "player 2 local pad sheep Big Al" makes a local pad player
                // 2, a sheep named "Big Al".
                if (w.Length > next && (w[next] == "keyboard" || w[next] == "pad")) keyboard = w[next++] == "keyboard";
                Character.Animals animal = Character.Animals.CHICKEN;
                // Upper-cased to match the enum names; when the word is no animal, TryParse leaves
                // the default, CHICKEN, and the word becomes part of the name.
                if (w.Length > next && Enum.TryParse(w[next].ToUpperInvariant(), out animal)) next++;
                lobby.AddPlayer(I(w[1]), local, keyboard, animal, string.Join(" ", w.Skip(next)));
                break;
            }
            case "frames": Frames(I(w[1])); break;
            // A key press runs one frame so that frame sees it; hold and release only change the
            // key and leave the frames to the script.
            case "key": Input.Press(Key(w[1])); Frames(1); break;
            case "hold": Input.Hold(Key(w[1])); break;
            case "release": Input.Release(Key(w[1])); break;
            // Script coordinates count y from the top of the screen, Unity's mouse from the
            // bottom: on a 600 pixel high screen "mouse 10 100" puts the mouse at y 500.
            case "mouse": Input.MoveMouse(F(w[1]), Screen.height - F(w[2])); break;
            // The keyboard controller turns Mouse0 changes into Mouse1 events for its receivers in
            // its Update.
            case "click": Input.Press(KeyCode.Mouse0); Frames(1); break;
            case "pad":
            {
                // Only local players have a LocalPlayer, so for a remote one this fails and is
                // reported like any other failed command.
                Controller pad = Player(w[1]).LocalPlayer.UseController;
                // The controller lets the jump button go in its next Update; any other word names
                // an InputKey, case ignored, with its value in the fourth word.
                if (w[2] == "jump") { pad.PressJump(); Frames(1); }
                else pad.SetAxis((InputEvent.InputKey)Enum.Parse(typeof(InputEvent.InputKey), w[2], true), F(w[3]));
                break;
            }
            // Writes the character's input fields directly, with no controller in between.
            case "input": SetInput(Player(w[1]), w[2], F(w[3])); break;
            // Velocity is cleared so the character doesn't carry its earlier speed to the new
            // place.
            case "at": Player(w[1]).PositionCharacter(new Vector3(F(w[2]), F(w[3]), 0f)); Player(w[1]).ClearVelocity(); break;
            case "match": lobby.StartMatch(); break;
            case "lobby": lobby.ReturnToLobby(); break;
            case "phase":
                // Phase names ignore case; outside a match there is no game controller and the
                // command fails.
                lobby.CurrentGameController.SetPhase((GameControl.GamePhase)Enum.Parse(typeof(GameControl.GamePhase), w[1], true));
                break;
            case "block":
            {
                // block x y width height [owner [surface]]; the box is solid, so characters stand
                // on it and slide on its sides.
                Placeable block = Placeable.Create<Placeable>("Block", new Vector2(F(w[1]), F(w[2])), new Vector2(F(w[3]), F(w[4])), true);
                // The surface is the seventh word, so an owner must come before it: "block 0 -1 20
                // 2 0 ice" makes an ice floor owned by the level.
                if (w.Length > 6) block.surface = (Placeable.Surface)Enum.Parse(typeof(Placeable.Surface), w[6], true);
                Place(block, w.Length > 5 ? I(w[5]) : 0);
                break;
            }
            case "coin":
            {
                // "coin N" puts it 0.9 above player N, "coin x y" at a point; the coin's box is a
                // trigger, so a character picks it up by touching it instead of being stopped.
                Vector2 at = w.Length > 2 ? new Vector2(F(w[1]), F(w[2])) : (Vector2)Player(w[1]).transform.position + new Vector2(0f, 0.9f);
                Place(Placeable.Create<Coin>("Coin", at, new Vector2(0.5f, 0.5f), false), 0);
                break;
            }
            case "kill":
                // kill N cause [by [force]]; the cause is a single word, and only the word "force"
                // makes the kill forced.
                Player(w[1]).KillCharacter(w[2], true, w.Length > 3 ? I(w[3]) : 0, w.Length > 4 && w[4] == "force");
                break;
            // trap kind N [owner]; the owner is credited when the trap kills.
            case "trap": Trap(w[1], Player(w[2]), w.Length > 3 ? I(w[3]) : 0); break;
            case "goal": Player(w[1]).ReachGoal(); break;
            case "partybox":
            {
                // LobbyManager.Awake puts the party box on the lobby object; pieces are drawn at
                // random, so a kind can come up more than once.
                PartyBox box = lobby.GetComponent<PartyBox>();
                box.ChoosePieces(I(w[1]));
                Console.WriteLine("Party box: " + box.Pieces.Count + " piece(s): " + string.Join(", ", box.Pieces));
                break;
            }
            // From here on Frames keeps pace with the clock, so the other process can follow.
            case "host": lobby.StartHost(I(w[1])); online = true; break;
            case "join": lobby.StartClient(I(w[1])); online = true; break;
            case "screen": PrintScreen(); break;
            case "state": State(); break;
            default: Console.WriteLine("[Example] unknown command: " + w[0]); break;
        }
    }

    private static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

    private static void SetInput(Character c, string what, float v)
    {
        switch (what)
        {
            case "left": c.left = v; break;
            case "right": c.right = v; break;
            case "up": c.up = v; break;
            case "down": c.down = v; break;
            // Jump and rotate are on or off: above 0.5 counts as held, so 1 presses and 0.5 does
            // not; the character turns the change into a one-frame jumpDown in its Update.
            case "jump": c.jump = v > 0.5f; break;
            case "rotate": c.rotateRight = v > 0.5f; break;
            default: throw new ArgumentException("no input " + what);
        }
    }

    private static void Place(Placeable piece, int owner)
    {
        // With an owner the piece goes through Place, which records the owner; otherwise it is
        // only marked placed and keeps owner 0.
        if (owner > 0) piece.Place(owner, false, false);
        else piece.Placed = true;
    }

    // A trap of the given owner just right of the player, facing it.
    private static void Trap(string kind, Character target, int owner)
    {
        // Offsets are from the target's position: the punch block 0.6 right and 0.9 up, the plant
        // 1.2, the puck shooter 3 and the crossbow 4 units right.
        Vector2 at = target.transform.position;
        switch (kind)
        {
            case "punch":
                Place(Placeable.Create<Placeable>("Punching Block", at + new Vector2(0.6f, 0.9f), new Vector2(0.6f, 1.6f), false), owner);
                // The hazard goes on the newest piece, the last in AllPlaceables, since
                // Placeable.Awake appends each new piece there.
                AddTo<PunchingBlockHazard>();
                break;
            case "plant":
                Place(Placeable.Create<Placeable>("Punching Plant", at + new Vector2(1.2f, 0f), new Vector2(0.8f, 0.8f), false), owner);
                AddTo<PunchingPlant>();
                break;
            case "puck":
                Place(Placeable.Create<Placeable>("Hockey Shooter", at + new Vector2(3f, 0f), new Vector2(0.8f, 0.8f), false), owner);
                AddTo<HockeyShooter>();
                break;
            case "shot":
            {
                Placeable crossbow = Placeable.Create<Placeable>("Crossbow", at + new Vector2(4f, 0.9f), new Vector2(0.8f, 0.8f), false);
                Place(crossbow, owner);
                // The arrow is an object of its own, starting half a unit left of the crossbow and
                // flying left toward the target; LaunchedFrom credits the kill to the crossbow's
                // owner.
                GameObject arrow = new GameObject("Arrow");
                arrow.transform.position = crossbow.transform.position + new Vector3(-0.5f, 0f, 0f);
                Projectile shot = arrow.AddComponent<Projectile>();
                shot.LaunchedFrom = crossbow;
                shot.Launch(Vector3.left);
                break;
            }
            default: throw new ArgumentException("no trap " + kind);
        }
    }

    private static void AddTo<T>() where T : Component { Placeable.AllPlaceables.Last().gameObject.AddComponent<T>(); }

    private static string P(Vector3 v) { return ((Vector2)v).ToString(); }

    private static void State()
    {
        GameControl game = lobby.CurrentGameController;
        Console.WriteLine(string.Format(Inv, "time {0:F2} timescale {1:F2} phase {2}", Time.time, Time.timeScale, game != null ? game.Phase.ToString() : "LOBBY"));
        foreach (Character c in Character.AllCharacters.OrderBy(c => c.networkNumber))
        {
            Animator look = c.GetComponent<Animator>();
            GamePlayer gp = c.AssociatedGamePlayer;
            ScoreKeeper score = ScoreKeeper.Instance;
            // Totals exist only in a match, where the player has a game player and there is a
            // score keeper; otherwise 0.
            int total = score != null && gp != null ? score.GetPlayerTotal(gp) : 0;
            // Points not yet tallied, valued as at RESULTS: GOAL counts 2, the rest 1, so the
            // first to reach the goal shows +3 (TIMER and GOAL).
            int round = score != null ? score.RoundPoints.Where(p => p.playerNumber == c.networkNumber)
                .Sum(p => GameSettings.GetInstance().PointTypeValue(p.type)) : 0;
            // The y scale gives the character's size and look the name of its animator controller;
            // dead is shown before finished.
            Console.WriteLine(string.Format(Inv, "player {0} at {1} vel {2} scale {3:F2} look {4} {5} coins {6} points {7} (+{8})",
                c.networkNumber, P(c.transform.position), c.GetComponent<Rigidbody2D>().velocity, c.transform.localScale.y,
                look.runtimeAnimatorController.name, c.Dead ? "dead" : c.Success ? "finished" : "alive", c.CoinsCollected, total, round));
        }
        foreach (Placeable p in Placeable.AllPlaceables)
        {
            // Coins are listed on their own below.
            if (p is Coin) continue;
            SpriteRenderer r = p.GetComponent<SpriteRenderer>();
            // "no" when the renderer is off, "faded" when its colour is at all see-through,
            // otherwise "yes".
            string shown = !r.enabled ? "no" : r.color.a < 1f ? "faded" : "yes";
            Console.WriteLine("piece " + p.ID + " " + p.name + " owner " + p.placedByPlayerNumber + " shown " + shown
                + " indestructible " + (p.inDestructible ? "yes" : "no") + (p.MarkedForDestruction ? " destroyed" : ""));
        }
        foreach (Coin coin in Coin.AllCoins)
            Console.WriteLine("coin " + coin.ID + " at " + P(coin.transform.position) + " carrier " + (coin.Carrier != null ? coin.Carrier.networkNumber : 0));
        foreach (Projectile shot in Resources.FindObjectsOfTypeAll<Projectile>())
            Console.WriteLine(string.Format(Inv, "shot at {0} speed {1:F2}", P(shot.transform.position), shot.Speed));
    }

    // What the last frame drew: the GUI, the GL triangles, and the sprites and lines in the world.
    private static void PrintScreen()
    {
        foreach (string item in GUI.Drawn) Console.WriteLine(item);
        Console.WriteLine("gl " + GUI.Triangles + " triangle(s)");
        foreach (SpriteRenderer r in Resources.FindObjectsOfTypeAll<SpriteRenderer>())
        {
            // Characters and pieces are left out, as the state command reports them.
            if (r.GetComponent<Character>() != null || r.GetComponent<Placeable>() != null) continue;
            // A renderer without a sprite shows a 0x0 texture.
            Texture2D tex = r.sprite != null ? r.sprite.texture : null;
            Console.WriteLine(string.Format(Inv, "sprite {0} at {1} size ({2:F2}, {3:F2}) tex {4}x{5} {6}{7}{8}", r.name, P(r.transform.position),
                r.transform.lossyScale.x, r.transform.lossyScale.y, tex != null ? tex.width : 0, tex != null ? tex.height : 0,
                r.color, r.flipX ? " flipped" : "", r.enabled ? "" : " hidden"));
        }
        // Only the first two points of each line are printed.
        foreach (LineRenderer l in Resources.FindObjectsOfTypeAll<LineRenderer>())
            Console.WriteLine("line " + P(l.GetPosition(0)) + " - " + P(l.GetPosition(1)) + string.Format(Inv, " width {0:F2}", l.startWidth));
    }
}
