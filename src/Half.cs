/*
 * Holds one resolved hit exchange: who attacked whom, health and stagger values, outcome flags,
 * and the ordered modifier steps. It serializes to and from a ZPackage. The package carries no
 * field names, so Write and Read must handle the same fields in the same order with the same
 * types. A new field has to be added at the same position in both methods.
 */
using System.Collections.Generic;

namespace GalraVan
{
    // One applied step inside a hit: the modifier that ran and what it changed.
    internal class Step
    {
        public string Label;
        public string Detail;
        public float Before;
        public float After;

        public Step(string label, string detail, float before, float after)
        {
            this.Label = label;
            this.Detail = detail;
            this.Before = before;
            this.After = after;
        }
    }

    // One resolved exchange, seen from either side.
    internal class Half
    {
        public bool IsAttack;

        public ZDOID Attacker;
        public ZDOID Victim;
        public float Key;

        /// <summary>
        /// The placeholder "?" is what gets sent and read back when no name is assigned before
        /// Write.
        /// </summary>
        public string AttackerName = "?";
        public string VictimName = "?";

        public List<Step> Steps = new List<Step>();

        public float HpBefore;
        public float HpAfter;
        public float HpMax;

        public bool Blocked;
        public bool Parry;
        public bool Timed;
        public bool GuardBroken;
        public bool Dodged;
        public bool Killed;

        public bool Staggered;
        /// <summary>
        /// BlockKind and DamageText start as empty strings, so an unset value is sent as "" by
        /// Write.
        /// </summary>
        public string BlockKind = "";
        public float Held;
        public float Stamina;
        public float StaggerBefore;
        public float StaggerAfter;
        public float StaggerMax;

        public float Instant;
        public float Dot;

        public string DamageText = "";

        public void Write(ZPackage p)
        {
            p.Write(IsAttack);
            p.Write(Attacker);
            p.Write(Victim);
            p.Write(Key);
            p.Write(AttackerName);
            p.Write(VictimName);
            // The count comes before the steps so that Read knows how many four-value step records
            // to consume.
            p.Write(Steps.Count);
            foreach (Step s in Steps)
            {
                p.Write(s.Label);
                // A null Detail is sent as "", so steps rebuilt by Read never carry a null Detail,
                // while Label is written unchanged.
                p.Write(s.Detail ?? "");
                p.Write(s.Before);
                p.Write(s.After);
            }
            p.Write(HpBefore);
            p.Write(HpAfter);
            p.Write(HpMax);
            // Packs the seven booleans into one int, one bit each: Blocked 1, Parry 2, Timed 4,
            // GuardBroken 8, Dodged 16, Killed 32, Staggered 64. For example, a timed parry that
            // staggered gives 2|4|64 = 70.
            int flags = (Blocked ? 1 : 0) | (Parry ? 2 : 0) | (Timed ? 4 : 0)
                      | (GuardBroken ? 8 : 0) | (Dodged ? 16 : 0) | (Killed ? 32 : 0)
                      | (Staggered ? 64 : 0);
            p.Write(flags);
            p.Write(BlockKind);
            p.Write(Held);
            p.Write(Stamina);
            p.Write(StaggerBefore);
            p.Write(StaggerAfter);
            p.Write(StaggerMax);
            p.Write(Instant);
            p.Write(Dot);
            p.Write(DamageText);
        }

        public static Half Read(ZPackage p)
        {
            // A fresh Half has an empty Steps list, so the loop below only appends the received
            // steps.
            Half h = new Half();
            h.IsAttack = p.ReadBool();
            h.Attacker = p.ReadZDOID();
            h.Victim = p.ReadZDOID();
            h.Key = p.ReadSingle();
            h.AttackerName = p.ReadString();
            h.VictimName = p.ReadString();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                // C# evaluates arguments left to right, so the reads follow the order Write used:
                // Label, Detail, Before, After.
                h.Steps.Add(new Step(p.ReadString(), p.ReadString(), p.ReadSingle(), p.ReadSingle()));
            }
            h.HpBefore = p.ReadSingle();
            h.HpAfter = p.ReadSingle();
            h.HpMax = p.ReadSingle();
            // Each flag is recovered by masking its bit. With flags 70, Parry, Timed and Staggered
            // come out true and the other four false.
            int flags = p.ReadInt();
            h.Blocked = (flags & 1) != 0;
            h.Parry = (flags & 2) != 0;
            h.Timed = (flags & 4) != 0;
            h.GuardBroken = (flags & 8) != 0;
            h.Dodged = (flags & 16) != 0;
            h.Killed = (flags & 32) != 0;
            h.Staggered = (flags & 64) != 0;
            h.BlockKind = p.ReadString();
            h.Held = p.ReadSingle();
            h.Stamina = p.ReadSingle();
            h.StaggerBefore = p.ReadSingle();
            h.StaggerAfter = p.ReadSingle();
            h.StaggerMax = p.ReadSingle();
            h.Instant = p.ReadSingle();
            h.Dot = p.ReadSingle();
            h.DamageText = p.ReadString();
            return h;
        }
    }
}
