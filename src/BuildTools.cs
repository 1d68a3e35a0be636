/*
 * Drives the build-mode helpers from one Tick entry point: wheel scrolling of the build menu's
 * tabs, tags and pieces; cycling the placement ghost through a tool's pieces while a modifier is
 * held; hotkeys for the repair piece and an area repair; and guarded deconstruction of boats and
 * carts. Tick handles the no-player and idle latches first. It then hands the wheel to menu
 * scrolling when the menu is open, or to ghost cycling when it is closed. A postfix on
 * ZInput.GetMouseScrollWheel zeroes the game's wheel reading while WheelBelongsToGhostCycling
 * claims it. Private BuildUi members are reached through reflection handles built once in static
 * fields, and BeforeRemove sets ApprovedPiece, which the RemovePiece patch reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

internal static class BuildTools
{
    /// <summary>
    /// The boat or cart cleared for removal by BeforeRemove or by the confirm dialog; the
    /// RemovePiece patch lifts its m_canBeRemoved flag for one call and then clears this. A
    /// non-null value that differs from the targeted piece makes BeforeRemove refuse and reset it.
    /// </summary>
    internal static Piece ApprovedPiece;

    public static void Tick()
    {
        var player = Player.m_localPlayer;

        if (player == null)
        {
            // With no local player the cleanup below runs only on the first call after the player
            // goes away; _noPlayerDone latches it and is reset once a player is present again. The
            // other latches are reset so the next build session starts unarmed.
            if (_noPlayerDone) return;
            _noPlayerDone = true;
            _idleDone = false;
            _closeOnRelease = false;
            PieceWear.Idle();
            PieceCycle.Tick(null);
            ListPin.OnNoPlayer();
            return;
        }
        _noPlayerDone = false;
        ListPin.OnPlayerPresent();

        if (!Features.Build || !player.InPlaceMode() || InventoryGui.IsVisible())
        {
            // Outside build mode (feature off, not placing, or inventory open) the same latch
            // pattern applies: the idle cleanup runs once per transition, not on every call.
            if (_idleDone) return;
            _idleDone = true;
            _closeOnRelease = false;
            PieceWear.Idle();
            PieceCycle.Tick(player);
            return;
        }
        _idleDone = false;

        // Runs before this call's scrolling, so the menu can close in the same call that first
        // sees the modifier released.
        if (_closeOnRelease) CloseMenuIfModifierReleased();

        bool menuVisible = Hud.IsPieceSelectionVisible();
        // the piece under the pointer is remembered across scrolls only while the menu stays open
        if (!menuVisible) _stepAnchor = null;

        // An open menu sends the wheel to menu scrolling and a closed one to ghost cycling, so the
        // two never both act in one call.
        if (Settings.EnableBuildMenuScrolling.Value && menuVisible) ScrollMenu(player);
        if (Settings.EnableGhostPieceCycling.Value && !menuVisible) GhostCycle(player);
        PieceCycle.Tick(player);
        PieceWear.Tick(player);

        if (!Settings.EnableRepairTools.Value) return;

        // The area repair hotkey wins and ends the call, so a combo matching both hotkeys never
        // also selects the repair tool.
        if (Settings.EnableAreaRepair.Value &&
            Hotkeys.Down(Settings.AreaRepairHotkey.Value, Settings.AreaRepairHotkeyModifier.Value))
        {
            AreaRepair(player);
            return;
        }

        if (!Settings.EnableRepairHammerShortcut.Value) return;
        // The repair-tool shortcut works with any tool while the menu is open, but with the menu
        // closed only when a hammer is held.
        if (!menuVisible && !HoldingHammer(player)) return;

        if (Hotkeys.Down(Settings.RepairHotkey.Value, Settings.RepairHotkeyModifier.Value))
            SelectRepairTool(player);
    }

    // Closes the build menu once the scroll modifier is released after stepping pieces, unless the
    // pointer is over the menu.
    private static void CloseMenuIfModifierReleased()
    {
        // Any of these disarms the pending close without hiding anything, e.g. the player closed
        // the menu or turned an option off mid-scroll.
        if (!Hud.IsPieceSelectionVisible() || !Settings.CloseMenuOnModifierRelease.Value ||
            !Settings.EnableBuildMenuScrolling.Value || !Settings.EnableTagPieceScrolling.Value)
        {
            _closeOnRelease = false;
            return;
        }
        // While the modifier is still held the flag stays armed across calls.
        if (ModifierHeld) return;
        _closeOnRelease = false;
        // The flag is cleared before the pointer test, so a release over the menu leaves it open
        // rather than closing later when the pointer moves away.
        if (PointerOverMenu()) return;
        Hud.HidePieceSelection();
    }

    /// <summary>
    /// Tests the pointer against one box spanning every active menu part, so gaps between tabs,
    /// tags, search and pieces count as inside. Example: parts spanning x 100 to 400 with the 12
    /// margin accept a pointer x from 88 to 412.
    /// </summary>
    internal static bool PointerOverMenu()
    {
        if (!Hud.IsPieceSelectionVisible()) return false;

        var ui = Hud.instance.m_buildUi;
        // Bounds start inverted so the first corner seen sets every one of them.
        float left = float.MaxValue, bottom = float.MaxValue;
        float right = float.MinValue, top = float.MinValue;
        bool any = false;

        foreach (var field in MenuPartFields)
            if (field != null && field.GetValue(ui) is Component { transform: RectTransform rt } &&
                rt.gameObject.activeInHierarchy)
            {
                rt.GetWorldCorners(Corners);
                for (int i = 0; i < 4; i++)
                {
                    left = Mathf.Min(left, Corners[i].x);
                    right = Mathf.Max(right, Corners[i].x);
                    bottom = Mathf.Min(bottom, Corners[i].y);
                    top = Mathf.Max(top, Corners[i].y);
                }
                any = true;
            }
        // With no active part there is no box to test against.
        if (!any) return false;

        Vector2 pointer = ZInput.pointerPosition;
        return pointer.x >= left - MenuEdgeMargin && pointer.x <= right + MenuEdgeMargin &&
               pointer.y >= bottom - MenuEdgeMargin && pointer.y <= top + MenuEdgeMargin;
    }

    // Null when the field moved; callers no-op then rather than throwing every frame.
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> MakeRightItemRef()
    {
        try { return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"); }
        catch (Exception e)
        {
            // Logged once, since the result is stored in a static readonly field.
            Plugin.Log.LogWarning("Held item lookup unavailable (the game may have changed): " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Caches by item reference: the prefab name is examined only when the held item object
    /// changes, so HoldingHammer and HoldingCycleTool stay cheap to call repeatedly. Matching
    /// ignores case, and the hammer is also in CycleToolPrefabs, so holding it sets both flags. A
    /// missing field ref or no player reads as holding nothing.
    /// </summary>
    private static void RefreshHeld(Player player)
    {
        var item = player != null && RightItemRef != null ? RightItemRef(player) : null;
        if (item == _heldItem) return;

        _heldItem = item;
        _heldHammer = false;
        _heldCycleTool = false;

        string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (prefab == null) return;

        _heldHammer = string.Equals(prefab, HammerPrefab, StringComparison.OrdinalIgnoreCase);
        foreach (var tool in CycleToolPrefabs)
            if (string.Equals(prefab, tool, StringComparison.OrdinalIgnoreCase))
            {
                _heldCycleTool = true;
                break;
            }
    }

    internal static bool HoldingHammer(Player player) { RefreshHeld(player); return _heldHammer; }

    internal static bool HoldingCycleTool(Player player) { RefreshHeld(player); return _heldCycleTool; }

    // True while highlight cycling, the damage look combo or ghost cycling uses the wheel.
    internal static bool WheelBelongsToGhostCycling()
    {
        // PieceCycle's claim is checked before the ghost-cycling settings, so it holds even when
        // those are off.
        if (PieceCycle.WheelActive(Player.m_localPlayer)) return true;

        // The null checks let this answer false when the config entries do not exist yet.
        if (Settings.EnableBuildEnhancements == null || Settings.EnableGhostPieceCycling == null ||
            !Settings.EnableBuildEnhancements.Value || !Settings.EnableGhostPieceCycling.Value)
            return false;

        var player = Player.m_localPlayer;
        if (player == null) return false;

        if (PieceWear.LookComboActive(player)) return true;

        // Held modifier, a cycle tool, placement mode and no open menu or inventory are the same
        // checks Tick and GhostCycle make before cycling.
        return KeyUtil.Held(Settings.GhostCycleModifier.Value) && HoldingCycleTool(player) &&
               player.InPlaceMode() && !Hud.IsPieceSelectionVisible() && !InventoryGui.IsVisible();
    }

    // The pieces the wheel steps through: the pinned list's pieces for the hammer, else every
    // available piece of the held tool.
    private static List<Piece> GhostCycleSet(PieceTable table)
    {
        // Returns the shared CycleSet list, refilled on every call, so a result is only valid
        // until the next call.
        CycleSet.Clear();
        RawCycleSet.Clear();

        if (HoldingHammer(Player.m_localPlayer) && Settings.EnableListPinning.Value && ListPin.HasPin &&
            ListPin.FillPinnedPieces(table, RawCycleSet))
            AddPlaceable(RawCycleSet);

        // A pin that fills nothing, or only repair and remove pieces, falls back to every
        // available piece of the table.
        if (CycleSet.Count == 0)
        {
            RawCycleSet.Clear();
            RawCycleSet.AddRange(table.m_availablePieces);
            AddPlaceable(RawCycleSet);
        }
        return CycleSet;
    }

    private static void AddPlaceable(List<Piece> source)
    {
        // Repair and remove pieces are left out so the wheel only lands on pieces that place
        // something.
        foreach (var piece in source)
            if (piece != null && !piece.m_repairPiece && !piece.m_removePiece)
                CycleSet.Add(piece);
    }

    private static void GhostCycle(Player player)
    {
        if (!KeyUtil.Held(Settings.GhostCycleModifier.Value) || !HoldingCycleTool(player)) return;
        // The damage look combo owns the wheel then, so cycling stays out.
        if (PieceWear.LookComboActive(player)) return;

        float wheel = Wheel();
        if (wheel == 0f) return;

        var table = player.GetBuildTool();
        if (table == null) return;

        var set = GhostCycleSet(table);
        if (set.Count == 0) return;

        // Wheel up (positive) steps back through the set and wheel down steps forward; the invert
        // setting flips both.
        int dir = wheel > 0f ? -1 : 1;
        if (Settings.InvertGhostCycleDirection.Value) dir = -dir;

        var current = player.GetSelectedPiece();
        // Pieces are matched by object name rather than reference, so any equal-named entry counts
        // as the current piece.
        int index = -1;
        if (current != null)
            for (int i = 0; i < set.Count; i++)
                if (set[i].gameObject.name == current.gameObject.name) { index = i; break; }

        // With no match a forward step starts at the first piece and a backward step at the last;
        // otherwise Wrap steps around the ends, e.g. index 0 stepping back in a set of 5 gives 4.
        var next = set[index < 0 ? (dir > 0 ? 0 : set.Count - 1) : Wrap(index + dir, set.Count)];
        // Reselecting an equal-named piece is skipped, as in a one-piece set.
        if (current == null || next.gameObject.name != current.gameObject.name)
            player.SetSelectedPiece(next);
    }

    /// <summary>
    /// Folds in the tag/piece scrolling switch, so with that option off the modifier never counts
    /// as held, which also stops close-on-release and native-scroll blocking.
    /// </summary>
    private static bool ModifierHeld => Settings.EnableTagPieceScrolling.Value &&
                                        KeyUtil.Held(Settings.BuildMenuScrollModifier.Value);

    /// <summary>
    /// Falls back to the horizontal axis when there is no vertical scroll, so a sideways wheel also
    /// steps.
    /// </summary>
    internal static float Wheel()
    {
        var scroll = Input.mouseScrollDelta;
        return scroll.y != 0f ? scroll.y : scroll.x;
    }

    /// <summary>
    /// A field whose value is not a RectTransform, or is inactive, never counts as under the
    /// pointer.
    /// </summary>
    private static bool Over(BuildUi ui, FieldInfo field) =>
        field.GetValue(ui) is RectTransform rt && rt.gameObject.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint(rt, ZInput.pointerPosition);

    private static MenuRegion RegionUnderPointer(BuildUi ui)
    {
        // Checked in this order, so where regions overlap, tabs win over tags and tags over
        // pieces.
        if (Over(ui, TabContainerField)) return MenuRegion.Tabs;
        if (Over(ui, TagContainerField)) return MenuRegion.Tags;
        if (Over(ui, PieceViewField)) return MenuRegion.Pieces;
        return MenuRegion.None;
    }

    internal static bool BlocksNativeScroll()
    {
        // True only with the modifier held over the open menu's tag list or piece view, the case
        // in which ScrollMenu steps tags or pieces itself.
        if (Settings.EnableBuildEnhancements == null || !Settings.EnableBuildEnhancements.Value ||
            Settings.EnableBuildMenuScrolling == null || !Settings.EnableBuildMenuScrolling.Value ||
            !ModifierHeld || !Hud.IsPieceSelectionVisible())
            return false;

        var region = RegionUnderPointer(Hud.instance.m_buildUi);
        // Tabs are left to native scrolling; tags and pieces are ours.
        return region == MenuRegion.Tags || region == MenuRegion.Pieces;
    }

    private static void ScrollMenu(Player player)
    {
        float wheel = Wheel();
        if (wheel == 0f) return;

        var ui = Hud.instance.m_buildUi;
        var region = RegionUnderPointer(ui);

        // Over tabs only the tab option counts and no modifier is needed; tags and pieces need
        // both the tag/piece option and the held modifier.
        bool enabled = region switch
        {
            MenuRegion.Tabs => Settings.EnableTabScrolling.Value,
            MenuRegion.None => false,
            _ => Settings.EnableTagPieceScrolling.Value
        };
        if (!enabled || (region != MenuRegion.Tabs && !ModifierHeld)) return;

        int step = wheel > 0f ? -1 : 1;
        switch (region)
        {
            case MenuRegion.Tabs: StepTab(ui, step); _closeOnRelease = false; break;
            case MenuRegion.Tags: StepTag(ui, step); _closeOnRelease = false; break;
            // Only piece stepping arms close-on-release, because only a piece choice leaves a
            // piece ready to place.
            default: StepPiece(ui, player, step); _closeOnRelease = Settings.CloseMenuOnModifierRelease.Value; break;
        }
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so adding count and taking % again maps any index into 0
    /// to count-1: Wrap(-1, 4) = ((-1 % 4) + 4) % 4 = 3, and Wrap(4, 4) = 0. count must be above
    /// zero, which every caller checks first.
    /// </summary>
    private static int Wrap(int index, int count) => (index % count + count) % count;

    // Tabs are indexed against everything the game enabled, so the visible run is wrapped separately.
    private static void StepTab(BuildUi ui, int step)
    {
        if (TabHandlerField.GetValue(ui) is not TabHandler handler) return;

        // StepIds is one buffer shared with StepTag and refilled on each step.
        var visible = StepIds;
        visible.Clear();
        for (int i = 0; i < handler.m_tabs.Count; i++)
            if (handler.m_tabs[i].m_button != null && handler.m_tabs[i].m_button.gameObject.activeInHierarchy)
                visible.Add(i);
        // Fewer than two visible tabs leaves nothing to step to.
        if (visible.Count < 2) return;

        // An active tab not among the visible ones counts as the first. Example: tabs 0 to 4 with
        // 0, 2 and 3 visible and tab 3 active give from = 2; stepping +1 wraps to position 0, so
        // tab 0 is selected.
        int from = Mathf.Max(0, visible.IndexOf(handler.GetActiveTab()));
        ui.SelectPieceList(visible[Wrap(from + step, visible.Count)], false);
    }

    private static void StepTag(BuildUi ui, int step)
    {
        var ids = StepIds;
        ids.Clear();

        // The show-all button, when active, comes first, followed by each active tag button in
        // list order.
        if (ShowAllTagField.GetValue(ui) is BuildUiTagButton { gameObject: { activeSelf: true }, m_tagId: var all })
            ids.Add(all);
        if (TagButtonsField.GetValue(ui) is List<BuildUiTagButton> buttons)
            foreach (var button in buttons)
                if (button != null && button.gameObject.activeSelf) ids.Add(button.m_tagId);
        if (ids.Count < 2) return;

        // A current tag missing from the list counts as the first entry.
        int from = Mathf.Max(0, ids.IndexOf((int)CurrentTagField.GetValue(ui)));
        // OnSelectTag is private, so it is called through reflection with the chosen tag id.
        OnSelectTagMethod.Invoke(ui, new object[] { ids[Wrap(from + step, ids.Count)] });
    }

    // Steps through what is shown, not what will build: an unaffordable piece can be previewed.
    private static void StepPiece(BuildUi ui, Player player, int step)
    {
        if (PieceButtonsField.GetValue(ui) is not List<BuildUiPieceButton> buttons) return;

        var pieces = StepPieces;
        pieces.Clear();
        int pointed = -1, anchor = -1;
        foreach (var button in buttons)
        {
            if (button == null || !button.gameObject.activeSelf || button.Piece == null) continue;

            // Only the first shown button under the pointer becomes the anchor, indexed among the
            // shown pieces rather than the button list.
            if (anchor < 0 &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)button.transform, ZInput.pointerPosition))
                anchor = pieces.Count;
            pieces.Add(button.Piece);
        }
        if (pieces.Count == 0) return;

        string under = anchor >= 0 ? pieces[anchor].gameObject.name : null;
        // The pointed piece is the start only when it differs from the one remembered at the
        // previous step; while the pointer stays put, later steps continue from the selection.
        // Example: a first forward scroll over index 2 selects 3; a second with the pointer
        // unmoved starts from the selection at 3 and selects 4.
        if (under != null && under != _stepAnchor) pointed = anchor;
        // Stored even when null, so moving off a piece and back onto it makes it the start again.
        _stepAnchor = under;

        if (pointed < 0)
        {
            player.GetBuildSelection(out var selected, out _, out _, out _, out _);
            if (selected != null)
                for (int i = 0; i < pieces.Count; i++)
                    if (pieces[i].gameObject.name == selected.gameObject.name) { pointed = i; break; }
        }

        var next = pieces[pointed < 0 ? (step > 0 ? 0 : pieces.Count - 1) : Wrap(pointed + step, pieces.Count)];
        // The menu's selection display is refreshed only when the game accepted the new piece.
        if (player.SetSelectedPiece(next))
            UpdatePieceSelectionMethod.Invoke(ui, new object[] { next });
    }

    /// <summary>
    /// Buffer for AreaRepair's radius query, emptied after each sweep so it holds no piece
    /// references between presses.
    /// </summary>
    private static readonly List<Piece> Nearby = new();
    /// <summary>
    /// Per build table, its first repair piece or null when it has none; null is cached too, so
    /// such a table is not rescanned on every press.
    /// </summary>
    private static readonly Dictionary<PieceTable, Piece> RepairPieces = new();

    private static void SelectRepairTool(Player player)
    {
        var buildTool = player.GetBuildTool();
        if (buildTool == null) return;

        if (!RepairPieces.TryGetValue(buildTool, out var repairPiece))
        {
            repairPiece = buildTool.m_pieces
                .Select(piece => piece != null ? piece.GetComponent<Piece>() : null)
                .FirstOrDefault(piece => piece != null && piece.m_repairPiece);
            RepairPieces[buildTool] = repairPiece;
        }
        if (repairPiece == null) return;

        if (player.SetSelectedPiece(repairPiece))
        {
            // The open build menu is hidden once the repair piece is selected.
            if (Hud.IsPieceSelectionVisible()) Hud.HidePieceSelection();
        }
        else Plugin.Debug("Repair tool is not available in this build table.");
    }

    private static void AreaRepair(Player player)
    {
        Nearby.Clear();
        Piece.GetAllPiecesInRadius(player.transform.position, Settings.AreaRepairRadius.Value, Nearby);

        int repaired = 0, skipped = 0;
        foreach (var piece in Nearby)
        {
            var wearNTear = piece != null ? piece.GetComponent<WearNTear>() : null;
            // Pieces without WearNTear, or in an area the player has no access to, are skipped and
            // not counted.
            if (wearNTear == null || !PrivateArea.CheckAccess(piece.transform.position)) continue;

            // A chosen look is a decision: the sweep must not overrule it by vanilla rule.
            if (PieceWear.HasChosenLook(piece)) { skipped++; continue; }

            if (wearNTear.Repair()) repaired++;
        }
        Nearby.Clear();

        // Example: one repair reads "Repaired 1 piece" and three read "Repaired 3 pieces"; with
        // none repaired and 2 skipped it reads "Nothing nearby needs repair (2 left as placed)".
        string message = repaired > 0
            ? $"Repaired {repaired} piece{(repaired == 1 ? "" : "s")}"
            : "Nothing nearby needs repair";
        if (skipped > 0) message += $" ({skipped} left as placed)";
        player.Message(MessageHud.MessageType.TopLeft, message);
    }

    private static Piece LookedAtPiece(Player player)
    {
        // Casts up to 50 units along the camera's view, then rejects a hit at or beyond the
        // player's placement reach as measured from the eye, not the camera.
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, RayMask) ||
            Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
            return null;
        // A hit on any child collider resolves to the Piece on it or above it.
        return hit.collider.GetComponentInParent<Piece>();
    }

    // Cargo only spills when the container's root breaks like a structure does.
    private static bool DropsCargoWhenRemoved(Container container)
    {
        // When an override root is set, that object's components decide.
        var root = container.m_rootObjectOverride != null
            ? container.m_rootObjectOverride.gameObject
            : container.gameObject;
        return root.GetComponent<WearNTear>() != null || root.GetComponent<Destructible>() != null;
    }

    internal static bool BeforeRemove(Player player, ref bool result)
    {
        // Prefix logic for Player.RemovePiece: true lets the game's removal run, false with result
        // false skips it. Only a looked-at boat or cart the game marks unremovable is handled; any
        // other piece, or a call while the confirm dialog is open, passes through.
        if (!Settings.EnableBuildEnhancements.Value || player != Player.m_localPlayer || ConfirmDialog.IsOpen)
            return true;

        bool boats = Settings.EnableBoatRemoval.Value;
        bool carts = Settings.EnableCartRemoval.Value;
        if (!boats && !carts) return true;

        var piece = LookedAtPiece(player);
        if (piece == null || piece.m_canBeRemoved) return true;

        // A ship is looked for first, so a piece holding both counts as a boat.
        var ship = boats ? piece.GetComponentInChildren<Ship>() : null;
        var cart = ship == null && carts ? piece.GetComponentInChildren<Vagon>() : null;
        if (ship == null && cart == null) return true;

        // An approval belonging to another piece is dropped and this removal refused, so it cannot
        // carry over to a different boat or cart.
        if (ApprovedPiece != null && piece != ApprovedPiece)
        {
            ApprovedPiece = null;
            result = false;
            return false;
        }

        string kind = ship != null ? "boat" : "cart";
        if (ship != null ? !ship.CanBeRemoved() : cart.InUse())
        {
            player.Message(MessageHud.MessageType.Center, ship != null
                ? "Can't deconstruct a boat while someone is aboard"
                : "Can't deconstruct a cart while it is hitched or open");
            result = false;
            return false;
        }

        bool allowLoaded = ship != null ? Settings.AllowLoadedBoatRemoval.Value : Settings.AllowLoadedCartRemoval.Value;
        bool dropsCargo = false;
        // Every container holding items must be allowed, meaning loaded removal is on and its root
        // drops cargo; one failure refuses the whole removal. dropsCargo records that some cargo
        // will fall.
        foreach (var container in piece.GetComponentsInChildren<Container>())
        {
            var inventory = container.GetInventory();
            if (inventory == null || inventory.NrOfItems() == 0) continue;

            if (allowLoaded && DropsCargoWhenRemoved(container))
            {
                dropsCargo = true;
                continue;
            }
            player.Message(MessageHud.MessageType.Center, "Empty the " + kind + "'s cargo before deconstructing it");
            result = false;
            return false;
        }
        // The approved call passes the same checks, so a boat or cart boarded, hitched or loaded
        // while the dialog was open is still refused.
        if (piece == ApprovedPiece) return true;

        // With confirmation on, this call is refused; the dialog's accept re-runs RemovePiece
        // through reflection with ApprovedPiece set, which passes the checks above and reaches the
        // early return. finally clears the approval even if that call throws.
        if (ship != null ? Settings.ConfirmBoatRemoval.Value : Settings.ConfirmCartRemoval.Value)
        {
            // Captured so the callback acts on this piece; it gives up if the piece or the player
            // is gone by then.
            var target = piece;
            ConfirmDialog.Show(
                "Deconstruct this " + kind + "? It will be removed and its parts returned." +
                (dropsCargo ? " Its cargo drops on the ground." : ""),
                () =>
                {
                    if (target == null || Player.m_localPlayer == null) return;
                    ApprovedPiece = target;
                    try { RemovePieceMethod.Invoke(Player.m_localPlayer, null); }
                    finally { ApprovedPiece = null; }
                });
            result = false;
            return false;
        }

        // Without confirmation the piece is approved at once, so the RemovePiece patch lifts its
        // flag for this same call.
        ApprovedPiece = piece;
        return true;
    }


    /// <summary>
    /// Reflection handles into BuildUi, resolved once and read by the stepping methods and
    /// PointerOverMenu.
    /// </summary>
    private static readonly FieldInfo TabContainerField = AccessTools.Field(typeof(BuildUi), "m_tabContainer");
    private static readonly FieldInfo TagContainerField = AccessTools.Field(typeof(BuildUi), "m_tagListContainer");
    private static readonly FieldInfo PieceViewField = AccessTools.Field(typeof(BuildUi), "m_pieceView");
    private static readonly FieldInfo TabHandlerField = AccessTools.Field(typeof(BuildUi), "m_tabHandler");
    private static readonly FieldInfo ShowAllTagField = AccessTools.Field(typeof(BuildUi), "m_showAllTagsButton");
    private static readonly FieldInfo TagButtonsField = AccessTools.Field(typeof(BuildUi), "m_tagButtons");
    private static readonly FieldInfo PieceButtonsField = AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
    private static readonly FieldInfo CurrentTagField = AccessTools.Field(typeof(BuildUi), "m_currentTagId");
    private static readonly MethodInfo OnSelectTagMethod = AccessTools.Method(typeof(BuildUi), "OnSelectTag");
    private static readonly MethodInfo UpdatePieceSelectionMethod = AccessTools.Method(typeof(BuildUi), "UpdatePieceSelection");
    private static readonly FieldInfo SearchFieldField = AccessTools.Field(typeof(BuildUi), "m_searchField");
    private static readonly FieldInfo SpecialButtonsField = AccessTools.Field(typeof(BuildUi), "m_specialButtonsContainer");
    /// <summary>
    /// Buffer that GetWorldCorners fills for one menu part at a time.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Parts whose bounds form the menu box in PointerOverMenu; a null entry is skipped there.
    /// </summary>
    private static readonly FieldInfo[] MenuPartFields =
        { TabContainerField, TagContainerField, PieceViewField, SearchFieldField, SpecialButtonsField };

    /// <summary>
    /// Null when MakeRightItemRef failed; RefreshHeld then reports nothing held.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItemRef = MakeRightItemRef();

    /// <summary>
    /// Invoked from the confirm dialog's callback so the removal re-enters the patched method.
    /// </summary>
    private static readonly MethodInfo RemovePieceMethod = AccessTools.Method(typeof(Player), "RemovePiece");
    /// <summary>
    /// Layers the looked-at raycast can hit.
    /// </summary>
    private static readonly int RayMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

    /// <summary>
    /// Slack around the menu box, in the same units as the corners, so a pointer just past an edge
    /// still counts as over the menu.
    /// </summary>
    private const float MenuEdgeMargin = 12f;

    /// <summary>
    /// Radius around a removed boat or cart within which newly appeared sounds are scaled by the
    /// break volume.
    /// </summary>
    internal const float DismantleHitRadius = 5f;

    private enum MenuRegion { None, Tabs, Tags, Pieces }


    private const string HammerPrefab = "Hammer";
    // Set by piece scrolling, so releasing the modifier closes the menu.
    private static bool _closeOnRelease;
    /// <summary>
    /// Latches that make Tick's no-player and idle cleanup run once per transition.
    /// </summary>
    private static bool _noPlayerDone, _idleDone;
    /// <summary>
    /// Object name of the piece under the pointer at the last piece step, or null.
    /// </summary>
    private static string _stepAnchor;

    // The tools whose build pieces ghost cycling steps through.
    private static readonly string[] CycleToolPrefabs = { HammerPrefab, "Hoe", "Cultivator", "Feaster" };

    /// <summary>
    /// Item last seen by RefreshHeld, compared by reference to detect a change.
    /// </summary>
    private static ItemDrop.ItemData _heldItem;
    private static bool _heldHammer, _heldCycleTool;

    /// <summary>
    /// RawCycleSet holds the unfiltered source and CycleSet the filtered result of GhostCycleSet.
    /// </summary>
    private static readonly List<Piece> RawCycleSet = new();
    private static readonly List<Piece> CycleSet = new();
    private static readonly List<int> StepIds = new();
    private static readonly List<Piece> StepPieces = new();
}

// Hides the wheel from the game while one of the build tools' wheel cycles uses it.
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class BuildTools_GhostCycle_Wheel_Patch
{
    private static void Postfix(ref float __result)
    {
        // The game sees no scroll only while a build tool wheel cycle claims it.
        if (__result != 0f && BuildTools.WheelBelongsToGhostCycling()) __result = 0f;
    }
}
