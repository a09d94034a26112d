/*
 * Converts combat data to and from a ZPackage so it can be sent or stored as bytes. CombatEvent
 * carries one hit, heal or kill between two sides, and FightSnapshot carries per-combatant totals
 * and a foe list for one fight. Each type pairs a Write with a static Read that must handle the
 * same fields, in the same order, with the same types. A change to one side has to be mirrored in
 * the other, or every later field is misread.
 */
using System.Collections.Generic;

namespace GalraVan
{
    class CombatEvent
    {
        public string AttackerName = "", VictimName = "";
        public string AttackerOwner = "", VictimOwner = "";
        public Side AttackerSide, VictimSide;
        public ZDOID AttackerId, VictimId;
        public float Amount;
        public float Overkill;
        public bool Killed, Dot, Heal;
        public int Skill;
        public UnityEngine.Vector3 Position;

        /// <summary>
        /// Sides go out as single bytes, so each Side value must fit in 0–255, and Read casts the
        /// byte straight back.
        /// </summary>
        public void Write(ZPackage p)
        {
            p.Write((byte)AttackerSide);
            p.Write((byte)VictimSide);
            p.Write(AttackerName);
            p.Write(VictimName);
            p.Write(AttackerOwner);
            p.Write(VictimOwner);
            p.Write(AttackerId);
            p.Write(VictimId);
            p.Write(Amount);
            p.Write(Overkill);
            // Packs the three booleans into one int: Killed is bit 1, Dot is bit 2 and Heal is bit
            // 4. A killing damage-over-time hit writes 3, and a plain heal writes 4.
            p.Write((Killed ? 1 : 0) | (Dot ? 2 : 0) | (Heal ? 4 : 0));
            p.Write(Skill);
            p.Write(Position);
        }

        public static CombatEvent Read(ZPackage p)
        {
            var e = new CombatEvent();
            e.AttackerSide = (Side)p.ReadByte();
            e.VictimSide = (Side)p.ReadByte();
            e.AttackerName = p.ReadString();
            e.VictimName = p.ReadString();
            e.AttackerOwner = p.ReadString();
            e.VictimOwner = p.ReadString();
            e.AttackerId = p.ReadZDOID();
            e.VictimId = p.ReadZDOID();
            e.Amount = p.ReadSingle();
            e.Overkill = p.ReadSingle();
            // Unpacks the bits that Write set and ignores any bits other than 1, 2 and 4.
            var flags = p.ReadInt();
            e.Killed = (flags & 1) != 0;
            e.Dot = (flags & 2) != 0;
            e.Heal = (flags & 4) != 0;
            e.Skill = p.ReadInt();
            e.Position = p.ReadVector3();
            return e;
        }
    }

    class FightSnapshot
    {
        /// <summary>
        /// Holds one combatant's totals. Pets and Skills are ordered lists of key/value pairs
        /// rather than dictionaries, so duplicate keys and their order survive a round trip.
        /// </summary>
        public class Row
        {
            public string Name;
            public float Done, Overkill, Taken, Healing;
            public int Kills, Hits;
            public List<KeyValuePair<string, float>> Pets = new List<KeyValuePair<string, float>>();
            public List<KeyValuePair<int, float>> Skills = new List<KeyValuePair<int, float>>();
        }

        public class Foe
        {
            public string Name;
            public bool Dead;
            public float Taken;
        }

        public int Id;
        public bool Ended;
        public float Duration;
        public List<Row> Rows = new List<Row>();
        public List<Foe> Foes = new List<Foe>();

        public void Write(ZPackage p)
        {
            // A leading integer 1 comes before the data, and Read consumes it without using the
            // value.
            p.Write(1);
            p.Write(Id);
            p.Write(Ended);
            p.Write(Duration);
            // Every list is prefixed by its count so Read knows how many entries follow. An empty
            // list writes just 0.
            p.Write(Rows.Count);
            foreach (var r in Rows)
            {
                p.Write(r.Name);
                p.Write(r.Done);
                p.Write(r.Overkill);
                p.Write(r.Taken);
                p.Write(r.Healing);
                p.Write(r.Kills);
                p.Write(r.Hits);
                p.Write(r.Pets.Count);
                foreach (var q in r.Pets) { p.Write(q.Key); p.Write(q.Value); }
                p.Write(r.Skills.Count);
                foreach (var q in r.Skills) { p.Write(q.Key); p.Write(q.Value); }
            }
            p.Write(Foes.Count);
            foreach (var f in Foes) { p.Write(f.Name); p.Write(f.Dead); p.Write(f.Taken); }
        }

        public static FightSnapshot Read(ZPackage p)
        {
            var s = new FightSnapshot();
            p.ReadInt();
            s.Id = p.ReadInt();
            s.Ended = p.ReadBool();
            s.Duration = p.ReadSingle();
            var rows = p.ReadInt();
            for (int i = 0; i < rows; i++)
            {
                var r = new Row();
                r.Name = p.ReadString();
                r.Done = p.ReadSingle();
                r.Overkill = p.ReadSingle();
                r.Taken = p.ReadSingle();
                r.Healing = p.ReadSingle();
                r.Kills = p.ReadInt();
                r.Hits = p.ReadInt();
                var pets = p.ReadInt();
                // C# evaluates arguments left to right, so each key is read before its value,
                // which matches the order Write used.
                for (int j = 0; j < pets; j++) r.Pets.Add(new KeyValuePair<string, float>(p.ReadString(), p.ReadSingle()));
                var sk = p.ReadInt();
                for (int j = 0; j < sk; j++) r.Skills.Add(new KeyValuePair<int, float>(p.ReadInt(), p.ReadSingle()));
                s.Rows.Add(r);
            }
            var foes = p.ReadInt();
            for (int i = 0; i < foes; i++)
            {
                var f = new Foe();
                f.Name = p.ReadString();
                f.Dead = p.ReadBool();
                f.Taken = p.ReadSingle();
                s.Foes.Add(f);
            }
            return s;
        }
    }
}
