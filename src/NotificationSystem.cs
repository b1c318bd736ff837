/*
 * Keeps a capped, oldest-first list of notices in memory and draws them as rows in a panel built
 * under the message HUD, so top-left messages, and center messages when that option is on, are
 * consumed here. The entry points TryHandleMessage, TryShowGroupedUnlock, ShowPotionEffectEnded
 * and ShowSkillXp either merge into a matching notice (adding amounts, bumping Revision and
 * resetting Age) or append a new one, evicting the oldest at the configured cap. Tick then ages
 * notices, drops expired ones, places the panel and calls RefreshEntries, which reuses pooled rows
 * and redraws a row only when its notice, revision or appearance revision changed. All state is
 * static and bound to one MessageHud, and a different or destroyed HUD resets the panel, pool and
 * cached screen measurements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WiresNotificationOverhaul
{
    /// <summary>
    /// Every member is static and shares one panel, one notice list and one row pool, and the Unity
    /// object calls it makes need the main thread.
    /// </summary>
    internal static class NotificationSystem
    {
        /// <summary>
        /// Seconds at the end of a notice's life over which it fades out. FadeProgress caps it at
        /// the notice duration, so with a 0.5 s duration the whole 0.5 s is spent fading.
        /// </summary>
        private const float FadeDuration = 1f;
        /// <summary>
        /// Each pattern matches a plus sign, a number with optional dot or comma decimals,
        /// whitespace and a raw food stat token. Group 1 holds the number, so "+25
        /// $item_food_health" yields "25"; this works only on unlocalized text.
        /// </summary>
        private static readonly Regex FoodHealthRegex = new Regex(@"\+([0-9]+(?:[\.,][0-9]+)?)\s+\$item_food_health", RegexOptions.Compiled);
        private static readonly Regex FoodStaminaRegex = new Regex(@"\+([0-9]+(?:[\.,][0-9]+)?)\s+\$item_food_stamina", RegexOptions.Compiled);
        private static readonly Regex FoodEitrRegex = new Regex(@"\+([0-9]+(?:[\.,][0-9]+)?)\s+\$item_food_eitr", RegexOptions.Compiled);
        /// <summary>
        /// Oldest first: new notices go to the end and eviction at the cap removes First. Its count
        /// sets the panel height and the number of active rows.
        /// </summary>
        private static readonly LinkedList<Notice> ActiveNotifications = new LinkedList<Notice>();
        /// <summary>
        /// Pool of row views reused by position in RefreshEntries. It can hold more rows than there
        /// are notices, and the surplus rows are deactivated rather than destroyed.
        /// </summary>
        private static readonly List<EntryView> Entries = new List<EntryView>();
        /// <summary>
        /// The HUD the panel was built for. EnsurePanel resets everything when it is handed a
        /// different HUD.
        /// </summary>
        private static MessageHud _hud;
        private static GameObject _panel;
        private static CanvasGroup _panelGroup;
        private static Canvas _panelCanvas;
        /// <summary>
        /// Last seen inventory visibility, so the sorting order is recomputed only when the
        /// inventory opens or closes.
        /// </summary>
        private static bool _inventoryWasVisible;
        /// <summary>
        /// One logical notification. UpdateEntry picks its display path in this order:
        /// UnlockCategory set, IsFoodStats, IsXp, then the generic text path.
        /// </summary>
        private sealed class Notice
        {
            /// <summary>
            /// Localized text. FindExisting uses it as the merge key, so two lines merge only when
            /// they localize identically.
            /// </summary>
            internal string Text;
            /// <summary>
            /// Raw text as received, passed to CompactFormat.Text next to the localized form.
            /// </summary>
            internal string Original;
            /// <summary>
            /// Replaces the formatted text in compact mode when it is not blank.
            /// </summary>
            internal string CompactOverride;
            internal CompactFormat.Kind Kind;
            internal Sprite Icon;
            internal string UnlockCategory;
            /// <summary>
            /// Icons collected for a grouped unlock. When there are two or more, RefreshEntries
            /// cycles through them every 0.5 s.
            /// </summary>
            internal List<Sprite> UnlockIcons;
            internal int UnlockIconIndex;
            internal float NextUnlockIconTime;
            /// <summary>
            /// Summed on every merge. Deposited lines that arrive with zero are counted as one.
            /// </summary>
            internal int Amount;
            internal bool IsXp;
            internal bool IsCenter;
            internal bool ForceCenterColor;
            internal bool IsRepair;
            /// <summary>
            /// Keeps later identical lines from merging into this notice, and keeps this call from
            /// merging into others.
            /// </summary>
            internal bool NeverMerge;
            internal bool IsFoodStats;
            /// <summary>
            /// Running totals for the single food stats notice, summed on each meal while it is
            /// alive.
            /// </summary>
            internal float FoodHealth;
            internal float FoodStamina;
            internal float FoodEitr;
            internal Skills.SkillType SkillType;
            internal float XpAmount;
            /// <summary>
            /// Latest progress snapshot from the newest XP event. It is replaced on merge, never
            /// summed, unlike XpAmount.
            /// </summary>
            internal float CurrentXp;
            internal float RequiredXp;
            internal bool HasXpProgress;
            /// <summary>
            /// Bumped on every content change so RefreshEntries can tell a row must be redrawn. A
            /// new notice starts at 0, which never equals a fresh view's -1.
            /// </summary>
            internal int Revision;
            /// <summary>
            /// Seconds since the last update. Merges reset it to zero, so a steady stream of the
            /// same event keeps one row alive and fully opaque.
            /// </summary>
            internal float Age;
            /// <summary>
            /// Easing state owned by StackMotion. It lets a row glide to its new slot when rows
            /// above or below it appear or expire.
            /// </summary>
            internal bool HasStackPosition;
            internal float StackTarget;
            internal float StackOffset;
            internal float StackStart;
            internal float StackElapsed;
            internal float StackPivot;
        }
        /// <summary>
        /// A pooled row: a root whose CanvasGroup carries the fade, a Content child that is shifted
        /// for the stack animation, an icon image and a copy of the HUD's message text.
        /// </summary>
        private sealed class EntryView
        {
            internal GameObject Root;
            internal RectTransform Content;
            internal CanvasGroup Group;
            internal Image Icon;
            internal LayoutElement IconLayout;
            internal LayoutElement TextLayout;
            internal TMPro.TMP_Text Text;
            /// <summary>
            /// Cache key for the right-aligned width measurement. Together with
            /// LastMeasuredIconSize it avoids calling GetPreferredValues on every redraw.
            /// </summary>
            internal string LastMeasuredText;
            internal float LastMeasuredIconSize = -1f;
            internal Notice RenderedNotice;
            /// <summary>
            /// Starts at -1 so the first comparison with any notice revision fails and forces a
            /// draw.
            /// </summary>
            internal int RenderedRevision = -1;
            internal int RenderedAppearanceRevision = -1;
            /// <summary>
            /// Unity's overloaded equality reports destroyed objects as null, so this becomes false
            /// once any part of the row is torn down. RefreshEntries then drops such rows from the
            /// pool.
            /// </summary>
            internal bool IsAlive =>
                Root != null && Content != null && Group != null && Icon != null && IconLayout != null && Text != null;
        }
        private static bool IsRightAligned()
        {
            return WiresNotificationOverhaulPlugin.NotificationAlignment.Value ==
                WiresNotificationOverhaulPlugin.TextAlignment.Right;
        }
        /// <summary>
        /// Returns true when the message is consumed here, including when it is dropped because the
        /// player hid the HUD, and false when it is left unhandled. The type filter, hidden-HUD
        /// check, pickup-only filter and panel creation run before any parsing. Food stats, unlock
        /// capture and fortified-level logging are then handled before the generic merge-or-append.
        /// </summary>
        internal static bool TryHandleMessage(MessageHud hud, MessageHud.MessageType type, string text, int amount, Sprite icon, bool showDespiteHiddenHud, bool isRepair = false, string contextCompact = null, bool neverMerge = false)
        {
            bool isTop        = type == MessageHud.MessageType.TopLeft;
            bool isCenter     = type == MessageHud.MessageType.Center;

            if (!isTop && !isCenter)
            {
                return false;
            }

            // Center messages are taken only when the move-center option is On; otherwise they are
            // left unhandled.
            if (isCenter && WiresNotificationOverhaulPlugin.MoveCenterNotifications.Value != WiresNotificationOverhaulPlugin.Toggle.On)
            {
                return false;
            }

            // Returning true swallows the message entirely while the user hides the HUD, unless
            // the caller asks to show it anyway.
            if (Hud.IsUserHidden() && !showDespiteHiddenHud)
            {
                return true;
            }

            // Only pickup notifications. Keep native completely out of the way.
            if (WiresNotificationOverhaulPlugin.PickupNotificationsOnly.Value == WiresNotificationOverhaulPlugin.Toggle.On)
            {
                // A pickup here means non-blank text, an icon and an amount of at least one. For
                // example, an iconless status line returns false and is not shown by this panel.
                bool isPickup = !string.IsNullOrWhiteSpace(text) && icon != null && amount >= 1;
                if (!isPickup)
                {
                    return false;
                }
            }


            // Fails when the HUD or its message text is missing. The message is then left
            // unhandled rather than lost.
            if (!EnsurePanel(hud))
            {
                return false;
            }

            // Food stat lines from the center channel are summed into one notice. Eating +20 and
            // then +15 health while it is alive shows +35 instead of two rows.
            if (isCenter && TryParseFoodStats(text, out float foodHealth, out float foodStamina, out float foodEitr))
            {
                Notice foodNotice = FindFoodStats();
                if (foodNotice == null)
                {
                    // Evicts the oldest notice before appending so the count never exceeds the
                    // cap.
                    if (ActiveNotifications.Count >= WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
                    {
                        ActiveNotifications.RemoveFirst();
                    }

                    foodNotice = new Notice
                    {
                        IsCenter = true,
                        ForceCenterColor = true,
                        IsFoodStats = true
                    };
                    ActiveNotifications.AddLast(foodNotice);
                }

                foodNotice.FoodHealth += foodHealth;
                foodNotice.FoodStamina += foodStamina;
                foodNotice.FoodEitr += foodEitr;
                // Revision and Age change together so the row both redraws and restarts its
                // lifetime.
                foodNotice.Revision++;
                foodNotice.Age = 0f;
                return true;
            }

            // Falls back to the raw text when localization is not ready, so merging and detection
            // still work with raw tokens.
            string localizedText = Localization.instance != null ? Localization.instance.Localize(text) : text;
            CompactFormat.Kind kind = CompactFormat.Detect(text, localizedText, isCenter);
            // A deposit line that arrives without an amount counts as one, so repeated deposits of
            // the same line add up to a visible number.
            if (kind == CompactFormat.Kind.Deposited && amount == 0)
            {
                amount = 1;
            }

            // With unlock capture enabled, generic new-unlock lines are consumed here without
            // creating a row.
            if (UnlockCapture.Enabled && kind == CompactFormat.Kind.NewUnlocks)
            {
                return true;
            }

            // A fortified-level message is also added to the HUD's message log with the selection
            // color. The log is trimmed from the front back to m_maxLogMessages, dropping the
            // oldest entries.
            if (kind == CompactFormat.Kind.FortifiedLevel)
            {
                List<string> log = hud.GetLog();
                if (log != null)
                {
                    log.Add(CompactFormat.Text(
                        CompactFormat.Kind.FortifiedLevel, text, localizedText, amount,
                        false, SelectionBlue(), true));
                    while (log.Count > hud.m_maxLogMessages)
                    {
                        log.RemoveAt(0);
                    }
                }
            }

            // With neverMerge the lookup is skipped, so every such call gets a row of its own.
            Notice existing = neverMerge ? null : FindExisting(localizedText, isCenter, kind);
            if (existing != null)
            {
                // Merging adds the amounts: picking up 3 and then 2 of the same line shows Amount
                // 5.
                existing.Amount += amount;
                existing.Revision++;
                existing.Age = 0f;
                return true;
            }

            if (ActiveNotifications.Count >= WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
            {
                ActiveNotifications.RemoveFirst();
            }

            string resolvedText = null;
            Sprite resolvedIcon = null;
            // Compact text is chosen in this order: a caller-supplied compact string, then the
            // repair wording, then status resolution for plain lines. In non-English languages the
            // first two keep the localized text.
            if (contextCompact != null)
            {
                // This call site already knows the item by token, so use those
                // exact names rather than text-matching a generic line.
                resolvedText = CompactLocalization.IsEnglish ? contextCompact : localizedText;
            }
            else if (isRepair)
            {
                resolvedText = CompactLocalization.IsEnglish ? "Repaired" : localizedText;
            }
            else if (kind == CompactFormat.Kind.Other)
            {
                StatusMessageFormatter.TryResolve(text, localizedText, out resolvedText, out resolvedIcon);
                // When the caller gave no icon and the status resolves to "Dry", the resolved icon
                // is dropped, so ContextIcons.Choose receives null.
                if (icon == null && string.Equals(resolvedText, "Dry", StringComparison.OrdinalIgnoreCase))
                {
                    resolvedIcon = null;
                }
            }

            // The caller's icon takes precedence over the resolved one, and ContextIcons.Choose
            // makes the final pick from the raw, localized and compact texts.
            ActiveNotifications.AddLast(new Notice
            {
                Text = localizedText,
                Original = text,
                CompactOverride = resolvedText,
                IsRepair = isRepair,
                NeverMerge = neverMerge,
                Kind = kind,
                Icon = ContextIcons.Choose(text, localizedText, resolvedText ?? localizedText, icon != null ? icon : resolvedIcon),
                Amount = amount,
                IsCenter = isCenter
            });

            return true;
        }

        /// <summary>
        /// Collects unlocks of one category into a single row whose count and text are rebuilt on
        /// each call. Returns false only when the HUD is missing or hidden, or the panel cannot be
        /// built.
        /// </summary>
        internal static bool TryShowGroupedUnlock(MessageHud hud, string category, Sprite icon)
        {
            if (hud == null || Hud.IsUserHidden() || !EnsurePanel(hud))
            {
                return false;
            }
            // A blank category falls back to the native "new" log token, with "Discoveries" as the
            // default text.
            if (string.IsNullOrWhiteSpace(category))
            {
                category = CompactLocalization.NativeToken("$inventory_logs_new", "Discoveries");
            }

            Notice existing = null;
            // Linear search by exact category string, so categories that differ only in case get
            // separate rows.
            for (LinkedListNode<Notice> node = ActiveNotifications.First; node != null; node = node.Next)
            {
                if (node.Value.UnlockCategory == category)
                {
                    existing = node.Value;
                    break;
                }
            }
            if (existing == null)
            {
                if (ActiveNotifications.Count >= WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
                {
                    ActiveNotifications.RemoveFirst();
                }
                // Text starts empty and is filled in below on this same call, before any redraw
                // can see it.
                existing = new Notice
                {
                    UnlockCategory = category,
                    UnlockIcons = new List<Sprite>(),
                    Amount = 0,
                    Text = "",
                    Original = ""
                };
                ActiveNotifications.AddLast(existing);
            }

            // The counter drives the text: the third call in English gives "3 new unlocks
            // (category)", and the first gives "1 new unlock (category)".
            existing.Amount++;
            // Outside English the native "new" word is used, falling back to the category itself
            // when the token is missing.
            string newWord = CompactLocalization.IsEnglish
                ? (existing.Amount == 1 ? "new unlock" : "new unlocks")
                : CompactLocalization.NativeToken("$inventory_logs_new", category);
            existing.Text = existing.Amount + " " + newWord + " (" + category + ")";
            existing.Original = existing.Text;
            // The first icon becomes the shown icon. When the second one arrives the cycle clock
            // is started 0.5 s ahead, and RefreshEntries takes over the rotation from there.
            if (icon != null)
            {
                existing.UnlockIcons.Add(icon);
                if (existing.UnlockIcons.Count == 1)
                {
                    existing.Icon = icon;
                }
                if (existing.UnlockIcons.Count == 2)
                {
                    existing.NextUnlockIconTime = Time.unscaledTime + 0.5f;
                }
            }

            existing.Revision++;
            existing.Age = 0f;
            return true;
        }

        /// <summary>
        /// Builds a short "available" or "expired" line for a potion and shows it either natively
        /// or as a center-colored row in the panel. Does nothing while the HUD instance is missing
        /// or hidden by the user.
        /// </summary>
        internal static void ShowPotionEffectEnded(string itemNameToken, Sprite icon, bool available)
        {
            if (MessageHud.instance == null || Hud.IsUserHidden())
            {
                return;
            }
            string itemName = Localization.instance != null
                ? Localization.instance.Localize(itemNameToken)
                : itemNameToken;
            string text;
            if (!CompactLocalization.IsEnglish)
            {
                // Outside English a plus or minus prefix replaces the wording, for example "+ "
                // followed by the item name when available.
                text = (available ? "+ " : "- ") + itemName;
            }
            else
            {
                text = string.IsNullOrWhiteSpace(itemName)
                    ? (available ? "Potion available" : "Potion expired")
                    : itemName + (available ? " available" : " expired");
            }
            // When center messages are not moved, the line goes to the native center display with
            // the HUD-override flag set.
            if (WiresNotificationOverhaulPlugin.MoveCenterNotifications.Value !=
                WiresNotificationOverhaulPlugin.Toggle.On)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, icon, false, true);
                return;
            }
            if (!EnsurePanel(MessageHud.instance))
            {
                return;
            }
            // Potion notices are appended without a merge lookup, so two potions ending together
            // show as two rows.
            if (ActiveNotifications.Count >= WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
            {
                ActiveNotifications.RemoveFirst();
            }
            ActiveNotifications.AddLast(new Notice
            {
                Text = text,
                Original = text,
                Kind = available ? CompactFormat.Kind.PotionAvailable : CompactFormat.Kind.PotionExpired,
                Icon = icon,
                Amount = 0,
                IsCenter = true,
                ForceCenterColor = true
            });
        }

        /// <summary>
        /// Uses decimal arithmetic before rounding to one place with midpoint away from zero, then
        /// clamps to 0..100. For example, 37 of 120 gives 30.8333, shown as 30.8%, and an exact
        /// 12.25 shows as 12.3%. required must be non-zero because decimal division by zero throws;
        /// UpdateEntry calls this only when RequiredXp &gt; 0.
        /// </summary>
        private static string Percent(float current, float required)
        {
            decimal percent = (decimal)current * 100m / (decimal)required;
            percent = Math.Round(percent, 1, MidpointRounding.AwayFromZero);
            if (percent > 100m)
            {
                percent = 100m;
            }

            if (percent < 0m)
            {
                percent = 0m;
            }

            // Formatting follows the current culture, so the decimal separator can be a comma, as
            // in "30,8%".
            return percent.ToString("0.0", CultureInfo.CurrentCulture) + "%";
        }

        /// <summary>
        /// Keeps one row per skill type: gained amounts are summed while progress fields take the
        /// newest values. Events with a null skill, or with an amount of zero or less, are ignored.
        /// </summary>
        internal static void ShowSkillXp(Skills.SkillDef skill, float amount, float currentXp, float requiredXp, bool hasXpProgress)
        {
            if (skill == null || amount <= 0f || MessageHud.instance == null || Hud.IsUserHidden())
            {
                return;
            }

            if (!EnsurePanel(MessageHud.instance))
            {
                return;
            }

            Notice existing = FindExistingXp(skill.m_skill);
            if (existing != null)
            {
                existing.XpAmount += amount;
                existing.CurrentXp = currentXp;
                existing.RequiredXp = requiredXp;
                existing.HasXpProgress = hasXpProgress;
                existing.Revision++;
                existing.Age = 0f;
                return;
            }

            if (ActiveNotifications.Count >= WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
            {
                ActiveNotifications.RemoveFirst();
            }

            // The token is built from the enum name in lower case, so a member named Run gives
            // "$skill_run"; without localization the plain enum name is shown.
            string token = "$skill_" + skill.m_skill.ToString().ToLowerInvariant();
            string name = Localization.instance != null ? Localization.instance.Localize(token) : skill.m_skill.ToString();

            ActiveNotifications.AddLast(new Notice
            {
                Text = name,
                Icon = skill.m_icon,
                Amount = 0,
                IsXp = true,
                SkillType = skill.m_skill,
                XpAmount = amount,
                CurrentXp = currentXp,
                RequiredXp = requiredXp,
                HasXpProgress = hasXpProgress
            });
        }

        /// <summary>
        /// Runs the per-frame update in a fixed order. An empty list only hides the panel and never
        /// creates it. The panel is ensured and its sorting kept behind the inventory, notices are
        /// aged, and if all of them expired the rows are cleared; otherwise the panel is positioned
        /// and the rows are refreshed.
        /// </summary>
        internal static void Tick(MessageHud hud, float dt)
        {
            WiresNotificationOverhaulPlugin.CompleteLegacyPresetMigrationWhenReady();
            if (ActiveNotifications.Count == 0)
            {
                HidePanel();
                return;
            }

            if (!EnsurePanel(hud))
            {
                return;
            }

            // Keep the overlay behind the inventory whenever it opens or closes.
            bool inventoryVisible = InventoryGui.IsVisible();
            // Sorting order is recomputed only on a visibility change, not every frame.
            if (inventoryVisible != _inventoryWasVisible)
            {
                _inventoryWasVisible = inventoryVisible;
                KeepBehindInventoryPanels();
            }

            float duration = WiresNotificationOverhaulPlugin.NotificationDuration.Value;
            AdvanceNotifications(dt, duration);
            if (ActiveNotifications.Count == 0)
            {
                // Besides the list, this deactivates every pooled row and hides the panel, so no
                // expired row stays visible.
                ClearNotifications();
                return;
            }

            UpdatePanelPosition();
            RefreshEntries(hud, duration, dt);
        }
        /// <summary>
        /// Ages every notice by dt and removes those whose age reached the duration. With a
        /// duration of 5 s, a notice that stops receiving merges is removed after 5 s.
        /// </summary>
        private static void AdvanceNotifications(float dt, float duration)
        {
            LinkedListNode<Notice> next;
            for (LinkedListNode<Notice> node = ActiveNotifications.First; node != null; node = next)
            {
                // Next is read before Remove because a removed node is detached and its Next no
                // longer leads into the list.
                next = node.Next;
                node.Value.Age += dt;
                if (node.Value.Age >= duration)
                {
                    ActiveNotifications.Remove(node);
                }
            }
        }
        /// <summary>
        /// Returns 0 until the last fade window, then rises linearly to 1. With a duration of 5 and
        /// a fade of 1: age 4 gives 0, age 4.5 gives 0.5, age 5 gives 1.
        /// </summary>
        private static float FadeProgress(float age, float duration)
        {
            float fadeDuration = Math.Min(FadeDuration, duration);
            return Math.Max(0f, Math.Min(1f, (age - (duration - fadeDuration)) / fadeDuration));
        }

        /// <summary>
        /// A notice is merge-compatible only if it is not XP, food stats, never-merge or grouped
        /// unlock, sits on the same top or center channel, agrees on being a Deposited line and has
        /// identical localized text. The oldest match wins.
        /// </summary>
        private static Notice FindExisting(string localizedText, bool isCenter, CompactFormat.Kind kind)
        {
            for (LinkedListNode<Notice> node = ActiveNotifications.First; node != null; node = node.Next)
            {
                if (!node.Value.IsXp && !node.Value.IsFoodStats && !node.Value.NeverMerge &&
                    node.Value.UnlockCategory == null &&
                    node.Value.IsCenter == isCenter &&
                    (node.Value.Kind == CompactFormat.Kind.Deposited) == (kind == CompactFormat.Kind.Deposited) &&
                    node.Value.Text == localizedText)
                {
                    return node.Value;
                }
            }

            return null;
        }

        private static Notice FindFoodStats()
        {
            for (LinkedListNode<Notice> node = ActiveNotifications.First; node != null; node = node.Next)
            {
                if (node.Value.IsFoodStats)
                {
                    return node.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Works on raw, unlocalized text. A cheap ordinal check for "$item_food_" runs before any
        /// regex, and the method returns true if at least one of the three stats was found, leaving
        /// the others at zero.
        /// </summary>
        private static bool TryParseFoodStats(string text, out float health, out float stamina, out float eitr)
        {
            bool found = false;
            health = 0f;
            stamina = 0f;
            eitr = 0f;

            if (string.IsNullOrWhiteSpace(text) || text.IndexOf("$item_food_", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            // The non-short-circuit |= makes all three parses run even after an earlier one
            // succeeds.
            found |= TryParseFoodValue(FoodHealthRegex, text, out health);
            found |= TryParseFoodValue(FoodStaminaRegex, text, out stamina);
            found |= TryParseFoodValue(FoodEitrRegex, text, out eitr);
            return found;
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture with commas turned into
        /// dots. "12,5" parses directly under a comma-decimal culture; under a dot-decimal culture
        /// the first attempt fails and the second yields 12.5.
        /// </summary>
        private static bool TryParseFoodValue(Regex regex, string text, out float value)
        {
            value = 0f;
            Match match = regex.Match(text);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }

            string raw = match.Groups[1].Value;
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                float.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static Notice FindExistingXp(Skills.SkillType skillType)
        {
            for (LinkedListNode<Notice> node = ActiveNotifications.First; node != null; node = node.Next)
            {
                if (node.Value.IsXp && node.Value.SkillType == skillType)
                {
                    return node.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true once the panel exists, building it lazily on the first call for a HUD. A
        /// missing HUD or message text returns false without touching state.
        /// </summary>
        private static bool EnsurePanel(MessageHud hud)
        {
            if (hud == null || hud.m_messageText == null)
            {
                return false;
            }

            if (_hud != hud)
            {
                ResetForHud(hud);
            }

            if (_panel != null && _panelGroup != null)
            {
                return true;
            }

            // Pooled rows belonged to the previous panel, so the pool is emptied before a new one
            // is built.
            Entries.Clear();
            _panel = new GameObject("WireNotificationPanel", typeof(RectTransform), typeof(CanvasGroup));
            _panel.transform.SetParent(hud.transform, false);
            // A separate Canvas with overrideSorting lets the panel take its own sorting order,
            // which KeepBehindInventoryPanels sets to sit under the inventory.
            _panelCanvas = _panel.AddComponent<Canvas>();
            _panelCanvas.overrideSorting = true;
            _panelGroup = _panel.GetComponent<CanvasGroup>();
            // The panel takes no raycasts, so clicks pass through to whatever lies underneath.
            _panelGroup.blocksRaycasts = false;
            _panelGroup.interactable = false;
            _inventoryWasVisible = InventoryGui.IsVisible();
            KeepBehindInventoryPanels();

            RectTransform rect = _panel.GetComponent<RectTransform>();
            // Starts anchored top-left; UpdatePanelPosition then applies the chosen preset's
            // anchors, pivot and offset.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(400f, 32f);

            VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperLeft;
            // Rows keep their own sizeDelta height instead of being sized by the layout group.
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;

            _panelGroup.alpha = 1f;

            UpdatePanelPosition();
            return true;
        }

        /// <summary>
        /// Puts the panel one sorting step under the inventory's canvas, or under its own parent
        /// canvas when there is no inventory, or at -1 when neither is found. An inventory canvas
        /// at order 5 puts the panel at 4.
        /// </summary>
        private static void KeepBehindInventoryPanels()
        {
            if (_panelCanvas == null)
            {
                return;
            }

            Canvas inventoryCanvas = null;
            InventoryGui inventory = InventoryGui.instance;
            if (inventory != null && inventory.m_inventoryRoot != null)
            {
                inventoryCanvas = inventory.m_inventoryRoot.GetComponentInParent<Canvas>();
            }

            Canvas panelRootCanvas = null;
            if (_panelCanvas.transform.parent != null)
            {
                panelRootCanvas = _panelCanvas.transform.parent.GetComponentInParent<Canvas>();
            }

            Canvas reference = inventoryCanvas != null ? inventoryCanvas : panelRootCanvas;
            int desiredSortingOrder = reference != null ? reference.sortingOrder - 1 : -1;

            if (_panelCanvas.sortingOrder != desiredSortingOrder)
            {
                _panelCanvas.sortingOrder = desiredSortingOrder;
            }
        }
        /// <summary>
        /// Destroys the old panel and returns every cache to its default, dropping all notices, so
        /// nothing from a previous HUD carries over.
        /// </summary>
        private static void ResetForHud(MessageHud hud)
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
            }

            _hud = hud;
            _panel = null;
            _panelGroup = null;
            _panelCanvas = null;
            _inventoryWasVisible = false;
            _azuQuickbarRect = null;
            _nextCrosshairSampleTime = 0f;
            _cachedCrosshairPosition = new Vector2(-85f, 10f);
            _nextEdgePaddingSampleTime = 0f;
            _cachedBottomRightPadding = new Vector2(36f, 36f);
            Entries.Clear();
            ActiveNotifications.Clear();
        }

        /// <summary>
        /// Builds a 400-wide row: the root holds the fade group, a Content child stretched to fill
        /// it holds a horizontal icon-then-text layout, and the text is cloned from the HUD's
        /// message text so it keeps the game's font and material. The panel must already exist,
        /// since the row is parented to it.
        /// </summary>
        private static EntryView CreateEntry(MessageHud hud)
        {
            GameObject root = new GameObject("WireNotificationEntry", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(_panel.transform, false);
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(400f, 32f);

            GameObject contentObject = new GameObject("Content", typeof(RectTransform));
            contentObject.transform.SetParent(root.transform, false);
            RectTransform content = contentObject.GetComponent<RectTransform>();
            content.anchorMin = Vector2.zero;
            content.anchorMax = Vector2.one;
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            CanvasGroup group = root.GetComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;

            HorizontalLayoutGroup rowLayout = contentObject.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8f;
            rowLayout.padding = new RectOffset(0, 0, 0, 0);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childForceExpandHeight = false;
            rowLayout.childForceExpandWidth = false;

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconObject.transform.SetParent(contentObject.transform, false);
            iconObject.GetComponent<RectTransform>().sizeDelta = new Vector2(28f, 28f);
            Image icon = iconObject.GetComponent<Image>();
            LayoutElement iconLayout = iconObject.AddComponent<LayoutElement>();

            GameObject textObject = UnityEngine.Object.Instantiate(hud.m_messageText.gameObject, contentObject.transform, false);
            textObject.name = "Text";
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            if (textRect != null)
            {
                // Only the lower anchor is reset on the clone; the rest of the copied text
                // transform is left as the HUD had it.
                textRect.anchorMin = Vector2.zero;
            }
            TMPro.TMP_Text text = textObject.GetComponent<TMPro.TMP_Text>();
            // Reuses a LayoutElement the clone may already carry, otherwise adds one, then fixes
            // width and height so the row layout does not stretch the text.
            LayoutElement textLayout = textObject.GetComponent<LayoutElement>() ?? textObject.AddComponent<LayoutElement>();
            textLayout.minWidth = 0f;
            textLayout.preferredWidth = 360f;
            textLayout.flexibleWidth = 0f;
            textLayout.preferredHeight = 32f;
            textLayout.flexibleHeight = 0f;

            EntryView view = new EntryView
            {
                Root = root,
                Content = content,
                Group = group,
                Icon = icon,
                IconLayout = iconLayout,
                TextLayout = textLayout,
                Text = text
            };
            ApplyIconLayout(view);
            return view;
        }

        /// <summary>
        /// Rows are bound to notices by position, not identity. When a notice shifts to another
        /// slot, the RenderedNotice mismatch forces that row to redraw.
        /// </summary>
        private static void RefreshEntries(MessageHud hud, float duration, float dt)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!Entries[i].IsAlive)
                {
                    Entries.RemoveAt(i);
                }
            }

            int visibleIndex = 0;
            // Row height is the icon size but never below 32.
            float iconSize = Mathf.Max(32f, WiresNotificationOverhaulPlugin.IconSize.Value);
            // With 3 notices and an icon size of 32 the height is 3 × 36 − 4 = 104; an empty list
            // still gets 32.
            float panelHeight = Mathf.Max(32f, ActiveNotifications.Count * (iconSize + 4f) - 4f);
            WiresNotificationOverhaulPlugin.PositionPreset placement = WiresNotificationOverhaulPlugin.Placement.Value;
            // Vertical reference for the stack: 0 for bottom-right, 0.5 near the crosshair and 1
            // for the default top-left.
            float stackPivot = placement == WiresNotificationOverhaulPlugin.PositionPreset.BottomRight
                ? 0f
                : placement == WiresNotificationOverhaulPlugin.PositionPreset.NearCrosshair
                    ? 0.5f
                    : 1f;
            // At the bottom-right the newest notice is laid out first, so it sits nearest the
            // screen edge.
            bool stackBottomFirst = placement == WiresNotificationOverhaulPlugin.PositionPreset.BottomRight;

            for (LinkedListNode<Notice> node =
                     stackBottomFirst ? ActiveNotifications.Last : ActiveNotifications.First;
                 node != null;
                 node = stackBottomFirst ? node.Previous : node.Next)
            {
                EntryView view;
                if (visibleIndex < Entries.Count)
                {
                    view = Entries[visibleIndex];
                }
                else
                {
                    view = CreateEntry(hud);
                    Entries.Add(view);
                }

                Notice notice = node.Value;
                // Icon cycling runs before the redraw check. When this row already shows the
                // notice the sprite is swapped directly, because the revision-based redraw below
                // would not fire for it.
                if (notice.UnlockIcons != null && notice.UnlockIcons.Count > 1 &&
                    Time.unscaledTime >= notice.NextUnlockIconTime)
                {
                    notice.UnlockIconIndex = (notice.UnlockIconIndex + 1) % notice.UnlockIcons.Count;
                    notice.Icon = notice.UnlockIcons[notice.UnlockIconIndex];
                    notice.NextUnlockIconTime = Time.unscaledTime + 0.5f;
                    if (ReferenceEquals(view.RenderedNotice, notice) && view.Icon != null)
                    {
                        view.Icon.sprite = notice.Icon;
                    }
                }

                // Redraws when the row shows a different notice, the notice changed, or alignment
                // or size settings changed.
                if (!ReferenceEquals(view.RenderedNotice, notice) || view.RenderedRevision != notice.Revision ||
                    view.RenderedAppearanceRevision != _appearanceRevision)
                {
                    UpdateEntry(view, notice);
                    view.RenderedNotice = notice;
                    view.RenderedRevision = notice.Revision;
                    view.RenderedAppearanceRevision = _appearanceRevision;
                }

                float normalizedFade = FadeProgress(notice.Age, duration);
                // Smoothstep easing of the fade: 0.25 gives 0.156 and 0.5 stays 0.5.
                float smoothedFade = normalizedFade * normalizedFade * (3f - 2f * normalizedFade);
                float targetAlpha = 1f - smoothedFade;
                if (view.Group.alpha != targetAlpha)
                {
                    view.Group.alpha = targetAlpha;
                }
                // The slot position is used only to notice that this row's slot moved. With a
                // pivot of 1, a height of 104, an icon size of 32 and the second row, it is 0 − 36
                // − 16 = −52.
                float targetY = (1f - stackPivot) * panelHeight - visibleIndex * (iconSize + 4f) - iconSize * 0.5f;
                // The layout group places each root, and Content receives only the easing offset
                // returned here, so a settled row sits at zero.
                float animatedY = StackMotion(notice, targetY, stackPivot, dt);
                // At the bottom-right a fading row also sinks by up to 22 units as it fades.
                Vector2 targetPosition = new Vector2(0f, animatedY + (stackBottomFirst ? -22f * smoothedFade : 0f));
                if (view.Content.anchoredPosition != targetPosition)
                {
                    view.Content.anchoredPosition = targetPosition;
                }
                if (!view.Root.activeSelf)
                {
                    view.Root.SetActive(true);
                }
                visibleIndex++;
            }

            // Surplus pooled rows are hidden rather than destroyed, ready for the next notice.
            for (int i = visibleIndex; i < Entries.Count; i++)
            {
                if (Entries[i].Root != null && Entries[i].Root.activeSelf)
                {
                    Entries[i].Root.SetActive(false);
                }
            }

            if (_panel != null)
            {
                RectTransform panelRect = _panel.GetComponent<RectTransform>();
                // The panel is resized only when the height actually differs, which avoids layout
                // rebuilds every frame.
                if (panelRect != null && !Mathf.Approximately(panelRect.sizeDelta.y, panelHeight))
                {
                    panelRect.sizeDelta = new Vector2(400f, panelHeight);
                }
                if (!_panel.activeSelf)
                {
                    _panel.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Returns the extra offset for a row that changed slots. A new notice, or a pivot change,
        /// snaps to zero and marks the motion as finished. When the target moves, the offset
        /// absorbs old minus new so the row stays visually put, then decays by a cubic ease-out
        /// over one second. Moving from −52 to −16 gives −36, which is −4.5 after half a second.
        /// </summary>
        private static float StackMotion(Notice notice, float target, float pivot, float dt)
        {
            if (!notice.HasStackPosition || notice.StackPivot != pivot)
            {
                notice.HasStackPosition = true;
                notice.StackPivot = pivot;
                notice.StackTarget = target;
                notice.StackOffset = notice.StackStart = 0f;
                notice.StackElapsed = 1f;
                return 0f;
            }

            if (notice.StackTarget != target)
            {
                // Preserve the current on-screen offset when the stack size
                // changes, then settle the offset back to zero.
                notice.StackStart = notice.StackOffset += notice.StackTarget - target;
                notice.StackTarget = target;
                notice.StackElapsed = 0f;
            }
            else if (notice.StackElapsed < 1f)
            {
                notice.StackElapsed = Math.Min(1f, notice.StackElapsed + dt);
                float inverse = 1f - notice.StackElapsed;
                notice.StackOffset = notice.StackStart * inverse * inverse * inverse;
            }
            return notice.StackOffset;
        }

        /// <summary>
        /// Puts the icon after the text for right alignment and before it for left, aligns the row
        /// and the text to match, and sets the root height to the icon size with a floor of 32.
        /// </summary>
        private static void ApplyIconLayout(EntryView view)
        {
            if (view == null || !view.IsAlive)
            {
                return;
            }
            bool rightAligned = IsRightAligned();
            if (rightAligned)
            {
                view.Icon.transform.SetAsLastSibling();
            }
            else
            {
                view.Icon.transform.SetAsFirstSibling();
            }

            HorizontalLayoutGroup rowLayout = view.Content.GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null)
            {
                rowLayout.childAlignment = rightAligned ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            }

            view.Text.alignment = rightAligned ? TMPro.TextAlignmentOptions.Right : TMPro.TextAlignmentOptions.Left;
            float iconSize = Mathf.Max(32f, WiresNotificationOverhaulPlugin.IconSize.Value);
            RectTransform rootRect = view.Root.GetComponent<RectTransform>();
            if (rootRect != null && !Mathf.Approximately(rootRect.sizeDelta.y, iconSize))
            {
                rootRect.sizeDelta = new Vector2(400f, iconSize);
            }
        }

        /// <summary>
        /// Bumps the appearance revision, which forces every row to redraw on the next refresh, and
        /// clears the width caches so text is measured again.
        /// </summary>
        internal static void UpdateEntryLayout()
        {
            // Alignment can change placement, panel width, and text measurement
            // without changing the notification itself.
            _appearanceRevision++;
            foreach (EntryView view in Entries)
            {
                ApplyIconLayout(view);
                view.RenderedAppearanceRevision = -1;
                view.LastMeasuredText = null;
                view.LastMeasuredIconSize = -1f;
            }
        }

        /// <summary>
        /// Redraws one row entirely from its notice and the current settings. Icon size uses the
        /// raw setting here, while row height keeps a floor of 32. Text width is max(220, 388 −
        /// icon size): 356 for a 32 icon and 220 for a 200 icon.
        /// </summary>
        private static void UpdateEntry(EntryView view, Notice notice)
        {
            if (view == null || !view.IsAlive)
            {
                return;
            }
            bool hasIcon = notice.Icon != null;
            if (view.Icon.enabled != hasIcon)
            {
                view.Icon.enabled = hasIcon;
            }
            if (view.Icon.sprite != notice.Icon)
            {
                view.Icon.sprite = notice.Icon;
            }
            view.Icon.preserveAspect = true;
            view.Icon.pixelsPerUnitMultiplier = 1f;
            float iconSize = WiresNotificationOverhaulPlugin.IconSize.Value;
            RectTransform iconRectTransform = view.Icon.rectTransform;
            if (iconRectTransform != null)
            {
                if (!Mathf.Approximately(iconRectTransform.sizeDelta.x, iconSize) ||
                    !Mathf.Approximately(iconRectTransform.sizeDelta.y, iconSize))
                {
                    iconRectTransform.sizeDelta = new Vector2(iconSize, iconSize);
                }
            }
            if (!Mathf.Approximately(view.IconLayout.preferredWidth, iconSize))
            {
                view.IconLayout.preferredWidth = iconSize;
            }
            if (!Mathf.Approximately(view.IconLayout.preferredHeight, iconSize))
            {
                view.IconLayout.preferredHeight = iconSize;
            }
            if (!Mathf.Approximately(view.IconLayout.minWidth, iconSize))
            {
                view.IconLayout.minWidth = iconSize;
            }
            if (!Mathf.Approximately(view.IconLayout.minHeight, iconSize))
            {
                view.IconLayout.minHeight = iconSize;
            }
            if (!Mathf.Approximately(view.IconLayout.flexibleWidth, 0f))
            {
                view.IconLayout.flexibleWidth = 0f;
            }
            if (!Mathf.Approximately(view.IconLayout.flexibleHeight, 0f))
            {
                view.IconLayout.flexibleHeight = 0f;
            }

            float maxTextWidth = Mathf.Max(220f, 400f - iconSize - 12f);
            if (view.TextLayout != null)
            {
                // For right alignment the measured width set below is kept.
                if (!IsRightAligned() && !Mathf.Approximately(view.TextLayout.preferredWidth, maxTextWidth))
                {
                    view.TextLayout.preferredWidth = maxTextWidth;
                }
                float rowHeight = Mathf.Max(32f, iconSize);
                if (!Mathf.Approximately(view.TextLayout.preferredHeight, rowHeight))
                {
                    view.TextLayout.preferredHeight = rowHeight;
                }
            }

            float fontSize = WiresNotificationOverhaulPlugin.NotificationsFontSize.Value;
            if (!Mathf.Approximately(view.Text.fontSize, fontSize))
            {
                view.Text.fontSize = fontSize;
            }
            Color notificationColor = WiresNotificationOverhaulPlugin.NotificationTextColor.Value;
            // Color priority: the configured text color, then the HUD's center text color for
            // forced or preserved center notices, and finally the fixed repair color, which
            // overrides both.
            if (notice.IsCenter)
            {
                if (notice.ForceCenterColor || WiresNotificationOverhaulPlugin.PreserveCenterMessageColor.Value == WiresNotificationOverhaulPlugin.Toggle.On)
                {
                    if (_hud != null && _hud.m_messageCenterText != null)
                    {
                        notificationColor = _hud.m_messageCenterText.color;
                    }
                }
            }
            // Repair messages use a fixed gold status color.
            if (notice.IsRepair)
            {
                notificationColor = new Color(231f / 255f, 199f / 255f, 69f / 255f, 1f); // #E7C745
            }

            if (view.Text.color != notificationColor)
            {
                view.Text.color = notificationColor;
            }
            // NoWrap keeps every notice on one line inside its row.
            view.Text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            // Food stats and other colored runs rely on <color> tags.
            view.Text.richText = true;
            bool compactMode = WiresNotificationOverhaulPlugin.CompactMode.Value == WiresNotificationOverhaulPlugin.Toggle.On;

            if (notice.UnlockCategory != null)
            {
                view.Text.text = notice.Text;
            }
            else if (notice.IsFoodStats)
            {
                // Only positive stats are shown, each in its own color and separated by two
                // spaces. Health 35 with stamina 12.5 gives "+35" and "+12.5", and a zero eitr is
                // left out.
                string text = "";
                if (notice.FoodHealth > 0f)
                {
                    text += "<color=#D95056>+" + notice.FoodHealth.ToString("0.##", CultureInfo.CurrentCulture) + "</color>";
                }
                if (notice.FoodStamina > 0f)
                {
                    text += (text.Length > 0 ? "  " : "") + "<color=#E7C745>+" + notice.FoodStamina.ToString("0.##", CultureInfo.CurrentCulture) + "</color>";
                }
                if (notice.FoodEitr > 0f)
                {
                    text += (text.Length > 0 ? "  " : "") + "<color=#B879E2>+" + notice.FoodEitr.ToString("0.##", CultureInfo.CurrentCulture) + "</color>";
                }
                view.Text.text = text;
            }
            else if (notice.IsXp)
            {
                // Percent mode needs only known progress and a positive requirement; the
                // current/required form also needs the custom XP option; otherwise the gained
                // amount is shown, as "+1.5xp". The numbers follow the current culture.
                bool customXp = WiresNotificationOverhaulPlugin.XpProgressNotifications.Value == WiresNotificationOverhaulPlugin.Toggle.On;
                bool hasProgress = customXp && notice.HasXpProgress;
                bool percentMode = WiresNotificationOverhaulPlugin.XpProgressPercent.Value == WiresNotificationOverhaulPlugin.Toggle.On;

                string progressText;
                if (percentMode && notice.HasXpProgress && notice.RequiredXp > 0f)
                {
                    progressText = Percent(notice.CurrentXp, notice.RequiredXp);
                }
                else if (customXp && hasProgress)
                {
                    progressText = string.Format(
                        "{0:0.##}/{1:0.##}xp",
                        notice.CurrentXp,
                        notice.RequiredXp);
                }
                else
                {
                    progressText = string.Format("+{0:0.##}xp", notice.XpAmount);
                }

                // Compact mode drops the skill name and keeps only the progress part.
                view.Text.text = compactMode
                    ? progressText
                    : notice.Text + " " + progressText;
            }
            else
            {
                // A compact override wins in compact mode. Otherwise CompactFormat.Text builds the
                // line, with the looked-up selection color for fortified levels, the fallback
                // color for all other kinds, and whether an icon is shown.
                view.Text.text = compactMode && !string.IsNullOrWhiteSpace(notice.CompactOverride)
                    ? notice.CompactOverride
                    : CompactFormat.Text(
                        notice.Kind, notice.Original, notice.Text, notice.Amount, compactMode,
                        notice.Kind == CompactFormat.Kind.FortifiedLevel ? SelectionBlue() : FallbackSelectionBlue,
                        hasIcon);
            }

            // Measuring text is costly, so cache the result by the text and
            // icon size and measure again only when either changes.
            if (IsRightAligned())
            {
                // For right alignment the text box shrinks to its measured width plus 4, clamped
                // to between 24 and the full text width, so the text sits right beside the icon.
                string textKey = view.Text.text;
                if (!string.Equals(view.LastMeasuredText, textKey, StringComparison.Ordinal) ||
                    !Mathf.Approximately(view.LastMeasuredIconSize, iconSize))
                {
                    view.LastMeasuredText = textKey;
                    view.LastMeasuredIconSize = iconSize;
                    float preferredWidth = view.Text.GetPreferredValues(textKey).x;
                    if (view.TextLayout != null)
                    {
                        view.TextLayout.preferredWidth = Mathf.Clamp(preferredWidth + 4f, 24f, maxTextWidth);
                    }
                }
            }
            else if (view.LastMeasuredText != null)
            {
                // After switching back to left alignment the full width is restored once and the
                // cache is cleared, so later redraws skip this branch.
                view.LastMeasuredText = null;
                view.LastMeasuredIconSize = -1f;
                if (view.TextLayout != null)
                {
                    view.TextLayout.preferredWidth = maxTextWidth;
                }
            }
        }

        /// <summary>
        /// Compared against each row's RenderedAppearanceRevision; only UpdateEntryLayout
        /// increments it.
        /// </summary>
        private static int _appearanceRevision;
        /// <summary>
        /// Next unscaled times at which the crosshair and edge measurements may be taken again.
        /// Zero forces a fresh sample.
        /// </summary>
        private static float _nextCrosshairSampleTime;
        private static float _nextEdgePaddingSampleTime;

        private const string FallbackSelectionBlue = "#79B9F0";
        /// <summary>
        /// Once a scan has run with the inventory present, the result is kept permanently, fallback
        /// included. The 8 s retry applies only while the inventory instance is missing.
        /// </summary>
        private static string _selectedBlue;
        private static float _nextSelectionColorLookup;

        /// <summary>The game's selection blue, read from a native inventory element's
        /// own highlight color. Re-probed periodically, falling back until found.</summary>
        private static string SelectionBlue()
        {
            if (_selectedBlue != null)
            {
                return _selectedBlue;
            }

            // Retry the lookup only every few seconds rather than on each
            // notification.
            if (Time.unscaledTime < _nextSelectionColorLookup)
            {
                return FallbackSelectionBlue;
            }
            _nextSelectionColorLookup = Time.unscaledTime + 8f;

            InventoryGui inventory = InventoryGui.instance;
            if (inventory == null)
            {
                return FallbackSelectionBlue;
            }

            // The fallback is stored before scanning, so a scan that finds no bluish element
            // leaves the fallback cached.
            _selectedBlue = FallbackSelectionBlue;
            foreach (InventoryElement element in inventory.GetComponentsInChildren<InventoryElement>(true))
            {
                if (element == null)
                {
                    continue;
                }

                Color color = element.HighlightOriginalColor;
                // A color counts as the selection blue when blue exceeds red by more than 0.08, is
                // at least green and has alpha above 0.25. (0.2, 0.5, 0.9, 1) passes and a neutral
                // grey fails.
                if (color.b > color.r + 0.08f && color.b >= color.g && color.a > 0.25f)
                {
                    // Alpha is dropped and a "#" is prepended so the value can be used in a
                    // rich-text color tag.
                    _selectedBlue = "#" + ColorUtility.ToHtmlStringRGB(color);
                    return _selectedBlue;
                }

                if (element.m_selected != null)
                {
                    Image image = element.m_selected.GetComponent<Image>();
                    if (image != null)
                    {
                        color = image.color;
                        if (color.b > color.r + 0.08f && color.b >= color.g && color.a > 0.25f)
                        {
                            _selectedBlue = "#" + ColorUtility.ToHtmlStringRGB(color);
                            return _selectedBlue;
                        }
                    }
                }
            }

            return FallbackSelectionBlue;
        }

        /// <summary>
        /// Cached transform of the quick access bar found by name under the HUD root; cleared on
        /// every HUD reset.
        /// </summary>
        private static RectTransform _azuQuickbarRect;

        /// <summary>Distance the quickbar stack must rise to clear Azu's quickbar,
        /// or 0 when it is absent or not in use.</summary>
        private static float GetAzuQuickbarOffset()
        {
            if (_azuQuickbarRect == null)
            {
                Hud hud = Hud.instance;
                if (hud == null || hud.m_rootObject == null)
                {
                    return 0f;
                }
                // The bar is looked up as a direct child by name, and the cache is filled only
                // once it is found, so the search repeats on each call until it appears.
                Transform t = hud.m_rootObject.transform.Find("AzuEPI_QuickAccessBar");
                if (t == null)
                {
                    return 0f;
                }
                _azuQuickbarRect = t.GetComponent<RectTransform>();
            }

            if (_azuQuickbarRect == null ||
                !_azuQuickbarRect.gameObject.activeInHierarchy ||
                _azuQuickbarRect.childCount == 0)
            {
                return 0f;
            }

            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_azuQuickbarRect);
            float barHeight = Mathf.Max(_azuQuickbarRect.rect.height, bounds.size.y);
            // Height times the absolute vertical scale plus an 8-unit margin: a 60-high bar at
            // scale 1 gives 68.
            return Mathf.Max(0f, barHeight * Mathf.Abs(_azuQuickbarRect.localScale.y) + 8f);
        }

        /// <summary>
        /// Panel-local position used until a crosshair sample succeeds, and kept whenever one
        /// cannot be taken.
        /// </summary>
        private static Vector2 _cachedCrosshairPosition = new Vector2(-85f, 10f);

        /// <summary>
        /// Samples at most every 0.4 s. The x value is the crosshair's left edge relative to the
        /// parent's center, minus the gap and the icon size: a left edge at −10 with a gap of 78
        /// and an icon of 32 gives −120. The y value follows the stagger bar when it is usable,
        /// otherwise the crosshair.
        /// </summary>
        private static Vector2 NearCrosshairPosition(RectTransform parentRect)
        {
            // Convert the native crosshair's bounds into panel-local
            // coordinates, sampled periodically and reused in between.
            if (parentRect == null)
            {
                return _cachedCrosshairPosition;
            }
            if (Time.unscaledTime < _nextCrosshairSampleTime)
            {
                return _cachedCrosshairPosition;
            }
            _nextCrosshairSampleTime = Time.unscaledTime + 0.4f;

            Hud hud = Hud.instance;
            if (hud == null || hud.m_crosshair == null)
            {
                return _cachedCrosshairPosition;
            }

            RectTransform crosshairRect = hud.m_crosshair.rectTransform;
            // When the stagger element has degenerate bounds, fall back to
            // its animator's bounds; ignore degenerate bounds.
            RectTransform staggerRect = hud.m_staggerProgress != null
                ? hud.m_staggerProgress.GetComponent<RectTransform>()
                : null;
            // When there is no stagger progress element, the animator's transform is measured
            // instead.
            if (staggerRect == null && hud.m_staggerAnimator != null)
            {
                staggerRect = hud.m_staggerAnimator.GetComponent<RectTransform>();
            }
            Bounds crosshairBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentRect, crosshairRect);
            Vector2 center = parentRect.rect.center;
            float gap = 78f;
            float anchorY = crosshairBounds.center.y - center.y;
            if (staggerRect != null)
            {
                Bounds staggerBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentRect, staggerRect);
                // Bounds under 4 wide or 2 high are treated as degenerate and replaced by the
                // animator root's bounds when available.
                if (staggerBounds.size.x < 4f || staggerBounds.size.y < 2f)
                {
                    RectTransform rootRect = hud.m_staggerAnimator != null
                        ? hud.m_staggerAnimator.GetComponent<RectTransform>()
                        : null;
                    if (rootRect != null)
                    {
                        staggerBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentRect, rootRect);
                    }
                }

                if (staggerBounds.size.x >= 4f && staggerBounds.size.y >= 2f)
                {
                    // Use the stagger bar as the vertical anchor and its
                    // distance from the crosshair as the gap.
                    anchorY = staggerBounds.center.y - center.y;
                    float openGap = -1f;
                    // A gap is taken only when the stagger bar lies wholly to one side of the
                    // crosshair, and it is kept only between 6 and 420; otherwise the default of
                    // 78 stays.
                    if (staggerBounds.min.x >= crosshairBounds.max.x)
                    {
                        openGap = staggerBounds.min.x - crosshairBounds.max.x; // right side
                    }
                    else if (staggerBounds.max.x <= crosshairBounds.min.x)
                    {
                        openGap = crosshairBounds.min.x - staggerBounds.max.x; // left side
                    }

                    if (openGap >= 6f && openGap <= 420f)
                    {
                        gap = openGap;
                    }
                }
            }

            float iconSize = Mathf.Max(0f, WiresNotificationOverhaulPlugin.IconSize.Value);
            _cachedCrosshairPosition = new Vector2(crosshairBounds.min.x - center.x - gap - iconSize, anchorY);
            return _cachedCrosshairPosition;
        }

        private static Vector2 _cachedBottomRightPadding = new Vector2(36f, 36f);

        /// <summary>
        /// Measures how far the health bar sits from the parent's lower-left corner and reuses that
        /// inset for the bottom-right corner. Sampled at most every 0.4 s; a health bar 40 in and
        /// 30 up gives (40, 30).
        /// </summary>
        private static Vector2 BottomRightPadding(RectTransform parentRect)
        {
            // Derive the edge inset from the health bar's distance to the
            // screen corner.
            if (parentRect == null)
            {
                return _cachedBottomRightPadding;
            }
            if (Time.unscaledTime < _nextEdgePaddingSampleTime)
            {
                return _cachedBottomRightPadding;
            }
            _nextEdgePaddingSampleTime = Time.unscaledTime + 0.4f;

            Hud hud = Hud.instance;
            if (hud == null || hud.m_healthBarRoot == null)
            {
                return _cachedBottomRightPadding;
            }

            Bounds healthBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parentRect, hud.m_healthBarRoot);
            Rect parent = parentRect.rect;
            float padding = healthBounds.min.x - parent.xMin;
            float bottomPadding = healthBounds.min.y - parent.yMin;
            // Cache only plausible game-UI insets.
            if (padding >= 12f && padding <= 180f && bottomPadding >= 12f && bottomPadding <= 180f)
            {
                _cachedBottomRightPadding = new Vector2(padding, bottomPadding);
            }
            return _cachedBottomRightPadding;
        }

        /// <summary>
        /// Default returns fixed coordinates. The other presets clear their sample timer so the
        /// value reflects the current layout. Bottom-right returns (−(inset + icon), inset): with
        /// an inset of 36 and an icon of 32 this is (−68, 36).
        /// </summary>
        internal static Vector2 GetPresetCoordinates(WiresNotificationOverhaulPlugin.PositionPreset preset)
        {
            // The default preset uses the native message coordinates
            // (40, -160), while the other presets derive theirs from the
            // screen edge or the crosshair.
            if (preset == WiresNotificationOverhaulPlugin.PositionPreset.Default)
            {
                return new Vector2(40f, -160f);
            }

            // Prefers the HUD the panel was built for and falls back to the current instance.
            MessageHud messageHud = _hud != null ? _hud : MessageHud.instance;
            RectTransform parentRect = null;
            if (messageHud != null && messageHud.m_messageText != null &&
                messageHud.m_messageText.canvas != null && messageHud.m_messageText.canvas.rootCanvas != null)
            {
                parentRect = messageHud.m_messageText.canvas.rootCanvas.GetComponent<RectTransform>();
            }

            if (preset == WiresNotificationOverhaulPlugin.PositionPreset.NearCrosshair)
            {
                _nextCrosshairSampleTime = 0f;
                return NearCrosshairPosition(parentRect);
            }

            _nextEdgePaddingSampleTime = 0f;
            Vector2 corner = BottomRightPadding(parentRect);
            float iconSize = Mathf.Max(0f, WiresNotificationOverhaulPlugin.IconSize.Value);
            return new Vector2(-corner.x - iconSize, corner.y);
        }

        /// <summary>
        /// Reparents the panel for the chosen preset, then applies that preset's anchor and pivot
        /// with the configured position as the offset, so the same setting means different screen
        /// spots under different presets. Each property is written only when it differs, to avoid
        /// dirtying layout every frame.
        /// </summary>
        internal static void UpdatePanelPosition()
        {
            if (_panel == null)
            {
                return;
            }

            RectTransform rect = _panel.GetComponent<RectTransform>();
            if (rect == null)
            {
                return;
            }

            WiresNotificationOverhaulPlugin.PositionPreset selectedPreset =
                WiresNotificationOverhaulPlugin.Placement.Value;
            bool staysUnderMessageHud = selectedPreset == WiresNotificationOverhaulPlugin.PositionPreset.Default;
            Transform targetParent = _hud != null ? _hud.transform : rect.parent;

            // The default preset stays under the message HUD; the other
            // presets attach to the root canvas.
            if (!staysUnderMessageHud && _hud != null && _hud.m_messageText != null &&
                _hud.m_messageText.canvas != null && _hud.m_messageText.canvas.rootCanvas != null)
            {
                targetParent = _hud.m_messageText.canvas.rootCanvas.transform;
            }

            // A new parent can mean a new canvas, so both measurement samples are invalidated and
            // the sorting order is recomputed.
            if (targetParent != null && rect.parent != targetParent)
            {
                rect.SetParent(targetParent, false);
                _nextCrosshairSampleTime = 0f;
                _nextEdgePaddingSampleTime = 0f;
                KeepBehindInventoryPanels();
            }

            Vector2 anchor;
            Vector2 pivot;
            switch (selectedPreset)
            {
                case WiresNotificationOverhaulPlugin.PositionPreset.NearCrosshair:
                    anchor = new Vector2(0.5f, 0.5f);
                    pivot = new Vector2(1f, 0.5f);
                    break;
                case WiresNotificationOverhaulPlugin.PositionPreset.BottomRight:
                    anchor = new Vector2(1f, 0f);
                    pivot = new Vector2(1f, 0f);
                    break;
                default:
                    anchor = new Vector2(0f, 1f);
                    pivot = new Vector2(0f, 1f);
                    break;
            }

            Vector2 configured = WiresNotificationOverhaulPlugin.NotificationsPosition.Value;
            if (rect.anchorMin != anchor)
            {
                rect.anchorMin = anchor;
            }
            if (rect.anchorMax != anchor)
            {
                rect.anchorMax = anchor;
            }
            if (rect.pivot != pivot)
            {
                rect.pivot = pivot;
            }
            if (rect.anchoredPosition != configured)
            {
                rect.anchoredPosition = configured;
            }

            // Keep the stack alignment consistent with the configured text
            // alignment so it doesn't look weird next to the screen edge.
            VerticalLayoutGroup layoutGroup = _panel.GetComponent<VerticalLayoutGroup>();
            if (layoutGroup != null)
            {
                // Stacks against the bottom for the bottom-right preset and the top otherwise, on
                // the side that matches the text alignment.
                TextAnchor childAlignment = selectedPreset == WiresNotificationOverhaulPlugin.PositionPreset.BottomRight
                    ? (IsRightAligned() ? TextAnchor.LowerRight : TextAnchor.LowerLeft)
                    : (IsRightAligned() ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
                if (layoutGroup.childAlignment != childAlignment)
                {
                    layoutGroup.childAlignment = childAlignment;
                }
            }
        }

        private static void HidePanel()
        {
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        /// <summary>
        /// Drops every notice and hides the rows and panel, keeping the pool and panel objects for
        /// reuse.
        /// </summary>
        internal static void ClearNotifications()
        {
            ActiveNotifications.Clear();
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Root != null && Entries[i].Root.activeSelf)
                {
                    Entries[i].Root.SetActive(false);
                }
            }
            HidePanel();
        }

        /// <summary>
        /// Runs only for the HUD the panel belongs to. References, pool, notices and caches are
        /// forgotten without destroying any objects.
        /// </summary>
        internal static void OnHudDestroyed(MessageHud hud)
        {
            if (_hud != hud)
            {
                return;
            }

            _hud = null;
            _panel = null;
            _panelGroup = null;
            _panelCanvas = null;
            _inventoryWasVisible = false;
            _azuQuickbarRect = null;
            _nextCrosshairSampleTime = 0f;
            _cachedCrosshairPosition = new Vector2(-85f, 10f);
            _nextEdgePaddingSampleTime = 0f;
            _cachedBottomRightPadding = new Vector2(36f, 36f);
            Entries.Clear();
            ActiveNotifications.Clear();
        }

        /// <summary>
        /// Hides everything, destroys the panel and forgets the HUD, pool and quickbar cache.
        /// Unlike a HUD reset, the crosshair and edge samples keep their cached values.
        /// </summary>
        internal static void Shutdown()
        {
            ClearNotifications();
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
            }

            _hud = null;
            _panel = null;
            _panelGroup = null;
            _panelCanvas = null;
            _inventoryWasVisible = false;
            _azuQuickbarRect = null;
            Entries.Clear();
        }
    }
}
