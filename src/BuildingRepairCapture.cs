/*
 * Holds the building piece the local player is aiming at while a repair call runs, so a top-left
 * message raised during that call can be matched to that piece's repair outcome and shown with its
 * icon. Begin sets the piece, TryGetMessage reads it, and End clears it; the slot is per thread
 * and empty outside that window.
 */
using UnityEngine;

namespace WiresNotificationOverhaul
{
    internal static class BuildingRepairCapture
    {
        [System.ThreadStatic]
        private static Piece _target;

        internal static void Begin(Player player)
        {
            // Any other player, or none, leaves the slot empty, so TryGetMessage then returns
            // false.
            _target = player != null && player == Player.m_localPlayer ? player.GetHoveringPiece() : null;
        }

        internal static void End()
        {
            _target = null;
        }

        internal static bool TryGetMessage(MessageHud.MessageType type, string text, out Sprite icon, out string shortText)
        {
            icon = null;
            shortText = null;
            Piece piece = _target;
            if (type != MessageHud.MessageType.TopLeft || piece == null || string.IsNullOrEmpty(text) || Localization.instance == null)
                return false;

            string repaired = Localization.instance.Localize("$msg_repaired", piece.m_name);
            // Both the unlocalized token form and its localized form are accepted, since the text
            // may arrive either way.
            string noNeed = piece.m_name + " $msg_doesnotneedrepair";
            string localizedNoNeed = Localization.instance.Localize(noNeed);
            if (string.Equals(text, repaired, System.StringComparison.Ordinal))
                shortText = "Repaired";
            else if (string.Equals(text, noNeed, System.StringComparison.Ordinal)
                || string.Equals(text, localizedNoNeed, System.StringComparison.Ordinal))
                shortText = "No repair needed";
            else
                return false;

            icon = piece.m_icon;
            return true;
        }
    }
}
