// The game's text tables for the host example: English, and a small German one.
using System.Collections.Generic;

namespace Example;

/// <summary>
/// Token tables that Host registers with Localization under "English" and "German". The keys are
/// the $-tokens used by the items, pieces, skills, status effects and messages set up in Host.
/// </summary>
public static class Texts
{
    /// <summary>
    /// The full table holds every token Host uses. The skill keys are the lower-case skill names,
    /// e.g. "$skill_woodcutting". "Repaired $1" keeps a $1 slot in its text.
    /// </summary>
    public static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["$msg_added"] = "Added",
        ["$msg_repaired"] = "Repaired $1",
        ["$msg_doesnotneedrepair"] = "doesn't need repair",
        ["$msg_stationneedroof"] = "The crafting station needs a roof.",
        ["$msg_caught"] = "You caught",
        ["$msg_fishing_linesnapped"] = "Your fishing line snapped!",
        ["$msg_skillup"] = "Skill improved",
        ["$msg_newrecipe"] = "New recipe",
        ["$msg_newpiece"] = "New building piece",
        ["$msg_newstation"] = "New crafting station",
        ["$inventory_logs_new"] = "new",
        ["$item_food_health"] = "Health",
        ["$item_food_stamina"] = "Stamina",
        ["$item_food_eitr"] = "Eitr",
        ["$item_wood"] = "Wood",
        ["$item_cookedmeat"] = "Cooked meat",
        ["$item_mead_hp_minor"] = "Minor healing mead",
        ["$item_mead_frostres"] = "Frost resistance mead",
        ["$item_fishingrod"] = "Fishing rod",
        ["$item_chest_troll"] = "Troll leather tunic",
        ["$item_fish1"] = "Perch",
        ["$piece_workbench"] = "Workbench",
        ["$piece_woodwall"] = "Wood wall",
        ["$skill_run"] = "Run",
        ["$skill_jump"] = "Jump",
        ["$skill_swim"] = "Swim",
        ["$skill_woodcutting"] = "Woodcutting",
        ["$skill_fishing"] = "Fishing",
        ["$se_cold_name"] = "Cold",
        ["$se_cold_start"] = "You are now cold.",
        ["$se_cold_stop"] = "You are warming up.",
        ["$se_trollset_name"] = "Troll set",
        ["$se_trollset_start"] = "You feel sneaky.",
        ["$se_trollset_stop"] = "You no longer feel sneaky.",
        ["$se_potion_stop"] = "The mead's effect wore off.",
    };

    /// <summary>
    /// Covers only six tokens: the "Added" and skill-up messages, "new", wood, woodcutting and the
    /// cold start message. After "lang German", every other token has no German entry here.
    /// </summary>
    public static readonly Dictionary<string, string> German = new Dictionary<string, string>
    {
        ["$msg_added"] = "Erhalten",
        ["$msg_skillup"] = "Fertigkeit verbessert",
        ["$inventory_logs_new"] = "neu",
        ["$item_wood"] = "Holz",
        ["$skill_woodcutting"] = "Holzfällen",
        ["$se_cold_start"] = "Dir ist jetzt kalt.",
    };
}
