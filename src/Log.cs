/*
 * Turns combat observations into readable text for an in-game list, an optional daily file and a
 * death recap. The attack and defense halves of a hit arrive separately through Merge and are
 * paired into pending entries. An entry is finished once it has both halves, once Tick finds it
 * older than 1.5 seconds, or when Death runs. Finishing formats the entry and appends it to Items
 * and the file. DotTick sums damage-over-time ticks per victim and type, and Tick writes each sum
 * as one line, so Tick must be called regularly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace GalraVan
{
    static class Log
    {
        /// <summary>
        /// One display line. Compact is always set, while Detail is null for plain lines that come
        /// from Event.
        /// </summary>
        public class Item { public string Compact; public string Detail; public bool Expanded; }

        static readonly List<Entry> pending = new List<Entry>();
        static readonly List<Entry> finished = new List<Entry>();
        public static readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// Counts every item ever added and is never reduced. A reader can use it to spot new items
        /// even when Items holds its cap of 300 and drops the oldest.
        /// </summary>
        public static int Added;
        static string recap;
        static float recapShownAt = -1f;
        static StreamWriter file;

        /// <summary>
        /// True for 45 seconds of game time after Death builds a recap, unless HideRecap clears it
        /// sooner.
        /// </summary>
        public static bool RecapVisible => recap != null && Time.time - recapShownAt < 45f;
        public static void HideRecap() { recap = null; }
        public static string RecapText() => recap;

        public static string Color(string text, string hex) => "<color=#" + hex + ">" + text + "</color>";

        /// <summary>
        /// Returns false when there is no local player or c is null. Otherwise it compares the
        /// straight-line distance with the nearbyRange setting.
        /// </summary>
        public static bool Near(Character c)
        {
            var me = Player.m_localPlayer;
            return me != null && c != null &&
                   Vector3.Distance(me.transform.position, c.transform.position) <= Plugin.Instance.nearbyRange.Value;
        }

        static string Stamp(DateTime t) => t.ToString("HH:mm:ss");

        /// <summary>
        /// Looks for a pending entry that already holds the opposite half, with the same attacker
        /// and victim, but not this half yet, and picks the one whose Key is nearest to h.Key.
        /// Example: if two candidates have Keys 30 and 32 and h.Key is 31.5, the gaps are 1.5 and
        /// 0.5, so the entry with Key 32 wins. With no candidate a new entry is started, and an
        /// entry that now has both halves is finished at once.
        /// </summary>
        public static void Merge(Half h)
        {
            Entry match = null;
            var best = float.MaxValue;
            foreach (var e in pending)
            {
                var peer = h.IsAttack ? e.Defense : e.Attack;
                var existing = h.IsAttack ? e.Attack : e.Defense;
                if (existing != null || peer == null) continue;
                if (peer.Attacker != h.Attacker || peer.Victim != h.Victim) continue;
                var gap = Mathf.Abs(peer.Key - h.Key);
                if (gap < best) { best = gap; match = e; }
            }
            if (match == null)
            {
                match = new Entry { Created = Time.time, Time = DateTime.Now };
                pending.Add(match);
            }
            if (h.IsAttack) match.Attack = h; else match.Defense = h;
            if (match.Attack != null && match.Defense != null) Finish(match);
        }

        /// <summary>
        /// Walks backwards because Finish removes entries from pending during the loop.
        /// </summary>
        public static void Tick()
        {
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                if (Time.time - pending[i].Created > 1.5f) Finish(pending[i]);
            }
            // Expired dot keys are gathered first and flushed after the loop, because FlushDot
            // removes entries from the dictionary being enumerated. A dot line is flushed 3
            // seconds after its first tick, however many ticks arrive in between.
            List<string> done = null;
            foreach (var kv in dots)
            {
                if (Time.time - kv.Value.Started > 3f)
                {
                    done ??= new List<string>();
                    done.Add(kv.Key);
                }
            }
            if (done != null) foreach (var k in done) FlushDot(k);
        }

        /// <summary>
        /// Formats the entry once and keeps at most 300 finished entries for Death's recap,
        /// dropping the oldest. The list gets both the compact and detailed forms, and the file
        /// gets only the detailed one.
        /// </summary>
        static void Finish(Entry e)
        {
            pending.Remove(e);
            e.Final = true;
            e.Compact = CompactLine(e);
            e.Detailed = DetailedBlock(e);
            finished.Add(e);
            if (finished.Count > 300) finished.RemoveAt(0);
            AddItem(e.Compact, e.Detailed);
            WriteFile(e.Detailed);
        }

        /// <summary>
        /// Adds a timestamped line that has no expandable detail to both the list and the file.
        /// </summary>
        public static void Event(string text)
        {
            var line = Stamp(DateTime.Now) + "  " + text;
            AddItem(line, null);
            WriteFile(line);
        }

        static void AddItem(string compact, string detail)
        {
            Items.Add(new Item { Compact = compact, Detail = detail });
            Added++;
            if (Items.Count > 300) Items.RemoveAt(0);
        }

        static string R(string spec) => Lang.R(spec);
        static bool IsMe(ZDOID id) => Player.m_localPlayer != null && id == Player.m_localPlayer.GetZDOID();

        static string Who(Half h, bool attacker)
        {
            return IsMe(attacker ? h.Attacker : h.Victim) ? Lang.S("you") : R(attacker ? h.AttackerName : h.VictimName);
        }

        static string Header(Entry e)
        {
            var h = e.Any;
            var text = Who(h, true) + " → " + Who(h, false);
            return Color(text, e.Incoming ? "ff9a7a" : "9ad0ff");
        }

        /// <summary>
        /// The checks run in order. With no defense half, only the attack key is shown, and a
        /// dodged defense shows only the ignored note. Otherwise damage dealt is HpBefore minus
        /// HpAfter, so 80→65 gives 15. Damage over time is shown only above 0.5, and guard broken
        /// takes precedence over staggered.
        /// </summary>
        static string CompactLine(Entry e)
        {
            var atk = e.Attack;
            var def = e.Defense;
            var sb = new StringBuilder();
            sb.Append(Stamp(e.Time)).Append("  ").Append(Header(e)).Append(": ");
            if (def == null)
            {
                sb.Append(Lang.S("hit", Combat.N(atk.Key))).Append(Color(Lang.S("no_defense"), "999999"));
                return sb.ToString();
            }
            if (def.Dodged) return sb.Append(Color(Lang.S("ignored"), "8fe08f")).ToString();

            var dealt = def.HpBefore - def.HpAfter;
            sb.Append(Color(Lang.S("dmg", Combat.N(dealt)), "ff7070"));
            if (def.Dot > .5f) sb.Append(" + ").Append(Lang.S("dot_extra", Combat.N(def.Dot)));
            if (def.Blocked)
                sb.Append(" | ").Append(Color(Lang.S(def.Parry ? "parried" : def.Timed ? "blocked_timed" : "blocked", Combat.N(def.Held), R(def.BlockKind)), "8fe08f"));
            if (def.GuardBroken) sb.Append(" | ").Append(Color(Lang.S("guard_broken"), "ff5050"));
            else if (def.Staggered) sb.Append(" | ").Append(Color(Lang.S("staggered"), "ffcc40"));
            sb.Append(" | ").Append(Lang.S("health")).Append(" ").Append(Combat.N(def.HpBefore)).Append("→").Append(Combat.N(def.HpAfter));
            // A positive Stamina value is shown with a minus sign as stamina spent, and a negative
            // one with a plus sign. Amounts under 0.5 either way are left out.
            if (Mathf.Abs(def.Stamina) >= .5f)
                sb.Append(" | stamina ").Append(def.Stamina > 0 ? "−" : "+").Append(Combat.N(Mathf.Abs(def.Stamina)));
            sb.Append(" | stagger ").Append(Combat.N(def.StaggerBefore)).Append("→").Append(Combat.N(def.StaggerAfter)).Append("/").Append(Combat.N(def.StaggerMax));
            if (def.Killed) sb.Append(" | ").Append(Color(Lang.S("killed"), "ff5050"));
            if (atk == null) sb.Append(Color(Lang.S("no_attack"), "999999"));
            return sb.ToString();
        }

        /// <summary>
        /// Builds a multi-line view: a header with damage and health, then each attack step, then
        /// the damage received, each defense step and a summary line. A missing half gets a grey
        /// note instead.
        /// </summary>
        static string DetailedBlock(Entry e)
        {
            var sb = new StringBuilder();
            var atk = e.Attack;
            var def = e.Defense;
            var h = e.Any;

            sb.Append(Stamp(e.Time)).Append("  ").Append(Header(e));
            if (def != null && !def.Dodged)
                sb.Append("  —  ").Append(Color(Lang.S("dmg", Combat.N(def.HpBefore - def.HpAfter)), "ff7070"))
                  .Append("  (").Append(Lang.S("health")).Append(" ").Append(Combat.N(def.HpBefore))
                  .Append(" → ").Append(Combat.N(def.HpAfter)).Append(")");
            if (def != null && def.Dodged) sb.Append("  —  ").Append(Color(Lang.S("ignored"), "8fe08f"));

            sb.Append("\n  ").Append(Color(Lang.S("attack"), "e0c070"));
            if (atk == null) sb.Append("\n    ").Append(Color(Lang.S("attack_missing", Combat.N(h.Key)), "999999"));
            else foreach (var s in atk.Steps) sb.Append("\n    ").Append(StepLine(s));

            sb.Append("\n  ").Append(Color(Lang.S("defense"), "e0c070"));
            if (def == null) sb.Append("\n    ").Append(Color(Lang.S("defense_missing"), "999999"));
            else
            {
                if (def.DamageText.Length > 0)
                    sb.Append("\n    ").Append(Lang.S("received")).Append("  ").Append(R(def.DamageText))
                      .Append("  = ").Append(Combat.N(def.Key));
                foreach (var s in def.Steps) sb.Append("\n    ").Append(StepLine(s));
                if (!def.Dodged)
                {
                    sb.Append("\n  = ").Append(Lang.S("now", Combat.N(def.Instant)));
                    if (def.Dot > .5f) sb.Append(" · ").Append(Lang.S("dot_extra", Combat.N(def.Dot)));
                    if (def.Blocked && Mathf.Abs(def.Stamina) >= .5f) sb.Append(" · stamina −").Append(Combat.N(def.Stamina));
                    sb.Append(" · stagger ").Append(Combat.N(def.StaggerBefore)).Append("→").Append(Combat.N(def.StaggerAfter)).Append("/").Append(Combat.N(def.StaggerMax));
                    if (def.GuardBroken) sb.Append(" · ").Append(Color(Lang.S("guard_broken"), "ff5050"));
                    else if (def.Staggered) sb.Append(" · ").Append(Color(Lang.S("staggered"), "ffcc40"));
                    if (def.Killed) sb.Append(" · ").Append(Color(Lang.S("killed"), "ff5050"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A step whose Before and After differ by less than 0.05 shows a single value. Otherwise a
        /// decrease is coloured green and an increase orange, so Before 40 and After 30 gives "40 →
        /// 30" followed by (−10).
        /// </summary>
        static string StepLine(Step s)
        {
            var label = R(s.Label);
            var detail = string.IsNullOrEmpty(s.Detail) ? "" : "  " + Color(R(s.Detail), "b8b8b8");
            if (Mathf.Abs(s.Before - s.After) < .05f) return label + detail + "  " + Combat.N(s.After);
            var delta = s.After < s.Before
                ? Color(" (−" + Combat.N(s.Before - s.After) + ")", "8fe08f")
                : Color(" (+" + Combat.N(s.After - s.Before) + ")", "ff9a7a");
            return label + detail + "  " + Combat.N(s.Before) + " → " + Combat.N(s.After) + delta;
        }

        /// <summary>
        /// Running total for one victim and damage type. HpStart and Started come from the first
        /// tick, while HpEnd and Amount reflect the latest one.
        /// </summary>
        class Dot { public string Victim, Type, Source; public float Amount; public float HpStart, HpEnd, Started; public bool Incoming; }
        readonly static Dictionary<string, Dot> dots = new Dictionary<string, Dot>();
        class DotRecord { public float Time; public string Source; public float Amount; }
        readonly static List<DotRecord> dotHistory = new List<DotRecord>();

        public static void DotTick(Character victim, HitData hit, float lost)
        {
            // The type is the first non-zero damage among poison, fire, spirit and frost, checked
            // in that order, so a hit carrying both poison and fire counts as poison.
            var type = Lang.S(hit.m_damage.m_poison > 0 ? "ty_poison"
                : hit.m_damage.m_fire > 0 ? "ty_fire"
                : hit.m_damage.m_spirit > 0 ? "ty_spirit"
                : hit.m_damage.m_frost > 0 ? "ty_frost" : "ty_dot");
            var attacker = hit.GetAttacker();
            // Keying by victim and type keeps simultaneous poison and fire on one victim as
            // separate lines.
            var key = victim.GetZDOID() + "|" + type;
            if (!dots.TryGetValue(key, out var d))
            {
                // HpStart adds this tick's loss back onto current health, which gives the health
                // before the first tick. Without an attacker, the source falls back to the type
                // name.
                d = new Dot
                {
                    Victim = victim == Player.m_localPlayer ? Lang.S("you") : R(Combat.Name(victim)),
                    Type = type,
                    Source = attacker != null ? R(Combat.Name(attacker)) : type,
                    HpStart = victim.GetHealth() + lost,
                    Started = Time.time,
                    Incoming = victim == Player.m_localPlayer,
                };
                dots[key] = d;
            }
            d.Amount += lost;
            d.HpEnd = victim.GetHealth();
            if (d.Incoming)
            {
                dotHistory.Add(new DotRecord { Time = Time.time, Source = d.Source + " (" + type + ")", Amount = lost });
                if (dotHistory.Count > 400) dotHistory.RemoveAt(0);
            }
        }

        /// <summary>
        /// The duration is floored at 1 second. The "from" part is added only when Source differs
        /// from Type, which is the case when an attacker was known.
        /// </summary>
        static void FlushDot(string key)
        {
            var d = dots[key];
            dots.Remove(key);
            var head = Color(d.Victim + ": " + d.Type, d.Incoming ? "ff9a7a" : "9ad0ff");
            var body = " " + Lang.S("dot_line", Combat.N(d.Amount), Combat.N(Mathf.Max(1f, Time.time - d.Started)), Combat.N(d.HpStart), Combat.N(d.HpEnd))
                       + (d.Source != d.Type ? Lang.S("dot_from", d.Source) : "");
            Event(head + body);
        }

        /// <summary>
        /// Finishes every pending entry first so the fatal hit is counted. Finished entries are
        /// filtered by wall-clock time and dot records by game time, both against the recapSeconds
        /// window. Only incoming entries that have a defense half count.
        /// </summary>
        public static void Death()
        {
            for (var i = pending.Count - 1; i >= 0; i--) Finish(pending[i]);
            var seconds = Plugin.Instance.recapSeconds.Value;
            var since = DateTime.Now.AddSeconds(-seconds);

            // Each value is {damage, hits}. Dot records add damage but no hits, so a source that
            // only dealt damage over time shows no hit count.
            var totals = new Dictionary<string, float[]>();
            Entry killer = null;
            float taken = 0;
            foreach (var e in finished)
            {
                if (!e.Incoming || e.Time < since || e.Defense == null) continue;
                var dmg = Mathf.Max(0, e.Defense.HpBefore - e.Defense.HpAfter);
                Add(totals, R(e.Any.AttackerName), dmg, 1);
                taken += dmg;
                // Ends as the latest qualifying entry, which is shown in full as the last hit.
                killer = e;
            }
            foreach (var d in dotHistory)
            {
                if (Time.time - d.Time > seconds) continue;
                Add(totals, d.Source, d.Amount, 0);
                taken += d.Amount;
            }

            var sb = new StringBuilder();
            sb.Append(Color(Lang.S("you_died"), "ff5050")).Append("  —  ").Append(Lang.S("recap_total", Combat.N(taken), Combat.N(seconds)));
            var rows = new List<KeyValuePair<string, float[]>>(totals);
            rows.Sort((x, y) => y.Value[0].CompareTo(x.Value[0]));
            foreach (var kv in rows)
            {
                // Gives each source's share of the total, so 30 of 120 damage gives 25%. A zero
                // total gives 0 instead of dividing.
                var pct = taken > 0 ? kv.Value[0] / taken * 100 : 0;
                sb.Append("\n  ").Append(kv.Key).Append(": ").Append(Combat.N(kv.Value[0])).Append(" (").Append(Combat.N(pct)).Append("%)");
                if (kv.Value[1] > 0) sb.Append(", ").Append(Lang.S(kv.Value[1] > 1 ? "hits_many" : "hits_one", Combat.N(kv.Value[1])));
            }
            AppendSkills(sb);
            if (killer != null) sb.Append("\n\n").Append(Color(Lang.S("last_hit"), "e0c070")).Append("\n").Append(killer.Detailed);
            sb.Append("\n\n").Append(Color(Lang.S("recap_close"), "999999"));
            recap = sb.ToString();
            recapShownAt = Time.time;

            var text = Lang.S("recap_file");
            // The file block ends with a row of '=' as long as the header text.
            WriteFile(text + "\n" + recap + "\n" + new string('=', text.Length));
        }

        public static bool SkillsReset;

        public class SkillDelta { public Skills.SkillType Skill; public float Before, After; }
        public static List<SkillDelta> SkillLoss;

        /// <summary>
        /// A full reset is reported instead of per-skill losses. Otherwise each skill's loss is
        /// Before minus After, so 50 → 47.5 shows −2.5, or −5%.
        /// </summary>
        static void AppendSkills(StringBuilder sb)
        {
            sb.Append("\n\n").Append(Color(Lang.S("skills_lost"), "e0c070"));
            if (SkillsReset) { sb.Append("\n  ").Append(Color(Lang.S("skills_reset"), "ff5050")); return; }
            if (SkillLoss == null || SkillLoss.Count == 0) { sb.Append("\n  ").Append(Color(Lang.S("skills_none"), "8fe08f")); return; }

            float total = 0;
            foreach (var d in SkillLoss)
            {
                var lost = d.Before - d.After;
                total += lost;
                var pct = d.Before > 0 ? lost / d.Before * 100 : 0;
                sb.Append("\n  ").Append(SkillName(d.Skill)).Append("  ")
                  .Append(Lang.F1(d.Before)).Append(" → ").Append(Lang.F1(d.After))
                  .Append(Color("  (−" + Lang.F1(lost) + " · −" + Lang.F1(pct) + "%)", "ff9a7a"));
            }
            sb.Append("\n  ").Append(Lang.S("skills_total", Lang.F1(total)));
        }

        internal static string SkillName(Skills.SkillType type)
        {
            var key = "$skill_" + type.ToString().ToLower();
            var name = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // A result that still starts with $ or [ was not localized, so the enum name is used
            // instead. With no Localization instance, the key itself starts with $ and falls back
            // the same way.
            return name.StartsWith("$") || name.StartsWith("[") ? type.ToString() : name;
        }
        static void Add(Dictionary<string, float[]> d, string key, float dmg, float hits)
        {
            if (!d.TryGetValue(key, out var v)) d[key] = v = new[] { 0f, 0f };
            v[0] += dmg;
            v[1] += hits;
        }

        /// <summary>
        /// Opens the writer lazily on first use, in append mode, as UTF-8 without a byte-order
        /// mark, with auto-flush on. It goes in a CombatLog folder under the BepInEx root and is
        /// named by the date of that first write. Any failure turns the writeFile setting off, so
        /// later calls return early.
        /// </summary>
        static void WriteFile(string text)
        {
            if (!Plugin.Instance.writeFile.Value) return;
            try
            {
                if (file == null)
                {
                    var dir = Path.Combine(Paths.BepInExRootPath, "CombatLog");
                    Directory.CreateDirectory(dir);
                    file = new StreamWriter(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), true, new UTF8Encoding(false));
                    file.AutoFlush = true;
                }
                file.WriteLine(StripTags(text));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Combat Log] could not write the log file: " + e.Message);
                Plugin.Instance.writeFile.Value = false;
            }
        }

        public static void Close()
        {
            if (file != null) file.Close();
        }

        public static string Plain(string s) => StripTags(s);
        /// <summary>
        /// Drops everything from each '&lt;' to the next '&gt;', so
        /// "&lt;color=#ff5050&gt;dead&lt;/color&gt;" becomes "dead". Any other '&lt;' in the text
        /// also hides what follows it, up to the next '&gt;'.
        /// </summary>
        static string StripTags(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool tag = false;
            foreach (var c in s)
            {
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (!tag) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
