/*
 * Writes picture and text files into the plug-in folder and runs a lobby and a round. It checks
 * the drawing commands printed in the output: own textures with their sizes, the panel skin and
 * its colours, and fallbacks when a file cannot be read or a font is missing. WithArt builds each
 * World from a config and a list of file specs, and Png supplies picture files that carry only a
 * size.
 */
using System.IO;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>Job 13: own art next to the plug-in (BepInEx/plugins), the panel skin and the game's font.</summary>
    public class ArtTests
    {
        // A PNG's signature and header with the given size; the picture itself is not needed.
        private static byte[] Png(int width, int height)
        {
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
            // Width and height are each written as two big-endian bytes, so 48 becomes 0 then 48.
            // The byte casts drop any bits above 65535.
            png[18] = (byte)(width >> 8); png[19] = (byte)width;
            png[22] = (byte)(height >> 8); png[23] = (byte)height;
            return png;
        }

        private static World WithArt(string config, params string[] files)
        {
            World world = new World("[General];;SelectAtStart = false;;" + config);
            string plugins = Path.Combine(world.Folder, "BepInEx", "plugins");
            Directory.CreateDirectory(Path.Combine(plugins, "textures"));
            foreach (string file in files)
            {
                // A spec is path:kind:rest. Kind txt writes the third field with each | turned
                // into a line break, bad writes text that is no picture, and any other kind is
                // read as width and height. The spec is split on every colon, so txt content must
                // contain none.
                string[] f = file.Split(':');
                string path = Path.Combine(plugins, f[0]);
                if (f[1] == "txt") File.WriteAllText(path, f[2].Replace("|", "\n"));
                else if (f[1] == "bad") File.WriteAllText(path, "no picture");
                else File.WriteAllBytes(path, Png(int.Parse(f[1]), int.Parse(f[2])));
            }
            return world;
        }

        /// <summary>
        /// Starts a match and moves to PLAY; each test appends its own steps to this after the
        /// player setup.
        /// </summary>
        private const string Match = "match;;frames 3;;phase PLAY;;frames 3;;";

        [Fact]
        public void OwnArt_EffectsSignsIconsPanelAndFont()
        {
            // panel.txt mixes a comment, a line without an equals sign and an unreadable colour in
            // with valid entries. The checks show text_color #445566 arriving as 68, 85 and 102
            // over 255, which is 0.267, 0.333 and 0.400. The 1x1 texture carries #112233 as 0.067,
            // 0.133 and 0.200.
            World world = WithArt("SavedClasses = 1=Shield;2=Tank;3=Cat;;Font = auto", "textures/shield.png:48:40", "textures/armour.png:16:16", "textures/life.png:20:20",
                "textures/icon_sprinter.png:32:32", "panel.png:128:96", "panel.txt:txt:# mine|border = 20|padding = 30|title_color = #112233|text_color=#445566|no equals here|hint_color = zzz");
            string output = world.Run(World.ThreeLocals + Match + "hold F;;frames 10;;screen;;lobby;;key F6;;screen");
            Assert.Contains("[Art] Own drawing loaded: shield.png (48 x 40)", output);
            Assert.Contains("sprite UCHClasses_Dot at (0.60, 0.00) size (1.50, 1.50) tex 48x40", output);
            Assert.Contains("sprite UCHClasses_Dot at (0.00, 1.35) size (0.42, 0.42) tex 16x16", output);
            // Only the text after the first "gl " is searched, and exactly three 20x20 sprites
            // must appear in it.
            Assert.Equal(3, World.Count(output.Split("gl ")[1], "size (0.42, 0.42) tex 20x20"));
            Assert.Contains("texture 32x32 (674, 336, 36, 36)", output);
            Assert.Equal(9, World.Count(output, "texture 128x96"));
            Assert.Contains("texture 128x96 (340, 208, 194, 194) uv (0.00, 0.79, 0.16, 0.21)", output);
            Assert.Contains("\"Sprinter\" font Rounded-Bold RGBA(0.267, 0.333, 0.400, 1.000)", output);
            Assert.Contains("\"CLOSE\" font Rounded-Bold", output);
            Assert.Contains("texture 1x1 (370, 760, 200, 44) RGBA(0.067, 0.133, 0.200, 0.880)", output);
            Assert.Contains("\"Stick or mouse moves your pointer, jump or click picks.  Ability button in the run: F or R1.\" font Rounded-Bold RGBA(0.650, 0.650, 0.700, 1.000)", output);
            Assert.Contains("[Menu] Fonts used by the game: Rounded-Bold (3), LiberationSans (1)", output);

            // The Avenger's mark above its killer.
            output = WithArt("SavedClasses = 1=Avenger", "textures/mark.png:24:24").Run(World.ThreeLocals + Match + "at 2 5 0;;kill 1 Spikes 2;;frames 10;;screen");
            Assert.Contains("sprite UCHClasses_Dot at (5.00, 1.35) size (0.42, 0.42) tex 24x24", output);
        }

        [Fact]
        public void ArtThatIsNoPicture_FallsBackToTheBuiltInOnes_AndFontsFallBackToo()
        {
            World world = WithArt("SavedClasses = 1=Shield;;Font = Comic", "textures/shield.png:bad", "panel.png:bad");
            string output = world.Run(World.ThreeLocals + Match + "hold F;;frames 10;;screen;;lobby;;key F6;;screen");
            Assert.DoesNotContain("Own drawing loaded", output);
            // With shield.png unreadable, the shield sprite keeps a 32x32 texture and a width of
            // 0.28 instead of 1.50.
            Assert.Contains("sprite UCHClasses_Dot at (0.60, 0.00) size (0.28, 1.50) tex 32x32", output);
            Assert.Contains("[Menu] panel.png could not be read, using the built-in panel", output);
            Assert.Contains("texture 1x1 (340, 210, 1240, 660)", output);
            Assert.Contains("[Warning:UCH Classes] [Menu] Font 'Comic' not found, using the game's main font instead", output);
            Assert.Contains("\"CLASSES\" font Rounded-Bold", output);

            output = new World("[General];;Font = default").Run(World.ThreeLocals + "key F6;;screen");
            // With Font = default, no font name is printed between the CLASSES text and its
            // colour.
            Assert.Contains("\"CLASSES\" RGBA", output);
        }
    }
}
