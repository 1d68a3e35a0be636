/*
 * Adds pin highlighting, click-to-pin, double-click rename and a hover overlay to the build menu's
 * list buttons, with one instance of this component on each button. Pointer handlers only set a
 * hover flag or act on clicks, and Update does the per-frame work: it keeps the pin highlight
 * current and opens, animates or closes the overlay. Private fields and methods of the game's
 * button, favourites list and build menu are reached through reflection. While the overlay is
 * shown it disables the vanilla text meshes. Hiding the overlay turns those meshes back on, and
 * the tinted selected background is also put back, when the features are off or the component is
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.Fixedheim;

/// <summary>
/// Extras on the build menu's list buttons. A pinned list gets a highlight, and a modifier click
/// pins or unpins a list. A double click renames a custom list. Hovering a custom list shows an
/// overlay with a delete icon and a name that scrolls when it is too long for the button.
/// </summary>
internal sealed class TagButtonExtras : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// The game button this sits on. Every entry point returns early when it is null.
    /// </summary>
    private BuildUiTagButton _tag;
    private RectTransform _rect;
    /// <summary>
    /// True between pointer enter and exit. It is cleared on disable so a button that comes back
    /// does not reopen its overlay.
    /// </summary>
    private bool _hover;

    /// <summary>
    /// Made lazily the first time the list is shown as pinned.
    /// </summary>
    private Image _pin;

    private GameObject _overlay;
    private RectTransform _clip;
    private RectTransform _labelRect;
    private TextMeshProUGUI _label;
    private Button _trash;
    private Image _trashBackground;
    private Image _trashIcon;

    /// <summary>
    /// Only the vanilla meshes this code disabled, so HideOverlay never enables a mesh that was
    /// already off.
    /// </summary>
    private readonly List<TMP_Text> _hidden = new();
    /// <summary>
    /// Scroll state set by ShowOverlay: seconds since shown, resting label x in the clip, vertical
    /// centre offset, and how far the label must slide left to show its end.
    /// </summary>
    private float _clock;
    private float _baseX;
    private float _labelY;
    private float _travel;

    /// <summary>
    /// Any of these may be null if the member is not found. Each use checks for that first, or uses
    /// ?.Invoke.
    /// </summary>
    private static readonly FieldInfo TextMeshesField = AccessTools.Field(typeof(BuildUiTagButton), "m_textMeshes");
    private static readonly FieldInfo ToggledOnField = AccessTools.Field(typeof(BuildUiTagButton), "m_toggledOnObject");
    private static readonly FieldInfo TagsField = AccessTools.Field(typeof(FavoritePieceList), "m_tags");
    private static readonly MethodInfo RefreshFavoritesMethod = AccessTools.Method(typeof(BuildUi), "RefreshFavorites");

    /// <summary>
    /// Shared buffer for GetWorldCorners, filled and read inside a single ShowOverlay call.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private void Awake()
    {
        _tag = GetComponent<BuildUiTagButton>();
        _rect = transform as RectTransform;
    }

    /// <summary>
    /// Puts the vanilla state back so a button disabled mid-hover does not keep its text hidden or
    /// its selected background tinted.
    /// </summary>
    private void OnDisable()
    {
        _hover = false;
        HideOverlay();
        RestoreHighlight();
    }

    /// <summary>
    /// Gives the extras to the list buttons that already exist when the mod is enabled.
    /// </summary>
    internal static void AttachToExisting()
    {
        try
        {
            // Inactive buttons are included so lists in a closed build menu get the extras too.
            // The GetComponent check keeps a repeated call from adding a second copy.
            foreach (var tag in UnityEngine.Object.FindObjectsByType<BuildUiTagButton>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (tag != null && tag.GetComponent<TagButtonExtras>() == null)
                {
                    tag.gameObject.AddComponent<TagButtonExtras>();
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Adding the list button extras to existing buttons failed: " + e);
        }
    }

    /// <summary>
    /// Only deletable lists with a non-negative id count, and that id is used as an index into the
    /// tag list in ApplyRename.
    /// </summary>
    private bool IsCustomList => _tag != null && _tag.m_canDeleteTag && _tag.m_tagId >= 0;

    private bool ListEditingOn => Features.ListEditing && IsCustomList;

    /// <summary>
    /// The add-list button is excluded from pinning.
    /// </summary>
    private bool PinningOn => Features.Pinning && _tag != null && _tag.m_tagId != AddListTagId;

    public void OnPointerEnter(PointerEventData eventData)
    {
        _hover = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hover = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_tag == null || eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        // The modifier test comes first, so a modified double click pins rather than renames.
        if (PinningOn && KeyUtil.Held(Settings.ListPinModifier.Value))
        {
            ListPin.Toggle(_tag.m_tagId);
        }
        else if (eventData.clickCount == 2 && ListEditingOn && Settings.RenameOnDoubleClick.Value)
        {
            AskForNewName();
        }
    }

    private void Update()
    {
        if (_tag == null)
        {
            return;
        }

        // With both features off, anything still shown is undone. Each step is guarded, so this is
        // cheap to repeat every frame.
        if (!Features.ListEditing && !Features.Pinning)
        {
            if (_pin != null && _pin.enabled)
            {
                _pin.enabled = false;
            }

            RestoreHighlight();

            if (_overlay != null && _overlay.activeSelf)
            {
                HideOverlay();
            }

            return;
        }

        UpdatePin();

        // The overlay is needed only while hovering a custom list with at least one of its two
        // parts enabled.
        bool needsOverlay = _hover && ListEditingOn && (Settings.ShowDeleteIcon.Value || Settings.ScrollLongListNames.Value);
        if (needsOverlay)
        {
            // Measuring and layout happen only on the hidden-to-shown transition, while animation
            // runs every frame.
            if (_overlay == null || !_overlay.activeSelf)
            {
                ShowOverlay();
            }

            AnimateOverlay();
        }
        else if (_overlay != null && _overlay.activeSelf)
        {
            HideOverlay();
        }
    }

    // ---- pinning ---------------------------------------------------------

    private void UpdatePin()
    {
        bool show = PinningOn && ListPin.IsPinned(_tag.m_tagId);

        if (!show)
        {
            if (_pin != null && _pin.enabled)
            {
                _pin.enabled = false;
            }

            RestoreHighlight();
            return;
        }

        if (_pin == null)
        {
            var go = NewChild("QuarizaPinHighlight", typeof(Image));
            // First sibling draws behind the button's other graphics, and it ignores raycasts so
            // clicks still reach the button.
            go.transform.SetAsFirstSibling();
            _pin = go.GetComponent<Image>();
            _pin.raycastTarget = false;
        }

        _pin.color = Settings.ListPinColor.Value;
        _pin.enabled = true;

        // Runs after enabling the pin, because a selected background would otherwise cover it.
        TintSelectedHighlight();
    }

    /// <summary>
    /// While the list is selected, the game's selected background covers the pin, so the pin colour
    /// is put on that background instead. The original colours are remembered and given back when
    /// the selection moves on.
    /// </summary>
    private void TintSelectedHighlight()
    {
        var selected = ToggledOnField != null ? ToggledOnField.GetValue(_tag) as GameObject : null;

        if (selected == null || !selected.activeInHierarchy)
        {
            RestoreHighlight();
            return;
        }

        var pin = Settings.ListPinColor.Value;

        foreach (var image in selected.GetComponentsInChildren<Image>(true))
        {
            if (image == null)
            {
                continue;
            }

            // The original is stored only once, so later frames never record an already tinted
            // colour as original.
            if (!_recolored.TryGetValue(image, out var original))
            {
                original = image.color;
                _recolored[image] = original;
            }

            // Alpha is the larger of the two: original 0.3 with pin 0.8 gives 0.8, and original 1
            // with pin 0.2 gives 1, so tinting never makes the background more transparent.
            image.color = new Color(pin.r, pin.g, pin.b, Mathf.Max(original.a, pin.a));
        }
    }

    private void RestoreHighlight()
    {
        if (_recolored.Count == 0)
        {
            return;
        }

        foreach (var entry in _recolored)
        {
            if (entry.Key != null)
            {
                entry.Key.color = entry.Value;
            }
        }

        _recolored.Clear();
    }

    /// <summary>
    /// Maps each tinted image to its colour before tinting. It is empty when nothing is tinted.
    /// </summary>
    private readonly Dictionary<Image, Color> _recolored = new();

    // ---- renaming --------------------------------------------------------

    private void AskForNewName()
    {
        // Captured now, so the callback renames the list this button showed when the popup opened.
        int index = _tag.m_tagId;
        string currentName = _tag.m_displayName;

        UnifiedPopup.Push(new TextEntryPopup(
            "Rename list",
            ConfirmDialog.Tint("Type a new name for \"" + currentName + "\"."),
            currentName,
            UnifiedPopup.Pop,
            FavoritePieceList.ValidateTagName,
            entry =>
            {
                // An entry that fails validation does nothing, so the popup stays open.
                if (FavoritePieceList.ValidateTagName(entry))
                {
                    UnifiedPopup.Pop();
                    // The name is trimmed before storing: "  Walls " becomes "Walls".
                    ApplyRename(index, entry.Trim());
                }
            },
            false));
        UnifiedPopup.SetFocus();
    }

    /// <summary>
    /// Renames a custom list in place and refreshes the build menu so the new name shows.
    /// </summary>
    private static void ApplyRename(int index, string newName)
    {
        try
        {
            // Whitespace-only names are ignored and leave the list unchanged.
            if (string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            var favorites = ListPin.FavoriteList();

            var tags = favorites != null && TagsField != null
                ? TagsField.GetValue(favorites) as List<string>
                : null;

            // An out-of-range index is dropped instead of throwing.
            if (tags == null || index < 0 || index >= tags.Count)
            {
                return;
            }

            // Writes into the list object read by reflection, so the favourites list itself holds
            // the new name.
            tags[index] = newName;

            var buildUi = Hud.instance != null ? Hud.instance.m_buildUi : null;

            if (buildUi == null)
            {
                return;
            }

            // Refresh first so the buttons carry the new name, then reselect the current list, or
            // list index 3 when CurrentListIndex is negative.
            RefreshFavoritesMethod?.Invoke(buildUi, null);
            buildUi.SelectPieceList(ListPin.CurrentListIndex() >= 0 ? ListPin.CurrentListIndex() : 3, true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Renaming the favourites list failed: " + e);
        }
    }

    // ---- delete icon and name overlay ------------------------------------

    private GameObject NewChild(string name, params Type[] components)
    {
        // Every child gets a LayoutElement set to ignore layout, so a layout group on the button
        // will not move it. It is then stretched to fill its parent.
        var all = new List<Type> { typeof(RectTransform), typeof(LayoutElement) };
        all.AddRange(components);

        var go = new GameObject(name, all.ToArray());
        go.transform.SetParent(transform, false);

        go.GetComponent<LayoutElement>().ignoreLayout = true;

        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return go;
    }

    /// <summary>
    /// The text the vanilla button shows - to copy its font, size, alignment and so on from.
    /// </summary>
    private TMP_Text SourceText()
    {
        // Prefers the first active mesh and falls back to the first entry.
        var meshes = TextMeshesField != null ? TextMeshesField.GetValue(_tag) as List<TextMeshProUGUI> : null;

        if (meshes == null || meshes.Count == 0)
        {
            return null;
        }

        foreach (var mesh in meshes)
        {
            if (mesh != null && mesh.gameObject.activeInHierarchy)
            {
                return mesh;
            }
        }

        return meshes[0];
    }

    private void BuildOverlay()
    {
        // Builds overlay with a clip and the trash button under it, and an icon inside the trash.
        // The label is added into the clip later by EnsureLabel.
        _overlay = NewChild("QuarizaListOverlay");

        // NewChild parents to the button, so each child is moved under the overlay afterwards.
        var clipGo = NewChild("Clip", typeof(RectMask2D));
        clipGo.transform.SetParent(_overlay.transform, false);
        _clip = (RectTransform)clipGo.transform;

        // straight onto the overlay, after the clip, so it draws over the name.
        var trashGo = NewChild("Trash", typeof(Image), typeof(Button));
        trashGo.transform.SetParent(_overlay.transform, false);

        var trashRect = (RectTransform)trashGo.transform;
        // Pinned to the right edge at full height. Its width is set in ShowOverlay through
        // sizeDelta.
        trashRect.anchorMin = new Vector2(1f, 0f);
        trashRect.anchorMax = new Vector2(1f, 1f);
        trashRect.pivot = new Vector2(1f, 0.5f);
        trashRect.offsetMin = Vector2.zero;
        trashRect.offsetMax = Vector2.zero;
        _trashBackground = trashGo.GetComponent<Image>();
        _trashBackground.color = new Color(0f, 0f, 0f, 0.65f);

        _trash = trashGo.GetComponent<Button>();
        _trash.targetGraphic = _trashBackground;
        _trash.navigation = new Navigation { mode = Navigation.Mode.None };
        _trash.onClick.AddListener(OnTrashClicked);

        var iconGo = NewChild("Icon", typeof(Image));
        iconGo.transform.SetParent(trashGo.transform, false);

        var iconRect = (RectTransform)iconGo.transform;
        // The icon is inset 18% on every side of the trash square.
        iconRect.anchorMin = new Vector2(0.18f, 0.18f);
        iconRect.anchorMax = new Vector2(0.82f, 0.82f);
        _trashIcon = iconGo.GetComponent<Image>();
        _trashIcon.sprite = IconShapeGenerator.TrashCan();
        _trashIcon.preserveAspect = true;
        _trashIcon.raycastTarget = false;
    }

    private void EnsureLabel(TMP_Text source)
    {
        if (_label != null)
        {
            return;
        }

        // copied rather than built from scratch, so the name looks as the game's own one does.
        var go = Instantiate(source.gameObject, _clip, false);
        go.name = "Label";

        // Iterates a copy because children are destroyed during the loop, leaving only the text
        // object itself.
        foreach (var child in new List<Transform>(go.GetComponentsInChildren<Transform>(true)))
        {
            if (child != null && child != go.transform)
            {
                Destroy(child.gameObject);
            }
        }

        // Strips everything but the transform, renderer and text, so the copy carries none of the
        // vanilla button's other behaviour.
        foreach (var component in go.GetComponents<Component>())
        {
            if (component is Transform || component is CanvasRenderer || component is TMP_Text)
            {
                continue;
            }

            Destroy(component);
        }

        // The source can be inactive, because SourceText may fall back to an inactive mesh.
        go.SetActive(true);

        _labelRect = (RectTransform)go.transform;
        // Left-middle anchor and pivot make anchoredPosition.x the text's left edge, measured from
        // the clip's left.
        _labelRect.anchorMin = new Vector2(0f, 0.5f);
        _labelRect.anchorMax = new Vector2(0f, 0.5f);
        _labelRect.pivot = new Vector2(0f, 0.5f);
        _labelRect.localScale = Vector3.one;

        _label = go.GetComponent<TextMeshProUGUI>();
        _label.raycastTarget = false;
        // Single line, no wrapping or auto size, so the preferred width is the full name width the
        // scroll relies on.
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        _label.overflowMode = TextOverflowModes.Overflow;
        _label.enableAutoSizing = false;
    }

    private void ShowOverlay()
    {
        var source = SourceText();

        if (source == null)
        {
            return;
        }

        if (_overlay == null)
        {
            BuildOverlay();
        }

        EnsureLabel(source);

        _overlay.SetActive(true);

        // re-copied each time shown, so the label follows the vanilla text.
        _label.font = source.font;
        _label.fontSharedMaterial = source.fontSharedMaterial;
        _label.fontSize = source.fontSize;
        _label.fontStyle = source.fontStyle;
        _label.fontWeight = source.fontWeight;
        _label.characterSpacing = source.characterSpacing;
        _label.lineSpacing = source.lineSpacing;
        _label.color = source.color;
        _label.verticalAlignment = source.verticalAlignment;
        _label.horizontalAlignment = HorizontalAlignmentOptions.Left;
        _label.margin = new Vector4(0f, source.margin.y, 0f, source.margin.w);
        _label.text = source.text;
        _label.ForceMeshUpdate();

        // Clamped height sets the trash square size: a 50 px row gives 40, and with no rect the
        // value is 28.
        float rowHeight = _rect != null ? Mathf.Clamp(_rect.rect.height, 18f, 40f) : 28f;

        bool showTrash = Settings.ShowDeleteIcon.Value;
        float trashSize = showTrash ? rowHeight : 0f;
        ((RectTransform)_trash.transform).sizeDelta = new Vector2(trashSize, 0f);
        _trash.gameObject.SetActive(showTrash);

        // placed from the text's own place in the button, and cut off at the left edge of the text
        // and at the trash.
        var areaRect = (RectTransform)_overlay.transform;

        // Corner 0 is bottom-left and corner 2 is top-right of the vanilla text.
        source.rectTransform.GetWorldCorners(Corners);

        float sourceLeft = areaRect.InverseTransformPoint(Corners[0]).x;
        // Distance from the overlay's left edge to the text's left edge, never negative, so the
        // clip cuts off at the text.
        float leftPx = Mathf.Max(0f, sourceLeft - areaRect.rect.xMin);
        float rightPx = trashSize + 4f;

        _clip.offsetMin = new Vector2(leftPx, 0f);
        _clip.offsetMax = new Vector2(-rightPx, 0f);

        // Re-measured in clip space after the clip's offsets changed its rect.
        Vector3 bl = _clip.InverseTransformPoint(Corners[0]);
        Vector3 tr = _clip.InverseTransformPoint(Corners[2]);
        Rect area = _clip.rect;

        float sourceLeftInClip = bl.x - area.xMin;
        float sourceRightInClip = tr.x - area.xMin;
        // The label is anchored at the clip's vertical middle, so y is the text centre relative to
        // that middle.
        _labelY = ((bl.y + tr.y) * 0.5f) - area.center.y;

        float width = _label.GetPreferredValues(_label.text).x;
        float height = tr.y - bl.y;
        _labelRect.sizeDelta = new Vector2(width, height);

        var margin = source.margin;
        // For example, a source spanning 0 to 100 with margins 5 and 5 gives 90. A 60 px name
        // centred then starts at 5 + 15 = 20.
        float available = sourceRightInClip - sourceLeftInClip - margin.x - margin.z;

        var align = source.horizontalAlignment;

        // Text too wide to fit is left aligned so its start is visible before scrolling.
        if (width >= available || align == HorizontalAlignmentOptions.Left || align == HorizontalAlignmentOptions.Justified)
        {
            _baseX = sourceLeftInClip + margin.x;
        }
        else if (align == HorizontalAlignmentOptions.Right)
        {
            _baseX = sourceRightInClip - margin.z - width;
        }
        else
        {
            _baseX = sourceLeftInClip + margin.x + ((available - width) * 0.5f);
        }

        // For example, base 5, width 150 and clip 120 give 37 px of travel. Zero means the name
        // fits.
        _travel = Mathf.Max(0f, _baseX + width - area.width + 2f);
        _clock = 0f;

        _hidden.Clear();
        var meshes = TextMeshesField != null ? TextMeshesField.GetValue(_tag) as List<TextMeshProUGUI> : null;

        if (meshes != null)
        {
            foreach (var mesh in meshes)
            {
                if (mesh != null && mesh.enabled)
                {
                    mesh.enabled = false;
                    _hidden.Add(mesh);
                }
            }
        }

        // Last sibling so the overlay draws above the button's own graphics.
        _overlay.transform.SetAsLastSibling();

        // Positioned once now so the first frame is already correct.
        AnimateOverlay();
    }

    private void HideOverlay()
    {
        foreach (var mesh in _hidden)
        {
            if (mesh != null)
            {
                mesh.enabled = true;
            }
        }

        _hidden.Clear();

        if (_overlay != null && _overlay.activeSelf)
        {
            _overlay.SetActive(false);
        }
    }

    private void AnimateOverlay()
    {
        if (_overlay == null || !_overlay.activeSelf || _labelRect == null)
        {
            return;
        }

        float x = _baseX;

        // Short overshoots (0.5 px or less) or a disabled setting leave the label resting at its
        // base.
        if (_travel > 0.5f && Settings.ScrollLongListNames.Value)
        {
            // The cycle pauses 0.8 s, scrolls left at 40 px/s, pauses 0.8 s, then scrolls back.
            // Travel 40 gives 1 s per scroll and a 3.6 s cycle, and at t = 1.3 the offset is 20.
            float seconds = _travel / 40f;
            float cycle = 2f * (0.8f + seconds);

            // Unscaled time keeps the scroll moving when the game's time scale changes.
            _clock += Time.unscaledDeltaTime;
            float t = _clock % cycle;

            float offset;

            if (t < 0.8f)
            {
                offset = 0f;
            }
            else if (t < 0.8f + seconds)
            {
                offset = (t - 0.8f) * 40f;
            }
            else if (t < 1.6f + seconds)
            {
                offset = _travel;
            }
            else
            {
                offset = _travel - ((t - (1.6f + seconds)) * 40f);
            }

            x = _baseX - offset;
        }

        _labelRect.anchoredPosition = new Vector2(x, _labelY);
    }

    private void OnTrashClicked()
    {
        // Rechecked at click time because settings can change while the overlay is open.
        if (_tag == null || !ListEditingOn)
        {
            return;
        }

        // Hands deletion to the game's own delete handler for this button.
        _tag.OnDelete(null);
    }

    /// <summary>
    /// Id of the add-list button, which PinningOn excludes.
    /// </summary>
    private const int AddListTagId = -10;
}
