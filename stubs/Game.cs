// Stand-in for the game's own classes, public as a publicized game assembly shows them, with only
// the members that the plug-in and the host example call. Each method that the plug-in patches
// does the game's plain part and is kept from inlining, so that a patch takes effect when the game
// itself calls it. Nothing is drawn: what the game would show, it records.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Records as text what the game would put on screen. Player.Message hands each message to
/// MessageHud.ShowMessage, which localizes it through Localization.instance and adds it to m_shown.
/// Unlock notices from the AddKnown methods go through QueueUnlockMsg, which also keeps a log
/// trimmed to m_maxLogMessages. Status effects, skills, eating, repair and the crafting-station
/// check reach the screen by those same paths, while FishingFloat.Catch returns its message
/// instead. The static instance fields are set in each component's Awake, which runs when the
/// component is added, and the base Character.Message drops its message, so only the player's
/// messages are recorded.
/// </summary>
public static class StringExtensionMethods
{
    // The same number for the same text in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 17;
            foreach (char c in str) hash = hash * 31 + c;
            return hash;
        }
    }
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public void AddLanguage(string language, Dictionary<string, string> words) => m_languages[language] = words;
    public void SetLanguage(string language) => m_language = language;
    public string GetSelectedLanguage() => m_language;

    // Replaces each $token from the selected language's table (English when it lacks one), then
    // $1, $2... with the given words, localized in turn.
    public string Localize(string text, params string[] words)
    {
        if (text == null) return null;
        text = Regex.Replace(text, @"\$\w+", match => Word(m_language, match.Value) ?? Word("English", match.Value) ?? match.Value);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }

    private string Word(string language, string token)
    {
        return m_languages.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(token, out string word) ? word : null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public int m_maxLogMessages = 20;
    private readonly List<string> m_messageLog = new List<string>();
    // What the game showed itself, as it would draw it.
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public List<string> GetLog() => m_messageLog;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool flag = false, bool showDespiteHiddenHUD = false)
    {
        if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return;
        string localized = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_shown.Add(type + ": " + localized + (amount > 1 ? " x" + amount : "") + (icon != null ? " [" + icon.name + "]" : ""));
    }

    // The game's own messages are recorded, not drawn, so a frame has nothing of theirs to age.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMessage(float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideAll() => m_shown.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_shown.Add("Unlock: " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(description) + (icon != null ? " [" + icon.name + "]" : ""));
        m_messageLog.Add(topic + ": " + description);
        while (m_messageLog.Count > m_maxLogMessages) m_messageLog.RemoveAt(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public Image m_crosshair;
    public RectTransform m_healthBarRoot;
    public GuiBar m_staggerProgress;
    public Animator m_staggerAnimator;
    public bool m_userHidden;

    private void Awake() => instance = this;

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class GuiBar : MonoBehaviour
{
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    // The popups it would draw, on this machine only.
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowText(Vector3 pos, string text) => m_shown.Add(text + " at (" + pos.x + ", " + pos.y + ", " + pos.z + ")");
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.gameObject.activeInHierarchy;

    // Repairs the first worn item the local player carries.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        if (worn.Count == 0) return;
        worn[0].m_durability = worn[0].GetMaxDurability();
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", worn[0].m_shared.m_name));
    }
}

public class InventoryElement : MonoBehaviour
{
    public GameObject m_selected;
    public Color HighlightOriginalColor;
}

public class Game : MonoBehaviour
{
    public static float m_skillGainRate = 1f;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
}

public class StatusEffect : Object
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_cooldownIcon;
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public string m_repeatMessage = "";
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_staminaUpFront;
    public float m_eitrUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    // Damage modifiers; only their count is read.
    public List<string> m_mods = new List<string>();
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(effect => effect.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    // Adds a copy of the effect and shows its start message; an effect already on restarts.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        StatusEffect added = Object.Instantiate(statusEffect);
        added.m_time = 0f;
        m_statusEffects.Add(added);
        if (!string.IsNullOrEmpty(added.m_startMessage)) m_character.Message(MessageHud.MessageType.TopLeft, added.m_startMessage);
        return added;
    }

    // Ages the effects, removes the expired ones and shows each one's stop message.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.m_time += dt;
            if (effect.m_ttl <= 0f || effect.m_time < effect.m_ttl) continue;
            m_statusEffects.Remove(effect);
            if (!string.IsNullOrEmpty(effect.m_stopMessage)) m_character.Message(MessageHud.MessageType.TopLeft, effect.m_stopMessage);
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        worn.AddRange(m_inventory.Where(item => item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()));
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public bool m_equipped;

        public float GetMaxDurability() => m_shared.m_maxDurability;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public class SharedData
    {
        public string m_name = "";
        public Sprite[] m_icons = new Sprite[0];
        public float m_food;
        public float m_foodStamina;
        public float m_foodEitr;
        public bool m_useDurability;
        public float m_maxDurability = 100f;
        public StatusEffect m_consumeStatusEffect;
        public StatusEffect m_equipStatusEffect;
        public StatusEffect m_setStatusEffect;
    }

    // The local player eats the item: its food stats show in the centre, its effect goes on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Eat()
    {
        Player player = Player.m_localPlayer;
        SharedData shared = m_itemData.m_shared;
        if (player == null) return false;
        var stats = new List<string>();
        if (shared.m_food > 0f) stats.Add("+" + shared.m_food + " $item_food_health");
        if (shared.m_foodStamina > 0f) stats.Add("+" + shared.m_foodStamina + " $item_food_stamina");
        if (shared.m_foodEitr > 0f) stats.Add("+" + shared.m_foodEitr + " $item_food_eitr");
        if (stats.Count > 0) player.Message(MessageHud.MessageType.Center, string.Join("  ", stats));
        if (shared.m_consumeStatusEffect != null) player.GetSEMan().AddStatusEffect(shared.m_consumeStatusEffect, true);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Food, Meads, Feasts }

    public string m_name = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_haveRoof;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_haveRoof) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
        return false;
    }
}

public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
}

public class FishingFloat : MonoBehaviour
{
    // Hands the fish to its catcher and returns the message to show for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Catch(Fish fish, Character owner)
    {
        ItemDrop.ItemData item = fish.GetComponent<ItemDrop>().m_itemData;
        (owner as Humanoid)?.GetInventory().AddItem(item);
        return "$msg_caught " + item.m_shared.m_name;
    }

    public void LineSnapped(Character owner) => owner.Message(MessageHud.MessageType.Center, "$msg_fishing_linesnapped");
}

public class Character : MonoBehaviour
{
    protected readonly SEMan m_seman;

    public Character()
    {
        m_seman = new SEMan(this);
    }

    public SEMan GetSEMan() => m_seman;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // Equips the item; its equip effect goes on.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private Skills m_skills;
    public Piece m_hoveringPiece;

    public Skills GetSkills() => m_skills ?? (m_skills = new Skills(this));
    public Piece GetHoveringPiece() => m_hoveringPiece;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_consumeStatusEffect == null) return false;
        m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        return true;
    }

    // Repairs the hovered piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair()
    {
        Piece piece = GetHoveringPiece();
        if (piece == null) return;
        if (piece.m_health >= piece.m_maxHealth)
        {
            Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_doesnotneedrepair");
            return;
        }
        piece.m_health = piece.m_maxHealth;
        Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_repaired", piece.m_name));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(Recipe recipe)
    {
        ItemDrop.ItemData item = recipe.m_item.m_itemData;
        MessageHud.instance.QueueUnlockMsg(item.GetIcon(), "$msg_newrecipe", item.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece) => MessageHud.instance.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownStation(CraftingStation station) => MessageHud.instance.QueueUnlockMsg(station.m_icon, "$msg_newstation", station.m_name);
}

public class Skills
{
    public enum SkillType { None, Woodcutting, Fishing, Run, Jump, Swim, Ride, Sneak }

    private readonly Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public List<SkillDef> m_skills = new List<SkillDef>();

    public Skills(Player player)
    {
        m_player = player;
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.FirstOrDefault(d => d.m_skill == skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill { m_info = def };
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    // Adds XP and, once the next level's requirement is met, levels up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null || skill.m_level >= 100f) return;
        skill.m_accumulator += skill.m_info.m_increseStep * factor * Game.m_skillGainRate;
        if (skill.m_accumulator < skill.GetNextLevelRequirement()) return;
        skill.m_level += 1f;
        skill.m_accumulator = 0f;
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + skill.m_level, 0, skill.m_info.m_icon);
    }
}
