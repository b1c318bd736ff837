/*
 * Recognises the message the game shows when the fishing line snaps: a top-left or center line
 * whose localized text CompactV11's rule turns into "Line snapped". It gives that entry text and
 * the icon of the item the local player holds (the fishing rod), or none.
 */
using UnityEngine;

namespace WiresNotificationOverhaul;

internal static class SnapMessageCapture
{
    internal static bool TryResolve(MessageHud.MessageType type, string text, out Sprite icon, out string entryText)
    {
        icon = null;
        entryText = null;
        if ((type != MessageHud.MessageType.TopLeft && type != MessageHud.MessageType.Center) || string.IsNullOrEmpty(text))
        {
            return false;
        }

        string localized = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (!CompactV11.TryFormat(localized, out string compact) || compact != "Line snapped")
        {
            return false;
        }

        ItemDrop.ItemData held = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentWeapon() : null;
        icon = held != null ? held.GetIcon() : null;
        entryText = "Line snapped";
        return true;
    }
}
