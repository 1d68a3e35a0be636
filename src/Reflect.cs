/*
 * Caches reflection handles for private inventory GUI and inventory members, resolved once when
 * the class is first used. Each getter returns null when its member or argument is missing.
 * ClearDrag and NotifyChanged do nothing when their method wasn't found, so callers must allow for
 * null results. Verify reports any missing names to the log once, and names the features affected.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

internal static class Reflect
{
    //the names below are the whole reason reflection is used at all - if a patch of the game renames one, everything that depends on it fails quietly, so the log is told once
    private static readonly FieldInfo CurrentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo ContainerGridField    = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
    private static readonly FieldInfo ItemsField            = AccessTools.Field(typeof(Inventory), "m_inventory");
    private static readonly MethodInfo SetupDragItemMethod   = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
    private static readonly MethodInfo ChangedMethod         = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

    private static bool _reported;

    /// <summary>
    /// Runs once per session, even if called repeatedly, and lists every missing name in a single
    /// error line.
    /// </summary>
    public static void Verify()
    {
        if (_reported) return;
        _reported = true;
        var missing = "";
        if (CurrentContainerField == null) missing += " InventoryGui.m_currentContainer";
        if (ContainerGridField == null) missing += " InventoryGui.m_containerGrid";
        if (ItemsField == null) missing += " Inventory.m_inventory";
        if (SetupDragItemMethod == null) missing += " InventoryGui.SetupDragItem";
        if (ChangedMethod == null) missing += " Inventory.Changed";
        if (missing.Length > 0) Plugin.Log.LogError("This game version no longer has:" + missing + ". Sorting and Mouse Stacks will misbehave until the mod is updated.");
    }

    public static InventoryGrid ContainerGrid(InventoryGui gui)
    {
        return ContainerGridField == null || gui == null ? null : ContainerGridField.GetValue(gui) as InventoryGrid;
    }

    public static Container CurrentContainer(InventoryGui gui)
    {
        return CurrentContainerField == null || gui == null ? null : CurrentContainerField.GetValue(gui) as Container;
    }

    public static List<ItemDrop.ItemData> Items(Inventory inventory)
    {
        return ItemsField == null || inventory == null ? null : ItemsField.GetValue(inventory) as List<ItemDrop.ItemData>;
    }

    /// <summary>
    /// Does nothing when SetupDragItem wasn't found, leaving the drag state as it was.
    /// </summary>
    public static void ClearDrag(InventoryGui gui)
    {
        if (SetupDragItemMethod != null) SetupDragItemMethod.Invoke(gui, new object[] { null, null, 0 });
    }

    /// <summary>
    /// Invokes Changed with both flags false; a missing method makes this a silent no-op.
    /// </summary>
    public static void NotifyChanged(Inventory inventory)
    {
        if (ChangedMethod != null) ChangedMethod.Invoke(inventory, new object[] { false, false });
    }
}
