// The host's part, as BepInEx and the game play it: lays out the game's HUD, a local player and a
// few things to use, loads the plug-in onto a GameObject (its Awake binds the settings and applies
// the patches), then does each event through the stand-in game's own methods.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WiresNotificationOverhaul;

namespace Example;

/// <summary>
/// Builds a small scene with the HUD, message HUD, inventory, player, items, pieces and fishing
/// objects, then runs one text event at a time against it. Start creates it, Do handles each input
/// line, and Describe or Rows read back what the panel and the game showed. The fields are public
/// so callers can reach the same objects Do works on.
/// </summary>
public sealed class Host
{
    public MessageHud MessageHud;
    public Hud Hud;
    public InventoryGui InventoryGui;
    public Player Player;
    public DamageText DamageText;
    public ObjectDB ObjectDB;
    public CraftingStation Station;
    public FishingFloat FishingFloat;
    public List<Piece> Pieces = new List<Piece>();
    public List<Fish> Fish = new List<Fish>();
    public WiresNotificationOverhaulPlugin Plugin;
    /// <summary>
    /// Maps each name to a single Sprite object, so the "Workbench" icon given to both the station
    /// and its piece is the same instance, and a row reports the sprite by that name.
    /// </summary>
    private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

    /// <summary>
    /// The order matters. The scene is laid out first, so its objects exist when the plug-in
    /// component is added. ConfigPath is set before AddComponent because the BaseUnityPlugin
    /// constructor combines Paths.ConfigPath with the GUID to place the .cfg file. Setting it
    /// afterwards would read or write the settings in the default "config" folder.
    /// </summary>
    public static Host Start(string configFolder)
    {
        var host = new Host();
        host.LayOutGame();
        Paths.ConfigPath = configFolder;
        host.Plugin = new GameObject("BepInEx_Manager").AddComponent<WiresNotificationOverhaulPlugin>();
        return host;
    }

    private Sprite Icon(string name)
    {
        // The first call for a name creates a Sprite named after it and caches it. Every later
        // call with that name returns the cached one.
        if (!_sprites.TryGetValue(name, out Sprite sprite)) _sprites[name] = sprite = new Sprite { name = name };
        return sprite;
    }

    /// <summary>
    /// Creates a GameObject with a RectTransform plus the extra components and parents it without
    /// keeping world position. Both anchors are set to one point, so sizeDelta is the real size and
    /// the position is an offset from that point. For example, anchor (0.5, 0.5), position (70, 0)
    /// and size (80, 8) give an 80x8 box whose center is 70 px right of the parent's center.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, params Type[] components)
    {
        var gameObject = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        var rect = (RectTransform)gameObject.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private void LayOutGame()
    {
        // Time starts at zero, and only the "tick" event moves it forward, so message timings are
        // counted from a known start.
        Time.unscaledTime = 0f;
        // A new Localization gets both tables before any item or message is created. "lang" later
        // switches between them by these names.
        Localization.instance = new Localization();
        Localization.instance.AddLanguage("English", Texts.English);
        Localization.instance.AddLanguage("German", Texts.German);

        // A 1920x1080 screen: the HUD and the message HUD under one canvas, the inventory above it.
        RectTransform gui = Rect("GUI", null, Vector2.zero, Vector2.zero, new Vector2(1920f, 1080f), typeof(Canvas));
        Vector2 center = new Vector2(0.5f, 0.5f);
        // Rect anchors the HUD at the center with zero size. The next two lines stretch its
        // anchors to (0,0)-(1,1), and with sizeDelta still zero it then fills the 1920x1080 GUI.
        Hud = Rect("hud", gui, center, Vector2.zero, Vector2.zero, typeof(Hud)).GetComponent<Hud>();
        ((RectTransform)Hud.transform).anchorMin = Vector2.zero;
        ((RectTransform)Hud.transform).anchorMax = Vector2.one;
        Hud.m_rootObject = Hud.gameObject;
        // Crosshair 20x20 at the screen center. The stagger bar and its animator share one 80x8
        // box 70 px right of center. The health bar root is 200x30, anchored at the bottom-left
        // corner and placed 140 px right and 45 px up.
        Hud.m_crosshair = Rect("crosshair", Hud.transform, center, Vector2.zero, new Vector2(20f, 20f), typeof(Image)).GetComponent<Image>();
        Hud.m_staggerProgress = Rect("staggerbar", Hud.transform, center, new Vector2(70f, 0f), new Vector2(80f, 8f), typeof(GuiBar)).GetComponent<GuiBar>();
        Hud.m_staggerAnimator = Rect("stagger", Hud.transform, center, new Vector2(70f, 0f), new Vector2(80f, 8f), typeof(Animator)).GetComponent<Animator>();
        Hud.m_healthBarRoot = Rect("healthbar", Hud.transform, Vector2.zero, new Vector2(140f, 45f), new Vector2(200f, 30f));

        // Like the HUD, this starts at a zero-size anchor in the bottom-left corner. Raising
        // anchorMax to one on the next line makes it fill the screen.
        MessageHud = Rect("MessageHud", gui, Vector2.zero, Vector2.zero, Vector2.zero, typeof(MessageHud)).GetComponent<MessageHud>();
        ((RectTransform)MessageHud.transform).anchorMax = Vector2.one;
        // The top-left message line is anchored at the top-left corner, 40 px in and 160 px down,
        // 400x32, at font size 18.
        MessageHud.m_messageText = Rect("TopLeftMessage", MessageHud.transform, new Vector2(0f, 1f), new Vector2(40f, -160f), new Vector2(400f, 32f), typeof(TMP_Text)).GetComponent<TMP_Text>();
        MessageHud.m_messageText.fontSize = 18f;
        // The center message sits 200 px above the screen center, 800x60, tinted orange-yellow (1,
        // 0.8, 0).
        MessageHud.m_messageCenterText = Rect("CenterMessage", MessageHud.transform, center, new Vector2(0f, 200f), new Vector2(800f, 60f), typeof(TMP_Text)).GetComponent<TMP_Text>();
        MessageHud.m_messageCenterText.color = new Color(1f, 0.8f, 0f, 1f);

        // A second canvas with sortingOrder 5 draws above the GUI canvas, which keeps the default
        // order of 0.
        RectTransform inventoryCanvas = Rect("InventoryCanvas", gui, Vector2.zero, Vector2.zero, Vector2.zero, typeof(Canvas));
        inventoryCanvas.GetComponent<Canvas>().sortingOrder = 5;
        InventoryGui = inventoryCanvas.gameObject.AddComponent<InventoryGui>();
        InventoryGui.m_inventoryRoot = Rect("root", inventoryCanvas, center, Vector2.zero, new Vector2(600f, 400f));
        // The inventory starts closed; "inventory open" activates this root.
        InventoryGui.m_inventoryRoot.gameObject.SetActive(false);
        // A single 64x64 slot in the middle of the inventory, with its highlight color set to a
        // blue.
        Rect("slot", InventoryGui.m_inventoryRoot, center, Vector2.zero, new Vector2(64f, 64f), typeof(InventoryElement))
            .GetComponent<InventoryElement>().HighlightOriginalColor = new Color(0.2f, 0.5f, 0.9f, 1f);

        DamageText = new GameObject("DamageText").AddComponent<DamageText>();
        ObjectDB = new GameObject("ObjectDB").AddComponent<ObjectDB>();

        // Only "Cold" is added to ObjectDB's status effect list. The healing and frost meads carry
        // their effects as consume effects, and the troll armor carries the set effect as an equip
        // effect. Cold has no duration set, healing lasts 10 s with 50 health up front, and frost
        // lasts 20 s with one modifier line.
        var cold = new SE_Stats { name = "Cold", m_name = "$se_cold_name", m_icon = Icon("Cold"), m_startMessage = "$se_cold_start", m_stopMessage = "$se_cold_stop" };
        var healing = new SE_Stats { name = "Potion_health_minor", m_name = "$item_mead_hp_minor", m_icon = Icon("MeadHealthMinor"), m_ttl = 10f, m_healthUpFront = 50f, m_stopMessage = "$se_potion_stop" };
        var frost = new SE_Stats { name = "Potion_frostresist", m_name = "$item_mead_frostres", m_icon = Icon("MeadFrostResist"), m_ttl = 20f, m_mods = { "Frost: Resistant" }, m_stopMessage = "$se_potion_stop" };
        var trollSet = new StatusEffect { name = "SetEffect_TrollArmor", m_name = "$se_trollset_name", m_startMessage = "$se_trollset_start", m_stopMessage = "$se_trollset_stop" };
        ObjectDB.m_StatusEffects.Add(cold);

        AddItem("Wood", "$item_wood");
        // Food values are set on the shared data: 30 food, and 12.5 stamina on the data read back
        // through GetItemPrefab.
        AddItem("CookedMeat", "$item_cookedmeat").m_shared.m_food = 30f;
        ItemDrop.ItemData meat = ObjectDB.GetItemPrefab("CookedMeat").GetComponent<ItemDrop>().m_itemData;
        meat.m_shared.m_foodStamina = 12.5f;
        AddItem("MeadHealthMinor", "$item_mead_hp_minor").m_shared.m_consumeStatusEffect = healing;
        AddItem("MeadFrostResist", "$item_mead_frostres").m_shared.m_consumeStatusEffect = frost;
        ItemDrop.ItemData rod = AddItem("FishingRod", "$item_fishingrod");
        ItemDrop.ItemData armor = AddItem("ArmorTrollLeatherChest", "$item_chest_troll");
        // The armor starts at full durability, 1000 of 1000. "wear" sets m_durability to its
        // number after equipping.
        armor.m_shared.m_useDurability = true;
        armor.m_shared.m_maxDurability = 1000f;
        armor.m_durability = 1000f;
        armor.m_shared.m_equipStatusEffect = trollSet;
        AddItem("Fish1", "$item_fish1");

        // The catchable fish is a GameObject named "Fish1" whose ItemDrop is given the Fish1
        // prefab's item data. "catch" finds it by that GameObject name.
        var fish = new GameObject("Fish1", typeof(Fish), typeof(ItemDrop));
        fish.GetComponent<ItemDrop>().m_itemData = ObjectDB.GetItemPrefab("Fish1").GetComponent<ItemDrop>().m_itemData;
        Fish.Add(fish.GetComponent<Fish>());
        FishingFloat = new GameObject("FishingFloat").AddComponent<FishingFloat>();

        // The workbench carries both a Piece and the CraftingStation, with the same name token and
        // the same cached icon. The wall is only a Piece. "learn piece" and "repair piece" look
        // both up by GameObject name: "piece_workbench" and "wood_wall".
        var workbench = new GameObject("piece_workbench", typeof(Piece), typeof(CraftingStation));
        Station = workbench.GetComponent<CraftingStation>();
        Station.m_name = "$piece_workbench";
        Station.m_icon = Icon("Workbench");
        Piece workbenchPiece = workbench.GetComponent<Piece>();
        workbenchPiece.m_name = "$piece_workbench";
        workbenchPiece.m_icon = Icon("Workbench");
        workbenchPiece.m_category = Piece.PieceCategory.Crafting;
        Piece wall = new GameObject("wood_wall").AddComponent<Piece>();
        wall.m_name = "$piece_woodwall";
        wall.m_icon = Icon("WoodWall");
        wall.m_category = Piece.PieceCategory.Building;
        Pieces.Add(workbenchPiece);
        Pieces.Add(wall);
        foreach (string item in new[] { "FishingRod", "ArmorTrollLeatherChest" })
        {
            // Recipes are named "Recipe_" plus the prefab name, e.g. "Recipe_FishingRod", and
            // "learn recipe" searches by that name. Both are made at the one workbench.
            ObjectDB.m_recipes.Add(new Recipe { name = "Recipe_" + item, m_item = ObjectDB.GetItemPrefab(item).GetComponent<ItemDrop>(), m_craftingStation = Station });
        }

        Player = new GameObject("Player").AddComponent<Player>();
        // Becomes the local player, which code that reads Player.m_localPlayer will find.
        Player.m_localPlayer = Player;
        Player.transform.position = new Vector3(10f, 32f, -4f);
        foreach (Skills.SkillType skill in new[] { Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Swim, Skills.SkillType.Woodcutting, Skills.SkillType.Fishing })
        {
            // Icons are named "Skill" plus the enum name, e.g. "SkillWoodcutting". Only these five
            // skills get a definition.
            Player.GetSkills().m_skills.Add(new Skills.SkillDef { m_skill = skill, m_icon = Icon("Skill" + skill) });
        }
        // Six items go into the inventory. "Fish1" is not among them, so Item("Fish1") finds
        // nothing, and "drink" or "wear" with it throws KeyNotFoundException.
        foreach (string item in new[] { "Wood", "CookedMeat", "MeadHealthMinor", "MeadFrostResist", "FishingRod", "ArmorTrollLeatherChest" })
        {
            Player.GetInventory().AddItem(ObjectDB.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);
        }
        // The rod is both equipped and set as the right-hand item, so it is what the player holds.
        Player.EquipItem(rod);
        Player.m_rightItem = rod;
    }

    /// <summary>
    /// Registers a prefab GameObject with an ItemDrop in ObjectDB.m_items. It writes the name token
    /// and one icon, named after the prefab, into the ItemDrop's existing item data. It returns
    /// that data so the caller can set more fields on the same object.
    /// </summary>
    private ItemDrop.ItemData AddItem(string prefabName, string token)
    {
        ItemDrop drop = new GameObject(prefabName).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_icons = new[] { Icon(prefabName) };
        ObjectDB.m_items.Add(drop.gameObject);
        return drop.m_itemData;
    }

    /// <summary>
    /// Returns the inventory entry that is the prefab's item data, compared with ==. It gives null
    /// when no prefab has that name or the player doesn't carry it.
    /// </summary>
    private ItemDrop.ItemData Item(string name)
    {
        GameObject prefab = ObjectDB.GetItemPrefab(name);
        return prefab == null ? null : Player.GetInventory().GetAllItems().FirstOrDefault(item => item == prefab.GetComponent<ItemDrop>().m_itemData);
    }

    // Does one event through the game and returns what it prints; null for quit.
    public string Do(string line)
    {
        // Split on spaces with empty parts dropped, so "tick   1" is read as two words. A blank
        // line returns "", which Program prints as nothing.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        // Rejoins the words from an index with single spaces. For "msg TopLeft 3 Wood Added
        // wood", Rest(4) is "Added wood".
        string Rest(int from) => string.Join(" ", words.Skip(from));
        // Parsed in the invariant culture, so "0.5" means one half whatever the machine's locale.
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        try
        {
            switch (words[0])
            {
                case "msg":
                    // Format: msg <type> <amount> <icon name or -> <text...>. The type must match
                    // the enum name's case, and "-" means no icon.
                    MessageHud.ShowMessage(Enum.Parse<MessageHud.MessageType>(words[1]), Rest(4), int.Parse(words[2]), words[3] == "-" ? null : Icon(words[3]));
                    return "";
                case "tick":
                    // Moves the clock, the status effects and the message HUD forward by the same
                    // seconds. "tick 2.5" advances each of them by 2.5.
                    Time.unscaledTime += Number(1);
                    Player.GetSEMan().Update(Number(1));
                    MessageHud.UpdateMessage(Number(1));
                    return "";
                case "hud":
                    return Describe();
                case "set":
                    // Format: set <section> | <key> | <value>, each part trimmed, e.g. "set 3-
                    // Position | Position Preset | …". An unknown section or key throws
                    // KeyNotFoundException, which is caught below. A value that can't be read only
                    // logs a warning and keeps the old value.
                    string[] parts = Rest(1).Split('|').Select(part => part.Trim()).ToArray();
                    Plugin.Config[parts[0], parts[1]].SetSerializedValue(parts[2]);
                    return "";
                case "lang":
                    Localization.instance.SetLanguage(words[1]);
                    return "";
                case "hidden":
                    // Only "on" hides the HUD; any other word shows it.
                    Hud.m_userHidden = words[1] == "on";
                    return "";
                case "inventory":
                    InventoryGui.m_inventoryRoot.gameObject.SetActive(words[1] == "open");
                    return "";
                case "drink":
                    // An item the player doesn't carry throws KeyNotFoundException. A consume that
                    // returns false produces the "nothing to drink" reply instead of "".
                    return Player.ConsumeItem(Player.GetInventory(), Item(words[1]) ?? throw new KeyNotFoundException(words[1])) ? "" : "nothing to drink in " + words[1];
                case "eat":
                    // Eats through the prefab's ItemDrop, not the inventory. If GetItemPrefab
                    // gives null for an unknown name, the NullReferenceException is caught below.
                    ObjectDB.GetItemPrefab(words[1]).GetComponent<ItemDrop>().Eat();
                    return "";
                case "raise":
                    Player.GetSkills().RaiseSkill(Enum.Parse<Skills.SkillType>(words[1]), Number(2));
                    return "";
                // The guards read words[1]. A bare "learn" throws IndexOutOfRangeException inside
                // the guard, which the catch turns into the "can't do" reply. An unknown second
                // word matches no case and falls to "unknown event".
                case "learn" when words[1] == "recipe":
                    Player.AddKnownRecipe(ObjectDB.m_recipes.First(recipe => recipe.name == "Recipe_" + words[2]));
                    return "";
                case "learn" when words[1] == "piece":
                    Player.AddKnownPiece(Pieces.First(piece => piece.name == words[2]));
                    return "";
                case "learn" when words[1] == "station":
                    // Only the workbench's GameObject name, "piece_workbench", is accepted.
                    Player.AddKnownStation(Station.name == words[2] ? Station : throw new KeyNotFoundException(words[2]));
                    return "";
                case "wear":
                    ItemDrop.ItemData worn = Item(words[1]) ?? throw new KeyNotFoundException(words[1]);
                    Player.EquipItem(worn);
                    // Durability is written after EquipItem, so the item is equipped with its old
                    // value and then changed.
                    worn.m_durability = Number(2);
                    return "";
                case "repair" when words[1] == "item":
                    InventoryGui.RepairOneItem();
                    return "";
                case "repair" when words[1] == "piece":
                    // The piece must be the hovered one with its health set before Repair runs,
                    // because Repair is called without arguments.
                    Player.m_hoveringPiece = Pieces.First(piece => piece.name == words[2]);
                    Player.m_hoveringPiece.m_health = Number(3);
                    Player.Repair();
                    return "";
                case "station":
                    Station.CheckUsable(Player, true);
                    return "";
                case "catch":
                    // Whatever Catch returns is shown as a center message to the player.
                    Player.Message(MessageHud.MessageType.Center, FishingFloat.Catch(Fish.First(fish => fish.name == words[1]), Player));
                    return "";
                case "snap":
                    FishingFloat.LineSnapped(Player);
                    return "";
                case "hideall":
                    MessageHud.HideAll();
                    return "";
                case "quit":
                    // Destroying the plug-in's component and returning null ends Program's read
                    // loop.
                    UnityEngine.Object.Destroy(Plugin);
                    return null;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is FormatException || ex is ArgumentException || ex is NullReferenceException)
        {
            // Only these six exception types become this reply, so one bad line doesn't end the
            // run. Any other exception still propagates.
            return "can't do \"" + line.Trim() + "\": a name or number is missing or unknown";
        }
        // Reached when no case matches, including "learn" or "repair" with an unknown second word.
        return "unknown event \"" + line.Trim() + "\"";
    }

    // One visible row of the panel, top to bottom.
    public sealed record Row(string Text, string Icon, string Color, float Alpha);

    /// <summary>
    /// Looks for a child named "WireNotificationPanel" under the message HUD first, then under the
    /// root canvas of the top-left text. It gives null if neither has one, or if the match is not a
    /// RectTransform.
    /// </summary>
    public RectTransform Panel()
    {
        Transform panel = MessageHud.transform.Find("WireNotificationPanel") ?? MessageHud.m_messageText.canvas.rootCanvas.transform.Find("WireNotificationPanel");
        return panel as RectTransform;
    }

    /// <summary>
    /// Returns no rows when the panel is missing or inactive, and skips inactive entries. Each
    /// entry is expected to have Content/Icon and Content/Text. The icon shows as "-" when the
    /// Image is disabled or has no sprite, the color as RRGGBB hex, and alpha comes from the
    /// entry's CanvasGroup.
    /// </summary>
    public List<Row> Rows()
    {
        var rows = new List<Row>();
        RectTransform panel = Panel();
        if (panel == null || !panel.gameObject.activeSelf) return rows;
        for (int i = 0; i < panel.childCount; i++)
        {
            Transform entry = panel.GetChild(i);
            if (!entry.gameObject.activeSelf) continue;
            Transform content = entry.Find("Content");
            Image icon = content.Find("Icon").GetComponent<Image>();
            TMP_Text text = content.Find("Text").GetComponent<TMP_Text>();
            rows.Add(new Row(text.text, icon.enabled && icon.sprite != null ? icon.sprite.name : "-", ColorUtility.ToHtmlStringRGB(text.color), entry.GetComponent<CanvasGroup>().alpha));
        }
        return rows;
    }

    // The panel, then what the game showed itself, its log and the popups since the last call.
    public string Describe()
    {
        var output = new StringBuilder();
        RectTransform panel = Panel();
        // The header always shows the two position settings as they would be saved. The panel's
        // position and sorting order are added only when a panel exists.
        output.Append("panel: ").Append(Plugin.Config["3- Position", "Position Preset"].GetSerializedValue())
            .Append(", ").Append(Plugin.Config["3- Position", "Notification Text Alignment"].GetSerializedValue());
        if (panel != null) output.Append(", at ").Append(panel.anchoredPosition).Append(", sorting ").Append(panel.GetComponent<Canvas>().sortingOrder);
        output.AppendLine();
        foreach (Row row in Rows())
        {
            // One line per row, e.g. "  row: Added Wood | icon Wood | #FFFFFF | alpha 1.00".
            output.AppendLine(string.Format(CultureInfo.InvariantCulture, "  row: {0} | icon {1} | #{2} | alpha {3:0.00}", row.Text, row.Icon, row.Color, row.Alpha));
        }
        foreach (string shown in MessageHud.m_shown) output.AppendLine("  game: " + shown);
        foreach (string logged in MessageHud.GetLog()) output.AppendLine("  log: " + logged);
        foreach (string popup in DamageText.m_shown) output.AppendLine("  popup: " + popup);
        // Only the shown messages and popups are cleared, so the next Describe lists just the new
        // ones. The log is not cleared and repeats every time.
        MessageHud.m_shown.Clear();
        DamageText.m_shown.Clear();
        // TrimEnd drops the newline after the last line, so Program's WriteLine adds no blank
        // line.
        return output.ToString().TrimEnd();
    }
}
