/*
 * Reports when a potion's status effect runs out on the local player, and keeps the game from
 * showing its own stop message for that effect. The consume patches call Track, which stores the
 * item's name token, icon and cooldown classification under the effect's name hash. Around each
 * SEMan.Update, BeginUpdate (prefix) records every tracked effect still present and blanks its
 * stop message. EndUpdate (postfix) puts the message back on effects that survived; for those that
 * ran out on their timer, it raises a notification and stops tracking them. The MessageHud patches
 * send shown messages, ticks, hides and HUD teardown into NotificationSystem, adding icons from
 * the repair and snap captures.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WiresNotificationOverhaul;

internal static class PotionEffectTracker
{
    /// <summary>
    /// Keeps the item's details so the notification can still name and show the potion after its
    /// effect is gone.
    /// </summary>
    private sealed class TrackedPotion
    {
        internal string ItemNameToken;
        internal Sprite Icon;
        internal bool IsCooldown;
    }

    /// <summary>
    /// Only the single Shared instance is ever handed out, so only one BeginUpdate/EndUpdate pair
    /// can be open at a time. Finished turns any second EndUpdate for the same update into a no-op.
    /// </summary>
    internal sealed class UpdateState
    {
        internal bool Finished;
        internal readonly List<ActivePotion> Active = new List<ActivePotion>();
    }

    internal struct ActivePotion
    {
        internal int Hash;
        internal StatusEffect Effect;
        /// <summary>
        /// The effect's own stop message, held here while the live field is blanked so it can be
        /// put back.
        /// </summary>
        internal string StopMessage;
    }

    private static readonly Dictionary<int, TrackedPotion> Tracked = new Dictionary<int, TrackedPotion>();
    private static readonly UpdateState Shared = new UpdateState();
    /// <summary>
    /// Scratch list of keys to drop, because Tracked cannot be changed while the foreach below
    /// walks it.
    /// </summary>
    private static readonly List<int> Stale = new List<int>();

    internal static void Track(Player player, ItemDrop.ItemData item)
    {
        // Only the local player's items that have a consume effect and no food value are tracked.
        if (player == null || player != Player.m_localPlayer || item == null || item.m_shared == null ||
            item.m_shared.m_food > 0f || item.m_shared.m_consumeStatusEffect == null)
        {
            return;
        }

        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        int hash = effect.NameHash();
        // The consume call succeeded, but the effect must also be on the player now, or there is
        // nothing that could expire.
        if (!player.GetSEMan().HaveStatusEffect(hash))
        {
            return;
        }

        // Indexer assignment, so drinking the same potion again replaces its entry instead of
        // adding a duplicate.
        Tracked[hash] = new TrackedPotion
        {
            ItemNameToken = item.m_shared.m_name,
            Icon = item.GetIcon(),
            IsCooldown = IsCooldownMead(effect, item.m_shared.m_name)
        };
    }

    internal static UpdateState BeginUpdate(SEMan seman)
    {
        // Null tells the postfix and finalizer there is nothing to restore. Updates on any other
        // character's SEMan cost only this check.
        if (!IsLocalPlayerSEMan(seman) || Tracked.Count == 0)
        {
            return null;
        }

        UpdateState state = Shared;
        state.Active.Clear();
        state.Finished = false;
        Stale.Clear();
        foreach (KeyValuePair<int, TrackedPotion> tracked in Tracked)
        {
            StatusEffect effect = seman.GetStatusEffect(tracked.Key);
            // The effect is already gone without being seen ending in an update here, so it is
            // dropped with no notification.
            if (effect == null)
            {
                Stale.Add(tracked.Key);
                continue;
            }

            state.Active.Add(new ActivePotion { Hash = tracked.Key, Effect = effect, StopMessage = effect.m_stopMessage });
            // With the message blanked before the game's update runs, an effect that ends during
            // that update shows no stop message of its own. The notification stack reports it
            // instead.
            effect.m_stopMessage = "";
        }

        for (int i = 0; i < Stale.Count; i++)
        {
            Tracked.Remove(Stale[i]);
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
            ActivePotion active = state.Active[i];
            // Still running: restore the original stop message so the effect is left as it was.
            if (seman != null && seman.HaveStatusEffect(active.Hash))
            {
                if (active.Effect != null)
                {
                    active.Effect.m_stopMessage = active.StopMessage;
                }

                continue;
            }

            // Notifies only for effects with a finite lifetime that ran out, allowing 0.05 seconds
            // of slack. An effect removed with time left, or an update with notify false, only
            // untracks it.
            if (notify && Tracked.TryGetValue(active.Hash, out TrackedPotion tracked) &&
                active.Effect != null && active.Effect.m_ttl > 0f && active.Effect.GetRemaningTime() <= 0.05f)
            {
                NotificationSystem.ShowPotionEffectEnded(tracked.ItemNameToken, tracked.Icon, tracked.IsCooldown);
            }

            Tracked.Remove(active.Hash);
        }
    }

    /// <summary>
    /// Decides whether ShowPotionEffectEnded should treat the potion as a cooldown mead. The
    /// exclusion keywords win first, then a cooldown icon, then the stats: any lasting effect means
    /// no, and any up-front or over-time gain means yes. Example: a token containing "mead" and
    /// "health" whose SE_Stats gives only m_healthUpFront is a cooldown; adding a health regen
    /// multiplier of 1.5 makes it not one.
    /// </summary>
    private static bool IsCooldownMead(StatusEffect effect, string itemNameToken)
    {
        string name = (itemNameToken ?? "").ToLowerInvariant();
        if (name.Contains("lingering") || name.Contains("resist") || name.Contains("ratatoskr") ||
            name.Contains("tasty"))
        {
            return false;
        }

        bool cooldownName = (name.Contains("mead") || name.Contains("potion")) &&
                            (name.Contains("health") || name.Contains("heal") ||
                             name.Contains("stamina") || name.Contains("eitr") || name.Contains("_hp_"));
        if (effect.m_cooldownIcon)
        {
            return true;
        }

        // With no SE_Stats there are no stats to inspect, so the name keywords alone decide.
        if (!(effect is SE_Stats stats))
        {
            return cooldownName;
        }

        float ttl = effect.m_ttl;

        bool lastingEffect = Lasts(stats.m_healthOverTime, stats.m_healthOverTimeDuration, ttl) ||
            Lasts(stats.m_staminaOverTime, stats.m_staminaOverTimeDuration, ttl) ||
            Lasts(stats.m_eitrOverTime, stats.m_eitrOverTimeDuration, ttl) ||
            stats.m_healthRegenMultiplier != 1f || stats.m_staminaRegenMultiplier != 1f || stats.m_eitrRegenMultiplier != 1f ||
            stats.m_mods != null && stats.m_mods.Count > 0;
        if (lastingEffect)
        {
            return false;
        }

        bool typicalCooldown = stats.m_healthUpFront > 0f || stats.m_staminaUpFront > 0f || stats.m_eitrUpFront > 0f ||
            stats.m_healthOverTime > 0f || stats.m_staminaOverTime > 0f || stats.m_eitrOverTime > 0f;
        return typicalCooldown || cooldownName;
    }

    /// <summary>
    /// True when a non-zero over-time amount runs for the whole effect: the duration or ttl is
    /// unset, or the duration reaches ttl within 0.01. With ttl 10, amount 5 and duration 10 lasts;
    /// duration 5 does not; amount 0 never does.
    /// </summary>
    private static bool Lasts(float amount, float duration, float ttl)
    {
        return amount != 0f && (duration <= 0f || ttl <= 0f || duration >= ttl - 0.01f);
    }

    internal static void Clear()
    {
        Tracked.Clear();
    }

    private static bool IsLocalPlayerSEMan(SEMan seman)
    {
        return seman != null && Player.m_localPlayer != null && Player.m_localPlayer.GetSEMan() == seman;
    }
}

[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
internal static class MessageHudShowMessagePatch
{
    /// <summary>
    /// Lets the capture helpers supply an icon and entry text, then skips the game's ShowMessage
    /// when NotificationSystem takes the message. The building-repair icon overrides the repair
    /// icon. The snap icon only fills in when neither of them gave one, and building-repair text
    /// wins over snap text.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(
        MessageHud __instance,
        MessageHud.MessageType type,
        string text,
        int amount = 0,
        Sprite icon = null,
        bool showDespiteHiddenHUD = false)
    {
        bool repairMatched = RepairMessageCapture.TryGetRepairedIcon(type, text, out Sprite repairedIcon);
        if (repairMatched && repairedIcon != null)
        {
            icon = repairedIcon;
        }

        bool buildingRepairMatched = BuildingRepairCapture.TryGetMessage(type, text, out Sprite buildingRepairIcon, out string repairedEntryText);
        if (buildingRepairMatched && buildingRepairIcon != null)
        {
            icon = buildingRepairIcon;
        }

        bool snapMatched = SnapMessageCapture.TryResolve(type, text, out Sprite snapIcon, out string snapEntryText);
        if (snapMatched && icon == null && snapIcon != null)
        {
            icon = snapIcon;
        }

        return !NotificationSystem.TryHandleMessage(
            __instance,
            type,
            text,
            amount,
            icon,
            showDespiteHiddenHUD,
            repairMatched || buildingRepairMatched,
            buildingRepairMatched ? repairedEntryText : snapMatched ? snapEntryText : null,
            repairMatched || buildingRepairMatched || snapMatched);
    }
}

[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.UpdateMessage))]
internal static class MessageHudUpdateMessagePatch
{
    [HarmonyPostfix]
    private static void Postfix(MessageHud __instance, float dt)
    {
        NotificationSystem.Tick(__instance, dt);
    }
}

[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.HideAll))]
internal static class MessageHudHideAllPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        NotificationSystem.ClearNotifications();
    }
}

[HarmonyPatch(typeof(MessageHud), nameof(MessageHud.OnDestroy))]
internal static class MessageHudOnDestroyPatch
{
    [HarmonyPostfix]
    private static void Postfix(MessageHud __instance)
    {
        NotificationSystem.OnHudDestroyed(__instance);
        // Tracked potions are dropped whenever the HUD is destroyed.
        PotionEffectTracker.Clear();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class PlayerConsumePotionPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        if (__result)
        {
            PotionEffectTracker.Track(__instance, item);
        }
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Eat))]
internal static class ItemDropEatPotionPatch
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop __instance, bool __result)
    {
        if (!__result || __instance == null || Player.m_localPlayer == null)
        {
            return;
        }

        // Eat receives no player, so the local player is assumed; Track still checks that the
        // effect is on that player.
        PotionEffectTracker.Track(Player.m_localPlayer, __instance.m_itemData);
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
internal static class SEManPotionExpiryPatch
{
    [HarmonyPrefix]
    private static void Prefix(SEMan __instance, float dt, out PotionEffectTracker.UpdateState __state)
    {
        // Harmony passes this __state to the postfix and finalizer of the same SEMan.Update call.
        __state = PotionEffectTracker.BeginUpdate(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(SEMan __instance, PotionEffectTracker.UpdateState __state)
    {
        PotionEffectTracker.EndUpdate(__instance, __state, true);
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(SEMan __instance, PotionEffectTracker.UpdateState __state, Exception __exception)
    {
        if (__exception != null)
        {
            // When Update throws, the blanked stop messages are restored without notifying. If
            // EndUpdate already began for this state, Finished makes this call return at once.
            PotionEffectTracker.EndUpdate(__instance, __state, false);
        }

        // Returning the exception unchanged lets it propagate as it would without the patch.
        return __exception;
    }
}
