/*
 * Maps a game notification to a short display string in two steps: Detect sorts the raw message
 * key (and, for rest messages, the English localized text) into a Kind, then Text builds the final
 * string from that Kind, the localized text and an item count. English sentences that match no
 * Kind go through ShortenMessage, which tries status labels, then CompactV11.TryFormat, then a few
 * fixed sentence patterns. Every call checks the language again through
 * CompactLocalization.IsEnglish, so a language change applies to the next message. Skill levels
 * are wrapped in rich-text colour tags.
 */
using System.Text.RegularExpressions;

namespace WiresNotificationOverhaul
{
    internal static class CompactFormat
    {
        /// <summary>
        /// Captures the number after a colon or space at the very end, so "Woodcutting: 12" and
        /// "Woodcutting 12" both yield "12". Trailing whitespace is allowed, but any other text
        /// after the digits makes the match fail.
        /// </summary>
        private static readonly Regex LevelAtEnd = new Regex(
            @"(?:[: ]\s*)(\d+)\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures the digits before a closing parenthesis that follow "comfort:" or a bare colon,
        /// e.g. "(Comfort: 5)" yields "5". Text uses this to keep the comfort value in the Rested
        /// label.
        /// </summary>
        private static readonly Regex ComfortLevel = new Regex(
            @"(?:comfort\s*:\s*|:\s*)(\d+)\s*\)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Labels accepted as they stand after "You are" or "You feel". Matching ignores case, but
        /// the returned label takes this array's casing, so "you are cold" becomes "Cold".
        /// </summary>
        private static readonly string[] SimpleStatusLabels =
        {
            "Freezing",
            "Cold",
            "Wet",
            "Poisoned",
            "Burning",
            "Warm",
            "Sheltered",
            "Smoked",
            "Exposed",
            "Comfortable",
            "Rested",
            "Hunted"
        };

        /// <summary>
        /// Message categories chosen by Detect. Other sends the text down the generic shortening
        /// path in Text.
        /// </summary>
        internal enum Kind
        {
            Other,
            Pickup,
            Removed,
            Dropped,
            Broken,
            Level,
            FortifiedLevel,
            Rested,
            Resting,
            Pin,
            AutoPickup,
            Walk,
            PotionExpired,
            PotionAvailable,
            NewUnlocks,
            InventoryFull,
            OutOf,
            MissingRequirement,
            NeedFire,
            NeedStation,
            StackAll,
            NothingToStack,
            SkillsLowered,
            JoinCodeCopied
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins, so more specific keys must stay
        /// above broader ones. Most tests are ordinal and case-sensitive on the raw key, while
        /// Rested and Resting also accept the English localized sentence. Null inputs are treated
        /// as empty and yield Other.
        /// </summary>
        internal static Kind Detect(string raw, string localized)
        {
            string text = raw ?? "";
            string plain = localized ?? "";

            // Uses a contains test rather than a prefix test, because the key follows a count,
            // e.g. "3 $inventory_logs_new".
            if (text.IndexOf("$inventory_logs_new", System.StringComparison.Ordinal) >= 0)
            {
                return Kind.NewUnlocks;
            }
            if (text.Equals("$inventory_full", System.StringComparison.Ordinal))
            {
                return Kind.InventoryFull;
            }
            // Prefix tests include the trailing space, so they match only a key that is followed
            // by an argument.
            if (text.StartsWith("$msg_outof ", System.StringComparison.Ordinal))
            {
                return Kind.OutOf;
            }
            if (text.Equals("$msg_missingrequirement", System.StringComparison.Ordinal))
            {
                return Kind.MissingRequirement;
            }
            if (text.Equals("$msg_needfire", System.StringComparison.Ordinal))
            {
                return Kind.NeedFire;
            }
            if (text.Equals("$msg_missingstation", System.StringComparison.Ordinal))
            {
                return Kind.NeedStation;
            }
            if (text.StartsWith("$msg_stackall ", System.StringComparison.Ordinal))
            {
                return Kind.StackAll;
            }
            if (text.Equals("$msg_stackall_none", System.StringComparison.Ordinal))
            {
                return Kind.NothingToStack;
            }
            if (text.Equals("$msg_skills_lowered", System.StringComparison.Ordinal))
            {
                return Kind.SkillsLowered;
            }
            if (text.Equals("$menu_joincode_copied", System.StringComparison.Ordinal))
            {
                return Kind.JoinCodeCopied;
            }
            if (text.StartsWith("$msg_added ", System.StringComparison.Ordinal))
            {
                return Kind.Pickup;
            }
            if (text.StartsWith("$msg_removed ", System.StringComparison.Ordinal))
            {
                return Kind.Removed;
            }
            if (text.StartsWith("$msg_dropped ", System.StringComparison.Ordinal))
            {
                return Kind.Dropped;
            }
            if (text.StartsWith("$msg_pin_added", System.StringComparison.Ordinal))
            {
                return Kind.Pin;
            }
            if (text.StartsWith("$hud_autopickup", System.StringComparison.Ordinal))
            {
                return Kind.AutoPickup;
            }
            if (text.StartsWith("$msg_walk ", System.StringComparison.Ordinal))
            {
                return Kind.Walk;
            }
            // Matched anywhere in the raw text, so the key may come after other words.
            if (text.IndexOf("$msg_broke", System.StringComparison.Ordinal) >= 0)
            {
                return Kind.Broken;
            }
            if (text.StartsWith("$msg_skillup ", System.StringComparison.Ordinal))
            {
                return Kind.Level;
            }
            // Compared against the raw text as a plain English phrase, ignoring case, rather than
            // as a key.
            if (text.StartsWith("Fortified skill improved ", System.StringComparison.OrdinalIgnoreCase))
            {
                return Kind.FortifiedLevel;
            }
            if (text.IndexOf("$se_rested_start", System.StringComparison.Ordinal) >= 0
                || plain.StartsWith("You are now feeling rested", System.StringComparison.OrdinalIgnoreCase))
            {
                return Kind.Rested;
            }
            if (text.IndexOf("$se_resting", System.StringComparison.Ordinal) >= 0
                || string.Equals(plain.Trim(), "Resting", System.StringComparison.OrdinalIgnoreCase))
            {
                return Kind.Resting;
            }
            return Kind.Other;
        }

        /// <summary>
        /// amount is the stack count. For gains and losses, 0 or less means no count is shown; for
        /// other kinds, 1 or less means no " xN" suffix. With compact off, only skill levels change
        /// (they get colour tags), and repeated messages get " xN", e.g. "Wood" with 3 gives "Wood
        /// x3".
        /// </summary>
        internal static string Text(Kind kind, string original, string localized, int amount, bool compact, string fortifiedBlue = "#79B9F0")
        {
            // In non-English compact mode the localized text is kept except for amounts and skill
            // levels, because the English labels below would not fit other languages. Levels are
            // rendered in full form, with compact forced off.
            if (compact && !CompactLocalization.IsEnglish)
            {
                if (kind == Kind.Pickup)
                {
                    return amount <= 0 ? localized : "+" + amount;
                }
                if (kind == Kind.Dropped || kind == Kind.Removed)
                {
                    return amount <= 0 ? localized : "-" + amount;
                }
                if (kind == Kind.Level || kind == Kind.FortifiedLevel)
                {
                    return SkillLevelText(kind, original, localized, false, fortifiedBlue);
                }
                return amount <= 1 ? localized : localized + " x" + amount;
            }

            // Skill levels are handled before the compact checks in both modes, so their colouring
            // applies even when compact is off.
            if (kind == Kind.Level || kind == Kind.FortifiedLevel)
            {
                return SkillLevelText(kind, original, localized, compact, fortifiedBlue);
            }

            // Keyed on the trimmed raw key, these fixed labels take priority over the Kind-based
            // cases below.
            if (compact)
            {
                switch ((original ?? "").Trim())
                {
                    case "$msg_stationneedroof":
                        return "Requires roof";
                    case "$msg_stationtooexposed":
                        return "Requires shelter";
                    case "$msg_missingstation":
                        return "Requires station";
                    case "$msg_needfire":
                        return "Requires nearby fire";
                }
            }

            if (!compact)
            {
                return amount <= 1 ? localized : localized + " x" + amount;
            }

            switch (kind)
            {
                case Kind.NewUnlocks:
                    // Only a leading count followed by the key qualifies, e.g. "3
                    // $inventory_logs_new" becomes "+3 new unlocks". Anything else keeps the
                    // localized text.
                    Match newUnlocks = Regex.Match(original ?? "", @"^\s*(\d+)\s+\$inventory_logs_new\s*$");
                    return newUnlocks.Success ? "+" + newUnlocks.Groups[1].Value + " new unlocks" : localized;

                case Kind.InventoryFull:
                    return "Inventory full";

                case Kind.OutOf:
                    return localized;

                case Kind.MissingRequirement:
                    return "Missing requirement";

                case Kind.NeedFire:
                    // Only the exact English sentence, with an optional final period or
                    // exclamation mark, is replaced.
                    return Regex.IsMatch(localized ?? "", @"^You need a fire nearby[.!]?$", RegexOptions.IgnoreCase)
                        ? "Need nearby fire"
                        : localized;

                case Kind.NeedStation:
                    return ShortenMessage(localized);

                case Kind.StackAll:
                    return ShortenMessage(localized);

                case Kind.NothingToStack:
                    return "Nothing to stack";

                case Kind.SkillsLowered:
                    return "Skills lowered";

                case Kind.JoinCodeCopied:
                    return "Join code copied";

                case Kind.Pickup:
                    // A pickup of 5 becomes "+5". Without a positive amount, the localized text is
                    // kept.
                    return amount <= 0 ? localized : "+" + amount;

                case Kind.Removed:
                case Kind.Dropped:
                    return amount <= 0 ? localized : "-" + amount;

                case Kind.Broken:
                    return "Broken";

                case Kind.Rested:
                    // The raw text is tried first and the localized text second, so "(Comfort: 4)"
                    // in either one gives "Rested (4)". With no number, the label is plain
                    // "Rested".
                    Match restedMatch = ComfortLevel.Match(original ?? "");
                    if (!restedMatch.Success)
                    {
                        restedMatch = ComfortLevel.Match(localized ?? "");
                    }
                    return restedMatch.Success ? "Rested (" + restedMatch.Groups[1].Value + ")" : "Rested";

                case Kind.Resting:
                    return "Resting";

                case Kind.Pin:
                    return ShortenMessage(localized);

                case Kind.AutoPickup:
                    return ShortenMessage(localized);

                case Kind.Walk:
                    return ShortenMessage(localized);

                case Kind.PotionExpired:
                    return "Expired";

                case Kind.PotionAvailable:
                    return "Available";

                default:
                    // Unclassified messages are shortened and, as on the non-compact path, get "
                    // xN" only when amount is greater than 1.
                    string shortened = ShortenMessage(localized);
                    return amount <= 1 ? shortened : shortened + " x" + amount;
            }
        }

        /// <summary>
        /// Keeps two copies of the text. stripped is trimmed but keeps its end punctuation, and it
        /// is what unmatched paths return. work also drops one trailing period or exclamation mark,
        /// so the patterns see the bare sentence. Null or blank input is returned as is, and
        /// non-English text is only trimmed.
        /// </summary>
        internal static string ShortenMessage(string original)
        {
            if (string.IsNullOrWhiteSpace(original))
            {
                return original;
            }

            string stripped = original.Trim();
            if (!CompactLocalization.IsEnglish)
            {
                return stripped;
            }

            string work = stripped;
            if (work.Length > 0)
            {
                char last = work[work.Length - 1];
                if (last == '.' || last == '!')
                {
                    work = work.Substring(0, work.Length - 1);
                }
            }

            // Status labels are tried first. A changed string means SimplifyStatusSentence
            // recognised the sentence, since it returns its input unchanged otherwise.
            string compactStatus = SimplifyStatusSentence(stripped);
            if (compactStatus != stripped)
            {
                return compactStatus;
            }

            string v11;
            if (CompactV11.TryFormat(stripped, out v11))
            {
                return v11;
            }

            // The cheap IndexOf checks guard the regex calls. To qualify, a sentence must mention
            // achievements and also say they are disabled or can no longer be earned, or else link
            // cheating to items or pickups.
            bool achievementsVerb = work.IndexOf("achiev", System.StringComparison.OrdinalIgnoreCase) >= 0
                && Regex.IsMatch(work, @"achieve?ments?", RegexOptions.IgnoreCase);
            bool disabledAchievements = achievementsVerb
                && Regex.IsMatch(work, @"disabl|no longer (?:earn|get)|cannot (?:earn|get)|won.t (?:earn|get)", RegexOptions.IgnoreCase);
            bool cheatedPickup = work.IndexOf("cheat", System.StringComparison.OrdinalIgnoreCase) >= 0
                && Regex.IsMatch(work, @"cheat(?:ed|ing)?\s+(?:item|pickup)|(?:item|pickup).*cheat", RegexOptions.IgnoreCase);
            if (disabledAchievements || cheatedPickup)
            {
                return "Achievements disabled";
            }

            if (work.IndexOf("world", System.StringComparison.OrdinalIgnoreCase) >= 0
                && work.IndexOf("sav", System.StringComparison.OrdinalIgnoreCase) >= 0
                && Regex.IsMatch(work, @"(?:world\s+(?:has\s+been\s+)?saved|saved\s+(?:the\s+)?world)", RegexOptions.IgnoreCase))
            {
                // The first duration found is kept with its spaces removed, so "World saved in 1.5
                // s." gives "World saved (1.5s)".
                Match duration = Regex.Match(work, @"\b\d+(?:[\.,]\d+)?\s*(?:ms|milliseconds?|s|sec|seconds?)\b", RegexOptions.IgnoreCase);
                return duration.Success
                    ? "World saved (" + duration.Value.Replace(" ", "") + ")"
                    : "World saved";
            }

            // Sentences that do not start with "You " only get the automatic pickup rewrite.
            // Everything else comes back trimmed, with its punctuation intact.
            if (!work.StartsWith("You ", System.StringComparison.OrdinalIgnoreCase))
            {
                if (work.StartsWith("Automatic pickup", System.StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(work, @"^automatic pickup\s*:\s*", RegexOptions.IgnoreCase))
                {
                    // Only the leading phrase is replaced, so "Automatic pickup: On." becomes
                    // "Auto pickup: On".
                    return Regex.Replace(work, @"^automatic pickup", "Auto pickup", RegexOptions.IgnoreCase);
                }
                return stripped;
            }

            if (Regex.IsMatch(work, @"^you (?:have )?(?:picked up|obtained|received) ", RegexOptions.IgnoreCase))
            {
                // The verb phrase is cut away, leaving the object, e.g. "You picked up Wood."
                // becomes "Wood".
                return Regex.Replace(work, @"^you (?:have )?(?:picked up|obtained|received) ", "", RegexOptions.IgnoreCase);
            }
            if (Regex.IsMatch(work, @"^you (?:have )?(?:discovered|unlocked) ", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(work, @"^you (?:have )?(?:discovered|unlocked) ", "Unlocked ", RegexOptions.IgnoreCase);
            }
            if (Regex.IsMatch(work, @"^you (?:have )?(?:successfully )?(?:saved|restored|repaired) ", RegexOptions.IgnoreCase))
            {
                // Only the subject and optional words are removed, so the verb stays: "You
                // successfully repaired the axe" becomes "repaired the axe", with a lower-case
                // first letter.
                return Regex.Replace(work, @"^you (?:have )?(?:successfully )?", "", RegexOptions.IgnoreCase);
            }
            if (Regex.IsMatch(work, @"^automatic pickup\s*:\s*", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(work, @"^automatic pickup", "Auto pickup", RegexOptions.IgnoreCase);
            }
            return stripped;
        }

        /// <summary>
        /// Turns "You are ..." and "You feel ..." sentences into one-word status labels, e.g. "You
        /// are now freezing." gives "Freezing". One trailing period or exclamation mark and a
        /// leading "now" are ignored. Unrecognised input is returned exactly as passed, untrimmed,
        /// and callers use this as the no-match signal.
        /// </summary>
        internal static string SimplifyStatusSentence(string original)
        {
            if (string.IsNullOrWhiteSpace(original))
            {
                return original;
            }

            string stripped = original.Trim();
            int end = stripped.Length;
            char last = stripped[end - 1];
            if (last == '.' || last == '!')
            {
                end--;
            }

            int start;
            if (stripped.StartsWith("You are ", System.StringComparison.OrdinalIgnoreCase))
            {
                start = "You are ".Length;
            }
            else if (stripped.StartsWith("You feel ", System.StringComparison.OrdinalIgnoreCase))
            {
                start = "You feel ".Length;
            }
            else
            {
                return original;
            }

            // Guards sentences that contain only the prefix, such as "You are .", where no label
            // is left to take.
            if (end <= start)
            {
                return original;
            }

            string label = stripped.Substring(start, end - start);
            if (label.StartsWith("now ", System.StringComparison.OrdinalIgnoreCase))
            {
                label = label.Substring("now ".Length);
            }

            if (string.Equals(label, "warmer", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "warming up", System.StringComparison.OrdinalIgnoreCase))
            {
                return "Warming up";
            }
            if (string.Equals(label, "dry", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "no longer wet", System.StringComparison.OrdinalIgnoreCase))
            {
                return "Dry";
            }
            // Only the present-tense "You are on fire" counts as Burning. "You are now on fire"
            // falls through and, since no label matches "on fire", stays unchanged.
            if (string.Equals(label, "on fire", System.StringComparison.OrdinalIgnoreCase)
                && stripped.StartsWith("You are ", System.StringComparison.OrdinalIgnoreCase)
                && !stripped.StartsWith("You are now ", System.StringComparison.OrdinalIgnoreCase))
            {
                return "Burning";
            }

            for (int i = 0; i < SimpleStatusLabels.Length; i++)
            {
                string simple = SimpleStatusLabels[i];
                if (string.Equals(label, simple, System.StringComparison.OrdinalIgnoreCase))
                {
                    return simple;
                }
            }
            return original;
        }

        /// <summary>
        /// Finds the level number at the end of the localized text, or else the raw text, and
        /// colours it: fortifiedBlue for fortified levels and a fixed colour otherwise. If neither
        /// text has a number, the localized text is returned uncoloured.
        /// </summary>
        private static string SkillLevelText(
            Kind kind,
            string original,
            string localized,
            bool compact,
            string fortifiedBlue)
        {
            string plain = localized ?? "";
            Match plainLevel = LevelAtEnd.Match(plain);
            if (!plainLevel.Success)
            {
                plainLevel = LevelAtEnd.Match(original ?? "");
            }
            if (!plainLevel.Success)
            {
                return plain;
            }

            string digits = plainLevel.Groups[1].Value;
            string color = kind == Kind.FortifiedLevel ? fortifiedBlue : "#E7C745";
            string coloredLevel = "<color=" + color + ">" + digits + "</color>";

            // The compact form drops the skill name: "Woodcutting: 12" gives "LVL. " followed by
            // the coloured 12.
            if (compact)
            {
                return "LVL. " + coloredLevel;
            }

            // If the number came from the localized text, it is coloured in place, e.g.
            // "Woodcutting: 12" keeps its wording with only the 12 wrapped. If only the raw text
            // had a number, the coloured level is appended after " LVL. ".
            Match localizedLevel = LevelAtEnd.Match(plain);
            if (!localizedLevel.Success)
            {
                return plain + " LVL. " + coloredLevel;
            }

            return plain.Substring(0, localizedLevel.Groups[1].Index)
                + coloredLevel
                + plain.Substring(localizedLevel.Groups[1].Index + localizedLevel.Groups[1].Length);
        }
    }
}
