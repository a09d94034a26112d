/*
 * Scripts one fight through the combat pipeline: it arms the local player, spawns a brute, an
 * adder and a tamed wolf, and alternates attacks with Engine.Run pauses. The order matters,
 * because the block timer, the stagger window and the dodge flag each depend on the step before.
 */
using UnityEngine;

/// <summary>
/// A short encounter as the game would play it: the local player (sword, shield, some skill) fights a
/// two-star brute, blocks and dodges, shoots an arrow, is bitten by a poisonous adder, falls, watches a
/// tamed wolf fight the brute, and dies.
/// </summary>
public static class Encounter
{
    public static void Play()
    {
        var me = Player.m_localPlayer;
        me.SetMaxHealth(200f);
        me.m_bodyArmor = 10f;
        me.m_skills.Get(Skills.SkillType.Swords).m_level = 20f;
        me.m_skills.Get(Skills.SkillType.Bows).m_level = 10f;
        me.m_skills.Get(Skills.SkillType.Bows).m_progress = 0.5f;
        me.m_seman.AddStatusEffect(new StatusEffect { m_name = "Rested", m_attackMultiplier = 1.1f });
        var sword = Host.Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
        sword.m_shared.m_damages.m_slash = 40f;
        sword.m_quality = 2;
        var shield = Host.Item("Round shield", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking);
        shield.m_shared.m_blockPower = 40f;
        shield.m_shared.m_timedBlockBonus = 1.5f;
        me.m_rightItem = sword;
        me.m_leftItem = shield;
        Game.instance.m_enemyDamageRate = 1.2f;

        var brute = Host.Spawn<Humanoid>("$enemy_brute", new Vector3(3f, 0f, 0f), 300f, 3);
        brute.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        brute.m_damageModifiers.m_pierce = HitData.DamageModifier.Weak;
        var club = Host.Item("$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        club.m_shared.m_damages.m_blunt = 20f;

        // Swords level 20 gives a skill factor of 0.6, and Rested multiplies by 1.1, so 40 slash
        // becomes 26.4; the brute's slash resistance then halves it to 13.2.
        new Attack(me, sword).Hit(brute);
        Engine.Run(0.5f);
        // Raising the block zeroes its timer, so the next hit falls inside the 0.25 s timed
        // window: 20 × 2 (two stars) × 1.2 = 48 is under the shield's 40 × 1.5 = 60.
        me.SetBlocking(true);
        new Attack(brute, club).Hit(me);           // a timed block: the round shield parries
        Engine.Run(1.5f);
        new Attack(brute, club).Hit(me);           // too much for the shield: the guard breaks
        me.SetBlocking(false);
        Engine.Run(1.5f);
        me.m_dodgeInvulnerable = true;
        new Attack(brute, club).Hit(me);           // a roll
        me.m_dodgeInvulnerable = false;

        var bow = Host.Item("$item_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows);
        bow.m_shared.m_damages.m_pierce = 30f;
        // Bows level 10 gives 0.55, so 30 pierce becomes 18.15 after Rested; the brute's weakness
        // raises the landed arrow to about 27.2.
        var arrow = new Attack(me, bow).Shoot("arrow");
        Engine.Run(0.5f);
        arrow.OnHit(brute);

        var adder = Host.Spawn<Character>("$enemy_adder", new Vector3(-2f, 0f, 0f), 40f);
        var fangs = Host.Item("fangs", ItemDrop.ItemData.ItemType.None);
        fangs.m_shared.m_damages.m_pierce = 5f;
        fangs.m_shared.m_damages.m_poison = 25f;
        // Armor scales the whole hit before the poison is split off, so the 30 poison drops to
        // about 23.5, dealt a fifth per second.
        new Attack(adder, fangs).Hit(me);
        Engine.Run(2f);
        me.Damage(new HitData { m_damage = { m_damage = 15f }, m_hitType = HitData.HitType.Fall });
        Engine.Run(4f);

        var wolf = Host.Spawn<Character>("$enemy_wolf", new Vector3(5f, 0f, 0f), 80f);
        wolf.m_tamed = true;
        wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, me.GetPlayerName());
        var jaws = Host.Item("jaws", ItemDrop.ItemData.ItemType.None);
        jaws.m_shared.m_damages.m_slash = 70f;
        for (int i = 0; i < 3; i++) { new Attack(wolf, jaws).Hit(brute); Engine.Run(0.5f); }

        // 20 × 4 × 2 × 1.2 = 192, or about 182.5 after armor, which is more than the player's
        // remaining health.
        var heavy = new Attack(brute, club) { m_damageMultiplier = 4f };
        heavy.Hit(me);
        Engine.Run(0.5f);
    }
}
