/*
 * Checks the rules the jobs rest on by calling them directly: compact detection and text, status
 * and message shortening, the sentence rules of CompactV11, food parsing under another culture, XP
 * percent rounding, mead classification and migration edge cases. Percent and IsCooldownMead are
 * private statics reached by reflection, so renaming them or changing their parameters breaks
 * these tests at run time rather than at compile time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using WiresNotificationOverhaul;
using Xunit;
using Kind = WiresNotificationOverhaul.CompactFormat.Kind;

namespace Tests;

// The rules that the jobs rest on, related cases grouped.
public sealed class RuleTests : PluginTest
{
    /// <summary>
    /// The same added-item text gives Deposited when the third argument is true and Pickup
    /// otherwise. Matching ignores case, and null inputs give Other. A deposit with amount 0 and no
    /// icon becomes "-1" followed by the text, whereas amount 4 without hasIcon given becomes just
    /// "-4". Levels default to gold, and a colour argument overrides it.
    /// </summary>
    [Fact]
    public void DetectTakesTheFirstMatchingRuleAndTextPicksEachKindsOutput()
    {
        Assert.Equal(Kind.Deposited, CompactFormat.Detect("$msg_added $item_wood", "Added Wood", true));
        Assert.Equal(Kind.Pickup, CompactFormat.Detect("$msg_added $item_wood", "Added Wood"));
        Assert.Equal(Kind.NewUnlocks, CompactFormat.Detect("$msg_added 3 $inventory_logs_new", ""));
        Assert.Equal(Kind.FortifiedLevel, CompactFormat.Detect("FORTIFIED SKILL IMPROVED Run 3", ""));
        Assert.Equal(Kind.Rested, CompactFormat.Detect("", "You are now feeling rested"));
        Assert.Equal(Kind.Resting, CompactFormat.Detect(null, " resting "));
        Assert.Equal(Kind.Other, CompactFormat.Detect(null, null));

        Assert.Equal("-1 Added Wood", CompactFormat.Text(Kind.Deposited, "$msg_added $item_wood", "Added Wood", 0, true, hasIcon: false));
        Assert.Equal("-4", CompactFormat.Text(Kind.Deposited, "$msg_added $item_wood", "Added Wood", 4, true));
        Assert.Equal("+3 new unlocks", CompactFormat.Text(Kind.NewUnlocks, "3 $inventory_logs_new", "3 new", 0, true));
        Assert.Equal("Rested (5)", CompactFormat.Text(Kind.Rested, "$se_rested_start (Comfort: 5)", "Rested", 0, true));
        Assert.Equal("Requires roof", CompactFormat.Text(Kind.Other, " $msg_stationneedroof ", "The station needs a roof", 0, true));
        Assert.Equal("Wood x3", CompactFormat.Text(Kind.Pickup, "$msg_added $item_wood", "Wood", 3, false));
        Assert.Equal("Wood", CompactFormat.Text(Kind.Pickup, "$msg_added $item_wood", "Wood", 0, true));
        Assert.Equal("Woodcutting: <color=#E7C745>12</color>", CompactFormat.Text(Kind.Level, "", "Woodcutting: 12", 0, false));
        Assert.Equal("Skill up LVL. <color=#123456>7</color>", CompactFormat.Text(Kind.FortifiedLevel, "$msg_skillup x 7", "Skill up", 0, false, "#123456"));
        Assert.Equal("Thing x2", CompactFormat.Text(Kind.Other, "", "Thing", 2, true));
    }

    /// <summary>
    /// Assert.Same shows an unmatched sentence comes back as the very same string: "You are now on
    /// fire" matches no rule while "You are on fire!" does. ShortenMessage trims first and tries
    /// status wording before the table and its own patterns. A "Server:" prefix is dropped on the
    /// way to "World saved (12ms)".
    /// </summary>
    [Fact]
    public void ShortenMessageTriesStatusThenTheTableThenItsOwnPatterns()
    {
        string nowOnFire = "You are now on fire";
        Assert.Same(nowOnFire, CompactFormat.SimplifyStatusSentence(nowOnFire));
        Assert.Equal("Burning", CompactFormat.SimplifyStatusSentence("You are on fire!"));
        Assert.Equal("Cold", CompactFormat.SimplifyStatusSentence("You are now cold."));
        Assert.Equal("Warm", CompactFormat.SimplifyStatusSentence("You feel WARM"));
        Assert.Equal("Dry", CompactFormat.SimplifyStatusSentence("You are no longer wet."));
        Assert.Equal("You are !", CompactFormat.SimplifyStatusSentence("You are !"));

        Assert.Equal("Cold", CompactFormat.ShortenMessage(" You are now cold. "));
        Assert.Equal("Line snapped", CompactFormat.ShortenMessage("Your fishing line snapped!"));
        Assert.Equal("Achievements disabled", CompactFormat.ShortenMessage("Achievements are disabled for this world."));
        Assert.Equal("World saved (12ms)", CompactFormat.ShortenMessage("Server: world saved in 12 ms"));
        Assert.Equal("Auto pickup: on", CompactFormat.ShortenMessage("Automatic pickup: on"));
        Assert.Equal("5 Wood", CompactFormat.ShortenMessage("You have received 5 Wood."));
        Assert.Equal("Unlocked Bronze", CompactFormat.ShortenMessage("You discovered Bronze"));
        Assert.Equal("saved the map", CompactFormat.ShortenMessage("You have saved the map"));
        Assert.Equal("Something else", CompactFormat.ShortenMessage("  Something else  "));
    }

    /// <summary>
    /// A rule must match the whole sentence. Leading tags, extra words, or a sentence with no count
    /// all give null. A count of 0 has its own wording, and "fire" and "forge" hit different rules.
    /// </summary>
    [Fact]
    public void CompactV11TakesTheFirstRuleThatMatchesTheWholeSentence()
    {
        Assert.Equal("Nothing stacked", Format("Stacked 0 items."));
        Assert.Equal("Stacked 7", Format("Stacked 7 items"));
        Assert.Equal("World saved (12ms)", Format("World saved in 12 ms"));
        Assert.Equal("World saved", Format("World has been saved."));
        Assert.Equal("Requires nearby fire", Format("You need a fire nearby."));
        Assert.Equal("Need nearby forge", Format("You need a forge nearby"));
        Assert.Equal("Wolf", Format("Your pet Wolf leveled up"));
        Assert.Null(Format("Nothing to stack"));
        Assert.Null(Format("<b>Stacked 3 items</b>"));
        Assert.Null(Format("I have stacked 3 items"));
    }

    private static string Format(string text) => CompactV11.TryFormat(text, out string compact) ? compact : null;

    /// <summary>
    /// The culture is set before Start because the base constructor resets it to invariant. "+12,5"
    /// and "+12.5" are both read as 12.5 and summed to 25, next to the eitr value in its own
    /// colour.
    /// </summary>
    [Fact]
    public void FoodValuesReadUnderACommaDecimalCulture()
    {
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        CultureInfo.CurrentCulture = comma;
        Start();
        Run("msg Center 0 - +12,5 $item_food_health", "msg Center 0 - +12.5 $item_food_health  +3 $item_food_eitr");
        Assert.Equal(new[] { "<color=#D95056>+25</color>  <color=#B879E2>+3</color>" }, Texts());
    }

    /// <summary>
    /// 37/120 is 30.83%, which gives 30.8%. 12.25f is exact, so 12.25% is a true half and rounds up
    /// to 12.3%, where banker's rounding would give 12.2%. 250/200 clamps to 100.0% and a negative
    /// current to 0.0%.
    /// </summary>
    [Fact]
    public void XpPercentRoundsHalfAwayFromZeroAndStaysWithinZeroToHundred()
    {
        MethodInfo percent = typeof(NotificationSystem).GetMethod("Percent", BindingFlags.NonPublic | BindingFlags.Static);
        string Percent(float current, float required) => (string)percent.Invoke(null, new object[] { current, required });
        Assert.Equal("30.8%", Percent(37f, 120f));
        Assert.Equal("12.3%", Percent(12.25f, 100f));
        Assert.Equal("100.0%", Percent(250f, 200f));
        Assert.Equal("0.0%", Percent(-5f, 100f));
    }

    /// <summary>
    /// A "lingering" token wins over a cooldown icon. The cooldown icon alone is enough for a plain
    /// token, and a minor health token counts without it. Among the stats, stamina over time
    /// lasting the whole ttl is not a cooldown, while 5 s of a 10 s ttl is.
    /// </summary>
    [Fact]
    public void PotionCooldownClassificationTakesKeywordsThenIconThenStats()
    {
        MethodInfo classify = typeof(PotionEffectTracker).GetMethod("IsCooldownMead", BindingFlags.NonPublic | BindingFlags.Static);
        bool IsCooldown(StatusEffect effect, string token) => (bool)classify.Invoke(null, new object[] { effect, token });
        Assert.False(IsCooldown(new SE_Stats { m_cooldownIcon = true, m_healthUpFront = 10f }, "$item_mead_lingering_health"));
        Assert.True(IsCooldown(new StatusEffect { m_cooldownIcon = true }, "$item_thing"));
        Assert.True(IsCooldown(new StatusEffect(), "$item_mead_hp_minor"));
        Assert.False(IsCooldown(new StatusEffect(), "$item_mead_frostres"));
        Assert.False(IsCooldown(new SE_Stats { m_healthUpFront = 10f, m_healthRegenMultiplier = 1.5f }, "$item_mead_health"));
        Assert.False(IsCooldown(new SE_Stats { m_ttl = 10f, m_staminaOverTime = 5f, m_staminaOverTimeDuration = 10f }, "$item_mead_stamina"));
        Assert.True(IsCooldown(new SE_Stats { m_ttl = 10f, m_staminaOverTime = 5f, m_staminaOverTimeDuration = 5f }, "$item_thing"));
    }

    /// <summary>
    /// When the stamp is not a version, there is no backup and both the preset and the stored
    /// position stay as written even after a tick, unlike the 1.0.50 case.
    /// </summary>
    [Fact]
    public void MigrationLeavesAConfigWithoutLegacyKeysOrWithAMalformedStampAsItIs()
    {
        WriteConfig(Stamp("not-a-version"),
            "[3- Position]", "Position Preset = BottomRight", "Notification Panel Position = {\"x\":5.0,\"y\":5.0}");
        Start();
        Run("tick 0.1");
        Assert.False(File.Exists(ConfigPath + ".position-migration-1.0.61.bak"));
        Assert.Equal("BottomRight", Setting("3- Position", "Position Preset"));
        Assert.Equal("{\"x\":5.0,\"y\":5.0}", Setting("3- Position", "Notification Panel Position"));
    }
}
