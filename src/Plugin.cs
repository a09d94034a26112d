/*
 * Runs the mod as a BepInEx plugin. Awake binds the settings, builds the widget, loads saved
 * fights and applies the Harmony patches, leaving RPC registration to a postfix on
 * ZNetScene.Awake. Each frame, Update handles the toggle key and ticks Log and Stats, OnGUI draws
 * the widget, and OnDestroy closes the log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GalraVan
{
    // Combat Log.
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInPlugin(Guid, "Combat Log", Version)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "rentedor.combatlog";
        public const string Version = "1.3.0";

        internal static Plugin Instance;
        internal ConfigEntry<KeyboardShortcut> toggleKey;
        internal ConfigEntry<bool> writeFile;
        internal ConfigEntry<float> nearbyRange;
        internal ConfigEntry<float> recapSeconds;
        internal Widget widget;

        private void Awake()
        {
            // Set first in Awake, before any of the calls that follow it.
            Instance = this;
            toggleKey = Config.Bind("General", "Toggle key", new KeyboardShortcut(KeyCode.F8), "Shows/hides the widget (and closes the death recap).");
            writeFile = Config.Bind("General", "Write file", true, "Write every hit, detailed, to BepInEx/CombatLog/<date>.log.");
            nearbyRange = Config.Bind("General", "Nearby range", 40f, "Staggers of creatures within this distance are logged.");
            // The acceptable range keeps the recap window between 3 and 60 seconds.
            recapSeconds = Config.Bind("Death recap", "Seconds", 10f, new ConfigDescription("How far back the death recap looks.", new AcceptableValueRange<float>(3f, 60f)));
            widget = new Widget(Config);
            // Read once here, so a later change to the setting does not resize History until the
            // plugin loads again.
            Fights.MaxHistory = Config.Bind("Fights", "History size", 30, new ConfigDescription("Finished fights kept for this session.", new AcceptableValueRange<int>(5, 200))).Value;
            Fights.Load();
            var harmony = new Harmony(Guid);
            Combat.Patch(harmony);
            Stats.Init(Config, harmony);
            // RPCs can only be registered once the ZNetScene exists.
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod("RegisterRpc", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }

        private static void RegisterRpc()
        {
            Net.Register();
            Stats.Register();
        }

        private void Update()
        {
            if (toggleKey.Value.IsDown())
            {
                // While the death recap is visible, the key only closes it; the widget toggles on
                // the next press.
                if (Log.RecapVisible) Log.HideRecap(); else widget.ToggleVisible();
            }
            Log.Tick();
            Stats.Tick();
        }

        private void OnDestroy() { Log.Close(); }

        private void OnGUI()
        {
            widget.Draw();
        }
    }
}
