/*
 * Checks hammer deconstruction of boats and carts, highlight cycling over neighbouring pieces and
 * the hammer rule for item stands. Each test runs a command script and matches popup, hud, world
 * and inventory lines. BoatPopup and CartPopup are the exact confirmation texts. World picks the
 * lines HostRun.Lines selects for one named world object.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class RemovalTests
    {
        private const string BoatPopup = "[popup] Please confirm: Deconstruct this boat? It will be removed and its parts returned. Its cargo drops on the ground.";
        private const string CartPopup = "[popup] Please confirm: Deconstruct this cart? It will be removed and its parts returned.";

        /// <summary>
        /// The trailing space keeps one name from matching a longer name that begins with it.
        /// </summary>
        private static List<string> World(List<string> output, string name) => HostRun.Lines(output, "[world] " + name + " ");

        [Fact]
        public void HammerDeconstructsTheBoatWithItsCargoOnceAllowed()
        {
            using var host = new HostRun();
            // The first click 2 is refused because of the cargo. After loaded removal is allowed,
            // the popup appears and "no" keeps the karve, so its world line shows once. With the
            // notice off, the next click removes it without a popup.
            var output = host.Run("tap Alpha1", "aim karve", "click 2", "set Boat & Cart Removal/Boat Removal While Loaded = true", "click 2", "no",
                "frame", "show world", "set Boat & Cart Removal/Boat Confirmation Notice = false", "click 2", "frame", "show world", "show inv", "show effects");
            Assert.Contains("[hud Center] Empty the boat's cargo before deconstructing it", output);
            Assert.Single(output, BoatPopup);
            Assert.Single(World(output, "karve"));
            Assert.Contains("[hud TopLeft] Removed Karve", output);
            // The cargo is dropped on the ground while the returned parts go into the inventory.
            Assert.Contains("[world] dropped Wood x5", output);
            Assert.Contains("[inv] (2,0) Wood x30", output);
            Assert.Contains("[inv] (7,3) Resin x17", output);
            // Two break sounds are expected at volume 0.78.
            Assert.Equal(2, output.Count(l => l == "[effects] sfx_wood_break volume 0.78"));
        }

        [Fact]
        public void HammerDeconstructsTheCartOnlyWhileItsBoxIsClosed()
        {
            using var host = new HostRun();
            // The cart box is opened and the cursor moved away, so click 2 is refused. After
            // Escape closes the box, the popup is confirmed with yes.
            var output = host.Run("tap Alpha1", "aim cart", "tap E", "at away", "click 2", "tap Escape", "click 2", "yes", "frame", "show world", "show inv");
            Assert.Contains("[hud Center] Can't deconstruct a cart while it is hitched or open", output);
            Assert.Single(output, CartPopup);
            Assert.Contains("[hud TopLeft] Removed Cart", output);
            Assert.Empty(World(output, "cart"));
            Assert.Contains("[inv] (2,0) Wood x30", output);
        }

        [Fact]
        public void HighlightCyclesOverThePiecesTouchingTheAimedOne()
        {
            using var host = new HostRun();
            // Holding Q with the wheel cycles from the wall to piece 2 of 4, the beam, which is
            // then repaired and removed. The shed has no touching pieces. After rebinding Cycle
            // Next to F, the wall has one neighbour fewer, so F shows 2/3.
            var output = host.Run("tap Alpha1", "tap V", "aim wall", "frame", "show world", "key Q", "wheel -1", "frame", "frame", "show world",
                "click 0", "click 2", "frame", "show world", "aim shed", "wheel -1", "frame", "up Q",
                "set Highlight Cycling/Cycle Next Key = F", "aim wall", "frame", "tap F");
            var walls = World(output, "wall");
            Assert.EndsWith("hovered", walls[0]);
            Assert.Contains("[hud TopLeft] Piece 2/4: Wood beam", output);
            // The second beam line is the hovered one printed after cycling, at 60% health.
            Assert.EndsWith("health 60% look Worn hovered", World(output, "beam")[1]);
            Assert.Contains("[hud TopLeft] Repaired Wood beam", output);
            Assert.Contains("[hud TopLeft] Removed Wood beam", output);
            Assert.Equal(2, World(output, "beam").Count);
            // The third wall line comes from the last show world, after the beam is gone.
            Assert.Equal("[world] wall at (0.00, 1.50, 4.00) health 50% look Worn hovered", walls[2]);
            Assert.Contains("[hud TopLeft] No other pieces touch this one", output);
            Assert.Equal("[hud TopLeft] Piece 2/3: Wood pole", output.Last(l => l.StartsWith("[hud")));
        }

        [Fact]
        public void HotbarKeyEquipsTheHammerInsteadOfPuttingItOnAStand()
        {
            using var host = new HostRun();
            // With the hammer key, the armorstand stays empty and the hammer is equipped.
            // Shift+key at the itemstand places the hammer there and leaves the hand empty.
            var output = host.Run("aim armorstand", "tap Alpha1", "show world", "aim itemstand", "tap Alpha1", "key LeftShift", "tap Alpha1", "up LeftShift", "show world");
            Assert.Equal(new[] { "[world] armorstand holds nothing", "[world] in hand Hammer" }, output.Where(l => l.StartsWith("[world] a") || l.StartsWith("[world] in")).Take(2));
            Assert.Contains("[world] itemstand holds Hammer", output);
            Assert.Equal("[world] in hand nothing", output.Last(l => l.StartsWith("[world] in")));
            // A fresh host is used so the disabled Block Hammer setting applies from a clean
            // start.
            using var off = new HostRun();
            output = off.Run("set Item Stands/Block Hammer On Stands = false", "aim armorstand", "tap Alpha1", "show world");
            Assert.Contains("[world] armorstand holds Hammer", output);
        }

        [Fact]
        public void ApprovedBoatRefusesAnotherPieceUnderTheCrosshair()
        {
            using var host = new HostRun();
            // The boat popup is approved with yes only after the crosshair has moved to the cart,
            // so neither object is removed. A later click 2 on the cart raises the cart popup.
            var output = host.Run("tap Alpha1", "set Boat & Cart Removal/Boat Removal While Loaded = true", "aim karve", "click 2", "aim cart", "frame", "yes",
                "frame", "show world", "click 2");
            Assert.Single(World(output, "karve"));
            Assert.Single(World(output, "cart"));
            Assert.DoesNotContain(output, l => l.StartsWith("[hud"));
            Assert.Equal(new[] { BoatPopup, CartPopup }, HostRun.Lines(output, "[popup]"));
        }

        [Fact]
        public void CargoThatCannotSpillBlocksTheRemoval()
        {
            using var host = new HostRun();
            // Wood x10 is stored in the locker first. That cargo cannot spill, so loaded removal
            // is refused before any popup.
            var output = host.Run("tap Alpha1", "aim locker", "tap E", "at inv 2 0", "click 0", "at chest 0 0", "click 0", "tap Escape",
                "set Boat & Cart Removal/Boat Removal While Loaded = true", "aim karve", "click 2", "show world");
            Assert.Contains("[world]   locker: Wood x10", output);
            Assert.Contains("[hud Center] Empty the boat's cargo before deconstructing it", output);
            Assert.DoesNotContain(output, l => l.StartsWith("[popup]"));
        }

        [Fact]
        public void HighlightCycleStartsOverWhenTheCrosshairLeavesItsAnchor()
        {
            using var host = new HostRun();
            // F steps to 2/4 and then 3/4. Aiming at the floor for three frames drops the anchor,
            // so after returning to the wall, F starts again at 2/4.
            var output = host.Run("tap Alpha1", "tap V", "set Highlight Cycling/Cycle Next Key = F", "aim wall", "frame", "tap F", "tap F",
                "aim floor", "frame 3", "aim wall", "frame", "show world", "tap F");
            Assert.Equal(new[] { "[hud TopLeft] Piece 2/4: Wood beam", "[hud TopLeft] Piece 3/4: Wood pole", "[hud TopLeft] Piece 2/4: Wood beam" },
                HostRun.Lines(output, "[hud"));
            Assert.EndsWith("hovered", World(output, "wall").Single());
        }
    }
}
