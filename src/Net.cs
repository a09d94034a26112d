using System;

namespace GalraVan
{
    // Each machine computes its own half of a hit; the other half is sent to the Character's owner over one custom RPC
    // and merged into the log there.
    internal static class Net
    {
        /// <summary>
        /// The name must be identical on every machine; the routed RPC is matched by this string.
        /// </summary>
        private const string Rpc = "rentedor_CombatLog_Half2";

        public static void Register()
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnHalf);
        }

        public static void Send(Character to, Half half)
        {
            // Sending is skipped when networking is not up or the target has no ZDO, so the half
            // is never delivered.
            if (ZRoutedRpc.instance == null || to == null) return;
            var nv = to.GetComponent<ZNetView>();
            var zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null) return;
            var p = new ZPackage();
            half.Write(p);
            // Routed to whichever peer owns the Character's ZDO now, since that machine holds the
            // log for that character.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), Rpc, p);
        }

        private static void OnHalf(long sender, ZPackage p)
        {
            try
            {
                // Read and Merge run inside the try, so a bad packet only logs a warning and does
                // not break the RPC handler.
                Log.Merge(Half.Read(p));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Combat Log] invalid packet from another player: " + e.Message);
            }
        }
    }
}
