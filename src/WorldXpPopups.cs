/*
 * Shows an XP gain as a popup on the local player, in the style of damage numbers. The game's
 * DamageText draws it on this machine only, so no other player sees it. With "No In-World Popups
 * For Movement Skills" On, the skills that gain XP about once a second while moving show nothing.
 */
using UnityEngine;

namespace WiresNotificationOverhaul;

internal static class WorldXpPopups
{
    internal static void Show(Skills.SkillType skillType, float added)
    {
        if (WiresNotificationOverhaulPlugin.HideMovementXpPopups.Value == WiresNotificationOverhaulPlugin.Toggle.On &&
            (skillType == Skills.SkillType.Run || skillType == Skills.SkillType.Jump || skillType == Skills.SkillType.Swim ||
             skillType == Skills.SkillType.Ride || skillType == Skills.SkillType.Sneak))
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null || DamageText.instance == null)
        {
            return;
        }

        // Written as the notification stack writes a gain, e.g. "+1.5xp".
        DamageText.instance.ShowText(player.transform.position, string.Format("+{0:0.##}xp", added));
    }
}
