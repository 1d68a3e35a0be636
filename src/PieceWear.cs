/*
 * Lets the player, while holding the hammer, scroll the placement ghost between a building's new,
 * worn and broken models, and then place the piece with that look. The placed piece gets a
 * matching share of its health, and both are saved in its ZDO. Tick keeps the static ghost state
 * (_wanted, _effective, _lastPiece) up to date. The PlacePiece prefix copies _effective into
 * _placeLook, the OnPlaced and SetCreator postfixes write it through ApplyToPlaced, and the
 * finalizer resets it. A repair clears the stored look. A separate UpdateWear prefix keeps the
 * rain, ash, lava and snow damage timers from building up, and counts blocked ticks when debug is
 * on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

internal static class PieceWear
{
    // saved on the buildings the player picks a look for, so a man-made ruin looks the same once reloaded and to everyone in a game
    internal const string LookKey     = "quariza_fixedheim_damage_look";
    /// <summary>
    /// The look values are also indexes into LookHealth and LookNames and are stored as-is in the
    /// ZDO, so their numbers must stay in step with both arrays and with saved worlds.
    /// </summary>
    internal const int    LookNew     = 0;
    internal const int    LookWorn    = 1;
    internal const int    LookBroken  = 2;

    /// <summary>
    /// Fraction of WearNTear.m_health given to a piece placed with each look, e.g. a 1000 HP piece
    /// placed Broken gets 1000 * 0.15 = 150.
    /// </summary>
    private static readonly float[]  LookHealth   = { 1f, 0.5f, 0.15f };
    private static readonly string[] LookNames    = { "New", "Worn", "Broken" };
    /// <summary>
    /// If this field can't be found, Tick never sees a ghost and just stays idle.
    /// </summary>
    private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

    // ----- the ghost: cycle the new / worn / broken look with the wheel ------------------
    private static int                       _wanted;
    /// <summary>
    /// _wanted is the look the player asked for; _effective is what this ghost can actually show;
    /// _appliedLook is the look last pushed onto the models, with -1 meaning none, so the next Tick
    /// applies one.
    /// </summary>
    private static int                       _effective;
    private static int                       _appliedLook = -1;
    /// <summary>
    /// Looks the current ghost has as distinct models, kept in the order New, Worn, Broken, so the
    /// wheel steps through them in that order.
    /// </summary>
    private static readonly List<int>       Available  = new List<int>();
    /// <summary>
    /// Name of the selected piece, also used by BeginPlace to tell the ghost's own piece apart from
    /// other PlacePiece calls.
    /// </summary>
    private static string                    _lastPiece;
    /// <summary>
    /// Instance id of the ghost last inspected; a different id means a fresh ghost whose models
    /// must be scanned and prepared again.
    /// </summary>
    private static int                       _ghostId;
    private static WearNTear                _ghostWear;

    /// <summary>
    /// True only when the first key is set and held, the second is unset or held, and no other
    /// modifier is down, so e.g. Shift+Ctrl does not trigger a Shift-only binding. The null check
    /// covers calls made before the settings are bound.
    /// </summary>
    internal static bool ComboHeld()
    {
        if (Settings.EnableDamageLookCycling == null || !Settings.EnableDamageLookCycling.Value) return false;

        var a = Settings.DamageLookModifier.Value;
        var b = Settings.DamageLookModifier2.Value;
        return a != KeyCode.None && KeyUtil.Held(a)
            && (b == KeyCode.None || KeyUtil.Held(b))
            && !KeyUtil.AnyModifierHeldExcept(a, b);
    }

    /// <summary>
    /// Scrolling cycles looks only in hammer place mode with no piece menu or inventory open, so
    /// the wheel still works normally in those screens.
    /// </summary>
    internal static bool LookComboActive(Player player)
    {
        return player != null && Settings.EnableBuildEnhancements != null && Settings.EnableBuildEnhancements.Value
            && ComboHeld() && BuildTools.HoldingHammer(player) && player.InPlaceMode()
            && !Hud.IsPieceSelectionVisible() && !InventoryGui.IsVisible();
    }

    /// <summary>
    /// _wanted survives only when KeepDamageLookBetweenPieces is on; everything else is cleared so
    /// the next ghost is scanned from scratch.
    /// </summary>
    internal static void Idle()
    {
        //reset the ghost state when the hammer is put away or nothing is selected
        _lastPiece   = null;
        _ghostId     = 0;
        _ghostWear   = null;
        _appliedLook = -1;
        _effective   = 0;
        Available.Clear();
        if (!Settings.KeepDamageLookBetweenPieces.Value) _wanted = 0;
    }

    /// <summary>
    /// Order matters here: the piece change resets _wanted, a new ghost is scanned and prepared,
    /// the wheel is read, and only then is the look resolved. It is applied only when it differs
    /// from _appliedLook, so the models aren't toggled every frame.
    /// </summary>
    internal static void Tick(Player player)
    {
        if (!Settings.EnableDamageLookCycling.Value || !BuildTools.HoldingHammer(player))
        {
            Idle();
            return;
        }

        var ghost = PlacementGhostField != null ? PlacementGhostField.GetValue(player) as GameObject : null;
        var piece = player.GetSelectedPiece();
        if (ghost == null || piece == null)
        {
            Idle();
            return;
        }

        var pieceName = piece.gameObject.name;
        if (pieceName != _lastPiece)
        {
            _lastPiece = pieceName;
            if (!Settings.KeepDamageLookBetweenPieces.Value) _wanted = 0;
        }

        var id = ghost.GetInstanceID();
        if (id != _ghostId)
        {
            _ghostId   = id;
            // Passing true includes inactive children, since the models not currently shown are
            // inactive.
            _ghostWear = ghost.GetComponentInChildren<WearNTear>(true);
            BuildAvailable(_ghostWear);
            PrepareLooks(player, _ghostWear);
            // A fresh ghost shows whatever model it started with, so the look must be applied
            // again.
            _appliedLook = -1;
        }

        if (LookComboActive(player)) HandleWheel(player);

        //fall back to "New" when the wanted look isn't there on this piece
        _effective = Available.Contains(_wanted) ? _wanted : LookNew;
        if (_effective != _appliedLook)
        {
            // With fewer than two looks there is nothing to switch, but _appliedLook is still set
            // so this isn't retried every frame.
            if (Available.Count > 1) ShowLook(_ghostWear, _effective);
            _appliedLook = _effective;
        }
    }

    /// <summary>
    /// Scrolling up steps back and scrolling down steps forward, unless inverted, wrapping at both
    /// ends. With Available {0,1,2} and New showing, scrolling up gives ((0 - 1) % 3 + 3) % 3 = 2,
    /// which is Broken.
    /// </summary>
    private static void HandleWheel(Player player)
    {
        var scroll = BuildTools.Wheel();
        if (scroll == 0f) return;
        if (Available.Count < 2)
        {
            player.Message(MessageHud.MessageType.TopLeft, "This piece has no damaged look");
            return;
        }
        var direction = scroll > 0f ? -1 : 1;
        if (Settings.InvertGhostCycleDirection.Value) direction = -direction;
        // IndexOf gives -1 when _effective isn't listed; Max treats that as the first slot.
        var index = Math.Max(0, Available.IndexOf(_effective));
        // C#'s % can return a negative number, so Count is added before the second modulo to keep
        // the index in range.
        var next  = ((index + direction) % Available.Count + Available.Count) % Available.Count;
        _wanted = Available[next];
        player.Message(MessageHud.MessageType.TopLeft, "Damage look: " + LookNames[_wanted]);
    }

    /// <summary>
    /// A look counts only if its model exists and is a different object from the earlier ones,
    /// because some pieces reuse one model for several states. A null m_new leaves the list empty,
    /// which turns cycling off for that piece.
    /// </summary>
    private static void BuildAvailable(WearNTear wear)
    {
        Available.Clear();
        if (wear == null || wear.m_new == null) return;
        Available.Add(LookNew);
        if (wear.m_worn != null && wear.m_worn != wear.m_new) Available.Add(LookWorn);
        if (wear.m_broken != null && wear.m_broken != wear.m_new && wear.m_broken != wear.m_worn) Available.Add(LookBroken);
    }

    /// <summary>
    /// Every model other than the chosen object is hidden, then the chosen one is shown. A model
    /// that is the same object as the chosen one is skipped, so it is never switched off.
    /// </summary>
    private static void ShowLook(WearNTear wear, int look)
    {
        if (wear == null) return;
        var chosen = look == LookBroken ? wear.m_broken : look == LookWorn ? wear.m_worn : wear.m_new;
        if (wear.m_new != null && wear.m_new != chosen) wear.m_new.SetActive(false);
        if (wear.m_worn != null && wear.m_worn != chosen) wear.m_worn.SetActive(false);
        if (wear.m_broken != null && wear.m_broken != chosen) wear.m_broken.SetActive(false);
        if (chosen != null) chosen.SetActive(true);
    }

    // the looks are stripped so the client-side ghost doesn't start counting weather or jump around from debris physics
    private static readonly FieldInfo PlaceRayMaskField = AccessTools.Field(typeof(Player), "m_placeRayMask");
    private static readonly FieldInfo GhostRippleField = AccessTools.Field(typeof(Player), "m_ghostRippleDistance");
    /// <summary>
    /// Instance ids of models already cleaned. Past 256 entries the set is emptied, and a model
    /// seen again after that is cleaned once more.
    /// </summary>
    private static readonly HashSet<int> Prepared = new HashSet<int>();

    /// <summary>
    /// Only inactive models are cleaned; the active one is left as it is. The nesting check looks
    /// only at earlier entries in the order new, worn, broken.
    /// </summary>
    private static void PrepareLooks(Player player, WearNTear wear)
    {
        if (wear == null) return;
        var rayMask = PlaceRayMaskField != null ? (int)PlaceRayMaskField.GetValue(player) : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        var ghostLayer = LayerMask.NameToLayer("ghost");
        var ripple = GhostRippleField != null ? GhostRippleField.GetValue(player) as Dictionary<Material, float> : null;

        //prepare each inactive look once - a look nested under one already prepared was cleaned along with it
        if (Prepared.Count > 256) Prepared.Clear();
        var looks = new[] { wear.m_new, wear.m_worn, wear.m_broken };
        for (var i = 0; i < looks.Length; i++)
        {
            var go = looks[i];
            // Prepared.Add returns false for an id already seen, so checking and marking happen in
            // one step. The id is recorded even when the model is skipped below as nested.
            if (go == null || go.activeSelf || !Prepared.Add(go.GetInstanceID())) continue;
            var fromParent = false;
            // E.g. an inactive worn model sitting under an inactive new model: new is cleaned at i
            // = 0, including its children, so worn is skipped at i = 1.
            for (var j = 0; j < i && !fromParent; j++)
                fromParent = looks[j] != null && looks[j] != go && go.transform.IsChildOf(looks[j].transform) && Prepared.Contains(looks[j].GetInstanceID());
            if (fromParent) continue;
            CleanLook(go, rayMask, ghostLayer, ripple);
        }
    }

    /// <summary>
    /// Strips an inactive model down to something a ghost can carry: no physics, ghost layer, no
    /// gameplay side effects, sound, light or particles, and its own material copies.
    /// </summary>
    private static void CleanLook(GameObject go, int mask, int ghostLayer, Dictionary<Material, float> ripple)
    {
        //the ghost must not simulate physics: joints and rigidbodies go
        var joints = go.GetComponentsInChildren<Joint>(true);
        // In Unity a Joint requires a Rigidbody, so joints go first. DestroyImmediate removes them
        // at once, so the rigidbodies can be removed in the same call.
        var rigidbodies = go.GetComponentsInChildren<Rigidbody>(true);
        foreach (var joint in joints) UnityEngine.Object.DestroyImmediate(joint);
        foreach (var rigidbody in rigidbodies) UnityEngine.Object.DestroyImmediate(rigidbody);
        var colliders = go.GetComponentsInChildren<Collider>(true);
        var disabled = 0;
        foreach (var c in colliders)
        {
            if (c == null) continue;
            // Colliders on layers the placement ray can hit stay enabled, and the rest are
            // switched off. The count is only used for the debug line.
            if ((1 << c.gameObject.layer & mask) == 0) { c.enabled = false; disabled++; }
        }

        // The layer change has to come after the mask test above, because that test reads each
        // collider's original layer.
        foreach (var transform in go.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = ghostLayer;

        // These components are removed with the deferred Destroy, while sound sources, sound
        // effects and windmills are only disabled.
        DestroyAll<TerrainModifier>(go);
        DestroyAll<GuidePoint>(go);
        DestroyAll<ParticleSystemForceField>(go);
        DestroyAll<Demister>(go);
        DestroyAll<LightLod>(go);
        DestroyAll<LightFlicker>(go);
        DestroyAll<Light>(go);
        DestroyAll<WispSpawner>(go);
        foreach (var source in go.GetComponentsInChildren<AudioSource>(true)) source.enabled = false;
        foreach (var zsfx in go.GetComponentsInChildren<ZSFX>(true)) zsfx.enabled = false;
        foreach (var wind in go.GetComponentsInChildren<Windmill>(true)) wind.enabled = false;
        // Each particle system's whole object is deactivated, not just the component.
        foreach (var particles in go.GetComponentsInChildren<ParticleSystem>(true)) particles.gameObject.SetActive(false);
        foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true)) GhostMaterials(renderer, ripple);
        foreach (var renderer in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) GhostMaterials(renderer, ripple);
        Plugin.Debug("Damage look: cleaned inactive model '" + go.name + "' for the ghost (colliders " + colliders.Length + ", " + disabled + " disabled; rigidbodies removed " + rigidbodies.Length + "; joints removed " + joints.Length + ").");
    }

    private static void DestroyAll<T>(GameObject root) where T : Component
    {
        foreach (var component in root.GetComponentsInChildren<T>(true)) if (component != null) UnityEngine.Object.Destroy(component);
    }

    /// <summary>
    /// Each material is copied so the ghost's edits never reach the shared material that real
    /// buildings use. Copies with _RippleDistance are registered in the player's ripple table under
    /// their own value, and shadows are turned off.
    /// </summary>
    private static void GhostMaterials(Renderer r, Dictionary<Material, float> ripple)
    {
        // The null check covers only the first slot; null entries in other slots are skipped in
        // the loop.
        if (r == null || r.sharedMaterial == null) return;
        var mats = r.sharedMaterials;
        for (var i = 0; i < mats.Length; i++)
        {
            if (mats[i] == null) continue;
            var copy = new Material(mats[i]);
            if (ripple != null && copy.HasProperty("_RippleDistance")) ripple[copy] = copy.GetFloat("_RippleDistance");
            copy.SetFloat("_ValueNoise", 0f);
            copy.SetFloat("_TriplanarLocalPos", 1f);
            mats[i] = copy;
        }
        r.sharedMaterials = mats;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // ----- what it becomes when built ------------------------------------------------------
    private static int _placeLook;

    /// <summary>
    /// _placeLook is reset first, so every early return leaves New. Only the local player's
    /// placements with the hammer and cycling on can carry a look.
    /// </summary>
    internal static void BeginPlace(Player player, Piece piece)
    {
        _placeLook = LookNew;
        if (player == null || piece == null || player != Player.m_localPlayer) return;
        if (!Settings.EnableBuildEnhancements.Value || !Settings.EnableDamageLookCycling.Value || !BuildTools.HoldingHammer(player)) return;

        //PlacePiece is shared by the hammer (piece selection) and the hoe (the 'ground' pseudo piece): only the piece the ghost shows gets a look
        if (piece.gameObject.name == _lastPiece) _placeLook = _effective;

        // Logs only when a non-New look is involved.
        if (_effective > LookNew || _placeLook > LookNew)
            Plugin.Debug("Damage look: placing '" + piece.gameObject.name + "' (selected piece '" + _lastPiece + "', look to apply " + LookNames[_placeLook] + ", ghost shows " + LookNames[_effective] + ").");
    }

    /// <summary>
    /// Runs from a Harmony finalizer, so the reset happens even if PlacePiece throws, and a chosen
    /// look can't carry over to a later placement.
    /// </summary>
    internal static void EndPlace()
    {
        //after PlacePiece: the look applies only to the piece placed by it
        _placeLook = LookNew;
    }

    /// <summary>
    /// Both the OnPlaced and SetCreator hooks call this. Only the ZDO owner writes, and the
    /// stored-look check below turns the second call into a no-op, so the ZDO write and the RPC
    /// happen once per piece.
    /// </summary>
    internal static void ApplyToPlaced(WearNTear wear)
    {
        if (_placeLook <= LookNew || wear == null) return;

        var nview = wear.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
            Plugin.Debug("Damage look: " + wear.name + " placed but not applied (no valid ZDO / not the owner).");
            return;
        }

        if (nview.GetZDO().GetInt(LookKey, LookNew) == _placeLook) return;

        //the health and the look are both saved in the ZDO, so the look survives reloads; the RPC tells every client about the new health
        var health = wear.m_health * LookHealth[_placeLook];
        nview.GetZDO().Set(ZDOVars.s_health, health);
        nview.GetZDO().Set(LookKey, _placeLook);
        nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        Plugin.Debug("Damage look: placed " + wear.name + " as " + LookNames[_placeLook] + " (health " + health + ").");
    }

    /// <summary>
    /// Any stored value above New counts. Unlike the writers, this does not require ownership.
    /// </summary>
    internal static bool HasChosenLook(Piece piece)
    {
        var nview = piece != null ? piece.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() && nview.GetZDO().GetInt(LookKey, LookNew) > LookNew;
    }

    /// <summary>
    /// Only the owner changes the ZDO, and only when a look is stored, so unflagged pieces get no
    /// needless write. Health is not touched here.
    /// </summary>
    internal static void ClearChosenLook(WearNTear wear)
    {
        var nview = wear != null ? wear.GetComponent<ZNetView>() : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        if (nview.GetZDO().GetInt(LookKey, LookNew) > LookNew) nview.GetZDO().Set(LookKey, LookNew);
    }

    // ----- the weather itself --------------------------------------------------------------
    internal static int WxChecked, WxRain, WxAsh, WxLava;

    /// <summary>
    /// The message wording assumes this is called every 20 seconds. The counters are cleared after
    /// each report; on the empty path they are already zero.
    /// </summary>
    internal static void ReportWeather()
    {
        if (WxChecked == 0)
        {
            Plugin.Debug("Weather: hook is installed but saw no piece updates in the last 20 s (no world loaded yet, or the game is paused).");
            return;
        }
        Plugin.Debug("Weather: " + WxChecked + " piece updates in 20 s; damage ticks blocked: rain " + WxRain + ", ash " + WxAsh + ", lava " + WxLava + ". (Rain only hurts un-roofed pieces you own above 50% health, 5 HP per 60 s of rain, so 0 is normal in dry weather.)");
        WxChecked = WxRain = WxAsh = WxLava = 0;
    }

    private static float _snowOriginal; //Game.m_snowDamage before it was set to 0

    //snow goes through Game.m_snowDamage (one global number)
    internal static void ZeroSnow()
    {
        // Runs on every UpdateWear call. After the first call the value is 0 and the method
        // returns early, so _snowOriginal keeps the real value instead of being overwritten with
        // 0.
        var game = Game.instance;
        if (game == null) return;
        var original = game.m_snowDamage;
        if (original == 0f) return;
        _snowOriginal = original;
        game.m_snowDamage = 0f;
    }

    /// <summary>
    /// Restores only when a real value was saved and snow damage is still 0, so a value set
    /// elsewhere in the meantime is left alone.
    /// </summary>
    internal static void RestoreSnow()
    {
        var game = Game.instance;
        if (game != null && _snowOriginal > 0f && game.m_snowDamage == 0f) game.m_snowDamage = _snowOriginal;
    }

    /// <summary>
    /// Returns null when the field can't be reached. Each caller checks for null and skips only
    /// that effect, so the others keep working.
    /// </summary>
    internal static AccessTools.FieldRef<WearNTear, float> TimerRef(string field)
    {
        try { return AccessTools.FieldRefAccess<WearNTear, float>(field); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("No weather damage: could not reach WearNTear." + field + " (the game may have changed): " + e.Message);
            return null;
        }
    }
}

[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
internal static class PieceWear_UpdateWear_Patch
{
    //the timer accessors are resolved once: the per-effect toggles are re-read every call
    private static readonly AccessTools.FieldRef<WearNTear, float> Rain  = PieceWear.TimerRef("m_rainTimer");
    private static readonly AccessTools.FieldRef<WearNTear, float> Ash   = PieceWear.TimerRef("m_ashTimer");
    private static readonly AccessTools.FieldRef<WearNTear, float> Lava  = PieceWear.TimerRef("m_lavaTimer");

    //stamping the running timers with the current time leaves no elapsed time for the weather to do damage with
    private static void Prefix(WearNTear __instance, float time)
    {
        // Counting is kept on a separate path, so the normal path does no extra work. A timer at 0
        // isn't running and is left alone.
        if (Features.DebugOn) { PrefixCounted(__instance, time); return; }

        if (Features.Rain && Rain != null)
        {
            ref var timer = ref Rain(__instance);
            if (timer != 0f) timer = time;
        }
        if (Features.Ash && Ash != null)
        {
            ref var timer = ref Ash(__instance);
            if (timer != 0f) timer = time;
        }
        if (Features.Lava && Lava != null)
        {
            ref var timer = ref Lava(__instance);
            if (timer != 0f) timer = time;
        }
        if (Features.Snow) PieceWear.ZeroSnow();
    }

    private static void PrefixCounted(WearNTear __instance, float time)
    {
        PieceWear.WxChecked++;
        if (Features.Rain && Rain != null)
        {
            ref var timer = ref Rain(__instance);
            if (timer != 0f)
            {
                // Counts a blocked tick when more than the interval had passed: rain timer 100 at
                // time 170 gives 70 > 60. Ash uses 5 s and lava 2 s below.
                if (time - timer > 60f) PieceWear.WxRain++;
                timer = time;
            }
        }
        if (Features.Ash && Ash != null)
        {
            ref var timer = ref Ash(__instance);
            if (timer != 0f)
            {
                if (time - timer > 5f) PieceWear.WxAsh++;
                timer = time;
            }
        }
        if (Features.Lava && Lava != null)
        {
            ref var timer = ref Lava(__instance);
            if (timer != 0f)
            {
                if (time - timer > 2f) PieceWear.WxLava++;
                timer = time;
            }
        }
        if (Features.Snow) PieceWear.ZeroSnow();
    }
}

/// <summary>
/// The prefix sets the look and the finalizer clears it around PlacePiece, so the placement hooks
/// that run during the call see the look.
/// </summary>
[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class PieceWear_PlacePiece_Patch
{
    private static void Prefix(Player __instance, Piece piece)
    {
        PieceWear.BeginPlace(__instance, piece);
    }

    private static void Finalizer()
    {
        PieceWear.EndPlace();
    }
}

[HarmonyPatch(typeof(WearNTear), "OnPlaced")]
internal static class PieceWear_OnPlaced_Patch
{
    // OnPlaced and SetCreator both try: whichever runs with a valid, owned ZNetView applies the look
    private static void Postfix(WearNTear __instance)
    {
        PieceWear.ApplyToPlaced(__instance);
    }
}

[HarmonyPatch(typeof(Piece), "SetCreator")]
internal static class PieceWear_SetCreator_Patch
{
    /// <summary>
    /// SetCreator is on Piece, so the WearNTear is looked up on the same object; pieces without one
    /// are ignored.
    /// </summary>
    private static void Postfix(Piece __instance)
    {
        var wear = __instance != null ? __instance.GetComponent<WearNTear>() : null;
        if (wear != null) PieceWear.ApplyToPlaced(wear);
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Repair")]
internal static class PieceWear_Repair_Patch
{
    // a repaired building is functional again: its chosen look is cleared
    private static void Postfix(WearNTear __instance)
    {
        PieceWear.ClearChosenLook(__instance);
    }
}
