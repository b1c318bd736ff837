/*
 * BepInEx plugin entry point. It prepares and binds the configuration, applies every Harmony patch
 * in the assembly and connects config changes to NotificationSystem layout updates. Awake does
 * this in a fixed order: inspect the old file header, migrate legacy position keys, bind, then
 * patch. Most display and source settings are registered with ServerSync behind a lock entry,
 * while icon size, compact mode, grouping and the position settings are bound locally only. A
 * non-default preset from an older file is applied again once the HUD exists.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using ServerSync;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace WiresNotificationOverhaul
{
    [BepInPlugin("wire.valheim.notificationoverhaul", "Wire's Notification Overhaul", "1.1.5")]
    public sealed class WiresNotificationOverhaulPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "wire.valheim.notificationoverhaul";
        public const string PluginName = "Wire's Notification Overhaul";
        public const string PluginVersion = "1.1.5";
        /// <summary>
        /// The minimum required version is the same as the current one, so ServerSync's version
        /// check asks for at least this plugin version.
        /// </summary>
        private static readonly ServerSync.ConfigSync Sync = new ServerSync.ConfigSync(PluginGuid)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            MinimumRequiredVersion = PluginVersion
        };

        /// <summary>
        /// ConfigurationManager finds this class by name. Higher Order values are listed first, so
        /// preset, alignment and position appear in that order.
        /// </summary>
        internal sealed class ConfigurationManagerAttributes
        {
            public int Order { get; set; }
        }

        internal enum Toggle
        {
            Off,
            On
        }
        internal enum PositionPreset
        {
            Default,
            NearCrosshair,
            BottomRight
        }
        internal enum TextAlignment
        {
            Left,
            Right
        }


        internal static BepInEx.Configuration.ConfigEntry<PositionPreset> Placement;
        internal static BepInEx.Configuration.ConfigEntry<TextAlignment> NotificationAlignment;
        internal static BepInEx.Configuration.ConfigEntry<float> IconSize;
        internal static BepInEx.Configuration.ConfigEntry<Toggle> ServerConfigLocked;
        internal static BepInEx.Configuration.ConfigEntry<Toggle> CompactMode;
        internal static BepInEx.Configuration.ConfigEntry<Toggle> GroupUnlockNotifications;

        internal static BepInEx.Configuration.ConfigEntry<float> NotificationDuration;

        internal static BepInEx.Configuration.ConfigEntry<int> MaxVisibleNotifications;

        internal static BepInEx.Configuration.ConfigEntry<Toggle> PickupNotificationsOnly;

        internal static BepInEx.Configuration.ConfigEntry<Vector2> NotificationsPosition;

        internal static BepInEx.Configuration.ConfigEntry<float> NotificationsFontSize;

        internal static BepInEx.Configuration.ConfigEntry<Color> NotificationTextColor;

        internal static BepInEx.Configuration.ConfigEntry<Toggle> MoveCenterNotifications;

        internal static BepInEx.Configuration.ConfigEntry<Toggle> PreserveCenterMessageColor;
        internal static BepInEx.Configuration.ConfigEntry<Toggle> XpGainNotifications;
        internal static BepInEx.Configuration.ConfigEntry<Toggle> XpProgressNotifications;

        private Harmony _harmony;

        /// <summary>
        /// Set when an older config already chose a non-default preset. It is cleared once the
        /// preset is applied, either by a change event or by
        /// CompleteLegacyPresetMigrationWhenReady.
        /// </summary>
        private static bool _pendingPreviousPresetMigration;

        private void Awake()
        {
            // Probed before Migrate and BindConfig, because BindConfig saves the file and so
            // rewrites the header with the current version.
            bool hadEarlierPosition = false;
            try
            {
                if (File.Exists(Config.ConfigFilePath))
                {
                    using (StreamReader probe = new StreamReader(Config.ConfigFilePath))
                    {
                        string header = probe.ReadLine();
                        // The BepInEx header line ends with " v" and the plugin version, and the
                        // last such marker is used. A file without one is treated as not earlier.
                        int marker = header == null ? -1 : header.LastIndexOf(" v", StringComparison.Ordinal);
                        Version earlierVersion;
                        if (marker >= 0 && Version.TryParse(header.Substring(marker + 2), out earlierVersion))
                        {
                            // Only files written by versions below 1.0.64 count as earlier. An
                            // unparsable version leaves the flag false.
                            hadEarlierPosition = earlierVersion < new Version(1, 0, 64);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Unable to inspect earlier position settings: " + exception.Message);
            }

            try
            {
                // A failed migration is logged, the legacy keys are not carried over, and binding
                // still goes ahead.
                PositionSettingsMigration.Migrate(Config);
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Position config migration failed; continuing with defaults: " + exception.Message);
            }
            BindConfig();
            // The Default preset is left as migrated. Any other preset from an earlier file is
            // applied again later, once the HUD objects exist.
            _pendingPreviousPresetMigration = hadEarlierPosition && Placement.Value != PositionPreset.Default;
            _harmony = new Harmony(PluginGuid);
            // Patching comes after binding because the patches read bound entries such as
            // XpGainNotifications.
            _harmony.PatchAll();
            Logger.LogInfo(PluginName + " "
                + PluginVersion + " loaded.");
        }

        private void BindConfig()
        {
            // Stops automatic saving so each Bind does not write the file. The single Save at the
            // end writes every entry.
            Config.SaveOnConfigSet = false;


            ServerConfigLocked = BindSynced("1- ServerSync", "Lock Configuration",
                Toggle.On, "If On, the configuration is locked and can be changed by server admins only.");
            // Marks this entry as ServerSync's lock switch for the synced entries.
            Sync.AddLockingConfigEntry(ServerConfigLocked);

            // Bound with Config.Bind instead of BindSynced, so this entry, like the other directly
            // bound ones, is not registered with ServerSync.
            CompactMode = Config.Bind("2- General", "Compact Mode",
                Toggle.Off, "Show short, icon-first notification text. Yellow center-screen "
                + "messages are compacted only when moved into the left stack.");

            GroupUnlockNotifications = Config.Bind("3- Notification Sources",
                "Grouped Unlock Notifications", Toggle.On,
                "Replace vanilla unlock popups and generic new-unlocks count with one "
                + "stacked message per actual crafting station/category, cycling the icons "
                + "of the exact unlocks every 0.5 seconds. Unlocks and compendium history "
                + "remain intact.");

            // Uses the same section name that PositionSettingsMigration writes, so migrated values
            // load here.
            Placement = Config.Bind("3- Position", "Position Preset", PositionPreset.Default,
                new ConfigDescription(
                    "Apply a preset to Notification Text Alignment and Notification Panel "
                  + "Position. You can freely edit both afterward. Default = top left; "
                  + "NearCrosshair = to the left of the crosshair; BottomRight = screen "
                  + "corner.", null, new ConfigurationManagerAttributes { Order = 300 }));

            NotificationAlignment = Config.Bind("3- Position", "Notification Text Alignment",
                TextAlignment.Left, new ConfigDescription(
                    "Left puts icons before left-aligned text. Right puts icons after "
                  + "right-aligned text. Presets set this automatically, but manual changes "
                  + "are respected.", null, new ConfigurationManagerAttributes { Order = 200 }));

            // The accepted range is 12 to 72, and BepInEx clamps values outside it.
            IconSize = Config.Bind("2- General", "Icon Size",
                28f, new ConfigDescription(
                    "Size of notification icons in UI units, in all placements.",
                    new AcceptableValueRange<float>(12f, 72f)));

            NotificationDuration = BindSynced("2- General", "Notification Duration",
                4.0f, "How long the notification stays visible.",
                new AcceptableValueRange<float>(0.1f, 10.0f));

            MaxVisibleNotifications = BindSynced("2- General", "Max Visible Notifications",
                5, "How many notifications are visible at the same time.",
                new AcceptableValueRange<int>(1, 10));

            PickupNotificationsOnly = BindSynced("2- General", "Pickup Notifications Only",
                Toggle.Off, "Only pickup notifications are added to the custom notification panel.");

            // The default Vector2(40, -160) matches the fallback that PositionSettingsMigration
            // writes when no old value exists.
            NotificationsPosition = Config.Bind("3- Position", "Notification Panel Position",
                new Vector2(40f, -160f), new ConfigDescription(
                    "Editable hard panel coordinates. The selected preset fills in this value "
                  + "once; editing it later moves the notifications without being overridden.",
                    null, new ConfigurationManagerAttributes { Order = 100 }));

            NotificationsFontSize = BindSynced("2- General", "Text Font Size",
                18f, "Notification panel text font size.");

            NotificationTextColor = BindSynced("2- General", "Text Color",
                Color.white, "Notification text color.");

            MoveCenterNotifications = BindSynced("3- Notification Sources", "Move Center Notifications To Stack",
                Toggle.On, "Move Valheim's large yellow center-screen notifications into the left notification stack instead.");

            PreserveCenterMessageColor = BindSynced("3- Notification Sources", "Preserve Center Message Color",
                Toggle.On, "Keep the original yellow center-message color when those messages are moved into the left stack.");

            XpGainNotifications = BindSynced("3- Notification Sources", "XP Gain Notifications",
                Toggle.Off, "Show skill XP gains in the left notification stack, not only level-ups.");

            XpProgressNotifications = BindSynced("3- Notification Sources", "Show Current / Required XP",
                Toggle.Off, "When XP Gain Notifications are enabled, show current XP toward the next level out of the XP required for that level.");

            // Two handlers only move the panel, the preset handler rewrites alignment and
            // position, and the rest rebuild entry layout. Duration, the visible-count limit, Move
            // Center, XP Gain and Grouped Unlock have no handler here.
            PickupNotificationsOnly.SettingChanged += OnPositionSettingChanged;
            NotificationsPosition.SettingChanged += OnPositionSettingChanged;
            Placement.SettingChanged += OnPresetSettingChanged;
            NotificationAlignment.SettingChanged += OnIconSettingChanged;
            IconSize.SettingChanged += OnIconSettingChanged;
            CompactMode.SettingChanged += OnIconSettingChanged;
            NotificationsFontSize.SettingChanged += OnIconSettingChanged;
            NotificationTextColor.SettingChanged += OnIconSettingChanged;
            PreserveCenterMessageColor.SettingChanged += OnIconSettingChanged;
            XpProgressNotifications.SettingChanged += OnIconSettingChanged;
            Config.SaveOnConfigSet = true;
            Config.Save();
        }

        private static void OnPresetSettingChanged(object sender, System.EventArgs e)
        {
            // Cleared first, so a later CompleteLegacyPresetMigrationWhenReady does not reapply
            // the preset over the user's own choice.
            _pendingPreviousPresetMigration = false;
            // A preset is an explicit choice; editing the coordinates
            // afterwards remains respected.
            var preset = Placement.Value;
            // Default pairs with left alignment and both other presets with right. Setting these
            // values can also raise their own SettingChanged handlers.
            NotificationAlignment.Value = preset == PositionPreset.Default ? TextAlignment.Left : TextAlignment.Right;
            NotificationsPosition.Value = NotificationSystem.GetPresetCoordinates(preset);
            // Layout and position are refreshed explicitly as well, because a ConfigEntry raises
            // SettingChanged only when the new value differs.
            NotificationSystem.UpdateEntryLayout();
            NotificationSystem.UpdatePanelPosition();
        }

        internal static void CompleteLegacyPresetMigrationWhenReady()
        {
            // Runs its work at most once after Awake, because OnPresetSettingChanged clears the
            // flag.
            if (!_pendingPreviousPresetMigration)
            {
                return;
            }

            Hud hud = Hud.instance;
            // Returns without doing anything until the crosshair, the health bar root and
            // MessageHud all exist, so repeated calls before that are harmless.
            if (hud == null || hud.m_crosshair == null || hud.m_healthBarRoot == null ||
                MessageHud.instance == null)
            {
                return;
            }

            OnPresetSettingChanged(null, System.EventArgs.Empty);
        }

        private static void OnPositionSettingChanged(object sender, System.EventArgs e)
        {
            NotificationSystem.UpdatePanelPosition();
        }

        private static void OnIconSettingChanged(object sender, System.EventArgs e)
        {
            NotificationSystem.UpdateEntryLayout();
        }

        /// <summary>
        /// Appends " [Synced with Server]" to the description, binds the entry locally, then
        /// registers it with ServerSync and marks it synchronized. The local ConfigEntry is
        /// returned.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<T> BindSynced<T>(
            string section, string key, T defaultValue, string description,
            BepInEx.Configuration.AcceptableValueBase acceptableValues = null)
        {
            ConfigDescription wrapped = new ConfigDescription(description + " [Synced with Server]", acceptableValues);
            BepInEx.Configuration.ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, wrapped);
            SyncedConfigEntry<T> syncedEntry = Sync.AddConfigEntry(entry);
            syncedEntry.SynchronizedConfig = true;
            return entry;
        }

        private void OnDestroy()
        {
            // NotificationSystem is shut down before unpatching. UnpatchSelf then removes only
            // this plugin's Harmony patches, and the config is saved last.
            NotificationSystem.Shutdown();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
            if (Config != null)
            {
                Config.Save();
            }
        }
    }
}
