/*
 * Covers editing the favourite lists on the build menu's tab 3: renaming by double click,
 * name-length limits, removing a list through its trash icon, label scrolling, and switching the
 * features off. Favourites puts OpenFavourites from BuildMenuTests in front of each script, and
 * results come from popup lines and from tag lines read through Tags.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Tests.BuildMenuTests;

namespace Tests
{
    public class ListEditingTests
    {
        private static string[] Favourites(params string[] more) => OpenFavourites.Concat(more).ToArray();
        private static List<string> Popups(List<string> output) => HostRun.Lines(output, "[popup] ");
        // The label's offset at each `show build` of the list.
        private static List<string> Labels(List<string> output, int id) =>
            Tags(output, id).Where(l => l.Contains("label=")).Select(l => l.Substring(l.IndexOf("label=") + 6).Split(' ')[0]).ToList();

        [Fact]
        public void DoubleClickRenamesACustomListPastTheGameLimit()
        {
            using var host = new HostRun();
            var output = host.Run(Favourites("at tag 0", "click 0", "click 0", "type", "tap Return", "show build", "type a$b", "tap Return", "show build",
                "type Outer walls of the great hall", "tap Return", "show build"));
            // Two clicks on tag 0 open one rename popup. An empty name and a$b leave Walls
            // unchanged, with the popup staying open on the rejected text; the long name is taken
            // although it passes the game's limit, shown as limit 0.
            Assert.Equal(new[] { "[popup] Rename list: Type a new name for \"Walls\"." }, Popups(output));
            Assert.Equal(new[] { "[build] popup 'Rename list' text '' limit 0", "[build] popup 'Rename list' text 'a$b' limit 0" },
                HostRun.Lines(output, "[build] popup "));
            // Substring(14) drops "[build] tag 0 ", 14 characters, leaving the quoted name that
            // comes before pin.
            Assert.Equal(new[] { "'Walls'", "'Walls'", "'Outer walls of the great hall'" }, Tags(output, 0).Select(l => l.Split(" pin")[0].Substring(14)));
        }

        [Fact]
        public void NewListNamesAreCutOnlyWhileTheLimitIsKept()
        {
            using var host = new HostRun();
            var output = host.Run(Favourites("at tag 2", "click 0", "type A very long list name indeed", "tap Return",
                "set Favourite Lists/Unlimited List Name Length = false", "frame", "at tag 3", "click 0", "type Another very long list name", "tap Return", "show build"));
            Assert.StartsWith("[build] tag 2 'A very long list name indeed' ", Tags(output, 2)[0]);
            // With the limit back on, a new list name is cut to 20 characters: 'Another very long
            // li'.
            Assert.StartsWith("[build] tag 3 'Another very long li' ", Tags(output, 3)[0]);
        }

        [Fact]
        public void TrashIconAsksThenRemovesTheListAndThePinFollows()
        {
            using var host = new HostRun();
            string png = Path.Combine(host.GameDir, "trash.png");
            var output = host.Run(Favourites("at tag 1", "key LeftAlt", "click 0", "up LeftAlt", "at tag 0", "frame", "show build", "show icon " + png,
                "at trash", "click 0", "yes", "frame", "show build"));
            // The trash button sits at x 730 on the tag row, and the icon it shows is written to a
            // 128 by 128 png.
            Assert.Contains("trash=(x:730.00, y:720.00, width:30.00, height:30.00)", Tags(output, 0)[0]);
            Assert.Contains("[icon] wrote " + png + " 128x128", output);
            Assert.True(new FileInfo(png).Length > 100);
            Assert.Equal(new[] { "[popup] Remove list: remove this list?" }, Popups(output));
            // Confirming removes Walls; the pinned list moves up to tag 0 and keeps its pin, and
            // tag 1 appears only before the removal.
            Assert.StartsWith("[build] tag 0 'Floors, beams and poles of the hall' pin=33C24D8C", Tags(output, 0)[1]);
            Assert.Single(Tags(output, 1));
        }

        [Fact]
        public void LongNamesScrollClearOfTheTrashAndShortOnesStay()
        {
            using var host = new HostRun();
            var output = host.Run(Favourites("at tag 1", "frame", "show build", "wait 2", "show build", "at tag 0", "frame", "show build", "wait 2", "show build"));
            var longName = Labels(output, 1);
            // A long label starts at offset 8.0 and after 2 s has scrolled to a negative offset,
            // clipped at 726.0, four short of the trash's x of 730; the short label stays at 8.0.
            Assert.Equal("8.0", longName[0]);
            Assert.True(float.Parse(longName[1], System.Globalization.CultureInfo.InvariantCulture) < 0f);
            Assert.All(Tags(output, 1).Take(2), l => Assert.Contains("trash=(x:730.00, y:688.00, width:30.00, height:30.00) clip to 726.0", l));
            Assert.Equal(new[] { "8.0", "8.0" }, Labels(output, 0));
        }

        [Fact]
        public void OtherListsAndTheSwitchedOffFeatureLeaveButtonsAsMade()
        {
            using var host = new HostRun();
            var output = host.Run("tap Alpha1", "click 1", "at tag 1", "frame", "click 0", "click 0", "show build", "set Favourite Lists/Enable Favorite List Editing = false",
                "at tab 3", "click 0", "at tag 1", "frame", "click 0", "click 0", "show build");
            // Double clicks on a list on tab 0, and on tab 3 after list editing is switched off,
            // open no popup and leave every overlay hidden.
            Assert.Empty(Popups(output));
            Assert.All(HostRun.Lines(output, "[build] tag "), l => Assert.EndsWith(" overlay=hidden text=shown", l));
            Assert.Contains(Tags(output, 1), l => l.StartsWith("[build] tag 1 'Floors, beams and poles of the hall' pin=none selected=FFCC6680 "));
        }

        [Fact]
        public void RenameOfAListRemovedMeanwhileIsIgnored()
        {
            using var host = new HostRun();
            var output = host.Run(Favourites("at tag 1", "click 0", "click 0", "at tag 0", "frame", "at trash", "click 0", "yes", "type Hall", "tap Return", "frame", "show build"));
            // The rename and remove popups both open, but the name typed after the removal changes
            // nothing and leaves no popup behind.
            Assert.Equal(2, Popups(output).Count);
            Assert.Equal(new[] { "[build] tag 0 'Floors, beams and poles of the hall'" }, Tags(output, 0).Select(l => l.Split(" pin")[0]));
            Assert.Empty(HostRun.Lines(output, "[build] popup "));
        }

        [Fact]
        public void SwitchingTheFeaturesOffUndoesTheOverlayAndPin()
        {
            using var host = new HostRun();
            var output = host.Run(Favourites(PinWalls.Concat(new[] { "show build", "set Favourite Lists/Enable Favorite List Editing = false",
                "set Ghost Cycling List Pin/List Pinning = false", "frame", "show build" }).ToArray()));
            // Switching editing and pinning off drops the pin and hides the overlay on the same
            // tag 0.
            Assert.Contains("pin=33C24D8C selected=33C24D8C overlay=shown", Tags(output, 0)[0]);
            Assert.EndsWith("'Walls' pin=none selected=FFCC6680 overlay=hidden text=shown", Tags(output, 0)[1]);
        }
    }
}
