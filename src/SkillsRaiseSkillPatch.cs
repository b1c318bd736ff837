/*
 * Reports skill XP gains for the local player, as in-world popups, as entries in the notification
 * stack, or both. The prefix around Skills.RaiseSkill checks the state before the raise to decide
 * whether this call can add XP. The postfix rebuilds the amount added from the skill's definition
 * and reads the skill's progress toward its next level.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WiresNotificationOverhaul;

[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
internal static class SkillsRaiseSkillPatch
{
    /// <summary>
    /// Looked up once by name through reflection. It is null when Skill has no such method, and
    /// TryGetProgress then uses its fallback.
    /// </summary>
    private static readonly MethodInfo GetNextLevelRequirementMethod =
        AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement");

    /// <summary>
    /// Runs before the raise, so a gain that takes the skill up to 100 is still reported.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Skills __instance, Skills.SkillType skillType, float factor, out bool __state)
    {
        // A skill at level 100 gains no XP.
        __state = factor > 0f && skillType != Skills.SkillType.None &&
                  Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSkills() &&
                  __instance.GetSkillLevel(skillType) < 100f;
    }

    [HarmonyPostfix]
    private static void Postfix(Skills __instance, Skills.SkillType skillType, float factor, bool __state)
    {
        bool showInList = WiresNotificationOverhaulPlugin.XpGainNotifications.Value ==
                          WiresNotificationOverhaulPlugin.Toggle.On;
        bool showInWorld = WiresNotificationOverhaulPlugin.InWorldXpPopups.Value ==
                           WiresNotificationOverhaulPlugin.Toggle.On;

        // Run and Jump ticks are common (about once a second at full speed) - leave
        // them out of the notification list.
        if (showInList && (skillType == Skills.SkillType.Run || skillType == Skills.SkillType.Jump) &&
            WiresNotificationOverhaulPlugin.HideRunJumpXp.Value ==
            WiresNotificationOverhaulPlugin.Toggle.On)
        {
            showInList = false;
        }

        // The Run/Jump filter clears only the list flag, so in-world popups for those skills still
        // get past here.
        if (!__state || (!showInList && !showInWorld))
        {
            return;
        }

        Skills.SkillDef def = null;
        for (int i = 0; i < __instance.m_skills.Count; i++)
        {
            Skills.SkillDef candidate = __instance.m_skills[i];
            if (candidate != null && candidate.m_skill == skillType)
            {
                def = candidate;
                break;
            }
        }

        if (def == null)
        {
            return;
        }

        // The amount this call adds, from the skill's step, the factor and the game's gain rate.
        float added = def.m_increseStep * factor * Game.m_skillGainRate;
        // With an m_increseStep of 1, a factor of 0.5 and a gain rate of 2, added is 1. A zero
        // step or rate ends the method here.
        if (added <= 0f)
        {
            return;
        }

        if (showInWorld)
        {
            WorldXpPopups.Show(skillType, added);
        }

        if (!showInList)
        {
            return;
        }

        // Read after the game's RaiseSkill has run, so it reflects this gain. It reports no
        // progress once the skill is at 100.
        bool hasProgress = TryGetProgress(__instance, skillType, out float currentXp, out float requiredXp);
        NotificationSystem.ShowSkillXp(def, added, currentXp, requiredXp, hasProgress);
    }

    private static bool TryGetProgress(Skills skills, Skills.SkillType skillType, out float currentXp, out float requiredXp)
    {
        currentXp = 0f;
        requiredXp = 0f;
        if (skills == null)
        {
            return false;
        }

        System.Collections.Generic.List<Skills.Skill> list = skills.GetSkillList();
        for (int i = 0; i < list.Count; i++)
        {
            Skills.Skill skill = list[i];
            if (skill == null || skill.m_info == null || skill.m_info.m_skill != skillType ||
                skill.m_level >= 100f)
            {
                continue;
            }

            currentXp = skill.m_accumulator;
            if (GetNextLevelRequirementMethod != null)
            {
                object required = GetNextLevelRequirementMethod.Invoke(skill, null);
                if (required is float value)
                {
                    requiredXp = value;
                    return requiredXp > 0f;
                }
            }

            // Without Skill.GetNextLevelRequirement, fall back to the base formula.
            requiredXp = Mathf.Pow(Mathf.Floor(skill.m_level + 1f), 1.5f) * 0.5f + 0.5f;
            // At level 10 the fallback gives 11^1.5 * 0.5 + 0.5, about 18.7.
            return requiredXp > 0f;
        }

        return false;
    }
}
