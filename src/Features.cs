/*
 * Turns settings into sets of Harmony patches. Init registers every group in a fixed order and
 * runs the first Refresh. Refresh copies settings into static flags and then lets each group
 * compare what it wants with what it has installed. Each group patches under its own Harmony id,
 * so it can be removed without touching the others. Other code can call RequestRefresh, and Tick
 * then rebuilds once on its next call. Shutdown unpatches everything.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Quariza.Fixedheim
{
    // Each feature is a bundle of patch classes that is only installed while its settings ask for it.
    internal static class Features
    {
        /// <summary>
        /// These flags are assigned only in Refresh and are read by the Wanted checks below and
        /// elsewhere.
        /// </summary>
        internal static bool Sorting;
        internal static bool StacksOn;
        internal static bool Build;
        internal static bool Rain;
        internal static bool Snow;
        internal static bool Ash;
        internal static bool Lava;
        internal static bool Smoke;
        internal static bool ListEditing;
        internal static bool Pinning;
        internal static bool DebugOn;

        /// <summary>
        /// The unscaledTime at which weather may next be reported. It starts at 0, so the first
        /// qualifying Tick reports at once.
        /// </summary>
        private static float _nextReport;

        private static bool _refreshRequested;
        private static readonly List<Group> Groups = new List<Group>();

        /// <summary>
        /// The name becomes part of the Harmony id, and UnpatchSelf removes every patch under that
        /// id, so each group needs its own name.
        /// </summary>
        private static void Add(string name, Func<bool> wanted, Action onEnabled, params Type[] types)
        {
            Groups.Add(new Group { Name = name, Wanted = wanted, OnEnabled = onEnabled, Types = types });
        }

        internal static void Init()
        {
            // Always wanted, so it is installed by the first Refresh and removed only by Shutdown.
            Add("core", () => true, null, typeof(InventoryGui_Show_Patch));
            Add("mousestacks", () => StacksOn, null,
                typeof(MouseStacks_Update_Patch), typeof(MouseStacks_OnSelectedItem_Patch),
                typeof(MouseStacks_Hide_Patch), typeof(MouseStacks_SetupDragItem_Patch),
                typeof(MouseStacks_UpdateCraftingPanel_Patch), typeof(MouseStacks_OnRightClickItem_Patch),
                typeof(MouseStacks_UpdateItemDrag_Patch));
            // Shared by Mouse Stacks and build-menu scrolling; it stays installed while either one
            // needs it.
            Add("scrollguard", () => StacksOn || (Build && Settings.EnableBuildMenuScrolling.Value), null,
                typeof(MouseStacks_ScrollRect_OnScroll_Patch));
            Add("buildcore", () => Build, null,
                typeof(PieceWear_Repair_Patch), typeof(FavoritePieceList_RemoveTag_Patch));
            Add("listnames", () => Build && Settings.UnlimitedListNames.Value, null,
                typeof(FavoritePieceList_ValidateTagName_Patch), typeof(TextEntryPopup_SetInputFieldReference_Patch));
            Add("weather", () => Rain || Snow || Ash || Lava, null,
                typeof(PieceWear_UpdateWear_Patch));
            Add("damagelook", () => Build && Settings.EnableDamageLookCycling.Value, null,
                typeof(PieceWear_PlacePiece_Patch), typeof(PieceWear_OnPlaced_Patch), typeof(PieceWear_SetCreator_Patch));
            Add("smoke", () => Smoke, null,
                typeof(BuildEffects_Create_Patch), typeof(BuildEffects_PlacePiece_Patch),
                typeof(BuildEffects_Repair_Patch), typeof(BuildEffects_TerrainOp_Patch));
            Add("deconstruct", () => Build && (Settings.EnableBoatRemoval.Value || Settings.EnableCartRemoval.Value), null,
                typeof(BuildTools_RemovePiece_Patch));
            Add("highlightcycling", () => Build && Settings.EnablePieceCycling.Value, null,
                typeof(PieceCycle_Redirect_Patch));
            Add("wheel", () => Build && (Settings.EnableGhostPieceCycling.Value
                    || Settings.EnableDamageLookCycling.Value || Settings.EnablePieceCycling.Value), null,
                typeof(BuildTools_GhostCycle_Wheel_Patch));
            // AttachToExisting runs after patching, each time this group goes from inactive to
            // active.
            Add("listbuttons", () => Build && (Settings.EnableFavoriteListEditing.Value || Settings.EnableListPinning.Value),
                TagButtonExtras.AttachToExisting,
                typeof(BuildUiTagButton_Awake_Patch));
            // This group stays installed while BuildIconSize.PendingRestore is true, even with
            // Build off or the size back at 100.
            Add("iconsize", () => BuildIconSize.PendingRestore
                    || (Build && Settings.EnablePieceIconSize.Value && Settings.PieceIconSize.Value != 100), null,
                typeof(BuildIconSize_UpdatePieceButtons_Patch));
            Add("buildtoolstands", () => Build && Settings.BlockOnStands.Value, null,
                typeof(HammerStands_ItemStand_Patch), typeof(HammerStands_ArmorStand_Patch));

            // Init adds to Groups without clearing it, so it is meant to run once.
            Refresh();
        }

        // Callers ask for a rebuild; Tick performs it, once however many requests arrived.
        internal static void RequestRefresh()
        {
            _refreshRequested = true;
        }

        /// <summary>
        /// Handles the throttled debug report, then any pending rebuild.
        /// </summary>
        internal static void Tick()
        {
            if (DebugOn)
            {
                // weather status to the log, spaced out rather than every frame
                if (Rain || Snow || Ash || Lava)
                {
                    float t = UnityEngine.Time.unscaledTime;
                    if (t >= _nextReport)
                    {
                        // With t = 5, the report runs and the next one waits until t = 25.
                        _nextReport = t + 20f;
                        PieceWear.ReportWeather();
                    }
                }
            }

            if (!_refreshRequested) return;
            // Cleared before Refresh so that a request made during the rebuild is kept for the
            // next Tick.
            _refreshRequested = false;
            Refresh();
        }

        internal static void Refresh()
        {
            Sorting = Settings.EnableSorting.Value;
            StacksOn = Settings.EnableMouseStacks.Value;
            Build = Settings.EnableBuildEnhancements.Value;
            // Every build sub-flag is ANDed with Build. For example, with Build off and
            // NoRainDamage on, Rain is false, and the weather group is removed unless another flag
            // wants it.
            Rain = Build && Settings.NoRainDamage.Value;
            Snow = Build && Settings.NoSnowDamage.Value;
            Ash = Build && Settings.NoAshDamage.Value;
            Lava = Build && Settings.NoLavaDamage.Value;
            Smoke = Build && Settings.NoBuildSmoke.Value;
            ListEditing = Build && Settings.EnableFavoriteListEditing.Value;
            Pinning = Build && Settings.EnableListPinning.Value;
            DebugOn = Settings.DebugLogging.Value;

            // This runs on every refresh while snow protection is off, not only when it switches
            // off.
            if (!Snow) PieceWear.RestoreSnow();

            // This has to come after the flags above, because the Wanted checks read them.
            foreach (Group g in Groups) g.Apply();
        }

        /// <summary>
        /// A failed unpatch is only logged. The group is still marked inactive and its Harmony
        /// dropped, so a later Refresh would install it afresh.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (Group g in Groups)
            {
                try
                {
                    if (g.Harmony != null) g.Harmony.UnpatchSelf();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Feature '" + g.Name + "' unpatch failed: " + e.Message);
                }

                g.Harmony = null;
                g.Active = false;
            }

            PieceWear.RestoreSnow();
        }

        /// <summary>
        /// Holds one feature's patch classes and the Harmony instance that currently applies them;
        /// Active says whether they are installed.
        /// </summary>
        private sealed class Group
        {
            public string Name;
            public Func<bool> Wanted;
            public Action OnEnabled;
            public Type[] Types;
            public Harmony Harmony;
            public bool Active;

            /// <summary>
            /// Does nothing when wanted already matches Active. If the Wanted check throws, the
            /// state stays as it was.
            /// </summary>
            public void Apply()
            {
                bool wanted;
                try { wanted = Wanted(); }
                catch (Exception e) { Plugin.Log.LogError("Feature '" + Name + "' check failed: " + e); return; }

                if (wanted == Active) return;

                try
                {
                    if (wanted)
                    {
                        // Active is set before patching. If PatchAll throws partway through, the
                        // group still counts as installed, and its partial patches are removed
                        // when it is next turned off.
                        Active = true;
                        Harmony = new Harmony("Quariza.Fixedheim." + Name);
                        foreach (Type t in Types) Harmony.PatchAll(t);
                        if (OnEnabled != null) OnEnabled();
                        Plugin.Debug("Feature '" + Name + "': hooks installed.");
                    }
                    else
                    {
                        // The group is marked off before unpatching, so an exception from
                        // UnpatchSelf still leaves it inactive.
                        Active = false;
                        if (Harmony != null) Harmony.UnpatchSelf();
                        Harmony = null;
                        Plugin.Debug("Feature '" + Name + "': hooks removed.");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Feature '" + Name + "' could not be " + (wanted ? "installed" : "removed") + ": " + e);
                }
            }
        }
    }
}
