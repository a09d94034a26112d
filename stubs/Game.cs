// Stand-in for the game the mod is loaded into, whose assembly no registry serves here: its characters and
// their combat pipeline (a swing, the hit's delivery to the victim's owner, modifiers, blocking, resistances,
// armor, damage over time, stagger, death and the skills lost with it), its network objects (ZDO, ZNetView,
// ZPackage, ZRoutedRpc between this peer and others) and its localization, done plainly, worked out from
// what the mod's patches read. Methods the mod patches are never inlined, so a patch always takes effect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    static uint next;
    public readonly ZDOID m_uid;
    long owner;
    readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    public ZDO(long owner) { this.owner = owner; m_uid = new ZDOID(owner, ++next); }
    public long GetOwner() => owner;
    public void SetOwner(long peer) { owner = peer; }
    public string GetString(string key) => strings.TryGetValue(key, out var v) ? v : "";
    public void Set(string key, string value) { strings[key] = value; }
}

public static class ZDOVars
{
    /// <summary>A tamed creature's ZDO names the player it follows under this key.</summary>
    public static readonly string s_follow = "follow";
}

/// <summary>An object's network identity: a ZDO, owned by the peer that creates it.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO zdo;
    void Awake() { zdo = new ZDO(ZRoutedRpc.instance.m_id); }
    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
}

/// <summary>A binary package: values written in order and read back in the same order.</summary>
public class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public byte[] GetArray() => stream.ToArray();
    public void Write(bool v) => writer.Write(v);
    public void Write(byte v) => writer.Write(v);
    public void Write(int v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public bool ReadBool() => reader.ReadBoolean();
    public byte ReadByte() => reader.ReadByte();
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

/// <summary>
/// Calls routed between peers by method name. A call to this peer, or to everybody (0), reaches the
/// handler registered here; a call to another peer leaves this peer and is kept in Sent.
/// </summary>
public class ZRoutedRpc
{
    public class Call { public long Target; public string Method; public byte[] Bytes; }

    public static ZRoutedRpc instance;
    public readonly long m_id;
    /// <summary>What left this peer for another, in order.</summary>
    public readonly List<Call> Sent = new List<Call>();
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id) { m_id = id; instance = this; }

    public void Register<T>(string name, Action<long, T> handler) { handlers[name] = handler; }

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        var bytes = parameters.Length > 0 && parameters[0] is ZPackage p ? p.GetArray() : null;
        if (target != m_id && target != 0L)
        {
            Sent.Add(new Call { Target = target, Method = method, Bytes = bytes });
            return;
        }
        if (handlers.TryGetValue(method, out var h)) ((Action<long, ZPackage>)h)(m_id, new ZPackage(bytes ?? new byte[0]));
    }

    /// <summary>The server is this peer when ZNet says so; the stand-in knows no other server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => ZNet.instance != null && ZNet.instance.IsServer() ? m_id : 0L;
}

public class ZNet
{
    public static ZNet instance;
    readonly bool server;
    public ZNet(bool server) { this.server = server; instance = this; }
    public bool IsServer() => server;
}

public class ZNetScene : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

/// <summary>The world: its damage rates and its rule for skills on death.</summary>
public class Game
{
    public static Game instance;
    public float m_playerDamageRate = 1f;
    public float m_enemyDamageRate = 1f;
    public bool m_skillResetOnDeath;
    public Game() { instance = this; }
}

/// <summary>The game's words for its $tokens, in the selected language; the host fills the table.</summary>
public class Localization
{
    public static Localization instance;
    public string m_language;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public Localization(string language) { m_language = language; instance = this; }
    public string GetSelectedLanguage() => m_language;
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public class HitData
{
    public enum HitType
    {
        Undefined, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree,
        Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean, Lava, Incinerator, Drawbridge
    }

    public enum DamageModifier { Normal, Resistant, VeryResistant, SlightlyResistant, Weak, VeryWeak, SlightlyWeak, Immune, Ignore }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotal() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes o)
        {
            m_damage += o.m_damage; m_blunt += o.m_blunt; m_slash += o.m_slash; m_pierce += o.m_pierce; m_fire += o.m_fire;
            m_frost += o.m_frost; m_lightning += o.m_lightning; m_poison += o.m_poison; m_spirit += o.m_spirit;
        }

        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f;
            m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    /// <summary>The victim's weak spot this hit struck, or -1.</summary>
    public short m_weakSpot = -1;

    public HitData Clone() => (HitData)MemberwiseClone();

    /// <summary>What a projectile or an area effect hits with: its own damage, added to a copy of the swing's hit if any.</summary>
    internal static HitData Landing(HitData swing, DamageTypes own)
    {
        var hit = swing != null ? swing.Clone() : new HitData();
        hit.m_damage.Add(own);
        return hit;
    }
    public Character GetAttacker() => Character.Find(m_attacker);
    public float GetTotalDamage() => m_damage.GetTotal();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>Armor takes its share: the damage keeps total / (total + armor) of itself.</summary>
    public void ApplyArmor(float ac)
    {
        float total = GetTotalDamage();
        if (ac > 0f && total > 0f) m_damage.Modify(total / (total + ac));
    }

    public void ApplyResistance(DamageModifiers mods, out DamageModifier significant)
    {
        significant = DamageModifier.Normal;
        m_damage.m_blunt = Resist(m_damage.m_blunt, mods.m_blunt, ref significant);
        m_damage.m_slash = Resist(m_damage.m_slash, mods.m_slash, ref significant);
        m_damage.m_pierce = Resist(m_damage.m_pierce, mods.m_pierce, ref significant);
        m_damage.m_fire = Resist(m_damage.m_fire, mods.m_fire, ref significant);
        m_damage.m_frost = Resist(m_damage.m_frost, mods.m_frost, ref significant);
        m_damage.m_lightning = Resist(m_damage.m_lightning, mods.m_lightning, ref significant);
        m_damage.m_poison = Resist(m_damage.m_poison, mods.m_poison, ref significant);
        m_damage.m_spirit = Resist(m_damage.m_spirit, mods.m_spirit, ref significant);
    }

    static float Resist(float amount, DamageModifier mod, ref DamageModifier significant)
    {
        if (amount > 0f && mod != DamageModifier.Normal && significant == DamageModifier.Normal) significant = mod;
        switch (mod)
        {
            case DamageModifier.Resistant: return amount * 0.5f;
            case DamageModifier.VeryResistant: return amount * 0.25f;
            case DamageModifier.SlightlyResistant: return amount * 0.75f;
            case DamageModifier.Weak: return amount * 1.5f;
            case DamageModifier.VeryWeak: return amount * 2f;
            case DamageModifier.SlightlyWeak: return amount * 1.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return amount;
        }
    }
}

public class Skills
{
    public enum SkillType { None = 0, Swords, Bows, Blocking }

    public class SkillDef { public SkillType m_skill; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        /// <summary>Progress toward the next level, 0 to 1.</summary>
        public float m_progress;
        public float GetLevelPercentage() => m_progress;
    }

    /// <summary>The share of each level a death takes.</summary>
    public float m_deathLowerFactor = 0.05f;
    readonly List<Skill> skills = new List<Skill>();

    public List<Skill> GetSkillList() => skills;

    public Skill Get(SkillType type)
    {
        foreach (var s in skills) if (s.m_info.m_skill == type) return s;
        var n = new Skill { m_info = new SkillDef { m_skill = type } };
        skills.Add(n);
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (var s in skills) { s.m_level -= s.m_level * m_deathLowerFactor; s.m_progress = 0f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear() { skills.Clear(); }
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Shield, Bow }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType;
            public float m_blockPower;
            public float m_timedBlockBonus = 1f;
        }

        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
    }
}

public class StatusEffect
{
    public string m_name = "";
    /// <summary>Scales the owner's outgoing hits.</summary>
    public float m_attackMultiplier = 1f;
    /// <summary>Scales the hits the owner takes.</summary>
    public float m_damageTakenMultiplier = 1f;
    /// <summary>Damage over time: what one tick deals, how many ticks are left, and whose it is.</summary>
    public HitData.DamageTypes m_tick;
    public int m_ticksLeft;
    public ZDOID m_attacker;
    internal float m_tickTimer;
}

/// <summary>A character's status effects.</summary>
public class SEMan
{
    const int Ticks = 5;
    readonly Character m_character;
    readonly List<StatusEffect> effects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => effects;
    public void AddStatusEffect(StatusEffect se) { effects.Add(se); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (var se in effects) hitData.ApplyModifier(se.m_attackMultiplier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var se in effects) hit.ApplyModifier(se.m_damageTakenMultiplier);
    }

    /// <summary>Damage taken off a hit to be dealt over time, a fifth each second.</summary>
    internal void AddOverTime(string name, HitData.DamageTypes damage, ZDOID attacker)
    {
        if (damage.GetTotal() <= 0f) return;
        damage.Modify(1f / Ticks);
        effects.Add(new StatusEffect { m_name = name, m_tick = damage, m_ticksLeft = Ticks, m_attacker = attacker });
    }

    /// <summary>Once a second while an effect has damage left, a tick that goes straight to ApplyDamage.</summary>
    internal void Update(float dt)
    {
        foreach (var se in effects.ToArray())
        {
            if (se.m_ticksLeft <= 0) continue;
            se.m_tickTimer += dt;
            if (se.m_tickTimer < 1f) continue;
            se.m_tickTimer -= 1f;
            se.m_ticksLeft--;
            m_character.ApplyDamage(new HitData { m_damage = se.m_tick, m_attacker = se.m_attacker });
            if (se.m_ticksLeft == 0) effects.Remove(se);
        }
    }
}

public class Character : MonoBehaviour
{
    static readonly List<Character> all = new List<Character>();

    public string m_name = "";
    public int m_level = 1;
    /// <summary>Maximum health.</summary>
    public float m_health = 100f;
    /// <summary>The stagger bar fills at this share of the maximum health.</summary>
    public float m_staggerDamageFactor = 0.5f;
    public bool m_tamed;
    public HitData.DamageModifiers m_damageModifiers;
    public List<HitData.DamageModifiers> m_weakSpots = new List<HitData.DamageModifiers>();
    /// <summary>States the host sets: a roll's invulnerability, a teleport, a cutscene.</summary>
    public bool m_dodgeInvulnerable, m_teleporting, m_inCutscene;
    public SEMan m_seman;
    protected ZNetView m_nview;
    float m_hp;
    float m_staggerDamage;
    float m_staggerTime = float.NegativeInfinity;
    bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        m_hp = m_health;
        all.Add(this);
    }

    /// <summary>Health dies at 0 on the next frame, after the hit that took it has finished.</summary>
    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (!m_dead && m_hp <= 0f) { m_dead = true; OnDeath(); }
    }

    public static Character Find(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        foreach (var c in all) if (c.GetZDOID() == id) return c;
        return null;
    }

    public void SetMaxHealth(float hp) { m_health = hp; m_hp = hp; }
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public int GetLevel() => m_level;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => m_hp / m_health;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool IsTamed() => m_tamed;
    public bool IsStaggering() => Time.time - m_staggerTime < 1f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 1f;
    float GetStaggerTreshold() => m_health * m_staggerDamageFactor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (!m_dead) m_hp = Mathf.Min(m_health, m_hp + hp);
    }

    /// <summary>The hit goes to the victim's owner: handled here when this peer owns it, else sent there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        long owner = m_nview.GetZDO().GetOwner();
        if (owner != ZRoutedRpc.instance.m_id) ZRoutedRpc.instance.InvokeRoutedRPC(owner, "RPC_Damage", hit);
        else RPC_Damage(owner, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || IsTeleporting() || InCutscene() || m_dodgeInvulnerable) return;
        Character attacker = hit.GetAttacker();
        if (attacker is Player) hit.ApplyModifier(Game.instance.m_playerDamageRate);
        else if (attacker != null) hit.ApplyModifier(Game.instance.m_enemyDamageRate);
        if (IsStaggering()) hit.ApplyModifier(2f);
        m_seman.OnDamaged(hit, attacker);
        if (this is Humanoid humanoid && humanoid.IsBlocking()) humanoid.BlockAttack(hit, attacker);
        hit.ApplyResistance(hit.m_weakSpot >= 0 ? m_weakSpots[hit.m_weakSpot] : m_damageModifiers, out HitData.DamageModifier significant);
        if (this is Player player) hit.ApplyArmor(player.GetBodyArmor());
        // Poison, fire and spirit leave the hit and are dealt over time.
        m_seman.AddOverTime("Poisoned", new HitData.DamageTypes { m_poison = hit.m_damage.m_poison }, hit.m_attacker);
        m_seman.AddOverTime("Burning", new HitData.DamageTypes { m_fire = hit.m_damage.m_fire }, hit.m_attacker);
        m_seman.AddOverTime("Spirit", new HitData.DamageTypes { m_spirit = hit.m_damage.m_spirit }, hit.m_attacker);
        hit.m_damage.m_poison = hit.m_damage.m_fire = hit.m_damage.m_spirit = 0f;
        ApplyDamage(hit);
    }

    /// <summary>Health drops by the hit's total, and its physical part charges the stagger bar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ApplyDamage(HitData hit)
    {
        m_hp = Mathf.Max(0f, m_hp - hit.GetTotalDamage());
        var d = hit.m_damage;
        AddStaggerDamage(d.m_damage + d.m_blunt + d.m_slash + d.m_pierce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddStaggerDamage(float damage)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetStaggerTreshold()) { m_staggerDamage = 0f; Stagger(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Stagger() { m_staggerTime = Time.time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() { }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    public float m_stamina = 100f;
    /// <summary>Stamina a block spends.</summary>
    public float m_blockStaminaDrain = 10f;
    bool m_blocking;
    /// <summary>Seconds since the block was raised, or -1.</summary>
    float m_blockTimer = -1f;

    protected override void Update()
    {
        base.Update();
        if (m_blocking) m_blockTimer += Time.deltaTime;
    }

    public void SetBlocking(bool on) { m_blocking = on; m_blockTimer = on ? 0f : -1f; }
    public bool IsBlocking() => m_blocking;
    public float GetStamina() => m_stamina;
    ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    /// <summary>
    /// The blocker holds back up to its block power (times its timed-block bonus right after the block
    /// is raised), for stamina; a blocker without the stamina holds nothing, and one that can't hold the
    /// whole hit staggers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool timed = m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float power = blocker.m_shared.m_blockPower * (timed ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        bool enough = m_stamina >= m_blockStaminaDrain;
        m_stamina = Mathf.Max(0f, m_stamina - m_blockStaminaDrain);
        float held = enough ? Mathf.Min(total, power) : 0f;
        if (total > 0f) hit.ApplyModifier((total - held) / total);
        if (!enough || total > power) Stagger();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public float m_bodyArmor;
    /// <summary>Skills and the time of the last death; the host carries both to the respawned player.</summary>
    public Skills m_skills = new Skills();
    public float m_lastDeath = float.NegativeInfinity;

    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public float GetBodyArmor() => m_bodyArmor;
    /// <summary>Half at level 0, rising to 1 at level 100.</summary>
    public override float GetSkillFactor(Skills.SkillType skill) =>
        0.5f + m_skills.Get(skill).m_level / 200f;

    /// <summary>Skills are lowered, unless this player died a short while (ten minutes) before; the world's rule may reset them instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (Game.instance.m_skillResetOnDeath) m_skills.Clear();
        else if (Time.time - m_lastDeath > 600f) m_skills.OnDeath();
        m_lastDeath = Time.time;
    }
}

/// <summary>A character's swing with a weapon.</summary>
public class Attack
{
    Character m_character;
    ItemDrop.ItemData m_weapon;
    public float m_damageMultiplier = 1f;
    public float m_damageMultiplierPerMissingHP;
    public float m_damageMultiplierByTotalHealthMissing;

    public Attack(Character character, ItemDrop.ItemData weapon) { m_character = character; m_weapon = weapon; }

    /// <summary>A melee swing that hits the target, on one of its weak spots or not (-1).</summary>
    public void Hit(Character target, short weakSpot = -1)
    {
        var hit = Swing();
        hit.m_weakSpot = weakSpot;
        target.Damage(hit);
    }

    /// <summary>A ranged swing: the projectile it sets up hits when the host calls its OnHit.</summary>
    public Projectile Shoot(string prefab)
    {
        var p = new GameObject(prefab + "(Clone)").AddComponent<Projectile>();
        p.Setup(m_character, Vector3.zero, 0f, Swing(), m_weapon, null);
        return p;
    }

    HitData Swing()
    {
        var hit = new HitData
        {
            m_damage = m_weapon.m_shared.m_damages,
            m_skill = m_weapon.m_shared.m_skillType,
            m_attacker = m_character.GetZDOID(),
        };
        ModifyDamage(hit, m_character.GetSkillFactor(hit.m_skill));
        m_character.m_seman.ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModifyDamage(HitData hit, float damageFactor)
    {
        int stars = Math.Max(0, m_character.GetLevel() - 1);
        hit.ApplyModifier(m_damageMultiplier * damageFactor * (1f + stars * 0.5f));
        if (m_damageMultiplierPerMissingHP > 0f)
            hit.ApplyModifier(1f + (m_character.GetMaxHealth() - m_character.GetHealth()) * m_damageMultiplierPerMissingHP);
        if (m_damageMultiplierByTotalHealthMissing > 0f)
            hit.ApplyModifier(1f + (1f - m_character.GetHealthPercentage()) * m_damageMultiplierByTotalHealthMissing);
    }
}

/// <summary>A projectile: it hits with its own damage, added to the swing's HitData when a swing set it up.</summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    HitData m_hitData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_hitData = hitData;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Character target) => target.Damage(HitData.Landing(m_hitData, m_damage));
}

/// <summary>An area effect: it hits with its own damage, added to the swing's HitData when a swing set it up.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    HitData m_hitData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_hitData = hitData;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Character target) => target.Damage(HitData.Landing(m_hitData, m_damage));
}
