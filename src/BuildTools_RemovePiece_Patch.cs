/*
 * Lets an approved boat or cart through Player.RemovePiece by lifting its m_canBeRemoved flag for
 * that one call and restoring it afterwards. The prefix first runs BuildTools.BeforeRemove, which
 * may refuse the call. For an approved piece it records the position, the hit effect and the
 * sounds already playing. The postfix acts only after a lift: it restores the flag and clears the
 * approval, and on success plays the hit effect and scales sounds that appeared near the piece by
 * the configured break volume.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Quariza.Fixedheim;

// The game refuses to remove a piece whose m_canBeRemoved is false, boats and carts included; this
// lifts the flag for the approved boat or cart.
[HarmonyPatch(typeof(Player), "RemovePiece")]
internal static class BuildTools_RemovePiece_Patch
{
    /// <summary>
    /// Sounds present before removal; any sound not in this set afterwards is treated as one the
    /// removal spawned.
    /// </summary>
    private static readonly HashSet<ZSFX> SoundsBefore = new();

    private static bool _isBoat;
    private static bool _lifted;
    private static Piece _liftedPiece;
    private static Vector3 _pos;
    private static EffectList _hit;

    private static bool Prefix(Player __instance, ref bool __result)
    {
        try
        {
            if (!BuildTools.BeforeRemove(__instance, ref __result)) return false;

            var approved = BuildTools.ApprovedPiece;
            if (approved != null && !approved.m_canBeRemoved)
            {
                approved.m_canBeRemoved = true;
                _lifted = true;
                _liftedPiece = approved;
                _isBoat = approved.GetComponentInChildren<Ship>() != null;
                _pos = approved.transform.position;
                var wearNTear = approved.GetComponent<WearNTear>();
                _hit = wearNTear != null && wearNTear.m_hitEffect != null && wearNTear.m_hitEffect.HasEffects()
                    ? wearNTear.m_hitEffect
                    : null;
                SoundsBefore.Clear();
                foreach (var instance in ZSFX.Instances)
                    if (instance is ZSFX zsfx && zsfx != null) SoundsBefore.Add(zsfx);
            }
        }
        catch (Exception e)
        {
            // After an exception the original still runs, with the flag lifted only if that step
            // had already happened.
            Plugin.Log.LogError("Boat / cart removal failed: " + e);
        }
        return true;
    }

    private static void Postfix(bool __result)
    {
        if (!_lifted) return;

        // Restored even when removal failed, so the flag stays lifted only for one call.
        if (_liftedPiece != null) _liftedPiece.m_canBeRemoved = false;
        _lifted = false;
        _liftedPiece = null;
        BuildTools.ApprovedPiece = null;

        var hit = _hit;
        _hit = null;
        if (!__result)
        {
            SoundsBefore.Clear();
            return;
        }

        float volume = _isBoat ? Settings.BoatBreakVolume.Value : Settings.CartBreakVolume.Value;
        try
        {
            // A break volume of 0.001 or less skips the hit effect entirely.
            if (hit != null && volume > 0.001f) hit.Create(_pos, Quaternion.identity);

            foreach (var instance in ZSFX.Instances)
            {
                if (instance is not ZSFX zsfx || zsfx == null || SoundsBefore.Contains(zsfx)) continue;
                // Squared distances are compared, so within 5 units means under 25. Example: a new
                // sound with modifier 1 and break volume 0.5 ends at 0.5.
                if ((zsfx.transform.position - _pos).sqrMagnitude < BuildTools.DismantleHitRadius * BuildTools.DismantleHitRadius)
                    zsfx.SetVolumeModifier(zsfx.GetVolumeModifier() * volume);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Deconstruct sound failed: " + e.Message);
        }
        finally
        {
            SoundsBefore.Clear();
        }
    }
}
