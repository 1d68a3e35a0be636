using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

/// <summary>
/// State of the highlight cycle: the piece it is anchored to, the pieces
/// touching it and the current step.
/// </summary>
internal static class PieceCycle {
    /// <summary>Margin added around each collider when looking for touching pieces</summary>
    private const float TouchMargin = 0.05f;
    private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
    /// <summary>
    /// A fixed buffer: an overlap box touching more than 256 colliders only reports the first 256.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[256];

    /// <summary>The anchor first, then the touching pieces in cycle order</summary>
    private static readonly List<Piece> List = new();

    private static Piece _origin;
    /// <summary>Whether the list has been built for the current anchor</summary>
    private static bool _built;
    private static int _index;
    /// <summary>
    /// Frame of the last applied resolve; an anchor not seen for more than
    /// two frames is dropped.
    /// </summary>
    private static int _seenFrame;

    /// <summary>
    /// Cycling applies only under the hammer in place mode, with the repair
    /// tool selected and neither the piece selection nor the inventory open.
    /// </summary>
    internal static bool Active(Player player) {
        if (player == null ||
            Settings.EnableBuildEnhancements == null || Settings.EnablePieceCycling == null) { return false; }
        if (!Settings.EnableBuildEnhancements.Value || !Settings.EnablePieceCycling.Value) { return false; }
        if (!BuildTools.HoldingHammer(player) || !player.InPlaceMode() ||
            Hud.IsPieceSelectionVisible() || InventoryGui.IsVisible()) { return false; }
        Piece selected = player.GetSelectedPiece();
        return selected != null && selected.m_repairPiece;
    }

    /// <summary>
    /// Back to "anchored nowhere".
    /// </summary>
    private static void Reset() {
        _origin = null;
        List.Clear();
        _built = false;
        _index = 0;
    }

    /// <summary>
    /// The wheel modifier: exactly the configured key, with no other
    /// modifier held.
    /// </summary>
    private static bool ModifierHeld() {
        KeyCode key = Settings.CycleModifier.Value;
        return Settings.EnableWheelCycling.Value && key != KeyCode.None &&
               KeyUtil.Held(key) && !KeyUtil.AnyModifierHeldExcept(key);
    }

    /// <summary>
    /// Wheel cycling applies only with the modifier held while cycling is active.
    /// </summary>
    internal static bool WheelActive(Player player) {
        return Active(player) && ModifierHeld();
    }

    /// <summary>
    /// Replaces the piece look-up in Player.UpdateWearNTearHover and
    /// Player.RemovePiece: the piece under the crosshair, unless a cycle is
    /// going, in which case the step's piece.
    /// </summary>
    public static Piece Resolve(Component hit) {
        // The lookup is done before the try block so that, even if the cycle logic throws, the
        // crosshair's own piece is still returned.
        Piece found = hit != null ? hit.GetComponentInParent<Piece>() : null;
        try {
            // Any frame with no piece under the crosshair or with cycling inactive drops the whole
            // cycle, so the next hit starts again at step 0.
            if (found == null || !Active(Player.m_localPlayer)) {
                Reset();
                return found;
            }
            // Only refreshed while a piece is hit and cycling is active; Tick compares against
            // this.
            _seenFrame = Time.frameCount;
            // The crosshair's piece is the cycle's anchor
            if (found != _origin) {
                Reset();
                _origin = found;
            }
            // Step 0 is the anchor itself, which is already in found.
            if (_index > 0) {
                Piece selected = _index < List.Count ? List[_index] : null;
                if (selected != null) { return selected; }
                // The stepped-to piece is gone: back to step 0
                _built = false;
                List.Clear();
                _index = 0;
            }
        } catch (Exception e) {
            Plugin.Log.LogError("Highlight cycling failed: " + e);
        }
        return found;
    }

    /// <summary>
    /// Called once a frame: steps through the pieces touching the anchor on
    /// a key press or, with the modifier held, a wheel notch, and announces
    /// each one.
    /// </summary>
    internal static void Tick(Player player) {
        if (!Active(player)) {
            Reset();
            return;
        }
        // Resolve runs from the hover update; if it has not seen the anchor for over two frames
        // the crosshair has moved off, so the cycle is dropped.
        if (_origin != null && Time.frameCount - _seenFrame > 2) {
            Reset();
        }
        if (_origin == null) { return; }
        int step = 0;
        if (ModifierHeld()) {
            float wheel = BuildTools.Wheel();
            // Wheel up steps backward and wheel down forward; a key press below overrides the
            // wheel in the same frame.
            if (wheel > 0f) { step = -1; } else if (wheel < 0f) { step = 1; }
        }
        if (KeyUtil.Pressed(Settings.CycleNextKey.Value)) { step = 1; }
        else if (KeyUtil.Pressed(Settings.CyclePreviousKey.Value)) { step = -1; }
        if (step == 0) { return; }
        // The list is built lazily on the first step, not when the anchor is set.
        if (!_built) { Build(player); }
        // The list always holds the anchor, so fewer than two entries means no neighbours.
        if (List.Count < 2) {
            player.Message(MessageHud.MessageType.TopLeft, "No other pieces touch this one");
            return;
        }
        // C# % keeps the dividend's sign: index 0 with step -1 gives -1 % 4 = -1, corrected to 3
        // below.
        _index = (_index + step) % List.Count;
        if (_index < 0) { _index += List.Count; }
        Piece piece = List[_index];
        // Shown 1-based: index 0 of 4 pieces reads "Piece 1/4".
        string message = "Piece " + (_index + 1) + "/" + List.Count + ": " + (piece != null ? global::Localization.instance.Localize(piece.m_name) : "?");
        player.Message(MessageHud.MessageType.TopLeft, message);
    }

    /// <summary>
    /// Collects the anchor and the nearest pieces touching it that are in
    /// reach, accessible and repairable or removable.
    /// </summary>
    private static void Build(Player player) {
        _built = true;
        List.Clear();
        List.Add(_origin);
        // The setting is clamped so the list holds between 1 and 15 neighbours plus the anchor.
        int extra = Mathf.Clamp(Settings.CycleExtraPieces.Value, 1, 15);
        // Past this distance a piece cannot be hammered
        float reach = player.m_maxPlaceDistance;
        Vector3 eye = player.m_eye.position;
        // Distance from the eye to the nearest point of each touching piece
        Dictionary<Piece, float> hits = new();
        foreach (Collider volume in _origin.GetComponentsInChildren<Collider>()) {
            if (volume == null || volume.isTrigger) { continue; }
            Bounds bounds = volume.bounds;
            // Bounds are world-axis-aligned, so the box uses identity rotation; the margin lets
            // pieces that only meet face to face still overlap.
            int count = Physics.OverlapBoxNonAlloc(bounds.center,
                bounds.extents + Vector3.one * TouchMargin, Hits, Quaternion.identity, PieceMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) {
                Collider hit = Hits[i];
                if (hit == null || hit.isTrigger) { continue; }
                Piece piece = hit.GetComponentInParent<Piece>();
                if (piece == null || piece == _origin) { continue; }
                // A piece that neither wears (cannot be repaired) nor can be removed is skipped.
                if (piece.GetComponent<WearNTear>() == null && !piece.m_canBeRemoved) { continue; }
                float distance = Vector3.Distance(eye, hit.bounds.ClosestPoint(eye));
                // A piece reached through several colliders keeps its smallest eye distance.
                if (!hits.TryGetValue(piece, out float known) || distance < known) {
                    hits[piece] = distance;
                }
            }
        }
        Vector3 from = _origin.transform.position;
        // Reach is measured from the eye to the nearest collider point, but the kept pieces are
        // ordered by distance from the anchor's position.
        foreach (Piece piece in hits.Where(kv => kv.Value < reach).Select(kv => kv.Key)
                     .Where(p => PrivateArea.CheckAccess(p.transform.position, 0f, false, false))
                     .OrderBy(p => Vector3.Distance(from, p.transform.position))
                     .Take(extra)) {
            List.Add(piece);
        }
        Plugin.Debug("Highlight cycling: " + List.Count + " piece(s) around " + _origin.name + ".");
    }
}
