using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Quariza.Fixedheim
{
    // Hides particle-only effects (build smoke) while a piece is placed, a piece is repaired or
    // a terrain op is placed. The matching EffectData entries are disabled for the duration of
    // the call and enabled again when the outermost call leaves.
    internal static class BuildEffects
    {
        /// <summary>
        /// Nesting depth of patched calls. Zero means no scope is open.
        /// </summary>
        private static int _depth;
        // Per prefab, cached for the session.
        private static readonly Dictionary<GameObject, bool> VisualOnly = new Dictionary<GameObject, bool>();
        // The entries this class disabled, enabled again when the outermost call leaves.
        private static readonly List<EffectList.EffectData> Switched = new List<EffectList.EffectData>();

        internal static void Enter() => _depth++;

        internal static void Leave()
        {
            // Clamped at zero so an unmatched Leave cannot push the depth negative, which would
            // leave Inside false for the next Enter.
            _depth = Math.Max(0, _depth - 1);
            // Only the outermost Leave restores. Nested placing, repairing or terrain calls share
            // one scope, and an inner Leave must not re-enable effects while the outer call can
            // still create them.
            if (_depth == 0)
            {
                RestoreAll();
            }
        }

        internal static bool Inside => _depth > 0;

        /// <summary>
        /// The entry is disabled in place, not copied, so every later Create of the same EffectList
        /// skips it until RestoreAll runs.
        /// </summary>
        internal static void Switch(EffectList.EffectData data)
        {
            data.m_enabled = false;
            Switched.Add(data);
        }

        private static void RestoreAll()
        {
            if (Switched.Count == 0)
            {
                return;
            }

            foreach (EffectList.EffectData effect in Switched)
            {
                effect.m_enabled = true;
            }

            // Cleared after restoring, so the next scope starts empty and an entry is never
            // re-enabled twice.
            Switched.Clear();
        }

        // Only effects that are seen and never heard: a ParticleSystem somewhere in the prefab,
        // and neither a ZSFX nor an AudioSource.
        internal static bool IsVisualOnly(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            // The answer is cached per prefab object, including false, so the component search
            // runs once per prefab per session. A prefab that gains or loses a sound component
            // later keeps its first answer.
            if (VisualOnly.TryGetValue(prefab, out bool known))
            {
                return known;
            }

            // The true argument also finds inactive children, so a particle system or sound that
            // starts disabled still counts.
            bool particles = prefab.GetComponentInChildren<ParticleSystem>(true) != null;
            bool sound = prefab.GetComponentInChildren<ZSFX>(true) != null ||
                         prefab.GetComponentInChildren<AudioSource>(true) != null;

            // A prefab with both particles and a sound is kept, so its sound still plays.
            known = particles && !sound;
            VisualOnly[prefab] = known;
            Plugin.Debug("Build smoke: effect '" + prefab.name + "' " +
                         (known ? "will be hidden (particles only)."
                          : particles ? "kept (it also has a sound)."
                          : "kept (no particles)."));
            return known;
        }
    }

    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class BuildEffects_Create_Patch
    {
        private static void Prefix(EffectList __instance)
        {
            if (!BuildEffects.Inside || __instance == null || __instance.m_effectPrefabs == null)
            {
                return;
            }

            // Only entries that are still enabled, so leaving never turns on one that was off.
            foreach (EffectList.EffectData data in __instance.m_effectPrefabs)
            {
                // Checking m_enabled first keeps an entry that was already off out of Switched, so
                // RestoreAll never turns on an effect this class did not turn off. Every Create
                // call inside the scope adds to the same list until the outermost call leaves.
                if (data != null && data.m_enabled && BuildEffects.IsVisualOnly(data.m_prefab))
                {
                    BuildEffects.Switch(data);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BuildEffects_PlacePiece_Patch
    {
        // Finalizer, so the depth is restored even when the method throws.
        private static void Prefix() => BuildEffects.Enter();
        /// <summary>
        /// The same Finalizer pairing holds for Repair and TerrainOp.OnPlaced below. Every Prefix
        /// Enter is matched by a Leave, even when the patched method throws.
        /// </summary>
        private static void Finalizer() => BuildEffects.Leave();
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class BuildEffects_Repair_Patch
    {
        private static void Prefix() => BuildEffects.Enter();
        private static void Finalizer() => BuildEffects.Leave();
    }

    [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
    internal static class BuildEffects_TerrainOp_Patch
    {
        private static void Prefix() => BuildEffects.Enter();
        private static void Finalizer() => BuildEffects.Leave();
    }

    // Bigger build buttons.
    //
    // The piece buttons are scaled by the configured percentage: through the container's
    // GridLayoutGroup when it has one (cell size, spacing and, for a fixed column count, fewer
    // columns), otherwise by sizing each button from the prefab. The upgrade arrow and the
    // favourite star overlays are sized and positioned by the same factor.
    internal static class BuildIconSize
    {
        private static readonly System.Reflection.FieldInfo ContainerField =
            HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_pieceButtonsContainer");
        private static readonly System.Reflection.FieldInfo PrefabField =
            HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_pieceButtonPrefab");
        private static readonly System.Reflection.FieldInfo ButtonsField =
            HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
        private static readonly System.Reflection.FieldInfo ArrowField =
            HarmonyLib.AccessTools.Field(typeof(BuildUiPieceButton), "m_upgradeArrow");
        private static readonly System.Reflection.FieldInfo StarField =
            HarmonyLib.AccessTools.Field(typeof(BuildUiPieceButton), "m_favoriteStar");
        private static readonly System.Reflection.MethodInfo NavigationMethod =
            HarmonyLib.AccessTools.Method(typeof(BuildUi), "ConfigureButtonNavigation");

        private static GridLayoutGroup _grid;
        private static Vector2 _cell;
        private static Vector2 _spacing;
        private static GridLayoutGroup.Constraint _constraint;
        private static int _count;
        private static bool _described;
        private static bool _modified;

        internal static bool PendingRestore => _modified;

        /// <summary>
        /// Any disabled switch or a missing setting gives 1, the vanilla size. For example, a
        /// PieceIconSize of 150 gives 1.5.
        /// </summary>
        private static float Factor =>
            Settings.EnableBuildEnhancements == null || Settings.PieceIconSize == null ||
            !Settings.EnableBuildEnhancements.Value || !Settings.EnablePieceIconSize.Value
                ? 1f
                : Settings.PieceIconSize.Value / 100f;

        internal static void OnSettingChanged()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui != null && ui.isActiveAndEnabled)
            {
                Apply(ui);
            }
        }

        internal static void Apply(BuildUi ui)
        {
            float f = Factor;
            // Nothing to do at 100 percent unless an earlier change has to be undone.
            if (f == 1f && !_modified)
            {
                return;
            }

            RectTransform container = ContainerField?.GetValue(ui) as RectTransform;
            if (container == null)
            {
                return;
            }

            GridLayoutGroup grid = container.GetComponent<GridLayoutGroup>();
            // When the grid or the buttons changed, navigation is rebuilt below, because button
            // neighbours depend on the layout.
            bool updated = grid != null ? ApplyGrid(grid, f) : ApplyFallback(ui, f);
            ApplyOverlays(ui, f);
            Describe(ui, container, grid);

            bool wasModified = _modified;
            // Once back at 1, later calls return early until the size changes again.
            _modified = f != 1f;
            if (wasModified && !_modified)
            {
                // Back to vanilla sizes.
                Features.RequestRefresh();
            }

            if (updated && NavigationMethod != null)
            {
                // Invoked by reflection with no arguments. This assumes ConfigureButtonNavigation
                // takes none.
                NavigationMethod.Invoke(ui, null);
            }
        }

        private static bool ApplyGrid(GridLayoutGroup grid, float f)
        {
            // The original values are remembered per grid, so a second run starts from the
            // originals again instead of multiplying onto the already scaled ones.
            if (_grid != grid)
            {
                _grid = grid;
                _cell = grid.cellSize;
                _spacing = grid.spacing;
                _constraint = grid.constraint;
                _count = grid.constraintCount;
            }

            // Fewer columns for a bigger factor, so the grid keeps its width; other
            // constraints keep their count.
            int count = _constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? Mathf.Max(1, Mathf.FloorToInt(_count / f + 0.001f))
                : _count;
            Vector2 cell = _cell * f;
            Vector2 spacing = _spacing * f;
            // An unchanged layout returns false, so navigation is not rebuilt on every
            // UpdatePieceButtons call.
            if (grid.cellSize == cell && grid.spacing == spacing && grid.constraintCount == count)
            {
                return false;
            }

            grid.cellSize = cell;
            grid.spacing = spacing;
            grid.constraintCount = count;
            return true;
        }

        // Without a grid, each button is sized from the prefab's size.
        private static bool ApplyFallback(BuildUi ui, float f)
        {
            GameObject prefab = PrefabField?.GetValue(ui) as GameObject;
            RectTransform prefabRect = prefab != null ? prefab.transform as RectTransform : null;
            List<BuildUiPieceButton> buttons = ButtonsField?.GetValue(ui) as List<BuildUiPieceButton>;
            if (prefabRect == null || buttons == null)
            {
                return false;
            }

            // Sizes always come from the prefab, never from the current button size, so repeated
            // calls do not compound. For example, 64×64 at 1.5 becomes 96×96.
            Vector2 size = prefabRect.sizeDelta * f;
            bool updated = false;
            foreach (BuildUiPieceButton button in buttons)
            {
                RectTransform rect = button.transform as RectTransform;
                if (rect == null || rect.sizeDelta == size)
                {
                    continue;
                }

                rect.sizeDelta = size;
                updated = true;
            }

            return updated;
        }

        // Overlay graphics only; the button artwork and placement stay untouched.
        private static void ApplyOverlays(BuildUi ui, float f)
        {
            GameObject prefab = PrefabField?.GetValue(ui) as GameObject;
            BuildUiPieceButton prefabButton = prefab != null ? prefab.GetComponent<BuildUiPieceButton>() : null;
            List<BuildUiPieceButton> buttons = ButtonsField?.GetValue(ui) as List<BuildUiPieceButton>;
            if (prefabButton == null || buttons == null)
            {
                return;
            }

            System.Reflection.FieldInfo[] overlays = { ArrowField, StarField };
            foreach (System.Reflection.FieldInfo field in overlays)
            {
                RectTransform prefabRect = OverlayRect(field, prefabButton);
                if (prefabRect == null)
                {
                    continue;
                }

                Vector2 size = prefabRect.sizeDelta * f;
                // The position is scaled as well, so an overlay anchored in a corner keeps its
                // relative offset on the bigger button.
                Vector2 position = prefabRect.anchoredPosition * f;
                foreach (BuildUiPieceButton button in buttons)
                {
                    RectTransform rect = OverlayRect(field, button);
                    if (rect == null)
                    {
                        continue;
                    }

                    // Writes happen only on a real change, so an unchanged RectTransform is not
                    // marked dirty.
                    if (rect.sizeDelta != size)
                    {
                        rect.sizeDelta = size;
                    }

                    if (rect.anchoredPosition != position)
                    {
                        rect.anchoredPosition = position;
                    }
                }
            }
        }

        private static RectTransform OverlayRect(System.Reflection.FieldInfo field, BuildUiPieceButton button)
        {
            UnityEngine.UI.Image image = field?.GetValue(button) as UnityEngine.UI.Image;
            return image != null ? image.rectTransform : null;
        }

        // Logged once, with debug logging on: what the container carries and how it is laid out.
        private static void Describe(BuildUi ui, RectTransform container, GridLayoutGroup grid)
        {
            // _described is set only when logging runs, so turning debug logging on later still
            // logs once.
            if (_described || Settings.DebugLogging == null || !Settings.DebugLogging.Value)
            {
                return;
            }

            _described = true;
            Plugin.Debug("Piece icon size: container '" + container.name + "' has " +
                string.Join(", ", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(container.GetComponents<Component>(),
                        c => c.GetType().Name))) +
                (grid != null
                    ? "; GridLayoutGroup, vanilla cell " + _cell + ", spacing " + _spacing + ", " +
                      _constraint + " " + _count + "."
                    : "; NO GridLayoutGroup, using the per-button fallback."));

            GameObject prefab = PrefabField?.GetValue(ui) as GameObject;
            if (prefab == null)
            {
                return;
            }

            // A direct cast, unlike the other lookups, so a prefab whose root is not a
            // RectTransform throws here.
            RectTransform prefabRect = (RectTransform)prefab.transform;
            Plugin.Debug("Piece icon size: piece button prefab size " + prefabRect.sizeDelta +
                ", children: " + string.Join("; ", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.OfType<RectTransform>(prefabRect),
                        c => c.name + " anchors " + c.anchorMin + "-" + c.anchorMax + " size " +
                             c.sizeDelta))));
        }
    }

    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    internal static class BuildIconSize_UpdatePieceButtons_Patch
    {
        /// <summary>
        /// Runs after every button rebuild, so newly created buttons get the current size as well.
        /// </summary>
        private static void Postfix(BuildUi __instance) => BuildIconSize.Apply(__instance);
    }

    // The pinned list: a tag of one build list, kept as the list's index in m_pieceLists and
    // the tag id, and optionally saved in the settings.
    internal static class ListPin
    {
        public static int ListIndex = -1;
        public static int TagId = -1;

        private static readonly System.Reflection.FieldInfo PieceListsField =
            HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_pieceLists");
        private static readonly System.Reflection.FieldInfo CurrentPieceListField =
            HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_currentPieceList");
        private static readonly System.Reflection.FieldInfo FavoriteListField =
            HarmonyLib.AccessTools.Field(typeof(BuildUi), "m_favoritePieceList");

        // The current list index is cached for the frame.
        private static int _cachedFrame = -1;
        private static int _cachedCurrent = -1;

        public static bool HasPin => ListIndex >= 0;

        private static BuildUi Ui => Hud.instance != null ? Hud.instance.m_buildUi : null;

        /// <summary>
        /// The cache is keyed on Time.frameCount, so many IsPinned calls in one frame read the
        /// field by reflection only once. A list switch within the same frame is seen on the next
        /// frame.
        /// </summary>
        public static int CurrentListIndex()
        {
            if (_cachedFrame == Time.frameCount)
            {
                return _cachedCurrent;
            }

            _cachedFrame = Time.frameCount;
            _cachedCurrent = -1;
            BuildUi ui = Ui;
            if (ui != null && CurrentPieceListField != null)
            {
                // An unboxing cast. The field must be an int, or this throws.
                _cachedCurrent = (int)CurrentPieceListField.GetValue(ui);
            }

            return _cachedCurrent;
        }

        /// <summary>
        /// A pin is shown only while its own list is the current one. The same tag id on another
        /// list is not pinned.
        /// </summary>
        public static bool IsPinned(int tagId) => ListIndex >= 0 && TagId == tagId && ListIndex == CurrentListIndex();

        public static void Toggle(int tagId)
        {
            int current = CurrentListIndex();
            // With no build UI there is no list to pin to, so nothing changes.
            if (current < 0)
            {
                return;
            }

            if (IsPinned(tagId))
            {
                Clear();
            }
            else
            {
                ListIndex = current;
                TagId = tagId;
                Save();
            }
        }

        public static void Clear()
        {
            ListIndex = -1;
            TagId = -1;
            Save();
        }

        public static FavoritePieceList FavoriteList()
        {
            BuildUi ui = Ui;
            return ui != null && FavoriteListField != null ? FavoriteListField.GetValue(ui) as FavoritePieceList : null;
        }

        private static int FavoriteListIndex()
        {
            BuildUi ui = Ui;
            System.Collections.Generic.List<IPieceList> lists = ui != null && PieceListsField != null
                ? PieceListsField.GetValue(ui) as System.Collections.Generic.List<IPieceList>
                : null;
            if (lists == null)
            {
                return -1;
            }

            for (int i = 0; i < lists.Count; i++)
            {
                if (lists[i] is FavoritePieceList)
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool _loaded;

        // Persisted across restarts when the option is on: "<list index>:<tag id>" in its own
        // setting.
        public static void OnPlayerPresent()
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            // _loaded is set before the option check, so a disabled option is not re-read until
            // OnNoPlayer clears it.
            if (!Settings.PersistPinnedList.Value)
            {
                return;
            }

            string data = Settings.PinnedListData.Value;
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            string[] parts = data.Split(':');
            // Anything but exactly "list:tag" with integers and a non-negative list is ignored,
            // and the pin stays as it was. The tag id may be negative.
            if (parts.Length == 2 && int.TryParse(parts[0], out int list) && int.TryParse(parts[1], out int tag) && list >= 0)
            {
                ListIndex = list;
                TagId = tag;
            }
        }

        public static void OnNoPlayer()
        {
            _loaded = false;
            // With persistence off, the pin lives only while a player is present. With it on, the
            // in-memory pin is kept for the next player.
            if (!Settings.PersistPinnedList.Value && ListIndex >= 0)
            {
                ListIndex = -1;
                TagId = -1;
            }
        }

        public static void Save()
        {
            try
            {
                // An empty string is written when there is no pin or persistence is off, so a
                // stale saved pin is dropped.
                Settings.PinnedListData.Value = Settings.PersistPinnedList.Value && ListIndex >= 0
                    ? ListIndex + ":" + TagId
                    : "";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save the pinned list: " + ex.Message);
            }
        }

        // Keeps a pin on the favourites list in step when one of its tags is removed.
        public static void OnFavoriteTagRemoved(int removedIndex)
        {
            if (ListIndex < 0 || ListIndex != FavoriteListIndex())
            {
                return;
            }

            // Tags after the removed one shift down by one index, so the pinned id follows. For
            // example, removing tag 1 turns a pin on 3 into 2.
            if (TagId == removedIndex)
            {
                Clear();
            }
            else if (TagId > removedIndex)
            {
                TagId--;
                Save();
            }
        }

        // Fills result with the pinned list's pieces for the given piece table; false when
        // there is no pin, the pinned list is gone, or the list could not be read.
        public static bool FillPinnedPieces(PieceTable table, System.Collections.Generic.List<Piece> result)
        {
            if (ListIndex < 0 || table == null)
            {
                return false;
            }

            try
            {
                BuildUi ui = Ui;
                System.Collections.Generic.List<IPieceList> lists = ui != null && PieceListsField != null
                ? PieceListsField.GetValue(ui) as System.Collections.Generic.List<IPieceList>
                : null;
                // A saved index past the current number of lists is treated as no pin, not as an
                // error.
                if (lists == null || ListIndex >= lists.Count)
                {
                    return false;
                }

                IPieceList list = lists[ListIndex];
                // Tags are refreshed before reading, so a saved tag id is resolved against the
                // current table.
                list.UpdateAvailableTags(table);
                list.GetAvailablePiecesWithTag(TagId, table, result);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Debug("Pinned list could not be read, cycling the whole menu instead: " + ex.Message);
                // Pieces added before the failure are removed, so a false return always comes with
                // an empty result.
                result.Clear();
                return false;
            }
        }
    }

    // Tag names may hold anything but a blank name or a '$'.
    [HarmonyPatch(typeof(FavoritePieceList), "ValidateTagName")]
    internal static class FavoritePieceList_ValidateTagName_Patch
    {
        private static bool Prefix(string name, ref bool __result)
        {
            // Returning false skips the game's own check entirely. This replaces it rather than
            // adding to it.
            __result = !string.IsNullOrWhiteSpace(name) && name.IndexOf('$') < 0;
            return false;
        }
    }

    // Lifts the character limit while the popup renames a favourites tag, and gives the field
    // its original limit back for any other input.
    [HarmonyPatch(typeof(TextEntryPopup), "SetInputFieldReference")]
    internal static class TextEntryPopup_SetInputFieldReference_Patch
    {
        private static int _original = -1;

        private static void Postfix(TextEntryPopup __instance, GUIFramework.GuiInputField field)
        {
            if (field == null)
            {
                return;
            }

            ValidateTextEntry validate = __instance.validationCallback;
            // A rename is recognised only by the callback pointing at
            // FavoritePieceList.ValidateTagName.
            bool tagRename = validate != null &&
                validate.Method.DeclaringType == typeof(FavoritePieceList) &&
                validate.Method.Name == "ValidateTagName";
            if (tagRename)
            {
                // Only once: a repeated Postfix must not store the lifted limit.
                if (_original < 0)
                {
                    // The first limit seen is kept for the whole session, and every non-rename
                    // input gets that value back.
                    _original = field.characterLimit;
                }

                // A limit of 0 means unlimited on the input field.
                field.characterLimit = 0;
                return;
            }

            // The limit is only restored once a rename has been seen. Before that, fields are left
            // as they are.
            if (_original >= 0)
            {
                field.characterLimit = _original;
            }
        }
    }

    // After a tag has been removed from the favourites list, the pinned list follows.
    [HarmonyPatch(typeof(FavoritePieceList), "RemoveTag")]
    internal static class FavoritePieceList_RemoveTag_Patch
    {
        private static void Postfix(int index)
        {
            try
            {
                // This runs after the game removed the tag, so the shifted indices are already in
                // place. Errors are logged so the removal itself still completes.
                ListPin.OnFavoriteTagRemoved(index);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Updating the pinned list after a list was removed failed: " + ex);
            }
        }
    }

    // Adds the extras component to every list tag button.
    [HarmonyPatch(typeof(BuildUiTagButton), "Awake")]
    internal static class BuildUiTagButton_Awake_Patch
    {
        private static void Postfix(BuildUiTagButton __instance)
        {
            try
            {
                // The check keeps a second Awake on the same button from adding a duplicate
                // component.
                if (__instance != null && __instance.GetComponent<TagButtonExtras>() == null)
                {
                    __instance.gameObject.AddComponent<TagButtonExtras>();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Adding the list button extras failed: " + ex);
            }
        }
    }
}
