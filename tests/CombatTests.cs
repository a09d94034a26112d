/*
 * Drives the combat log end to end through the engine host. Each test starts a world with
 * World.Start, then lands hits through Attack, projectiles, area effects or raw Damage calls. Most
 * then step frames before reading the log's text from Screen or Log and comparing it with exact
 * expected strings. Those strings double as worked examples: how each step scales damage, how
 * blocks, parries, staggers and dodges are reported, how poison ticks are summed, and what the
 * death recap and the dated log file contain.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using GalraVan;
using UnityEngine;
using Xunit;
using Half = GalraVan.Half;

public class CombatTests
{
    /// <summary>
    /// The trailing 3 is what the log prints as two stars (★★) after the name. The brute has 300
    /// health, and x places it on the x axis, which the tests use to compare near and far targets.
    /// </summary>
    static Humanoid Brute(float x = 3f) => Host.Spawn<Humanoid>("$enemy_brute", new Vector3(x, 0f, 0f), 300f, 3);

    [Fact]
    public void OutgoingHitShowsAttackAndDefenseSteps()
    {
        World.Start();
        var me = Player.m_localPlayer;
        me.m_skills.Get(Skills.SkillType.Swords).m_level = 20f;
        me.m_seman.AddStatusEffect(new StatusEffect { m_name = "Rested", m_attackMultiplier = 1.25f });
        Game.instance.m_playerDamageRate = 0.5f;
        var brute = Brute();
        // This weak spot is what the Resistances step later labels "(weak spot)" with slash very
        // weak.
        brute.m_weakSpots.Add(new HitData.DamageModifiers { m_slash = HitData.DamageModifier.VeryWeak });
        brute.m_seman.AddStatusEffect(new StatusEffect { m_name = "Shielded", m_damageTakenMultiplier = 0.5f });
        var sword = Screen.Weapon("$item_sword", slash: 40f, skill: Skills.SkillType.Swords);
        // Quality 2 is printed as "(level 2)" after the item's display name.
        sword.m_quality = 2;

        new Attack(me, sword) { m_damageMultiplier = 1.5f }.Hit(brute, 0);

        // Trace: 40 slash ×1.5 gives 60. The skill roll ×0.60 gives 36, and Rested ×1.25 gives 45.
        // The world's player damage rate 0.5 gives 22.5, shown as 22. Shielded halves that to
        // about 11, and the very weak slash spot doubles it back to 22. Substring(10) drops a
        // leading prefix that the expected text leaves out.
        Assert.Equal(
            "you → Brute ★★  —  22 damage  (health 300 → 278)\n" +
            "  ATTACK\n" +
            "    Base damage: Iron sword (level 2)  40 slash  40\n" +
            "    Attack multiplier  ×1.50  40 → 60 (+20)\n" +
            "    Skill (with random roll)  ×0.60  60 → 36 (−24)\n" +
            "    Effects on attacker  ×1.25 (Rested)  36 → 45 (+9)\n" +
            "  DEFENSE\n" +
            "    Hit received  45 slash  = 45\n" +
            "    World: player damage  ×0.50  45 → 22 (−22)\n" +
            "    Effects on target  22 → 11 (−11)\n" +
            "    Resistances (weak spot)  slash very weak  11 → 22 (+11)\n" +
            "  = 22 now · stagger 0→22/150\n",
            Screen.Log().Substring(10));
        // Screen.Lines holds the one-line form of the same hit, with health and stagger packed
        // between pipes.
        Assert.EndsWith("you → Brute ★★: 22 damage | health 300→278 | stagger 0→22/150\n", Screen.Lines());
    }

    [Fact]
    public void IncomingHitsShowBlocksParryGuardBreakAndDodge()
    {
        World.Start();
        var me = Player.m_localPlayer;
        me.SetMaxHealth(200f);
        me.m_bodyArmor = 12f;
        var round = Host.Item("round", ItemDrop.ItemData.ItemType.Shield);
        round.m_shared.m_blockPower = 40f;
        round.m_shared.m_timedBlockBonus = 1.5f;
        me.m_leftItem = round;
        var brute = Brute();
        var club = Screen.Weapon("$item_club", blunt: 20f);

        me.SetBlocking(true);
        new Attack(brute, club).Hit(me);                   // 40 held by a parry of 60
        // Time passes between the first block and the second, and the log reports the first as a
        // parry and the second as a plain block.
        Engine.Run(1.5f);
        new Attack(brute, club) { m_damageMultiplier = 2f }.Hit(me);   // 80 against 40: the guard breaks
        me.SetBlocking(false);
        new Attack(brute, club).Hit(me);                   // the player still staggers
        me.m_dodgeInvulnerable = true;
        new Attack(brute, club).Hit(me);
        Engine.Step();

        var lines = Screen.Lines().Split('\n');
        // The club's 20 blunt is doubled by the attacker's two stars to 40, so the parry absorbs
        // the whole hit and only stamina is spent.
        Assert.EndsWith("Brute ★★ → you: 0 damage | parry 40 (round) | health 200→200 | stamina −10 | stagger 0→0/100", lines[0]);
        Assert.EndsWith("Brute ★★ → you: 31 damage | blocked 40 (round) | GUARD BROKEN | health 200→169 | stamina −10 | stagger 0→31/100", lines[1]);
        Assert.EndsWith("Brute ★★ → you: 70 damage | STAGGERED | health 169→100 | stagger 31→0/100", lines[2]);
        Assert.EndsWith("Brute ★★ → you: IGNORED (dodge/invulnerable)", lines[3]);
        var log = Screen.Log();
        // Guard break trace: 80 after the stars, the block takes 40, then armor 12 removes 9 of
        // the remaining 40, leaving 31.
        Assert.Contains("    Attacker stars (2★)  ×2.00  40 → 80 (+40)\n  DEFENSE\n    Hit received  80 blunt  = 80\n" +
                        "    Block round  GUARD BROKEN  80 → 40 (−40)\n    Armor 12  40 → 31 (−9)\n", log);
        // While the player is staggered the next hit doubles from 40 to 80, armor 12 removes 10,
        // and 70 lands.
        Assert.Contains("    Target staggered  ×2.00  40 → 80 (+40)\n    Armor 12  80 → 70 (−10)\n", log);
    }

    [Fact]
    public void ProjectilesCarryTheirSwingAndHitsWithoutAttackerNameTheirCause()
    {
        World.Start();
        var me = Player.m_localPlayer;
        // Shoot returns the projectile. It carries the swing's steps, so its later OnHit logs the
        // base damage and skill roll just as a melee hit would.
        var arrow = new Attack(me, Screen.Weapon("$item_bow", pierce: 30f, skill: Skills.SkillType.Bows)).Shoot("arrow");
        arrow.OnHit(Brute());
        // With no attacker the source prints as environment, and the label uses the object name
        // without "(Clone)".
        var cloud = new GameObject("poison cloud(Clone)").AddComponent<Aoe>();
        cloud.m_damage.m_poison = 8f;
        cloud.OnHit(me);
        // A hit with neither attacker nor weapon names its cause after its hit type.
        me.Damage(new HitData { m_damage = { m_blunt = 12f }, m_hitType = HitData.HitType.Drawbridge });
        Engine.Step();

        var log = Screen.Log();
        Assert.Contains("you → Brute ★★  —  15 damage  (health 300 → 285)\n  ATTACK\n    Base damage: Bow  30 pierce  30\n" +
                        "    Skill (with random roll)  ×0.50  30 → 15 (−15)\n  DEFENSE\n", log);
        Assert.Contains("environment → you  —  0 damage  (health 100 → 100)\n  ATTACK\n" +
                        "    Area effect: poison cloud  8 poison (effect's own damage)  8\n", log);
        Assert.Contains("drawbridge → you  —  12 damage  (health 100 → 88)\n  ATTACK\n    Cause: drawbridge  12 blunt  12\n", log);
    }

    [Fact]
    public void DamageOverTimeIsSummedIntoOneLineAfterThreeSeconds()
    {
        World.Start();
        var me = Player.m_localPlayer;
        var adder = Host.Spawn<Character>("$enemy_adder", new Vector3(-2f, 0f, 0f), 40f);
        new Attack(adder, Screen.Weapon("fangs", poison: 25f)).Hit(me);
        new Attack(me, Screen.Weapon("dagger", poison: 20f)).Hit(Brute());
        // At 2.9 s no summed poison line exists yet. It appears once 4.5 s have passed in total.
        Engine.Run(2.9f);
        Assert.DoesNotContain("in 3 s", Screen.Lines());
        Engine.Run(1.6f);

        // The first tick comes a second after the hit; those in the next three seconds join its line.
        var you = Regex.Match(Screen.Lines(), @"you: poison (\d+) in 3 s \(health 100→(\d+)\) — from Adder\n");
        // Summed poison plus the remaining health must equal the starting 100, so the line agrees
        // with the health change. At least 15 of the 25 poison must have landed by now.
        Assert.True(you.Success && int.Parse(you.Groups[1].Value) >= 15 && int.Parse(you.Groups[1].Value) + int.Parse(you.Groups[2].Value) == 100);
        var brute = Regex.Match(Screen.Lines(), @"Brute ★★: poison (\d+) in 3 s \(health 300→(\d+)\) — from Erik\n");
        Assert.True(brute.Success && int.Parse(brute.Groups[1].Value) + int.Parse(brute.Groups[2].Value) == 300);
    }

    [Fact]
    public void StaggersOfCreaturesNearbyAreLoggedAndFarOnesNot()
    {
        World.Start();
        var wolf = Host.Spawn<Character>("$enemy_wolf", new Vector3(5f, 0f, 0f), 80f);
        var near = Brute(10f);
        var far = Brute(100f);
        var jaws = Screen.Weapon("jaws", slash: 100f);
        new Attack(wolf, jaws).Hit(near);
        new Attack(wolf, jaws).Hit(far);
        new Attack(wolf, jaws).Hit(near);
        Engine.Step();

        // The near brute takes two 100-point staggers against a bar of 150. The second tips it
        // over and resets the bar to 0, while the brute 100 m away leaves no line. Each line loses
        // its 10-character prefix, and the final "" is the text after the last newline.
        Assert.Equal(new[] { "Brute ★★ +100 stagger (stagger 0→100/150)", "Brute ★★ STAGGERED", "Brute ★★ +100 stagger (stagger 100→0/150)", "" },
            Array.ConvertAll(Screen.Lines().Split('\n'), l => l.Length > 10 ? l.Substring(10) : l));
    }

    /// <summary>
    /// Mimics a respawn: a new Player becomes the local player and inherits the dead one's name,
    /// skills and last death time. This carries skill loss and the recent-death protection across.
    /// </summary>
    static Player Respawn()
    {
        var dead = Player.m_localPlayer;
        var me = Player.m_localPlayer = Host.Spawn<Player>("Player", Vector3.zero, 100f);
        me.m_playerName = dead.m_playerName;
        me.m_skills = dead.m_skills;
        me.m_lastDeath = dead.m_lastDeath;
        return me;
    }

    /// <summary>
    /// Fall damage goes in the generic m_damage field with the Fall hit type, which the recap lists
    /// as "fall".
    /// </summary>
    static void Fall(Player me, float damage) =>
        me.Damage(new HitData { m_damage = { m_damage = damage }, m_hitType = HitData.HitType.Fall });

    [Fact]
    public void DeathOpensTheRecapWithSourcesSkillsAndTheKillingBlow()
    {
        World.Start();
        var me = Player.m_localPlayer;
        me.m_skills.Get(Skills.SkillType.Swords).m_level = 20f;
        me.m_skills.Get(Skills.SkillType.Bows).m_level = 10f;
        me.m_skills.Get(Skills.SkillType.Bows).m_progress = 0.5f;
        var adder = Host.Spawn<Character>("$enemy_adder", new Vector3(-2f, 0f, 0f), 40f);
        new Attack(adder, Screen.Weapon("fangs", poison: 10f)).Hit(me);
        Engine.Run(2.05f);
        var brute = Brute();
        var club = Screen.Weapon("$item_club", blunt: 20f);
        new Attack(brute, club).Hit(me);
        Fall(me, 16f);
        new Attack(brute, club).Hit(me);
        Engine.Step();

        Assert.True(Log.RecapVisible);
        var recap = Log.Plain(Log.RecapText());
        // Percentages are shares of the 100 damage in the last 10 s: 80 from two brute hits of 40,
        // 16 from the fall, 4 from poison ticks, and 0 from the adder's bite itself. Each skill
        // loses 1.0 level, which is 5% of Swords 20 and 9.5% of Bows 10.5 (level 10 plus progress
        // 0.5).
        Assert.StartsWith("YOU DIED  —  100 damage in the last 10 s\n  Brute ★★: 80 (80%), 2 hits\n  fall: 16 (16%), 1 hit\n" +
                          "  Adder (poison): 4 (4%)\n  Adder: 0 (0%), 1 hit\n\nSKILLS LOST\n" +
                          "  Swords  20.0 → 19.0  (−1.0 · −5.0%)\n  Bows  10.5 → 9.5  (−1.0 · −9.5%)\n  Total lost: 2.0 levels\n\n" +
                          "Killing blow\n", recap);
        Assert.Contains("Brute ★★ → you  —  40 damage  (health 40 → 0)\n", recap);
        Assert.EndsWith("DIED\n\nF8 closes", recap);

        // A second death right after the first falls inside the protection window that Respawn
        // carried over.
        Fall(Respawn(), 200f);
        Engine.Step();
        Assert.Contains("SKILLS LOST\n  No skill loss (protection after a recent death)\n", Log.Plain(Log.RecapText()));

        Game.instance.m_skillResetOnDeath = true;
        var me3 = Respawn();
        // Pushing the last death to negative infinity lifts that protection, so the world's
        // reset-on-death rule decides and clears every skill.
        me3.m_lastDeath = float.NegativeInfinity;
        Fall(me3, 200f);
        Engine.Step();
        Assert.Contains("SKILLS LOST\n  All skills were reset (world rule)\n", Log.Plain(Log.RecapText()));
        Assert.Empty(me3.m_skills.GetSkillList());
    }

    [Fact]
    public void TheLogFileGetsEveryEntryDetailedWithoutTagsAndTheRecap()
    {
        var plugin = World.Start();
        // The file is named by today's date under CombatLog in the world root. Only the bytes
        // appended after its starting length are read, since other runs may have written to the
        // same file.
        var path = Path.Combine(World.Root, "CombatLog", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        long start = File.Exists(path) ? new FileInfo(path).Length : 0;
        var me = Player.m_localPlayer;
        new Attack(me, Screen.Weapon("$item_sword", slash: 40f)).Hit(Brute());
        Fall(me, 200f);
        Engine.Step();

        var bytes = File.ReadAllBytes(path);
        var text = System.Text.Encoding.UTF8.GetString(bytes, (int)start, bytes.Length - (int)start);
        Assert.Contains("you → Brute ★★  —  20 damage  (health 300 → 280)\n  ATTACK\n    Base damage: Iron sword  40 slash  40\n", text);
        Assert.Contains("===== DEATH RECAP =====\nYOU DIED  —  100 damage in the last 10 s\n", text);
        // No "<" at all: rich-text tags never reach the file.
        Assert.DoesNotContain("<", text);

        // With writeFile off, a further death must leave the file length unchanged.
        plugin.writeFile.Value = false;
        long length = new FileInfo(path).Length;
        Fall(Respawn(), 200f);
        Engine.Step();
        Assert.Equal(length, new FileInfo(path).Length);
    }

    [Fact]
    public void MergePairsTheHalfWithTheClosestKeyAndKeepsASideAlreadyHeld()
    {
        World.Start();
        ZDOID a = new ZDOID(99, 1), v = new ZDOID(99, 2);
        Half Attack(float key) => new Half { IsAttack = true, Attacker = a, Victim = v, Key = key, AttackerName = "A", VictimName = "V",
            Steps = { new Step("swing " + key, "", key, key) } };
        Log.Merge(Attack(10f));
        Log.Merge(Attack(20f));
        // Attack halves with keys 10 and 20 are waiting. This defense half comes from a different
        // attacker, so it must not pair with them.
        Log.Merge(new Half { Attacker = new ZDOID(99, 3), Victim = v, Key = 19f, AttackerName = "B", VictimName = "V" });
        // This defense half from attacker A with key 19 pairs with the key-20 half, the closer of
        // the two.
        Log.Merge(new Half { Attacker = a, Victim = v, Key = 19f, AttackerName = "A", VictimName = "V", HpBefore = 50f, HpAfter = 31f });
        Engine.Step();

        Assert.Single(Log.Items);
        // A single entry results, showing the key-20 swing step with the defense half's health
        // figures.
        Assert.Contains("A → V  —  19 damage  (health 50 → 31)\n  ATTACK\n    swing 20  20\n", Screen.Log());
    }

    [Fact]
    public void AnAdjustmentStepShowsOnlyWhereTheHitDiffersFromItsTrace()
    {
        World.Start();
        var me = Player.m_localPlayer;
        var bow = Screen.Weapon("$item_bow", pierce: 30f);
        var arrow = new Attack(me, bow).Shoot("arrow");
        // The arrow's pierce now differs from the 30 in its trace, so an extra step scales the
        // skill result 15 up to 25.
        arrow.m_damage.m_pierce = 10f;
        arrow.OnHit(Brute());
        var close = new Attack(me, bow).Shoot("arrow");
        // A difference this small adds no adjustment step; the entry goes straight from the skill
        // step to DEFENSE.
        close.m_damage.m_pierce = 0.04f;
        close.OnHit(Brute());
        Engine.Step();

        var log = Screen.Log();
        Assert.Contains("    Skill (with random roll)  ×0.50  30 → 15 (−15)\n    Projectile adjustment  ×1.67  15 → 25 (+10)\n  DEFENSE\n", log);
        Assert.Contains("    Skill (with random roll)  ×0.50  30 → 15 (−15)\n  DEFENSE\n", log);
    }
}
