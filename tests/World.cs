using System;
using System.IO;
using GalraVan;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in's state is static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Boots the plug-in the way the example does, once more for each test.</summary>
static class World
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "combatlog-tests-" + Environment.ProcessId);

    public static Plugin Start(string language = "English")
    {
        // A new boot patches again: the last boot's patches come off first, and its behaviours are gone.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Engine.Reset();
        var plugin = Host.Boot(Root, language);
        // The last test's open halves and ticks are finished before this one starts.
        Engine.Run(3.2f);
        Log.Items.Clear();
        Log.HideRecap();
        return plugin;
    }
}
