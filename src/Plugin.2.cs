using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GalraVan
{
    // Hit-by-hit combat feed drawn in its own box: always visible, the log fills up
    // and old lines scroll away. F8 shows or hides it.
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "examplemodder.GalraVan";
        public const string PluginName = "CombatLog";
        public const string PluginVersion = "1.1.0";

        internal static Plugin Instance;

        private GameObject host;

        private void Awake()
        {
            // Set before anything else runs, because Panel.Start reads Plugin.Instance.Config to
            // build the widget.
            Instance = this;
            Lang.Init(Config);
            Log.keepRecord = Config.Bind("General", "Keep record",
                false,
                "Keep writing GalraVan/Record.log after death (always off in multiplayer).");
            Log.LoadExtra();
            Stats.Setup(Config);
            // A separate GameObject carries the Panel, so its OnGUI runs on its own component
            // rather than on the plugin.
            host = new GameObject("CombatLog.Widget");
            host.AddComponent<Panel>();
            new Harmony(PluginGuid).PatchAll();
            Util.Log($"{PluginName} {PluginVersion} loaded.");
        }
    }

    // Runs the widget from OnGUI, the only place where GUI calls work.
    internal class Panel : MonoBehaviour
    {
        private Widget widget;

        private void Start()
        {
            widget = new Widget(Plugin.Instance.Config);
        }

        private void OnGUI()
        {
            // OnGUI can run before Start has built the widget.
            if (widget == null)
                return;

            // Only inside the game world, not on its menu behind the connection screen.
            if (Game.instance == null || Player.m_localPlayer == null)
                return;

            // Read inside OnGUI, which can run several times per frame; GetKeyDown stays true for
            // the whole frame, so repeated calls see the same press.
            if (Input.GetKeyDown(KeyCode.F8))
                widget.ToggleVisible();

            widget.Draw();
        }
    }
}
