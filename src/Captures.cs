/*
 * Turns game messages into short notification text. StatusMessageFormatter works out which status
 * effect a raw message or its localized text belongs to, and builds a compact label and icon from
 * it. It searches equipped items first, then the player's active effects, then every effect and
 * item prefab in ObjectDB. UnlockCapture uses Harmony prefixes on the player's learn-recipe,
 * learn-piece and learn-station methods to set a per-thread category, and finalizers to restore
 * it. A prefix on MessageHud.QueueUnlockMsg reads that category, hands the unlock to
 * NotificationSystem for grouping and, when grouping succeeds, writes the HUD log entry itself.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WiresNotificationOverhaul
{
    internal static class StatusMessageFormatter
    {
        /// <summary>
        /// Returns false when the message should keep its normal display. The search order decides
        /// which source wins, so an equipped item's name and icon take priority over a generic
        /// effect with the same message.
        /// </summary>
        internal static bool TryResolve(string raw, string localized, out string compactText, out Sprite icon)
        {
            compactText = null;
            icon = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Any message containing "$se_rest" is turned down here, even if some effect would
            // otherwise match it.
            if (raw.IndexOf("$se_rest", StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            string rendered = localized ?? "";
            // Only $se_ or $msg_ tokens, or texts starting with "You " (ignoring case), go on to
            // the lookups. For example "You feel cold" continues, while "Wood x5" returns false at
            // once.
            if (!raw.StartsWith("$se_", StringComparison.Ordinal)
                && !raw.StartsWith("$msg_", StringComparison.Ordinal)
                && !rendered.StartsWith("You ", StringComparison.OrdinalIgnoreCase)
                && !raw.StartsWith("You ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            // Equipped items pass their localized name, their icon and isEquipment true, so a
            // match reads like "Cape equipped" rather than the effect's own name.
            if (player != null && player.GetInventory() != null)
            {
                List<ItemDrop.ItemData> equipped = player.GetInventory().GetEquippedItems();
                if (equipped != null)
                {
                    foreach (ItemDrop.ItemData item in equipped)
                    {
                        if (item == null || item.m_shared == null)
                        {
                            continue;
                        }

                        if (MatchEffect(item.m_shared.m_equipStatusEffect, raw, localized, Localize(item.m_shared.m_name),
                                        item.GetIcon(), true, out compactText, out icon))
                        {
                            return true;
                        }
                    }
                }
            }

            // Effects currently on the player are checked with no name or icon override.
            if (player != null)
            {
                SEMan seman = player.GetSEMan();
                if (seman != null)
                {
                    List<StatusEffect> current = seman.GetStatusEffects();
                    if (current != null)
                    {
                        foreach (StatusEffect effect in current)
                        {
                            if (MatchEffect(effect, raw, localized, null, null, false, out compactText, out icon))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Without ObjectDB the catalogue searches below cannot run, so an unmatched message
            // ends here.
            ObjectDB objects = ObjectDB.instance;
            if (objects == null)
            {
                return false;
            }

            if (objects.m_StatusEffects != null)
            {
                // Every registered effect is checked, not only active ones, so a stop message
                // still matches after the effect has been removed from the player.
                foreach (StatusEffect effect in objects.m_StatusEffects)
                {
                    if (MatchEffect(effect, raw, localized, null, null, false, out compactText, out icon))
                    {
                        return true;
                    }
                }
            }

            if (objects.m_items != null)
            {
                // For each item prefab, the equip effect is checked first (as equipment), then the
                // consume effect, then the set effect. The first match wins.
                foreach (GameObject prefab in objects.m_items)
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    ItemDrop.ItemData item = drop.m_itemData;
                    if (MatchEffect(item.m_shared.m_equipStatusEffect, raw, localized,
                                    Localize(item.m_shared.m_name), item.GetIcon(), true, out compactText, out icon))
                    {
                        return true;
                    }

                    if (MatchEffect(item.m_shared.m_consumeStatusEffect, raw, localized,
                                    null, null, false, out compactText, out icon))
                    {
                        return true;
                    }

                    if (MatchEffect(item.m_shared.m_setStatusEffect, raw, localized,
                                    null, null, false, out compactText, out icon))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An effect matches when the message equals its start, stop or repeat text. The label and
        /// icon then depend on which of these matched and on the language.
        /// </summary>
        private static bool MatchEffect(StatusEffect effect, string raw, string localized,
                                        string equipmentName, Sprite equipmentIcon, bool isEquipment,
                                        out string compactText, out Sprite icon)
        {
            compactText = null;
            icon = null;
            if (effect == null)
            {
                return false;
            }

            bool start = Matches(effect.m_startMessage, raw, localized);
            bool stop = Matches(effect.m_stopMessage, raw, localized);
            bool repeat = Matches(effect.m_repeatMessage, raw, localized);
            if (!start && !stop && !repeat)
            {
                return false;
            }

            // The subject is the equipment name if one was given, otherwise the effect's localized
            // name. If that is blank or still an unresolved '$' token, the Unity object name is
            // used instead.
            string subject = !string.IsNullOrWhiteSpace(equipmentName) ? equipmentName : Localize(effect.m_name);
            if (string.IsNullOrWhiteSpace(subject) || subject[0] == '$')
            {
                subject = effect.name;
            }
            if (string.IsNullOrWhiteSpace(subject))
            {
                return false;
            }

            icon = equipmentIcon != null ? equipmentIcon : effect.m_icon;
            subject = subject.Trim();
            // Object names are tidied for display, for example "SE_Frost_Resist" becomes "Frost
            // Resist".
            if (subject.StartsWith("SE_", StringComparison.OrdinalIgnoreCase))
            {
                subject = subject.Substring(3).Replace('_', ' ');
            }

            // In other languages, stop messages keep the localized sentence and the others show
            // only the subject, because the English wording below would not fit.
            if (!CompactLocalization.IsEnglish)
            {
                compactText = stop ? localized : subject;
                return true;
            }

            // If SimplifyStatusSentence returns anything other than its exact input, that result
            // is used and the subject-based wording is skipped.
            string simplified = CompactFormat.SimplifyStatusSentence(localized);
            if (!string.Equals(simplified, localized, StringComparison.Ordinal))
            {
                compactText = simplified;
                return true;
            }

            if (isEquipment)
            {
                // For example, subject "Troll cape" gives "Troll cape removed" on stop and "Troll
                // cape equipped" otherwise.
                compactText = subject + (stop ? " removed" : " equipped");
                return true;
            }

            if (stop)
            {
                // Stop wording is picked by a substring test in this order: cold or freezing, then
                // wet, then poison. "Freezing" gives "Warming up", "Wet" gives "Dry", and
                // "Burning" falls through to "No longer Burning".
                if (subject.IndexOf("cold", StringComparison.OrdinalIgnoreCase) >= 0
                    || subject.IndexOf("freezing", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    compactText = "Warming up";
                }
                else if (subject.IndexOf("wet", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    compactText = "Dry";
                }
                else if (subject.IndexOf("poison", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    compactText = "No longer poisoned";
                }
                else
                {
                    compactText = "No longer " + subject;
                }
            }
            else
            {
                compactText = subject;
            }

            return true;
        }

        /// <summary>
        /// The trimmed event text is first compared exactly with the raw token. If that fails, it
        /// is localized and compared with the localized text, ignoring case. A blank event text
        /// never matches.
        /// </summary>
        private static bool Matches(string eventText, string raw, string localized)
        {
            if (string.IsNullOrWhiteSpace(eventText))
            {
                return false;
            }

            string value = eventText.Trim();
            if (string.Equals(value, (raw ?? "").Trim(), StringComparison.Ordinal))
            {
                return true;
            }

            string localizedEvent = Localize(value).Trim();
            return string.Equals(localizedEvent, (localized ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank token gives "". If no Localization instance exists, the token is returned
        /// unchanged.
        /// </summary>
        private static string Localize(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return "";
            }

            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }

    internal static class UnlockCapture
    {
        /// <summary>
        /// Category set by the learn-method prefixes while one of those methods runs. It is
        /// thread-static so each thread has its own value, and null means no context is active.
        /// </summary>
        [ThreadStatic]
        private static string _category;

        /// <summary>
        /// True only when the config entry exists and is set to On.
        /// </summary>
        internal static bool Enabled
        {
            get { return WiresNotificationOverhaulPlugin.GroupUnlockNotifications != null
                         && WiresNotificationOverhaulPlugin.GroupUnlockNotifications.Value == WiresNotificationOverhaulPlugin.Toggle.On; }
        }

        /// <summary>
        /// Unlike the formatter's Localize, a blank input or blank result becomes "Discovery". If
        /// Localization is missing, the leading '$' characters are stripped instead.
        /// </summary>
        private static string Localize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Discovery";
            }

            string value = Localization.instance != null ? Localization.instance.Localize(name) : name.TrimStart('$');
            return string.IsNullOrWhiteSpace(value) ? "Discovery" : value.Trim();
        }

        /// <summary>
        /// Order of precedence: the active context category, then the native token in other
        /// languages, then the English mapping by topic, with "Discoveries" as the default. For
        /// example, "$msg_newstation_level" maps to "Stations".
        /// </summary>
        private static string Category(string topic)
        {
            if (!string.IsNullOrWhiteSpace(_category))
            {
                return _category;
            }

            if (!CompactLocalization.IsEnglish)
            {
                string nativeCategory = CompactLocalization.NativeToken(topic, null);
                if (!string.IsNullOrWhiteSpace(nativeCategory))
                {
                    return nativeCategory;
                }
            }

            switch (topic)
            {
                case "$msg_newrecipe": return "Crafting";
                case "$msg_newpiece": return "Hammer";
                case "$msg_newdish": return "Cooking";
                case "$msg_newstation":
                case "$msg_newstation_level": return "Stations";
                case "$msg_newmaterial": return "Materials";
                case "$msg_newtrophy": return "Trophies";
                case "$msg_newitem": return "Items";
                default: return "Discoveries";
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
        private static class RecipeContext
        {
            [HarmonyPrefix]
            private static void Prefix(Recipe recipe, out string __state)
            {
                // The previous value is saved in __state so that nested calls give the outer
                // category back when they finish.
                __state = _category;
                // Recipes are grouped under their crafting station's localized name. A recipe with
                // no station uses the crafting token, with "Crafting" as the fallback.
                _category = recipe != null && recipe.m_craftingStation != null
                    ? Localize(recipe.m_craftingStation.m_name)
                    : CompactLocalization.NativeToken("$msg_newrecipe", "Crafting");
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, string __state)
            {
                // Harmony runs this finalizer whether or not the original threw. Returning
                // __exception unchanged lets any failure carry on after the category is restored.
                _category = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        private static class PieceContext
        {
            [HarmonyPrefix]
            private static void Prefix(Piece piece, out string __state)
            {
                __state = _category;
                // Food, Meads and Feasts pieces are grouped as cooking, and every other piece
                // under the hammer.
                _category = piece != null && (piece.m_category == Piece.PieceCategory.Food
                          || piece.m_category == Piece.PieceCategory.Meads
                          || piece.m_category == Piece.PieceCategory.Feasts)
                    ? CompactLocalization.NativeToken("$msg_newdish", "Cooking")
                    : CompactLocalization.NativeToken("$msg_newpiece", "Hammer");
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, string __state)
            {
                _category = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Player), "AddKnownStation")]
        private static class StationContext
        {
            [HarmonyPrefix]
            private static void Prefix(CraftingStation station, out string __state)
            {
                __state = _category;
                // Stations are grouped under their own localized name.
                _category = station != null
                    ? Localize(station.m_name)
                    : CompactLocalization.NativeToken("$msg_newstation", "Stations");
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, string __state)
            {
                _category = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
        private static class QueueUnlockPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(MessageHud __instance, Sprite icon, string topic, string description)
            {
                // Returning true lets the original QueueUnlockMsg run. This happens when the
                // feature is off, the HUD has no log, or NotificationSystem declines to group the
                // unlock.
                if (!Enabled || __instance == null || __instance.GetLog() == null)
                {
                    return true;
                }

                if (!NotificationSystem.TryShowGroupedUnlock(__instance, Category(topic), icon))
                {
                    return true;
                }

                // Because the original is skipped, the "topic: description" log entry is added
                // here, and the oldest entries are dropped until the count is within
                // m_maxLogMessages.
                List<string> log = __instance.GetLog();
                if (log != null)
                {
                    log.Add(topic + ": " + description);
                    while (log.Count > __instance.m_maxLogMessages)
                    {
                        log.RemoveAt(0);
                    }
                }

                // Skipping the original stops the same unlock from also being queued ungrouped.
                return false;
            }
        }
    }
}
