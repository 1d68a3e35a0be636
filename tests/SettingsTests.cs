/*
 * Starts hosts with given config text and checks plugin loading, per-feature hook installation,
 * the written section layout, migration of old numbered sections, and live setting changes.
 * Results are read from printed lines, the saved config file and the BepInEx log file.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LoadsWithEverySectionAndInstallsItsFeatureGroups()
        {
            // Debug Logging makes the per-feature "[debug]" hook lines appear.
            using var host = new HostRun("[General]\nDebug Logging = true\n");
            var output = host.Run("show patches", "quit");
            Assert.Contains("[Info   :Quariza.Fixedheim] Quariza.Fixedheim 3.5.0 loaded.", output);
            Assert.Contains("[Info   :Quariza.Fixedheim] [debug] Feature 'core': hooks installed.", output);
            Assert.Contains("[Info   :Quariza.Fixedheim] [debug] Feature 'mousestacks': hooks installed.", output);
            Assert.Contains("[patches] InventoryGui.Show by Quariza.Fixedheim.core", output);
            Assert.Contains("[patches] InventoryGui.UpdateItemDrag by Quariza.Fixedheim.mousestacks", output);
            // After quit, no patched methods remain.
            Assert.Contains("[host] quit; patched methods left: 0", output);
            string cfg = File.ReadAllText(host.ConfigPath);
            string[] sections = { "General", "Simple Sorting", "Mouse QoL", "Drag To Distribute", "Build Repair", "Build Weather Damage", "Build Damage Look",
                "Build Menu Scrolling", "Boat & Cart Removal", "Favourite Lists", "Ghost Piece Cycling", "Ghost Cycling List Pin", "Highlight Cycling",
                "Build Effects", "Piece Icon Size", "Item Stands" };
            Assert.All(sections, s => Assert.Contains("[" + s + "]", cfg));
            Assert.Contains("Piece Icon Size = 100", cfg);
            Assert.Contains("Quariza.Fixedheim 3.5.0 loaded.", File.ReadAllText(Path.Combine(host.GameDir, "BepInEx", "LogOutput.log")));
        }

        [Fact]
        public void CarriesOldNumberedSectionsOver()
        {
            // The old numbered section names must be read and then rewritten under the current
            // names.
            using var host = new HostRun("[1. Simple Sorting]\nSort Order = Weight\n\n[3l. Build QoL - Item Stands]\nBlock Hammer On Stands = false\n");
            var output = host.Run("show config", "show patches");
            // The order value printed next to each entry is part of the expected line.
            Assert.Contains("[config]   Sort Order = Weight (order 1502)", output);
            Assert.Contains("[config]   Block Hammer On Stands = false (order 110)", output);
            // With Block Hammer On Stands false, no ItemStand.UseItem hook is listed.
            Assert.DoesNotContain(output, l => l.Contains("ItemStand.UseItem"));
            string cfg = File.ReadAllText(host.ConfigPath);
            Assert.DoesNotContain("[1. Simple Sorting]", cfg);
            Assert.DoesNotContain("[3l.", cfg);
            Assert.Contains("Sort Order = Weight", cfg);
            Assert.Contains("Block Hammer On Stands = false", cfg);
        }

        [Fact]
        public void ChangesLiveAndListsInOrder()
        {
            using var host = new HostRun("[General]\nDebug Logging = true\n");
            var output = host.Run("set General/Mouse QoL = false", "frame", "show patches", "set General/Mouse QoL = true", "frame", "show patches",
                "set Piece Icon Size/Piece Icon Size = 500", "show config");
            // This is the first patch listing after the feature is switched off.
            int off = output.IndexOf("[Info   :Quariza.Fixedheim] [debug] Feature 'mousestacks': hooks removed.");
            Assert.True(off > 0);
            // The slice stops at the next "[config]" line, such as the one the following set
            // prints, so it covers only the listing taken while the feature is off.
            var firstPatches = output.Skip(off + 1).TakeWhile(l => !l.StartsWith("[config]")).ToList();
            Assert.DoesNotContain(firstPatches, l => l.Contains("mousestacks"));
            Assert.Contains(output.Skip(off + 1).ToList(), l => l == "[patches] InventoryGui.UpdateItemDrag by Quariza.Fixedheim.mousestacks");
            // A value of 500 is stored and echoed as 200.
            Assert.Contains("[config] Piece Icon Size/Piece Icon Size = 200", output);
            var sections = HostRun.Lines(output, "[config] [");
            Assert.Equal("[config] [General]", sections.First());
            Assert.Equal("[config] [Item Stands]", sections.Last());
            // Pinned List Data never appears in the config listing.
            Assert.DoesNotContain(output, l => l.Contains("Pinned List Data"));
            Assert.Contains("Piece Icon Size = 200", File.ReadAllText(host.ConfigPath));
            Assert.Contains("Mouse QoL = true", File.ReadAllText(host.ConfigPath));
        }
    }
}
