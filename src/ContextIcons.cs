using UnityEngine;

namespace WiresNotificationOverhaul
{
    internal static class ContextIcons
    {
        internal static Sprite Choose(string raw, string localized, string compact, Sprite provided)
        {
            if (provided != null)
                return provided;

            var r = raw ?? "";
            var title = compact ?? localized ?? "";
            if (r == "$msg_stationneedroof" || r == "$msg_stationtooexposed" || r == "$msg_needfire" ||
                string.Equals(title, "Requires roof", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(title, "Requires shelter", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(title, "Requires nearby fire", System.StringComparison.OrdinalIgnoreCase))
                return ContextIconCapture.CurrentStationIcon;

            Sprite fish;
            if (ContextIconCapture.TryTakeFishIcon(r, localized, out fish))
                return fish;

            if (r.IndexOf("$se_rested_start", System.StringComparison.Ordinal) >= 0 ||
                r.IndexOf("$se_resting", System.StringComparison.Ordinal) >= 0 ||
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

            var status = db.GetStatusEffect("Resting".GetStableHashCode());
            if (status == null)
                status = db.GetStatusEffect("Rested".GetStableHashCode());
            return status != null ? status.m_icon : null;
        }
    }
}
