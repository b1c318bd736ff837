/*
 * Picks the icon for a notification. A caller-provided sprite always wins; after that come the
 * current crafting-station icon for roof, shelter or fire messages, then a pending fish icon, then
 * the Resting or Rested status-effect icon, and otherwise null.
 */
using UnityEngine;

namespace WiresNotificationOverhaul
{
    internal static class ContextIcons
    {
        internal static Sprite Choose(string raw, string localized, string compact, Sprite provided)
        {
            if (provided != null)
                return provided;

            var rawText = raw ?? "";
            // Prefers the compacted text, so these checks also recognize CompactV11 output such as
            // "Requires roof".
            var title = compact ?? localized ?? "";
            // A station message returns CurrentStationIcon even when it is null outside
            // CheckUsable, which ends the search without trying the fish or resting icons.
            if (rawText == "$msg_stationneedroof" || rawText == "$msg_stationtooexposed" || rawText == "$msg_needfire" ||
                string.Equals(title, "Requires roof", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(title, "Requires shelter", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(title, "Requires nearby fire", System.StringComparison.OrdinalIgnoreCase))
                return ContextIconCapture.CurrentStationIcon;

            Sprite fish;
            // Consumes the pending fish capture, so a second matching notification gets no fish
            // icon.
            if (ContextIconCapture.TryTakeFishIcon(rawText, localized, out fish))
                return fish;

            if (rawText.IndexOf("$se_rested_start", System.StringComparison.Ordinal) >= 0 ||
                rawText.IndexOf("$se_resting", System.StringComparison.Ordinal) >= 0 ||
                title.StartsWith("Rested", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(title, "Resting", System.StringComparison.OrdinalIgnoreCase))
                return RestingIcon();

            return null;
        }

        private static Sprite RestingIcon()
        {
            var db = ObjectDB.instance;
            if (db == null)
                return null;

            // Tries the "Resting" effect and then "Rested" by stable hash, returning null when
            // neither exists or ObjectDB is not loaded.
            var status = db.GetStatusEffect("Resting".GetStableHashCode());
            if (status == null)
                status = db.GetStatusEffect("Rested".GetStableHashCode());
            return status != null ? status.m_icon : null;
        }
    }
}
