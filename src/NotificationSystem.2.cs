/*
 * Replaces the game's top-left messages, and optionally its center messages, with a stacked panel
 * of icon-and-text rows that merge repeats and fade out together. Incoming messages, grouped
 * unlocks, potion endings and skill XP each either create a Notice in ActiveNotifications or
 * update one, bumping its Revision and resetting the shared fade timer. Tick takes the HUD and a
 * frame delta; it lazily builds the panel, positions it, maps notices onto reusable EntryView rows
 * and drives the fade, then clears everything once the configured duration passes. All state is
 * static and bound to one MessageHud, and switching to another HUD rebuilds the panel and drops
 * queued notices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WiresNotificationOverhaul
{
    /// <summary>
    /// All members are static, so there is one panel and one notice list, bound to whichever
    /// MessageHud EnsurePanel last saw.
    /// </summary>
    internal static class NotificationSystem
    {
        /// <summary>
        /// One logical notification. Each creating method sets at most one of UnlockCategory,
        /// IsFoodStats or IsXp, and that marker selects how UpdateEntry renders the notice; plain
        /// messages and potion notices set none of them.
        /// </summary>
        private sealed class Notice
        {
            /// <summary>
            /// Localized display text. FindExisting merges plain messages by comparing this value,
            /// and unlock notices rebuild it on every new unlock.
            /// </summary>
            internal string Text;
            /// <summary>
            /// Unlocalized input text, handed to CompactFormat alongside Text when the row is
            /// drawn.
            /// </summary>
            internal string Original;
            /// <summary>
            /// Replacement text, used only in compact mode and only when not blank; it is set for
            /// repairs and for generic messages that StatusMessageFormatter resolves.
            /// </summary>
            internal string CompactOverride;
            internal CompactFormat.Kind Kind;
            internal Sprite Icon;
            internal string UnlockCategory;
            internal List<Sprite> UnlockIcons;
            /// <summary>
            /// Position in UnlockIcons of the sprite being shown. RefreshEntries advances it every
            /// half second once two or more icons exist, wrapping with modulo.
            /// </summary>
            internal int UnlockIconIndex;
            /// <summary>
            /// Unscaled time at which the next icon swap is due.
            /// </summary>
            internal float NextUnlockIconTime;
            /// <summary>
            /// Accumulated count of merged plain messages, or the number of unlocks in a category.
            /// </summary>
            internal int Amount;
            internal bool IsXp;
            internal bool IsCenter;
            /// <summary>
            /// Makes a center notice take the HUD center-text color even when
            /// PreserveCenterMessageColor is off.
            /// </summary>
            internal bool ForceCenterColor;
            internal bool IsFoodStats;
            /// <summary>
            /// Running totals, summed across every food message merged into this notice while it
            /// stays active.
            /// </summary>
            internal float FoodHealth;
            internal float FoodStamina;
            internal float FoodEitr;
            internal Skills.SkillType SkillType;
            /// <summary>
            /// XP gained, summed across merges; CurrentXp, RequiredXp and HasXpProgress are
            /// overwritten by the latest report instead of being summed.
            /// </summary>
            internal float XpAmount;
            internal float CurrentXp;
            internal float RequiredXp;
            internal bool HasXpProgress;
            /// <summary>
            /// Incremented on every change. An EntryView compares it with RenderedRevision to skip
            /// redrawing a row whose notice has not changed.
            /// </summary>
            internal int Revision;
        }

        /// <summary>
        /// Reusable UI row made of a horizontal layout that holds an icon Image and a cloned TMP
        /// text. Each refresh matches rows to notices by position, not by identity.
        /// </summary>
        private sealed class EntryView
        {
            internal GameObject Root;
            internal Image Icon;
            internal LayoutElement IconLayout;
            internal LayoutElement TextLayout;
            internal TMP_Text Text;
            /// <summary>
            /// Text and icon size last used to measure width under right alignment. Null and -1
            /// mean nothing has been measured yet, so the next right-aligned update measures again.
            /// </summary>
            internal string LastMeasuredText;
            internal float LastMeasuredIconSize = -1f;
            internal Notice RenderedNotice;
            /// <summary>
            /// The notice, revision and global appearance revision this row last drew. The starting
            /// value of -1 makes the first comparison in RefreshEntries call UpdateEntry.
            /// </summary>
            internal int RenderedRevision = -1;
            internal int RenderedAppearanceRevision = -1;

            /// <summary>
            /// Becomes false once Unity has destroyed the row or one of its required children,
            /// because destroyed UnityEngine.Object references compare equal to null;
            /// RefreshEntries drops such rows.
            /// </summary>
            internal bool IsAlive => Root != null && Icon != null && IconLayout != null && Text != null;
        }

        /// <summary>
        /// Length of the fade at the end of the display duration in seconds; Tick also uses it as
        /// the rate for MoveTowards.
        /// </summary>
        private const float FadeDuration = 1f;

        private static MessageHud _hud;
        private static GameObject _panel;
        private static CanvasGroup _panelGroup;
        private static Canvas _panelCanvas;
        /// <summary>
        /// Last seen inventory visibility. Tick recomputes the panel's sorting order only when this
        /// value flips.
        /// </summary>
        private static bool _inventoryWasVisible;
        private static RectTransform _azuQuickbarRect;
        /// <summary>
        /// Fallback panel offset for the near-crosshair preset. It is returned until a sample of
        /// the HUD succeeds and is restored whenever the HUD state resets.
        /// </summary>
        private static Vector2 _cachedCrosshairPosition = new Vector2(-85f, 10f);
        /// <summary>
        /// Fallback edge padding for the bottom-right preset, kept until a valid health-bar sample
        /// replaces it.
        /// </summary>
        private static Vector2 _cachedBottomRightPadding = new Vector2(36f, 36f);
        /// <summary>
        /// Notices in arrival order. The First node is the oldest and is the one evicted when the
        /// configured maximum is reached.
        /// </summary>
        private static readonly LinkedList<Notice> ActiveNotifications = new LinkedList<Notice>();
        /// <summary>
        /// Pool of row views. Index i shows the i-th notice that RefreshEntries visits; rows beyond
        /// the visible count are deactivated, not destroyed.
        /// </summary>
        private static readonly List<EntryView> Entries = new List<EntryView>();
        /// <summary>
        /// Seconds since the last notice was added or updated. Every producer resets it, so any new
        /// activity restarts the display time of the whole panel.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// Each food regex captures the number after a plus sign, with an optional dot or comma
        /// decimal part, when it is followed by whitespace and a food stat token. For example,
        /// '+12,5 $item_food_health' captures '12,5'.
        /// </summary>
        private static readonly Regex FoodHealthRegex = new Regex(@"\+([0-9]+(?:[\.,][0-9]+)?)\s+\$item_food_health", RegexOptions.Compiled);
        private static readonly Regex FoodStaminaRegex = new Regex(@"\+([0-9]+(?:[\.,][0-9]+)?)\s+\$item_food_stamina", RegexOptions.Compiled);
        private static readonly Regex FoodEitrRegex = new Regex(@"\+([0-9]+(?:[\.,][0-9]+)?)\s+\$item_food_eitr", RegexOptions.Compiled);
        /// <summary>
        /// Bumped by UpdateEntryLayout. A mismatch with a row's RenderedAppearanceRevision forces
        /// that row to redraw even if its notice is unchanged.
        /// </summary>
        private static int _appearanceRevision;
        /// <summary>
        /// Unscaled times before which the crosshair and edge-padding samplers return their cached
        /// values, which limits each to one sample every 0.4 seconds.
        /// </summary>
        private static float _nextCrosshairSampleTime;
        private static float _nextEdgePaddingSampleTime;
        /// <summary>
        /// Cached hex color of the inventory selection highlight once found; null means it has not
        /// been found yet.
        /// </summary>
        private static string _selectedBlue;
        /// <summary>
        /// Earliest unscaled time for the next scan of inventory elements, used while no blue has
        /// been found.
        /// </summary>
        private static float _nextSelectionColorLookup;
        private const string FallbackSelectionBlue = "#79B9F0";

        private static bool IsRightAligned() =>
            WiresNotificationOverhaulPlugin.NotificationAlignment.Value ==
            WiresNotificationOverhaulPlugin.TextAlignment.Right;

        /// <summary>
        /// Takes a HUD message and decides whether the panel handles it. It returns false for types
        /// other than Center and TopLeft, for Center when moving center messages is off, for
        /// incomplete messages in pickup-only mode, and when no panel can be built. Otherwise it
        /// returns true, including when the message is dropped because the HUD is hidden or unlock
        /// capture takes it. Food stat messages fold into one notice; other messages merge into an
        /// active notice with the same localized text and center flag by adding amounts.
        /// </summary>
        internal static bool TryHandleMessage(
            MessageHud hud,
            MessageHud.MessageType type,
            string text,
            int amount,
            Sprite icon,
            bool showDespiteHiddenHud,
            bool isRepair = false)
        {
            bool center = type == MessageHud.MessageType.Center;
            bool topLeft = type == MessageHud.MessageType.TopLeft;
            if (!center && !topLeft)
            {
                return false;
            }
            if (center && WiresNotificationOverhaulPlugin.MoveCenterNotifications.Value !=
                WiresNotificationOverhaulPlugin.Toggle.On)
            {
                return false;
            }
            // The hidden-HUD check runs before the pickup filter and before panel creation, so a
            // suppressed message is swallowed here instead of being returned as unhandled.
            if (Hud.IsUserHidden() && !showDespiteHiddenHud)
            {
                return true;
            }
            // Pickup-only mode returns false for any message that lacks text, an icon or an amount
            // of at least 1.
            if (WiresNotificationOverhaulPlugin.PickupNotificationsOnly.Value ==
                    WiresNotificationOverhaulPlugin.Toggle.On &&
                (string.IsNullOrWhiteSpace(text) || icon == null || amount < 1))
            {
                return false;
            }
            if (!EnsurePanel(hud))
            {
                return false;
            }

            // Food stats are recognized only in center messages, and all of them add into a single
            // notice instead of one per food. For example, messages of +20 and +15 health give one
            // row showing +35.
            if (center && TryParseFoodStats(
                text, out float health, out float stamina, out float eitr))
            {
                Notice foodStats = FindFoodStats();
                if (foodStats == null)
                {
                    // At capacity the oldest notice is removed before the new one is appended,
                    // which keeps the count at the maximum.
                    if (ActiveNotifications.Count >=
                        WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
                    {
                        ActiveNotifications.RemoveFirst();
                    }
                    foodStats = new Notice
                    {
                        IsCenter = true,
                        ForceCenterColor = true,
                        IsFoodStats = true
                    };
                    ActiveNotifications.AddLast(foodStats);
                }
                foodStats.FoodHealth += health;
                foodStats.FoodStamina += stamina;
                foodStats.FoodEitr += eitr;
                foodStats.Revision++;
                // Resetting the timer and forcing alpha to 1 shows the update at once, skipping
                // the gradual rise that Tick would otherwise apply.
                _timer = 0f;
                if (_panelGroup != null)
                {
                    _panelGroup.alpha = 1f;
                }
                return true;
            }

            // Without localization the raw text is used both for display and for matching.
            string localizedText = Localization.instance != null
                ? Localization.instance.Localize(text) : text;
            CompactFormat.Kind kind = CompactFormat.Detect(text, localizedText);
            // With unlock capture enabled, single unlock messages are swallowed here;
            // TryShowGroupedUnlock is the path that builds unlock notices.
            if (UnlockCapture.Enabled && kind == CompactFormat.Kind.NewUnlocks)
            {
                return true;
            }
            // Fortified-level messages are also appended to the HUD's message log in their
            // formatted form, and entries are trimmed from the front until the log fits
            // m_maxLogMessages. The notice itself is still created below.
            if (kind == CompactFormat.Kind.FortifiedLevel)
            {
                List<string> log = hud.GetLog();
                if (log != null)
                {
                    log.Add(CompactFormat.Text(
                        CompactFormat.Kind.FortifiedLevel, text, localizedText, amount,
                        false, SelectionBlue()));
                    while (log.Count > hud.m_maxLogMessages)
                    {
                        log.RemoveAt(0);
                    }
                }
            }
            // Merging keys on localized text and the center flag. For example, the same pickup
            // shown with 3 and then 2 gives one notice with Amount 5.
            Notice existing = FindExisting(localizedText, center);
            if (existing != null)
            {
                existing.Amount += amount;
                existing.Revision++;
            }
            else
            {
                if (ActiveNotifications.Count >=
                    WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
                {
                    ActiveNotifications.RemoveFirst();
                }
                string compactOverride = null;
                Sprite fallbackIcon = null;
                // Repairs get a fixed compact word in English and keep the localized text in other
                // languages.
                if (isRepair)
                {
                    compactOverride = CompactLocalization.IsEnglish ? "repaired" : localizedText;
                }
                else if (kind == CompactFormat.Kind.Generic)
                {
                    // StatusMessageFormatter may supply a compact replacement and also an icon to
                    // use when the caller passed none.
                    StatusMessageFormatter.TryResolve(
                        text, localizedText, out compactOverride, out fallbackIcon);
                    // When the caller passed no icon and the compact text is 'Dry', the resolved
                    // fallback icon is discarded, so ContextIcons.Choose receives null.
                    if (icon == null &&
                        string.Equals(compactOverride, "Dry", StringComparison.OrdinalIgnoreCase))
                    {
                        fallbackIcon = null;
                    }
                }
                // The caller's icon takes precedence over the fallback. ContextIcons.Choose is
                // passed the compact text when there is one and the localized text otherwise.
                ActiveNotifications.AddLast(new Notice
                {
                    Text = localizedText,
                    Original = text,
                    CompactOverride = compactOverride,
                    Kind = kind,
                    Icon = ContextIcons.Choose(
                        text, localizedText, compactOverride ?? localizedText,
                        icon != null ? icon : fallbackIcon),
                    Amount = amount,
                    IsCenter = center
                });
            }
            _timer = 0f;
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 1f;
            }
            return true;
        }

        /// <summary>
        /// Counts unlocks per category in one notice, rebuilding its text on every call. It returns
        /// false only when there is no HUD, the HUD is hidden or the panel cannot be made. A blank
        /// category is replaced by CompactLocalization.NativeToken for the discoveries log token.
        /// The first icon shows at once, and from the second icon on RefreshEntries rotates through
        /// them.
        /// </summary>
        internal static bool TryShowGroupedUnlock(
            MessageHud hud,
            string category,
            Sprite icon)
        {
            if (hud == null || Hud.IsUserHidden() || !EnsurePanel(hud))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(category))
            {
                category = CompactLocalization.NativeToken(
                    "$inventory_logs_new", "Discoveries");
            }

            // Matches the exact category string, so each category keeps a single row while it is
            // active.
            Notice existing = null;
            for (LinkedListNode<Notice> node = ActiveNotifications.First;
                 node != null; node = node.Next)
            {
                if (node.Value.UnlockCategory == category)
                {
                    existing = node.Value;
                    break;
                }
            }
            if (existing == null)
            {
                if (ActiveNotifications.Count >=
                    WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
                {
                    ActiveNotifications.RemoveFirst();
                }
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
            existing.Amount++;
            // English text pluralizes on the count; for example, Amount 3 in category 'Tools'
            // gives '3 new unlocks (Tools)'. Other languages put the native token in place of the
            // noun.
            string noun = CompactLocalization.IsEnglish
                ? existing.Amount == 1 ? "new unlock" : "new unlocks"
                : CompactLocalization.NativeToken(
                    "$inventory_logs_new", category);
            existing.Text = existing.Amount + " " + noun + " (" + category + ")";
            existing.Original = existing.Text;
            if (icon != null)
            {
                existing.UnlockIcons.Add(icon);
                if (existing.UnlockIcons.Count == 1)
                {
                    existing.Icon = icon;
                }
                // Adding the second icon starts the half-second rotation timer. Until then
                // NextUnlockIconTime stays 0 and has no effect, because rotation needs more than
                // one icon.
                if (existing.UnlockIcons.Count == 2)
                {
                    existing.NextUnlockIconTime = Time.unscaledTime + 0.5f;
                }
            }
            existing.Revision++;
            _timer = 0f;
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 1f;
            }
            return true;
        }

        /// <summary>
        /// Reports that a potion effect has ended or is available again. When center messages are
        /// not being moved, it hands a center message to the HUD instead. Otherwise it appends a
        /// center-colored notice that is never merged with others. Non-English text is a plus or
        /// minus sign followed by the localized item name.
        /// </summary>
        internal static void ShowPotionEffectEnded(
            string itemNameToken,
            Sprite icon,
            bool available)
        {
            if (MessageHud.instance == null || Hud.IsUserHidden())
            {
                return;
            }
            string itemName = Localization.instance != null
                ? Localization.instance.Localize(itemNameToken) : itemNameToken;
            string text;
            if (CompactLocalization.IsEnglish)
            {
                // A blank localized name falls back to a generic English phrase; for example,
                // available with no name gives 'Potion available'.
                text = string.IsNullOrWhiteSpace(itemName)
                    ? (available ? "Potion available" : "Potion expired")
                    : itemName + (available ? " available" : " expired");
            }
            else
            {
                text = (available ? "+ " : "- ") + itemName;
            }

            if (WiresNotificationOverhaulPlugin.MoveCenterNotifications.Value !=
                WiresNotificationOverhaulPlugin.Toggle.On)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center, text, 0, icon, false, true);
                return;
            }
            if (!EnsurePanel(MessageHud.instance))
            {
                return;
            }
            if (ActiveNotifications.Count >=
                WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
            {
                ActiveNotifications.RemoveFirst();
            }
            ActiveNotifications.AddLast(new Notice
            {
                Text = text,
                Original = text,
                Kind = available
                    ? CompactFormat.Kind.MeadAvailable
                    : CompactFormat.Kind.MeadExpired,
                Icon = icon,
                Amount = 0,
                IsCenter = true,
                ForceCenterColor = true
            });
            _timer = 0f;
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Adds XP gained in one skill, merging repeated gains into a single row per skill type and
        /// ignoring gains of zero or less. The gain accumulates while the progress values are
        /// replaced, so a row shows the total gain together with the latest progress.
        /// </summary>
        internal static void ShowSkillXp(
            Skills.SkillDef skill,
            float amount,
            float currentXp,
            float requiredXp,
            bool hasXpProgress)
        {
            if (skill == null || amount <= 0f || MessageHud.instance == null ||
                Hud.IsUserHidden())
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
            }
            else
            {
                if (ActiveNotifications.Count >=
                    WiresNotificationOverhaulPlugin.MaxVisibleNotifications.Value)
                {
                    ActiveNotifications.RemoveFirst();
                }
                // The localization key is built from the lowercased enum name. Without
                // localization the raw enum name is shown.
                string key = "$skill_" + skill.m_skill.ToString().ToLowerInvariant();
                string localizedName = Localization.instance != null
                    ? Localization.instance.Localize(key)
                    : skill.m_skill.ToString();
                ActiveNotifications.AddLast(new Notice
                {
                    Text = localizedName,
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

            _timer = 0f;
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 1f;
            }
        }
        
        /// <summary>
        /// Finishes a pending settings migration, hides the panel when nothing is queued, and
        /// otherwise repositions the panel, refreshes its rows and fades it. Alpha moves toward its
        /// target at a rate of 1 per FadeDuration seconds, and once the timer reaches the duration
        /// every notice is cleared.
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
            // The sorting order needs recomputing only when the inventory opens or closes.
            bool inventoryVisible = InventoryGui.IsVisible();
            if (inventoryVisible != _inventoryWasVisible)
            {
                _inventoryWasVisible = inventoryVisible;
                KeepBehindInventoryPanels();
            }
            // The timer advances before UpdatePanelPosition runs, because that method reads it for
            // the bottom-right slide.
            _timer += dt;
            UpdatePanelPosition();
            RefreshEntries(hud);

            // Example: a duration of 5 gives fadeStart 4, and at a timer of 4.5 InverseLerp yields
            // 0.5, so the target alpha is 0.5. A duration under 1 makes fadeStart negative, so the
            // fade begins at once.
            float duration = WiresNotificationOverhaulPlugin.NotificationDuration.Value;
            float fadeStart = duration - FadeDuration;
            float targetAlpha;
            if (_timer < fadeStart)
            {
                targetAlpha = 1f;
            }
            else if (_timer >= duration)
            {
                targetAlpha = 0f;
            }
            else
            {
                targetAlpha = Mathf.Lerp(
                    1f, 0f, Mathf.InverseLerp(fadeStart, duration, _timer));
            }
            if (_panelGroup != null)
            {
                // MoveTowards limits each change to dt per FadeDuration, which also makes a
                // gradual fade-in from the panel's starting alpha of 0.
                _panelGroup.alpha = Mathf.MoveTowards(
                    _panelGroup.alpha, targetAlpha, dt / FadeDuration);
            }
            // Clearing removes all notices at the same moment, so rows do not expire one by one.
            if (_timer >= duration)
            {
                ClearNotifications();
            }
        }

        /// <summary>
        /// Finds a plain message to merge into. XP, food and unlock notices are skipped even if
        /// their text matches; the method returns the oldest match or null.
        /// </summary>
        private static Notice FindExisting(string localizedText, bool isCenter)
        {
            for (LinkedListNode<Notice> node = ActiveNotifications.First;
                 node != null; node = node.Next)
            {
                if (!node.Value.IsXp && !node.Value.IsFoodStats &&
                    node.Value.UnlockCategory == null &&
                    node.Value.IsCenter == isCenter && node.Value.Text == localizedText)
                {
                    return node.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// At most one food notice exists, because TryHandleMessage creates one only when this
        /// returns null.
        /// </summary>
        private static Notice FindFoodStats()
        {
            for (LinkedListNode<Notice> node = ActiveNotifications.First;
                 node != null; node = node.Next)
            {
                if (node.Value.IsFoodStats)
                {
                    return node.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when at least one of the three stats parses. Stats that are missing stay 0,
        /// so adding them to the totals changes nothing. The quick token check skips the regexes
        /// for unrelated text.
        /// </summary>
        private static bool TryParseFoodStats(
            string text,
            out float health,
            out float stamina,
            out float eitr)
        {
            bool matched = false;
            health = 0f;
            stamina = 0f;
            eitr = 0f;
            if (string.IsNullOrWhiteSpace(text) ||
                text.IndexOf("$item_food_", StringComparison.Ordinal) < 0)
            {
                return false;
            }
            // The |= operator does not short-circuit, so all three parsers run and every out value
            // is assigned.
            matched |= TryParseFoodValue(FoodHealthRegex, text, out health);
            matched |= TryParseFoodValue(FoodStaminaRegex, text, out stamina);
            matched |= TryParseFoodValue(FoodEitrRegex, text, out eitr);
            return matched;
        }

        /// <summary>
        /// Parses the captured number in the current culture first, then in the invariant culture
        /// with commas turned into dots. Example: in an English culture '12,5' fails the first
        /// parse, since NumberStyles.Float excludes thousands separators, and '12.5' then parses to
        /// 12.5. In a culture that uses a comma decimal, the first parse succeeds.
        /// </summary>
        private static bool TryParseFoodValue(
            Regex regex,
            string text,
            out float value)
        {
            value = 0f;
            Match match = regex.Match(text);
            if (!match.Success || match.Groups.Count < 2)
            {
                return false;
            }
            string numberText = match.Groups[1].Value;
            return float.TryParse(
                       numberText,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value) ||
                   float.TryParse(
                       numberText.Replace(',', '.'),
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value);
        }

        /// <summary>
        /// One XP row per skill type; returns the first match or null.
        /// </summary>
        private static Notice FindExistingXp(Skills.SkillType skillType)
        {
            for (LinkedListNode<Notice> node = ActiveNotifications.First;
                 node != null; node = node.Next)
            {
                if (node.Value.IsXp && node.Value.SkillType == skillType)
                {
                    return node.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes sure the panel exists for this HUD and returns false when the HUD or its message
        /// text is missing. A HUD different from the bound one resets all state first. A new panel
        /// starts transparent, parented to the HUD, with its own sorting canvas and a vertical
        /// layout; RefreshEntries creates its rows later.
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

            // Any pooled rows belonged to a panel that no longer exists, so the pool is emptied
            // before building.
            Entries.Clear();
            _panel = new GameObject(
                "WireNotificationPanel",
                typeof(RectTransform),
                typeof(CanvasGroup));
            _panel.transform.SetParent(hud.transform, false);
            _panelCanvas = _panel.AddComponent<Canvas>();
            // Override sorting gives the panel its own sortingOrder, which
            // KeepBehindInventoryPanels then sets.
            _panelCanvas.overrideSorting = true;
            _panelGroup = _panel.GetComponent<CanvasGroup>();
            // With raycasts blocked off, the panel does not intercept clicks meant for UI beneath
            // it.
            _panelGroup.blocksRaycasts = false;
            _panelGroup.interactable = false;
            _inventoryWasVisible = InventoryGui.IsVisible();
            KeepBehindInventoryPanels();

            RectTransform rect = _panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(400f, 32f);
            VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperLeft;
            // Rows keep their own heights and widths; the layout only stacks them 4 units apart.
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            _panelGroup.alpha = 0f;
            UpdatePanelPosition();
            return true;
        }

        /// <summary>
        /// Puts the panel one sorting step below the inventory's canvas. When no inventory canvas
        /// is found it goes below the nearest canvas at or above the panel's parent, and to -1 when
        /// neither exists. For example, an inventory canvas at order 10 gives 9.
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
                inventoryCanvas = inventory.m_inventoryRoot
                    .GetComponentInParent<Canvas>();
            }
            Canvas siblingCanvas = null;
            // The search starts at the parent, so the panel's own canvas is not picked up.
            if (_panelCanvas.transform.parent != null)
            {
                siblingCanvas = _panelCanvas.transform.parent
                    .GetComponentInParent<Canvas>();
            }
            Canvas target = inventoryCanvas != null ? inventoryCanvas : siblingCanvas;
            int desiredSortingOrder = target != null ? target.sortingOrder - 1 : -1;
            if (_panelCanvas.sortingOrder != desiredSortingOrder)
            {
                _panelCanvas.sortingOrder = desiredSortingOrder;
            }
        }

        /// <summary>
        /// Binds a new HUD: destroys the old panel and resets every cache, sampler and queued
        /// notice to its starting value.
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
            _timer = 0f;
        }

        /// <summary>
        /// Builds one row: a 400 by 32 horizontal layout holding an icon image and a copy of the
        /// HUD's message text object, so font and style match the HUD text. The text gets fixed
        /// preferred sizes, and ApplyIconLayout then sets order and alignment.
        /// </summary>
        private static EntryView CreateEntry(MessageHud hud)
        {
            GameObject row = new GameObject(
                "WireNotificationEntry",
                typeof(RectTransform));
            row.transform.SetParent(_panel.transform, false);
            row.GetComponent<RectTransform>().sizeDelta = new Vector2(400f, 32f);
            HorizontalLayoutGroup rowLayout = row.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 8f;
            rowLayout.padding = new RectOffset(0, 0, 0, 0);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childForceExpandHeight = false;
            rowLayout.childForceExpandWidth = false;

            GameObject iconObject = new GameObject(
                "Icon",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            iconObject.transform.SetParent(row.transform, false);
            iconObject.GetComponent<RectTransform>().sizeDelta = new Vector2(28f, 28f);
            Image icon = iconObject.GetComponent<Image>();
            LayoutElement iconLayout = iconObject.AddComponent<LayoutElement>();

            GameObject textObject = UnityEngine.Object.Instantiate(
                hud.m_messageText.gameObject,
                row.transform,
                false);
            textObject.name = "Text";
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            if (textRect != null)
            {
                textRect.anchorMin = Vector2.zero;
            }
            TMP_Text text = textObject.GetComponent<TMP_Text>();
            LayoutElement textLayout = textObject.GetComponent<LayoutElement>();
            // The cloned object may already carry a LayoutElement; if so, it is reused instead of
            // adding a second one.
            if (textLayout == null)
            {
                textLayout = textObject.AddComponent<LayoutElement>();
            }
            textLayout.minWidth = 0f;
            textLayout.preferredWidth = 360f;
            textLayout.flexibleWidth = 0f;
            textLayout.preferredHeight = 32f;
            textLayout.flexibleHeight = 0f;

            EntryView view = new EntryView
            {
                Root = row,
                Icon = icon,
                IconLayout = iconLayout,
                TextLayout = textLayout,
                Text = text
            };
            ApplyIconLayout(view);
            return view;
        }

        /// <summary>
        /// Maps notices onto pooled rows in order. A row is redrawn only when it now shows a
        /// different notice, the notice's Revision changed, or the appearance revision changed.
        /// Bottom-right placement walks the list newest first. Unused rows are deactivated and the
        /// panel is resized to fit the visible rows.
        /// </summary>
        private static void RefreshEntries(MessageHud hud)
        {
            // Dead rows are removed back to front so that indices stay valid during removal.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (!Entries[i].IsAlive)
                {
                    Entries.RemoveAt(i);
                }
            }

            int visibleCount = 0;
            bool bottomRight =
                WiresNotificationOverhaulPlugin.Placement.Value ==
                WiresNotificationOverhaulPlugin.PositionPreset.BottomRight;
            for (LinkedListNode<Notice> node = bottomRight
                     ? ActiveNotifications.Last
                     : ActiveNotifications.First;
                 node != null;
                 node = bottomRight ? node.Previous : node.Next)
            {
                EntryView view;
                if (visibleCount < Entries.Count)
                {
                    view = Entries[visibleCount];
                }
                else
                {
                    view = CreateEntry(hud);
                    Entries.Add(view);
                }
                Notice notice = node.Value;
                // Rotates unlock icons every half second; with three icons, for example, the index
                // goes 0, 1, 2, 0. The sprite is written directly only when this row already shows
                // the notice, since otherwise UpdateEntry below draws it.
                if (notice.UnlockIcons != null && notice.UnlockIcons.Count > 1 &&
                    Time.unscaledTime >= notice.NextUnlockIconTime)
                {
                    notice.UnlockIconIndex = (notice.UnlockIconIndex + 1) %
                        notice.UnlockIcons.Count;
                    notice.Icon = notice.UnlockIcons[notice.UnlockIconIndex];
                    notice.NextUnlockIconTime = Time.unscaledTime + 0.5f;
                    if (ReferenceEquals(view.RenderedNotice, notice) &&
                        view.Icon != null)
                    {
                        view.Icon.sprite = notice.Icon;
                    }
                }
                if (!ReferenceEquals(view.RenderedNotice, notice) ||
                    view.RenderedRevision != notice.Revision ||
                    view.RenderedAppearanceRevision != _appearanceRevision)
                {
                    UpdateEntry(view, notice);
                    view.RenderedNotice = notice;
                    view.RenderedRevision = notice.Revision;
                    view.RenderedAppearanceRevision = _appearanceRevision;
                }
                if (!view.Root.activeSelf)
                {
                    view.Root.SetActive(true);
                }
                visibleCount++;
            }
            for (int i = visibleCount; i < Entries.Count; i++)
            {
                if (Entries[i].Root != null && Entries[i].Root.activeSelf)
                {
                    Entries[i].Root.SetActive(false);
                }
            }
            if (_panel != null)
            {
                RectTransform panelRect = _panel.GetComponent<RectTransform>();
                if (panelRect != null)
                {
                    // Height is rows of max(32, IconSize) with 4 units between them. For example,
                    // icon size 40 and 3 rows give 3 × 44 − 4 = 128, and zero rows still give 32.
                    float rowHeight = Mathf.Max(
                        32f, WiresNotificationOverhaulPlugin.IconSize.Value);
                    float requiredHeight = Mathf.Max(
                        32f, visibleCount * (rowHeight + 4f) - 4f);
                    if (!Mathf.Approximately(panelRect.sizeDelta.y, requiredHeight))
                    {
                        panelRect.sizeDelta = new Vector2(400f, requiredHeight);
                    }
                }
                if (!_panel.activeSelf)
                {
                    _panel.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Applies the layout that depends on alignment. Right alignment moves the icon after the
        /// text and right-aligns both the row and the text. Row height follows the icon size but is
        /// at least 32.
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
            HorizontalLayoutGroup rowLayout = view.Root.GetComponent<HorizontalLayoutGroup>();
            if (rowLayout != null)
            {
                rowLayout.childAlignment = rightAligned
                    ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            }
            view.Text.alignment = rightAligned
                ? TextAlignmentOptions.MidlineRight
                : TextAlignmentOptions.MidlineLeft;

            float iconSize = Mathf.Max(
                32f, WiresNotificationOverhaulPlugin.IconSize.Value);
            RectTransform rowRect = view.Root.GetComponent<RectTransform>();
            if (rowRect != null && !Mathf.Approximately(rowRect.sizeDelta.y, iconSize))
            {
                rowRect.sizeDelta = new Vector2(400f, iconSize);
            }
        }

        /// <summary>
        /// Called after appearance settings change. Bumping the global revision and resetting each
        /// row's markers forces a redraw and a fresh width measurement on the next refresh.
        /// </summary>
        internal static void UpdateEntryLayout()
        {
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
        /// Writes a notice into a row. Icon and layout values are assigned only when they differ,
        /// so unchanged rows do not re-set UI properties. The text depends on the notice kind:
        /// stored unlock text, colored food totals, XP text, or the compact or formatted message.
        /// Under right alignment the text width is measured and cached; switching back to left
        /// alignment restores the fixed width.
        /// </summary>
        private static void UpdateEntry(EntryView view, Notice notice)
        {
            if (view == null || !view.IsAlive)
            {
                return;
            }
            // A notice without an icon only disables the Image component; its GameObject and
            // LayoutElement stay active, so the row keeps the icon's space.
            bool iconVisible = notice.Icon != null;
            if (view.Icon.enabled != iconVisible)
            {
                view.Icon.enabled = iconVisible;
            }
            if (view.Icon.sprite != notice.Icon)
            {
                view.Icon.sprite = notice.Icon;
            }
            view.Icon.preserveAspect = true;
            view.Icon.pixelsPerUnitMultiplier = 1f;
            float iconSize = WiresNotificationOverhaulPlugin.IconSize.Value;
            RectTransform iconRect = view.Icon.rectTransform;
            if (iconRect != null &&
                (!Mathf.Approximately(iconRect.sizeDelta.x, iconSize) ||
                 !Mathf.Approximately(iconRect.sizeDelta.y, iconSize)))
            {
                iconRect.sizeDelta = new Vector2(iconSize, iconSize);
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
            // Example: icon size 32 gives 400 − 32 − 12 = 356. Icon sizes above 168 would drop
            // below 220 and are held at 220.
            float preferredTextWidth = Mathf.Max(220f, 400f - iconSize - 12f);
            if (view.TextLayout != null)
            {
                // For right alignment the measured width set below is kept.
                if (!IsRightAligned() && !Mathf.Approximately(view.TextLayout.preferredWidth, preferredTextWidth))
                {
                    view.TextLayout.preferredWidth = preferredTextWidth;
                }
                float rowHeight = Mathf.Max(32f, iconSize);
                if (!Mathf.Approximately(view.TextLayout.preferredHeight, rowHeight))
                {
                    view.TextLayout.preferredHeight = rowHeight;
                }
            }

            float font = WiresNotificationOverhaulPlugin.NotificationsFontSize.Value;
            if (!Mathf.Approximately(view.Text.fontSize, font))
            {
                view.Text.fontSize = font;
            }
            Color color = WiresNotificationOverhaulPlugin.NotificationTextColor.Value;
            // Center notices take the HUD's center-text color when forced, as food and potion
            // notices are, or when the preserve option is on. All other notices use the configured
            // color.
            if (notice.IsCenter &&
                (notice.ForceCenterColor ||
                 WiresNotificationOverhaulPlugin.PreserveCenterMessageColor.Value ==
                     WiresNotificationOverhaulPlugin.Toggle.On) &&
                _hud != null && _hud.m_messageCenterText != null)
            {
                color = _hud.m_messageCenterText.color;
            }
            if (view.Text.color != color)
            {
                view.Text.color = color;
            }
            // No wrapping keeps each notice on one line, and rich text is required for the color
            // tags built below.
            view.Text.textWrappingMode = TextWrappingModes.NoWrap;
            view.Text.richText = true;

            bool compact = WiresNotificationOverhaulPlugin.CompactMode.Value ==
                WiresNotificationOverhaulPlugin.Toggle.On;
            if (notice.UnlockCategory != null)
            {
                view.Text.text = notice.Text;
            }
            else if (notice.IsFoodStats)
            {
                string stats = "";
                // Only positive totals appear, separated by two spaces; for example, health 35 and
                // stamina 12.5 give '+35  +12.5' in two colors. When every total is zero the row
                // text is empty.
                if (notice.FoodHealth > 0f)
                {
                    stats += "<color=#D95056>+" +
                        notice.FoodHealth.ToString("0.##", CultureInfo.CurrentCulture) +
                        "</color>";
                }
                if (notice.FoodStamina > 0f)
                {
                    stats += (stats.Length > 0 ? "  " : "") +
                        "<color=#E7C745>+" +
                        notice.FoodStamina.ToString("0.##", CultureInfo.CurrentCulture) +
                        "</color>";
                }
                if (notice.FoodEitr > 0f)
                {
                    stats += (stats.Length > 0 ? "  " : "") +
                        "<color=#B879E2>+" +
                        notice.FoodEitr.ToString("0.##", CultureInfo.CurrentCulture) +
                        "</color>";
                }
                view.Text.text = stats;
            }
            else if (notice.IsXp)
            {
                // With the progress option on and progress known, this shows a form like
                // '12.5/40xp'; otherwise it shows the accumulated gain, such as '+1.25xp'. Compact
                // mode drops the skill name.
                string xpText = WiresNotificationOverhaulPlugin.XpProgressNotifications.Value ==
                        WiresNotificationOverhaulPlugin.Toggle.On && notice.HasXpProgress
                    ? string.Format("{0:0.##}/{1:0.##}xp", notice.CurrentXp, notice.RequiredXp)
                    : string.Format("+{0:0.##}xp", notice.XpAmount);
                view.Text.text = compact ? xpText : notice.Text + " " + xpText;
            }
            else
            {
                // Compact mode prefers a non-blank override. Otherwise CompactFormat builds the
                // text, receiving the looked-up selection blue for fortified-level notices and the
                // fallback blue for all others.
                view.Text.text = compact
                    && !string.IsNullOrWhiteSpace(notice.CompactOverride)
                    ? notice.CompactOverride
                    : CompactFormat.Text(
                        notice.Kind, notice.Original, notice.Text, notice.Amount,
                        compact, notice.Kind == CompactFormat.Kind.FortifiedLevel
                            ? SelectionBlue() : FallbackSelectionBlue);
            }
            // Right-aligned rows size the text to its content, and measuring runs again only when
            // the text or icon size changed. For example, a preferred width of 100 gives 104,
            // clamped between 24 and the same maximum as the fixed width.
            if (IsRightAligned())
            {
                string current = view.Text.text;
                if (!string.Equals(view.LastMeasuredText, current, StringComparison.Ordinal) || !Mathf.Approximately(view.LastMeasuredIconSize, iconSize))
                {
                    view.LastMeasuredText = current;
                    view.LastMeasuredIconSize = iconSize;
                    float preferred = view.Text.GetPreferredValues(current).x;
                    if (view.TextLayout != null)
                    {
                        view.TextLayout.preferredWidth = Mathf.Clamp(preferred + 4f, 24f, Mathf.Max(220f, 400f - iconSize - 12f));
                    }
                }
            }
            else if (view.LastMeasuredText != null)
            {
                // Leaving right alignment clears the measurement cache and restores the fixed
                // width, which the branch above does not write while right-aligned.
                view.LastMeasuredText = null;
                view.LastMeasuredIconSize = -1f;
                if (view.TextLayout != null)
                {
                    view.TextLayout.preferredWidth = Mathf.Max(220f, 400f - iconSize - 12f);
                }
            }
        }

        /// <summary>
        /// Finds the inventory's selection highlight color as a hex string and caches it once
        /// found. Until then it scans all InventoryElement objects at most every 8 seconds and
        /// returns the fallback in between. A color qualifies when blue exceeds red by more than
        /// 0.08, is at least green, and alpha exceeds 0.25; for example, (0.47, 0.73, 0.94, 1)
        /// qualifies. Each element's original highlight color is tested before its selected image's
        /// color.
        /// </summary>
        private static string SelectionBlue()
        {
            if (_selectedBlue != null)
            {
                return _selectedBlue;
            }
            if (Time.unscaledTime < _nextSelectionColorLookup)
            {
                return FallbackSelectionBlue;
            }
            _nextSelectionColorLookup = Time.unscaledTime + 8f;
            InventoryElement[] elements = Resources.FindObjectsOfTypeAll<InventoryElement>();
            for (int i = 0; i < elements.Length; i++)
            {
                InventoryElement element = elements[i];
                if (element == null)
                {
                    continue;
                }
                Color color = element.HighlightOriginalColor;
                if (color.b > color.r + 0.08f && color.b >= color.g && color.a > 0.25f)
                {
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

        private static float GetAzuQuickbarOffset()
        {
            if (_azuQuickbarRect == null)
            {
                Hud hud = Hud.instance;
                if (hud == null || hud.m_rootObject == null)
                {
                    return 0f;
                }
                Transform t = hud.m_rootObject.transform.Find("AzuEPI_QuickAccessBar");
                if (t == null)
                {
                    return 0f;
                }
                _azuQuickbarRect = t.GetComponent<RectTransform>();
            }
            if (_azuQuickbarRect == null || !_azuQuickbarRect.gameObject.activeInHierarchy ||
                _azuQuickbarRect.childCount == 0)
            {
                return 0f;
            }
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_azuQuickbarRect);
            float height = Mathf.Max(_azuQuickbarRect.rect.height, bounds.size.y);
            return Mathf.Max(0f, height * Mathf.Abs(_azuQuickbarRect.localScale.y) + 8f);
        }

        /// <summary>
        /// Computes the panel offset for the near-crosshair preset relative to the root canvas
        /// center, sampling at most every 0.4 seconds and returning the cache in between.
        /// Vertically it aligns with the stagger bar when that bar has a usable size, and with the
        /// crosshair otherwise. Horizontally the panel's right edge sits left of the crosshair by
        /// the crosshair-to-bar gap, or by 78, plus the icon size.
        /// </summary>
        private static Vector2 NearCrosshairPosition(RectTransform parentRect)
        {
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

            RectTransform crosshair = hud.m_crosshair.rectTransform;
            RectTransform stagger = hud.m_staggerProgress != null
                ? hud.m_staggerProgress.GetComponent<RectTransform>()
                : null;
            if (stagger == null && hud.m_staggerAnimator != null)
            {
                stagger = hud.m_staggerAnimator.GetComponent<RectTransform>();
            }
            Bounds crosshairBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                parentRect, crosshair);
            Vector2 parentCenter = parentRect.rect.center;
            float offset = 78f;
            float messageY = crosshairBounds.center.y - parentCenter.y;
            if (stagger != null)
            {
                Bounds staggerBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    parentRect, stagger);
                // A stagger bar smaller than 4 by 2 is treated as collapsed, and the animator's
                // rect is measured in its place.
                if (staggerBounds.size.x < 4f || staggerBounds.size.y < 2f)
                {
                    if (hud.m_staggerAnimator != null)
                    {
                        RectTransform animatorRect = hud.m_staggerAnimator
                            .GetComponent<RectTransform>();
                        if (animatorRect != null)
                        {
                            staggerBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                                parentRect, animatorRect);
                        }
                    }
                }
                if (staggerBounds.size.x >= 4f && staggerBounds.size.y >= 2f)
                {
                    messageY = staggerBounds.center.y - parentCenter.y;
                    float gap = -1f;
                    // The gap is measured only when the bar lies entirely to one side of the
                    // crosshair, and it is used only when between 6 and 420. An overlap leaves the
                    // default of 78.
                    if (staggerBounds.min.x >= crosshairBounds.max.x)
                    {
                        gap = staggerBounds.min.x - crosshairBounds.max.x;
                    }
                    else if (staggerBounds.max.x <= crosshairBounds.min.x)
                    {
                        gap = crosshairBounds.min.x - staggerBounds.max.x;
                    }
                    if (gap >= 6f && gap <= 420f)
                    {
                        offset = gap;
                    }
                }
            }

            float iconSize = Mathf.Max(0f, WiresNotificationOverhaulPlugin.IconSize.Value);
            // Example: a crosshair left edge 10 units left of center, the default offset of 78 and
            // icon size 32 give x = −10 − 78 − 32 = −120.
            float x = crosshairBounds.min.x - parentCenter.x - offset - iconSize;
            _cachedCrosshairPosition = new Vector2(x, messageY);
            return _cachedCrosshairPosition;
        }

        /// <summary>
        /// Samples the health bar root's lower-left corner relative to the root canvas's lower-left
        /// corner, at most every 0.4 seconds. A sample is kept only if both distances fall between
        /// 12 and 180; otherwise the previous padding is returned.
        /// </summary>
        private static Vector2 BottomRightPadding(RectTransform parentRect)
        {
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
            Bounds barBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                parentRect, hud.m_healthBarRoot);
            Rect parentBounds = parentRect.rect;
            float rightPadding = barBounds.min.x - parentBounds.xMin;
            float bottomPadding = barBounds.min.y - parentBounds.yMin;
            if (rightPadding >= 12f && rightPadding <= 180f &&
                bottomPadding >= 12f && bottomPadding <= 180f)
            {
                _cachedBottomRightPadding = new Vector2(rightPadding, bottomPadding);
            }
            return _cachedBottomRightPadding;
        }

        /// <summary>
        /// Suggests a panel position for a preset. Default is a fixed offset from the top-left
        /// corner. The crosshair and bottom-right paths zero their sampling timers to force a fresh
        /// measurement. Any other preset gets the bottom-right result, whose negative x places the
        /// panel left of the anchor by the padding plus the icon size; for example, padding (36,
        /// 36) and icon size 32 give (−68, 36).
        /// </summary>
        internal static Vector2 GetPresetCoordinates(
            WiresNotificationOverhaulPlugin.PositionPreset preset)
        {
            if (preset == WiresNotificationOverhaulPlugin.PositionPreset.Default)
            {
                return new Vector2(40f, -160f);
            }

            // Falls back to the current MessageHud when no HUD is bound yet. Without a root canvas
            // the samplers return their cached values.
            MessageHud hud = _hud != null ? _hud : MessageHud.instance;
            RectTransform parentRect = null;
            if (hud != null && hud.m_messageText != null &&
                hud.m_messageText.canvas != null && hud.m_messageText.canvas.rootCanvas != null)
            {
                parentRect = hud.m_messageText.canvas.rootCanvas.GetComponent<RectTransform>();
            }

            if (preset == WiresNotificationOverhaulPlugin.PositionPreset.NearCrosshair)
            {
                _nextCrosshairSampleTime = 0f;
                return NearCrosshairPosition(parentRect);
            }

            _nextEdgePaddingSampleTime = 0f;
            Vector2 padding = BottomRightPadding(parentRect);
            float iconSize = Mathf.Max(
                0f, WiresNotificationOverhaulPlugin.IconSize.Value);
            return new Vector2(-padding.x - iconSize, padding.y);
        }

        /// <summary>
        /// Places the panel from the Placement preset and NotificationsPosition. Non-default
        /// presets reparent the panel to the message text's root canvas, and the default preset
        /// uses the HUD. A reparent resets both samplers and recomputes the sorting order. Anchors
        /// and pivot follow the preset, and values are written only when they change.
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

            WiresNotificationOverhaulPlugin.PositionPreset preset =
                WiresNotificationOverhaulPlugin.Placement.Value;
            bool defaultPreset = preset ==
                WiresNotificationOverhaulPlugin.PositionPreset.Default;
            Transform desiredParent = _hud != null
                ? _hud.transform
                : rect.parent;
            if (!defaultPreset && _hud != null && _hud.m_messageText != null &&
                _hud.m_messageText.canvas != null &&
                _hud.m_messageText.canvas.rootCanvas != null)
            {
                desiredParent = _hud.m_messageText.canvas.rootCanvas.transform;
            }
            if (desiredParent != null && rect.parent != desiredParent)
            {
                rect.SetParent(desiredParent, false);
                _nextCrosshairSampleTime = 0f;
                _nextEdgePaddingSampleTime = 0f;
                KeepBehindInventoryPanels();
            }

            Vector2 anchors;
            Vector2 pivot;
            switch (preset)
            {
                case WiresNotificationOverhaulPlugin.PositionPreset.NearCrosshair:
                    anchors = new Vector2(0.5f, 0.5f);
                    pivot = new Vector2(1f, 0.5f);
                    break;
                case WiresNotificationOverhaulPlugin.PositionPreset.BottomRight:
                    anchors = new Vector2(1f, 0f);
                    pivot = new Vector2(1f, 0f);
                    break;
                default:
                    anchors = new Vector2(0f, 1f);
                    pivot = new Vector2(0f, 1f);
                    break;
            }
            Vector2 position =
                WiresNotificationOverhaulPlugin.NotificationsPosition.Value;
            // Bottom-right panels slide down by up to 22 units over the fade; for example,
            // duration 5 and timer 4.5 give a fade of 0.5 and a drop of 11. The 0.01 floor keeps
            // the divisor above zero when the duration is zero.
            if (preset == WiresNotificationOverhaulPlugin.PositionPreset.BottomRight)
            {
                float duration = WiresNotificationOverhaulPlugin.NotificationDuration.Value;
                float fade = Mathf.Clamp01(
                    (_timer - Mathf.Max(0f, duration - FadeDuration)) /
                    Mathf.Max(0.01f, Mathf.Min(FadeDuration, duration)));
                position.y -= 22f * fade;
            }

            if (rect.anchorMin != anchors)
            {
                rect.anchorMin = anchors;
            }
            if (rect.anchorMax != anchors)
            {
                rect.anchorMax = anchors;
            }
            if (rect.pivot != pivot)
            {
                rect.pivot = pivot;
            }
            if (rect.anchoredPosition != position)
            {
                rect.anchoredPosition = position;
            }
            VerticalLayoutGroup layout = _panel.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                // Rows stack from the bottom for the bottom-right preset and from the top
                // otherwise, on the side set by text alignment.
                TextAnchor childAlignment = preset ==
                    WiresNotificationOverhaulPlugin.PositionPreset.BottomRight
                        ? IsRightAligned()
                            ? TextAnchor.LowerRight
                            : TextAnchor.LowerLeft
                        : IsRightAligned()
                            ? TextAnchor.UpperRight
                            : TextAnchor.UpperLeft;
                if (layout.childAlignment != childAlignment)
                {
                    layout.childAlignment = childAlignment;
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
        /// Drops every notice and hides all rows and the panel, keeping the rows pooled for reuse
        /// and returning alpha to 0.
        /// </summary>
        internal static void ClearNotifications()
        {
            ActiveNotifications.Clear();
            _timer = 0f;
            for (int i = 0; i < Entries.Count; i++)
            {
                if (Entries[i].Root != null && Entries[i].Root.activeSelf)
                {
                    Entries[i].Root.SetActive(false);
                }
            }
            HidePanel();
            if (_panelGroup != null)
            {
                _panelGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Drops all references when the bound HUD is destroyed and ignores any other HUD. Unlike
        /// ResetForHud it does not destroy the panel. It restores the default caches so the next
        /// HUD starts fresh.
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
            _timer = 0f;
        }

        /// <summary>
        /// Clears the notices, destroys the panel and unbinds the HUD. Cached positions and
        /// sampling times are left unchanged.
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
