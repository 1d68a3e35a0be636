/*
 * Tests the sort shortcut on the inventory and on chests through a hosted session, and calls
 * InventorySorter.Sort directly by reflection on hand-built inventories. Sorted is the expected
 * set of slot lines after the first default-order sort. Slots keeps the slot lines that
 * HostRun.Lines selects for a given tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace Tests
{
    public class SortTests
    {
        private static readonly string[] Sorted =
        {
            "[inv] (0,0) Hammer x1", "[inv] (1,0) Hoe x1", "[inv] (2,0) Wood x10", "[inv] (0,1) Arrows x40", "[inv] (1,1) Flint x20",
            "[inv] (2,1) Raspberries x5", "[inv] (3,1) Resin x7", "[inv] (4,1) Stone x12", "[inv] (5,1) Sword x1", "[inv] (6,1) Wood x50", "[inv] (7,1) Wood x5"
        };

        private static List<string> Slots(List<string> output, string tag) => HostRun.Lines(output, "[" + tag + "] (");

        [Fact]
        public void InventoryShortcutSortsBelowTheHotbarInTheChosenOrder()
        {
            using var host = new HostRun();
            var output = host.Run("tap Tab", "tap R", "show inv", "set Simple Sorting/Sort Order = Weight", "tap R", "show inv",
                "set Simple Sorting/Sort Order = Category", "tap R", "show inv");
            var shows = output.Where(l => l.StartsWith("[inv] (")).ToList();
            Assert.Equal(Sorted, shows.Take(11));
            Assert.Equal(new[] { "Wood x50", "Stone x12", "Flint x20", "Wood x5", "Arrows x40", "Resin x7", "Sword x1", "Raspberries x5" },
                shows.Skip(14).Take(8).Select(l => l.Substring(l.IndexOf(')') + 2)));
            Assert.Equal(new[] { "Flint x20", "Resin x7", "Stone x12", "Wood x50", "Wood x5", "Raspberries x5", "Sword x1", "Arrows x40" },
                shows.Skip(25).Take(8).Select(l => l.Substring(l.IndexOf(')') + 2)));
        }

        [Fact]
        public void ChestShortcutSortsOnlyAnOwnedChest()
        {
            using var host = new HostRun();
            // Shift+R sorts the open chest. A plain R sorts the inventory. Shift+R at chest2 is
            // refused because that chest is not owned.
            var output = host.Run("aim chest", "tap E", "key LeftShift", "tap R", "up LeftShift", "frame", "show chest", "show inv",
                "tap R", "show chest", "show inv", "tap Escape", "aim chest2", "tap E", "key LeftShift", "tap R", "show chest");
            var chest = Slots(output, "chest");
            Assert.Equal(new[] { "[chest] (0,0) Coins x100", "[chest] (1,0) Stone x15", "[chest] (2,0) Wood x3" }, chest.Take(3));
            Assert.Contains("[inv] (0,1) Wood x25", Slots(output, "inv").Take(11));
            // Sorting the chest again leaves the same three lines.
            Assert.Equal(chest.Take(3), chest.Skip(3).Take(3));
            Assert.Equal(Sorted, Slots(output, "inv").Skip(11).Take(11));
            Assert.Contains("[Info   :Quariza.Fixedheim] Chest is not owned by this client yet; ignoring sort.", output);
            // Six chest lines come from the first two shows only; the chest2 show adds no slot
            // lines.
            Assert.Equal(6, chest.Count);
        }

        [Fact]
        public void ShortcutsStayQuietWhileTypingOrSwitchedOff()
        {
            using var host = new HostRun("[General]\nDebug Logging = true\n");
            // R typed while the chat field is open does nothing. After Sorting is switched off,
            // neither the inventory nor the chest moves, so Wood stays at (0,1) and Stone at
            // (2,0).
            var output = host.Run("tap Tab", "tap Return", "tap R", "tap Return", "show inv", "set General/Sorting = false", "tap R",
                "aim chest", "tap Escape", "tap E", "key LeftShift", "tap R", "show inv", "show chest");
            Assert.Contains("[inv] (0,1) Wood x25", Slots(output, "inv").Take(11));
            Assert.Contains("[inv] (0,1) Wood x25", Slots(output, "inv").Skip(11));
            Assert.Contains("[chest] (2,0) Stone x5", Slots(output, "chest"));
            Assert.DoesNotContain(output, l => l.Contains("Sorted "));
            Assert.Contains(output, l => l.EndsWith("InventoryGui.Show: found 2 InventoryGrid instance(s)."));
        }

        // InventorySorter's rules, called as SortFeature calls it.
        private static bool Sort(Inventory inventory, bool keepHotbar)
        {
            // Settings.Bind is run on a throwaway config file before the sorter is used, and the
            // file is deleted right after binding.
            string cfg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            Assembly plugin = Assembly.Load("Quariza.Fixedheim");
            plugin.GetType("Quariza.Fixedheim.Settings").GetMethod("Bind").Invoke(null, new object[] { new ConfigFile(cfg, true) });
            File.Delete(cfg);
            Type sorter = plugin.GetType("Quariza.Fixedheim.InventorySorter");
            // Mode 0 is the first SortMode value.
            object mode = Enum.ToObject(plugin.GetType("Quariza.Fixedheim.SortMode"), 0);
            return (bool)sorter.GetMethod("Sort").Invoke(null, new[] { inventory, mode, (object)keepHotbar });
        }

        private static ItemDrop.ItemData Item(Inventory inv, string name, int stack, int x, int y, int quality = 1, bool equipped = false)
        {
            // A max stack of 50 lets equal torches merge, for example 4 + 5 into 9.
            var item = new ItemDrop.ItemData { m_stack = stack, m_quality = quality, m_equipped = equipped, m_shared = { m_name = name, m_maxStackSize = 50 } };
            inv.AddItem(item, x, y);
            return item;
        }

        [Fact]
        public void MergeKeepsEquippedItemsAndOtherQualitiesApart()
        {
            var inv = new Inventory("test", 4, 2);
            ItemDrop.ItemData worn = Item(inv, "torch", 3, 0, 0, equipped: true);
            Item(inv, "torch", 4, 1, 0);
            Item(inv, "torch", 5, 2, 0);
            ItemDrop.ItemData better = Item(inv, "torch", 6, 3, 0, quality: 2);
            // Of four torches, the equipped 3 and the quality-2 6 stay apart, and 4 + 5 merge into
            // one 9, leaving three items.
            Assert.True(Sort(inv, false));
            var items = inv.GetAllItems();
            Assert.Equal(3, items.Count);
            Assert.Equal(3, worn.m_stack);
            Assert.Equal(6, better.m_stack);
            Assert.Contains(items, i => i.m_stack == 9 && i.m_quality == 1 && !i.m_equipped);
        }

        [Fact]
        public void ItemsBeyondTheFreeSlotsKeepTheirPlaces()
        {
            // With keepHotbar, row 0 stays fixed, so only (0,1) and (1,1) are free. Sorted by
            // name, b and c take those two cells. d has no free slot left and keeps (0,1).
            var inv = new Inventory("test", 2, 2);
            Item(inv, "a", 1, 0, 0);
            Item(inv, "d", 1, 0, 1);
            Item(inv, "c", 1, 1, 1);
            Item(inv, "b", 1, 1, 2);
            Assert.True(Sort(inv, true));
            var at = inv.GetAllItems().ToDictionary(i => i.m_shared.m_name, i => (i.m_gridPos.x, i.m_gridPos.y));
            Assert.Equal((0, 0), at["a"]);
            Assert.Equal((0, 1), at["b"]);
            Assert.Equal((1, 1), at["c"]);
            Assert.Equal((0, 1), at["d"]);
        }
    }
}
