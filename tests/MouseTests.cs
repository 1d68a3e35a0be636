/*
 * Drives a hosted game session with scripted input and checks the mouse-handling features by the
 * lines it prints. Most tests pass one command script to a disposable HostRun, then reduce the
 * output with Carrying or with filters on the "[inv]" and "[chest]" prefixes and compare it with
 * expected sequences. The last test instead writes the private static drag state of MouseStacks by
 * reflection before calling AddSlot, so it depends on those member names staying the same.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MouseTests
    {

        // The carried line after each `show inv`, or "-" when nothing is carried.
        private static List<string> Carrying(List<string> output)
        {
            // Holds one entry per inventory show block, in output order.
            var result = new List<string>();
            foreach (string l in output)
            {
                // Each open line starts a new entry as "-". A later carrying line in the same
                // block replaces it, so a carrying line is expected to follow an open line.
                // Substring(15) cuts the 15-character prefix "[inv] carrying ".
                if (l == "[inv] open=True") result.Add("-");
                else if (l.StartsWith("[inv] carrying ")) result[result.Count - 1] = l.Substring(15);
            }
            return result;
        }

        [Fact]
        public void ModifierRightClickPicksUpOneMoreEachTime()
        {
            using var host = new HostRun();
            // There are three show inv commands, so there are three entries. Each
            // Control+right-click adds one Wood, giving x1 and then x2. After Control is released,
            // the third right-click leaves nothing carried.
            var output = host.Run("tap Tab", "at inv 0 1", "key LeftControl", "click 1", "show inv", "click 1", "show inv", "up LeftControl", "click 1", "show inv");
            Assert.Equal(new[] { "Wood x1", "Wood x2", "-" }, Carrying(output));
        }

        [Fact]
        public void WheelAdjustsTheCarriedAmountAndPicksUpOne()
        {
            using var host = new HostRun();
            var output = host.Run("tap Tab", "at inv 3 1", "wheel -1", "frame", "show inv", "wheel 1", "frame", "show inv", "wheel 1", "frame", "show inv",
                "wheel -1", "frame", "wheel -1", "frame", "show inv", "click 0", "wheel 1", "frame", "show inv");
            // The five show inv blocks read in order. Wheel down with an empty hand picks up
            // nothing. Two wheel-ups carry Stone x1 and then x2. Two wheel-downs return the hand
            // to empty. The final entry follows click 0 and one wheel-up.
            Assert.Equal(new[] { "-", "Stone x1", "Stone x2", "-", "Stone x12" }, Carrying(output));
        }

        [Fact]
        public void MiddleClickTakesHalfAndLeavesSingleItemsAlone()
        {
            using var host = new HostRun();
            // A middle click on the Wood x25 stack carries half, and 25 / 2 rounds down to 12. A
            // middle click on the single item at (4,2) carries nothing, and so does the last
            // Control+right-click.
            var output = host.Run("tap Tab", "at inv 0 1", "click 2", "show inv", "click 1", "at inv 4 2", "click 2", "show inv", "key LeftControl", "click 1", "show inv");
            Assert.Equal(new[] { "Wood x12", "-", "-" }, Carrying(output));
        }

        [Fact]
        public void DragSpreadsTheStackOverThePassedSlots()
        {
            using var host = new HostRun();
            var output = host.Run("tap Tab", "at inv 0 1", "click 0", "show inv", "key LeftShift", "at inv 2 3", "down 0", "frame", "at inv 3 3", "frame",
                "at inv 5 3", "frame", "frame", "show inv", "release 0", "frame", "show inv", "wait 0.15", "show inv");
            // The 25 carried Wood split over 4 slots give 25 / 4 = 6 each with remainder 1. The
            // first slot takes the remainder, so the previews are 7, 6, 6, 6. Slot (4,3) is
            // included even though the cursor jumped from (3,3) to (5,3).
            Assert.Equal(new[] { "[inv] highlight (2,3) color FFEE8C99 preview 7", "[inv] highlight (3,3) color FFEE8C99 preview 6",
                "[inv] highlight (4,3) color FFEE8C99 preview 6", "[inv] highlight (5,3) color FFEE8C99 preview 6" }, output.Where(l => l.Contains("preview")));
            // Substring(12) drops the 12-character "[inv] (x,3) " prefix. The last line for each
            // slot is the state after the release.
            Assert.Equal(new[] { "Wood x7", "Wood x6", "Wood x6", "Wood x6" }, new[] { 2, 3, 4, 5 }.Select(x => output.Last(l => l.StartsWith("[inv] (" + x + ",3)")).Substring(12)));
            // The stack still reads x25 while the drag is held, and the hand is empty after the
            // release and after the wait.
            Assert.Equal(new[] { "Wood x25", "Wood x25", "-", "-" }, Carrying(output));
            // Four highlight lines without a preview are expected, one per slot passed.
            Assert.Equal(4, output.Count(l => l.StartsWith("[inv] highlight") && !l.Contains("preview")));
            Assert.Equal(new[] { "[inv] crafting panel updates 1", "[inv] crafting panel updates 1", "[inv] crafting panel updates 2", "[inv] crafting panel updates 2" },
                output.Where(l => l.StartsWith("[inv] crafting")));
        }

        [Fact]
        public void ReleasingTheModifierFirstCancelsAndSingleItemsAreNotSpread()
        {
            using var host = new HostRun();
            // The first half releases Shift before the mouse button, so the drag is dropped. The
            // second half swaps in the single Sword from (4,2) and drags it over two slots.
            var output = host.Run("tap Tab", "at inv 0 1", "click 0", "key LeftShift", "at inv 2 3", "down 0", "frame", "at inv 3 3", "frame", "up LeftShift", "frame",
                "release 0", "frame", "show inv", "at inv 0 1", "click 0", "at inv 4 2", "click 0", "key LeftShift", "at inv 2 3", "down 0", "frame", "at inv 3 3", "frame", "release 0", "frame", "show inv");
            Assert.Equal(new[] { "Wood x25", "-" }, Carrying(output));
            Assert.DoesNotContain(output, l => l.Contains("preview"));
            // These are the slot lines printed before the first carrying line, that is, the first
            // show inv after the cancelled drag.
            var first = output.Take(output.IndexOf("[inv] carrying Wood x25")).Where(l => l.StartsWith("[inv] (")).ToList();
            Assert.Contains("[inv] (0,1) Wood x25", first);
            Assert.DoesNotContain(first, l => l.StartsWith("[inv] (2,3)") || l.StartsWith("[inv] (3,3)"));
            // The single Sword lands only on the pressed slot (2,3); (3,3) never receives
            // anything.
            Assert.Contains("[inv] (2,3) Sword x1", output);
            Assert.DoesNotContain(output, l => l.StartsWith("[inv] (3,3)"));
        }

        [Fact]
        public void TakenWheelLeavesTheChestViewStillAndSwitchGivesTheMouseBack()
        {
            using var host = new HostRun();
            // While a chest item is carried, the wheel leaves the chest scroll at 0; after the
            // item is placed, the wheel scrolls the chest to 20. With Mouse QoL off,
            // Control+right-click, middle click and wheel carry nothing. A plain click pair then
            // still moves Wood to (2,3).
            var output = host.Run("aim chest", "tap E", "at chest 0 0", "click 0", "wheel -1", "frame", "show chest", "click 0", "wheel -1", "frame", "show chest",
                "set General/Mouse QoL = false", "at inv 0 1", "key LeftControl", "click 1", "up LeftControl", "click 2", "wheel 1", "frame", "show inv",
                "click 0", "at inv 2 3", "click 0", "show inv");
            Assert.Equal(new[] { "[chest] scroll 0", "[chest] scroll 20" }, output.Where(l => l.StartsWith("[chest] scroll")));
            Assert.Contains("[chest] carrying Stone x9", output);
            Assert.Equal(new[] { "-", "-" }, Carrying(output));
            Assert.Contains("[inv] (2,3) Wood x25", output);
        }

        // MouseStacks' rule for each slot a drag passes: a quest item stays within its own inventory.
        [Fact]
        public void QuestItemIsSpreadOnlyWithinItsOwnInventory()
        {
            // Private members are read by name from the loaded plugin assembly.
            System.Type stacks = Assembly.Load("Quariza.Fixedheim").GetType("Quariza.Fixedheim.MouseStacks");
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            InventoryGrid Grid(Inventory inv)
            {
                // The grid needs a RectTransform next to its InventoryGrid component.
                // UpdateInventory binds the grid to the given inventory.
                var grid = new GameObject("grid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
                grid.UpdateInventory(inv);
                return grid;
            }
            Inventory own = new Inventory("own", 2, 1), other = new Inventory("other", 2, 1);
            var item = new ItemDrop.ItemData { m_stack = 4, m_shared = { m_name = "key", m_maxStackSize = 10, m_questItem = true } };
            own.AddItem(item, 0, 0);
            // Seeding the static fields simulates an ongoing drag of the quest item that started
            // in own.
            stacks.GetField("_distributingItem", Private).SetValue(null, item);
            stacks.GetField("_distributingInventory", Private).SetValue(null, own);
            // Slots is a shared static list that is never cleared here, so its count accumulates
            // across the three AddSlot calls.
            var slots = (IList)stacks.GetField("Slots", Private).GetValue(null);
            // Each call offers grid cell (1,0) with a value of 4 for the given inventory.
            void Add(Inventory inv) => stacks.GetMethod("AddSlot", Private).Invoke(null, new object[] { Grid(inv), new Vector2i(1, 0), 4 });

            // A quest item offered to a different inventory is refused, so Slots stays empty.
            Add(other);
            Assert.Empty(slots);
            Add(own);
            Assert.Single(slots);
            // Once the quest flag is cleared, the other inventory is accepted too, which makes two
            // slots.
            item.m_shared.m_questItem = false;
            Add(other);
            Assert.Equal(2, slots.Count);
        }
    }
}
