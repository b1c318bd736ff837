/*
 * Harmony hooks connect the message HUD, consumables, status-effect updates and skill gains to
 * NotificationSystem, PotionEffectTracker and RepairMessageCapture. ShowMessage calls go to
 * NotificationSystem first and reach the vanilla method only when it declines them. UpdateMessage,
 * HideAll and OnDestroy pass on ticks, clears and teardown. A successful consume starts potion
 * tracking, and BeginUpdate and EndUpdate wrap each SEMan.Update so that expiries are caught.
 * RaiseSkill is wrapped by a prefix, which decides eligibility before the level changes, and a
 * postfix, which reports the gain.
 */
using HarmonyLib;
using System;
using System.Reflection;
using ItemDrop = global::ItemDrop;
using MessageHud = global::MessageHud;
using Player = global::Player;
using SEMan = global::SEMan;
using Skills = global::Skills;
using UnityEngine;

namespace WiresNotificationOverhaul
{
    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class MessageHudShowMessagePatch
    {
        /// <summary>
        /// Runs before vanilla ShowMessage. Returning false skips the original, so a message that
        /// NotificationSystem handles is not also shown by the vanilla HUD.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(MessageHud __instance, MessageHud.MessageType type, string text,
            int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false)
        {
            Sprite repairedIcon;
            // A repair message is recognised only while RepairMessageCapture holds a durability
            // snapshot, which is during InventoryGui.RepairOneItem. The flag is passed on even
            // when no icon was found.
            bool isRepair = RepairMessageCapture.TryGetRepairedIcon(type, text, out repairedIcon);
            if (isRepair && repairedIcon != null)
            {
                // The icon is replaced only locally. It is not a ref parameter, so the vanilla
                // method, if it still runs, gets the caller's icon.
                icon = repairedIcon;
            }
            return !NotificationSystem.TryHandleMessage(__instance, type, text, amount, icon,
                showDespiteHiddenHUD, isRepair);
        }
    }

    [HarmonyPatch(typeof(MessageHud), "UpdateMessage")]
    internal static class MessageHudUpdateMessagePatch
    {
        [HarmonyPostfix]
        private static void Postfix(MessageHud __instance, float dt)
        {
            // Runs after every vanilla UpdateMessage call with the same dt, so the custom stack
            // advances at the HUD's pace.
            NotificationSystem.Tick(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(MessageHud), "HideAll")]
    internal static class MessageHudHideAllPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            NotificationSystem.ClearNotifications();
        }
    }

    [HarmonyPatch(typeof(MessageHud), "OnDestroy")]
    internal static class MessageHudOnDestroyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MessageHud __instance)
        {
            NotificationSystem.OnHudDestroyed(__instance);
            // Potion tracking is keyed only by effect hash, not by player or HUD, so it is emptied
            // here together with the HUD.
            PotionEffectTracker.Clear();
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class PlayerConsumePotionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // __result is ConsumeItem's return value. Tracking follows only a successful consume,
            // and Track also ignores food and non-local players.
            if (__result)
            {
                PotionEffectTracker.Track(__instance, item);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Eat")]
    internal static class ItemDropEatPotionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance, bool __result)
        {
            // Eat has no player argument, so the local player is taken as the consumer whenever
            // one exists.
            if (!__result || __instance == null || Player.m_localPlayer == null)
            {
                return;
            }

            PotionEffectTracker.Track(Player.m_localPlayer, __instance.m_itemData);
        }
    }

    [HarmonyPatch(typeof(SEMan), "Update")]
    internal static class SEManPotionExpiryPatch
    {
        [HarmonyPrefix]
        private static void Prefix(SEMan __instance, float dt, out PotionEffectTracker.UpdateState __state)
        {
            // Blanks the stop messages of tracked effects and keeps them in __state. The state is
            // null when this SEMan is not the local player's or nothing is tracked, and EndUpdate
            // then does nothing.
            __state = PotionEffectTracker.BeginUpdate(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(SEMan __instance,
            PotionEffectTracker.UpdateState __state)
        {
            // Normal path: restores the stop messages of effects that survived the update and
            // announces those that expired.
            PotionEffectTracker.EndUpdate(__instance, __state, true);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(SEMan __instance,
            PotionEffectTracker.UpdateState __state, Exception __exception)
        {
            // Harmony skips the postfix when Update throws, so this restores stop messages without
            // notifying. When the postfix already ran, the Finished flag makes this a no-op.
            if (__exception != null)
            {
                PotionEffectTracker.EndUpdate(__instance, __state, false);
            }
            // Returning the exception unchanged rethrows it, so the finalizer only cleans up.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    internal static class SkillsRaiseSkillPatch
    {
        /// <summary>
        /// Resolved once by reflection. It is null when Skills.Skill lacks the method, and
        /// TryGetProgress then uses its own formula.
        /// </summary>
        private static readonly MethodInfo GetNextLevelRequirementMethod = AccessTools.Method(
            typeof(Skills.Skill), "GetNextLevelRequirement");

        [HarmonyPrefix]
        private static void Prefix(Skills __instance, Skills.SkillType skillType, float factor, out bool __state)
        {
            // Evaluated before the raise, so a skill that reaches 100 in this call still reports
            // its gain. Skills already at 100, other players' Skills, non-positive factors and
            // SkillType.None are excluded.
            __state = factor > 0f && skillType != Skills.SkillType.None &&
                      Player.m_localPlayer != null &&
                      __instance == Player.m_localPlayer.GetSkills() &&
                      __instance.GetSkillLevel(skillType) < 100f;
        }

        [HarmonyPostfix]
        private static void Postfix(Skills __instance, Skills.SkillType skillType, float factor, bool __state)
        {
            if (!__state || WiresNotificationOverhaulPlugin.XpGainNotifications.Value !=
                            WiresNotificationOverhaulPlugin.Toggle.On)
            {
                return;
            }

            Skills.SkillDef skill = null;
            // Finds the definition that supplies m_increseStep. A skill type with no definition
            // produces no notification.
            for (int i = 0; i < __instance.m_skills.Count; i++)
            {
                Skills.SkillDef candidate = __instance.m_skills[i];
                if (candidate != null && candidate.m_skill == skillType)
                {
                    skill = candidate;
                    break;
                }
            }
            if (skill == null)
            {
                return;
            }

            // Mirror vanilla's skill gain formula.
            float gain = skill.m_increseStep * factor * Game.m_skillGainRate;
            // Example: m_increseStep 1, factor 0.5 and m_skillGainRate 1 give a gain of 0.5. A
            // zero gain rate stops here with no notification.
            if (gain <= 0f)
            {
                return;
            }

            float currentXp, requiredXp;
            // When hasProgress is false, for instance because the skill just reached 100, the gain
            // is still shown, only without the current and required values.
            bool hasProgress = TryGetProgress(__instance, skillType, out currentXp, out requiredXp);
            NotificationSystem.ShowSkillXp(skill, gain, currentXp, requiredXp, hasProgress);
        }

        private static bool TryGetProgress(Skills skills, Skills.SkillType skillType,
            out float currentXp, out float requiredXp)
        {
            currentXp = 0f;
            requiredXp = 0f;
            if (skills == null)
            {
                return false;
            }

            // Read after RaiseSkill, so m_accumulator already includes this gain.
            var list = skills.GetSkillList();
            for (int i = 0; i < list.Count; i++)
            {
                var skill = list[i];
                if (skill == null || skill.m_info == null || skill.m_info.m_skill != skillType ||
                    skill.m_level >= 100f)
                {
                    continue;
                }
                currentXp = skill.m_accumulator;
                // The reflected requirement is used when the call returns a boxed float. Any other
                // result falls through to the formula below.
                if (GetNextLevelRequirementMethod != null)
                {
                    object required = GetNextLevelRequirementMethod.Invoke(skill, null);
                    if (required is float)
                    {
                        requiredXp = (float)required;
                        return requiredXp > 0f;
                    }
                }
                // Fallback: floor(level + 1)^1.5 * 0.5 + 0.5. For level 9 that is 10^1.5 ≈ 31.62,
                // halved to 15.81, plus 0.5, giving about 16.31.
                requiredXp = Mathf.Pow(Mathf.Floor(skill.m_level + 1f), 1.5f) * 0.5f + 0.5f;
                return requiredXp > 0f;
            }
            return false;
        }
    }
}
