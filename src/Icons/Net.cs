using System;
using System.Collections.Generic;

namespace Icons
{
    // Сетевые обработчики вешаются на каждый новый экземпляр ZRoutedRpc:
    // Tick замечает смену экземпляра и вызывает все зарегистрированные
    // регистраторы ровно один раз для него.
    internal static class Net
    {
        /// <summary>
        /// A registrar added after the current instance was handled runs only once a different
        /// instance appears.
        /// </summary>
        private static readonly List<Action<ZRoutedRpc>> Registrars =
            new List<Action<ZRoutedRpc>>();

        internal static void Add(Action<ZRoutedRpc> registrar)
        {
            Registrars.Add(registrar);
        }

        private static ZRoutedRpc registeredFor;

        internal static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            // Clearing on null means the next non-null instance registers again, even if it is the
            // same object.
            if (rpc == null) { registeredFor = null; return; }
            if (rpc == registeredFor) return;
            registeredFor = rpc;
            for (var i = 0; i < Registrars.Count; i++)
            {
                // One failing registrar does not stop the rest. Its index in the key keeps each
                // report separate.
                try { Registrars[i](rpc); }
                catch (Exception e) { Plugin.ReportOnce("Net.Register#" + i, e); }
            }
            Plugin.Log.LogInfo("Icons: сетевые обработчики зарегистрированы / network handlers registered");
        }
    }
}
