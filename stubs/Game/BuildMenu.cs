// Stand-in for the game's build menu: the hud, its tabs, tag lists and piece buttons, and the
// four piece lists (categories, materials, recent, favourites) with their tags.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;

    private void Awake() => instance = this;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeSelf;

    public static void HidePieceSelection()
    {
        if (IsPieceSelectionVisible()) instance.m_buildUi.gameObject.SetActive(false);
    }

    public void TogglePieceSelection()
    {
        if (IsPieceSelectionVisible()) { HidePieceSelection(); return; }
        m_buildUi.gameObject.SetActive(true);
        m_buildUi.SelectPieceList(m_buildUi.CurrentList(), false);
    }
}

public interface IPieceList
{
    void UpdateAvailableTags(PieceTable table);
    void GetAvailablePiecesWithTag(int tagId, PieceTable table, List<Piece> result);
}

/// <summary>A list whose tags pick pieces by a property; tag -1 shows all.</summary>
public class PieceTagList : IPieceList
{
    public List<string> m_tags = new List<string>();
    public bool m_showAll;
    public System.Func<Piece, string, bool> m_match = (p, tag) => p.m_category == tag;
    protected readonly List<string> m_availableTags = new List<string>();

    public virtual void UpdateAvailableTags(PieceTable table)
    {
        m_availableTags.Clear();
        m_availableTags.AddRange(m_tags);
    }

    public virtual void GetAvailablePiecesWithTag(int tagId, PieceTable table, List<Piece> result)
    {
        foreach (Piece p in table.m_availablePieces)
            if (tagId == -1 || tagId >= 0 && tagId < m_tags.Count && m_match(p, m_tags[tagId])) result.Add(p);
    }
}

/// <summary>The player's own lists of pieces, by name.</summary>
public class FavoritePieceList : PieceTagList
{
    public const int AddListTag = -10;
    public List<List<string>> m_pieces = new List<List<string>>();

    public FavoritePieceList() { m_match = (p, tag) => m_pieces[m_tags.IndexOf(tag)].Contains(p.name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ValidateTagName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 20 && !name.Contains("$");

    public void AddTag(string name)
    {
        m_tags.Add(name);
        m_pieces.Add(new List<string>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveTag(int index)
    {
        m_tags.RemoveAt(index);
        m_pieces.RemoveAt(index);
    }
}

public class TabHandler : MonoBehaviour
{
    public class Tab
    {
        public Button m_button;
    }

    public List<Tab> m_tabs = new List<Tab>();
    private int m_activeTab;

    public int GetActiveTab() => m_activeTab;
    public void SetActiveTab(int index) => m_activeTab = index;
}

public class BuildUiTagButton : MonoBehaviour, IPointerClickHandler
{
    public int m_tagId;
    public string m_displayName;
    public bool m_canDeleteTag;
    public List<TextMeshProUGUI> m_textMeshes = new List<TextMeshProUGUI>();
    public GameObject m_toggledOnObject;
    public BuildUi m_ui;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>Left click selects the tag (the add-list button asks for a name); middle click deletes a custom list.</summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Middle) { if (m_canDeleteTag) OnDelete(eventData); return; }
        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (m_tagId == FavoritePieceList.AddListTag) m_ui.AskForNewList();
        else m_ui.OnSelectTag(m_tagId);
    }

    public void OnDelete(PointerEventData eventData)
    {
        int index = m_tagId;
        UnifiedPopup.Push(new YesNoPopup("$remove_list_title", "remove this list?", () =>
        {
            UnifiedPopup.Pop();
            m_ui.m_favoritePieceList.RemoveTag(index);
            m_ui.RefreshFavorites();
            m_ui.SelectPieceList(m_ui.CurrentList(), true);
        }, UnifiedPopup.Pop, true, false));
    }
}

public class BuildUiPieceButton : MonoBehaviour, IPointerClickHandler
{
    public Piece Piece { get; set; }
    public Image m_upgradeArrow;
    public Image m_favoriteStar;
    public BuildUi m_ui;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && Player.m_localPlayer.SetSelectedPiece(Piece)) m_ui.UpdatePieceSelection(Piece);
    }
}

/// <summary>The build menu: tabs across the top, the tag list, the search field and the piece grid.</summary>
public class BuildUi : MonoBehaviour
{
    public RectTransform m_tabContainer;
    public RectTransform m_tagListContainer;
    public RectTransform m_pieceView;
    public RectTransform m_searchField;
    public RectTransform m_specialButtonsContainer;
    public RectTransform m_pieceButtonsContainer;
    public GameObject m_pieceButtonPrefab;
    public GameObject m_tagButtonPrefab;
    public TabHandler m_tabHandler;
    public BuildUiTagButton m_showAllTagsButton;
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public List<IPieceList> m_pieceLists = new List<IPieceList>();
    public FavoritePieceList m_favoritePieceList;
    private int m_currentTagId = -1;
    private int m_currentPieceList;
    public string m_selectedPiece;
    public int m_navigationUpdates;

    public int CurrentList() => m_currentPieceList;
    public int CurrentTag() => m_currentTagId;

    public void SelectPieceList(int index, bool keepTag)
    {
        m_currentPieceList = index;
        m_tabHandler.SetActiveTab(index);
        var list = (PieceTagList)m_pieceLists[index];
        if (!keepTag || m_currentTagId >= list.m_tags.Count || (m_currentTagId == -1 && !list.m_showAll))
            m_currentTagId = list.m_showAll ? -1 : list.m_tags.Count > 0 ? 0 : -1;
        RefreshFavorites();
    }

    /// <summary>Makes the tag buttons of the current list again.</summary>
    public void RefreshFavorites()
    {
        foreach (BuildUiTagButton b in m_tagButtons) Destroy(b.gameObject);
        m_tagButtons.Clear();
        var list = (PieceTagList)m_pieceLists[m_currentPieceList];
        m_showAllTagsButton.gameObject.SetActive(list.m_showAll);
        m_showAllTagsButton.m_toggledOnObject.SetActive(m_currentTagId == -1);
        for (int i = 0; i < list.m_tags.Count; i++) AddTagButton(i, list.m_tags[i], list == m_favoritePieceList);
        if (list == m_favoritePieceList) AddTagButton(FavoritePieceList.AddListTag, "+", false);
        UpdatePieceButtons();
    }

    private void AddTagButton(int id, string label, bool custom)
    {
        GameObject go = Instantiate(m_tagButtonPrefab, m_tagListContainer);
        go.name = "tag " + label;
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = new Vector2(0f, -32f * (m_tagButtons.Count + (m_showAllTagsButton.gameObject.activeSelf ? 1 : 0)));
        var button = go.GetComponent<BuildUiTagButton>();
        button.m_tagId = id;
        button.m_displayName = label;
        button.m_canDeleteTag = custom;
        button.m_ui = this;
        button.m_textMeshes[0].text = label;
        button.m_toggledOnObject.SetActive(id == m_currentTagId);
        m_tagButtons.Add(button);
    }

    public void OnSelectTag(int tagId)
    {
        m_currentTagId = tagId;
        m_showAllTagsButton.m_toggledOnObject.SetActive(tagId == -1);
        foreach (BuildUiTagButton b in m_tagButtons) b.m_toggledOnObject.SetActive(b.m_tagId == tagId);
        UpdatePieceButtons();
    }

    public void UpdatePieceSelection(Piece piece) => m_selectedPiece = piece != null ? piece.name : null;

    /// <summary>Makes a button for each piece of the current list and tag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceButtons()
    {
        foreach (BuildUiPieceButton b in m_pieceButtons) DestroyImmediate(b.gameObject);
        m_pieceButtons.Clear();
        PieceTable table = Player.m_localPlayer.GetBuildTool();
        if (table == null) return;
        IPieceList list = m_pieceLists[m_currentPieceList];
        var pieces = new List<Piece>();
        list.UpdateAvailableTags(table);
        list.GetAvailablePiecesWithTag(m_currentTagId, table, pieces);
        foreach (Piece piece in pieces)
        {
            GameObject go = Instantiate(m_pieceButtonPrefab, m_pieceButtonsContainer);
            go.name = "piece " + piece.name;
            var button = go.GetComponent<BuildUiPieceButton>();
            button.Piece = piece;
            button.m_ui = this;
            m_pieceButtons.Add(button);
        }
        Piece selected = Player.m_localPlayer.GetSelectedPiece();
        UpdatePieceSelection(selected);
        ConfigureButtonNavigation();
    }

    private void ConfigureButtonNavigation() => m_navigationUpdates++;

    /// <summary>The add-list button asks for the new list's name.</summary>
    public void AskForNewList()
    {
        UnifiedPopup.Push(new TextEntryPopup("$add_list_title", "$add_list_text", "", UnifiedPopup.Pop, FavoritePieceList.ValidateTagName, name =>
        {
            if (!FavoritePieceList.ValidateTagName(name)) return;
            UnifiedPopup.Pop();
            m_favoritePieceList.AddTag(name.Trim());
            RefreshFavorites();
        }, true));
    }
}
