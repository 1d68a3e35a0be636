// Stand-in for the game's items, inventories, containers and inventory screen: plain behaviour
// that keeps items in lists, lays the grids out on the screen and handles the game's own clicks.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + "," + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<string> s_dropped = new List<string>();

    /// <summary>Drops the amount of the item on the ground.</summary>
    public static void DropItem(ItemData item, int amount, Vector3 position) => s_dropped.Add(item.m_shared.m_name + " x" + amount);

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Ammo = 9, Tool = 19 }

        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public ItemType m_itemType;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_cheated;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsEquipable() => m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.OneHandedWeapon;
    }
}

public class Inventory
{
    private readonly int m_width, m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public System.Action m_onChanged;

    /// <summary>
    /// The name argument is ignored here; only the width and height are kept.
    /// </summary>
    public Inventory(string name, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public void AddItem(ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed(false, false);
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
        Changed(false, false);
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(false, false); }

    /// <summary>Tells the grids that show this inventory to show it again.</summary>
    public void Changed(bool weightChanged, bool itemsChanged) => m_onChanged?.Invoke();
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public Component m_rootObjectOverride;
    public long m_owner;
    public bool m_inUse;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, m_width, m_height);
    public bool IsOwner() => m_owner == 0 || Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID();
    public bool IsInUse() => m_inUse;

    /// <summary>Drops what the container holds on the ground, as the game does when it breaks.</summary>
    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position);
        GetInventory().RemoveAll();
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public Vector2i m_pos;
    public Vector2i Position => m_pos;
    public RectTransform GetElementRectTransform() => transform as RectTransform;
}

/// <summary>A grid of slots on the screen, 70 units a slot, that shows one inventory.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Normal, Select, Split, Move, Drop }

    public const float Slot = 70f;
    public InventoryGui m_gui;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory)
    {
        if (m_inventory != inventory)
        {
            if (m_inventory != null) m_inventory.m_onChanged -= Refresh;
            m_inventory = inventory;
            if (inventory != null) inventory.m_onChanged += Refresh;
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            if (inventory == null) return;
            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(inventory.GetWidth() * Slot, inventory.GetHeight() * Slot);
            for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("Element (" + x + "," + y + ")", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(InventoryElement));
                go.transform.SetParent(transform, false);
                var er = (RectTransform)go.transform;
                er.anchorMin = er.anchorMax = new Vector2(0f, 1f);
                er.pivot = new Vector2(0f, 1f);
                er.sizeDelta = new Vector2(Slot - 2f, Slot - 2f);
                er.anchoredPosition = new Vector2(x * Slot, -y * Slot);
                var element = go.GetComponent<InventoryElement>();
                element.m_pos = new Vector2i(x, y);
                var icon = new GameObject("icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                icon.transform.SetParent(go.transform, false);
                element.m_icon = icon.GetComponent<Image>();
                element.m_icon.raycastTarget = false;
                var amount = new GameObject("amount", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                amount.transform.SetParent(go.transform, false);
                element.m_amount = amount.GetComponent<TextMeshProUGUI>();
                element.m_amount.raycastTarget = false;
                m_elements.Add(element);
            }
        }
        Refresh();
    }

    private void Refresh()
    {
        if (m_inventory == null) return;
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item?.GetIcon();
            e.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            e.m_amount.text = item != null ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        }
    }

    private InventoryElement GetHoveredElement()
    {
        foreach (InventoryElement e in m_elements)
            if (e != null && e.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(e.GetElementRectTransform(), ZInput.pointerPosition)) return e;
        return null;
    }

    private Vector2i GetElementPos(InventoryElement element) => element.m_pos;

    /// <summary>The game's own clicks on a slot: left selects, right uses.</summary>
    private void Update()
    {
        if (m_gui == null || !InventoryGui.IsVisible()) return;
        bool left = ZInput.GetMouseButtonDown(0), right = ZInput.GetMouseButtonDown(1);
        if (!left && !right) return;
        InventoryElement element = GetHoveredElement();
        if (element == null) return;
        ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
        if (left) m_gui.OnSelectedItem(this, item, element.m_pos, Modifier.Normal);
        else m_gui.OnRightClickItem(this, item, element.m_pos);
    }
}

/// <summary>The inventory screen: the player's grid, the open container's grid and the carried stack.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_container;
    private Container m_currentContainer;
    private bool m_visible;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    public int m_craftingPanelUpdates;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;
    public Container CurrentContainer() => m_currentContainer;
    public ItemDrop.ItemData DragItem() => m_dragItem;
    public int DragAmount() => m_dragAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        m_visible = true;
        gameObject.transform.GetChild(0).gameObject.SetActive(true);
        m_playerGrid.UpdateInventory(player.GetInventory());
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.m_inUse = false;
        m_currentContainer = container;
        if (container != null) container.m_inUse = true;
        m_container.SetActive(container != null);
        m_containerGrid.UpdateInventory(container?.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.m_inUse = false;
        m_currentContainer = null;
        m_container.SetActive(false);
        gameObject.transform.GetChild(0).gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Tab) && !Chat.instance.HasFocus())
        {
            if (m_visible) Hide(); else Show(null);
            return;
        }
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape) && !UnifiedPopup.IsVisible()) { Hide(); return; }
        if (m_visible) UpdateItemDrag();
    }


    /// <summary>Keeps the drag icon on the pointer; the right button drops the carried stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemDrag()
    {
        if (m_dragGo == null) return;
        ((RectTransform)m_dragGo.transform).anchoredPosition = ZInput.pointerPosition;
        if (ZInput.GetMouseButton(1)) SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("drag_item", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        m_dragGo.transform.SetParent(transform, false);
        var rt = (RectTransform)m_dragGo.transform;
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.sizeDelta = new Vector2(InventoryGrid.Slot, InventoryGrid.Slot);
        rt.anchoredPosition = ZInput.pointerPosition;
        m_dragGo.GetComponent<Image>().sprite = item.GetIcon();
        var text = new GameObject("amount", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        text.transform.SetParent(m_dragGo.transform, false);
        text.GetComponent<TextMeshProUGUI>().text = amount.ToString();
    }

    /// <summary>The game's left click on a slot: pick up, put down, split or add onto the same item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory target = grid.GetInventory();
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, target, item.m_stack);
        }
        else if (item == m_dragItem || !m_dragInventory.ContainsItem(m_dragItem))
        {
            SetupDragItem(null, null, 1);
        }
        else if (item == null)
        {
            int amount = System.Math.Min(m_dragAmount, m_dragItem.m_stack);
            ItemDrop.ItemData part = m_dragItem.Clone();
            part.m_stack = amount;
            part.m_equipped = amount >= m_dragItem.m_stack && m_dragItem.m_equipped;
            m_dragItem.m_stack -= amount;
            if (m_dragItem.m_stack <= 0) m_dragInventory.RemoveItem(m_dragItem); else m_dragInventory.Changed(false, false);
            target.AddItem(part, pos.x, pos.y);
            SetupDragItem(null, null, 1);
        }
        else if (item.m_shared.m_name == m_dragItem.m_shared.m_name && item.m_quality == m_dragItem.m_quality)
        {
            int moved = System.Math.Min(System.Math.Min(m_dragAmount, m_dragItem.m_stack), item.m_shared.m_maxStackSize - item.m_stack);
            item.m_stack += moved;
            m_dragItem.m_stack -= moved;
            if (m_dragItem.m_stack <= 0) m_dragInventory.RemoveItem(m_dragItem);
            m_dragInventory.Changed(false, false);
            target.Changed(false, false);
            SetupDragItem(null, null, 1);
        }
        UpdateCraftingPanel(false);
    }

    /// <summary>The game's right click on a slot: use or equip the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView) => m_craftingPanelUpdates++;
}
