/*
 * Remembers which non-food consumable effects the local player started and announces when one runs
 * out, while keeping that effect's own stop message blank. Track stores the item name, icon and a
 * cooldown classification, keyed by effect name hash. Around each SEMan.Update of the local
 * player, BeginUpdate blanks the stop messages of tracked effects and returns their saved state.
 * EndUpdate then restores the message on effects still running, and calls NotificationSystem for
 * those that disappeared at the end of their duration. Tracked is static and shared by all these
 * calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WiresNotificationOverhaul
{
    internal static class PotionEffectTracker
    {
        private sealed class TrackedPotion
        {
            internal string ItemNameToken;
            internal Sprite Icon;
            internal bool IsCooldown;
        }

        internal sealed class UpdateState
        {
            internal readonly List<ActivePotion> Active = new List<ActivePotion>();
            /// <summary>
            /// Set by the first EndUpdate on this state, so the postfix and the finalizer never
            /// process it twice.
            /// </summary>
            internal bool Finished;
        }

        internal sealed class ActivePotion
        {
            internal int Hash;
            internal StatusEffect Effect;
            /// <summary>
            /// The stop message as it was before BeginUpdate blanked it, put back only if the
            /// effect survives.
            /// </summary>
            internal string StopMessage;
        }

        /// <summary>
        /// Keyed by status-effect name hash. Consuming another item with the same effect overwrites
        /// the earlier entry.
        /// </summary>
        private static readonly Dictionary<int, TrackedPotion> Tracked = new Dictionary<int, TrackedPotion>();

        internal static void Track(Player player, ItemDrop.ItemData item)
        {
            // Items with any food value are excluded.
            if (player == null || player != Player.m_localPlayer ||
                item == null || item.m_shared == null || item.m_shared.m_food > 0f)
            {
                return;
            }

            StatusEffect effect = item.m_shared.m_consumeStatusEffect;
            if (effect == null)
            {
                return;
            }

            int hash = effect.NameHash();
            // If the effect is not on the player's SEMan right after consuming, nothing is
            // tracked.
            if (!player.GetSEMan().HaveStatusEffect(hash))
            {
                return;
            }

            Tracked[hash] = new TrackedPotion
            {
                ItemNameToken = item.m_shared.m_name,
                Icon = item.GetIcon(),
                IsCooldown = IsCooldownMead(effect, item.m_shared.m_name)
            };
        }

        internal static UpdateState BeginUpdate(SEMan seman)
        {
            // A null state means nothing to restore, and EndUpdate treats it as a no-op.
            if (!IsLocalPlayerSEMan(seman) || Tracked.Count == 0)
            {
                return null;
            }

            UpdateState state = new UpdateState();
            List<int> redundant = null;
            foreach (KeyValuePair<int, TrackedPotion> pair in Tracked)
            {
                StatusEffect effect = seman.GetStatusEffect(pair.Key);
                // An effect already gone before this update is dropped from tracking without a
                // notification.
                if (effect == null)
                {
                    if (redundant == null)
                    {
                        redundant = new List<int>();
                    }
                    redundant.Add(pair.Key);
                    continue;
                }

                state.Active.Add(new ActivePotion
                {
                    Hash = pair.Key,
                    Effect = effect,
                    StopMessage = effect.m_stopMessage
                });

                // Blanked before the update runs. EndUpdate restores it only for effects still
                // present afterward.
                effect.m_stopMessage = "";
            }

            if (redundant != null)
            {
                for (int i = 0; i < redundant.Count; i++)
                {
                    // Removal happens after the loop because a Dictionary cannot be modified while
                    // it is being enumerated.
                    Tracked.Remove(redundant[i]);
                }
            }

            return state;
        }

        internal static void EndUpdate(SEMan seman, UpdateState state, bool notify)
        {
            if (state == null || state.Finished)
            {
                return;
            }

            state.Finished = true;
            for (int i = 0; i < state.Active.Count; i++)
            {
                ActivePotion potion = state.Active[i];
                // Still running after the update, so the saved message is restored and tracking
                // continues.
                if (seman != null && seman.HaveStatusEffect(potion.Hash))
                {
                    if (potion.Effect != null)
                    {
                        potion.Effect.m_stopMessage = potion.StopMessage;
                    }
                    continue;
                }

                TrackedPotion tracked;
                // Announces only effects with a positive duration and at most 0.05 seconds
                // remaining, that is, ones that ran out. An effect that vanished with, say, 20
                // seconds left is dropped silently. notify is false on the exception path.
                if (notify && Tracked.TryGetValue(potion.Hash, out tracked) &&
                    potion.Effect != null && potion.Effect.m_ttl > 0f &&
                    potion.Effect.GetRemaningTime() <= 0.05f)
                {
                    NotificationSystem.ShowPotionEffectEnded(
                        tracked.ItemNameToken, tracked.Icon, tracked.IsCooldown);
                }

                // Every effect no longer present stops being tracked, whether or not a
                // notification was shown.
                Tracked.Remove(potion.Hash);
            }
        }

        private static bool IsCooldownMead(StatusEffect effect, string itemNameToken)
        {
            // Name tests run on the lowercased item token. A null token becomes empty and matches
            // nothing.
            string key = (itemNameToken ?? "").ToLowerInvariant();
            if (key.Contains("lingering") || key.Contains("resist") ||
                key.Contains("ratatoskr") || key.Contains("tasty"))
            {
                return false;
            }

            // True when the name mentions mead or potion together with a health, stamina or eitr
            // hint.
            bool notableCooldownByName =
                (key.Contains("mead") || key.Contains("potion")) &&
                (key.Contains("health") || key.Contains("heal") ||
                 key.Contains("stamina") || key.Contains("eitr") ||
                 key.Contains("_hp_"));

            SE_Stats stats = effect as SE_Stats;
            if (stats == null)
            {
                // An effect that is not SE_Stats needs both the name hint and a set m_cooldownIcon
                // flag.
                return notableCooldownByName && effect.m_cooldownIcon;
            }

            // Any regeneration over time, or any regen multiplier other than 1, returns false
            // below. For example, m_staminaOverTime of 10 gives false even when the name matched.
            bool activeRegen = stats.m_healthOverTime > 0f ||
                stats.m_staminaOverTime > 0f || stats.m_eitrOverTime > 0f ||
                stats.m_healthRegenMultiplier != 1f ||
                stats.m_staminaRegenMultiplier != 1f ||
                stats.m_eitrRegenMultiplier != 1f;
            if (activeRegen)
            {
                return false;
            }

            bool instantRestore = stats.m_healthUpFront > 0f ||
                stats.m_staminaUpFront > 0f || stats.m_eitrUpFront > 0f;
            // With no regeneration, an up-front restore is enough on its own. Otherwise the name
            // hint decides.
            return instantRestore || notableCooldownByName;
        }

        internal static void Clear()
        {
            Tracked.Clear();
        }

        private static bool IsLocalPlayerSEMan(SEMan seman)
        {
            // Only the local player's SEMan is wrapped, and updates of other characters are
            // skipped.
            return seman != null && Player.m_localPlayer != null &&
                   Player.m_localPlayer.GetSEMan() == seman;
        }
    }
}
