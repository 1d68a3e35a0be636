using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.Fixedheim;

/// <summary>
/// Makes the dragged item's icon click-through once the drag is set up.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
internal static class MouseStacks_SetupDragItem_Patch {
    private static void Postfix(InventoryGui __instance) {
        try { MouseStacks.MakeDragGhostClickThrough(__instance); }
        catch (Exception e) { Plugin.Log.LogError("Mouse Stacks cursor ghost setup failed: " + e); }
    }
}

[HarmonyPatch(typeof(UnityEngine.UI.ScrollRect), "OnScroll")]
internal static class MouseStacks_ScrollRect_OnScroll_Patch {
    // Scroll views stay still while Mouse Stacks or the build tools use the wheel
    private static bool Prefix() {
        // Returning false skips the scroll view's own handler, so the wheel notch is not also
        // spent scrolling the list; on an exception it returns true and the view scrolls as usual.
        try { return !MouseStacks.WheelConsumedBy(InventoryGui.instance) && !BuildTools.BlocksNativeScroll(); }
        catch (Exception e) { Plugin.Log.LogError("Mouse Stacks scroll-view guard failed: " + e); return true; }
    }
}

/// <summary>
/// Selecting an item lets Mouse Stacks start a distribution; the vanilla
/// handling runs unless it takes over.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class MouseStacks_OnSelectedItem_Patch {
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) {
        // BeginDistribution's result is passed straight to Harmony: true lets the vanilla
        // selection run, false skips it.
        try { return MouseStacks.BeginDistribution(__instance, grid, item, pos); }
        catch (Exception e) { Plugin.Log.LogError("Mouse Stacks distribution start failed: " + e); return true; }
    }
}

/// <summary>
/// Lets Mouse Stacks clean up when the inventory window closes.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class MouseStacks_Hide_Patch {
    /// <summary>
    /// No try/catch here, so an exception from OnGuiHidden propagates into the vanilla Hide.
    /// </summary>
    private static void Prefix() { MouseStacks.OnGuiHidden(); }
}

/// <summary>
/// Holds back the crafting panel refresh while Mouse Stacks asks for it.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
internal static class MouseStacks_UpdateCraftingPanel_Patch {
    /// <summary>
    /// While HoldCraftingRefresh is true the vanilla refresh is skipped entirely for that call, not
    /// deferred.
    /// </summary>
    private static bool Prefix() { return !MouseStacks.HoldCraftingRefresh(); }
}

/// <summary>
/// Right-clicking an item goes to Mouse Stacks first; the vanilla handling
/// runs when it does not handle the click.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class MouseStacks_OnRightClickItem_Patch {
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid) {
        // HandleRight returns true when it handled the click, so it is negated: a handled click
        // skips the vanilla right-click.
        try { return !MouseStacks.HandleRight(__instance, grid); }
        catch (Exception e) { Plugin.Log.LogError("Mouse Stacks right-click failed: " + e); return true; }
    }
}

/// <summary>
/// While an item is dragged, Mouse Stacks handles the wheel, and the
/// drag-cancel mouse button check is replaced by its own.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
internal static class MouseStacks_UpdateItemDrag_Patch {
    private static void Prefix(InventoryGui __instance) {
        try { MouseStacks.HandleWheel(__instance); }
        catch (Exception e) { Plugin.Log.LogError("Mouse Stacks wheel failed: " + e); }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        // Only the GetMouseButton(int) overload is matched; other overloads keep the vanilla call.
        MethodInfo original = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseButton), new[] { typeof(int) });
        MethodInfo replacement = AccessTools.Method(typeof(MouseStacks), nameof(MouseStacks.DragCancelButton));
        foreach (CodeInstruction instruction in instructions) {
            if (instruction.Calls(original)) {
                // The call is forced to a plain Call because the replacement is a static method;
                // DragCancelButton must take the same int argument and return the same type, or
                // the stack no longer balances.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}

/// <summary>
/// Checks the reflected members each time the inventory opens and, with
/// debug logging on, lists the open grids.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryGui_Show_Patch {
    // Runs after the other postfixes
    [HarmonyPriority(Priority.Last)]
    private static void Postfix() {
        try {
            // Both checks run on every open, not once, so they are repeated each time the window
            // is shown.
            Reflect.Verify();
            GridAccess.Verify();
            if (Settings.DebugLogging.Value) {
                // One listing per open of the window: each grid, its
                // element count and its inventory size
                int total = 0;
                foreach (InventoryGrid grid in GridAccess.AllOpenGrids()) {
                    // Counted inside the loop, so the summary line always matches the grids listed
                    // above it.
                    total++;
                    List<InventoryElement> elements = GridAccess.Elements(grid);
                    Inventory inventory = GridAccess.Inventory(grid);
                    Plugin.Debug("  grid '" + grid.name + "' active=" + grid.isActiveAndEnabled +
                                 " elements=" + (elements == null ? "null" : elements.Count.ToString()) +
                                 " invSize=" + (inventory == null ? "null" : inventory.GetWidth() + "x" + inventory.GetHeight()));
                }
                Plugin.Debug("InventoryGui.Show: found " + total + " InventoryGrid instance(s).");
            }
        } catch (Exception e) {
            // Caught here so a failed check or listing never stops the window from showing.
            Plugin.Log.LogError("InventoryGui.Show postfix failed: " + e);
        }
    }
}

/// <summary>
/// Highlight cycling: Player.UpdateWearNTearHover and Player.RemovePiece
/// look up the Piece of the crosshair hit with
/// GetComponentInParent&lt;Piece&gt;(); the transpiler swaps that call for
/// PieceCycle.Resolve, which returns the piece the cycle has stepped to.
/// </summary>
[HarmonyPatch]
internal static class PieceCycle_Redirect_Patch {
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(Player), "UpdateWearNTearHover");
        yield return AccessTools.Method(typeof(Player), "RemovePiece");
    }

    /// <summary>
    /// Matches Component.GetComponentInParent&lt;Piece&gt;().
    /// </summary>
    private static bool IsPieceLookup(MethodBase m) {
        // All four tests are needed: the name alone also matches the non-generic and typed
        // GetComponentInParent overloads, and other generic arguments.
        return m != null && m.Name == "GetComponentInParent" &&
               m.IsGenericMethod && m.GetParameters().Length == 0 &&
               m.DeclaringType == typeof(UnityEngine.Component) &&
               m.GetGenericArguments()[0] == typeof(Piece);
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        MethodInfo replacement = AccessTools.Method(typeof(PieceCycle), nameof(PieceCycle.Resolve));
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions) {
            if ((instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt ||
                 instruction.opcode == System.Reflection.Emit.OpCodes.Call) &&
                IsPieceLookup(instruction.operand as MethodBase)) {
                replaced++;
                // A new instruction is emitted instead of editing the old one, so any labels or
                // exception blocks on the original call are dropped.
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
                continue;
            }
            yield return instruction;
        }
        // Checked after the loop ends, once per patched method; with no match the method is left
        // unchanged.
        if (replaced == 0) {
            Plugin.Log.LogWarning("Highlight cycling: the piece lookup in Player." + original.Name + " was not found (the game changed?) - it keeps the vanilla highlight there.");
        }
    }
}
