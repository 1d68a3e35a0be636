using HarmonyLib;

namespace Quariza.Fixedheim;

[HarmonyPatch(typeof(InventoryGui), "Update")]
internal static class MouseStacks_Update_Patch
{
  // Runs before the vanilla input, so the mouse gestures are resolved first.
  private static void Prefix(InventoryGui __instance)
  {
    // Exceptions are logged, not rethrown, so a failing gesture does not stop the game's inventory
    // update.
    try { MouseStacks.UpdateGestures(__instance); }
    catch (System.Exception e) { Plugin.Log.LogError("Mouse Stacks gesture update failed: " + e); }
  }

  // Runs after the vanilla update, so highlights and previews follow the refreshed grid.
  private static void Postfix(InventoryGui __instance)
  {
    // Errors are only logged here too, so a preview fault does not break the inventory.
    try { MouseStacks.AfterUpdate(__instance); }
    catch (System.Exception e) { Plugin.Log.LogError("Mouse Stacks preview update failed: " + e); }
  }
}
