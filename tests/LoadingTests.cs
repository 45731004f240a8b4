/*
 * Loads the plug-in with a default config and with a disabled one. It checks the load line, the
 * keys written to the config file, and that a disabled mod patches nothing and draws no menu.
 */
using System.IO;
using Xunit;

namespace UCHClasses.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void Loading_BindsTheConfigAndPatches_OrOnlySaysItIsDisabled()
        {
            World world = new World();
            string output = world.Run("");
            Assert.Contains("[Info   :UCH Classes] UCH Classes 0.5.3 loaded, 19 method(s) patched. Menu key: F6", output);
            string config = File.ReadAllText(world.ConfigFile);
            // The leading line break means each key only matches at the start of a line.
            foreach (string key in new[] { "Enabled", "MenuKey", "AbilityKey", "ShowHud", "SelectAtStart", "SelectTime", "Font", "SavedClasses", "Sync", "VerboseLog" })
                Assert.Contains("\n" + key + " = ", config);
            Assert.Contains("## Turns the whole mod on or off.", config);

            World off = new World("[General];;Enabled = false");
            output = off.Run("player 1 local keyboard;;key F6;;screen");
            Assert.Contains("UCH Classes 0.5.3 loaded, but disabled in the config.", output);
            Assert.DoesNotContain("patched", output);
            Assert.DoesNotContain("CLASSES", output);
        }
    }
}
