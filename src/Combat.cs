/*
 * Hooks the game's attack, projectile, area-effect, damage, block, stagger and death methods with
 * Harmony so that each hit carries a step-by-step record of how its damage changed, from the swing
 * to the health it removed. A record built in Attack.ModifyDamage is tied weakly to its HitData
 * and, through Setup, to any projectile or area object carrying that hit, so Character.Damage can
 * copy it and hand it to Log or Net. On the receiving side, Patch pushes a Ctx for RPC_Damage, and
 * the rewritten calls inside RPC_Damage and ApplyDamage append a step whenever their HitData is
 * that context's hit. The block, stagger and apply-damage hooks add to the same context, and the
 * finalizer pops it so a nested hit restores the outer one. For the local player's death, skill
 * levels before and after Skills.OnDeath are compared and passed to Log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace GalraVan
{
    internal static class Combat
    {
        /// <summary>
        /// Weak keys let an entry vanish once nothing else holds its HitData.
        /// ConditionalWeakTable.Add throws on a key already present, which is why each Add here
        /// comes right after a Remove.
        /// </summary>
        static readonly ConditionalWeakTable<HitData, Half> AttackByHit =
            new ConditionalWeakTable<HitData, Half>();
        /// <summary>
        /// Maps a projectile or area object to the attack record copied at its Setup, so a hit it
        /// delivers later can still be traced when AttackByHit has no entry for that hit's HitData.
        /// </summary>
        static readonly ConditionalWeakTable<object, Half> AttackBySource =
            new ConditionalWeakTable<object, Half>();
        /// <summary>
        /// Filled at patch time by DefenseTranspiler, one label key per rewritten call site. The
        /// index of each entry is baked into the IL as the extra int argument of WModifier or
        /// WArmor. Both patched methods append to this list, so indices stay unique.
        /// </summary>
        static readonly List<string> SiteLabels = new List<string>();
        /// <summary>
        /// These reflection handles are set at the start of Patch. Patch must therefore run before
        /// any hook below fires.
        /// </summary>
        public static FieldInfo StaggerDamage;
        public static FieldInfo BlockTimer;
        public static FieldInfo AttackCharacter;
        public static FieldInfo AttackWeapon;
        public static FieldInfo SemanCharacter;
        public static Func<Humanoid, ItemDrop.ItemData> GetCurrentBlocker;
        public static Func<Character, float> GetStaggerTreshold;

        /// <summary>
        /// The projectile or area object whose OnHit is running right now, or null. SourceHitPrefix
        /// saves the old value and SourceHitFinalizer restores it, so nested OnHit calls unwind
        /// correctly.
        /// </summary>
        static object currentSource;
        /// <summary>
        /// The top of a stack of defender contexts, linked through Ctx.Prev.
        /// </summary>
        static Ctx current;
        /// <summary>
        /// True only between the prefix and postfix of the local player's OnDeath. The skill hooks
        /// do nothing while it is false.
        /// </summary>
        static bool dying;

        /// <summary>
        /// Holds the state for one RPC_Damage call on one victim. Prev points to the context that
        /// was active before it, so a hit processed during another hit's processing can hand
        /// control back.
        /// </summary>
        class Ctx
        {
            public Ctx Prev;
            public Character Victim;
            public HitData Hit;
            public Half Half;
            public float StaminaBefore;
            public float BlockBefore;
            /// <summary>
            /// -1 means WArmor has not run for this hit yet. ApplyDamagePrefix only looks for a
            /// damage-over-time split once this is 0 or more.
            /// </summary>
            public float AfterArmor = -1f;
        }

        /// <summary>
        /// Wires every hook. Each prefix and postfix pair shares state through Harmony's __state or
        /// through the static fields above, so a method patched with only one half would leave that
        /// state stale.
        /// </summary>
        public static void Patch(Harmony h)
        {
            StaggerDamage = AccessTools.Field(typeof(Character), "m_staggerDamage");
            BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
            AttackCharacter = AccessTools.Field(typeof(Attack), "m_character");
            AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
            SemanCharacter = AccessTools.Field(typeof(SEMan), "m_character");
            GetCurrentBlocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
            GetStaggerTreshold = AccessTools.MethodDelegate<Func<Character, float>>(
                AccessTools.Method(typeof(Character), "GetStaggerTreshold"));

            // The prefix predicts the game's multipliers and the postfix records any remaining
            // difference as a game adjustment.
            h.Patch(AccessTools.Method(typeof(Attack), "ModifyDamage"),
                prefix: Hm("ModifyDamagePrefix"), postfix: Hm("ModifyDamagePostfix"));
            h.Patch(AccessTools.Method(typeof(SEMan), "ModifyAttack"),
                prefix: Hm("ModifyAttackPrefix"), postfix: Hm("ModifyAttackPostfix"));

            h.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
                postfix: Hm("SourceSetup"));
            h.Patch(AccessTools.Method(typeof(Aoe), "Setup"),
                postfix: Hm("SourceSetup"));
            // The prefix and finalizer keep currentSource set only for the length of OnHit.
            // Finalizers run even when OnHit throws.
            h.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
                prefix: Hm("SourceHitPrefix"), finalizer: Hm("SourceHitFinalizer"));
            h.Patch(AccessTools.Method(typeof(Aoe), "OnHit"),
                prefix: Hm("SourceHitPrefix"), finalizer: Hm("SourceHitFinalizer"));

            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: Hm("DeliverPrefix"));
            // DefenseTranspiler is applied to both RPC_Damage and ApplyDamage. Its wrappers only
            // record steps while DefensePrefix's context matches the hit.
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: Hm("DefensePrefix"), postfix: Hm("DefensePostfix"),
                transpiler: Hm("DefenseTranspiler"), finalizer: Hm("DefenseFinalizer"));
            RpcMark.Patch(h);
            h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                prefix: Hm("ApplyDamagePrefix"), postfix: Hm("ApplyDamagePostfix"),
                transpiler: Hm("DefenseTranspiler"));
            h.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"),
                prefix: Hm("BlockPrefix"), postfix: Hm("BlockPostfix"));

            h.Patch(AccessTools.Method(typeof(Character), "Stagger"),
                postfix: Hm("StaggerPostfix"));
            h.Patch(AccessTools.Method(typeof(Character), "AddStaggerDamage"),
                prefix: Hm("AddStaggerPrefix"), postfix: Hm("AddStaggerPostfix"));

            h.Patch(AccessTools.Method(typeof(Player), "OnDeath"),
                prefix: Hm("DeathPrefix"), postfix: Hm("DeathPostfix"));
            h.Patch(AccessTools.Method(typeof(Skills), "OnDeath"),
                prefix: Hm("SkillsPrefix"), postfix: Hm("SkillsPostfix"));
            h.Patch(AccessTools.Method(typeof(Skills), "Clear"),
                prefix: Hm("SkillsClearPrefix"));
        }

        /// <summary>
        /// Looks up a non-public static method of this class by its exact name.
        /// </summary>
        static HarmonyMethod Hm(string name) =>
            new HarmonyMethod(typeof(Combat).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        /// <summary>
        /// A null character names the environment, and players get their hover name. Other
        /// characters get one star per level above 1, so level 3 gives the name followed by two
        /// stars.
        /// </summary>
        public static string Name(Character c)
        {
            if (c == null) return Lang.K("env");
            if (c is Player) return c.GetHoverName();
            int stars = c.GetLevel() - 1;
            return stars <= 0 ? c.m_name : c.m_name + " " + new string('★', stars);
        }

        /// <summary>
        /// Sums the nine damage fields read here. Every before and after figure in the records
        /// comes from this same sum.
        /// </summary>
        public static float Total(HitData hit)
        {
            var d = hit.m_damage;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire
                 + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        // Whence the blow came, when no character did it: spikes, drowning, water, fall,
        // lava, fire.
        public static string Source(Character attacker, HitData hit) => attacker != null
            ? Name(attacker)
            : hit.m_hitType == HitData.HitType.Fall ? Lang.K("cause_fall")
            : hit.m_hitType == HitData.HitType.Drowning ? Lang.K("cause_drowning")
            : hit.m_hitType == HitData.HitType.Burning ? Lang.K("cause_burning")
            : hit.m_hitType == HitData.HitType.Freezing ? Lang.K("cause_freezing")
            : hit.m_hitType == HitData.HitType.Poisoned ? Lang.K("cause_poisoned")
            : hit.m_hitType == HitData.HitType.Water ? Lang.K("cause_water")
            : hit.m_hitType == HitData.HitType.Smoke ? Lang.K("cause_smoke")
            : hit.m_hitType == HitData.HitType.EdgeOfWorld ? Lang.K("cause_edge")
            : hit.m_hitType == HitData.HitType.Impact ? Lang.K("cause_impact")
            : hit.m_hitType == HitData.HitType.Cart ? Lang.K("cause_cart")
            : hit.m_hitType == HitData.HitType.Tree ? Lang.K("cause_tree")
            : hit.m_hitType == HitData.HitType.Self ? Lang.K("cause_self")
            : hit.m_hitType == HitData.HitType.Structural ? Lang.K("cause_structural")
            : hit.m_hitType == HitData.HitType.Turret ? Lang.K("cause_turret")
            : hit.m_hitType == HitData.HitType.Boat ? Lang.K("cause_boat")
            : hit.m_hitType == HitData.HitType.Stalagtite ? Lang.K("cause_stalagtite")
            : hit.m_hitType == HitData.HitType.Catapult ? Lang.K("cause_catapult")
            : hit.m_hitType == HitData.HitType.CinderFire ? Lang.K("cause_cinder")
            : hit.m_hitType == HitData.HitType.AshlandOcean ? Lang.K("cause_ashocean")
            : hit.m_hitType == HitData.HitType.Lava ? Lang.K("cause_lava")
            : hit.m_hitType == HitData.HitType.Incinerator ? Lang.K("cause_incinerator")
            : hit.m_hitType == HitData.HitType.Drawbridge ? Lang.K("cause_drawbridge")
            : Lang.K("env");

        /// <summary>
        /// Reads the private stagger accumulator by reflection and unboxes it to a float.
        /// </summary>
        public static float Bar(Character c) => (float)StaggerDamage.GetValue(c);
        public static ZDOID Id(Character c) => c != null ? c.GetZDOID() : ZDOID.None;
        /// <summary>
        /// Mathf.RoundToInt sends halves to the even neighbour, so 2.5 gives "2" and 3.5 gives "4".
        /// </summary>
        public static string N(float v) => Mathf.RoundToInt(v).ToString();

        /// <summary>
        /// Produces "%D" followed by type=value pairs joined by ";". Types under 0.5 are dropped,
        /// and if every type is under 0.5 the result is empty. For example, blunt 12.4 with fire
        /// 0.3 gives "%Dblunt=12".
        /// </summary>
        public static string DamageText(HitData.DamageTypes d)
        {
            var parts = new List<string>();
            Part(parts, d.m_damage, "damage");
            Part(parts, d.m_blunt, "blunt");
            Part(parts, d.m_slash, "slash");
            Part(parts, d.m_pierce, "pierce");
            Part(parts, d.m_fire, "fire");
            Part(parts, d.m_frost, "frost");
            Part(parts, d.m_lightning, "lightning");
            Part(parts, d.m_poison, "poison");
            Part(parts, d.m_spirit, "spirit");
            return parts.Count == 0 ? "" : "%D" + string.Join(";", parts.ToArray());
        }

        static void Part(List<string> parts, float v, string type)
        {
            if (v >= 0.5f) parts.Add(type + "=" + N(v));
        }

        /// <summary>
        /// Compares references, so only the local player instance counts, never another player.
        /// </summary>
        static bool IsLocal(Character c) => c != null && ReferenceEquals(c, Player.m_localPlayer);

        // --- The swing ---------------------------------------------------------------------------

        static void ModifyDamagePrefix(Attack __instance, HitData __0, float __1)
        {
            // Runs before the game scales the hit. It rebuilds the expected scaling as steps:
            // weapon base, attack multiplier, the skill factor from __1, star bonus, and the
            // missing-health bonuses. ModifyDamagePostfix later compares the last predicted figure
            // with the real total.
            var hit = __0;
            float skill = __1;
            var owner = (Character)AttackCharacter.GetValue(__instance);
            var weapon = (ItemDrop.ItemData)AttackWeapon.GetValue(__instance);

            var t = new Half();
            t.IsAttack = true; t.AttackerName = Name(owner);

            float total = Total(hit);
            string wn = weapon != null ? weapon.m_shared.m_name : Lang.K("st_weapon");
            string wl = weapon != null && weapon.m_quality > 1
                ? Lang.K("st_base_q", wn, weapon.m_quality.ToString()) : Lang.K("st_base", wn);
            // The base step has equal before and after, so it is always present. Code that reads
            // the last step's After relies on this.
            t.Steps.Add(new Step(wl, DamageText(hit.m_damage), total, total));

            total = Mult(t, Lang.K("st_mult_attack"), __instance.m_damageMultiplier, total);
            // Factors within 0.001 of 1 are skipped by Mult, so an attack with neutral factors
            // shows only the base step.
            total = Mult(t, Lang.K(owner is Player ? "st_skill" : "st_random"), skill, total);
            if (owner != null)
            {
                int stars = owner.GetLevel() - 1;
                // Level 1 gives 0 stars and a factor of 1, which adds no step. Level 3 gives 2
                // stars and a factor of 2, so 20 becomes 40.
                total = Mult(t, Lang.K("st_stars", Mathf.Max(0, stars).ToString()), 1f + Mathf.Max(0, stars) * 0.5f, total);
                // A wounded enemy hits harder, by how much it lacks and by how much it lacks of it.
                if (__instance.m_damageMultiplierPerMissingHP > 0f)
                    total = Mult(t, Lang.K("st_missing_hp"), 1f + (owner.GetMaxHealth() - owner.GetHealth()) * __instance.m_damageMultiplierPerMissingHP, total);
                // At 25% health with a rate of 0.8, the factor is 1 + 0.75 × 0.8 = 1.6.
                if (__instance.m_damageMultiplierByTotalHealthMissing > 0f)
                    total = Mult(t, Lang.K("st_missing_hp_pct"), 1f + (1 - owner.GetHealthPercentage()) * __instance.m_damageMultiplierByTotalHealthMissing, total);
            }
            // Removing first means a reused HitData takes the newest record instead of making Add
            // throw.
            AttackByHit.Remove(hit);
            AttackByHit.Add(hit, t);
        }

        /// <summary>
        /// Returns the value unchanged, with no step, when the factor is within 0.001 of 1.
        /// Otherwise it appends a step, for example 30 times 1.5 giving 45.
        /// </summary>
        static float Mult(Half t, string label, float factor, float before)
        {
            if (Mathf.Abs(factor - 1f) < 0.001f) return before;
            float after = before * factor;
            t.Steps.Add(new Step(label, Lang.K("x", Lang.Num(factor)), before, after));
            return after;
        }

        static void ModifyDamagePostfix(HitData __0)
        {
            var hit = __0;
            // Only hits recorded by the prefix have an entry, so damage scaled outside a tracked
            // attack is ignored.
            if (AttackByHit.TryGetValue(hit, out Half t))
                Reconcile(t, Total(hit), Lang.K("st_adj_game"));
        }

        /// <summary>
        /// Compares the real total with the last step's After, or with itself when there are no
        /// steps. Gaps under 0.05 are ignored. The ratio note is left empty when the shown value is
        /// 0.01 or less, which avoids dividing by nearly zero. For example, shown 40 and actual 36
        /// adds a step noted ×0.9.
        /// </summary>
        static void Reconcile(Half t, float actual, string label)
        {
            float shown = t.Steps.Count > 0 ? t.Steps[t.Steps.Count - 1].After : actual;
            if (Mathf.Abs(actual - shown) < 0.05f) return;
            string note = shown > 0.01f ? Lang.K("x", Lang.Num(actual / shown)) : "";
            t.Steps.Add(new Step(label, note, shown, actual));
        }

        /// <summary>
        /// Settles any gap that opened before SEMan.ModifyAttack runs. The postfix's step then
        /// reflects only the attacker's status effects.
        /// </summary>
        static void ModifyAttackPrefix(ref HitData __1)
        {
            if (__1 != null && AttackByHit.TryGetValue(__1, out Half t))
                Reconcile(t, Total(__1), Lang.K("st_adj_combo"));
        }

        static void ModifyAttackPostfix(SEMan __instance, ref HitData __1)
        {
            var hit = __1;
            if (hit == null || !AttackByHit.TryGetValue(hit, out Half t)) return;
            // Every entry in AttackByHit comes from ModifyDamagePrefix, which always adds the base
            // step, so the list is never empty here.
            float shown = t.Steps[t.Steps.Count - 1].After, actual = Total(hit);
            if (Mathf.Abs(actual - shown) < 0.05f) return;
            var names = new List<string>();
            // Lists every named status effect on the attacker, not only the ones that changed the
            // damage.
            foreach (var se in __instance.GetStatusEffects())
                if (se != null && !string.IsNullOrEmpty(se.m_name))
                    names.Add(se.m_name);
            // The divisor is clamped to 0.01 so a zero shown value cannot cause a division by
            // zero.
            string factor = Lang.Num(actual / Mathf.Max(0.01f, shown));
            t.Steps.Add(new Step(Lang.K("st_fx_attacker"),
                names.Count > 0 ? Lang.K("x_list", factor, string.Join(", ", names.ToArray())) : Lang.K("x", factor),
                shown, actual));
        }

        // --- Where a hit came from ---------------------------------------------------------------

        static void SourceSetup(object __instance, HitData __3)
        {
            // __3 is Setup's fourth argument. When it is a tracked hit, the spawned object
            // inherits its record for the hits it delivers later.
            var hit = __3;
            if (hit != null && AttackByHit.TryGetValue(hit, out Half t))
            {
                AttackBySource.Remove(__instance);
                AttackBySource.Add(__instance, t);
            }
        }

        static string SourceName(object source)
        {
            // Uses Unity's overloaded null check on Component, then strips "(Clone)" from the
            // object's name. Anything that is not a Component gives "?".
            var component = source as Component;
            return component != null ? component.gameObject.name.Replace("(Clone)", "").Trim() : "?";
        }

        static void SourceHitPrefix(object __instance, out object __state)
        {
            // The previous source is stashed in __state so the finalizer can put it back after
            // nested hits.
            __state = currentSource;
            currentSource = __instance;
        }

        static Exception SourceHitFinalizer(Exception __exception, object __state)
        {
            // Returning the exception unchanged lets Harmony rethrow it after the source has been
            // restored.
            currentSource = __state;
            return __exception;
        }

        // --- The blow as delivered ---------------------------------------------------------------

        static void DeliverPrefix(Character __instance, HitData __0)
        {
            // Runs on the sending side inside Character.Damage. It only acts when the local player
            // is attacker or victim, or when the victim is any player, since a remote victim's
            // copy is sent to that player.
            var hit = __0;
            if (hit == null) return;
            var attacker = hit.GetAttacker();
            bool mine = IsLocal(attacker) || IsLocal(__instance) || __instance is Player;
            if (!mine) return;

            Half t;
            // Looks up the record in order: by this HitData, then by the running projectile or
            // area object, and failing both starts a new record from the raw damage.
            if (!AttackByHit.TryGetValue(hit, out t))
            {
                if (currentSource == null || !AttackBySource.TryGetValue(currentSource, out t))
                {
                    t = new Half();
                    t.AttackerName = Source(attacker, hit);
                    string label = currentSource is Aoe ? Lang.K("st_src_aoe", SourceName(currentSource))
                        : currentSource is Projectile ? Lang.K("st_src_projectile", SourceName(currentSource))
                        : attacker == null ? Lang.K("st_src_cause", Source(null, hit))
                        : Lang.K("st_src_untracked");
                    float total = Total(hit);
                    string text = DamageText(hit.m_damage);
                    // Damage carried by a projectile or area object is marked as its own damage,
                    // to tell it apart from a swing.
                    t.Steps.Add(new Step(label, currentSource != null && text.Length > 0 ? Lang.K("st_own_damage", text) : text, total, total));
                }
            }
            // Copies the steps into a fresh record, so a record shared by several hits from one
            // projectile or area object does not collect every hit's reconciling step.
            var s = new Half();
            s.IsAttack = true;
            s.Steps.AddRange(t.Steps);
            s.AttackerName = Source(attacker, hit);
            s.VictimName = Name(__instance);
            s.Attacker = hit.m_attacker;
            s.Victim = Id(__instance);
            // Key is the total as the hit leaves Damage. DefensePrefix fills Key the same way from
            // the hit it handles.
            s.Key = Total(hit);
            Reconcile(s, s.Key, Lang.K(currentSource is Projectile ? "st_adj_projectile"
                : currentSource is Aoe ? "st_adj_aoe" : "st_adj_game"));

            // A hit can be logged locally and also sent, when the local player strikes a remote
            // player.
            if (IsLocal(attacker) || IsLocal(__instance)) Log.Merge(s);
            if (__instance is Player && !IsLocal(__instance)) Net.Send(__instance, s);
        }

        // --- The defender ------------------------------------------------------------------------

        static void DefensePrefix(Character __instance, HitData __1, out Ctx __state)
        {
            // Tracks only hits that land on the local player or come from a player. It skips the
            // hit when there is no local player yet, and when the victim is dead, teleporting or
            // in a cutscene. On every early return __state stays null, so the postfix and
            // finalizer do nothing.
            var hit = __1;
            __state = null;
            if (hit == null || Player.m_localPlayer == null) return;
            var owner = hit.GetAttacker();
            if (!IsLocal(__instance) && !(owner is Player)) return;
            if (__instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene()) return;

            var c = new Ctx();
            // Pushing onto the current context instead of replacing it lets a hit that arrives
            // during this one unwind back to it in the finalizer.
            c.Prev = current;
            c.Victim = __instance;
            c.Hit = hit;
            var t = new Half();
            t.Attacker = hit.m_attacker;
            t.Victim = Id(__instance);
            t.Key = Total(hit);
            t.AttackerName = Source(owner, hit);
            t.VictimName = Name(__instance);
            t.DamageText = DamageText(hit.m_damage);
            t.HpBefore = __instance.GetHealth();
            t.HpMax = __instance.GetMaxHealth();
            t.StaggerBefore = Bar(__instance);
            t.StaggerMax = GetStaggerTreshold(__instance);
            c.Half = t;
            // Stamina is only snapshotted for the local victim. The postfix turns the snapshot
            // into stamina spent.
            c.StaminaBefore = IsLocal(__instance) ? Player.m_localPlayer.GetStamina() : 0f;
            current = c;
            __state = c;
        }

        static Exception DefenseFinalizer(Exception __exception, Ctx __state)
        {
            // Harmony runs finalizers after the postfix and even when RPC_Damage throws, so the
            // context is always popped.
            if (__state != null) current = __state.Prev;
            return __exception;
        }

        /// <summary>
        /// Fills in the after-hit figures. A hit counts as dodged only when no wrapper or block
        /// step was added and health did not drop.
        /// </summary>
        static void DefensePostfix(Character __instance, Ctx __state)
        {
            if (__state == null) return;
            var t = __state.Half;
            t.HpAfter = __instance.GetHealth();
            t.StaggerAfter = Bar(__instance);
            t.Killed = __instance.IsDead() || t.HpAfter <= 0f;
            if (IsLocal(__instance)) t.Stamina = __state.StaminaBefore - Player.m_localPlayer.GetStamina();
            if (t.Steps.Count == 0 && t.HpAfter >= t.HpBefore) t.Dodged = true;

            // The attacker is resolved again here so the record can be sent back to a remote
            // attacking player.
            var owner = __state.Hit.GetAttacker();
            if (IsLocal(owner) || IsLocal(__instance)) Log.Merge(t);
            if (owner is Player && !IsLocal(owner)) Net.Send(owner, t);
        }

        /// <summary>
        /// Returns the active context only if its hit is this very HitData object. Any other hit,
        /// such as one nested inside it, gets null, so wrappers never write steps into the wrong
        /// record.
        /// </summary>
        static Ctx Active(HitData hit)
        {
            var c = current;
            return c != null && ReferenceEquals(c.Hit, hit) ? c : null;
        }

        /// <summary>
        /// Replaces each call to ApplyModifier, ApplyArmor, ApplyResistance and SEMan.OnDamaged
        /// with a static wrapper. The wrapper takes the instance as its first argument, matching
        /// the stack the original call left.
        /// </summary>
        static IEnumerable<CodeInstruction> DefenseTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);

            MethodInfo modifier = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier),
                new[] { typeof(float) });
            MethodInfo armor = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor));
            MethodInfo resistance = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance));
            MethodInfo onDamaged = AccessTools.Method(typeof(SEMan), nameof(SEMan.OnDamaged));

            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction ci = code[i];
                if (ci.Calls(modifier) || ci.Calls(armor))
                {
                    bool isArmor = ci.Calls(armor);
                    // The site index is the list count before the add, so it names the label just
                    // added.
                    int site = SiteLabels.Count;
                    SiteLabels.Add(isArmor ? ArmorLabel(code, i) : ModifierLabel(code, i));
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(Combat),
                        isArmor ? nameof(WArmor) : nameof(WModifier));
                    // Pushes the site index as the wrapper's third argument. The call's labels
                    // move to this push so branches that targeted the call also run the push and
                    // keep the stack balanced. i++ then steps past the moved call.
                    var idx = new CodeInstruction(OpCodes.Ldc_I4, site);
                    idx.labels.AddRange(ci.labels);
                    ci.labels.Clear();
                    code.Insert(i, idx);
                    i++;
                }
                else if (ci.Calls(resistance))
                {
                    // WResistance takes the same arguments in the same order, including the out
                    // modifier, so only the target changes.
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(Combat), nameof(WResistance));
                }
                else if (ci.Calls(onDamaged))
                {
                    // WOnDamaged receives the SEMan instance, the hit and the attacker, in the
                    // order the original call had them on the stack.
                    ci.opcode = OpCodes.Call;
                    ci.operand = AccessTools.Method(typeof(Combat), nameof(WOnDamaged));
                }
            }
            return code;
        }

        /// <summary>
        /// Tests up to range instructions just before i, stopping at the start of the list. For
        /// example, i=5 with range 2 checks 4 and then 3.
        /// </summary>
        static bool Back(List<CodeInstruction> code, int i, int range, Func<CodeInstruction, bool> test)
        {
            for (int k = i - 1; k >= 0 && k >= i - range; k--)
                if (test(code[k])) return true;
            return false;
        }

        static bool LoadsField(CodeInstruction ci, string name) =>
            ci.operand is FieldInfo f && f.Name == name;

        static bool CallsNamed(CodeInstruction ci, string name) =>
            ci.operand is MethodInfo m && m.Name == name;

        /// <summary>
        /// Names a modifier by the field or call found just before it. The first match wins in the
        /// order written, and unmatched sites fall back to "st_mod". A constant 2 loaded within two
        /// instructions is labelled as the staggered bonus.
        /// </summary>
        static string ModifierLabel(List<CodeInstruction> code, int i)
        {
            if (Back(code, i, 2, c => LoadsField(c, "m_enemyDamageRate"))) return "st_mod_enemy";
            if (Back(code, i, 2, c => LoadsField(c, "m_playerDamageRate"))) return "st_mod_player";
            if (Back(code, i, 2, c => LoadsField(c, "m_localDamgeTakenRate"))) return "st_mod_taken";
            if (Back(code, i, 2, c => LoadsField(c, "m_backstabBonus"))) return "st_mod_backstab";
            if (Back(code, i, 3, c => CallsNamed(c, "GetDifficultyDamageScalePlayer"))) return "st_mod_scale_player";
            if (Back(code, i, 6, c => CallsNamed(c, "GetDifficultyDamageScaleEnemy"))) return "st_mod_scale_enemy";
            if (Back(code, i, 2, c => c.opcode == OpCodes.Ldc_R4 && c.operand is float f && f == 2f)) return "st_mod_staggered";
            return "st_mod";
        }

        /// <summary>
        /// Both a body-armor call and no match give "st_armor". Only a world-level base armor field
        /// found within four instructions gives the world label.
        /// </summary>
        static string ArmorLabel(List<CodeInstruction> code, int i)
        {
            if (Back(code, i, 3, c => CallsNamed(c, "GetBodyArmor"))) return "st_armor";
            if (Back(code, i, 4, c => LoadsField(c, "m_worldLevelEnemyBaseAC"))) return "st_armor_world";
            return "st_armor";
        }

        /// <summary>
        /// Always calls the real ApplyModifier first, so the damage is the same whether or not it
        /// is tracked. A step is added only for the active hit, and only when the factor differs
        /// from 1 by more than 0.001.
        /// </summary>
        static void WModifier(HitData hit, float factor, int site)
        {
            float before = Total(hit);
            hit.ApplyModifier(factor);
            var c = Active(hit);
            if (c != null && Mathf.Abs(factor - 1f) > 0.001f)
                c.Half.Steps.Add(new Step(Lang.K(SiteLabels[site]), Lang.K("x", Lang.Num(factor)), before, Total(hit)));
        }

        /// <summary>
        /// Records a step when armor is positive or the total fell by more than 0.05. AfterArmor is
        /// set for the active hit even when no step is added, so ApplyDamagePrefix can measure what
        /// was split off afterwards.
        /// </summary>
        static void WArmor(HitData hit, float armor, int site)
        {
            float before = Total(hit);
            hit.ApplyArmor(armor);
            var c = Active(hit);
            if (c == null) return;
            if (armor > 0f || before - Total(hit) > 0.05f)
                c.Half.Steps.Add(new Step(Lang.K(SiteLabels[site], N(armor)), "", before, Total(hit)));
            c.AfterArmor = Total(hit);
        }

        /// <summary>
        /// d is read before ApplyResistance runs. The weak-spot label is used when m_weakSpot is 0
        /// or more. The step text is "%R" followed by type=modifier pairs, such as "fire=Weak",
        /// joined by ";".
        /// </summary>
        static void WResistance(HitData hit, HitData.DamageModifiers mods, out HitData.DamageModifier significant)
        {
            float before = Total(hit);
            var d = hit.m_damage;
            hit.ApplyResistance(mods, out significant);
            var c = Active(hit);
            if (c == null) return;
            var parts = new List<string>();
            Res(parts, d.m_blunt, mods.m_blunt, "blunt");
            Res(parts, d.m_slash, mods.m_slash, "slash");
            Res(parts, d.m_pierce, mods.m_pierce, "pierce");
            Res(parts, d.m_fire, mods.m_fire, "fire");
            Res(parts, d.m_frost, mods.m_frost, "frost");
            Res(parts, d.m_lightning, mods.m_lightning, "lightning");
            Res(parts, d.m_poison, mods.m_poison, "poison");
            Res(parts, d.m_spirit, mods.m_spirit, "spirit");
            string rname = Lang.K(hit.m_weakSpot >= 0 ? "st_resist_weak" : "st_resist");
            if (parts.Count > 0 || Mathf.Abs(before - Total(hit)) > 0.05f)
                c.Half.Steps.Add(new Step(rname, parts.Count > 0 ? "%R" + string.Join(";", parts.ToArray()) : "", before, Total(hit)));
        }

        /// <summary>
        /// Skips amounts under 0.5 and Normal modifiers. Other modifiers are written by their enum
        /// name.
        /// </summary>
        static void Res(List<string> parts, float amount, HitData.DamageModifier mod, string type)
        {
            if (amount < 0.5f || mod == HitData.DamageModifier.Normal) return;
            parts.Add(type + "=" + mod);
        }

        /// <summary>
        /// Status effects on the victim may change the hit while OnDamaged runs. A step is added
        /// only if the total moved by more than 0.05.
        /// </summary>
        static void WOnDamaged(SEMan seman, HitData hit, Character attacker)
        {
            float before = Total(hit);
            seman.OnDamaged(hit, attacker);
            var c = Active(hit);
            if (c != null && Mathf.Abs(before - Total(hit)) > 0.05f)
                c.Half.Steps.Add(new Step(Lang.K("st_fx_target"), "", before, Total(hit)));
        }

        // --- Blocking ----------------------------------------------------------------------------

        static void BlockPrefix(Humanoid __instance, HitData __0)
        {
            // Acts only for the active context's own victim, and only when a blocker is equipped.
            // Otherwise BlockKind stays as the record was created, and the postfix adds nothing.
            var hit = __0;
            var c = Active(hit);
            if (c == null || !ReferenceEquals(c.Victim, __instance)) return;
            var shield = GetCurrentBlocker(__instance);
            if (shield == null) return;
            float bonus = shield.m_shared.m_timedBlockBonus;
            float timer = (float)BlockTimer.GetValue(__instance);
            // A block counts as timed when the block timer is at least 0 and under 0.25. It counts
            // as a parry only if it is also timed and the blocker's timed bonus is above 1.
            c.Half.Timed = timer >= 0f && timer < 0.25f;
            c.Half.Parry = c.Half.Timed && bonus > 1f;
            // A blocker that is not a shield is a weapon. For shields, a bonus of 1 or less is
            // tower, 2 or more is buckler, and anything between, such as 1.5, is round.
            c.Half.BlockKind = Lang.K(shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                ? "kind_weapon" : bonus <= 1f ? "kind_tower" : bonus >= 2f ? "kind_buckler" : "kind_round");
            c.BlockBefore = Total(hit);
        }

        static void BlockPostfix(Humanoid __instance, HitData __0, bool __result)
        {
            var hit = __0;
            var c = Active(hit);
            // Requires BlockAttack to have returned true and the prefix to have set BlockKind.
            // Held is the damage the block removed, for example 40 falling to 12 gives 28.
            if (c == null || !ReferenceEquals(c.Victim, __instance) || !__result || c.Half.BlockKind.Length == 0)
                return;
            var t = c.Half;
            t.Blocked = true;
            t.Held = c.BlockBefore - Total(hit);
            string label = Lang.K(t.Parry ? "st_parry" : t.Timed ? "st_block_timed" : "st_block", t.BlockKind);
            // GuardBroken is set by StaggerPostfix when Stagger runs for this victim while
            // BlockKind is set.
            t.Steps.Add(new Step(label, t.GuardBroken ? Lang.K("guard_broken") : "", c.BlockBefore, Total(hit)));
        }

        // --- Damage applied ----------------------------------------------------------------------

        static void ApplyDamagePrefix(Character __instance, HitData __0, out float[] __state)
        {
            // Health and total are saved for every call, tracked or not, because the postfix
            // always reports damage. When the total is now more than 0.05 below the post-armor
            // figure, the gap is recorded as damage over time, for example 30 down to 22 gives 8.
            var hit = __0;
            __state = new[] { __instance.GetHealth(), Total(hit) };
            var c = Active(hit);
            if (c == null) return;
            float total = Total(hit);
            if (c.AfterArmor >= 0f && c.AfterArmor - total > 0.05f)
            {
                c.Half.Dot = c.AfterArmor - total;
                c.Half.Steps.Add(new Step(Lang.K("st_dot_split"), "", c.AfterArmor, total));
            }
        }

        static void ApplyDamagePostfix(Character __instance, HitData __0, float[] __state)
        {
            var hit = __0;
            // dealt is the health actually lost during ApplyDamage.
            float dealt = __state[0] - __instance.GetHealth();
            Stats.ReportDamage(__instance, hit, dealt, __state[1], __state[0], !ReferenceEquals(hit, RpcMark.Current));
            var c = Active(hit);
            if (c != null)
            {
                c.Half.Instant = dealt;
                // Compares the last recorded figure, or Key when there are no steps, with the
                // health lost. It adds a step when they differ by more than 0.5 and nothing was
                // healed, for example landed 50 with dealt 20.
                float landed = c.Half.Steps.Count > 0 ? c.Half.Steps[c.Half.Steps.Count - 1].After : c.Half.Key;
                if (Mathf.Abs(landed - dealt) > 0.5f && dealt >= 0f)
                    c.Half.Steps.Add(new Step(Lang.K("st_hp_cap"), "", landed, dealt));
                return;
            }

            // Untracked hits that cost health and involve the local player are logged as
            // damage-over-time ticks.
            if (dealt > 0 && (IsLocal(__instance) || IsLocal(hit.GetAttacker()))) Log.DotTick(__instance, hit, dealt);
        }

        // --- Staggering and the bar that charges it ----------------------------------------------

        static void StaggerPostfix(Character __instance)
        {
            // Inside a tracked hit on this victim, the stagger is marked on the record. If it
            // happens during a block, the guard also counts as broken. Outside a tracked hit, a
            // nearby stagger is logged as an event instead.
            var c = current;
            if (c != null && ReferenceEquals(c.Victim, __instance))
            {
                c.Half.Staggered = true;
                if (c.Half.BlockKind.Length > 0) c.Half.GuardBroken = true;
            }
            else if (Log.Near(__instance))
                Log.Event(Log.Color(Lang.R(Name(__instance)) + " " + Lang.S("staggered"), "ffcc40"));
        }

        /// <summary>
        /// Snapshots the stagger bar so the postfix can show its value before and after.
        /// </summary>
        static void AddStaggerPrefix(Character __instance, out float __state) => __state = Bar(__instance);

        static void AddStaggerPostfix(Character __instance, float __state, float __0)
        {
            // Stagger added during a tracked hit on this victim is already shown by that hit's
            // record. Players, distant characters and non-positive amounts are not logged.
            if (current != null && ReferenceEquals(current.Victim, __instance)) return;
            if (__instance is Player || !Log.Near(__instance) || __0 <= 0f) return;
            Log.Event(Log.Color(Lang.S("stagger_add", Lang.R(Name(__instance)), N(__0)), "d0a0ff")
                + " (stagger " + N(__state) + "→" + N(Bar(__instance)) + "/" + N(GetStaggerTreshold(__instance)) + ")");
        }

        // --- Death: the skill cost ---------------------------------------------------------------

        static void DeathPrefix(Player __instance)
        {
            // Clears the previous death's skill results and opens the window in which the skill
            // hooks record changes.
            if (!IsLocal(__instance)) return;
            dying = true;
            Log.SkillLoss = null;
            Log.SkillsReset = false;
        }

        static void DeathPostfix(Player __instance)
        {
            // Skill changes are captured only if Skills.OnDeath or Clear runs while dying is true,
            // between this prefix and this postfix.
            if (!IsLocal(__instance) || !dying) return;
            dying = false;
            Log.Death();
        }

        /// <summary>
        /// Adds GetLevelPercentage to the whole level, so level 20 with 0.5 progress reads as 20.5.
        /// </summary>
        static float Level(Skills.Skill s) => s.m_level + s.GetLevelPercentage();
        static Dictionary<Skills.SkillType, float> skillsBefore;

        static void SkillsPrefix(Skills __instance)
        {
            if (!dying) return;
            skillsBefore = new Dictionary<Skills.SkillType, float>();
            // A skill type appearing twice keeps its last level, since the indexer overwrites.
            foreach (var s in __instance.GetSkillList()) skillsBefore[s.m_info.m_skill] = Level(s);
        }

        static void SkillsPostfix(Skills __instance)
        {
            if (!dying || skillsBefore == null) return;
            var lost = new List<Log.SkillDelta>();
            foreach (var s in __instance.GetSkillList())
            {
                // Skills missing from the snapshot are skipped, and drops under 0.01 are ignored.
                if (!skillsBefore.TryGetValue(s.m_info.m_skill, out float before)) continue;
                float after = Level(s);
                if (before - after < 0.01f) continue;
                var d = new Log.SkillDelta();
                d.Skill = s.m_info.m_skill; d.Before = before; d.After = after;
                lost.Add(d);
            }
            // Sorts by size of loss, largest first.
            lost.Sort((x, y) => (y.Before - y.After).CompareTo(x.Before - x.After));
            Log.SkillLoss = lost;
            // Clearing the snapshot means a later OnDeath without a fresh snapshot reports
            // nothing.
            skillsBefore = null;
        }

        /// <summary>
        /// Notes that the skills were cleared during the death.
        /// </summary>
        static void SkillsClearPrefix() { if (dying) Log.SkillsReset = true; }
    }
}
