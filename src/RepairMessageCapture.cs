/*
 * Works out which worn item a repair message belongs to, so the message can carry that item's
 * icon. A Harmony prefix on InventoryGui.RepairOneItem snapshots the durability of every worn
 * item, and a finalizer discards the snapshot when the method returns or throws. While the
 * snapshot exists, TryGetRepairedIcon compares a centre message with the localized repair text of
 * each item that went from below maximum to full durability.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WiresNotificationOverhaul
{
    internal static class RepairMessageCapture
    {
        internal static void Begin()
        {
            _before = null;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetInventory() == null)
            {
                return;
            }

            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            player.GetInventory().GetWornItems(worn);
            List<Before> snapshot = new List<Before>(worn.Count);
            foreach (ItemDrop.ItemData item in worn)
            {
                if (item != null && item.m_shared != null)
                {
                    // Holds the item reference together with its durability before the repair, so
                    // the later check sees the change.
                    snapshot.Add(new Before { Item = item, Durability = item.m_durability });
                }
            }
            _before = snapshot;
        }

        internal static void End()
        {
            _before = null;
        }

        internal static bool TryGetRepairedIcon(MessageHud.MessageType type, string message, out Sprite icon)
        {
            icon = null;
            // Outside RepairOneItem the snapshot is null, so ordinary centre messages are never
            // matched.
            if (type != MessageHud.MessageType.Center || string.IsNullOrEmpty(message) || _before == null ||
                Localization.instance == null)
            {
                return false;
            }

            foreach (Before before in _before)
            {
                ItemDrop.ItemData item = before.Item;
                if (item == null || item.m_shared == null)
                {
                    continue;
                }
                float max = item.GetMaxDurability();
                // An item counts as repaired only if its durability rose by more than 0.001 and
                // now lies within 0.001 of its maximum. For example, 40 to 100 out of 100
                // qualifies, but 100 to 100 does not.
                if (max <= 0f || item.m_durability <= before.Durability + 0.001f ||
                    item.m_durability < max - 0.001f)
                {
                    continue;
                }

                // The message must equal, character for character, the localized repair text built
                // from that item's name.
                string expected = Localization.instance.Localize("$msg_repaired", new string[] { item.m_shared.m_name });
                if (string.Equals(message, expected, StringComparison.Ordinal))
                {
                    icon = item.GetIcon();
                    return true;
                }
            }
            return false;
        }

        private sealed class Before
        {
            internal ItemDrop.ItemData Item;
            internal float Durability;
        }

        /// <summary>
        /// Each thread has its own snapshot, so a message raised on another thread never sees a
        /// repair in progress.
        /// </summary>
        [ThreadStatic]
        private static List<Before> _before;
    }

    [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
    internal static class RepairOneItemMessageCapturePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            RepairMessageCapture.Begin();
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // Runs on success and on exception alike. The exception is returned unchanged, so it
            // is rethrown.
            RepairMessageCapture.End();
            return __exception;
        }
    }
}
