/*
 * Drives the host through build-menu scenarios and checks the state lines it prints: tabs, tags
 * and the selected piece under the wheel, ghost-piece cycling with a modifier held, pinning a tag
 * list, and icon scaling. Each test starts a HostRun, feeds it a command script, and filters the
 * printed lines by prefix through HostRun.Lines or the helpers here. Menus, Tags and the step
 * arrays OpenFavourites and PinWalls are internal so HammerTests and ListEditingTests reuse them.
 * A HostRun's game dir outlives each Run call, so the pin test reads in one run the config an
 * earlier run saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class BuildMenuTests
    {
        /// <summary>
        /// Marker a tag line carries while its list is pinned; the tests compare it verbatim and
        /// never parse the value.
        /// </summary>
        private const string Pinned = "pin=33C24D8C";
        /// <summary>
        /// Steps that tap Alpha1, use click 1 to open the build menu and click tab 3, the tab whose
        /// tag lists the pin and list-editing tests work on.
        /// </summary>
        internal static readonly string[] OpenFavourites = { "tap Alpha1", "click 1", "at tab 3", "click 0" };
        /// <summary>
        /// Alt-click on tag 0 followed by a frame: on an unpinned list this pins it, and on a
        /// pinned list it unpins it, as the second run of the pin test shows.
        /// </summary>
        internal static readonly string[] PinWalls = { "at tag 0", "key LeftAlt", "click 0", "up LeftAlt", "frame" };

        internal static List<string> Menus(List<string> output) => HostRun.Lines(output, "[build] open=");
        /// <summary>
        /// The prefix ends in a space, so asking for tag 1 does not also pick up lines of tag 10 or
        /// higher.
        /// </summary>
        internal static List<string> Tags(List<string> output, int id) => HostRun.Lines(output, "[build] tag " + id + " ");
        // The ghost's piece and rotation at each `show ghost`.
        private static List<string> Ghosts(List<string> output) =>
            HostRun.Lines(output, "[ghost] ").Where(l => !l.StartsWith("[ghost]  ")).Select(l => l.Split(' ')[1] + " rotation " + l.Split(' ')[^1]).ToList();

        [Fact]
        public void WheelSwitchesTabsAndWithTheModifierTagsAndPieces()
        {
            using var host = new HostRun();
            var output = host.Run("tap Alpha1", "click 1", "at piece 0", "wheel -1", "frame", "show build",
                "at tab 0", "wheel -1", "frame", "show build", "wheel 1", "frame", "wheel 1", "frame", "show build", "at tab 0", "click 0",
                "at tag 0", "key LeftShift", "wheel 1", "frame", "show build", "wheel -1", "frame", "show build",
                "at piece 2", "wheel -1", "frame", "show build", "at menu", "up LeftShift", "frame", "show build",
                "key LeftShift", "at piece 2", "wheel -1", "frame", "at away", "up LeftShift", "frame", "show build");
            // Traced: wheel -1 over the tabs steps tab 0 to 1, then two wheel 1 steps go 1 to 0
            // and wrap to 3. With LeftShift held over the tags the wheel moves tag instead,
            // between 3 and -1, and over the pieces it moves the selected piece from wood_wall to
            // wood_pole. After another Shift wheel -1 on piece 2 and LeftShift released away from
            // the menu, the menu reads closed with stone_wall selected.
            Assert.Equal(new[]
            {
                "[build] open=True tab=0 tag=-1 selected=wood_wall highlight=wood_wall", "[build] open=True tab=1 tag=0 selected=wood_wall highlight=wood_wall",
                "[build] open=True tab=3 tag=0 selected=wood_wall highlight=wood_wall", "[build] open=True tab=0 tag=3 selected=wood_wall highlight=wood_wall",
                "[build] open=True tab=0 tag=-1 selected=wood_wall highlight=wood_wall", "[build] open=True tab=0 tag=-1 selected=wood_pole highlight=wood_pole",
                "[build] open=True tab=0 tag=-1 selected=wood_pole highlight=wood_pole", "[build] open=False tab=0 tag=-1 selected=stone_wall highlight=stone_wall"
            }, Menus(output));
            // Each show build also prints the grid layout; at the default icon size the cell is 64
            // with spacing 4 and 6 columns, and scroll stays 20 whatever the wheel did.
            var grids = HostRun.Lines(output, "[build] grid ");
            Assert.Equal("[build] grid cell 64 spacing 4 columns 6 scroll 20", grids[0]);
            Assert.All(grids, g => Assert.EndsWith("scroll 20", g));
        }

        [Fact]
        public void ModifierWheelCyclesTheGhostInsteadOfTurningIt()
        {
            using var host = new HostRun();
            var output = host.Run("tap Alpha1", "key LeftAlt", "wheel -1", "frame", "show ghost", "wheel 1", "frame", "wheel 1", "frame", "show ghost",
                "up LeftAlt", "wheel 1", "frame", "show ghost", "set Ghost Piece Cycling/Invert Scroll Direction = true",
                "key LeftAlt", "wheel -1", "frame", "show ghost", "up LeftAlt", "tap Alpha2", "key LeftAlt", "wheel -1", "frame", "show ghost");
            // Alt wheel -1 cycles the ghost to wood_floor, and two Alt wheel 1 steps reach
            // stone_wall without turning it; a plain wheel step turns it by 22.5 instead. With
            // Invert Scroll Direction on, Alt wheel -1 steps the way wheel 1 did, to wood_pole,
            // and after tap Alpha2 it yields level_ground; the 22.5 rotation carries through each
            // of these cycles.
            Assert.Equal(new[] { "wood_floor rotation 0", "stone_wall rotation 0", "stone_wall rotation 22.5", "wood_pole rotation 22.5", "level_ground rotation 22.5" },
                Ghosts(output));
        }

        [Fact]
        public void ModifierClickPinsAListThatGhostCyclingKeepsTo()
        {
            using var host = new HostRun();
            // Persisting is switched on before PinWalls pins tag 0 'Walls'. Clicking tag 1 clears
            // the selected mark from tag 0 but keeps the pin, and the ghost cycle after the menu
            // closes stays inside the pinned list: stone_wall, then wood_wall.
            var output = host.Run(OpenFavourites.Concat(new[] { "set Ghost Cycling List Pin/Persist Pinned List = true" }).Concat(PinWalls)
                .Concat(new[] { "show build", "at tag 1", "click 0", "frame", "show build", "at tag 2", "key LeftAlt", "click 0", "up LeftAlt", "tap Escape",
                    "frame", "show build", "at away", "click 1", "key LeftAlt", "wheel -1", "frame", "show ghost", "wheel -1", "frame", "show ghost" }).ToArray());
            Assert.Equal(new[] { "[build] tag 0 'Walls' " + Pinned + " selected=33C24D8C", "[build] tag 0 'Walls' " + Pinned + " selected=no" },
                Tags(output, 0).Take(2).Select(l => l.Substring(0, l.IndexOf(" overlay"))));
            Assert.All(Tags(output, -10), l => Assert.Contains("pin=none", l));
            Assert.Equal(new[] { "stone_wall rotation 0", "wood_wall rotation 0" }, Ghosts(output));
            // The pin is written to the config file, which the next Run on the same host reads.
            Assert.Contains("Pinned List Data = 3:0", File.ReadAllText(host.ConfigPath));

            // Second run on the same game dir: the pin comes back from the config before anything
            // is clicked, PinWalls then unpins it, and the saved data is emptied.
            output = host.Run(OpenFavourites.Concat(new[] { "frame", "show build" }).Concat(PinWalls).Concat(new[] { "show build" }).ToArray());
            Assert.Contains(Pinned, Tags(output, 0)[0]);
            Assert.Contains("pin=none", Tags(output, 0)[1]);
            Assert.Contains("Pinned List Data = \n", File.ReadAllText(host.ConfigPath));

            // Without Persist Pinned List the pin holds within one run, but a fresh run starts
            // unpinned.
            using var unsaved = new HostRun();
            Assert.Contains(Pinned, Tags(unsaved.Run(OpenFavourites.Concat(PinWalls).Concat(new[] { "show build" }).ToArray()), 0)[0]);
            Assert.Contains("pin=none", Tags(unsaved.Run(OpenFavourites.Concat(new[] { "frame", "show build" }).ToArray()), 0)[0]);
        }

        [Fact]
        public void IconSizeScalesTheGridAndOverlaysAndComesBack()
        {
            using var host = new HostRun();
            var output = host.Run("tap Alpha1", "click 1", "set Piece Icon Size/Piece Icon Size = 150", "show build", "set Piece Icon Size/Piece Icon Size = 100",
                "show build", "set Piece Icon Size/Piece Icon Size = 150", "set Piece Icon Size/Enable Piece Icon Size = false", "frame", "show build");
            // Substring(13, 27) skips the 13 characters of "[build] grid " and keeps the 27 of
            // "cell 96 spacing 6 columns 4", dropping scroll. At size 150 each length is scaled by
            // 1.5, cell 64 to 96 and spacing 4 to 6, and the grid fits 4 columns instead of 6;
            // setting 100, or switching the feature off, brings back 64/4/6.
            Assert.Equal(new[] { "cell 96 spacing 6 columns 4", "cell 64 spacing 4 columns 6", "cell 64 spacing 4 columns 6" },
                HostRun.Lines(output, "[build] grid ").Select(l => l.Substring(13, 27)));
            var walls = HostRun.Lines(output, "[build] piece 0 ");
            // The piece overlays scale the same way: arrow 16 at 4 becomes 24 at 6, and star 16 at
            // 44 becomes 24 at 66.
            Assert.Equal("[build] piece 0 wood_wall arrow 24 at (6.00, 6.00) star 24 at (66.00, 66.00)", walls[0]);
            Assert.All(walls.Skip(1), l => Assert.Equal("[build] piece 0 wood_wall arrow 16 at (4.00, 4.00) star 16 at (44.00, 44.00)", l));
        }

        [Fact]
        public void SteppingEntersAtTheFirstEntryWhenTheCurrentOneIsMissing()
        {
            using var host = new HostRun();
            var output = host.Run(new[] { "tap Alpha1", "key LeftAlt", "wheel -1", "frame", "up LeftAlt", "click 1", "at tab 3", "click 0" }.Concat(PinWalls)
                .Concat(new[] { "mouse 1300 400", "key LeftShift", "wheel -1", "frame", "show build", "up LeftShift", "at tab 1", "click 0", "at tag 0",
                    "click 0", "at piece 0", "key LeftShift", "wheel 1", "frame", "show build", "up LeftShift", "at away", "click 1",
                    "key LeftAlt", "wheel -1", "frame", "show ghost" }).ToArray());
            // After the ghost was cycled to wood_floor and the walls list pinned, Shift wheel -1
            // over the menu lands on wood_wall, and Shift wheel 1 on tab 1 tag 0 gives Repair.
            Assert.Equal(new[] { "[build] open=True tab=3 tag=0 selected=wood_wall highlight=wood_wall",
                "[build] open=True tab=1 tag=0 selected=Repair highlight=Repair" }, Menus(output));
            // Alt wheel -1 from Repair, once the menu is closed, again starts the ghost at
            // wood_wall with rotation 0.
            Assert.Equal(new[] { "wood_wall rotation 0" }, Ghosts(output));
        }

        [Fact]
        public void EmptyOrMalformedPinsCycleTheWholeTable()
        {
            using var host = new HostRun();
            // Pinning tag 0 of the first tab shows the pin marker, yet Alt wheel -1 still gives
            // wood_floor, the same first step as with no pin in the ghost-cycling test.
            var output = host.Run("tap Alpha1", "click 1", "at tag 0", "key LeftAlt", "click 0", "frame", "show build", "at away", "click 1",
                "wheel -1", "frame", "show ghost");
            Assert.Contains(Pinned, Tags(output, 0)[0]);
            Assert.Equal(new[] { "wood_floor rotation 0" }, Ghosts(output));

            // Saved data with a semicolon where the persisted form uses a colon is not loaded: no
            // pin shows, and cycling gives the same wood_floor as with no pin.
            using var malformed = new HostRun("[Ghost Cycling List Pin]\nPersist Pinned List = true\nPinned List Data = 3;0\n");
            output = malformed.Run(OpenFavourites.Concat(new[] { "frame", "show build", "at away", "click 1", "key LeftAlt", "wheel -1", "frame", "show ghost" }).ToArray());
            Assert.Contains("pin=none", Tags(output, 0)[0]);
            Assert.Equal(new[] { "wood_floor rotation 0" }, Ghosts(output));
        }
    }
}
