using System;

namespace GalraVan
{
    internal class Entry
    {
        /// <summary>
        /// At most one half per side; Log.Merge fills in whichever side arrives from the other
        /// machine.
        /// </summary>
        public Half Attack;   // max one per side
        public Half Defense;
        public float Created;
        public DateTime Time; // real time: the death recap picks messages by it
        public bool Final;    // death report already cast from it: late arrivals do not produce a second report
        public string Compact;
        public string Detailed;

        // whichever half is there, the defense first
        public Half Any { get { return Defense ?? Attack; } }
        /// <summary>
        /// Any is used, so with only the attack half present the victim comes from that half; if
        /// neither half is set, Any is null and this throws.
        /// </summary>
        public bool Incoming { get { var p = Player.m_localPlayer; return p != null && Any.Victim == p.GetZDOID(); } }
    }
}
