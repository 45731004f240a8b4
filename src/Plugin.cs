/*
 * Sets up the mod when BepInEx loads it. Awake binds every config entry, then stops if the mod is
 * disabled. Otherwise it applies all Harmony patches in this assembly and adds the networking,
 * runtime and menu components to the plugin's own GameObject. OnDestroy removes the patches again.
 * The static Log and config entries are shared with the rest of the mod, so they are only usable
 * once Awake has run.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UCHClasses
{
    /// <summary>
    /// Entry point. Everything is patched with Harmony directly on the game's types.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll(Guid) removes only the patches made under
        /// this id.
        /// </summary>
        public const string Guid = "pelmevia.uch.classes";
        public const string Name = "UCH Classes";
        /// <summary>
        /// ClassNet writes this string to the Steam lobby and compares it with every member's
        /// value. Any difference, even in the last digit, keeps classes local.
        /// </summary>
        public const string Version = "0.5.3";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<KeyCode> AbilityKey;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<bool> SelectAtStart;
        /// <summary>
        /// The acceptable range limits the wait to 5–300 seconds.
        /// </summary>
        internal static ConfigEntry<float> SelectTime;
        internal static ConfigEntry<string> FontName;
        internal static ConfigEntry<string> SavedClasses;
        internal static ConfigEntry<bool> NetSync;
        internal static ConfigEntry<bool> VerboseLog;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;

            ModEnabled = Config.Bind("General", "Enabled", true,
                "Turns the whole mod on or off.");
            MenuKey = Config.Bind("General", "MenuKey", new KeyboardShortcut(KeyCode.F6),
                "Opens and closes the class sheet in the lobby. In a match the class is chosen on the sheet at the start.");
            AbilityKey = Config.Bind("General", "AbilityKey", KeyCode.F,
                "Ability key for the player on the keyboard. Controllers (and the mouse wheel) use the 'rotate right' button of the building phase (R1).");
            ShowHud = Config.Bind("General", "ShowHud", true,
                "Show class and ability state of the local players in the corner of the screen.");
            SelectAtStart = Config.Bind("General", "SelectAtStart", true,
                "Open the class sheet at the start of every match (Party and Creative mode) and wait until everyone is ready.");
            SelectTime = Config.Bind("General", "SelectTime", 60f, new ConfigDescription(
                "Longest time in seconds the match waits for the class choice.",
                new AcceptableValueRange<float>(5f, 300f)));
            FontName = Config.Bind("General", "Font", "auto",
                "Font of the class sheet. auto = the font the game uses most in its menus, default = plain system font, or the exact name of a game font (the names are listed in the log).");
            SavedClasses = Config.Bind("General", "SavedClasses", "",
                "Last chosen class per local player slot. Written by the mod.");
            NetSync = Config.Bind("Online", "Sync", true,
                "Online, classes only work when every player in the lobby has the mod in the same version. false = never send anything, classes are off online.");
            VerboseLog = Config.Bind("Debug", "VerboseLog", true,
                "Log every ability use and every blocked death.");

            // All entries are bound before this check, so the config file lists every key even
            // when the mod is off. LogVerbose can also read VerboseLog safely then.
            if (!ModEnabled.Value)
            {
                Log.LogInfo(Name + " " + Version + " loaded, but disabled in the config.");
                return;
            }

            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);

            // The components share the plugin object's lifetime. When the mod is disabled none of
            // them exist, so nothing is synced or drawn.
            gameObject.AddComponent<ClassNet>();
            gameObject.AddComponent<Runtime>();
            gameObject.AddComponent<ClassMenu>();

            // GetPatchedMethods is an enumerable without a count, so it is counted by hand.
            int patched = 0;
            foreach (MethodBase m in harmony.GetPatchedMethods())
            {
                patched++;
            }
            Log.LogInfo(Name + " " + Version + " loaded, " + patched + " method(s) patched. Menu key: " + MenuKey.Value);
        }

        private void OnDestroy()
        {
            // harmony stays null when Awake returned early because the mod was disabled.
            if (harmony != null) harmony.UnpatchAll(Guid);
        }

        internal static void LogVerbose(string msg)
        {
            if (VerboseLog.Value) Log.LogInfo(msg);
        }
    }
}
