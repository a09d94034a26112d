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

    public static string SavedFights
    {
        get { Directory.CreateDirectory(Path.Combine(Root, "CombatLog")); return Path.Combine(Root, "CombatLog", "saved_fights.txt"); }
    }

    public static Plugin Start(string language = "English")
    {
        // A new boot patches again: the last boot's patches come off first, and its behaviours are gone.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Engine.Reset();
        Cursor.visible = false;
        var plugin = Host.Boot(Root, language);
        // The last test's open halves and ticks are finished before this one starts.
        Engine.Run(3.2f);
        Log.Items.Clear();
        Log.HideRecap();
        return plugin;
    }
}

static class Screen
{
    /// <summary>The log's entries as the widget's Detailed view shows them, tags stripped.</summary>
    public static string Log()
    {
        var s = "";
        foreach (var it in GalraVan.Log.Items) s += GalraVan.Log.Plain(it.Detail ?? it.Compact) + "\n";
        return s;
    }

    /// <summary>The log's compact lines, tags stripped.</summary>
    public static string Lines()
    {
        var s = "";
        foreach (var it in GalraVan.Log.Items) s += GalraVan.Log.Plain(it.Compact) + "\n";
        return s;
    }

    public static ItemDrop.ItemData Weapon(string name, float slash = 0f, float blunt = 0f, float pierce = 0f, float poison = 0f,
        Skills.SkillType skill = Skills.SkillType.None)
    {
        var w = Host.Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, skill);
        w.m_shared.m_damages = new HitData.DamageTypes { m_slash = slash, m_blunt = blunt, m_pierce = pierce, m_poison = poison };
        return w;
    }
}
