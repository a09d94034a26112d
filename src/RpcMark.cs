using System.Reflection;
using HarmonyLib;

namespace GalraVan
{
    // Marks the HitData that Character.RPC_Damage is handling, so hooks further down the call can recognise it.
    // The previous value is restored afterwards, even when the body throws.
    internal static class RpcMark
    {
        public static HitData Current;

        public static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(RpcMark).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)),
                finalizer: new HarmonyMethod(typeof(RpcMark).GetMethod("Finalizer", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// Saves the outer mark in __state so nested RPC_Damage calls restore it; __1 is the
        /// HitData argument by position, so a change in RPC_Damage's parameter order breaks this.
        /// </summary>
        private static void Prefix(HitData __1, out HitData __state) { __state = Current; Current = __1; }

        private static System.Exception Finalizer(System.Exception __exception, HitData __state)
        {
            // A finalizer runs whether or not the body threw, so Current never stays pointing at a
            // finished hit.
            Current = __state;
            // Returning the exception unchanged rethrows it; returning null would swallow the
            // game's error.
            return __exception;
        }
    }
}
