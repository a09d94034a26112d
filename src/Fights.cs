/*
 * Keeps this session's finished fights in a bounded, newest-first History list. It also keeps the
 * fights the player chooses to save in a second list, mirrored to a text file. OnEnded feeds
 * History, Session folds all of History into one combined FightSnapshot, and Title sums up a
 * snapshot's foes. Load fills Saved from the file, and each Save or Delete rewrites the whole file
 * from Saved, so list and file stay in step while changes go through those methods. Snapshots
 * travel through a ZPackage with their own Write and Read, one base64 line per fight.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalraVan
{
    // Finished fights of this session, bounded and kept in memory. Fights the player saves are written to disk.
    internal static class Fights
    {
        /// <summary>
        /// When stamps the moment the entry was recorded; for Saved it is also half of the identity
        /// IsSaved checks, together with Snap.Id.
        /// </summary>
        public class Entry { public DateTime When; public FightSnapshot Snap; }
        public static readonly List<Entry> History = new List<Entry>();
        public static readonly List<Entry> Saved = new List<Entry>(); // disk: they are worth carrying between sessions
        /// <summary>
        /// Upper bound on History; Plugin overwrites it from its config value when it loads.
        /// </summary>
        public static int MaxHistory = 30;

        private static string SavePath
        {
            // Resolves to CombatLog/saved_fights.txt under the BepInEx root; Write creates the
            // folder when it is missing.
            get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "CombatLog"), "saved_fights.txt"); }
        }

        public static void OnEnded(FightSnapshot s)
        {
            // the same encounter can end and restart in quick succession: re-touching the fight in the last hour does not
            // duplicate it
            History.RemoveAll(e => e.Snap.Id == s.Id && (DateTime.Now - e.When).TotalHours < 1);
            // Newest first, so trimming from the end drops the oldest: with MaxHistory 30, the
            // 31st fight pushes out the one that lands at index 30.
            History.Insert(0, new Entry { When = DateTime.Now, Snap = s });
            while (History.Count > MaxHistory) History.RemoveAt(History.Count - 1);
        }

        // Everything since login, as one snapshot in the same shape as an encounter, so the same view shows it.
        public static FightSnapshot Session()
        {
            // Ended marks the result as a finished fight; Duration starts at 0 and accumulates
            // each fight's duration below.
            var s = new FightSnapshot { Ended = true };
            var rows = new Dictionary<string, FightSnapshot.Row>(); // per player, summed across the session's fights
            // Pets and skills are summed in side dictionaries first, so a pet or skill seen in
            // several fights becomes one total instead of repeated entries.
            var pets = new Dictionary<string, Dictionary<string, float>>();
            var skl = new Dictionary<string, Dictionary<int, float>>();
            foreach (var e in History)
            {
                s.Duration += e.Snap.Duration;
                foreach (var r in e.Snap.Rows)
                {
                    FightSnapshot.Row t;
                    // Rows merge by Name, so two players sharing a name add up into one row.
                    if (!rows.TryGetValue(r.Name, out t))
                    {
                        t = new FightSnapshot.Row { Name = r.Name };
                        rows[r.Name] = t;
                        pets[r.Name] = new Dictionary<string, float>();
                        skl[r.Name] = new Dictionary<int, float>();
                    }
                    t.Done += r.Done; t.Overkill += r.Overkill; t.Taken += r.Taken; t.Healing += r.Healing;
                    t.Kills += r.Kills; t.Hits += r.Hits;
                    foreach (var p in r.Pets) Add(pets[r.Name], p.Key, p.Value);
                    foreach (var p in r.Skills) Add(skl[r.Name], p.Key, p.Value);
                }
            }
            foreach (var t in rows.Values)
            {
                foreach (var p in pets[t.Name]) t.Pets.Add(p);
                foreach (var p in skl[t.Name]) t.Skills.Add(p);
                s.Rows.Add(t);
            }
            // Biggest damage dealer first.
            s.Rows.Sort((a, b) => b.Done.CompareTo(a.Done));
            // The floor of 1 keeps Duration nonzero even when History is empty or every fight
            // lasted 0 seconds.
            s.Duration = UnityEngine.Mathf.Max(1, s.Duration);
            return s;
        }

        private static void Add<K>(Dictionary<K, float> d, K key, float v)
        {
            // TryGetValue leaves c at 0 for a new key, so the first call stores v itself.
            float c; d.TryGetValue(key, out c); d[key] = c + v;
        }

        // "Dvergr rudimentary melee ×3, Fire elemental" — the shape of a fight at a glance
        public static string Title(FightSnapshot s)
        {
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var f in s.Foes)
            {
                // Foes group by their localized name, so two specs that read the same count
                // together; order keeps each name's first appearance.
                string n = Lang.R(f.Name);
                if (!counts.ContainsKey(n)) { counts[n] = 0; order.Add(n); }
                counts[n]++;
            }
            var parts = new List<string>();
            foreach (var n in order) parts.Add(counts[n] > 1 ? n + " ×" + counts[n] : n);
            // More than four groups collapse to the first three plus a count: six groups give
            // three names and "+3", while exactly four stay whole.
            if (parts.Count > 4) { int extra = parts.Count - 3; parts = parts.GetRange(0, 3); parts.Add("+" + extra); }
            return string.Join(", ", parts.ToArray());
        }

        // ---- disk ----

        public static void Load()
        {
            // Cleared first, so calling Load again replaces the list rather than appending to it.
            Saved.Clear();
            try
            {
                if (!File.Exists(SavePath)) return;
                foreach (var line in File.ReadAllLines(SavePath))
                {
                    // Each line is "ticks|base64"; bar <= 0 skips lines with no separator or
                    // nothing before it.
                    int bar = line.IndexOf('|');
                    if (bar <= 0) continue;
                    long ticks; if (!long.TryParse(line.Substring(0, bar), out ticks)) continue;
                    try
                    {
                        // A line that fails to decode is logged and skipped, so one broken entry
                        // does not lose the rest.
                        var snap = FightSnapshot.Read(new ZPackage(System.Convert.FromBase64String(line.Substring(bar + 1))));
                        Saved.Add(new Entry { When = new DateTime(ticks), Snap = snap });
                    }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[Combat Log] skipping a broken saved fight: " + e.Message); }
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Combat Log] could not read saved fights: " + e.Message); }
        }

        public static bool IsSaved(FightSnapshot s, DateTime when)
        {
            foreach (var e in Saved)
                if (e.Snap.Id == s.Id && Math.Abs((e.When - when).TotalSeconds) < 1) return true;
            return false;
        }

        public static void Save(FightSnapshot s, DateTime when)
        {
            // Already saved: no duplicate entry and no rewrite.
            if (IsSaved(s, when)) return;
            // Newest first, the same order Write puts in the file and Load reads back.
            Saved.Insert(0, new Entry { When = when, Snap = s });
            Write();
        }

        public static void Delete(Entry e)
        {
            // Removes by reference, so e must be an entry taken from Saved itself.
            Saved.Remove(e);
            Write();
        }

        private static void Write()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                var lines = new List<string>();
                foreach (var e in Saved)
                {
                    var p = new ZPackage();
                    e.Snap.Write(p);
                    lines.Add(e.When.Ticks + "|" + Convert.ToBase64String(p.GetArray()));
                }
                // The whole file is rewritten from Saved each time, in the line format Load
                // parses.
                File.WriteAllLines(SavePath, lines.ToArray());
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Combat Log] could not save fights: " + e.Message); }
        }
    }
}
