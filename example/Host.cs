using System.Text.RegularExpressions;
using BepInEx;
using GalraVan;
using UnityEngine;

/// <summary>
/// The host's part, played here as the game and BepInEx play it: the game's singletons, the plug-in added
/// to a GameObject (so Unity runs its Awake), the ZNetScene waking, and the characters of the world.
/// </summary>
public static class Host
{
    /// <summary>This peer's id on the network.</summary>
    public const long Peer = 1L;

    public static Plugin Boot(string bepInExRoot, string language = "English")
    {
        Paths.BepInExRootPath = bepInExRoot;
        var words = new Localization(language).m_words;
        bool pt = language.StartsWith("Portuguese");
        words["enemy_brute"] = pt ? "Bruto" : "Brute";
        words["enemy_wolf"] = pt ? "Lobo" : "Wolf";
        words["enemy_adder"] = pt ? "Víbora" : "Adder";
        words["skill_swords"] = pt ? "Espadas" : "Swords";
        words["skill_bows"] = pt ? "Arcos" : "Bows";
        words["skill_blocking"] = pt ? "Bloqueio" : "Blocking";
        words["item_sword"] = pt ? "Espada de ferro" : "Iron sword";
        words["item_bow"] = pt ? "Arco" : "Bow";
        words["item_club"] = pt ? "Clava" : "Club";
        new ZNet(true);
        new ZRoutedRpc(Peer);
        new Game();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        Player.m_localPlayer = Spawn<Player>("Player", Vector3.zero, 100f);
        Player.m_localPlayer.m_playerName = "Erik";
        return plugin;
    }

    /// <summary>A character with its network identity, at a place, with full health.</summary>
    public static T Spawn<T>(string name, Vector3 position, float health, int level = 1) where T : Character, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<T>();
        c.m_name = name;
        c.m_level = level;
        c.SetMaxHealth(health);
        return c;
    }

    public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill = Skills.SkillType.None)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_itemType = type;
        item.m_shared.m_skillType = skill;
        return item;
    }

    /// <summary>What the widget drew in the last frame, tags stripped, one control a line.</summary>
    public static string Screen() =>
        Regex.Replace(string.Join("\n", GUI.Drawn.FindAll(t => t.Length > 0)), "<[^>]*>", "");
}
