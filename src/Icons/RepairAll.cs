/*
 * Repairs everything with one click by calling InventoryGui.RepairOneItem through reflection for
 * as long as HaveRepairableItems returns true.
 */
using HarmonyLib;
using UnityEngine;

namespace Icons
{
    internal static class RepairAll
    {
        internal static bool Available
        {
            get { return MRepairOne != null && MHaveRepairable != null; }
        }

        internal static void AfterRepairPressed(InventoryGui gui)
        {
            if (!Plugin.RepairAllOnClick.Value || gui == null || !Available)
            {
                return;
            }
            // The cap of 100 ends the loop even if the check never turns false; a null or non-bool
            // result also stops it.
            for (var guard = 0; guard < 100; guard++)
            {
                var more = MHaveRepairable.Invoke(gui, null);
                if (!(more is bool) || !(bool)more)
                {
                    break;
                }
                MRepairOne.Invoke(gui, null); // чинит один предмет за вызов
            }
        }

        /// <summary>
        /// Both methods are looked up once, at type initialization; a missing method leaves its
        /// field null and makes Available false.
        /// </summary>
        static readonly System.Reflection.MethodInfo MRepairOne =
            AccessTools.Method(typeof(InventoryGui), "RepairOneItem");

        static readonly System.Reflection.MethodInfo MHaveRepairable =
            AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");
    }
}
