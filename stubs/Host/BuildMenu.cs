// The host's build menu: tabs Categories, Materials, Recent and Favourites, their tags, the search
// field and the scrolling piece grid (cell 64, spacing 4, 6 columns).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class BuildMenu
    {
        public static BuildUi Make(Transform canvas)
        {
            RectTransform rt = World.Rect("BuildUi", canvas, new Vector2(600f, 300f), new Vector2(800f, 540f), typeof(BuildUi));
            var ui = rt.GetComponent<BuildUi>();
            ui.m_tabContainer = World.Rect("tabs", rt, new Vector2(0f, 500f), new Vector2(800f, 40f), typeof(TabHandler));
            ui.m_tabHandler = ui.m_tabContainer.GetComponent<TabHandler>();
            string[] tabs = { "Categories", "Materials", "Recent", "Favourites" };
            for (int i = 0; i < tabs.Length; i++)
            {
                int index = i;
                RectTransform tab = World.Rect("tab " + tabs[i], ui.m_tabContainer, new Vector2(i * 200f, 0f), new Vector2(190f, 40f), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                tab.GetComponent<Button>().onClick.AddListener(() => ui.SelectPieceList(index, false));
                ui.m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tab.GetComponent<Button>() });
            }
            ui.m_searchField = World.Rect("search", rt, new Vector2(0f, 460f), new Vector2(300f, 30f), typeof(CanvasRenderer), typeof(Image));
            ui.m_specialButtonsContainer = World.Rect("special", rt, new Vector2(310f, 460f), new Vector2(100f, 30f), typeof(CanvasRenderer), typeof(Image));
            ui.m_tagListContainer = World.Rect("tags", rt, new Vector2(0f, 0f), new Vector2(180f, 450f), typeof(CanvasRenderer), typeof(Image));
            ui.m_pieceView = World.Rect("pieces", rt, new Vector2(200f, 0f), new Vector2(600f, 450f), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            RectTransform content = World.Rect("content", ui.m_pieceView, Vector2.zero, new Vector2(600f, 450f), typeof(GridLayoutGroup));
            // Anchors and pivot sit at the top left, so the grid grows downward from the top of
            // the scroll view, and its anchoredPosition.y is the scroll offset that ShowBuild
            // prints.
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            var grid = content.GetComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(64f, 64f);
            grid.spacing = new Vector2(4f, 4f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 6;
            ui.m_pieceView.GetComponent<ScrollRect>().content = content;
            ui.m_pieceButtonsContainer = content;

            // Unity's GameObject.Find returns only active objects, so there it would give null for
            // _prefabs, which World.Build sets inactive. This line relies on the host's Find
            // returning it.
            Transform prefabs = GameObject.Find("_prefabs").transform;
            ui.m_pieceButtonPrefab = PieceButton(prefabs);
            ui.m_tagButtonPrefab = TagButton(prefabs);
            GameObject all = Object.Instantiate(ui.m_tagButtonPrefab, ui.m_tagListContainer);
            all.name = "tag All";
            ui.m_showAllTagsButton = all.GetComponent<BuildUiTagButton>();
            ui.m_showAllTagsButton.m_tagId = -1;
            ui.m_showAllTagsButton.m_displayName = "All";
            ui.m_showAllTagsButton.m_ui = ui;
            ui.m_showAllTagsButton.m_textMeshes[0].text = "All";

            ui.m_pieceLists.Add(new PieceTagList { m_showAll = true, m_tags = { "Misc", "Crafting", "Building", "Furniture" } });
            ui.m_pieceLists.Add(new PieceTagList { m_tags = { "Wood", "Stone" }, m_match = (p, tag) => p.m_material == tag });
            ui.m_pieceLists.Add(new PieceTagList { m_tags = { "Recent" }, m_match = (p, tag) => p.GetCreator() != 0 });
            var favourites = new FavoritePieceList();
            favourites.AddTag("Walls");
            favourites.m_pieces[0].AddRange(new[] { "wood_wall", "stone_wall" });
            favourites.AddTag("Floors, beams and poles of the hall");
            favourites.m_pieces[1].AddRange(new[] { "wood_floor", "wood_beam", "wood_pole" });
            ui.m_pieceLists.Add(favourites);
            ui.m_favoritePieceList = favourites;
            rt.gameObject.SetActive(false);
            return ui;
        }

        private static GameObject PieceButton(Transform prefabs)
        {
            RectTransform rt = World.Rect("piece", prefabs, Vector2.zero, new Vector2(64f, 64f), typeof(CanvasRenderer), typeof(Image), typeof(BuildUiPieceButton));
            var button = rt.GetComponent<BuildUiPieceButton>();
            RectTransform arrow = World.Rect("upgrade", rt, new Vector2(4f, 4f), new Vector2(16f, 16f), typeof(CanvasRenderer), typeof(Image));
            arrow.GetComponent<Image>().raycastTarget = false;
            RectTransform star = World.Rect("star", rt, new Vector2(44f, 44f), new Vector2(16f, 16f), typeof(CanvasRenderer), typeof(Image));
            star.GetComponent<Image>().raycastTarget = false;
            button.m_upgradeArrow = arrow.GetComponent<Image>();
            button.m_favoriteStar = star.GetComponent<Image>();
            return rt.gameObject;
        }

        private static GameObject TagButton(Transform prefabs)
        {
            RectTransform rt = World.Rect("tag", prefabs, Vector2.zero, new Vector2(160f, 30f), typeof(CanvasRenderer), typeof(Image), typeof(BuildUiTagButton));
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            var button = rt.GetComponent<BuildUiTagButton>();
            RectTransform selected = World.Rect("selected", rt, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(Image));
            selected.anchorMax = Vector2.one;
            selected.GetComponent<Image>().raycastTarget = false;
            selected.GetComponent<Image>().color = new Color(1f, 0.8f, 0.4f, 0.5f);
            selected.gameObject.SetActive(false);
            button.m_toggledOnObject = selected.gameObject;
            RectTransform text = World.Rect("text", rt, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            text.anchorMax = Vector2.one;
            var tmp = text.GetComponent<TextMeshProUGUI>();
            tmp.raycastTarget = false;
            tmp.margin = new Vector4(8f, 0f, 8f, 0f);
            button.m_textMeshes.Add(tmp);
            return rt.gameObject;
        }
    }
}
