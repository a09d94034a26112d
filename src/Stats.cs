using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalraVan;

/// <summary>Server-side fight tracking. Clients send each hit that concerns a fight to the server, which
/// groups the hits into fights by participants and proximity and sends snapshots to everyone. Hits are
/// attributed to a *side*: Player, Pet, Enemy or Environment. A pet's damage is credited to its owner's row
/// and is also listed under that row by the pet's name.</summary>
internal static class Stats
{
    const string EventRpc = "rentedor_CombatLog_Event";
    const string FightRpc = "rentedor_CombatLog_Fight";
    const string OwnerKey = "rentedor_nt_ownername";

    /// <summary>An engaged enemy that neither deals nor takes damage for this long leaves the fight.</summary>
    static ConfigEntry<float> idleTimeout;

    /// <summary>Quiet time after the last enemy is gone before the fight closes.</summary>
    static ConfigEntry<float> graceSeconds;

    /// <summary>A new hit within this distance of an ongoing fight joins it.</summary>
    static ConfigEntry<float> joinRadius;

    /// <summary>
    /// Bound by reflection in Init; calling Send before Init would fail.
    /// </summary>
    static Func<ZRoutedRpc, long> getServerPeerID;

    public static FightSnapshot Current;
    public static FightSnapshot Last;
    public static int Received;

    static float lastBroadcast;
    const float BroadcastInterval = 1f;

    static readonly List<Fight> fights = new();
    static int nextId = 1;

    public static void Init(ConfigFile config, Harmony h)
    {
        idleTimeout = config.Bind("Fights (server)", "Idle seconds", 12f, new ConfigDescription("An engaged enemy that neither deals nor takes damage for this long leaves the fight.",
            new AcceptableValueRange<float>(3f, 120f)));
        graceSeconds = config.Bind("Fights (server)", "End grace seconds", 4f, new ConfigDescription("Quiet time after the last enemy is gone before the fight closes.",
            new AcceptableValueRange<float>(0f, 60f)));
        joinRadius = config.Bind("Fights (server)", "Join radius", 60f, new ConfigDescription("A new hit within this distance of an ongoing fight joins it.",
            new AcceptableValueRange<float>(10f, 300f)));

        getServerPeerID = AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

        // Healing doesn't go through Damage(), so it's observed as the health change around Heal().
        h.Patch(AccessTools.Method(typeof(Character), nameof(Character.Heal)),
            prefix: new HarmonyMethod(typeof(Stats), nameof(HealPrefix)),
            postfix: new HarmonyMethod(typeof(Stats), nameof(HealPostfix)));
    }

    public static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<ZPackage>(EventRpc, OnEvent);
        ZRoutedRpc.instance.Register<ZPackage>(FightRpc, OnFight);
        // Re-registering starts with no fights and no snapshots, so nothing from an earlier
        // session carries over.
        fights.Clear();
        Current = Last = null;
    }

    /// <summary>Who this hit belongs to. Tamed creatures are pets, with their owner's name when it's known.</summary>
    static Side SideOf(Character c, out string owner)
    {
        owner = "";
        if (c == null) return Side.Environment;
        if (c is Player) return Side.Player;
        if (c.IsTamed())
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (z != null)
            {
                owner = z.GetString(OwnerKey);
                // Falls back to the follow target when no owner name is stored, which may be empty
                // too; an empty owner is treated as unknown.
                if (owner.Length == 0) owner = z.GetString(ZDOVars.s_follow);
            }
            return Side.Pet;
        }
        return Side.Enemy;
    }

    /// <summary>Send this hit to the server, but only if it's about a fight: a player or pet hitting an
    /// enemy, or an enemy or the environment hitting a player or pet. Everything else stays at the sender.</summary>
    public static void ReportDamage(Character victim, HitData hit, float lost, float attempted, float hpBefore, bool dot)
    {
        if (ZRoutedRpc.instance == null || victim == null || lost <= 0f) return;
        Character atk = hit.GetAttacker();
        CombatEvent e = new();
        e.AttackerSide = SideOf(atk, out e.AttackerOwner);
        e.VictimSide = SideOf(victim, out e.VictimOwner);
        bool atkSide = e.AttackerSide is Side.Player or Side.Pet, victSide = e.VictimSide is Side.Player or Side.Pet;
        if (!((atkSide && e.VictimSide == Side.Enemy) || (victSide && e.AttackerSide is Side.Enemy or Side.Environment))) return;

        e.AttackerName = Combat.Source(atk, hit);
        e.VictimName = Combat.Name(victim);
        e.AttackerId = Combat.Id(atk);
        e.VictimId = Combat.Id(victim);
        e.Amount = lost;
        e.Killed = victim.IsDead() || victim.GetHealth() <= 0f;
        // Overkill is what the hit would have taken beyond the health left: attempting 50 on a
        // victim with 30 gives 20; hits that don't kill give none.
        e.Overkill = e.Killed ? Mathf.Max(0f, attempted - hpBefore) : 0f;
        e.Dot = dot;
        e.Skill = (int)hit.m_skill;
        e.Position = victim.transform.position;
        Send(e);
    }

    static void HealPrefix(Character __instance, out float __state) => __state = __instance.GetHealth();

    static void HealPostfix(Character __instance, float __state)
    {
        // Only the local player's heals during an open fight they're part of are reported.
        if (__instance is not Player p || p != Player.m_localPlayer || Current is not { Ended: false }) return;
        float got = __instance.GetHealth() - __state;
        // Small gains below half a point are dropped, so regeneration ticks don't count as
        // healing.
        if (got < 0.5f) return;
        bool inFight = false;
        // Rows are keyed by player name, so the heal counts only if the local player's name
        // already has a row in the current snapshot.
        foreach (var r in Current.Rows) if (r.Name == p.GetPlayerName()) { inFight = true; break; }
        if (!inFight) return;
        Send(new CombatEvent { Heal = true, VictimSide = Side.Player, VictimName = p.GetPlayerName(),
            VictimId = p.GetZDOID(), Amount = got, Position = p.transform.position });
    }

    static void Send(CombatEvent e)
    {
        ZPackage pkg = new();
        e.Write(pkg);
        ZRoutedRpc.instance.InvokeRoutedRPC(getServerPeerID(ZRoutedRpc.instance), EventRpc, pkg);
    }

    /// <summary>A fight snapshot from the server. Every client receives every fight.</summary>
    static void OnFight(long sender, ZPackage pkg)
    {
        try
        {
            var s = FightSnapshot.Read(pkg);
            // A fight without our row doesn't replace a different fight that's still open.
            var me = Player.m_localPlayer;
            bool mine = false;
            if (me != null) foreach (var r in s.Rows) if (r.Name == me.GetPlayerName()) { mine = true; break; }
            // Snapshots from other fights are ignored only while our current fight is open; once
            // it has ended, any fight's snapshot replaces Current.
            if (!mine && Current is { Ended: false } && Current.Id != s.Id) return;
            Current = s;
            // Last and the ended callback are only set for fights the local player appears in by
            // name.
            if (s.Ended && mine) { Last = s; Fights.OnEnded(s); }
            Received++;
        }
        catch (Exception e) { Debug.LogWarning("[Combat Log] invalid fight data: " + e.Message); }
    }

    static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    static void OnEvent(long sender, ZPackage pkg)
    {
        if (!IsServer) return;
        CombatEvent e;
        try { e = CombatEvent.Read(pkg); }
        catch (Exception ex) { Debug.LogWarning("[Combat Log] invalid combat event: " + ex.Message); return; }
        float now = Time.time;

        // Attribute the fight by who's in it and by proximity, so a player's damage to a monster and that
        // monster biting the player end up in the same fight.
        string player = PlayerOf(e, true) ?? PlayerOf(e, false);
        // Only enemy ids key a fight's Foes; a hit between a player or pet and the environment has
        // no foe, so it can only join an existing fight by player name or by distance.
        var foe = e.AttackerSide == Side.Enemy ? e.AttackerId : e.VictimSide == Side.Enemy ? e.VictimId : ZDOID.None;
        Fight f = FindFight(player, foe, e.Position);
        if (f == null)
        {
            if (e.Heal || foe == ZDOID.None) return; // a heal or a hit without an enemy doesn't start a fight
            f = new Fight { Id = nextId++, Start = now };
            // A new fight is always created here with Start equal to LastEvent, so Broadcast's
            // minimum of one second keeps Duration from being zero for a fight of a single hit.
            fights.Add(f);
        }

        f.LastEvent = now;
        // The fight's position follows the latest event, so a fight that moves keeps its join
        // radius centred on the action rather than on where it began.
        f.Position = e.Position;
        f.Dirty = true;
        if (foe != ZDOID.None)
        {
            if (!f.Foes.TryGetValue(foe, out var fi)) f.Foes[foe] = fi = new FoeInfo { Name = e.AttackerSide == Side.Enemy ? e.AttackerName : e.VictimName };
            fi.LastSeen = now;
            fi.Position = e.Position;
            if (e.VictimSide == Side.Enemy) { fi.Taken += e.Amount; if (e.Killed) fi.Dead = true; }
        }

        if (e.Heal) { Row(f, e.VictimName).Healing += e.Amount; return; }

        if (e.VictimSide == Side.Enemy)
        {
            // A player's own hit credits the player; a pet's credits its owner, listed under the pet's name.
            string who = e.AttackerSide == Side.Player ? e.AttackerName : e.AttackerOwner;
            // An owner-less pet gets its own row under its name, and that row also lists the pet's
            // damage under the same name.
            if (who.Length == 0) who = e.AttackerName; // an owner-less pet still gets a row
            var p = Row(f, who);
            p.Done += e.Amount;
            p.Overkill += e.Overkill;
            // Only a player's direct, non-DoT hits count as hits; pet hits and damage over time
            // add damage but no hit count.
            if (!e.Dot && e.AttackerSide == Side.Player) p.Hits++;
            if (e.Killed) p.Kills++;
            if (e.AttackerSide == Side.Pet) { p.Pets.TryGetValue(e.AttackerName, out float had); p.Pets[e.AttackerName] = had + e.Amount; }
            else { p.Skills.TryGetValue(e.Skill, out float had); p.Skills[e.Skill] = had + e.Amount; }
        }
        else if (e.VictimSide == Side.Player) Row(f, e.VictimName).Taken += e.Amount;
    }

    static string PlayerOf(CombatEvent e, bool attacker)
    {
        Side side = attacker ? e.AttackerSide : e.VictimSide;
        if (side == Side.Player) return attacker ? e.AttackerName : e.VictimName;
        if (side == Side.Pet) { string o = attacker ? e.AttackerOwner : e.VictimOwner; return o.Length > 0 ? o : null; }
        return null;
    }

    static PStats Row(Fight f, string name) => f.Players.TryGetValue(name, out var p) ? p : (f.Players[name] = new PStats { Name = name });

    static Fight FindFight(string player, ZDOID foe, Vector3 pos)
    {
        // Matching by participant is tried before distance, so an enemy or player already in one
        // open fight stays in it even when another open fight is nearer.
        foreach (var f in fights)
            if (!f.Ended && ((foe != ZDOID.None && f.Foes.ContainsKey(foe)) || (player != null && f.Players.ContainsKey(player)))) return f;
        foreach (var f in fights)
        {
            if (f.Ended) continue;
            if (Vector3.Distance(f.Position, pos) <= joinRadius.Value) return f;
            // Dead foes are skipped so a corpse's position doesn't keep pulling new hits into a
            // fight; the fight's own Position is still the last event's.
            foreach (var fo in f.Foes.Values) if (!fo.Dead && Vector3.Distance(fo.Position, pos) <= joinRadius.Value) return f;
        }
        return null;
    }

    public static void Tick()
    {
        if (!IsServer || ZRoutedRpc.instance == null) return;
        float now = Time.time;
        // Both idle checks and broadcasts run at most once per BroadcastInterval, so a fight can
        // close up to about a second after its grace time has passed.
        if (now - lastBroadcast < BroadcastInterval) return;
        lastBroadcast = now;
        // Iterating backwards lets ended fights be removed with RemoveAt without skipping the next
        // element.
        for (int i = fights.Count - 1; i >= 0; i--)
        {
            var f = fights[i];
            if (!f.Ended)
            {
                bool anyEngaged = false;
                // A foe counts as engaged only while alive and seen within the idle timeout; both
                // hits it deals and hits it takes refresh LastSeen.
                foreach (var fo in f.Foes.Values) if (!fo.Dead && now - fo.LastSeen < idleTimeout.Value) { anyEngaged = true; break; }
                // With no enemy engaged, the fight closes once the grace time since its last event has passed.
                if (!anyEngaged && now - f.LastEvent >= graceSeconds.Value) { f.Ended = true; f.Dirty = true; }
            }
            // An ending fight is always marked dirty first, so its final snapshot is broadcast
            // before it's removed; after removal no further events can reach it.
            if (f.Dirty) { f.Dirty = false; Broadcast(f, now); }
            if (f.Ended) fights.RemoveAt(i);
        }
    }

    static void Broadcast(Fight f, float now)
    {
        var snap = new FightSnapshot
        {
            Id = f.Id,
            Ended = f.Ended,
            Duration = Mathf.Max(1f, f.LastEvent - f.Start),
        };
        foreach (var p in f.Players.Values)
        {
            var r = new FightSnapshot.Row
            {
                Name = p.Name, Done = p.Done, Overkill = p.Overkill, Taken = p.Taken,
                Healing = p.Healing, Kills = p.Kills, Hits = p.Hits,
            };
            foreach (var kv in p.Pets) r.Pets.Add(kv);
            foreach (var kv in p.Skills) r.Skills.Add(kv);
            snap.Rows.Add(r);
        }
        // Rows are sent sorted by damage done, highest first.
        snap.Rows.Sort((a, b) => b.Done.CompareTo(a.Done));
        foreach (var fo in f.Foes.Values)
            snap.Foes.Add(new FightSnapshot.Foe { Name = fo.Name, Dead = fo.Dead, Taken = fo.Taken });
        ZPackage pkg = new();
        snap.Write(pkg);
        // Target 0 sends the snapshot to every peer.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, FightRpc, pkg);
    }

    class PStats { public string Name; public float Done, Overkill, Taken, Healing; public int Kills, Hits; public Dictionary<string, float> Pets = new(); public Dictionary<int, float> Skills = new(); }
    class FoeInfo { public string Name; public bool Dead; public float LastSeen, Taken; public Vector3 Position; }
    class Fight
    {
        public int Id;
        public float Start, LastEvent;
        public bool Ended, Dirty;
        public Vector3 Position;
        public Dictionary<string, PStats> Players = new();
        public Dictionary<ZDOID, FoeInfo> Foes = new();
    }
}
