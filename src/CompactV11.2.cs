/*
 * Rewrites a single-line game notification into a shorter phrase. It tests the message against an
 * ordered table of case-insensitive regular expressions and expands the replacement template of
 * the first rule that matches. Each Rule stores the uppercased letter its pattern must begin with,
 * so TryFormat can skip rules that cannot match the message's first character without running
 * their regex. TryFormat rejects blank, over-long, multi-line or '<'-containing text. It reports
 * success only when the rewrite differs from the trimmed input, so array order alone decides which
 * rule wins.
 */
using System;
using System.Text.RegularExpressions;

namespace WiresNotificationOverhaul
{
    internal static class CompactV11
    {
        /// <summary>
        /// Pairs a compiled pattern with its Match.Result template and a first-letter prefilter,
        /// all fixed at construction.
        /// </summary>
        private sealed class Rule
        {
            internal readonly Regex Pattern;
            internal readonly string Replacement;
            /// <summary>
            /// Holds the uppercased literal letter straight after '^', or '\0' when the pattern
            /// starts with a group or any non-letter; '\0' means the rule is tried for every
            /// message. For example, "^Nothing to ..." gives 'N', while "^(?:This |The )?..." gives
            /// '\0'.
            /// </summary>
            internal readonly char Initial;

            internal Rule(string pattern, string replacement)
            {
                // Because matching ignores case, TryFormat uppercases the message's first
                // character too; otherwise "nothing to stack" would be skipped by the 'N'
                // prefilter.
                Pattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                Replacement = replacement;
                // Only the single character after '^' is inspected, so a pattern like "^Can.t ..."
                // still gets 'C' and the wildcard that follows has no effect on filtering.
                Initial = pattern.Length > 1 && pattern[0] == '^' && char.IsLetter(pattern[1])
                    ? char.ToUpperInvariant(pattern[1])
                    : '\0';
            }
        }

        // Keep this ordered from most specific to most general. Every replacement
        // is intentionally shorter than the raw Valheim/vanilla message.
        private static readonly Rule[] Rules =
        {
            new Rule(@"^(?:This |The )?crafting station needs a roof[.!]?$", "Requires roof"),
            new Rule(@"^(?:This |The )?crafting station (?:is )?too exposed[.!]?$", "Requires shelter"),
            new Rule(@"^(?:This |The )?station (?:is )?too exposed[.!]?$", "Requires shelter"),
            new Rule(@"^(?:This |The )?(?:crafting )?station requires (?:a )?roof[.!]?$", "Requires roof"),
            new Rule(@"^(?:You need (?:a )?roof|Roof required|Requires a roof)[.!]?$", "Requires roof"),
            new Rule(@"^(?:You need to be sheltered|Shelter required|Not enough shelter)[.!]?$", "Requires shelter"),
            new Rule(@"^(?:You need a fire nearby|A nearby fire is required)[.!]?$", "Requires nearby fire"),
            new Rule(@"^(?:You need a crafting station|Crafting station required)[.!]?$", "Requires station"),

            new Rule(@"^Nothing to (?:quick )?stack[.!]?$", "Nothing to stack"),
            new Rule(@"^Stacked 0 items?[.!]?$", "Nothing stacked"),
            new Rule(@"^Stacked (\d+) items?[.!]?$", "Stacked $1"),
            new Rule(@"^Nothing to restock[.!]?$", "Nothing to restock"),
            new Rule(@"^Couldn.t restock\s*\((\d+)\s*/\s*(\d+)\)[.!]?$", "Restock failed ($1/$2)"),
            new Rule(@"^Partially restocked\s*\((\d+)\s*/\s*(\d+)\)[.!]?$", "Restocked ($1/$2)"),
            new Rule(@"^Fully restocked\s*\(total:\s*(\d+)\)[.!]?$", "Restocked ($1)"),
            new Rule(@"^Can.t trash favorited item[.!]?$", "Favorited item protected"),
            new Rule(@"^Can.t trash flag a favorited item[.!]?$", "Favorited item: can't trash-flag"),
            new Rule(@"^Settings disallow trashing of item in hotkey bar[.!]?$", "Hotbar item protected"),
            new Rule(@"^Can.t favorite a trash flagged item[.!]?$", "Trash-flagged item: can't favorite"),

            new Rule(@"^(?:You (?:have |do )?not have|You need) enough (stamina|eitr|health)[.!]?$", "Not enough $1"),
            new Rule(@"^You (?:don.t|do not) have enough (stamina|eitr|health)[.!]?$", "Not enough $1"),
            new Rule(@"^You are (?:now )?(?:over[- ]encumbered|encumbered|overburdened|overloaded)[.!]?$", "Overburdened"),
            new Rule(@"^You (?:can.t|cannot) carry any more[.!]?$", "Overburdened"),
            new Rule(@"^You need more free inventory space[.!]?$", "Need inventory space"),
            new Rule(@"^(?:There is |You have )no (?:more )?(?:room|space) in your inventory[.!]?$", "Inventory full"),
            new Rule(@"^You (?:are )?(?:too far away|out of range)(?: to interact)?[.!]?$", "Too far away"),
            new Rule(@"^You (?:are |were )?unable to equip (.+)[.!]?$", "Can't equip $1"),
            new Rule(@"^You need (?:to have )?a (.+) nearby[.!]?$", "Need nearby $1"),
            new Rule(@"^You need (?:a |an )?(.+) to (?:craft|build|repair) (.+)[.!]?$", "Need $1 for $2"),

            new Rule(@"^(?:World (?:is )?saving|Saving (?:the )?world)(?:\.{0,3})$", "Saving world"),
            new Rule(@"^(?:World (?:has been )?saved|Saved (?:the )?world|World save completed|Save completed)\s*(?:in\s*|\(\s*)?(\d+(?:[.,]\d+)?)\s*(ms|milliseconds?|s|sec|seconds?)\)?[.!]?$", "World saved ($1$2)"),
            new Rule(@"^(?:World (?:has been )?saved|World save completed|Save completed)[.!]?$", "World saved"),
            new Rule(@"^(?:Your )?spawn point (?:is now )?(?:set|updated)[.!]?$", "Spawn point set"),
            new Rule(@"^You (?:have )?(?:recovered|retrieved) (?:your )?items[.!]?$", "Items recovered"),
            new Rule(@"^Your (items|equipment) (?:have been |were )?recovered[.!]?$", "$1 recovered"),
            new Rule(@"^You (?:are )?(?:now )?being hunted[.!]?$", "Hunted"),
            new Rule(@"^You are (?:no longer|not) sheltered[.!]?$", "Exposed"),
            new Rule(@"^You (?:have )?(?:connected|linked) (?:the )?portal[.!]?$", "Portal connected"),
            new Rule(@"^(?:Portal|The portal) (?:is )?(?:not connected|unconnected)[.!]?$", "Portal unconnected"),
            new Rule(@"^(?:Your )?portal destination (?:is )?missing[.!]?$", "No portal destination"),
            new Rule(@"^You (?:have )?(?:successfully )?(?:crafted|created) (.+)[.!]?$", "Crafted $1"),
            new Rule(@"^You (?:have )?(?:successfully )?upgraded (.+)[.!]?$", "Upgraded $1"),
            new Rule(@"^You (?:have )?(?:successfully )?repaired (.+)[.!]?$", "Repaired $1"),
            new Rule(@"^You (?:have )?learned (?:how to make |the recipe for )(.+)[.!]?$", "Recipe: $1"),
            new Rule(@"^New recipe (?:unlocked|discovered):?\s*(.+)[.!]?$", "Recipe: $1"),
            new Rule(@"^New (?:quest|mission):?\s*(.+)[.!]?$", "Quest: $1"),
            new Rule(@"^(?:Quest|Bounty) (?:has been )?completed:?\s*(.+)[.!]?$", "Completed: $1"),
            new Rule(@"^(?:You have )?completed (?:the )?(quest|bounty):?\s*(.+)[.!]?$", "$1 complete: $2"),
            new Rule(@"^You (?:have )?(?:successfully )?enchanted (.+)[.!]?$", "Enchanted $1"),
            new Rule(@"^You (?:have )?(?:successfully )?augmented (.+)[.!]?$", "Augmented $1"),
            new Rule(@"^You (?:have )?(?:successfully )?disenchanted (.+)[.!]?$", "Disenchanted $1"),
            new Rule(@"^You (?:have )?(?:successfully )?sold (.+)[.!]?$", "Sold $1"),
            new Rule(@"^You (?:have )?(?:successfully )?purchased (.+)[.!]?$", "Bought $1"),
            new Rule(@"^You (?:have )?(?:successfully )?bought (.+)[.!]?$", "Bought $1"),
            new Rule(@"^(?:Your )?(?:companion|pet) (.+) (?:has )?leveled up(?: to level (\d+))?[.!]?$", "$1 level $2"),
            new Rule(@"^You (?:have )?caught (?:a |an )?(.+)[.!]?$", "Caught $1"),
            new Rule(@"^You (?:have )?hooked (?:a |an )?(.+)[.!]?$", "Hooked $1"),
            new Rule(@"^(?:Your )?fishing line (?:has )?(?:snapped|broken)[.!]?$", "Line snapped"),
            new Rule(@"^You (?:have )?run out of (.+ bait)[.!]?$", "Out of $1"),
            new Rule(@"^You (?:have )?(?:collected|harvested|gathered) (.+)[.!]?$", "Gathered $1")
        };

        /// <summary>
        /// Walks Rules in array order and stops at the first match, so narrower rules shadow
        /// broader ones: "Stacked 0 items" hits "Nothing stacked" before the generic "Stacked $1"
        /// rule. compact stays null on rejection or when no rule matches. After a match it holds
        /// the expansion even when false is returned because nothing changed.
        /// </summary>
        internal static bool TryFormat(string original, out string compact)
        {
            compact = null;
            if (string.IsNullOrWhiteSpace(original))
                return false;

            var text = original.Trim();
            // Messages containing '<' or line breaks are left untouched, and the 512-character cap
            // bounds the regex work per message; the patterns are anchored to the whole trimmed
            // text.
            if (text.Length > 512 || text.IndexOf('<') >= 0 || text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0)
                return false;

            // Taken after Trim, so leading spaces do not defeat the prefilter, and uppercased
            // invariantly to compare with Rule.Initial.
            var initial = char.ToUpperInvariant(text[0]);
            for (var i = 0; i < Rules.Length; i++)
            {
                var rule = Rules[i];
                if (rule.Initial != '\0' && rule.Initial != initial)
                    continue;

                var match = rule.Pattern.Match(text);
                if (!match.Success)
                    continue;

                // Match.Result substitutes $1 and $2 from the captured groups, and a group that
                // did not take part in the match expands to an empty string.
                compact = match.Result(Rules[i].Replacement);
                // Strips the dangling "level " left by the companion rule when its optional level
                // group is absent. Trace: "Pet Wolf leveled up" gives $1 = "Wolf" and an empty $2,
                // so the result is "Wolf level ", which trims by 6 characters to "Wolf".
                if (compact.EndsWith("level ", StringComparison.Ordinal))
                    compact = compact.Substring(0, compact.Length - 6);
                // The comparison is ordinal, so "nothing to stack" becomes "Nothing to stack" and
                // returns true, while an input already equal to its replacement returns false.
                return !string.Equals(compact, text, StringComparison.Ordinal);
            }

            // No rule matched the text.
            return false;
        }
    }
}
