/*
 * Sort drives the whole pass. It reads the item list through Reflect.Items, filters out row-0
 * items when the hotbar is kept, and hands both lists to MergeStacks, which drains stacks and
 * removes the emptied items from both lists. OrderItems then ranks what is left, and Sort writes
 * grid positions in row-major order before calling Reflect.NotifyChanged. Merging has to run
 * before ordering so that stack counts and weights reflect the merged totals. Every early exit
 * returns false without notifying.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quariza.Fixedheim
{
    // Sorts an inventory in place: merges partial stacks, orders the items by the chosen mode and
    // lays them out row by row, optionally leaving the first (hotbar) row untouched.
    internal static class InventorySorter
    {
        public static bool Sort(Inventory inventory, SortMode mode, bool keepHotbar)
        {
            if (inventory == null)
            {
                return false;
            }

            List<ItemDrop.ItemData> all = Reflect.Items(inventory);
            if (all == null || all.Count == 0)
            {
                return false;
            }

            // Clamping to at least 1 means a zero or negative dimension still produces at least
            // one column or row of slots.
            int width = Math.Max(1, inventory.GetWidth());
            int height = Math.Max(1, inventory.GetHeight());
            int firstRow = keepHotbar ? 1 : 0;

            List<ItemDrop.ItemData> movable = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData i in all)
            {
                // Row-0 items never enter the movable list, so they are neither merged nor moved
                // and keep their positions.
                if (keepHotbar && i.m_gridPos.y == 0)
                {
                    continue;
                }

                movable.Add(i);
            }

            if (movable.Count == 0)
            {
                return false;
            }

            MergeStacks(movable, all);
            // If every movable stack was drained into another one, nothing is left to place.
            if (movable.Count == 0)
            {
                return false;
            }

            List<ItemDrop.ItemData> ordered = OrderItems(movable, mode);

            // Slots run left to right, then down. With width 8 and keepHotbar, the list starts
            // (0,1)…(7,1), then (0,2).
            List<Vector2i> slots = new List<Vector2i>();
            for (int y = firstRow; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    slots.Add(new Vector2i(x, y));
                }
            }

            // The loop stops at whichever count is smaller, so items beyond the last slot keep
            // their previous m_gridPos.
            for (int i = 0; i < ordered.Count && i < slots.Count; i++)
            {
                ordered[i].m_gridPos = slots[i];
            }

            Reflect.NotifyChanged(inventory);
            return true;
        }

        /// <summary>
        /// Weight ranks by total stack weight, highest first; for example, 20 items of weight 2
        /// (40) come before one item of weight 15. Category groups by the integer value of the item
        /// type. Any other mode sorts by localized name. Later keys break ties: quality descending,
        /// variant ascending, stack size descending. Weight mode has no internal-name key.
        /// </summary>
        private static List<ItemDrop.ItemData> OrderItems(List<ItemDrop.ItemData> movable, SortMode mode)
        {
            switch (mode)
            {
                case SortMode.Weight:
                    return movable
                        .OrderByDescending(i => i.m_shared.m_weight * i.m_stack)
                        .ThenBy(DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenByDescending(i => i.m_quality)
                        .ThenBy(i => i.m_variant)
                        .ThenByDescending(i => i.m_stack)
                        .ToList();
                case SortMode.Category:
                    return movable
                        .OrderBy(i => (int)i.m_shared.m_itemType)
                        .ThenBy(DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(i => i.m_shared.m_name, StringComparer.Ordinal)
                        .ThenByDescending(i => i.m_quality)
                        .ThenBy(i => i.m_variant)
                        .ThenByDescending(i => i.m_stack)
                        .ToList();
                default:
                    return movable
                        .OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(i => i.m_shared.m_name, StringComparer.Ordinal)
                        .ThenByDescending(i => i.m_quality)
                        .ThenBy(i => i.m_variant)
                        .ThenByDescending(i => i.m_stack)
                        .ToList();
            }
        }

        // Consolidate partial stacks before ordering: merge eligible items (stackable, not
        // equipped) that share name, quality, variant, world level and cheated flag into the fullest
        // stacks, then drop the emptied leftovers from both lists.
        private static void MergeStacks(List<ItemDrop.ItemData> movable, List<ItemDrop.ItemData> all)
        {
            // Only stackable, unequipped items are eligible, so equipped items and single-stack
            // items are never changed.
            List<ItemDrop.ItemData> mergeable = movable
                .Where(i => i.m_shared.m_maxStackSize > 1 && !i.m_equipped)
                .ToList();

            List<IGrouping<string, ItemDrop.ItemData>> groups = mergeable
                .GroupBy(StackKey)
                .ToList();
            if (Settings.DebugLogging.Value)
            {
                Plugin.Debug("MergeStacks: " + movable.Count + " item(s) in, " + mergeable.Count + " eligible, " + groups.Count + " distinct group(s).");
                foreach (IGrouping<string, ItemDrop.ItemData> group in groups)
                {
                    Plugin.Debug("  key='" + group.Key + "' count=" + group.Count()
                        + " stacks=[" + string.Join(",", group.Select(i => i.m_stack)) + "] max=" + group.First().m_shared.m_maxStackSize);
                }
            }

            List<ItemDrop.ItemData> emptied = new List<ItemDrop.ItemData>();
            foreach (IGrouping<string, ItemDrop.ItemData> group in groups)
            {
                // Sorting by stack size descending puts the fullest stack at the head, where it
                // receives items first.
                List<ItemDrop.ItemData> stack = group.OrderByDescending(i => i.m_stack).ToList();
                int max = stack[0].m_shared.m_maxStackSize;

                // Two-pointer fill: the fullest stack soaks up from the emptiest until full.
                for (int head = 0, tail = stack.Count - 1; tail > head; tail--)
                {
                    // Example with max 50 and stacks 40, 30, 20. The 20 gives 10 to fill the 40 to
                    // 50, then head moves on and the 30 takes the remaining 10. The 20 is now
                    // empty, and the loop ends when tail meets head.
                    ItemDrop.ItemData src = stack[tail];
                    // The loop stops once head reaches tail, so a source can end partly drained;
                    // it stays in both lists with its smaller count.
                    while (src.m_stack > 0 && head < tail)
                    {
                        ItemDrop.ItemData dst = stack[head];
                        int room = max - dst.m_stack;
                        if (room <= 0)
                        {
                            head++;
                            continue;
                        }

                        int moved = Math.Min(room, src.m_stack);
                        dst.m_stack += moved;
                        src.m_stack -= moved;
                    }

                    if (src.m_stack <= 0)
                    {
                        emptied.Add(src);
                    }
                }
            }

            // Emptied items are removed from both lists, so they neither take a slot nor stay in
            // the list that Reflect.Items returned.
            foreach (ItemDrop.ItemData item in emptied)
            {
                all.Remove(item);
                movable.Remove(item);
            }

            if (Settings.DebugLogging.Value)
            {
                Plugin.Debug("MergeStacks: removed " + emptied.Count + " emptied stack(s) from the live list.");
            }
        }

        // Two stacks may merge only when name, quality, variant, world level and cheated flag match.
        private static string StackKey(ItemDrop.ItemData item)
        {
            return item.m_shared.m_name
                + "|" + item.m_quality
                + "|" + item.m_variant
                + "|" + item.m_worldLevel
                + "|" + item.m_cheated;
        }

        private static string DisplayName(ItemDrop.ItemData item)
        {
            // Returns the raw name when there is no localization instance or the localized text is
            // empty. A null name becomes an empty string, so the comparer never receives null.
            string name = item.m_shared.m_name;
            Localization localization = Localization.instance;
            if (localization == null || string.IsNullOrEmpty(name))
            {
                return name ?? string.Empty;
            }

            string localized = localization.Localize(name);
            return string.IsNullOrEmpty(localized) ? name : localized;
        }
    }
}
