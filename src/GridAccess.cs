/*
 * Finds which inventory slot or item lies under the mouse or a given screen point. It reads
 * InventoryGrid's private element list and inventory through cached FieldInfos. Each lookup walks
 * the elements, skips null or inactive ones, and tests the screen point against each element's
 * rect using the camera its root canvas needs. The first hit decides the answer. ItemUnderMouse
 * then searches the inventory's item list for that slot's grid position. When debug logging is on,
 * a miss logs why.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Quariza.Fixedheim
{
    // Reads InventoryGrid's element list and inventory by reflection. Elements are hit-tested
    // against the mouse and mapped to items by grid position rather than by index.
    internal static class GridAccess
    {
        /// <summary>
        /// AccessTools.Field gives null when a field is gone; every accessor below checks this and
        /// returns null.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo InventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        /// <summary>
        /// Makes Verify log at most once per session.
        /// </summary>
        private static bool _reported;

        public static void Verify()
        {
            if (_reported) return;
            _reported = true;

            // If both fields are missing, this becomes " InventoryGrid.m_elements
            // InventoryGrid.m_inventory".
            string missing = "";
            if (ElementsField == null) missing += " InventoryGrid.m_elements";
            if (InventoryField == null) missing += " InventoryGrid.m_inventory";
            if (missing.Length > 0)
                Plugin.Log.LogError("This game version no longer has:" + missing + ". Mouse Stacks' drag-to-distribute will not work until the mod is updated.");
        }

        /// <summary>
        /// FindObjectsByType skips inactive objects by default, so only active grids are returned,
        /// in no particular order.
        /// </summary>
        public static IEnumerable<InventoryGrid> AllOpenGrids()
        {
            return Object.FindObjectsByType<InventoryGrid>(FindObjectsSortMode.None);
        }

        public static List<InventoryElement> Elements(InventoryGrid grid)
        {
            if (ElementsField == null || grid == null) return null;
            // A value of another type yields null rather than an exception.
            return ElementsField.GetValue(grid) as List<InventoryElement>;
        }

        public static Inventory Inventory(InventoryGrid grid)
        {
            if (InventoryField == null || grid == null) return null;
            return InventoryField.GetValue(grid) as Inventory;
        }

        /// <summary>
        /// Returns the item in the first element hit under the mouse. If that slot is empty, it
        /// returns null without checking later elements. For example, a hit on slot (3,1) returns
        /// the item whose m_gridPos is (3,1).
        /// </summary>
        public static ItemDrop.ItemData ItemUnderMouse(InventoryGrid grid)
        {
            List<InventoryElement> elements = Elements(grid);
            Inventory inv = Inventory(grid);
            if (elements == null || inv == null)
            {
                // DebugLogging is checked for null as well, since the setting may not be bound
                // yet.
                if (Settings.DebugLogging != null && Settings.DebugLogging.Value)
                    Plugin.Debug("    '" + grid.name + "' (id " + grid.GetInstanceID()
                        + "): elements=" + (elements == null ? "NULL" : elements.Count.ToString())
                        + " inventory=" + (inv == null ? "NULL" : "ok(" + inv.GetWidth() + "x" + inv.GetHeight() + ")"));
                return null;
            }

            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement el = elements[i];
                if (el == null) continue;
                RectTransform rt = el.GetElementRectTransform();
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, CanvasCamera(rt))) continue;

                Vector2i p = el.Position;
                List<ItemDrop.ItemData> items = Reflect.Items(inv);
                if (items == null)
                {
                    if (Settings.DebugLogging != null && Settings.DebugLogging.Value)
                        Plugin.Debug("    rect hit at (" + p.x + "," + p.y + ") but Reflect.Items(inventory) returned NULL.");
                    // With no item list there is nothing to match, so the hit counts as a miss.
                    return null;
                }
                foreach (ItemDrop.ItemData item in items)
                {
                    if (item.m_gridPos.x == p.x && item.m_gridPos.y == p.y) return item;
                }
                if (Settings.DebugLogging != null && Settings.DebugLogging.Value)
                {
                    string got = "";
                    foreach (ItemDrop.ItemData item in items)
                        got += item.m_shared.m_name + "@(" + item.m_gridPos.x + "," + item.m_gridPos.y + ") ";
                    Plugin.Debug("    rect hit at (" + p.x + "," + p.y + ") but no item matched. "
                        + items.Count + " item(s): " + got);
                }
                // The search ends at the first element hit even when no item matched.
                return null;
            }

            if (Settings.DebugLogging != null && Settings.DebugLogging.Value) DebugDescribeMiss(grid, elements);
            return null;
        }

        /// <summary>
        /// Unlike the mouse lookups, this takes any screen point, needs the grid active and
        /// enabled, and does not need the inventory. On false, pos stays (-1,-1).
        /// </summary>
        public static bool ElementAt(InventoryGrid grid, Vector2 screenPoint, out Vector2i pos)
        {
            pos = new Vector2i(-1, -1);
            if (grid == null || !grid.isActiveAndEnabled) return false;
            List<InventoryElement> elements = Elements(grid);
            if (elements == null) return false;
            RectTransform gridRt = grid.transform as RectTransform;
            // Rejects points outside the whole grid before testing each slot. This check is
            // skipped if the grid has no RectTransform.
            if (gridRt != null && !RectTransformUtility.RectangleContainsScreenPoint(gridRt, screenPoint, CanvasCamera(gridRt))) return false;
            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement el = elements[i];
                if (el == null) continue;
                RectTransform rt = el.GetElementRectTransform();
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, CanvasCamera(rt))) continue;
                pos = el.Position;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives slot coordinates even for empty slots. On false, x and y are 0, which is also a
        /// real slot, so callers must check the return value.
        /// </summary>
        public static bool SlotUnderMouse(InventoryGrid grid, out int x, out int y)
        {
            x = 0;
            y = 0;
            List<InventoryElement> elements = Elements(grid);
            Inventory inv = Inventory(grid);
            if (elements == null || inv == null)
            {
                if (Settings.DebugLogging != null && Settings.DebugLogging.Value)
                    Plugin.Debug("    '" + grid.name + "' (id " + grid.GetInstanceID()
                        + "): elements=" + (elements == null ? "NULL" : elements.Count.ToString())
                        + " inventory=" + (inv == null ? "NULL" : "ok(" + inv.GetWidth() + "x" + inv.GetHeight() + ")"));
                return false;
            }

            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement el = elements[i];
                if (el == null) continue;
                RectTransform rt = el.GetElementRectTransform();
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, CanvasCamera(rt))) continue;
                Vector2i p = el.Position;
                x = p.x;
                y = p.y;
                return true;
            }

            if (Settings.DebugLogging != null && Settings.DebugLogging.Value) DebugDescribeMiss(grid, elements);
            return false;
        }

        /// <summary>
        /// Logs how many slots are active and the screen rect of the first active one, so a wrong
        /// camera or canvas mode shows up when compared with the mouse position.
        /// </summary>
        private static void DebugDescribeMiss(InventoryGrid grid, List<InventoryElement> elements)
        {
            // First active element rect anywhere in the list, for reference.
            int activeCount = 0;
            RectTransform sample = null;
            foreach (InventoryElement el in elements)
            {
                if (el == null) continue;
                RectTransform rt = el.GetElementRectTransform();
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                activeCount++;
                if (sample == null) sample = rt;
            }

            // When no slot is active, there is nothing to sample, so only the count is logged.
            if (sample == null)
            {
                Plugin.Debug("    miss on '" + grid.name + "': 0 of " + elements.Count + " slot elements are active - nothing to hit-test against.");
                return;
            }

            Camera cam = CanvasCamera(sample);
            Vector3[] wc = new Vector3[4];
            sample.GetWorldCorners(wc);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so corners
            // 0 and 2 are the rect's opposite corners.
            Vector2 sMin = RectTransformUtility.WorldToScreenPoint(cam, wc[0]);
            Vector2 sMax = RectTransformUtility.WorldToScreenPoint(cam, wc[2]);

            Canvas gridCanvas = sample.GetComponentInParent<Canvas>();
            // The root canvas sets the render mode, so it is preferred, falling back to the
            // nearest canvas.
            Canvas rootCanvas = gridCanvas != null ? (gridCanvas.rootCanvas != null ? gridCanvas.rootCanvas : gridCanvas) : null;
            Plugin.Debug("    miss on '" + grid.name + "': " + activeCount + " of " + elements.Count
                + " slots active, mouse=" + Input.mousePosition
                + ", sample slot screen rect=" + sMin + ".." + sMax
                + ", canvas renderMode=" + (rootCanvas == null ? "no canvas found" : rootCanvas.renderMode.ToString())
                + ", resolved camera=" + (cam == null ? "null" : cam.name));
        }

        // null means ScreenSpaceOverlay (RectTransformUtility's null camera is correct for that).
        private static Camera CanvasCamera(RectTransform rect)
        {
            // For camera-space and world-space canvases, this returns the root canvas's
            // worldCamera, which may itself be null. With no canvas at all, it is treated as an
            // overlay.
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            Canvas rootCanvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            if (rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) return rootCanvas.worldCamera;
            return null;
        }
    }
}
