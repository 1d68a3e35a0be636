using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

internal enum SortMode { Alphabetical, Weight, Category }

internal static class SortFeature
{
    public static void Tick()
    {
        // Hotkeys are ignored unless sorting is enabled and the inventory screen is visible.
        if (!Settings.EnableSorting.Value || !InventoryGui.IsVisible()) return;

        // The chest shortcut is checked first, so when both shortcuts are down in one frame only
        // the chest is sorted.
        if (Settings.EnableSortChest.Value && Hotkeys.Down(Settings.SortChestShortcut.Value)) { RunChest(); }
        else if (Settings.EnableSortInventory.Value && Hotkeys.Down(Settings.SortInventoryShortcut.Value)) { RunPlayer(); }
    }

    public static void RunPlayer()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        RunOn(player.GetInventory(), isPlayer: true);
    }

    /// <summary>
    /// Sort the currently open chest. Triggered only by the chest shortcut key.
    /// </summary>
    public static void RunChest()
    {
        var invGui = InventoryGui.instance;
        if (invGui == null || !invGui.IsContainerOpen()) return;
        var container = Reflect.CurrentContainer(invGui);
        if (container == null) return;
        if (!container.IsOwner())
        {
            // Only the client owning the chest may change its inventory.
            Plugin.Log.LogInfo("Chest is not owned by this client yet; ignoring sort.");
            return;
        }
        RunOn(container.GetInventory(), isPlayer: false);
    }

    /// <param name="isPlayer">When sorting the player inventory the hotbar stays put.</param>
    private static void RunOn(Inventory target, bool isPlayer)
    {
        // The master switch is checked again here because RunPlayer and RunChest are public and
        // can be called without going through Tick.
        if (!Settings.EnableSorting.Value || target == null) return;
        var invGui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        // Sorting is skipped while the player is teleporting, even for a chest.
        if (invGui == null || player == null || player.IsTeleporting()) return;

        try
        {
            // Drop any in-flight drag before bulk-moving items around.
            Reflect.ClearDrag(invGui);
            // The debug message is written only when Sort returns true.
            if (InventorySorter.Sort(target, Settings.SortOrder.Value, isPlayer))
                Plugin.Debug($"Sorted {(isPlayer ? "player inventory (hotbar kept)" : "chest")} by {Settings.SortOrder.Value}.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Sort failed: " + e);
        }
    }
}
