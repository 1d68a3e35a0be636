// Stand-in for the game's player, input, camera and small global services: the game's own
// controls (hotbar, interact, place mode clicks and wheel, chat) run here as the game runs them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
    }

    /// <summary>Equips or unequips a tool or weapon; eats food.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.IsEquipable()) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (--item.m_stack <= 0) inventory.RemoveItem(item); else inventory.Changed(false, false);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f;
    private int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    private int m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    private Dictionary<Material, float> m_ghostRippleDistance = new Dictionary<Material, float>();
    private GameObject m_placementGhost;
    private int m_placeRotation;
    private Piece m_hoveringPiece;
    private readonly Dictionary<PieceTable, int> m_selected = new Dictionary<PieceTable, int>();

    private void Awake() => m_localPlayer = this;

    /// <summary>
    /// Every player gets the same fixed id of 1 here, not an id of its own.
    /// </summary>
    public long GetPlayerID() => 1L;
    /// <summary>
    /// Always false in this stub.
    /// </summary>
    public bool IsTeleporting() => false;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public GameObject GetPlacementGhost() => m_placementGhost;
    public float GetGhostRotation() => m_placeRotation * 22.5f;

    public PieceTable GetBuildTool() => m_rightItem?.m_shared.m_buildPieces;
    public bool InPlaceMode() => GetBuildTool() != null;

    public Piece GetSelectedPiece()
    {
        PieceTable table = GetBuildTool();
        if (table == null || table.m_pieces.Count == 0) return null;
        m_selected.TryGetValue(table, out int index);
        return table.m_pieces[index].GetComponent<Piece>();
    }

    public void GetBuildSelection(out Piece go, out Vector2i id, out int total, out int category, out bool useCategory)
    {
        go = GetSelectedPiece();
        PieceTable table = GetBuildTool();
        id = new Vector2i(table != null && go != null ? table.m_pieces.IndexOf(go.gameObject) : 0, 0);
        total = table != null ? table.m_pieces.Count : 0;
        // Every piece gets category 0, and useCategory is always false.
        category = 0;
        useCategory = false;
    }

    /// <summary>Selects the piece when the build table in hand has it.</summary>
    public bool SetSelectedPiece(Piece piece)
    {
        PieceTable table = GetBuildTool();
        if (table == null || piece == null) return false;
        int index = table.m_pieces.FindIndex(p => p != null && p.name == piece.gameObject.name);
        if (index < 0) return false;
        m_selected[table] = index;
        SetupPlacementGhost();
        return true;
    }

    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        Piece piece = GetSelectedPiece();
        if (piece == null || piece.m_repairPiece || piece.m_removePiece) return;
        m_placementGhost = Instantiate(piece.gameObject);
        m_placementGhost.name = piece.name;
        foreach (Behaviour b in m_placementGhost.GetComponentsInChildren<Behaviour>(true)) if (b is Piece || b is WearNTear) b.enabled = false;
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.gameObject.layer = LayerMask.NameToLayer("ghost");
    }

    private void UpdatePlacementGhost()
    {
        if (m_placementGhost == null) return;
        Transform cam = GameCamera.instance.transform;
        m_placementGhost.transform.position = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, m_maxPlaceDistance, m_placeRayMask)
            ? hit.point : cam.position + cam.forward * 4f;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, GetGhostRotation(), 0f);
    }

    /// <summary>
    /// amount and icon are ignored; only the type and the text reach MessageHud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance.ShowMessage(type, msg);

    /// <summary>The game's controls, a frame at a time.</summary>
    private void Update()
    {
        if (UnifiedPopup.AnsweredThisFrame()) return;
        if (ZInput.GetKeyDown(KeyCode.Return)) { Chat.instance.m_focus = !Chat.instance.m_focus; return; }
        if (Chat.instance.HasFocus() || UnifiedPopup.IsVisible()) return;
        bool inventory = InventoryGui.IsVisible();
        if (!inventory && ZInput.GetKeyDown(KeyCode.E)) Interact();
        for (int i = 0; i < 8; i++)
            if (!inventory && ZInput.GetKeyDown(KeyCode.Alpha1 + i)) UseHotbarItem(i);
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
            if (Hud.IsPieceSelectionVisible()) Hud.HidePieceSelection();
            return;
        }
        if (inventory) { if (ZInput.GetMouseButtonDown(2) && !PointerOverUi()) RemovePiece(); return; }
        if (m_placementGhost == null && GetSelectedPiece() != null) SetupPlacementGhost();
        UpdateWearNTearHover();
        if (ZInput.GetMouseButtonDown(1)) { Hud.instance.TogglePieceSelection(); return; }
        if (Hud.IsPieceSelectionVisible())
        {
            if (ZInput.GetKeyDown(KeyCode.Escape)) Hud.HidePieceSelection();
            return;
        }
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f) m_placeRotation += wheel > 0f ? 1 : -1;
        UpdatePlacementGhost();
        Piece selected = GetSelectedPiece();
        if (ZInput.GetMouseButtonDown(0) && selected != null)
        {
            if (selected.m_repairPiece) Repair(m_rightItem, selected);
            else if (m_placementGhost != null) PlacePiece(selected, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        }
        if (ZInput.GetMouseButtonDown(2)) RemovePiece();
    }

    /// <summary>Whether the pointer is over a raycast-target graphic; a middle click anywhere else
    /// still reaches the world while the inventory shows.</summary>
    private static bool PointerOverUi()
    {
        var hits = new List<UnityEngine.EventSystems.RaycastResult>();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(new UnityEngine.EventSystems.PointerEventData(null) { position = ZInput.pointerPosition }, hits);
        return hits.Count > 0;
    }

    private GameObject Aimed(float range)
    {
        Transform cam = GameCamera.instance.transform;
        return Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, range, ~LayerMask.GetMask("ghost"), QueryTriggerInteraction.Ignore) ? hit.collider.gameObject : null;
    }

    private void Interact()
    {
        GameObject aimed = Aimed(m_maxPlaceDistance);
        Container container = aimed != null ? aimed.GetComponentInParent<Container>() ?? aimed.GetComponentInParent<Piece>()?.GetComponentInChildren<Container>() : null;
        if (container != null) InventoryGui.instance.Show(container);
    }

    private void UseHotbarItem(int slot)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(slot, 0);
        if (item == null) return;
        GameObject aimed = Aimed(m_maxPlaceDistance);
        ItemStand stand = aimed != null ? aimed.GetComponentInParent<ItemStand>() : null;
        ArmorStand armor = aimed != null ? aimed.GetComponentInParent<ArmorStand>() : null;
        if (stand != null && stand.UseItem(this, item)) return;
        if (armor != null && armor.UseItem(this, item)) return;
        if (item.IsEquipable() && item.m_equipped && stand == null && armor == null) UnequipItem(item);
        else if (item.IsEquipable()) EquipItem(item);
        else UseItem(m_inventory, item);
    }

    /// <summary>The piece under the crosshair that the hammer would repair.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_removeRayMask) ||
            Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece != null && piece.GetComponent<WearNTear>() != null) m_hoveringPiece = piece;
    }

    /// <summary>Builds the piece where the ghost stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.name = piece.name;
        Piece placed = go.GetComponent<Piece>();
        placed.m_placeEffect.Create(pos, rot, go.transform);
        WearNTear wear = go.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
        TerrainOp op = go.GetComponent<TerrainOp>();
        if (op != null) op.OnPlaced();
        placed.SetCreator(GetPlayerID());
        return true;
    }

    /// <summary>Repairs the hovered piece with the repair tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = m_hoveringPiece;
        if (piece == null) return;
        if (!PrivateArea.CheckAccess(piece.transform.position)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return; }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear == null || !wear.Repair()) return;
        repairPiece.m_placeEffect.Create(piece.transform.position, Quaternion.identity);
        Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_repaired " + piece.m_name));
    }

    /// <summary>Deconstructs the piece under the crosshair: its resources come back, what it holds
    /// drops, and its destroyed effect plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_removeRayMask) ||
            Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null) return false;
        if (!piece.m_canBeRemoved) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        if (!PrivateArea.CheckAccess(piece.transform.position)) { Message(MessageHud.MessageType.Center, "$msg_privatezone"); return false; }
        foreach (Piece.Requirement req in piece.m_resources)
            GameWorld.GiveItem(m_inventory, req.m_item, req.m_amount);
        foreach (Container container in piece.GetComponentsInChildren<Container>()) container.DropAllItems();
        WearNTear wear = piece.GetComponent<WearNTear>();
        (wear != null ? wear.m_destroyedEffect : piece.m_placeEffect).Create(piece.transform.position, Quaternion.identity);
        Message(MessageHud.MessageType.TopLeft, "Removed " + Localization.instance.Localize(piece.m_name));
        Destroy(piece.gameObject);
        return true;
    }
}

public static class ZInput
{
    public static Vector2 pointerPosition => Input.mousePosition;
    /// <summary>
    /// Input is fixed in this stub: the mouse always counts as active and touch never does,
    /// whatever device is in use.
    /// </summary>
    public static bool IsMouseActive() => true;
    public static bool IsTouchActive() => false;
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public float m_snowDamage = 2f;
    /// <summary>The weather over the world: clear, rain, ash, lava or snow.</summary>
    public string m_weather = "clear";
    private void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Nothing is drawn on the HUD. The text is localized, prefixed with its type and handed to
    /// GameWorld.Print.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => GameWorld.Print("[hud " + type + "] " + Localization.instance.Localize(text));
}

/// <summary>Turns $tokens into display names.</summary>
public class Localization
{
    /// <summary>
    /// The word table starts empty, so $tokens stay as written until m_words is filled. Only whole
    /// space-separated words that start with $ are replaced.
    /// </summary>
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string Localize(string text) =>
        string.Join(" ", (text ?? "").Split(' ').Select(w => w.StartsWith("$") && m_words.TryGetValue(w.Substring(1), out string d) ? d : w));
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

/// <summary>
/// These three always report hidden in this stub.
/// </summary>
public class Console : MonoBehaviour { public static bool IsVisible() => false; }
public class TextInput : MonoBehaviour { public static bool IsVisible() => false; }
public class Menu : MonoBehaviour { public static bool IsVisible() => false; }
