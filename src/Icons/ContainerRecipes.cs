/*
 * While the inventory window shows a container, teaches the local player each item type stored in
 * it. Every half second of unscaled time, Tick reads the open container from a private
 * InventoryGui field by reflection and walks its items. Each item name is checked once per opened
 * container: if the reflected IsKnownItem does not report it as known, AddKnownItem is called.
 * Learned is cleared when a different container is seen or after the window was closed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Icons
{
    // Открытый контейнер учит игрока предметам, что в нём лежат
    internal static class ContainerRecipes
    {
        /// <summary>
        /// Either handle can be null if lookup fails: a null FContainer stops Tick early, and a
        /// null MIsKnownItem makes IsKnown always false.
        /// </summary>
        private static readonly FieldInfo FContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo MIsKnownItem =
            AccessTools.Method(typeof(Player), "IsKnownItem", new[] { typeof(ItemDrop.ItemData) });

        // Имена из открытого контейнера: раз проверили — дальше в памяти, без повторных вызовов IsKnownItem
        private static readonly HashSet<string> Learned = new HashSet<string>();

        /// <summary>
        /// Makes the missing-IsKnownItem warning appear only once.
        /// </summary>
        private static bool warnedNoCheck;

        private static Container last;
        private static float nextCheck;

        internal static void Tick()
        {
            if (!Plugin.LearnFromContainers.Value) return;
            if (Time.unscaledTime < nextCheck) return;
            // Unscaled time keeps the half-second throttle running even when the time scale is 0.
            nextCheck = Time.unscaledTime + 0.5f;

            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // Resetting last means reopening even the same container clears Learned and rechecks
            // its items.
            if (player == null || gui == null || FContainer == null || !InventoryGui.IsVisible()) { last = null; return; }

            Container container = FContainer.GetValue(gui) as Container;
            if (container == null) { last = null; return; }
            // Другой контейнер — память про прежний не нужна
            if (container != last) { last = container; Learned.Clear(); }

            Inventory inv = container.GetInventory();
            if (inv == null) return;

            if (MIsKnownItem == null && !warnedNoCheck)
            {
                warnedNoCheck = true;
                Plugin.Log.LogWarning("Icons: Player.IsKnownItem не найден — не могу проверить, известен ли рецепт уже, возможны повторные уведомления об изучении.");
            }

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                // Add — true только когда имя встречено впервые: AddKnownItem зовём по разу на тип, а не каждые полсекунды
                if (!Learned.Add(item.m_shared.m_name)) continue;
                // Without the reflected check every new name reaches AddKnownItem.
                if (IsKnown(player, item)) continue;
                player.AddKnownItem(item);
            }
        }

        private static bool IsKnown(Player player, ItemDrop.ItemData item)
        {
            if (MIsKnownItem != null)
            {
                object known = MIsKnownItem.Invoke(player, new object[] { item });
                // Only a boxed true counts as known; null or any other result is treated as
                // unknown.
                if (known is bool b && b) return true;
            }
            return false;
        }
    }
}
