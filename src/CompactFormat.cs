/*
 * Classifies game notifications and rewrites them into short labels. Detect maps the raw token
 * text, and sometimes the localized text, to a Kind. Text then picks the output for that Kind,
 * passing skill levels to SkillLevelText and free sentences to ShortenMessage. ShortenMessage in
 * turn tries SimplifyStatusSentence, the CompactV11 rule table and its own English patterns.
 * Outside English most text keeps its localized form, with only counts and level colouring added.
 */
using UnityEngine;
using System.Text.RegularExpressions;

namespace WiresNotificationOverhaul
{
    internal static class CompactFormat
    {
        /// <summary>
        /// Categories that Text switches on; Other falls through to ShortenMessage with an optional
        /// repeat count.
        /// </summary>
        internal enum Kind
        {
            Other, Pickup, Removed, Dropped, Broken, Level, FortifiedLevel,
            Rested, Resting, Pin, AutoPickup, Walk, PotionExpired, PotionAvailable,
            NewUnlocks, InventoryFull, OutOf, MissingRequirement, NeedFire, NeedStation,
            StackAll, NothingToStack, SkillsLowered, JoinCodeCopied, Deposited
        }

        /// <summary>
        /// Captures a trailing number after a colon or space, e.g. "Woodcutting: 12" gives 12;
        /// digits that are not at the end, or that have no separator before them, don't match.
        /// </summary>
        private static readonly Regex LevelAtEnd = new Regex("(?:[: ]\\s*)(\\d+)\\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Reads a comfort number just before a closing bracket, ignoring case, e.g. "(Comfort: 5)"
        /// or ": 5)" gives 5.
        /// </summary>
        private static readonly Regex ComfortLevel = new Regex(@"(?:comfort\s*:\s*|:\s*)(\d+)\s*\)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// State words that SimplifyStatusSentence returns in exactly this casing when the sentence
        /// body equals one of them.
        /// </summary>
        private static readonly string[] SimpleStatusLabels =
        {
            "Freezing", "Cold", "Wet", "Poisoned", "Burning",
            "Warm", "Sheltered", "Smoked", "Exposed", "Comfortable", "Rested", "Hunted"
        };

        /// <summary>
        /// Checks the raw token in a fixed order, and the first hit wins, so text holding several
        /// tokens takes the earliest rule. Localized text is only consulted for the English rested
        /// and resting cases. Null inputs count as empty and give Other.
        /// </summary>
        internal static Kind Detect(string raw, string localized, bool isCenter = false)
        {
            string value = raw ?? "";
            string text = localized ?? "";
            if (value.IndexOf("$inventory_logs_new", System.StringComparison.Ordinal) >= 0) return Kind.NewUnlocks;
            if (value == "$inventory_full") return Kind.InventoryFull;
            if (value.StartsWith("$msg_outof ", System.StringComparison.Ordinal)) return Kind.OutOf;
            if (value == "$msg_missingrequirement") return Kind.MissingRequirement;
            if (value == "$msg_needfire") return Kind.NeedFire;
            if (value == "$msg_missingstation") return Kind.NeedStation;
            if (value.StartsWith("$msg_stackall ", System.StringComparison.Ordinal)) return Kind.StackAll;
            if (value == "$msg_stackall_none") return Kind.NothingToStack;
            if (value == "$msg_skills_lowered") return Kind.SkillsLowered;
            if (value == "$menu_joincode_copied") return Kind.JoinCodeCopied;
            // The same token means an item entered the inventory, except in the centre message,
            // where it is treated as Deposited.
            if (value.StartsWith("$msg_added ", System.StringComparison.Ordinal)) return isCenter ? Kind.Deposited : Kind.Pickup;
            if (value.StartsWith("$msg_removed ", System.StringComparison.Ordinal)) return Kind.Removed;
            if (value.StartsWith("$msg_dropped ", System.StringComparison.Ordinal)) return Kind.Dropped;
            if (value.StartsWith("$msg_pin_added", System.StringComparison.Ordinal)) return Kind.Pin;
            if (value.StartsWith("$hud_autopickup", System.StringComparison.Ordinal)) return Kind.AutoPickup;
            if (value.StartsWith("$msg_walk ", System.StringComparison.Ordinal)) return Kind.Walk;
            if (value.IndexOf("$msg_broke", System.StringComparison.Ordinal) >= 0) return Kind.Broken;
            if (value.StartsWith("$msg_skillup ", System.StringComparison.Ordinal)) return Kind.Level;
            // Matched case-insensitively on raw text that carries no token.
            if (value.StartsWith("Fortified skill improved ", System.StringComparison.OrdinalIgnoreCase)) return Kind.FortifiedLevel;
            // The localized check lets an English rested line match even without its token.
            if (value.IndexOf("$se_rested_start", System.StringComparison.Ordinal) >= 0
                || text.StartsWith("You are now feeling rested", System.StringComparison.OrdinalIgnoreCase)) return Kind.Rested;
            if (value.IndexOf("$se_resting", System.StringComparison.Ordinal) >= 0
                || string.Equals(text.Trim(), "Resting", System.StringComparison.OrdinalIgnoreCase)) return Kind.Resting;
            return Kind.Other;
        }

        /// <summary>
        /// Branch order matters: deposits first, then the non-English path, then skill levels, then
        /// the fixed token table, and finally the per-Kind English labels. With compact false,
        /// everything except skill colouring returns the localized text, with an " xN" suffix for
        /// counts above one.
        /// </summary>
        internal static string Text(Kind kind, string original, string localized, int amount, bool compact, string fortifiedBlue = "#79B9F0", bool hasIcon = true)
        {
            if (compact && kind == Kind.Deposited)
            {
                // A count of zero or less still shows as one, e.g. amount 0 gives "-1" and amount
                // 4 gives "-4".
                string prefix = "-" + System.Math.Max(1, amount);
                // Without an icon, the item name is the token after the "$msg_added " prefix,
                // localized on its own, with the localized line as fallback.
                if (!hasIcon)
                    return prefix + " " + CompactLocalization.NativeToken(original.Substring("$msg_added ".Length), localized);
                return prefix;
            }
            // Non-English text is never rewritten into English words; only sign-prefixed counts,
            // an " xN" suffix and level colouring are applied.
            if (compact && !CompactLocalization.IsEnglish)
            {
                if (kind == Kind.Pickup)
                    return amount > 0 ? "+" + amount : localized;
                if (kind == Kind.Dropped || kind == Kind.Removed)
                    return amount > 0 ? "-" + amount : localized;
                // Passes compact as false so the localized sentence is kept with the number
                // coloured in place instead of the English "LVL." prefix.
                if (kind == Kind.Level || kind == Kind.FortifiedLevel)
                    return SkillLevelText(kind, original, localized, false, fortifiedBlue);
                return amount > 1 ? localized + " x" + amount : localized;
            }
            if (kind == Kind.Level || kind == Kind.FortifiedLevel)
                return SkillLevelText(kind, original, localized, compact, fortifiedBlue);
            if (compact)
            {
                // Matched on the trimmed raw token, so these shorten even when Detect returned
                // Other; any token not listed falls through to the Kind switch.
                switch ((original ?? "").Trim())
                {
                    case "$msg_missingstation": return "Requires station";
                    case "$msg_needfire": return "Requires nearby fire";
                    case "$msg_nobuildzone": return "Can't build here";
                    case "$msg_privatezone": return "Private area";
                    case "$msg_needcultivated": return "Requires cultivated ground";
                    case "$msg_snowtoodeep": return "Snow too deep";
                    case "$msg_noteleportarea": return "Needs stone circle";
                    case "$msg_stationneedroof": return "Requires roof";
                    case "$msg_stationtooexposed": return "Requires shelter";
                    case "$msg_cantremovenow": return "Can't remove now";
                    case "$msg_blocked": return "Blocked";
                    case "$msg_needspace": return "Need space";
                    case "$msg_invalidplacement": return "Invalid placement";
                    case "$msg_extensionmissingstation": return "Requires station";
                    case "$msg_wrongbiome": return "Wrong biome";
                    case "$msg_notindungeon": return "Can't build in dungeon";
                    case "$msg_needdirt": return "Requires dirt";
                    case "$msg_nosnow": return "Requires snow";
                }
            }
            // Example: localized "Wood" with amount 3 gives "Wood x3", while amount 1 or 0 leaves
            // the text alone.
            if (!compact) return amount > 1 ? localized + " x" + amount : localized;
            switch (kind)
            {
                case Kind.NewUnlocks:
                    // Only a bare count before the token is read, e.g. "3 $inventory_logs_new"
                    // gives "+3 new unlocks"; anything else keeps the localized text.
                    Match countedUnlocks = Regex.Match(original ?? "", @"^\s*(\d+)\s+\$inventory_logs_new\s*$");
                    return countedUnlocks.Success ? "+" + countedUnlocks.Groups[1].Value + " new unlocks" : localized;
                case Kind.InventoryFull: return "Inventory full";
                case Kind.OutOf: return localized;
                case Kind.MissingRequirement: return "Missing requirement";
                // Only the exact English sentence is shortened, with or without a final full stop
                // or exclamation mark.
                case Kind.NeedFire: return Regex.IsMatch(localized ?? "", @"^You need a fire nearby[.!]?$", RegexOptions.IgnoreCase) ? "Need nearby fire" : localized;
                case Kind.NeedStation: return ShortenMessage(localized);
                case Kind.StackAll: return ShortenMessage(localized);
                case Kind.NothingToStack: return "Nothing to stack";
                case Kind.SkillsLowered: return "Skills lowered";
                case Kind.JoinCodeCopied: return "Join code copied";
                case Kind.Pickup: return amount > 0 ? "+" + amount : localized;
                case Kind.Removed:
                case Kind.Dropped: return amount > 0 ? "-" + amount : localized;
                case Kind.Broken: return "Broken";
                case Kind.Rested:
                    // The raw text is tried before the localized one, e.g. "... (Comfort: 5)"
                    // gives "Rested (5)"; with no number the label stands alone.
                    Match rested = ComfortLevel.Match(original ?? "");
                    if (!rested.Success) rested = ComfortLevel.Match(localized ?? "");
                    return rested.Success ? "Rested (" + rested.Groups[1].Value + ")" : "Rested";
                case Kind.Resting: return "Resting";
                case Kind.Pin: return ShortenMessage(localized);
                case Kind.AutoPickup: return ShortenMessage(localized);
                case Kind.Walk: return ShortenMessage(localized);
                case Kind.PotionExpired: return "Expired";
                case Kind.PotionAvailable: return "Available";
                default:
                    // Unknown messages are shortened and, when repeated, get an " xN" suffix.
                    string shortText = ShortenMessage(localized);
                    return amount > 1 ? shortText + " x" + amount : shortText;
            }
        }

        /// <summary>
        /// Tries status sentences first, then the CompactV11 table, then the achievement,
        /// world-save and "You ..." patterns below. The first change wins, and unmatched text comes
        /// back trimmed. Blank input is returned as is, and non-English text is only trimmed.
        /// </summary>
        internal static string ShortenMessage(string original)
        {
            if (string.IsNullOrWhiteSpace(original))
                return original;

            string trimmed = original.Trim();
            if (!CompactLocalization.IsEnglish)
                return trimmed;
            // normalized drops one final full stop or exclamation mark for the pattern checks
            // below. SimplifyStatusSentence and TryFormat get trimmed instead, because they handle
            // that mark themselves.
            string normalized = trimmed;
            char finalPunctuation = normalized[normalized.Length - 1];
            if (finalPunctuation == '.' || finalPunctuation == '!')
                normalized = normalized.Substring(0, normalized.Length - 1);
            string simplified = SimplifyStatusSentence(trimmed);
            // Ordinal inequality signals that a status label was found, since
            // SimplifyStatusSentence otherwise returns its input string unchanged.
            if (!string.Equals(simplified, trimmed, System.StringComparison.Ordinal))
                return simplified;
            if (CompactV11.TryFormat(trimmed, out string compact))
                return compact;

            // The IndexOf checks gate each regex, so most messages skip the pattern work. A
            // sentence mentioning achievements must also say they are disabled or cannot be
            // earned, while a cheat mention counts only next to "item" or "pickup".
            bool achievements = normalized.IndexOf("achiev", System.StringComparison.OrdinalIgnoreCase) >= 0
                && Regex.IsMatch(normalized, @"achieve?ments?", RegexOptions.IgnoreCase);
            bool disabled = achievements && Regex.IsMatch(normalized,
                @"disabl|no longer (?:earn|get)|cannot (?:earn|get)|won.t (?:earn|get)",
                RegexOptions.IgnoreCase);
            bool cheating = normalized.IndexOf("cheat", System.StringComparison.OrdinalIgnoreCase) >= 0
                && Regex.IsMatch(normalized, @"cheat(?:ed|ing)?\s+(?:item|pickup)|(?:item|pickup).*cheat",
                RegexOptions.IgnoreCase);
            if ((achievements && disabled) || cheating)
                return "Achievements disabled";

            if (normalized.IndexOf("world", System.StringComparison.OrdinalIgnoreCase) >= 0
                && normalized.IndexOf("sav", System.StringComparison.OrdinalIgnoreCase) >= 0
                && Regex.IsMatch(normalized, @"(?:world\s+(?:has\s+been\s+)?saved|saved\s+(?:the\s+)?world)",
                    RegexOptions.IgnoreCase))
            {
                // The duration is kept with spaces removed, e.g. "Server: world saved in 12 ms"
                // gives "World saved (12ms)".
                Match duration = Regex.Match(normalized,
                    @"\b\d+(?:[\.,]\d+)?\s*(?:ms|milliseconds?|s|sec|seconds?)\b",
                    RegexOptions.IgnoreCase);
                return duration.Success ? "World saved (" + duration.Value.Replace(" ", "") + ")" : "World saved";
            }

            // Past this point only sentences starting with "You " are rewritten. Others keep their
            // trimmed form, except that an "Automatic pickup:" prefix becomes "Auto pickup".
            if (!normalized.StartsWith("You ", System.StringComparison.OrdinalIgnoreCase))
            {
                if (normalized.StartsWith("Automatic pickup", System.StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(normalized, @"^automatic pickup\s*:\s*", RegexOptions.IgnoreCase))
                    return Regex.Replace(normalized, @"^automatic pickup", "Auto pickup", RegexOptions.IgnoreCase);
                return trimmed;
            }
            // Drops the verb phrase and keeps the object, e.g. "You have received 5 Wood." gives
            // "5 Wood", with the final mark already removed.
            if (Regex.IsMatch(normalized, @"^you (?:have )?(?:picked up|obtained|received) ", RegexOptions.IgnoreCase))
                return Regex.Replace(normalized, @"^you (?:have )?(?:picked up|obtained|received) ", "", RegexOptions.IgnoreCase);
            // Example: "You discovered Bronze" gives "Unlocked Bronze".
            if (Regex.IsMatch(normalized, @"^you (?:have )?(?:discovered|unlocked) ", RegexOptions.IgnoreCase))
                return Regex.Replace(normalized, @"^you (?:have )?(?:discovered|unlocked) ", "Unlocked ", RegexOptions.IgnoreCase);
            // Only the subject and "have" or "successfully" are removed, so the verb keeps its
            // original case, e.g. "You have saved the map" gives "saved the map".
            if (Regex.IsMatch(normalized, @"^you (?:have )?(?:successfully )?(?:saved|restored|repaired) ", RegexOptions.IgnoreCase))
                return Regex.Replace(normalized, @"^you (?:have )?(?:successfully )?", "", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(normalized, @"^automatic pickup\s*:\s*", RegexOptions.IgnoreCase))
                return Regex.Replace(normalized, @"^automatic pickup", "Auto pickup", RegexOptions.IgnoreCase);
            return trimmed;
        }

        /// <summary>
        /// Reduces "You are ..." and "You feel ..." sentences to a one-word state. Example: "You
        /// are now cold." drops the full stop, skips the 8-character prefix, strips "now " and
        /// matches Cold from SimpleStatusLabels. Any other sentence comes back as the same original
        /// string, which ShortenMessage relies on.
        /// </summary>
        internal static string SimplifyStatusSentence(string original)
        {
            if (string.IsNullOrWhiteSpace(original)) return original;
            string text = original.Trim();
            int end = text.Length;
            char punctuation = text[end - 1];
            if (punctuation == '.' || punctuation == '!') --end;
            int start;
            if (text.StartsWith("You are ", System.StringComparison.OrdinalIgnoreCase)) start = 8;
            else if (text.StartsWith("You feel ", System.StringComparison.OrdinalIgnoreCase)) start = 9;
            else return original;
            // A bare prefix followed only by a final mark, e.g. "You are !", leaves nothing
            // between start and end.
            if (end <= start) return original;
            string state = text.Substring(start, end - start);
            if (state.StartsWith("now ", System.StringComparison.OrdinalIgnoreCase)) state = state.Substring(4);
            if (string.Equals(state, "warmer", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(state, "warming up", System.StringComparison.OrdinalIgnoreCase))
                return "Warming up";
            if (string.Equals(state, "dry", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(state, "no longer wet", System.StringComparison.OrdinalIgnoreCase))
                return "Dry";
            // On fire maps to Burning only without "now", so "You are now on fire" comes back as
            // written.
            if (string.Equals(state, "on fire", System.StringComparison.OrdinalIgnoreCase)
                && text.StartsWith("You are ", System.StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith("You are now ", System.StringComparison.OrdinalIgnoreCase))
                return "Burning";
            // Returns the label's own casing, so "You feel WARM" gives "Warm".
            foreach (string label in SimpleStatusLabels)
                if (string.Equals(state, label, System.StringComparison.OrdinalIgnoreCase)) return label;
            return original;
        }

        /// <summary>
        /// Finds the level number in the localized text, else in the raw text, and colours it gold
        /// or, for fortified skills, with fortifiedBlue. Compact output is just "LVL. " plus the
        /// number. Otherwise the number is recoloured in place, e.g. "Woodcutting: 12" becomes
        /// "Woodcutting: &lt;color=#E7C745&gt;12&lt;/color&gt;". With no number, the localized text
        /// is returned unchanged.
        /// </summary>
        private static string SkillLevelText(Kind kind, string original, string localized, bool compact, string fortifiedBlue)
        {
            string text = localized ?? "";
            Match level = LevelAtEnd.Match(text);
            if (!level.Success) level = LevelAtEnd.Match(original ?? "");
            if (!level.Success) return text;
            string color = kind == Kind.FortifiedLevel ? fortifiedBlue : "#E7C745";
            string colored = "<color=" + color + ">" + level.Groups[1].Value + "</color>";
            if (compact) return "LVL. " + colored;
            Match inText = LevelAtEnd.Match(text);
            // Here the number came only from the raw text, so it is appended after the localized
            // sentence.
            if (!inText.Success) return text + " LVL. " + colored;
            return text.Substring(0, inText.Groups[1].Index) + colored + text.Substring(inText.Groups[1].Index + inText.Groups[1].Length);
        }
    }
}
