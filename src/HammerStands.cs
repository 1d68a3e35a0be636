using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim
{
    // Keeps a held hammer from being placed on item and armor stands unless the stand modifier
    // key is held.
    internal static class HammerStands
    {
        /// <summary>
        /// Compared without regard to case.
        /// </summary>
        private const string HammerPrefab = "hammer";

        // The hammer is recognised by its drop prefab's name.
        internal static bool Refuse(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;

            if (item.m_dropPrefab == null || !string.Equals(item.m_dropPrefab.name, HammerPrefab, System.StringComparison.OrdinalIgnoreCase))
                return false;

            // With the stand modifier key held, the hammer is placed as usual.
            return !KeyUtil.Held(Settings.StandModifier.Value);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    internal static class HammerStands_ItemStand_Patch
    {
        /// <summary>
        /// Returning false skips the game's UseItem, and __result false reports the item as not
        /// used.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            if (!HammerStands.Refuse(item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "UseItem")]
    internal static class HammerStands_ArmorStand_Patch
    {
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            if (!HammerStands.Refuse(item)) return true;
            __result = false;
            return false;
        }
    }
}
