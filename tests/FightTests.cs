/*
 * Tests the fight statistics and the network side of the combat log. Hits are grouped into fights
 * with per-player rows, including pets, kills, overkill, damage taken and healing. The client
 * keeps a capped history, a session total and fights saved to a file. Attack and defense halves
 * travel by routed RPC to the peer that owns the other character and merge there, and the wire
 * formats of Half, CombatEvent and FightSnapshot must read back exactly what was written.
 */
using System;
using System.IO;
using System.Linq;
using GalraVan;
using UnityEngine;
using Xunit;
using Half = GalraVan.Half;

public class FightTests
{
    /// <summary>
    /// The routed RPC name that carries a Half; tests match it against sent calls and deliver
    /// halves through it.
    /// </summary>
    const string HalfRpc = "rentedor_CombatLog_Half2";

    /// <summary>
    /// Fills a fresh package with the given writer and invokes the named RPC addressed to
    /// Host.Peer, so its handler runs as for a received packet.
    /// </summary>
    internal static void Deliver(string rpc, Action<ZPackage> write)
    {
        var p = new ZPackage();
        write(p);
        ZRoutedRpc.instance.InvokeRoutedRPC(Host.Peer, rpc, p);
    }

    /// <summary>
    /// A 10 s fight with one row of two hits and one dead brute that took what the row dealt. When
    /// a pet is named, the row also lists it with 5 damage.
    /// </summary>
    internal static FightSnapshot Snapshot(int id, bool ended, string player, float done, string pet = null) =>
        new FightSnapshot
        {
            Id = id, Ended = ended, Duration = 10f,
            Rows = { new FightSnapshot.Row { Name = player, Done = done, Hits = 2, Pets = pet == null ? new() : new() { new(pet, 5f) } } },
            Foes = { new FightSnapshot.Foe { Name = "$enemy_brute", Dead = true, Taken = done } },
        };

    /// <summary>
    /// A tamed wolf whose follow value holds the owner's name; its damage then counts in that
    /// owner's row.
    /// </summary>
    static Character Pet(string owner, Vector3 at)
    {
        var wolf = Host.Spawn<Character>("$enemy_wolf", at, 80f);
        wolf.m_tamed = true;
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, owner);
        return wolf;
    }

    [Fact]
    public void TheServerGroupsHitsIntoFightsAndEndsThem()
    {
        World.Start();
        Fights.History.Clear();
        var me = Player.m_localPlayer;
        me.m_skills.Get(Skills.SkillType.Swords).m_level = 20f;
        // With 60 health, the sword's 24 and the pet's 30 leave 6, so the second 24 kills with 18
        // overkill.
        var brute = Host.Spawn<Humanoid>("$enemy_brute", new Vector3(3f, 0f, 0f), 60f, 3);
        var sword = new Attack(me, Screen.Weapon("$item_sword", slash: 40f, skill: Skills.SkillType.Swords));
        sword.Hit(brute);                                                          // 24
        new Attack(Pet("Erik", new Vector3(4f, 0f, 0f)), Screen.Weapon("jaws", slash: 30f)).Hit(brute);   // 30
        new Attack(brute, Screen.Weapon("$item_club", blunt: 20f)).Hit(me);       // 40 taken
        var far = Host.Spawn<Character>("$enemy_adder", new Vector3(500f, 0f, 0f), 40f);
        new Attack(Pet("Astrid", new Vector3(502f, 0f, 0f)), Screen.Weapon("jaws", slash: 10f)).Hit(far);
        // Each 1.1 s run keeps the fight open between hits.
        Engine.Run(1.1f);
        me.Heal(25f);
        sword.Hit(brute);                                                          // 6 left: 18 overkill
        Engine.Run(1.1f);

        var fight = Stats.Current;
        Assert.False(fight.Ended);
        var row = Assert.Single(fight.Rows);
        // Done is 60, the brute's full health: overkill is kept apart, and the pet's 30 is
        // included. Taken is the club's 20 doubled by the brute's stars, and Swords earns 24 plus
        // the 6 that landed.
        Assert.Equal(("Erik", 60f, 2, 1, 18f, 40f, 25f), (row.Name, row.Done, row.Hits, row.Kills, row.Overkill, row.Taken, row.Healing));
        Assert.Equal(new[] { ("$enemy_wolf", 30f) }, row.Pets.Select(p => (p.Key, p.Value)));
        Assert.Equal(new[] { ((int)Skills.SkillType.Swords, 30f) }, row.Skills.Select(p => (p.Key, p.Value)));
        Assert.Equal("$enemy_brute ★★", Assert.Single(fight.Foes).Name);

        // Four idle seconds end the fight.
        Engine.Run(4f);
        Assert.True(Stats.Last.Ended);
        Assert.Equal(fight.Id, Stats.Last.Id);
        // The pet far off began a fight of its own, which ends once its adder has been idle long enough.
        Engine.Run(12f);
        // History now holds only the first fight, while the distant pet's separate fight is
        // current, ended, and credits its owner with 10.
        Assert.Equal(fight.Id, Assert.Single(Fights.History).Snap.Id);
        Assert.True(Stats.Current.Ended);
        Assert.Equal(("Astrid", 10f), (Assert.Single(Stats.Current.Rows).Name, Stats.Current.Rows[0].Done));
    }

    [Fact]
    public void TheClientKeepsHistorySessionAndSavedFights()
    {
        World.Start();
        Fights.History.Clear();
        Fights.MaxHistory = 5;
        Deliver("rentedor_CombatLog_Fight", Snapshot(1, false, "Erik", 10f).Write);
        Deliver("rentedor_CombatLog_Fight", Snapshot(2, false, "Astrid", 10f).Write);
        // A second open fight arriving does not displace the current one.
        Assert.Equal(1, Stats.Current.Id);

        // Ids 10 to 16 arrive ended, then id 16 again without a pet. History keeps the newest
        // five, and the repeat replaces its older copy.
        for (int id = 10; id < 17; id++) Deliver("rentedor_CombatLog_Fight", Snapshot(id, true, "Erik", id, "$enemy_wolf").Write);
        Deliver("rentedor_CombatLog_Fight", Snapshot(16, true, "Erik", 16f).Write);
        Assert.Equal(new[] { 16, 15, 14, 13, 12 }, Fights.History.Select(e => e.Snap.Id));
        var session = Fights.Session();
        // Session trace over ids 12 to 16: done 12+13+14+15+16 = 70, hits 5×2, duration 5×10, pets
        // 4×5 = 20, because the replaced 16 has no pet.
        Assert.Equal(("Erik", 70f, 10, 50f), (session.Rows[0].Name, session.Rows[0].Done, session.Rows[0].Hits, session.Duration));
        Assert.Equal(new[] { ("$enemy_wolf", 20f) }, session.Rows[0].Pets.Select(p => (p.Key, p.Value)));

        var file = World.SavedFights;
        File.Delete(file);
        Fights.Load();
        // Save then Load reads the fight back from the file; IsSaved matches by snapshot and time,
        // and Delete leaves the file with no lines.
        Fights.Save(Fights.History[1].Snap, Fights.History[1].When);
        Fights.Load();
        var saved = Assert.Single(Fights.Saved);
        Assert.Equal((15, "Erik", 15f), (saved.Snap.Id, saved.Snap.Rows[0].Name, saved.Snap.Rows[0].Done));
        Assert.True(Fights.IsSaved(Fights.History[1].Snap, Fights.History[1].When));
        Fights.Delete(saved);
        Assert.Empty(File.ReadAllLines(file));

        var foes = new FightSnapshot();
        foreach (var n in new[] { "$enemy_brute", "$enemy_brute", "$enemy_wolf", "$enemy_adder" })
            foes.Foes.Add(new FightSnapshot.Foe { Name = n });
        Assert.Equal("Brute ×2, Wolf, Adder", Fights.Title(foes));
        foes.Foes.Add(new FightSnapshot.Foe { Name = "Troll" });
        foes.Foes.Add(new FightSnapshot.Foe { Name = "Bat" });
        // The "$enemy_" prefix is dropped and the name capitalised, with repeats counted as ×2.
        // Only three distinct names are listed; here two more show as "+2".
        Assert.Equal("Brute ×2, Wolf, Adder, +2", Fights.Title(foes));
    }

    [Fact]
    public void HalvesTravelToTheOwnerOfTheOtherCharacterAndMergeThere()
    {
        World.Start();
        var rpc = ZRoutedRpc.instance;
        rpc.Sent.Clear();
        var astrid = Host.Spawn<Player>("Player", new Vector3(2f, 0f, 0f), 100f);
        astrid.m_playerName = "Astrid";
        // Owner 2 puts the other player under a different peer.
        astrid.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
        var sword = new Attack(Player.m_localPlayer, Screen.Weapon("$item_sword", slash: 40f));
        sword.Hit(astrid);

        // Both the attack half and the damage go to peer 2. Local health stays at 100 and no entry
        // exists yet until the defense half returns.
        Assert.Equal(new[] { (2L, HalfRpc), (2L, "RPC_Damage") }, rpc.Sent.Select(c => (c.Target, c.Method)));
        var attack = Half.Read(new ZPackage(rpc.Sent[0].Bytes));
        Assert.True(attack.IsAttack);
        Assert.Equal(20f, attack.Key);
        Assert.Equal(100f, astrid.GetHealth());
        Assert.Empty(Log.Items);

        // The returned defense half has armor 5 taking 20 to 15; merged with the waiting attack
        // half it yields the full entry.
        Deliver(HalfRpc, new Half { Attacker = attack.Attacker, Victim = attack.Victim, Key = 20f, AttackerName = "Erik",
            VictimName = "Astrid", HpBefore = 100f, HpAfter = 85f, Instant = 15f, DamageText = "%Dslash=20",
            Steps = { new Step(Lang.K("st_armor", "5"), "", 20f, 15f) } }.Write);
        Assert.Contains("you → Astrid  —  15 damage  (health 100 → 85)\n  ATTACK\n    Base damage: Iron sword  40 slash  40\n", Screen.Log());
        Assert.Contains("  DEFENSE\n    Hit received  20 slash  = 20\n    Armor 5  20 → 15 (−5)\n", Screen.Log());

        // This hit's defense half never arrives: at 1.4 s it is still pending, and by 1.6 s it is
        // logged with only the attack side.
        sword.Hit(astrid);
        Engine.Run(1.4f);
        Assert.Single(Log.Items);
        Engine.Run(0.2f);
        Assert.EndsWith("you → Astrid: hit 20 (defense calculated on another PC without the mod)\n", Screen.Lines());

        // A package holding just a bool cannot be read as a Half, so no entry is added and a
        // warning is logged.
        Deliver(HalfRpc, p => p.Write(true));
        Assert.Equal(2, Log.Items.Count);
        Assert.StartsWith("warning: [Combat Log] invalid packet from another player: ", Debug.Logged[^1]);
    }

    [Fact]
    public void WireFormatsReadBackWhatTheyWrote()
    {
        var half = new Half { IsAttack = true, Attacker = new ZDOID(3, 4), Victim = new ZDOID(5, 6), Key = 7.5f, AttackerName = "a",
            VictimName = "v", Steps = { new Step("l", null, 1f, 2f) }, HpBefore = 9f, HpAfter = 8f, HpMax = 10f, Parry = true,
            Timed = true, Staggered = true, Killed = true, BlockKind = "k", Held = 3f, Stamina = 4f, StaggerBefore = 1f,
            StaggerAfter = 2f, StaggerMax = 3f, Instant = 5f, Dot = 6f, DamageText = "%Dslash=1" };
        var p = new ZPackage();
        half.Write(p);
        var h = Half.Read(new ZPackage(p.GetArray()));
        Assert.Equal((true, new ZDOID(3, 4), new ZDOID(5, 6), 7.5f, "a", "v", 9f, 8f, 10f),
            (h.IsAttack, h.Attacker, h.Victim, h.Key, h.AttackerName, h.VictimName, h.HpBefore, h.HpAfter, h.HpMax));
        // Blocked, GuardBroken and Dodged were never set and must read back false.
        Assert.Equal((false, true, true, false, false, true, true, "k", 3f, 4f, 1f, 2f, 3f, 5f, 6f, "%Dslash=1"),
            (h.Blocked, h.Parry, h.Timed, h.GuardBroken, h.Dodged, h.Killed, h.Staggered, h.BlockKind, h.Held, h.Stamina,
             h.StaggerBefore, h.StaggerAfter, h.StaggerMax, h.Instant, h.Dot, h.DamageText));
        Assert.Equal(("l", "", 1f, 2f), (h.Steps[0].Label, h.Steps[0].Detail, h.Steps[0].Before, h.Steps[0].After));

        var e = new CombatEvent { AttackerSide = Side.Pet, VictimSide = Side.Enemy, AttackerName = "w", VictimName = "b",
            AttackerOwner = "o", AttackerId = new ZDOID(1, 2), VictimId = new ZDOID(3, 4), Amount = 5f, Overkill = 6f,
            Killed = true, Heal = true, Skill = 7, Position = new Vector3(1f, 2f, 3f) };
        p = new ZPackage();
        e.Write(p);
        var r = CombatEvent.Read(new ZPackage(p.GetArray()));
        // The unset VictimOwner reads back as "" and the unset Dot as false.
        Assert.Equal((Side.Pet, Side.Enemy, "w", "b", "o", "", new ZDOID(1, 2), new ZDOID(3, 4), 5f, 6f, true, false, true, 7, 3f),
            (r.AttackerSide, r.VictimSide, r.AttackerName, r.VictimName, r.AttackerOwner, r.VictimOwner, r.AttackerId, r.VictimId,
             r.Amount, r.Overkill, r.Killed, r.Dot, r.Heal, r.Skill, r.Position.z));

        // Round-trips a snapshot with a pet, a skill and a foe, checking every nested list
        // survives.
        var s = Snapshot(9, true, "Erik", 12f, "$enemy_wolf");
        s.Rows[0].Skills.Add(new(1, 12f));
        p = new ZPackage();
        s.Write(p);
        var f = FightSnapshot.Read(new ZPackage(p.GetArray()));
        Assert.Equal((9, true, 10f, "Erik", 12f, 2, "$enemy_wolf", 5f, 1, 12f),
            (f.Id, f.Ended, f.Duration, f.Rows[0].Name, f.Rows[0].Done, f.Rows[0].Hits, f.Rows[0].Pets[0].Key, f.Rows[0].Pets[0].Value,
             f.Rows[0].Skills[0].Key, f.Rows[0].Skills[0].Value));
        Assert.Equal(("$enemy_brute", true, 12f), (f.Foes[0].Name, f.Foes[0].Dead, f.Foes[0].Taken));
    }
}
