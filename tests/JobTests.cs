/*
 * Drives the plug-in end to end. Each test calls Start to load it into a fresh config folder,
 * feeds text commands through Run, and then checks one of four things: the panel rows, the game's
 * message and damage-text lists, the config file, or the live settings. Run fails as soon as a
 * command answers with anything but an empty string. Rows and Texts advance a 0.01 s tick before
 * reading, so timing checks must allow for those extra frames. Tests that seed the config write
 * the file before Start, so the plug-in reads it on load.
 */
using System.IO;
using Example;
using System.Linq;
using TMPro;
using UnityEngine;
using WiresNotificationOverhaul;
using Xunit;

namespace Tests;

// One test a job, each through the plug-in as its host loads it and the game's own methods.
public sealed class JobTests : PluginTest
{
    /// <summary>
    /// A fresh folder gets a config whose first line is the current version's stamp. The count
    /// takes lines that are not comments and contain " = ", so adding or removing a setting changes
    /// the expected 19. While the plug-in is loaded, a TopLeft pickup never reaches the game's own
    /// message list.
    /// </summary>
    [Fact]
    public void LoadingWritesTheStampedConfigAndUnloadingRemovesThePatchesAndSaves()
    {
        Start();
        string[] lines = File.ReadAllLines(ConfigPath);
        Assert.Equal(Stamp(WiresNotificationOverhaulPlugin.PluginVersion), lines[0]);
        Assert.Equal(19, lines.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Run("msg TopLeft 2 Wood $msg_added $item_wood");
        Assert.Empty(Host.MessageHud.m_shown);

        // The file is deleted before "quit" so the test can see that unloading writes it again. Do
        // is called directly because "quit" answers null, which Run would reject. Afterwards the
        // same message reaches the game's hud with its location prefix.
        File.Delete(ConfigPath);
        Assert.Null(Host.Do("quit"));
        Assert.True(File.Exists(ConfigPath));
        Run("msg TopLeft 2 Wood $msg_added $item_wood");
        Assert.Equal("TopLeft: Added Wood x2 [Wood]", Assert.Single(Host.MessageHud.m_shown));
    }

    /// <summary>
    /// The config is stamped 1.0.70 and still uses the older key layout. Loading it is expected to
    /// do four things. It writes a backup with the 1.0.61 suffix. It moves placement into 3-
    /// Position, where Icons On Right = On becomes Right and the panel position key is renamed. It
    /// moves both XP keys into 4- XP Notifications, where "on" and "1" each become "On". It drops
    /// the old keys, while unrelated keys such as Text Font Size stay put.
    /// </summary>
    [Fact]
    public void OlderPositionAndXpKeysMoveToTheirNewSections()
    {
        WriteConfig(Stamp("1.0.70"),
            "[2- General]", "Notification Placement = NearCrosshair", "Icons On Right = On",
            "Notifications Panel Position = {\"x\":12.0,\"y\":-34.0}", "Text Font Size = 20",
            "[3- Notification Sources]", "XP Gain Notifications = on", "Show Current / Required XP = 1");
        Start();
        Assert.True(File.Exists(ConfigPath + ".position-migration-1.0.61.bak"));
        Assert.Equal("NearCrosshair", Saved("3- Position", "Position Preset"));
        Assert.Equal("Right", Saved("3- Position", "Notification Text Alignment"));
        Assert.Equal("{\"x\":12.0,\"y\":-34.0}", Saved("3- Position", "Notification Panel Position"));
        Assert.Null(Saved("2- General", "Notification Placement"));
        Assert.Equal("20", Saved("2- General", "Text Font Size"));
        Assert.Equal("On", Saved("4- XP Notifications", "XP Gain Notifications"));
        Assert.Equal("On", Saved("4- XP Notifications", "Show Current / Required XP"));
        Assert.Null(Saved("3- Notification Sources", "XP Gain Notifications"));
    }

    /// <summary>
    /// With an old stamp and a non-default preset, the stored position survives Start and is only
    /// replaced after a 0.1 s tick. BottomRight then yields Right alignment and (-68, 30). The
    /// final set and tick check that the preset is applied once: a position set afterwards is kept.
    /// </summary>
    [Fact]
    public void AnOldStampWithAPresetHasThePresetAppliedOnceTheHudIsReady()
    {
        WriteConfig(Stamp("1.0.50"),
            "[3- Position]", "Position Preset = BottomRight", "Notification Text Alignment = Left",
            "Notification Panel Position = {\"x\":5.0,\"y\":5.0}");
        Start();
        Assert.Equal("{\"x\":5.0,\"y\":5.0}", Setting("3- Position", "Notification Panel Position"));
        Run("tick 0.1");
        Assert.Equal("Right", Setting("3- Position", "Notification Text Alignment"));
        Assert.Equal("{\"x\":-68.0,\"y\":30.0}", Setting("3- Position", "Notification Panel Position"));
        Run("set 3- Position | Notification Panel Position | {\"x\":1.0,\"y\":2.0}", "tick 0.1");
        Assert.Equal("{\"x\":1.0,\"y\":2.0}", Setting("3- Position", "Notification Panel Position"));
    }

    /// <summary>
    /// Pickups of the same item merge by adding their counts, so 3 and 2 Wood become one x5 row.
    /// All five plain lines then show together.
    /// </summary>
    [Fact]
    public void TopLeftMessagesMergeAreCappedFadeExpireAndHide()
    {
        Start();
        Run("msg TopLeft 3 Wood $msg_added $item_wood", "msg TopLeft 2 Wood $msg_added $item_wood");
        Assert.Equal(new[] { "Added Wood x5" }, Texts());
        Run("msg TopLeft 0 - Line 1", "msg TopLeft 0 - Line 2", "msg TopLeft 0 - Line 3", "msg TopLeft 0 - Line 4", "msg TopLeft 0 - Line 5");
        Assert.Equal(new[] { "Line 1", "Line 2", "Line 3", "Line 4", "Line 5" }, Texts());

        // Counting the 0.01 s ticks taken by Texts, the rows are a little over 3.5 s old here and
        // each is part-way faded. The next 0.5 s removes every row.
        Run("tick 3.5");
        Assert.All(Host.Rows(), row => Assert.InRange(row.Alpha, 0.3f, 0.7f));
        Run("tick 0.5");
        Assert.Empty(Host.Rows());

        Run("msg TopLeft 0 - Line 6");
        Assert.Single(Texts());
        // After "hideall", "hidden on" stops a new message from reaching the stack and the game's
        // hud alike.
        Run("hideall");
        Assert.Empty(Texts());
        Run("hidden on", "msg TopLeft 0 - Line 7");
        Assert.Empty(Texts());
        Assert.Empty(Host.MessageHud.m_shown);
    }

    /// <summary>
    /// A Center message moved into the stack keeps the FFCC00 colour at full alpha. Turning
    /// Preserve Center Message Color off recolours the existing row to white without a new message.
    /// </summary>
    [Fact]
    public void CenterMessagesMoveIntoTheStackWithTheirColourUnlessLeftToTheGame()
    {
        Start();
        Run("msg Center 0 - The ground shakes");
        Assert.Equal(new Host.Row("The ground shakes", "-", "FFCC00", 1f), Assert.Single(Rows()));
        Run("set 3- Notification Sources | Preserve Center Message Color | Off");
        Assert.Equal("FFFFFF", Assert.Single(Rows()).Color);

        // With moving turned off, Center messages go back to the game's hud. With Pickup
        // Notifications Only on, a plain TopLeft line also goes to the game while the pickup still
        // stacks.
        Run("set 3- Notification Sources | Move Center Notifications To Stack | Off", "msg Center 0 - The ground shakes again");
        Assert.Equal("Center: The ground shakes again", Assert.Single(Host.MessageHud.m_shown));
        Run("set 2- General | Pickup Notifications Only | On", "hideall", "msg TopLeft 0 - A plain line", "msg TopLeft 2 Wood $msg_added $item_wood");
        Assert.Equal(new[] { "Added Wood x2" }, Texts());
        Assert.Equal("TopLeft: A plain line", Assert.Single(Host.MessageHud.m_shown));
    }

    /// <summary>
    /// In compact mode a TopLeft add shortens to a plus count, and a Center add to a minus count. A
    /// skill-up becomes "LVL." with a gold level. A status sentence becomes one word with a
    /// matching icon, and "Stacked 12 items" loses its trailing word.
    /// </summary>
    [Fact]
    public void CompactModeShortensCountsLevelsStatusAndTableLinesButKeepsAnotherLanguage()
    {
        Start();
        Run("set 2- General | Compact Mode | On",
            "msg TopLeft 3 Wood $msg_added $item_wood",
            "msg Center 2 Wood $msg_added $item_wood",
            "msg TopLeft 0 - $msg_skillup $skill_woodcutting: 12",
            "msg TopLeft 0 - $se_cold_start",
            "msg TopLeft 0 - Stacked 12 items");
        Assert.Equal(new[] { "+3", "-2", "LVL. <color=#E7C745>12</color>", "Cold", "Stacked 12" }, Texts());
        Assert.Equal("Cold", Host.Rows()[3].Icon);

        // Under German, the skill-up keeps its full localised sentence but still colours the
        // level, while the pickup count still shortens to +4.
        Run("hideall", "lang German", "msg TopLeft 0 - $msg_skillup $skill_woodcutting: 13", "msg TopLeft 4 Wood $msg_added $item_wood");
        Assert.Equal(new[] { "Fertigkeit verbessert Holzfällen: <color=#E7C745>13</color>", "+4" }, Texts());
    }

    /// <summary>
    /// The values from both meals are added into a single row, with each stat in its own colour and
    /// the row itself in FFCC00.
    /// </summary>
    [Fact]
    public void FoodStatsAreSummedIntoOneColouredRow()
    {
        Start();
        Run("eat CookedMeat", "eat CookedMeat");
        Host.Row row = Assert.Single(Rows());
        Assert.Equal("<color=#D95056>+60</color>  <color=#E7C745>+25</color>", row.Text);
        Assert.Equal("FFCC00", row.Color);
    }

    /// <summary>
    /// Two recipes and the workbench itself group under "(Workbench)", while the building piece
    /// gets its own row. After 0.5 s the row's icon moves from the first recipe to the second. The
    /// game's log keeps each original message, but none of them is shown on its hud.
    /// </summary>
    [Fact]
    public void UnlocksAreGroupedByStationWithCyclingIconsAndKeptInTheLog()
    {
        Start();
        Run("learn recipe FishingRod", "learn recipe ArmorTrollLeatherChest", "learn station piece_workbench", "learn piece wood_wall");
        Assert.Equal(new[] { "3 new unlocks (Workbench)", "1 new unlock (New building piece)" }, Texts());
        Assert.Equal("FishingRod", Host.Rows()[0].Icon);
        Run("tick 0.5");
        Assert.Equal("ArmorTrollLeatherChest", Host.Rows()[0].Icon);
        Assert.Equal(new[] { "$msg_newrecipe: $item_fishingrod", "$msg_newrecipe: $item_chest_troll", "$msg_newstation: $piece_workbench", "$msg_newpiece: $piece_woodwall" },
            Host.MessageHud.GetLog());
        Assert.Empty(Host.MessageHud.m_shown);
    }

    /// <summary>
    /// The ticks are plain Run calls with no extra frames. After 10 s the minor healing mead
    /// reports "available". After 20 s only the frost resistance mead row remains, reporting
    /// "expired", and the game's own stop messages never appear.
    /// </summary>
    [Fact]
    public void PotionsThatRunOutShowAvailableOrExpiredInsteadOfTheGamesStopMessage()
    {
        Start();
        Run("drink MeadHealthMinor", "drink MeadFrostResist");
        for (int second = 0; second < 10; second++) Run("tick 1");
        Assert.Equal(new[] { "Minor healing mead available" }, Host.Rows().Select(row => row.Text));
        for (int second = 0; second < 10; second++) Run("tick 1");
        Assert.Equal(new[] { "Frost resistance mead expired" }, Host.Rows().Select(row => row.Text));
        Assert.Empty(Host.MessageHud.m_shown);
    }

    /// <summary>
    /// The required XP is 1 here. A 0.5 raise shows 50.0%, then +0.5xp once percent is off. A
    /// further 0.25 shows 0.75/1xp, so progress accumulates across raises. Run also reaches 0.75
    /// (0.5 then 0.25), so raises of hidden skills are still tracked.
    /// </summary>
    [Fact]
    public void SkillXpShowsTheGainProgressOrPercentAndLeavesOutRunAndJump()
    {
        Start();
        Run("set 4- XP Notifications | XP Gain Notifications | On", "raise Woodcutting 0.5", "raise Run 0.5", "raise Jump 0.5");
        Assert.Equal(new[] { "Woodcutting 50.0%" }, Texts());
        Run("set 4- XP Notifications | Show XP Progress As Percent | Off");
        Assert.Equal(new[] { "Woodcutting +0.5xp" }, Texts());
        Run("set 4- XP Notifications | Show Current / Required XP | On", "raise Woodcutting 0.25");
        Assert.Equal(new[] { "Woodcutting 0.75/1xp" }, Texts());
        Run("set 4- XP Notifications | No Notifications For Running And Jumping | Off", "raise Run 0.25");
        Assert.Equal(new[] { "Woodcutting 0.75/1xp", "Run 0.75/1xp" }, Texts());
    }

    /// <summary>
    /// The raise made before popups are enabled adds nothing to the list. Afterwards, Woodcutting
    /// produces a popup at the player's position and Run does not. Once the movement filter is off,
    /// a Swim raise produces one too.
    /// </summary>
    [Fact]
    public void InWorldXpPopupsShowOnThePlayerButNotForMovementSkills()
    {
        Start();
        Run("raise Woodcutting 0.1", "set 4- XP Notifications | In-World XP Popups | On", "raise Woodcutting 0.5", "raise Run 0.5");
        Assert.Equal(new[] { "+0.5xp at (10, 32, -4)" }, Host.DamageText.m_shown);
        Run("set 4- XP Notifications | No In-World Popups For Movement Skills | Off", "raise Swim 0.25");
        Assert.Equal("+0.25xp at (10, 32, -4)", Host.DamageText.m_shown.Last());
    }

    /// <summary>
    /// Repaired items and pieces both use gold with their own icon. The second repair of the wall
    /// at 100 reports that no repair was needed. Switching compact mode on rewrites the existing
    /// rows in short form.
    /// </summary>
    [Fact]
    public void RepairsShowTheirIconInGoldForItemsAndPieces()
    {
        Start();
        Run("wear ArmorTrollLeatherChest 400", "hideall", "repair item", "repair piece wood_wall 50", "repair piece wood_wall 100");
        Assert.Equal(new[]
        {
            new Host.Row("Repaired Troll leather tunic", "ArmorTrollLeatherChest", "E7C745", 1f),
            new Host.Row("Repaired Wood wall", "WoodWall", "E7C745", 1f),
            new Host.Row("Wood wall doesn't need repair", "WoodWall", "E7C745", 1f),
        }, Rows());
        Run("set 2- General | Compact Mode | On");
        Assert.Equal(new[] { "Repaired", "Repaired", "No repair needed" }, Texts());
    }

    [Fact]
    public void ContextIconsComeFromTheStationTheFishTheRodAndTheEquipment()
    {
        Start();
        Run("set 2- General | Compact Mode | On", "station", "catch Fish1", "snap", "wear ArmorTrollLeatherChest 1000");
        Assert.Equal(new[]
        {
            ("Requires roof", "Workbench"), ("Caught Perch", "Fish1"), ("Line snapped", "FishingRod"),
            ("Troll leather tunic equipped", "ArmorTrollLeatherChest"),
        }, Rows().Select(row => (row.Text, row.Icon)));
    }

    /// <summary>
    /// A fortified skill-up reaches the game's log with its level wrapped in 3380E6.
    /// </summary>
    [Fact]
    public void FortifiedSkillLevelsAreLoggedInTheSelectionColour()
    {
        Start();
        Run("msg TopLeft 0 - Fortified skill improved Woodcutting: 25");
        Assert.Equal("Fortified skill improved Woodcutting: <color=#3380E6>25</color>", Host.MessageHud.GetLog().Last());
    }

    /// <summary>
    /// Each preset sets the panel's alignment and offset. The later settings redraw the existing
    /// row once the inventory opens. The colour's alpha byte is dropped from the row colour, and
    /// Right alignment moves the icon after the text. The panel's canvas must sort exactly one
    /// below the inventory's.
    /// </summary>
    [Fact]
    public void PresetsPlaceThePanelAndAppearanceChangesRedrawTheRows()
    {
        Start();
        Run("msg TopLeft 0 - Line", "set 3- Position | Position Preset | BottomRight");
        Assert.StartsWith("panel: BottomRight, Right, at (-68.0, 30.0)", Host.Describe());
        Run("set 3- Position | Position Preset | NearCrosshair");
        Assert.StartsWith("panel: NearCrosshair, Right, at (-58.0, 0.0)", Host.Describe());
        Run("set 3- Position | Position Preset | Default");
        Assert.StartsWith("panel: Default, Left, at (40.0, -160.0)", Host.Describe());

        Run("set 3- Position | Notification Text Alignment | Right", "set 2- General | Icon Size | 40",
            "set 2- General | Text Font Size | 22", "set 2- General | Text Color | FF0000FF", "inventory open");
        Assert.Equal("FF0000", Assert.Single(Rows()).Color);
        Transform content = Host.Panel().GetChild(0).Find("Content");
        Assert.Equal(1, content.Find("Icon").GetSiblingIndex());
        Assert.Equal(new Vector2(40f, 40f), content.Find("Icon").GetComponent<RectTransform>().sizeDelta);
        TMP_Text text = content.Find("Text").GetComponent<TMP_Text>();
        Assert.Equal(TextAlignmentOptions.Right, text.alignment);
        Assert.Equal(22f, text.fontSize);
        Assert.Equal(Host.InventoryGui.GetComponent<Canvas>().sortingOrder - 1, Host.Panel().GetComponent<Canvas>().sortingOrder);
    }
}
