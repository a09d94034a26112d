/*
 * Drives the widget through the engine harness. Hit lands a 40-slash blow on a fresh 300-health,
 * level-3 brute, Frame advances one engine frame and returns the drawn text, and Setting reaches a
 * widget setting by its key. Each test starts with World.Start, which resets the log and the
 * recap. Title-bar controls and clickable labels only appear while Cursor.visible is true. That is
 * why the tests set it before clicking and clear it to check the bare title.
 */
using System.IO;
using BepInEx.Configuration;
using GalraVan;
using UnityEngine;
using Xunit;

public class WidgetTests
{
    /// <summary>
    /// Each call spawns a new brute, so every hit starts from health 300 and shows as 300→280 with
    /// stagger 0→20.
    /// </summary>
    static void Hit(string weapon = "$item_sword") =>
        new Attack(Player.m_localPlayer, Screen.Weapon(weapon, slash: 40f)).Hit(Host.Spawn<Humanoid>("$enemy_brute", new Vector3(3f, 0f, 0f), 300f, 3));

    static string Frame()
    {
        Engine.Step();
        return Host.Screen();
    }

    /// <summary>
    /// When the plug-in has already bound the same section and key, Bind returns that entry, so
    /// default(T) and the empty description change nothing.
    /// </summary>
    static ConfigEntry<T> Setting<T>(string key) => Plugin.Instance.Config.Bind("Widget", key, default(T), "");

    [Fact]
    public void TheToggleKeyHidesAndShowsTheWidgetAndClosesTheRecapFirst()
    {
        World.Start();
        Engine.Press(KeyCode.F8);
        Assert.Equal("", Frame());
        Engine.Press(KeyCode.F8);
        Assert.StartsWith("Combat Log", Frame());

        // A 200-point fall hit kills the local player, which opens the death recap.
        Player.m_localPlayer.Damage(new HitData { m_damage = { m_damage = 200f }, m_hitType = HitData.HitType.Fall });
        Assert.StartsWith("YOU DIED", Frame());
        // While the recap is open, the first F8 closes the recap rather than hiding the widget.
        Engine.Press(KeyCode.F8);
        Assert.StartsWith("Combat Log", Frame());
        Assert.False(Log.RecapVisible);
    }

    [Fact]
    public void TheTitleBarSwitchesViewsCopiesAndMinimizes()
    {
        World.Start();
        Hit();
        Hit("$item_club");
        Assert.StartsWith("Combat Log   Tab frees the mouse\n", Frame());
        Cursor.visible = true;
        var lines = Frame().Split('\n');
        // With the cursor free, each title-bar control is drawn on its own line ahead of the
        // title.
        Assert.Equal(new[] { "▾", "List", "Text", "Copy", "Fight", "Combat Log", "◤" }, lines[..7]);
        Assert.EndsWith("you → Brute ★★: 20 damage | health 300→280 | stagger 0→20/150", lines[8]);

        Engine.Click("List");
        Assert.Contains("Detailed\nText\n", Frame());
        Assert.Contains("  ATTACK\n    Base damage: Club  40 slash  40\n", Host.Screen());
        Engine.Click("Text");
        var text = Frame();
        Assert.Contains("Detailed\nNormal\n", text);
        Assert.Contains("(health 300 → 280)\n  ATTACK\n    Base damage: Iron sword  40 slash  40\n", text);
        Engine.Click("Copy");
        Assert.Contains("Combat Log   log copied\n", Frame());
        // The copied text is part of the Text view and holds both hits.
        Assert.Contains(GUIUtility.systemCopyBuffer, text);
        Assert.Contains("Base damage: Club", GUIUtility.systemCopyBuffer);

        // Minimizing turns ▾ into ▴ and leaves one line beside the title.
        Engine.Click("▾");
        Engine.Run(17f);        // the fight these hits began is over
        // With no fight data, the minimized line shows a time stamp and the latest hit.
        Assert.Matches(@"^▴\nCombat Log   \d\d:\d\d:\d\d  you → Brute ★★: 20 damage \| health 300→280 \| stagger 0→20/150$", Frame());
        FightTests.Deliver("rentedor_CombatLog_Fight", FightTests.Snapshot(3, false, "Erik", 60f).Write);
        // A fight snapshot replaces the hit in the minimized line with the duration and each
        // player's damage: 60 over 10 s gives 6/s.
        Assert.Equal("▴\nCombat Log   ⚔ 0:10   Erik 60 (6/s)", Frame());
        Cursor.visible = false;
        // With the cursor hidden, the ▴ control is not drawn.
        Assert.Equal("Combat Log   ⚔ 0:10   Erik 60 (6/s)", Frame());
    }

    [Fact]
    public void AClickOpensAHitAndARightClickCopiesIt()
    {
        World.Start();
        Cursor.visible = true;
        Hit();
        Assert.DoesNotContain("ATTACK", Frame());
        Engine.Click("Brute");
        Assert.Contains("you → Brute ★★  —  20 damage  (health 300 → 280)\n  ATTACK\n", Frame());
        // Button 1, a right click, copies the hit's detail with its tags stripped instead of
        // opening it.
        Engine.Click("Brute", 1);
        Assert.Contains("Combat Log   hit copied\n", Frame());
        Assert.Equal(Log.Plain(Log.Items[0].Detail), GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void TheBackgroundIsBuiltAgainOnlyWhenTheOpacityChanges()
    {
        var plugin = World.Start();
        // The private field is read by reflection so that the texture object can be compared by
        // identity.
        var bg = HarmonyLib.AccessTools.Field(typeof(Widget), "bg");
        Setting<float>("Background opacity").Value = 0.5f;
        Frame();
        var built = bg.GetValue(plugin.widget);
        Frame();
        // An unchanged opacity reuses the same texture, while a new opacity builds a fresh one.
        Assert.Same(built, bg.GetValue(plugin.widget));
        Setting<float>("Background opacity").Value = 0.3f;
        Frame();
        Assert.NotSame(built, bg.GetValue(plugin.widget));
    }

    static void Drag(Vector2 from, Vector2 to)
    {
        // Each mouse event gets its own engine frame, so the widget sees down, drag and up
        // separately.
        foreach (var (type, at) in new[] { (EventType.MouseDown, from), (EventType.MouseDrag, to), (EventType.MouseUp, to) })
        {
            Engine.Mouse(type, at);
            Engine.Step();
        }
    }

    [Fact]
    public void DraggingMovesAndResizesTheBox()
    {
        World.Start();
        Cursor.visible = true;
        Engine.Step();
        // The box sits 12 px from the bottom-right corner of a 1920×1080 screen: its title bar runs from (1348, 808).
        Engine.Mouse(EventType.MouseDown, new Vector2(1400f, 815f));
        Engine.Step();
        Engine.Mouse(EventType.MouseDrag, new Vector2(1300f, 715f));
        Engine.Step();
        // While the button is still held, the offset is not saved yet.
        Assert.Equal(12f, Setting<float>("Offset from right").Value);
        Engine.Mouse(EventType.MouseUp, new Vector2(1300f, 715f));
        Engine.Step();
        // Moving 100 px left and 100 px up adds 100 to each 12 px offset.
        Assert.Equal((112f, 112f), (Setting<float>("Offset from right").Value, Setting<float>("Offset from bottom").Value));
        // A right click on the title bar puts both offsets back to 12.
        Engine.Mouse(EventType.MouseDown, new Vector2(1300f, 715f), 1);
        Engine.Step();
        Assert.Equal((12f, 12f), (Setting<float>("Offset from right").Value, Setting<float>("Offset from bottom").Value));

        Drag(new Vector2(1350f, 810f), new Vector2(1250f, 760f));
        // The drag starts at the box's top-left corner, so it resizes: the box starts at 560×260
        // (1920−12−1348, 1080−12−808), and moving 100 left and 50 up gives 660×310.
        Assert.Equal((660, 310), (Setting<int>("Width").Value, Setting<int>("Height").Value));
        // Sizes are capped at the screen minus the 12 px margin, 1920−12 by 1080−12, however far
        // the drag goes.
        Drag(new Vector2(1250f, 760f), new Vector2(-5000f, -5000f));
        Assert.Equal((1908, 1068), (Setting<int>("Width").Value, Setting<int>("Height").Value));
    }

    [Fact]
    public void TheFightTabShowsCurrentSessionHistorySavedAndDetail()
    {
        World.Start();
        // Clearing the history and the file, then reloading, leaves every Fight view empty.
        Fights.History.Clear();
        var file = World.SavedFights;
        File.Delete(file);
        Fights.Load();
        Cursor.visible = true;
        Engine.Click("Fight");
        Assert.Contains("Current\nSession\nHistory\nSaved\nNo fight yet.", Frame());

        var snap = FightTests.Snapshot(5, false, "Erik", 60f, "$enemy_wolf");
        // A skill entry on the first row gives the player's detail a "By skill" section: 55 of 55
        // damage is 100%.
        snap.Rows[0].Skills.Add(new((int)Skills.SkillType.Swords, 55f));
        FightTests.Deliver("rentedor_CombatLog_Fight", snap.Write);
        Assert.Contains("Fight in progress  ·  0:10  ·  Enemies 0/1 alive\n████████████  Erik  60 (100%)  ·  6/s\n" +
                        "      taken 0  ·  healed 0  ·  kills 0\nEnemies: Brute (dead, 60)\nclick a player", Frame());
        // The same fight sent again with Ended set shows as the last fight rather than one in
        // progress.
        snap.Ended = true;
        FightTests.Deliver("rentedor_CombatLog_Fight", snap.Write);
        Engine.Click("Erik");
        Assert.Contains("Last fight  ·  0:10  ·  Enemies 0/1 alive\n", Frame());
        Assert.Contains("kills 0\n        By skill\n          Swords: 55 (100%)\n        By pet\n          ↳ Wolf: 5\n" +
                        "        2 hits, 28 per hit\nEnemies", Host.Screen());
        Assert.EndsWith("Save fight", Host.Screen());

        Engine.Click("Session");
        Assert.Contains("Session: 1 fights  ·  0:10\n", Frame());
        Engine.Click("History");
        Assert.Matches(@"\n\d\d:\d\d  0:10  ·  Brute  ·  1 players, 60 damage$", Frame());
        Engine.Click("Brute");
        Assert.Matches(@"\n← Back\n\d\d/\d\d \d\d:\d\d  ·  Brute  ·  0:10  ·  Enemies 0/1 alive\n", Frame());
        Engine.Click("Save fight");
        Assert.EndsWith("Saved ✓", Frame());
        Assert.Contains("fight saved", Host.Screen());
        // Saving writes exactly one line to the file.
        Assert.Single(File.ReadAllLines(file));
        Engine.Click("Back");
        Assert.Matches(@"\n\d\d:\d\d  0:10  ·  Brute  ·  1 players, 60 damage$", Frame());
        Engine.Click("Saved");
        Assert.Matches(@"\n\d\d/\d\d \d\d:\d\d  0:10  ·  Brute  ·  1 players, 60 damage\nDelete$", Frame());
        Engine.Click("Delete");
        Assert.EndsWith("No saved fights. Open a finished fight and press \"Save fight\".", Frame());
        // Deleting the only saved fight leaves the file empty.
        Assert.Empty(File.ReadAllLines(file));
    }
}
