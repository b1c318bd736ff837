/*
 * Rewrites the BepInEx config file to move placement keys from the "2- General" section into "3-
 * Position". Lines are scanned while the current section is tracked. Legacy keys are captured and
 * dropped, and keys already under "3- Position" are noted so they are not duplicated. When any
 * legacy key was found, translated entries go under the position heading, a backup is kept, the
 * file is rewritten and the ConfigFile is reloaded. Awake calls this before binding, so the bound
 * entries read the migrated values.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;

namespace WiresNotificationOverhaul
{
    internal static class PositionSettingsMigration
    {
        internal static void Migrate(ConfigFile config)
        {
            if (config == null || string.IsNullOrEmpty(config.ConfigFilePath) ||
                !File.Exists(config.ConfigFilePath)) return;
            string[] lines = File.ReadAllLines(config.ConfigFilePath);
            var output = new List<string>(lines.Length + 12);
            // Both collections ignore case, but the key tests below compare exact text.
            var legacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            bool legacyFound = false;

            foreach (string rawLine in lines)
            {
                string trimmed = rawLine.Trim();
                // A section header updates the current section and still falls through. Without an
                // '=' it is then copied to the output unchanged.
                if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    section = trimmed.Substring(1, trimmed.Length - 2);
                }

                int separator = rawLine.IndexOf('=');
                // Comment lines are never parsed, so a commented-out legacy key stays in the file
                // and counts as neither legacy nor existing.
                if (separator > 0 && !trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    string key = rawLine.Substring(0, separator).Trim();
                    string value = rawLine.Substring(separator + 1).Trim();
                    if (section == "3- Position") existing.Add(key);
                    if (section == "2- General" && (key == "Notification Placement" ||
                        key == "Near Crosshair Offset" || key == "Bottom Right Offset" ||
                        key == "Icons On Right" || key == "Notifications Panel Position"))
                    {
                        // The line is consumed, not copied. The two offset keys are removed this
                        // way, but their values are not used below.
                        legacy[key] = value;
                        legacyFound = true;
                        continue;
                    }
                }
                output.Add(rawLine);
            }
            // A file without legacy keys is left untouched and no backup is written, so repeated
            // runs change nothing.
            if (!legacyFound) return;

            string placement = legacy.TryGetValue("Notification Placement", out var oldPlacement)
                ? oldPlacement : "Default";
            // Both 'TopLeft' and any unrecognised text map to Default, so the written value is
            // always a PositionPreset name.
            if (placement == "TopLeft") placement = "Default";
            if (placement != "Default" && placement != "NearCrosshair" && placement != "BottomRight")
                placement = "Default";
            // Only 'On', in any letter case, gives Right. A missing key or any other value gives
            // Left.
            string alignment = legacy.TryGetValue("Icons On Right", out var iconsRight) &&
                iconsRight.Equals("On", StringComparison.OrdinalIgnoreCase) ? "Right" : "Left";
            // The fallback text matches the bound default of Vector2(40, -160).
            string panel = legacy.TryGetValue("Notifications Panel Position", out var oldPosition)
                ? oldPosition : "{\"x\":40.0,\"y\":-160.0}";

            bool hasPositionSection = false;
            foreach (string line in output) if (line.Trim() == "[3- Position]") hasPositionSection = true;
            var entries = new List<string>(3);
            // Keys the user already has under the position section win over translated legacy
            // values.
            if (!existing.Contains("Position Preset")) entries.Add("Position Preset = " + placement);
            if (!existing.Contains("Notification Text Alignment")) entries.Add("Notification Text Alignment = " + alignment);
            if (!existing.Contains("Notification Panel Position")) entries.Add("Notification Panel Position = " + panel);
            if (!hasPositionSection)
            {
                output.Add("[3- Position]");
                output.AddRange(entries);
            }
            else
            {
                int heading = output.FindIndex(x => x.Trim() == "[3- Position]");
                // The entries go directly after the heading, ahead of that section's existing
                // lines. With no heading, they are appended at the end of the file under a new
                // one.
                output.InsertRange(heading + 1, entries);
            }

            string backup = config.ConfigFilePath + ".position-migration-1.0.61.bak";
            // The backup is created only if absent, so a later run never overwrites the first
            // pre-migration copy.
            if (!File.Exists(backup)) File.Copy(config.ConfigFilePath, backup);
            File.WriteAllLines(config.ConfigFilePath, output.ToArray());
            // Reload makes the in-memory ConfigFile pick up the rewritten text before anything is
            // bound.
            config.Reload();
        }
    }
}
