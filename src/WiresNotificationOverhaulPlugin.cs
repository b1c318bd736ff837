/*
 * Loads the add-on: binds every setting, moves settings over from older config layouts, and
 * applies every Harmony patch in the assembly. Before binding, Awake reads a version stamp from
 * the first line of any existing config file. That stamp and the bound Position Preset decide
 * whether the preset must be applied again once the HUD exists, which
 * CompleteLegacyPresetMigrationWhenReady does when called. Setting-change events are wired to
 * NotificationSystem so the layout and panel position follow edits at run time. File writes are
 * held off during binding and saved once at the end, and saved again on teardown after the patches
 * are removed.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WiresNotificationOverhaul;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class WiresNotificationOverhaulPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "fennick.valheim.notificationoverhaul";
    public const string PluginName = "Fennick's Notification Overhaul";
    public const string PluginVersion = "1.1.12";

    /// <summary>
    /// Only Order is ever set. A configuration manager that reads this type by name uses it to
    /// order entries within a section.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes { public int Order { get; set; } }

    internal enum PositionPreset { Default, NearCrosshair, BottomRight }
    internal enum TextAlignment { Left, Right }
    internal enum Toggle { Off, On }

    internal static ConfigEntry<PositionPreset> Placement;
    internal static ConfigEntry<TextAlignment> NotificationAlignment;
    internal static ConfigEntry<float> IconSize;
    internal static ConfigEntry<Toggle> CompactMode;
    internal static ConfigEntry<Toggle> GroupUnlockNotifications;
    internal static ConfigEntry<float> NotificationDuration;
    internal static ConfigEntry<int> MaxVisibleNotifications;
    internal static ConfigEntry<Toggle> PickupNotificationsOnly;
    internal static ConfigEntry<Vector2> NotificationsPosition;
    internal static ConfigEntry<float> NotificationsFontSize;
    internal static ConfigEntry<Color> NotificationTextColor;
    internal static ConfigEntry<Toggle> MoveCenterNotifications;
    internal static ConfigEntry<Toggle> PreserveCenterMessageColor;
    internal static ConfigEntry<Toggle> XpGainNotifications;
    internal static ConfigEntry<Toggle> XpProgressNotifications;
    internal static ConfigEntry<Toggle> InWorldXpPopups;
    internal static ConfigEntry<Toggle> HideMovementXpPopups;
    internal static ConfigEntry<Toggle> HideRunJumpXp;
    internal static ConfigEntry<Toggle> XpProgressPercent;

    private Harmony _harmony;
    /// <summary>
    /// Set in Awake for an install whose config stamp is below the cutoff and which holds a
    /// non-default preset. Cleared the first time the preset is applied.
    /// </summary>
    private static bool _pendingPreviousPresetMigration;

    private void Awake()
    {
        bool existingInstallKnowsPreviousPresetBehavior = false;
        try
        {
            if (File.Exists(Config.ConfigFilePath))
            {
                using (StreamReader reader = new StreamReader(Config.ConfigFilePath))
                {
                    string header = reader.ReadLine();
                    // The header is expected to end in " v" followed by a version, so the text
                    // after the last " v" is parsed. A missing header or unparsable text leaves
                    // the flag false.
                    int versionIndex = header == null ? -1 : header.LastIndexOf(" v", StringComparison.Ordinal);
                    if (versionIndex >= 0 && Version.TryParse(header.Substring(versionIndex + 2), out Version installedVersion))
                    {
                        // Only a stamp below the cutoff here marks the install as needing its
                        // preset applied again.
                        existingInstallKnowsPreviousPresetBehavior = installedVersion < new Version(1, 0, 64);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failed read only loses the migration hint; loading carries on.
            Logger.LogWarning("Unable to inspect earlier position settings: " + ex.Message);
        }

        try
        {
            // Runs before any entry is bound. A failure is logged and binding continues with
            // whatever values the file holds.
            PositionSettingsMigration.Migrate(Config);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Position config migration failed; continuing with defaults: " + ex.Message);
        }

        BindConfig();
        // Needs Placement bound, so it must follow BindConfig. A Default preset needs no
        // migration.
        _pendingPreviousPresetMigration = existingInstallKnowsPreviousPresetBehavior && Placement.Value != PositionPreset.Default;
        _harmony = new Harmony(PluginGuid);
        // PatchAll applies every [HarmonyPatch] class in this assembly, including the message,
        // status-effect and skill patches.
        _harmony.PatchAll();
        Logger.LogInfo(PluginName + ' ' + PluginVersion + " loaded.");
    }

    private void BindConfig()
    {
        // Stops each Value set below from writing the file. The Save at the end writes everything
        // once.
        Config.SaveOnConfigSet = false;

        CompactMode = Config.Bind(
            "2- General",
            "Compact Mode",
            Toggle.Off,
            "Show short, icon-first notification text. Yellow center-screen messages are compacted only when moved into the left stack.");

        GroupUnlockNotifications = Config.Bind(
            "3- Notification Sources",
            "Grouped Unlock Notifications",
            Toggle.On,
            "Replace vanilla unlock popups and generic new-unlocks count with one stacked message per actual crafting station/category, cycling the icons of the exact unlocks every 0.5 seconds. Unlocks and compendium history remain intact.");

        Placement = Config.Bind(
            "3- Position",
            "Position Preset",
            PositionPreset.Default,
            new ConfigDescription(
                "Apply a preset to Notification Text Alignment and Notification Panel Position. You can freely edit both afterward. Default = top left; NearCrosshair = to the left of the crosshair; BottomRight = screen corner.",
                null,
                new ConfigurationManagerAttributes { Order = 300 }));

        NotificationAlignment = Config.Bind(
            "3- Position",
            "Notification Text Alignment",
            TextAlignment.Left,
            new ConfigDescription(
                "Left puts icons before left-aligned text. Right puts icons after right-aligned text. Presets set this automatically, but manual changes are respected.",
                null,
                new ConfigurationManagerAttributes { Order = 200 }));

        // Bound with a range, so BepInEx keeps the value between 12 and 72.
        IconSize = Config.Bind("2- General", "Icon Size", 28f,
            new ConfigDescription("Size of notification icons in UI units, in all placements.",
                new AcceptableValueRange<float>(12f, 72f)));

        NotificationDuration = BindLocal("2- General", "Notification Duration", 4f,
            "How long the notification stays visible.",
            new AcceptableValueRange<float>(0.1f, 10f));

        MaxVisibleNotifications = BindLocal("2- General", "Max Visible Notifications", 5,
            "How many notifications are visible at the same time.",
            new AcceptableValueRange<int>(1, 10));

        PickupNotificationsOnly = BindLocal("2- General", "Pickup Notifications Only", Toggle.Off,
            "Only pickup notifications are added to the custom notification panel.");

        NotificationsPosition = Config.Bind(
            "3- Position",
            "Notification Panel Position",
            new Vector2(40f, -160f),
            new ConfigDescription(
                "Editable hard panel coordinates. The selected preset fills in this value once; editing it later moves the notifications without being overridden.",
                null,
                new ConfigurationManagerAttributes { Order = 100 }));

        NotificationsFontSize = BindLocal("2- General", "Text Font Size", 18f,
            "Notification panel text font size.");

        NotificationTextColor = BindLocal("2- General", "Text Color", Color.white,
            "Notification text color.");

        MoveCenterNotifications = BindLocal("3- Notification Sources", "Move Center Notifications To Stack", Toggle.On,
            "Move Valheim's large yellow center-screen notifications into the left notification stack instead.");

        PreserveCenterMessageColor = BindLocal("3- Notification Sources", "Preserve Center Message Color", Toggle.On,
            "Keep the original yellow center-message color when those messages are moved into the left stack.");

        XpGainNotifications = BindOrdered("4- XP Notifications", "XP Gain Notifications", Toggle.Off,
            "Show skill XP gains in the notification stack, not only level-ups.", 400);

        HideRunJumpXp = BindOrdered("4- XP Notifications", "No Notifications For Running And Jumping", Toggle.On,
            "With XP Gain Notifications, leave out Run and Jump XP, which come in about once a second while you move. Their level-ups still show.", 350);

        XpProgressNotifications = BindOrdered("4- XP Notifications", "Show Current / Required XP", Toggle.Off,
            "With XP Gain Notifications, show current XP toward the next level out of the XP required for that level.", 300);

        XpProgressPercent = BindOrdered("4- XP Notifications", "Show XP Progress As Percent", Toggle.On,
            "With XP Gain Notifications, show how far the skill is toward its next level in percent, with one decimal (100.5/200xp shows as 50.3%). Takes the place of the gained XP and of Show Current / Required XP.", 250);

        InWorldXpPopups = BindOrdered("4- XP Notifications", "In-World XP Popups", Toggle.Off,
            "Show each XP gain as a popup on your character, in the same style as damage numbers. Works with or without XP Gain Notifications. Only you see them.", 200);

        HideMovementXpPopups = BindOrdered("4- XP Notifications", "No In-World Popups For Movement Skills", Toggle.On,
            "Skip in-world popups for Run, Jump, Swim, Ride and Sneak, which gain XP about once a second while moving. The notification stack is unaffected.", 100);

        // These settings used to live in the notification sources section. Keep existing
        // choices when moving them to the XP section.
        if (TakeOrphan("3- Notification Sources", "XP Gain Notifications", out string orphanedXpSetting))
        {
            // ParseToggle keeps the current value when the old text is not a Toggle name.
            XpGainNotifications.Value = ParseToggle(orphanedXpSetting, XpGainNotifications.Value);
        }

        if (TakeOrphan("3- Notification Sources", "Show Current / Required XP", out string orphanedProgressSetting))
        {
            XpProgressNotifications.Value = ParseToggle(orphanedProgressSetting, XpProgressNotifications.Value);
        }

        // Handlers are attached only after the orphan copies above, so those writes trigger no
        // layout updates.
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
        XpProgressPercent.SettingChanged += OnIconSettingChanged;

        Config.SaveOnConfigSet = true;
        Config.Save();
    }

    /// <summary>
    /// Default maps to left alignment and every other preset to right; the position comes from
    /// NotificationSystem. Setting those two values raises their own SettingChanged handlers when a
    /// value actually changes, so layout and position refresh then too. The explicit calls cover
    /// the case where neither value changed.
    /// </summary>
    private static void OnPresetSettingChanged(object sender, EventArgs e)
    {
        // Clearing the flag first makes any later CompleteLegacyPresetMigrationWhenReady call a
        // no-op, so the migration applies the preset only once.
        _pendingPreviousPresetMigration = false;
        PositionPreset preset = Placement.Value;
        NotificationAlignment.Value = preset == PositionPreset.Default ? TextAlignment.Left : TextAlignment.Right;
        NotificationsPosition.Value = NotificationSystem.GetPresetCoordinates(preset);
        NotificationSystem.UpdateEntryLayout();
        NotificationSystem.UpdatePanelPosition();
    }

    /// <summary>
    /// Safe to call repeatedly. It does nothing until the flag is set and Hud.instance, its
    /// crosshair and health bar root, and MessageHud.instance all exist; then it applies the
    /// current preset once.
    /// </summary>
    internal static void CompleteLegacyPresetMigrationWhenReady()
    {
        if (!_pendingPreviousPresetMigration)
        {
            return;
        }

        Hud hud = Hud.instance;
        if (hud == null || hud.m_crosshair == null || hud.m_healthBarRoot == null || MessageHud.instance == null)
        {
            return;
        }

        OnPresetSettingChanged(null, EventArgs.Empty);
    }

    private static void OnPositionSettingChanged(object sender, EventArgs e)
    {
        NotificationSystem.UpdatePanelPosition();
    }

    private static void OnIconSettingChanged(object sender, EventArgs e)
    {
        NotificationSystem.UpdateEntryLayout();
    }

    private ConfigEntry<Toggle> BindOrdered(string section, string key, Toggle value, string description, int order)
    {
        return Config.Bind(
            section,
            key,
            value,
            new ConfigDescription(
                description,
                null,
                new ConfigurationManagerAttributes { Order = order }));
    }

    /// <summary>
    /// Reads ConfigFile's non-public OrphanedEntries (values found in the file with no bound entry)
    /// through reflection. If the property is missing or of another type, nothing is found.
    /// Removing a found entry keeps later saves from writing it back under its old section.
    /// </summary>
    private bool TakeOrphan(string section, string key, out string value)
    {
        value = null;
        object orphanedEntries = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config);
        if (!(orphanedEntries is System.Collections.Generic.Dictionary<ConfigDefinition, string> orphaned))
        {
            return false;
        }

        ConfigDefinition definition = new ConfigDefinition(section, key);
        if (!orphaned.TryGetValue(definition, out value))
        {
            return false;
        }

        orphaned.Remove(definition);
        return true;
    }

    private static Toggle ParseToggle(string raw, Toggle fallback)
    {
        // Trimmed and case-insensitive, so " on " gives On. Enum.TryParse also accepts numbers, so
        // "1" gives On, while text such as "yes" returns the fallback.
        return Enum.TryParse(raw == null ? "" : raw.Trim(), true, out Toggle parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Like BindOrdered but with no Order, and with an optional value range that BepInEx applies to
    /// the entry.
    /// </summary>
    private ConfigEntry<T> BindLocal<T>(string section, string key, T defaultValue, string description, AcceptableValueBase acceptableValues = null)
    {
        return Config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }

    private void OnDestroy()
    {
        NotificationSystem.Shutdown();
        // Null-conditional because Awake can throw before _harmony is assigned.
        _harmony?.UnpatchSelf();
        if (Config != null)
        {
            Config.Save();
        }
    }
}
