/*
 * Defines and registers every user setting of the mod with BepInEx, and keeps the shared static
 * handles to them. Bind takes the plugin's ConfigFile and first moves values saved under the old
 * numbered section names. It then binds each entry with a section, key, default and a description
 * carrying a Config Manager Order tag, and rewrites those Order values so the sections rank by one
 * fixed list. The helpers D, HexColor and WithAlpha build those descriptions and the colour
 * defaults. Other parts of the mod read the public ConfigEntry fields, and the handlers wired
 * inside Bind pass live edits on to MouseStacks, BuildIconSize, ListPin and Features.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Quariza.Fixedheim;

/// <summary>
/// Every field stays null until Bind has run, so Bind must be called once with the plugin's
/// ConfigFile before any feature reads a setting. After that, each field is the single live handle
/// for its entry, and its Value follows the .cfg file and any in-game edits.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// The first four entries belong to the General section. Their descriptions name them as the
    /// master switches that the feature sections further down depend on.
    /// </summary>
    public static ConfigEntry<bool> EnableSorting;
    public static ConfigEntry<bool> EnableMouseStacks;
    public static ConfigEntry<bool> EnableBuildEnhancements;
    public static ConfigEntry<bool> DebugLogging;
    /// <summary>
    /// These per-shortcut switches are bound in Simple Sorting, separately from the General Sorting
    /// switch.
    /// </summary>
    public static ConfigEntry<bool> EnableSortInventory;
    public static ConfigEntry<bool> EnableSortChest;
    /// <summary>
    /// KeyboardShortcut entries hold a main key plus a set of modifier keys. The KeyCode entries
    /// below hold one key each, and pair with a separate modifier entry where a combination is
    /// needed.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> SortInventoryShortcut;
    public static ConfigEntry<KeyboardShortcut> SortChestShortcut;
    /// <summary>
    /// Holds the SortMode used for sorting; it is bound with Alphabetical as the default.
    /// </summary>
    public static ConfigEntry<SortMode> SortOrder;
    public static ConfigEntry<bool> SingleItemPickup;
    public static ConfigEntry<bool> ScrollToAdjust;
    public static ConfigEntry<bool> ScrollToStart;
    public static ConfigEntry<bool> MiddleClickHalf;
    public static ConfigEntry<KeyCode> SingleItemModifier;
    public static ConfigEntry<bool> DragToDistribute;
    public static ConfigEntry<KeyCode> DistributeModifier;
    /// <summary>
    /// Colour defaults are built with HexColor, and WithAlpha then replaces their alpha.
    /// </summary>
    public static ConfigEntry<Color> SlotHighlightColor;
    public static ConfigEntry<bool> DistributionPreview;
    public static ConfigEntry<bool> EnableRepairTools;
    public static ConfigEntry<bool> EnableRepairHammerShortcut;
    public static ConfigEntry<bool> EnableAreaRepair;
    public static ConfigEntry<KeyCode> RepairHotkey;
    public static ConfigEntry<KeyCode> RepairHotkeyModifier;
    public static ConfigEntry<KeyCode> AreaRepairHotkey;
    public static ConfigEntry<KeyCode> AreaRepairHotkeyModifier;
    /// <summary>
    /// Bound with an acceptable range of 5 to 50 and a default of 20.
    /// </summary>
    public static ConfigEntry<float> AreaRepairRadius;
    public static ConfigEntry<bool> NoRainDamage;
    public static ConfigEntry<bool> NoSnowDamage;
    public static ConfigEntry<bool> NoAshDamage;
    public static ConfigEntry<bool> NoLavaDamage;
    public static ConfigEntry<bool> EnableDamageLookCycling;
    public static ConfigEntry<bool> KeepDamageLookBetweenPieces;
    public static ConfigEntry<KeyCode> DamageLookModifier;
    public static ConfigEntry<KeyCode> DamageLookModifier2;
    public static ConfigEntry<bool> EnableBuildMenuScrolling;
    public static ConfigEntry<bool> EnableTabScrolling;
    public static ConfigEntry<bool> EnableTagPieceScrolling;
    public static ConfigEntry<KeyCode> BuildMenuScrollModifier;
    public static ConfigEntry<bool> CloseMenuOnModifierRelease;
    public static ConfigEntry<bool> EnableBoatRemoval;
    public static ConfigEntry<bool> ConfirmBoatRemoval;
    public static ConfigEntry<bool> AllowLoadedBoatRemoval;
    /// <summary>
    /// Both break volumes are bound with a 0 to 3 range and a default of 1.3.
    /// </summary>
    public static ConfigEntry<float> BoatBreakVolume;
    public static ConfigEntry<float> CartBreakVolume;
    public static ConfigEntry<bool> EnableCartRemoval;
    public static ConfigEntry<bool> ConfirmCartRemoval;
    public static ConfigEntry<bool> AllowLoadedCartRemoval;
    public static ConfigEntry<bool> EnableFavoriteListEditing;
    public static ConfigEntry<bool> RenameOnDoubleClick;
    public static ConfigEntry<bool> ShowDeleteIcon;
    public static ConfigEntry<bool> ScrollLongListNames;
    public static ConfigEntry<bool> UnlimitedListNames;
    public static ConfigEntry<bool> EnableGhostPieceCycling;
    public static ConfigEntry<KeyCode> GhostCycleModifier;
    public static ConfigEntry<bool> InvertGhostCycleDirection;
    public static ConfigEntry<bool> EnableListPinning;
    public static ConfigEntry<KeyCode> ListPinModifier;
    public static ConfigEntry<Color> ListPinColor;
    public static ConfigEntry<bool> PersistPinnedList;
    /// <summary>
    /// This is the only string entry in the class. It is bound with an empty default and a tag of
    /// Browsable = false, so Config Manager does not show it.
    /// </summary>
    public static ConfigEntry<string> PinnedListData;
    public static ConfigEntry<bool> EnablePieceCycling;
    public static ConfigEntry<bool> EnableWheelCycling;
    public static ConfigEntry<KeyCode> CycleModifier;
    public static ConfigEntry<KeyCode> CycleNextKey;
    public static ConfigEntry<KeyCode> CyclePreviousKey;
    /// <summary>
    /// Bound with an acceptable range of 1 to 15 and a default of 5.
    /// </summary>
    public static ConfigEntry<int> CycleExtraPieces;
    public static ConfigEntry<bool> NoBuildSmoke;
    public static ConfigEntry<bool> EnablePieceIconSize;
    /// <summary>
    /// Bound with a 50 to 200 range and a default of 100. It is one of three entries whose changes
    /// all go to BuildIconSize.OnSettingChanged.
    /// </summary>
    public static ConfigEntry<int> PieceIconSize;
    public static ConfigEntry<bool> BlockOnStands;
    public static ConfigEntry<KeyCode> StandModifier;

    /// <summary>
    /// Returns a new Color with c's red, green and blue and only the alpha replaced. It is used for
    /// the colour defaults: alpha 0.6 for the slot highlight and 0.55 for the list pin.
    /// </summary>
    private static Color WithAlpha(Color c, float alpha) => new Color(c.r, c.g, c.b, alpha);

    /// <summary>
    /// Prepends '#' and parses the result with Unity's ColorUtility.TryParseHtmlString. If parsing
    /// fails the result is white, so a bad hex string yields a white default rather than an
    /// exception. A six-digit string parses with alpha 1, which is why the callers pass the result
    /// through WithAlpha.
    /// </summary>
    internal static Color HexColor(string hex) =>
        ColorUtility.TryParseHtmlString("#" + hex, out var c) ? c : Color.white;

    // An 'Order' tag sorts entries within a section in Config Manager.
    internal static ConfigDescription D(string text, int order) =>
        new ConfigDescription(text, null, new ConfigurationManagerAttributes { Order = order });
    /// <summary>
    /// Does the same as the overload above but also attaches an acceptable-value range, which
    /// BepInEx uses to clamp the entry's value. Here it is used for the two break volumes, with a
    /// range of 0 to 3.
    /// </summary>
    internal static ConfigDescription D(string text, int order, AcceptableValueBase range) =>
        new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order });

    // Config Manager lists entries with a higher 'Order' first. Each entry's Order is
    // offset by its section's position in the given list (*100), so the sections keep
    // that order while each entry keeps its own place within its section.
    private static void ApplySectionOrder(ConfigFile cfg, string[] sections)
    {
        // cfg.Keys covers only the entries bound so far, so this must run after the last Bind
        // call; an entry bound later keeps its raw Order. The method adds to the current Order
        // rather than setting it, so a second call would shift every entry again.
        foreach (var def in cfg.Keys)
        {
            // IndexOf returns -1 for a section that is not in the list, such as a newly added
            // section missing from Bind's array. Such entries are skipped and keep their own small
            // Order value.
            int idx = System.Array.IndexOf(sections, def.Section);
            // The null-conditional skips entries whose Description or Tags are null, so entries
            // bound without a ConfigDescription pass through untouched.
            var tags = cfg[def].Description?.Tags;
            if (idx < 0 || tags == null)
                continue;
            // Only ConfigurationManagerAttributes tags are changed. With the 16 sections Bind
            // passes in, General (index 0) adds 1600, so Debug Logging moves from 2 to 1602. Item
            // Stands (index 15) adds 100, so Block Hammer On Stands moves from 10 to 110. An entry
            // with no Order counts as 0, so Pinned List Data gets just its section's base.
            // Sections stay apart only while each entry's own Order is below 100; the largest one
            // here is 30.
            foreach (object o in tags)
                if (o is ConfigurationManagerAttributes a)
                    a.Order = (sections.Length - idx) * 100 + (a.Order ?? 0);
        }
    }

    /// <summary>
    /// Binds every setting and must be called once, before any field is read. The steps run in a
    /// fixed order: migrate old section names, bind the entries, apply section ordering over the
    /// full key set, then hook the live-change handlers. cfg.Bind returns the value already saved
    /// in the file when the section and key match, and the default otherwise. Changing a section or
    /// key string below therefore makes BepInEx treat the setting as new, with its default.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // Move settings saved under the old numbered section names to the current ones.
        ConfigMigration.Run(cfg, new System.Collections.Generic.Dictionary<string, string>
        {
            ["1. Simple Sorting"] = "Simple Sorting",
            ["2. Mouse QoL"] = "Mouse QoL",
            ["2a. Mouse QoL - Drag to Distribute"] = "Drag To Distribute",
            ["3a. Build QoL - Repair"] = "Build Repair",
            ["3b. Build QoL - Weather Damage"] = "Build Weather Damage",
            ["3c. Build QoL - Damage Look"] = "Build Damage Look",
            ["3d. Build QoL - Menu Scrolling"] = "Build Menu Scrolling",
            ["3e. Build QoL - Boat & Cart Removal"] = "Boat & Cart Removal",
            ["3f. Build QoL - Favourite Lists"] = "Favourite Lists",
            ["3g. Build QoL - Ghost Piece Cycling"] = "Ghost Piece Cycling",
            ["3h. Build QoL - Ghost Cycling List Pin"] = "Ghost Cycling List Pin",
            ["3i. Build QoL - Highlight Cycling"] = "Highlight Cycling",
            ["3j. Build QoL - Effects"] = "Build Effects",
            ["3k. Build QoL - Piece Icon Size"] = "Piece Icon Size",
            ["3l. Build QoL - Item Stands"] = "Item Stands",
        });

        // General holds the master switches. Their Order values 8, 6, 4 and 2 list them in the
        // same order they are bound here.
        EnableSorting = cfg.Bind("General", "Sorting", true,
            D("This referes to the two sort shortcuts and the sort order (everything under '1. Sorting' below). Turn off to fully disable sorting.", 8));
        EnableMouseStacks = cfg.Bind("General", "Mouse QoL", true,
            D("single-item pick-up (SingleItemModifier + right-click), mouse-wheel quantity, middle-click half-stack and drag-to-distribute in the inventory and chests (everything under the 'Mouse QoL' sections below). Plain right-click is always vanilla. Turn off to restore the normal vanilla inventory mouse controls entirely.", 6));
        // Besides acting as a master switch, this entry is one of the three hooked to
        // BuildIconSize.OnSettingChanged further down.
        EnableBuildEnhancements = cfg.Bind("General", "Build QoL", true,
            D("Master switch for everything under the '3a' to '3l' Build QoL sections below (repair tools, weather damage, damage look, build-menu scrolling, boat and cart removal, favourite-list editing, ghost piece cycling, the list pin, highlight cycling, build effects, the build menu piece icon size and the hammer item stand block). Turn off to leave the hammer and its build menu completely vanilla. Each of those sections also has its own on/off switch for every element in it, for fine control." , 4));
        DebugLogging = cfg.Bind("General", "Debug Logging", false,
            D("Write extra diagnostic lines to the BepInEx log.", 2));
        EnableSortInventory = cfg.Bind("Simple Sorting", "Enable Sort Inventory", true,
            D("Turns the inventory sort shortcut below on or off. Needs Sorting in General to be on as well.", 7));
        // This shortcut has only a main key and no modifiers. The chest shortcut below uses the
        // same main key with LeftShift added, so the two differ only in the modifier held.
        SortInventoryShortcut = cfg.Bind("Simple Sorting", "Sort Inventory Items",
            new KeyboardShortcut(KeyCode.R),
            D("Press to sort YOUR inventory (works while the inventory is open, with or without a chest open). Default R. Clear the shortcut to turn it off. The hotbar (top row) is never moved.", 6));
        EnableSortChest = cfg.Bind("Simple Sorting", "Enable Sort Chest", true,
            D("Turns the chest sort shortcut below on or off. Needs Sorting in General to be on as well.", 5));
        SortChestShortcut = cfg.Bind("Simple Sorting", "Sort Chest Items",
            new KeyboardShortcut(KeyCode.R, KeyCode.LeftShift),
            D("Press to sort the OPEN chest (works while a chest is open). Default Shift+R. Clear the shortcut to turn it off. A shortcut only fires when exactly its own modifier keys are held, so R never also fires on Shift+R.", 4));
        // Order 2 puts the sort mode last in Simple Sorting, below both shortcuts and their
        // switches, which use Orders 7 down to 4.
        SortOrder = cfg.Bind("Simple Sorting", "Sort Order", SortMode.Alphabetical,
            D("How to order items when sorting: Alphabetical (item name), Weight (heaviest stacks first), or Category (in-game item type, e.g. weapons/armor/consumables together). Partial stacks of the same item are merged while sorting.", 2));
        // The Mouse QoL entries write out ConfigDescription with a ConfigurationManagerAttributes
        // tag instead of calling D, which builds the same thing. By Order, Single Item Pickup (10)
        // and its modifier key (9) list first, then Scroll To Adjust (8), Scroll Up To Pickup (6)
        // and Middle Click (4). The modifier key is bound last in the section.
        SingleItemPickup = cfg.Bind("Mouse QoL", "Single Item Pickup", true,
            new ConfigDescription("Hold the Single Item Modifier Key and right-click a stack to pick up ONE item; keep holding it and right-click the same stack again to add one more each time. A plain right-click is never changed - it always does the normal game action (use / eat / equip, or put the carried stack back). Turn off if you don't want this behaviour." , null, new ConfigurationManagerAttributes { Order = 10 }));
        ScrollToAdjust = cfg.Bind("Mouse QoL", "Scroll To Adjust Quantity", true,
            new ConfigDescription("Picking up an Item and using the mouse wheel will adjust the quantity you are carrying. Scrolling down to zero cancels the selection." , null, new ConfigurationManagerAttributes { Order = 8 }));
        ScrollToStart = cfg.Bind("Mouse QoL", "Scroll Up To Pickup", true,
            new ConfigDescription("Scroll up over a stack with an empty cursor to pick up one item." , null, new ConfigurationManagerAttributes { Order = 6 }));
        MiddleClickHalf = cfg.Bind("Mouse QoL", "Middle Click to Half", true,
            new ConfigDescription("Pick up half a stack with the middle mouse button. Odd quantities round down." , null, new ConfigurationManagerAttributes { Order = 4 }));
        // The default comes from KeyUtil.PrimaryModifier at bind time. A key already saved in the
        // file takes precedence over it.
        SingleItemModifier = cfg.Bind("Mouse QoL", "Single Item Modifier Key", KeyUtil.PrimaryModifier,
            new ConfigDescription("Hold this key and right-click a stack to pick up a single item (see Single Item Pickup). Default: Ctrl on Windows / Linux, Cmd on macOS. The left and right variants of Alt / Shift / Ctrl / Cmd are interchangeable. None disables the single-item pick-up, leaving right-click vanilla." , null, new ConfigurationManagerAttributes { Order = 9 }));

        // The section and its first key share the name Drag To Distribute. The section and key
        // pair is still unique, which is what BepInEx uses to identify the entry.
        DragToDistribute = cfg.Bind("Drag To Distribute", "Drag To Distribute", true,
            new ConfigDescription("While carrying a stack, hold the Distribute Modifier key, press left-click on an empty slot and drag across more empty slots. Every slot you pass over is highlighted; release left-click to spread the stack evenly over them (any remainder goes to the first slots you visited). Release the modifier key first to cancel - the stack stays on your cursor." , null, new ConfigurationManagerAttributes { Order = 8 }));
        DistributeModifier = cfg.Bind("Drag To Distribute", "Distribute Modifier Key", KeyCode.LeftShift,
            new ConfigDescription("The key that must be held for the drag-to-distribute action to happen (LeftShift by default; left and right Shift / Ctrl / Alt are interchangeable; Cmd on macOS). None turns drag-to-distribute off. Hold it BEFORE you press left-click on the first slot." , null, new ConfigurationManagerAttributes { Order = 6 }));
        // HexColor parses the default with alpha 1, and WithAlpha then sets it to 0.6.
        SlotHighlightColor = cfg.Bind("Drag To Distribute", "Slot Highlight Color", WithAlpha(HexColor("FFEE8C"), 0.6f),
            new ConfigDescription("This is the fill colour of the slots you drag across (default #FFEE8C, a soft yellow). Its alpha sets how solid the fill is. The fill fades out the moment the items are dropped (or the spread is cancelled). You may customise it to your liking." , null, new ConfigurationManagerAttributes { Order = 4 }));
        DistributionPreview    = cfg.Bind("Drag To Distribute", "Distribution Preview", true,
            new ConfigDescription("This will show a translucent icon and the quantity preview each highlighted slot will receive. Distribution works the same when this is off." , null, new ConfigurationManagerAttributes { Order = 2 }));

        // Build Repair uses the highest Orders in the file, 30 down to 23. These are still under
        // 100, so ApplySectionOrder keeps them inside this section's band.
        EnableRepairTools = cfg.Bind("Build Repair", "Repair Tools", true,
            D("Repair tools: the Repair-tool shortcut (Repair Hammer) and the area repair (Area Repair) below, switched on or off together. Needs Build QoL in General to be on as well.", 30));
        EnableRepairHammerShortcut = cfg.Bind("Build Repair", "Enable Repair Hammer Shortcut", true,
            D("Turns the Repair Hammer shortcut below on or off, on its own. Needs Repair Tools above and Build QoL in General to be on as well.", 29));
        // The repair and area repair hotkeys both default to V. They differ only by their modifier
        // entries, None and LeftShift.
        RepairHotkey = cfg.Bind("Build Repair", "Repair Hammer", KeyCode.V,
                                D("With the hammer in hand (build menu open or closed), press this to select the Repair Hammer tool. Default V. None disables it.", 28));
        RepairHotkeyModifier = cfg.Bind("Build Repair", "Repair Hammer Modifier", KeyCode.None,
                                        D("Modifier held together with Repair Hammer, so the Repair hammer will be selected when 2 keys are used: None, LeftShift, LeftControl, LeftAlt or LeftCommand (macOS). Default None.", 27));
        EnableAreaRepair = cfg.Bind("Build Repair", "Enable Area Repair", true,
            D("Turns the area repair below on or off, on its own. Needs Repair Tools above and Build QoL in General to be on as well.", 26));
        AreaRepairHotkey = cfg.Bind("Build Repair", "Area Repair", KeyCode.V,
                                    D("With the hammer equipped (menu open or not), press this to repair every damaged piece around you. Pieces you placed with a chosen damaged look (see Damaged Look Cycling) are skipped; the hammer's Repair tool still repairs them one by one. Default V with the modifier below. None disables it.", 25));
        AreaRepairHotkeyModifier = cfg.Bind("Build Repair", "Area Repair Modifier Key", KeyCode.LeftShift,
                                            D("Modifier held together with Area Repair: None, LeftShift, LeftControl, LeftAlt or LeftCommand (macOS). Default LeftShift (Shift+V).", 24));
        // The 5 to 50 range is passed straight to ConfigDescription instead of through D. The
        // default of 20 lies inside it, and BepInEx clamps values outside it.
        AreaRepairRadius = cfg.Bind("Build Repair", "Area Repair Radius", 20f,
                                    new ConfigDescription("Radius in metres for the area repair to effect." , new AcceptableValueRange<float>(5f, 50f), new ConfigurationManagerAttributes { Order = 23 }));

        // Among the four weather entries, only No Rain Damage defaults to true; snow, ash and lava
        // default to false.
        NoRainDamage = cfg.Bind("Build Weather Damage", "No Rain Damage", true,
                                D("No rain damage: pieces without a roof no longer wear down in the rain (vanilla: 5% of their health per minute while above half health). Turn off for the vanilla behaviour. Wear is worked out by the client that owns the piece, so this only applies to pieces owned by a client running this mod. Needs Build QoL in General to be on as well.", 8));
        NoSnowDamage = cfg.Bind("Build Weather Damage", "No Snow Damage", false,
                                D("Pieces in the Deep North no longer take damage from heavy snow. Off by default (vanilla).", 6));
        NoAshDamage = cfg.Bind("Build Weather Damage", "No Ash Damage", false,
                               D("Pieces in the Ashlands no longer take damage from falling ash. Off by default (vanilla).", 4));
        NoLavaDamage = cfg.Bind("Build Weather Damage", "No Lava Damage", false,
                                D("Pieces on lava no longer take damage from it. Off by default (vanilla).", 2));

        EnableDamageLookCycling = cfg.Bind("Build Damage Look", "Damage Look Cycling", true,
                                            D("With the hammer in hand and the build menu closed, hold Damage Look Modifier 1 + Damage Look Modifier 2 and scroll the mouse wheel to cycle the ghost piecesthrough the looks the piece really has (New / Worn / Broken, wrapping around). The piece is placed with the matching vanilla health (100% / 50% / 15%), so everybody sees that look through the game's own health sync, with or without this mod. Needs Build QoL in General to be on as well.", 8));
        // Modifier 1's default comes from KeyUtil.PrimaryModifier. Modifier 2 defaults to LeftAlt,
        // which is also the default of Ghost Piece Cycle Modifier Key and List Pin Modifier Key.
        DamageLookModifier = cfg.Bind("Build Damage Look", "Damage Look Modifier 1", KeyUtil.PrimaryModifier,
                                      D("First key of the damage-look combo. Default: Ctrl on Windows / Linux, Cmd on macOS. Left and right variants are interchangeable. None disables damage-look cycling.", 6));
        DamageLookModifier2 = cfg.Bind("Build Damage Look", "Damage Look Modifier 2", KeyCode.LeftAlt,
                                       D("Second key of the damage-look combo. Default: Alt (Option on macOS), so Ctrl+Alt on Windows and Cmd+Option on macOS. None = only the first key is needed (then it can clash with ghost piece cycling's own key).", 4));
        // This entry is bound last but has Order 2, so it lists at the bottom of its section.
        // Display order comes from Order, not from binding order.
        KeepDamageLookBetweenPieces = cfg.Bind("Build Damage Look", "Keep Damage Look Between Pieces", false,
                                               D("Off (default): changing the selected piece - with the menu or with ghost piece cycling - resets the damage look to New. On: the chosen level of damaged look carries over to the next piece when that piece has it (otherwise that piece shows New).", 2));

        // The master Build Menu Scrolling entry (12) lists above its two sub-switches (11, 10),
        // the modifier key (9) and the close-on-release option (8).
        EnableBuildMenuScrolling = cfg.Bind("Build Menu Scrolling", "Build Menu Scrolling", true,
                                            D("Mouse wheel in the build menu (wraps around): over the top tabs (Categories / Materials / Recent / Favourites) it switches tab; hold Build Menu Scroll Modifier Key over the tag lists under the search bar (All, Misc, Crafting, ...) to switch tag, or over the pieces to step the selected piece. The modifier also stops the menu's own scrolling while you do this. Needs Build QoL in General to be on as well.", 12));
        EnableTabScrolling = cfg.Bind("Build Menu Scrolling", "Enable Tab Scrolling", true,
            D("Turns the mouse wheel over the top tabs (Categories / Materials / Recent / Favourites) on or off, on its own. Needs Build Menu Scrolling above to be on as well.", 11));
        EnableTagPieceScrolling = cfg.Bind("Build Menu Scrolling", "Enable Tag And Piece Scrolling", true,
            D("Turns modifier + wheel over the tag lists and the pieces on or off, on its own. Needs Build Menu Scrolling above to be on as well.", 10));
        BuildMenuScrollModifier = cfg.Bind("Build Menu Scrolling", "Build Menu Scroll Modifier Key", KeyCode.LeftShift,
                                           D("The key to hold while scrolling the tag list or the pieces: LeftShift (default), LeftControl or LeftAlt - left and right are interchangeable. None turns off the tag and piece scrolling (tab scrolling needs no key and keeps working).", 9));
        CloseMenuOnModifierRelease = cfg.Bind("Build Menu Scrolling", "Close Menu On Key Release", true,
                                              D("After you scroll the PIECES with the modifier held, releasing the modifier while the mouse is outside the build menu closes the build menu with the last piece you scrolled to selected, ready to place - if the mouse pointer is still on the build menu when the key is released, the menu stays open like the normal game menu (Esc or a click closes it). Scrolling the tabs or the tag list afterwards cancels the close for that hold.", 8));

        // Boat entries use Orders 12 to 7 and cart entries 6 to 1, so every boat setting lists
        // above every cart setting.
        EnableBoatRemoval = cfg.Bind("Boat & Cart Removal", "Enable Boat Removal", true,
                                     D("Lets the hammer's Remove / deconstruct boats (blocked while someone is aboard, and while cargo remains unless Boat Removal While Loaded is on). Needs Build QoL in General to be on as well.", 12));
        ConfirmBoatRemoval = cfg.Bind("Boat & Cart Removal", "Boat Confirmation Notice", true,
                                      D("Ask 'Are you sure?' before the hammer deconstructs a boat. Turn off to remove boats immediately.", 10));
        AllowLoadedBoatRemoval = cfg.Bind("Boat & Cart Removal", "Boat Removal While Loaded", false,
                                          D("Let the hammer deconstruct a boat that still holds cargo. The cargo drops on the ground. Default off: empty the boat first.", 8));
        // Uses the range overload of D, so BepInEx clamps values outside 0 to 3. The default of
        // 1.3 lies inside that range.
        BoatBreakVolume = cfg.Bind("Boat & Cart Removal", "Boat Break Sound Volume", 1.3f,
            D("How loud the breaking sound is when the hammer deconstructs a boat. 1 = the game's own volume, 1.3 (default) = 30% louder, 0 = silent. Only changes what you hear. The game's audio caps a sound at full volume, so values above 1 only help for sounds that are quieter by default.", 7, new AcceptableValueRange<float>(0f, 3f)));
        EnableCartRemoval = cfg.Bind("Boat & Cart Removal", "Enable Cart Removal", true,
                                     D("Lets the hammer's Remove / deconstruct carts (blocked while the cart is hitched or open, and while cargo remains unless Cart Removal While Loaded is on). Needs Build QoL in General to be on as well.", 6));
        ConfirmCartRemoval = cfg.Bind("Boat & Cart Removal", "Cart Confirmation Notice", true,
                                      D("Ask 'Are you sure?' before the hammer deconstructs a cart. Turn off to remove carts immediately.", 4));
        AllowLoadedCartRemoval = cfg.Bind("Boat & Cart Removal", "Cart Removal While Loaded", false,
                                          D("Let the hammer deconstruct a cart that still holds cargo. The cargo drops on the ground. Default off: empty the cart first.", 2));
        // Order 1 is the lowest in the file, which places the cart volume last in its section.
        CartBreakVolume = cfg.Bind("Boat & Cart Removal", "Cart Break Sound Volume", 1.3f,
            D("How loud the breaking sound is when the hammer deconstructs a cart. 1 = the game's own volume, 1.3 (default) = 30% louder, 0 = silent. Only changes what you hear. The game's audio caps a sound at full volume, so values above 1 only help for sounds that are quieter by default.", 1, new AcceptableValueRange<float>(0f, 3f)));

        // Orders 12 down to 4 keep the list-editing master switch above its four sub-options.
        EnableFavoriteListEditing = cfg.Bind("Favourite Lists", "Enable Favorite List Editing", true,
                                             D("Rename and delete your own custom lists in the build menu's Favourites tab. Only your custom lists are effected - the built-in lists and tags (Categories, Materials, Recent, All, ...) are never touched. Needs Build QoL in General to be on as well.", 12));
        RenameOnDoubleClick = cfg.Bind("Favourite Lists", "Rename Custom Lists", true,
            D("Double-click a custom list's name to rename it (opens the game's own text popup).", 10));
        ShowDeleteIcon = cfg.Bind("Favourite Lists", "Delete Icon", true,
            D("Shows a small trash icon at the right end of a custom list while the mouse is over it. Clicking it asks the game's own 'remove this list?' question first. Middle-click delete is the defualt vanilla Valheim way and it still works with this.", 8));
        ScrollLongListNames = cfg.Bind("Favourite Lists", "Scroll Long List Names", true,
            D("While the mouse is over a custom list, a name which can be obstructed by the trash button scrolls back and forth, leaving the trash button and its background clear.", 6));
        UnlimitedListNames = cfg.Bind("Favourite Lists", "Unlimited List Name Length", true,
            D("Removes the game's 20 character limit on the names of your custom build menu lists (when adding one, and when renaming it). Blank names and names containing a $ are still refused. Needs Build QoL in General to be on as well.", 4));

        EnableGhostPieceCycling = cfg.Bind("Ghost Piece Cycling", "Ghost Piece Cycling", true,
                                           D("With the hammer, hoe, cultivator or serving tray in hand (and nothing else) and the build menu CLOSED, hold Ghost Piece Cycle Modifier Key and scroll the mouse wheel to step through the build pieces (wrapping around) while the ghost piece is shown. Scroll down = next piece, scroll up = previous. With a list pinned (section 3h) only that list's pieces are cycled (hammer only - the other tools always cycle all of their own pieces), otherwise every unlocked piece in the menu. While cycling, the wheel does not rotate the ghost or zoom the camera. Needs Build QoL in General to be on as well.", 12));
        // LeftAlt is the shared default of this key, List Pin Modifier Key and Damage Look
        // Modifier 2.
        GhostCycleModifier = cfg.Bind("Ghost Piece Cycling", "Ghost Piece Cycle Modifier Key", KeyCode.LeftAlt,
                                      D("The key to hold while scrolling to cycle ghost pieces: LeftAlt (default), LeftShift, LeftControl or LeftCommand (macOS) - left and right are interchangeable. It only does anything while the hammer, hoe, cultivator or serving tray is in hand, so it can't clash with other uses of the key. None disables ghost piece cycling.", 10));
        InvertGhostCycleDirection = cfg.Bind("Ghost Piece Cycling", "Invert Scroll Direction", false,
                                             D("If you want to swap the direction of the mod's defualt scroll direction for the Ghost Pieces: scroll up = next piece, scroll down = previous.", 8));

        EnableListPinning = cfg.Bind("Ghost Cycling List Pin", "List Pinning", true,
                                     D("With the build menu open, hold List Pin Modifier Key and click ANY list button (Furniture, a material, one of your favourites lists, ...) to pin it - it gets a coloured background - so ghost piece cycling only steps through that list's pieces. Pick a piece, the menu closes, then modifier + scroll cycles within the pinned list. Hold the modifier and click the same list again to unpin. One list can be pinned at a time. Needs Build QoL in General to be on as well.", 12));
        ListPinModifier = cfg.Bind("Ghost Cycling List Pin", "List Pin Modifier Key", KeyCode.LeftAlt,
                                   D("The key to hold while clicking a list to pin / unpin it: LeftAlt (default), LeftShift or LeftControl - left and right are interchangeable. None disables pinning.", 10));
        // The default is the parsed hex colour with its alpha set to 0.55.
        ListPinColor = cfg.Bind("Ghost Cycling List Pin", "List Pin Color", WithAlpha(HexColor("33C24D"), 0.55f),
                                D("Background colour (with transparency) of the pinned list's button. Default: green.", 8));
        PersistPinnedList = cfg.Bind("Ghost Cycling List Pin", "Persist Pinned List", false,
                                     D("When Off (default): the pin lasts for the play session only - it is forgotten when you log out or quit. When On: the pin is saved and is still there next time you play, until you unpin it yourself.", 6));
        // Bound with Browsable = false and no Order, so Config Manager hides it. ApplySectionOrder
        // still gives it this section's base Order.
        PinnedListData = cfg.Bind("Ghost Cycling List Pin", "Pinned List Data", "",
                                  new ConfigDescription("Internal - where the pin is saved when Persist Pinned List is on. No need to touch this." , null, new ConfigurationManagerAttributes { Browsable = false }));
        // The handler is hooked right after both pin entries exist, so every later change to
        // Persist Pinned List calls ListPin.Save. Pinned List Data has no handler of its own here;
        // it is covered only by the file-wide one at the end.
        PersistPinnedList.SettingChanged += (s, e) => ListPin.Save();

        EnablePieceCycling = cfg.Bind("Highlight Cycling", "Highlight Cycling", true,
                                      D("With the hammer's Repair tool selected, hold Cycle Modifier and scroll the mouse wheel to move the highlight from the piece you aim at to the pieces that touch it or are clipped into it (within the hammer's reach, outside other players' wards). Repair and deconstruct (middle click) then act on the highlighted piece. A short top-left message tells you which one is highlighted. Needs Build QoL in General to be on as well. Get to those hard to get to clipped pieces.", 12));
        EnableWheelCycling = cfg.Bind("Highlight Cycling", "Enable Wheel Cycling", true,
            D("Turns the Cycle Modifier + mouse wheel cycling on or off, on its own. The optional Cycle Next / Previous keys below keep working when this is off. Needs Highlight Cycling above to be on as well.", 11));
        CycleModifier = cfg.Bind("Highlight Cycling", "Cycle Modifier", KeyCode.Q,
                                 D("Hold this key and scroll the wheel to cycle the highlight (scroll down = next, up = previous, wrapping around). Default Q. None turns the wheel cycling off.", 10));
        CycleNextKey = cfg.Bind("Highlight Cycling", "Cycle Next Key", KeyCode.None,
                                D("Optional key (or gamepad button, e.g. JoystickButton5) that moves the highlight to the next piece without the wheel. Default None.", 9));
        CyclePreviousKey = cfg.Bind("Highlight Cycling", "Cycle Previous Key", KeyCode.None,
                                    D("Optional key (or gamepad button, e.g. JoystickButton4) that moves the highlight to the previous piece without the wheel. Default None.", 8));
        // The 1 to 15 range is attached directly, so BepInEx keeps the value within it; the
        // default is 5.
        CycleExtraPieces = cfg.Bind("Highlight Cycling", "Cycle Extra Pieces", 5,
                                    new ConfigDescription("How many touching / clipped-in pieces are offered in addition to the one you aim at (5 = up to 6 in total). Nearest to the highlighted piece first. Kept at 15 or fewer to avoid lag in dense builds. If you need more than 15, how did you manage to clip that many hard to get-to pieces?" , new AcceptableValueRange<int>(1, 15), new ConfigurationManagerAttributes { Order = 7 }));

        NoBuildSmoke = cfg.Bind("Build Effects", "No Build Smoke", false,
                                D("Hide the dust / smoke puff that pops up when you place a piece, change the ground with the hoe, cultivator and other terrain tools, or repair a piece. Off by default (vanilla). Only particle-only effects are hidden; build sounds stay. Needs Build QoL in General to be on as well.", 10));

        EnablePieceIconSize = cfg.Bind("Piece Icon Size", "Enable Piece Icon Size", true,
            D("Turns the piece icon scaling below on or off. Off = the vanilla size, whatever Piece Icon Size is set to. Needs Build QoL in General to be on as well.", 11));
        // Bound with a range of 50 to 200 percent and a default of 100.
        PieceIconSize = cfg.Bind("Piece Icon Size", "Piece Icon Size", 100,
                                 new ConfigDescription("Size of the piece icons in the build menu (hammer, hoe, cultivator, serving tray) as a percentage of vanilla: 100 = vanilla size, 200 = twice as big, 50 = half. The grid, its spacing, the scrolling area and the small upgrade-arrow / favourite-star marks on each piece scale with it, so the menu looks like vanilla made bigger or smaller. The Repair / Remove button next to the search bar, the tabs and the tag lists are not changed. Needs Build QoL in General to be on as well." , new AcceptableValueRange<int>(50, 200), new ConfigurationManagerAttributes { Order = 10 }));
        // Three entries are routed to the same BuildIconSize.OnSettingChanged handler. A change to
        // Piece Icon Size, Enable Piece Icon Size or the Build QoL master switch each calls it.
        PieceIconSize.SettingChanged += (s, e) => BuildIconSize.OnSettingChanged();
        EnablePieceIconSize.SettingChanged += (s, e) => BuildIconSize.OnSettingChanged();
        EnableBuildEnhancements.SettingChanged += (s, e) => BuildIconSize.OnSettingChanged();

        BlockOnStands = cfg.Bind("Item Stands", "Block Hammer On Stands", true,
                                 D("Stops the build hammer from being placed on item stands and armour stands when you press its hotbar number while looking at one - the key just equips the hammer instead. Hold the Stand Modifier Key while pressing the number to place it on the stand anyway. Needs Build QoL in General to be on as well.", 10));
        StandModifier = cfg.Bind("Item Stands", "Stand Modifier Key", KeyCode.LeftShift,
                                 D("Hold this together with the hotbar number to place the hammer on a stand: None, LeftShift, LeftControl, LeftAlt or LeftCommand (macOS). Default LeftShift. None means the hammer can never be placed on stands.", 8));

        // This call must stay after the last Bind call above, because it walks the keys bound so
        // far. The array order sets the ranks: with 16 names, General gets 1600 added and Item
        // Stands gets 100. A new section has to be added to this list, or its entries keep their
        // unshifted Order.
        ApplySectionOrder(cfg,
        [
            "General",
            "Simple Sorting",
            "Mouse QoL",
            "Drag To Distribute",
            "Build Repair",
            "Build Weather Damage",
            "Build Damage Look",
            "Build Menu Scrolling",
            "Boat & Cart Removal",
            "Favourite Lists",
            "Ghost Piece Cycling",
            "Ghost Cycling List Pin",
            "Highlight Cycling",
            "Build Effects",
            "Piece Icon Size",
            "Item Stands"
        ]);

        // Hook live changes (so editing the .cfg takes effect without a relaunch)
        EnableMouseStacks.SettingChanged   += (s, e) => MouseStacks.OnSettingChanged();
        // Nine entries feed MouseStacks.OnSettingChanged. These include the master switch and both
        // modifier keys, so a change to any of them reaches the same handler.
        SingleItemPickup.SettingChanged    += (s, e) => MouseStacks.OnSettingChanged();
        ScrollToAdjust.SettingChanged      += (s, e) => MouseStacks.OnSettingChanged();
        ScrollToStart.SettingChanged   += (s, e) => MouseStacks.OnSettingChanged();
        MiddleClickHalf.SettingChanged    += (s, e) => MouseStacks.OnSettingChanged();
        DragToDistribute.SettingChanged  += (s, e) => MouseStacks.OnSettingChanged();
        DistributeModifier.SettingChanged += (s, e) => MouseStacks.OnSettingChanged();
        DistributionPreview.SettingChanged += (s, e) => MouseStacks.OnSettingChanged();
        SingleItemModifier.SettingChanged  += (s, e) => MouseStacks.OnSettingChanged();
        // The file-wide event fires for a change to any entry in this ConfigFile. Features.Refresh
        // therefore also runs for settings that already have their own handler above, as well as
        // for entries that have none.
        cfg.SettingChanged += (s, e) => Features.Refresh();
    }
}
