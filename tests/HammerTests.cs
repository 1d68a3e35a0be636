/*
 * Runs the host through hammer scenarios: the repair shortcut, area repair, damage looks chosen
 * for the ghost and saved with a placed piece, weather-damage toggles and build-effect
 * suppression. Scripts are assembled by Run from plain commands and shared arrays such as Worn and
 * AreaRepair, and results are read back from hud, ghost, effects and world lines, with State
 * cutting world lines down to their health and look. The last test skips the host and calls the
 * plugin's effect scope methods by reflection, in the order its patches would enter them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HammerTests
    {
        /// <summary>
        /// Holding LeftControl and LeftAlt, one wheel -1 step sets the chosen damage look to Worn,
        /// as the hud reports; both keys are released before the closing frame.
        /// </summary>
        private static readonly string[] Worn = { "key LeftControl", "key LeftAlt", "wheel -1", "frame", "up LeftControl", "up LeftAlt", "frame" };
        private static readonly string[] AreaRepair = { "key LeftShift", "tap V", "up LeftShift" };

        /// <summary>
        /// Opens the menu with click 1, clicks piece N and closes it again; in these scenarios
        /// piece 0 is wood_wall, 1 is wood_floor and 4 is stone_wall.
        /// </summary>
        private static string[] Pick(int piece) => new[] { "click 1", "at piece " + piece, "click 0", "click 1" };
        /// <summary>
        /// Flattens strings and string arrays into one step list; an argument of any other type
        /// fails the cast and throws.
        /// </summary>
        private static string[] Run(params object[] steps) => steps.SelectMany(s => s as string[] ?? new[] { (string)s }).ToArray();

        // "health N% look L ..." of each [world] line for the named piece, in order.
        private static List<string> State(List<string> output, string name) =>
            HostRun.Lines(output, "[world] " + name + " at ").Select(l => l.Substring(l.IndexOf(" health ") + 8)).ToList();

        [Fact]
        public void RepairShortcutSelectsTheRepairToolWithTheMenuOpenOrClosed()
        {
            using var host = new HostRun();
            var output = host.Run(Run("tap Alpha1", "tap V", "show build", Pick(0), "click 1", "show build", "tap V", "show build"));
            var build = BuildMenuTests.Menus(output);
            // Tap V selects Repair with the menu closed; Pick(0) then another click 1 reopens it
            // on wood_wall, and tap V closes it again on Repair.
            Assert.StartsWith("[build] open=False tab=0 tag=-1 selected=Repair", build[0]);
            Assert.StartsWith("[build] open=True tab=0 tag=-1 selected=wood_wall", build[1]);
            Assert.StartsWith("[build] open=False tab=0 tag=-1 selected=Repair", build[2]);
        }

        [Fact]
        public void AreaRepairMendsTheDamagedPiecesOutsideOtherWards()
        {
            using var host = new HostRun();
            var output = host.Run(Run("tap Alpha1", AreaRepair, "show world", AreaRepair));
            // The first Shift+V repairs the two damaged pieces, the second finds nothing left, and
            // the shed stays at 40% throughout.
            Assert.Equal(new[] { "[hud TopLeft] Repaired 2 pieces", "[hud TopLeft] Nothing nearby needs repair" }, HostRun.Lines(output, "[hud"));
            Assert.StartsWith("100% look New", State(output, "wall")[0]);
            Assert.StartsWith("100% look New", State(output, "beam")[0]);
            Assert.Equal("40% look Worn", State(output, "shed")[0]);
        }

        [Fact]
        public void AreaRepairLeavesAPiecePlacedWithAChosenLook()
        {
            using var host = new HostRun();
            var output = host.Run(Run("tap Alpha1", Worn, "aim pole", "click 0", AreaRepair, AreaRepair, "show world"));
            // A wall placed with the Worn look counts as left as placed: area repair skips it both
            // times, so it keeps 50% and the saved look value 1.
            Assert.Equal(new[] { "[hud TopLeft] Damage look: Worn", "[hud TopLeft] Repaired 2 pieces (1 left as placed)",
                "[hud TopLeft] Nothing nearby needs repair (1 left as placed)" }, HostRun.Lines(output, "[hud"));
            Assert.Equal("50% look Worn zdo quariza_fixedheim_damage_look=1 hovered", State(output, "wood_wall")[0]);
        }

        [Fact]
        public void RainLeavesPiecesAloneUntilNoRainDamageIsOff()
        {
            using var host = new HostRun("[General]\nDebug Logging = true\n");
            var output = host.Run("weather rain", "wait 130", "show world", "set Build Weather Damage/No Rain Damage = false", "wait 130", "show world");
            // While No Rain Damage is on, 130 s of rain leaves wall and floor untouched; once it
            // is off, the next 130 s take the wall from 50 to 45 and the floor from 100 to 90.
            Assert.Equal(new[] { "50% look Worn", "45% look Worn" }, State(output, "wall"));
            Assert.Equal(new[] { "100% look New", "90% look New" }, State(output, "floor"));
            var reports = output.Where(l => l.Contains("[debug] Weather: ")).ToList();
            Assert.Equal(7, reports.Count);
            // With Debug Logging on the host prints weather reports; seven appear over the two
            // waits, and the second reports no blocked ticks.
            Assert.EndsWith("piece updates in 20 s; damage ticks blocked: rain 0, ash 0, lava 0. (Rain only hurts un-roofed pieces you own above 50% health, 5 HP per 60 s of rain, so 0 is normal in dry weather.)", reports[1]);
        }

        [Fact]
        public void AshLavaAndSnowDamageStopWhileTheirSettingIsOn()
        {
            using var host = new HostRun("[Build Weather Damage]\nNo Ash Damage = true\nNo Lava Damage = true\nNo Snow Damage = true\n");
            var steps = new List<string> { "show world" };
            // Per weather: wait with the setting on, switch it off and wait, then switch it back
            // on before the next weather starts.
            foreach (string w in new[] { "Ash", "Lava", "Snow" })
                steps.AddRange(new[] { "weather " + w.ToLowerInvariant(), "wait 30", "show world", "set Build Weather Damage/No " + w + " Damage = false", "wait 30", "show world",
                    "set Build Weather Damage/No " + w + " Damage = true" });
            var output = host.Run(steps.ToArray());
            var wall = State(output, "wall").Select(s => int.Parse(s.Substring(0, s.IndexOf('%')))).ToList();
            // One reading before the loop plus two per weather gives 7. For each weather, the
            // reading after the first wait equals the one before it, and the reading after the
            // second wait is lower.
            Assert.Equal(7, wall.Count);
            for (int i = 0; i < 6; i += 2) Assert.True(wall[i + 1] == wall[i] && wall[i + 2] < wall[i + 1], string.Join(",", wall));
            // Snow also prints its own damage figure: 0 while blocked, 2 once allowed.
            Assert.Equal(new[] { "[world] weather snow, snow damage 0", "[world] weather snow, snow damage 2" }, HostRun.Lines(output, "[world] weather snow"));
        }

        [Fact]
        public void DamageLookShowsOnTheGhostAndIsSavedWithThePlacedPiece()
        {
            using var host = new HostRun();
            var output = host.Run(Run("tap Alpha1", Worn, "show ghost", "aim pole", "click 0", "show world", Pick(4), Worn, "tap V", "click 0", "show world"));
            Assert.Equal(new[] { "[hud TopLeft] Damage look: Worn", "[hud TopLeft] This piece has no damaged look", "[hud TopLeft] Repaired Wood wall" },
                HostRun.Lines(output, "[hud"));
            // The ghost shows only the worn child active, on the ghost layer with shadows off and
            // its sound and collider off; the new and broken children stay inactive.
            Assert.Equal(new[] { "[ghost] wood_wall look Worn rotation 0",
                "[ghost]   new active=False layer=Default parts=MeshRenderer shadows=On",
                "[ghost]   worn active=True layer=ghost parts=MeshRenderer,ParticleSystem,AudioSource(off),BoxCollider(off) shadows=Off",
                "[ghost]   broken active=False layer=ghost parts=MeshRenderer shadows=Off" }, HostRun.Lines(output, "[ghost]"));
            // The placed wall keeps 50% with look value 1 stored on its zdo; choosing Worn on
            // stone_wall reports no damaged look, and the repair tool brings the wall to 100% New
            // with value 0.
            Assert.Equal(new[] { "50% look Worn zdo quariza_fixedheim_damage_look=1 hovered", "100% look New zdo quariza_fixedheim_damage_look=0 hovered" },
                State(output, "wood_wall"));
        }

        [Fact]
        public void TheLookFallsBackToNewAndOutlivesAPieceChangeOnlyWhenKept()
        {
            // With Keep Damage Look Between Pieces on, stone_wall, having no damaged look, falls
            // back to New and is placed that way, while back on wood_wall the ghost shows Worn
            // again. Without the setting, changing piece drops the look to New.
            using var kept = new HostRun("[Build Damage Look]\nKeep Damage Look Between Pieces = true\n");
            var output = kept.Run(Run("tap Alpha1", Worn, Pick(4), "show ghost", "aim pole", "click 0", "show world", Pick(0), "show ghost"));
            Assert.Equal(new[] { "[ghost] stone_wall look New rotation 0", "[ghost] wood_wall look Worn rotation 0" }, output.Where(l => l.StartsWith("[ghost] ") && l.Contains(" look ")));
            Assert.Equal("100% look New hovered", State(output, "stone_wall").Single());

            using var dropped = new HostRun();
            output = dropped.Run(Run("tap Alpha1", Worn, Pick(1), "show ghost", Pick(0), "show ghost"));
            Assert.Equal(new[] { "[ghost] wood_floor look New rotation 0", "[ghost] wood_wall look New rotation 0" }, output.Where(l => l.StartsWith("[ghost] ") && l.Contains(" look ")));
        }

        [Fact]
        public void NoBuildSmokeKeepsTheSoundsOfPlacingRepairingAndTerrainOps()
        {
            using var host = new HostRun();
            // Each pass repairs a damaged piece, places a wood wall on the floor, runs a terrain
            // op with Alpha2 and prints the effects, then taps Alpha2 again.
            string[] Work(string damaged) => Run("tap Alpha1", "tap V", "aim " + damaged, "click 0", Pick(0), "aim floor", "click 0", "tap Alpha2", "click 0", "show effects", "tap Alpha2");
            var output = host.Run(Run("set Build Effects/No Build Smoke = true", Work("wall"), "set Build Effects/No Build Smoke = false", Work("beam")));
            var effects = HostRun.Lines(output, "[effects]");
            // With No Build Smoke on, the first three effect lines are the sounds alone at
            // unchanged volumes; with it off, the same actions add a vfx line before each sound.
            Assert.Equal(new[] { "[effects] sfx_repair volume 1.00", "[effects] sfx_build_hammer_wood volume 0.80", "[effects] sfx_dig volume 1.00" }, effects.Take(3));
            Assert.Equal(new[] { "[effects] vfx_Repair", "[effects] sfx_repair volume 1.00", "[effects] vfx_Place_wood", "[effects] sfx_build_hammer_wood volume 0.80",
                "[effects] vfx_digging", "[effects] sfx_dig volume 1.00", "[effects] vfx_path" }, effects.Skip(3));
        }

        // BuildEffects' nested scopes, entered as its PlacePiece, Repair and TerrainOp patches enter them.
        [Fact]
        public void NestedBuildScopesRestoreEveryEffectTheySwitchedOffOnlyWhenTheOutermostLeaves()
        {
            // The effect methods are not public, so they are fetched from the loaded plugin by
            // name with NonPublic and Static binding and invoked with a null target.
            Assembly plugin = Assembly.Load("Quariza.Fixedheim");
            Type effects = plugin.GetType("Quariza.Fixedheim.BuildEffects");
            MethodInfo create = plugin.GetType("Quariza.Fixedheim.BuildEffects_Create_Patch").GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static);
            void Call(string name) => effects.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            EffectList.EffectData Data(string name, bool on, params Type[] parts) => new EffectList.EffectData { m_prefab = new GameObject(name, parts), m_enabled = on };
            // In each list the first prefab has only a ParticleSystem; outer's second also has an
            // AudioSource, and inner's second starts disabled.
            var outer = new EffectList { m_effectPrefabs = new[] { Data("nest_smoke", true, typeof(ParticleSystem)), Data("nest_sound", true, typeof(ParticleSystem), typeof(AudioSource)) } };
            var inner = new EffectList { m_effectPrefabs = new[] { Data("nest_dust", true, typeof(ParticleSystem)), Data("nest_off", false, typeof(ParticleSystem)) } };
            bool[] On() => outer.m_effectPrefabs.Concat(inner.m_effectPrefabs).Select(d => d.m_enabled).ToArray();

            Call("Enter");
            create.Invoke(null, new object[] { outer });
            Call("Enter");
            create.Invoke(null, new object[] { inner });
            Call("Leave");
            // Inside the nested scopes the particle-only prefabs are off while the one with sound
            // stays on; leaving only the inner scope restores nothing.
            Assert.Equal(new[] { false, true, false, false }, On());
            Call("Leave");
            // Leaving the outermost scope restores both switched-off prefabs; nest_off stays off,
            // because no scope switched it off.
            Assert.Equal(new[] { true, true, true, false }, On());
            // A Leave with no open scope does not spoil the count: the next Enter still switches
            // nest_dust off, and its Leave restores it.
            Call("Leave");
            Call("Enter");
            create.Invoke(null, new object[] { inner });
            Assert.Equal(new[] { true, true, false, false }, On());
            Call("Leave");
            Assert.Equal(new[] { true, true, true, false }, On());
        }
    }
}
