using System;
using System.Collections.Generic;

namespace Brimevel.Iconsee
{
    // RPC registration must run for every (re)joined session, not once per process:
    // ZRoutedRpc.instance changes per session, so registrars run again whenever it does.
    internal static class Net
    {
        /// <summary>
        /// Registrars are kept for the whole process and replayed once for each new RPC instance.
        /// </summary>
        private static readonly List<Action<ZRoutedRpc>> Registrars = new List<Action<ZRoutedRpc>>();
        private static ZRoutedRpc registeredFor;

        internal static void Add(Action<ZRoutedRpc> registrar)
        {
            Registrars.Add(registrar);
        }

        internal static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                registeredFor = null; // left the world - the next world gets a fresh instance
                return;
            }
            if (rpc == registeredFor) return;
            registeredFor = rpc;
            for (var i = 0; i < Registrars.Count; i++)
            {
                try
                {
                    Registrars[i](rpc);
                }
                catch (Exception e)
                {
                    // Each registrar fails on its own and is reported once, so later registrars
                    // still run.
                    Plugin.ReportOnce("Net.Register#" + i, e);
                }
            }
        }
    }
}
