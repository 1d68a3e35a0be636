/*
 * Adds mouse gestures to the inventory screen: the wheel changes the carried amount or starts
 * carrying one item, modifier+right-click takes one item, middle-click takes half a stack, and
 * modifier+left-drag spreads the carried stack evenly over empty cells. Private InventoryGui and
 * InventoryGrid members are reached by reflection and checked once through Resolved, which
 * switches everything off if any is missing. A live distribution is held in shared static state
 * (_distributingItem, _distributingInventory, Slots), with highlights and count previews built on
 * the touched cells and faded out through the Fades list. Each frame UpdateGestures runs before
 * the stock update and UpdateVisuals after it. On release, FinishDistribution places each share by
 * setting the carried amount and invoking the game's own slot-click handler, holding back crafting
 * panel refreshes until the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Quariza.Fixedheim;

internal static class MouseStacks
{
  /// <summary>
  /// These accessors are built when the class is first used. GuiField turns a lookup failure into
  /// null rather than an exception, and Resolved then reports the missing field.
  /// </summary>
  private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItemRef = GuiField<ItemDrop.ItemData>("m_dragItem");
  private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventoryRef = GuiField<Inventory>("m_dragInventory");
  private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmountRef = GuiField<int>("m_dragAmount");
  private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGoRef = GuiField<GameObject>("m_dragGo");

  /// <summary>
  /// AccessTools.Method gives null for a missing method. UpdateCraftingPanelMethod is not part of
  /// the Resolved check, so RunHeldCraftingRefresh tests it for null itself.
  /// </summary>
  private static readonly MethodInfo SetupDragItemMethod = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
  private static readonly MethodInfo OnSelectedItemMethod = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
  private static readonly MethodInfo GetHoveredElementMethod = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
  private static readonly MethodInfo GetElementPosMethod = AccessTools.Method(typeof(InventoryGrid), "GetElementPos");
  private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
  private static readonly MethodInfo UpdateCraftingPanelMethod = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
  /// <summary>
  /// This is a reused raycast buffer, cleared before each HoveredGrid call so nothing is allocated
  /// per frame.
  /// </summary>
  private static readonly List<RaycastResult> Hits = new();
  /// <summary>
  /// These are the empty cells touched during a distribution drag, in the order they were reached.
  /// That order decides which cells receive the remainder in Share.
  /// </summary>
  private static readonly List<Slot> Slots = new();
  /// <summary>
  /// These are released highlights still fading out. TickFades advances them and removes each one
  /// when its alpha reaches zero or its image has been destroyed.
  /// </summary>
  private static readonly List<Fade> Fades = new();
  private const float HighlightFadeSeconds = 0.15f;
  /// <summary>
  /// A non-null value means a distribution drag is live. The wheel, right-click, slot clicks and
  /// the frame hook all check it.
  /// </summary>
  private static ItemDrop.ItemData _distributingItem;
  private static Inventory _distributingInventory;
  /// <summary>
  /// This is the pointer position from the previous TrackSlots call. When _hasLastPointer is false,
  /// sampling starts at the current position instead.
  /// </summary>
  private static Vector2 _lastPointer;
  private static bool _hasLastPointer;
  /// <summary>
  /// These are frame stamps. -1 matches no frame, and a stamp equal to Time.frameCount means that
  /// input was already handled this frame.
  /// </summary>
  private static int _wheelFrame = -1;
  private static int _consumedFrame = -1;
  private static int _rightFrame = -1;
  // True while the distribution is committed through OnSelectedItem. Crafting panel
  // refreshes are held back for that brief moment and run once at the end.
  private static bool _committing;
  /// <summary>
  /// This counts the refreshes held back during a commit. Any nonzero count triggers exactly one
  /// refresh afterwards.
  /// </summary>
  private static int _craftingRefreshSkipped;

  // Resolved once on first use: every piece of the game this system depends on (the four
  // InventoryGui drag fields, the two drag methods, the InventoryGrid hover helpers and the
  // grid's m_elements list). If any of them is gone in a future game update we log one clear
  // error and switch the feature off, instead of throwing a NullReferenceException every
  // frame from the inventory Update.
  private static int _resolvedState; // 0 = not checked yet, 1 = ok, 2 = something is missing

  /// <summary>
  /// On failure this returns null instead of throwing, so a renamed field cannot break the static
  /// initializer.
  /// </summary>
  private static AccessTools.FieldRef<InventoryGui, T> GuiField<T>(string name)
  {
    try { return AccessTools.FieldRefAccess<InventoryGui, T>(name); }
    catch (Exception) { return null; }
  }

  /// <summary>
  /// The check runs on first access only. The result is cached in _resolvedState, so the error is
  /// logged once.
  /// </summary>
  private static bool Resolved
  {
    get
    {
      if (_resolvedState == 0)
      {
        bool ok = DragItemRef != null && DragInventoryRef != null && DragAmountRef != null && DragGoRef != null
                  && SetupDragItemMethod != null && OnSelectedItemMethod != null && GetHoveredElementMethod != null
                  && GetElementPosMethod != null && ElementsField != null;
        _resolvedState = ok ? 1 : 2;
        if (!ok)
        {
          Plugin.Log.LogError("Mouse Stacks: this game version no longer has something it needs (InventoryGui drag fields / InventoryGrid hover helpers). Mouse Stacks is switched off until the mod is updated.");
        }
      }
      return _resolvedState == 1;
    }
  }

  /// <summary>
  /// Every gesture needs both the feature setting and a successful resolve.
  /// </summary>
  private static bool On => Features.StacksOn && Resolved;

  /// <summary>
  /// This drops a live distribution at once, without fading, and clears all frame stamps so the
  /// next input is not mistaken for one already handled.
  /// </summary>
  public static void OnSettingChanged()
  {
    CancelDistribution(false);
    _wheelFrame = _consumedFrame = _rightFrame = -1;
  }

  private static bool SingleItemModifierHeld() => KeyUtil.Held(Settings.SingleItemModifier.Value);

  private static bool DistributeModifierHeld() => KeyUtil.Held(Settings.DistributeModifier.Value);

  // Any held modifier leaves the wheel and middle click to stock behavior.
  private static bool Modified() => KeyUtil.AnyModifierHeldExcept(KeyCode.None);

  /// <summary>
  /// Plain gestures (wheel, middle-click) require that no modifier is held at all.
  /// </summary>
  private static bool Ready(InventoryGui gui) => On && gui != null && InventoryGui.IsVisible()
                                                 && Player.m_localPlayer != null && ZInput.IsMouseActive()
                                                 && !ZInput.IsTouchActive() && !Modified();

  /// <summary>
  /// This requires the single-item modifier to be held, with AnyModifierHeldExcept reporting
  /// nothing besides it.
  /// </summary>
  private static bool ReadyForSingle(InventoryGui gui) => On && gui != null && InventoryGui.IsVisible()
                                                          && Player.m_localPlayer != null && ZInput.IsMouseActive()
                                                          && !ZInput.IsTouchActive() && SingleItemModifierHeld()
                                                          && !KeyUtil.AnyModifierHeldExcept(Settings.SingleItemModifier.Value);

  /// <summary>
  /// This has the same shape as ReadyForSingle, but for the distribute modifier.
  /// </summary>
  private static bool ReadyToDistribute(InventoryGui gui) => On && gui != null && InventoryGui.IsVisible()
                                                             && Player.m_localPlayer != null && ZInput.IsMouseActive()
                                                             && !ZInput.IsTouchActive() && DistributeModifierHeld()
                                                             && !KeyUtil.AnyModifierHeldExcept(Settings.DistributeModifier.Value);

  /// <summary>
  /// A null item or null shared data yields false, so callers can pass a HoveredItem result
  /// straight in.
  /// </summary>
  private static bool Stackable(ItemDrop.ItemData item) => item != null && item.m_shared != null
                                                            && item.m_shared.m_maxStackSize > 1 && item.m_stack > 0;

  // InventoryGui's drag fields, behind resolved accessors so the rest of this file stays
  // readable and so a renamed field fails in one place.
  private static ItemDrop.ItemData DragItem(InventoryGui gui) => DragItemRef(gui);
  private static Inventory DragInventory(InventoryGui gui) => DragInventoryRef(gui);
  private static int DragAmount(InventoryGui gui) => DragAmountRef(gui);

  /// <summary>
  /// SetupDragItem is invoked by reflection. The code passes (null, null, 0) to clear the carried
  /// selection.
  /// </summary>
  private static void Select(InventoryGui gui, ItemDrop.ItemData item, Inventory inventory, int amount)
    => SetupDragItemMethod.Invoke(gui, [item, inventory, amount]);

  /// <summary>
  /// While a commit is running, this counts the request and returns true. At any other time it
  /// returns false.
  /// </summary>
  public static bool HoldCraftingRefresh()
  {
    if (!_committing) return false;
    _craftingRefreshSkipped++;
    return true;
  }

  /// <summary>
  /// The counter is reset before the refresh runs, so one refresh, called with false, covers every
  /// request held during the commit.
  /// </summary>
  private static void RunHeldCraftingRefresh(InventoryGui gui)
  {
    if (_craftingRefreshSkipped == 0) return;
    _craftingRefreshSkipped = 0;
    if (gui != null && UpdateCraftingPanelMethod != null) UpdateCraftingPanelMethod.Invoke(gui, [false]);
  }

  /// <summary>
  /// The first total % count cells get one extra item. For example, a total of 10 over 3 cells
  /// gives 4, 3 and 3, which sums back to 10. count must be positive, which both callers guarantee.
  /// </summary>
  private static int Share(int total, int count, int index)
    => total / count + (index < total % count ? 1 : 0);

  /// <summary>
  /// A stack of 7 gives 3. A stack of 1 gives 1, so half never rounds down to nothing.
  /// </summary>
  private static int Half(int stack) => Math.Max(1, stack / 2);

  /// <summary>
  /// The current amount is clamped to 0..max first. The delta is then added in long so it cannot
  /// overflow, and the result is clamped again. For example, current 5 with max 5 and delta +1
  /// stays 5, and current 1 with delta -1 gives 0.
  /// </summary>
  private static int AdjustedAmount(int current, int max, int delta)
  {
    current = Math.Max(0, Math.Min(current, max));
    return (int)Math.Max(0L, Math.Min((long)current + delta, max));
  }

  /// <summary>
  /// This raycasts the UI at the pointer. The first hit that is not part of the drag ghost decides
  /// the result, which is that hit's parent grid or null.
  /// </summary>
  private static InventoryGrid HoveredGrid()
  {
    EventSystem system = EventSystem.current;
    if (system == null) return null;
    PointerEventData data = new(system) { position = ZInput.pointerPosition };
    Hits.Clear();
    system.RaycastAll(data, Hits);
    // The ghost is read from the shared InventoryGui instance, so hits on the carried icon do not
    // hide the grid beneath it.
    GameObject ghost = InventoryGui.instance != null ? DragGoRef(InventoryGui.instance) : null;
    foreach (RaycastResult hit in Hits)
    {
      if (hit.gameObject == null) continue;
      if (ghost != null && hit.gameObject.transform.IsChildOf(ghost.transform)) continue;
      return hit.gameObject.GetComponentInParent<InventoryGrid>();
    }
    return null;
  }

  private static object HoveredElement(InventoryGrid grid) => GetHoveredElementMethod.Invoke(grid, null);

  /// <summary>
  /// GetElementPos returns a boxed Vector2i, which is unboxed here.
  /// </summary>
  private static Vector2i ElementPos(InventoryGrid grid, object element) => (Vector2i)GetElementPosMethod.Invoke(grid, [element]);

  /// <summary>
  /// This returns null when there is no grid, no inventory or no hovered element. For an empty
  /// cell, GetItemAt gives null too.
  /// </summary>
  private static ItemDrop.ItemData HoveredItem(InventoryGrid grid)
  {
    if (grid == null || grid.GetInventory() == null) return null;
    object element = HoveredElement(grid);
    if (element == null) return null;
    Vector2i pos = ElementPos(grid, element);
    return grid.GetInventory().GetItemAt(pos.x, pos.y);
  }

  /// <summary>
  /// This changes the carried amount by delta. If the carried item has left its inventory or is
  /// empty, the selection is cleared instead.
  /// </summary>
  private static void Adjust(InventoryGui gui, int delta)
  {
    ItemDrop.ItemData item = DragItem(gui);
    Inventory inventory = DragInventory(gui);
    if (item == null || inventory == null || !inventory.ContainsItem(item) || item.m_stack <= 0)
    {
      Select(gui, null, null, 0);
      return;
    }
    int max = item.m_stack;
    int amount = AdjustedAmount(DragAmount(gui), max, delta);
    if (amount == 0)
    {
      // Dragging zero items must not produce an icon and count that vanish while the
      // cursor floats above an unchanged inventory. Clear the selection instead.
      Select(gui, null, null, 0);
      return;
    }
    // Only the amount field is written. The carried item and inventory stay as they are.
    DragAmountRef(gui) = amount;
  }

  // Applied while scrolling. Returning true means the gesture owns the event.
  public static bool HandleWheel(InventoryGui gui)
  {
    // The order of checks matters. The settings come first, then a live distribution and an
    // already consumed frame, which both claim the event, and only then readiness and the wheel
    // value.
    if (!Settings.EnableMouseStacks.Value || (!Settings.ScrollToAdjust.Value && !Settings.ScrollToStart.Value)) return false;
    // While a distribution drag is live the wheel is swallowed, so the carried amount
    // cannot change under it.
    if (_distributingItem != null) return true;
    // A repeat call in the same frame still reports the event as taken, so stock scrolling does
    // not act on it a second time.
    if (_consumedFrame == Time.frameCount) return true;
    if (_wheelFrame == Time.frameCount || !Ready(gui)) return false;
    float wheel = ZInput.GetMouseScrollWheel();
    if (wheel == 0f) return false;
    InventoryGrid grid = HoveredGrid();
    ItemDrop.ItemData dragItem = DragItem(gui);
    // When something is carried, scrolling up adds one item and scrolling down removes one.
    // Reaching zero clears the selection through Adjust.
    if (dragItem != null)
    {
      if (!Settings.ScrollToAdjust.Value || !Stackable(dragItem)) return false;
      _consumedFrame = _wheelFrame = Time.frameCount;
      Adjust(gui, wheel > 0f ? 1 : -1);
      return true;
    }
    ItemDrop.ItemData hovered = HoveredItem(grid);
    // With nothing carried, only scrolling up over a stackable item starts carrying it, with one
    // item. Scrolling down is left to stock behavior.
    if (!Settings.ScrollToStart.Value || wheel < 0f || !Stackable(hovered)) return false;
    _consumedFrame = _wheelFrame = Time.frameCount;
    // grid cannot be null here, because hovered is only non-null when HoveredItem found a grid.
    Select(gui, hovered, grid.GetInventory(), 1);
    return true;
  }

  // Modifier+right-click takes a single item out of the hovered stack, or adds one more
  // to the carried amount when the cursor is over the carried stack itself.
  public static bool HandleRight(InventoryGui gui, InventoryGrid grid)
  {
    // Without the modifier, or with the feature off, the click falls through to stock handling.
    if (!Settings.EnableMouseStacks.Value || !Settings.SingleItemPickup.Value || !SingleItemModifierHeld()) return false;
    // One input event can reach more than one InventoryGrid; only the first call per
    // frame is handled.
    if (_rightFrame == Time.frameCount || _distributingItem != null) return true;
    if (!ReadyForSingle(gui) || grid == null) return false;
    ItemDrop.ItemData item = DragItem(gui);
    ItemDrop.ItemData hovered = HoveredItem(grid);
    // While carrying, the click is always claimed. An item is only added when the cursor is over
    // the carried stack in the same inventory, and Adjust caps the amount at the stack size.
    if (item != null)
    {
      if (Stackable(item) && item == hovered && DragInventory(gui) == grid.GetInventory()) Adjust(gui, 1);
      _rightFrame = Time.frameCount;
      return true;
    }
    if (!Stackable(hovered)) return false;
    Inventory inventory = grid.GetInventory();
    // The hovered item must really belong to the grid's inventory before it can be picked up.
    if (inventory == null || !inventory.ContainsItem(hovered)) return false;
    _rightFrame = Time.frameCount;
    Select(gui, hovered, inventory, 1);
    return true;
  }

  // Button check for the vanilla cancel-drag release. While the single-item gesture is
  // live the held right button does not cancel the drag; otherwise the button state is
  // read through ZInput.
  public static bool DragCancelButton(int button)
  {
    InventoryGui gui = InventoryGui.instance;
    // The right button reports "not held" while the single-item gesture is ready and a stackable
    // item is carried, so the cancel check does not fire during the gesture.
    if (button == 1 && Settings.SingleItemPickup.Value && ReadyForSingle(gui) && Stackable(DragItem(gui))) return false;
    return ZInput.GetMouseButton(button);
  }

  // A slot stays valid while its grid is shown, still holds the same inventory and the
  // position is an empty cell inside it.
  private static bool ValidSlot(Slot slot) => slot.Grid != null && slot.Grid.isActiveAndEnabled
                                              && slot.Grid.GetInventory() == slot.Inventory
                                              && slot.Position.x >= 0 && slot.Position.y >= 0
                                              && slot.Position.x < slot.Inventory.GetWidth()
                                              && slot.Position.y < slot.Inventory.GetHeight()
                                              && slot.Inventory.GetItemAt(slot.Position.x, slot.Position.y) == null;

  /// <summary>
  /// A cell is added only if it passes all of these: the list is under the cap, the cell is valid,
  /// a quest item stays in its own inventory, and the cell is not already listed. Keeping the cell
  /// count at or below the carried amount means every share in Share is at least 1.
  /// </summary>
  private static void AddSlot(InventoryGrid grid, Vector2i pos, int cap)
  {
    if (grid == null || grid.GetInventory() == null) return;
    if (Slots.Count >= cap) return;
    Slot candidate = new() { Grid = grid, Inventory = grid.GetInventory(), Position = pos };
    if (!ValidSlot(candidate)) return;
    // Quest items may only be spread within the inventory they came from.
    if (_distributingItem.m_shared.m_questItem && candidate.Inventory != _distributingInventory) return;
    foreach (Slot existing in Slots)
      if (existing.Inventory == candidate.Inventory && existing.Position.x == pos.x
          && existing.Position.y == pos.y) return;
    Slots.Add(candidate);
  }

  // The player grid is tested first, then the open container grid.
  private static bool SlotAt(InventoryGui gui, Vector2 point, out InventoryGrid grid, out Vector2i pos)
  {
    // When neither grid has a cell under the point, the out values come back as a null grid and
    // (-1,-1).
    grid = gui.m_playerGrid;
    if (GridAccess.ElementAt(grid, point, out pos)) return true;
    grid = Reflect.ContainerGrid(gui);
    if (GridAccess.ElementAt(grid, point, out pos)) return true;
    grid = null;
    pos = new Vector2i(-1, -1);
    return false;
  }

  /// <summary>
  /// This collects the cells crossed since the last call by sampling the path from the previous
  /// pointer position to the current one.
  /// </summary>
  private static void TrackSlots(InventoryGui gui)
  {
    Vector2 current = ZInput.pointerPosition;
    Vector2 previous = _hasLastPointer ? _lastPointer : current;
    _lastPointer = current;
    _hasLastPointer = true;
    // The cap is the carried amount, limited by the actual stack and never negative.
    int cap = Math.Max(0, Math.Min(DragAmount(gui), _distributingItem.m_stack));

    // A larger cursor step can jump over an inventory slot. Sample along the movement
    // vector at a fixed point interval, independent of frame rate, and collect every
    // touched slot once.
    float distance = Vector2.Distance(previous, current);
    // Sampling uses one point every 8 pixels, between 1 and 96 points. A 50-pixel move gives
    // ceil(50/8) = 7 samples. Step 0 is skipped because that point was sampled by the previous
    // call or by StartDistribution.
    int steps = Mathf.Clamp(Mathf.CeilToInt(distance / 8f), 1, 96);
    for (int step = 1; step <= steps; step++)
    {
      Vector2 point = Vector2.Lerp(previous, current, step / (float)steps);
      if (SlotAt(gui, point, out InventoryGrid grid, out Vector2i pos)) AddSlot(grid, pos, cap);
    }
  }

  /// <summary>
  /// This is a linear search of the grid's elements for the one at the slot's position. It returns
  /// null if the element list is missing.
  /// </summary>
  private static InventoryElement ElementFor(Slot slot)
  {
    List<InventoryElement> elements = GridAccess.Elements(slot.Grid);
    if (elements == null) return null;
    foreach (InventoryElement element in elements)
      if (element != null && element.Position.x == slot.Position.x && element.Position.y == slot.Position.y) return element;
    return null;
  }

  /// <summary>
  /// The highlight fills the cell with a 2-pixel inset and ignores raycasts, so clicks still reach
  /// the slot.
  /// </summary>
  private static Image CreateHighlight(InventoryElement element)
  {
    Transform parent = element.m_icon != null ? element.m_icon.transform.parent : element.transform;
    GameObject go = new("Quariza.Fixedheim_SlotHighlight", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
    go.transform.SetParent(parent, false);
    RectTransform rt = (RectTransform)go.transform;
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.offsetMin = new Vector2(2f, 2f);
    rt.offsetMax = new Vector2(-2f, -2f);
    Image image = go.GetComponent<Image>();
    image.raycastTarget = false;
    image.color = Settings.SlotHighlightColor.Value;
    // Taking the icon's sibling index pushes the icon one place later, so the highlight draws
    // behind it.
    if (element.m_icon != null && element.m_icon.transform.parent == parent)
      go.transform.SetSiblingIndex(element.m_icon.transform.GetSiblingIndex());
    return image;
  }

  /// <summary>
  /// The highlight is created on first use. Its color is reapplied on every call, so a changed
  /// setting shows at once.
  /// </summary>
  private static void UpdateHighlight(Slot slot)
  {
    if (slot.Highlight == null)
    {
      InventoryElement element = ElementFor(slot);
      if (element == null) return;
      slot.Highlight = CreateHighlight(element);
    }
    if (slot.Highlight != null) slot.Highlight.color = Settings.SlotHighlightColor.Value;
  }

  /// <summary>
  /// The slot is detached from its image before anything else, so the slot never refers to an image
  /// that is fading or destroyed.
  /// </summary>
  private static void ReleaseHighlight(Slot slot, bool fade)
  {
    Image image = slot.Highlight;
    slot.Highlight = null;
    if (image == null) return;
    if (!fade)
    {
      UnityEngine.Object.Destroy(image.gameObject);
      return;
    }
    Fades.Add(new Fade { Image = image, StartAlpha = image.color.a });
  }

  /// <summary>
  /// This uses unscaled time, so fades finish even when the game's time scale is zero. Iterating
  /// backwards lets RemoveAt run safely inside the loop. Halfway through the 0.15 seconds, alpha is
  /// half of its start value.
  /// </summary>
  public static void TickFades()
  {
    if (Fades.Count == 0) return;
    float delta = Time.unscaledDeltaTime;
    for (int index = Fades.Count - 1; index >= 0; index--)
    {
      Fade fade = Fades[index];
      if (fade.Image == null) { Fades.RemoveAt(index); continue; }
      fade.Age += delta;
      float t = 1f - Mathf.Clamp01(fade.Age / HighlightFadeSeconds);
      Color color = fade.Image.color;
      color.a = fade.StartAlpha * t;
      fade.Image.color = color;
      if (t <= 0f) { UnityEngine.Object.Destroy(fade.Image.gameObject); Fades.RemoveAt(index); }
    }
  }

  /// <summary>
  /// This destroys all fading images at once, for when the inventory UI is hidden.
  /// </summary>
  private static void ClearFadesNow()
  {
    foreach (Fade fade in Fades)
      if (fade.Image != null) UnityEngine.Object.Destroy(fade.Image.gameObject);
    Fades.Clear();
  }

  /// <summary>
  /// Objects are deactivated before Destroy because Unity destroys them only later in the frame,
  /// and they should vanish right away.
  /// </summary>
  private static void ClearPreview(Slot slot)
  {
    if (slot.PreviewIcon != null) { slot.PreviewIcon.gameObject.SetActive(false); UnityEngine.Object.Destroy(slot.PreviewIcon.gameObject); }
    if (slot.PreviewAmount != null) { slot.PreviewAmount.gameObject.SetActive(false); UnityEngine.Object.Destroy(slot.PreviewAmount.gameObject); }
    slot.PreviewIcon = null;
    slot.PreviewAmount = null;
  }

  /// <summary>
  /// This clones the cell's icon and amount text as a translucent preview drawn on top of them. If
  /// either clone is missing, both are rebuilt. At amount 0 only the number stays visible.
  /// </summary>
  private static void UpdatePreview(Slot slot, int amount)
  {
    if (slot.PreviewIcon == null || slot.PreviewAmount == null)
    {
      ClearPreview(slot);
      InventoryElement element = ElementFor(slot);
      if (element == null || element.m_icon == null || element.m_amount == null) return;
      slot.PreviewIcon = UnityEngine.Object.Instantiate(element.m_icon, element.m_icon.transform.parent);
      slot.PreviewAmount = UnityEngine.Object.Instantiate(element.m_amount, element.m_amount.transform.parent);
      slot.PreviewIcon.name = "MouseStacksPreviewIcon";
      slot.PreviewAmount.name = "MouseStacksPreviewAmount";
      slot.PreviewIcon.raycastTarget = false;
      slot.PreviewAmount.raycastTarget = false;
      slot.PreviewIcon.transform.SetAsLastSibling();
      slot.PreviewAmount.transform.SetAsLastSibling();
    }
    slot.PreviewIcon.sprite = _distributingItem.GetIcon();
    slot.PreviewIcon.color = new Color(1f, 1f, 1f, 0.45f);
    slot.PreviewIcon.enabled = true;
    slot.PreviewAmount.text = amount.ToString();
    slot.PreviewAmount.color = new Color(1f, 1f, 1f, 0.85f);
    slot.PreviewAmount.enabled = true;
    slot.PreviewIcon.gameObject.SetActive(amount > 0);
    slot.PreviewAmount.gameObject.SetActive(true);
  }

  /// <summary>
  /// Fading is the default. The settings change and GUI hide paths pass false to remove highlights
  /// immediately.
  /// </summary>
  private static void CancelDistribution(bool fade = true)
  {
    foreach (Slot slot in Slots) { ClearPreview(slot); ReleaseHighlight(slot, fade); }
    Slots.Clear();
    _distributingItem = null;
    _distributingInventory = null;
    _hasLastPointer = false;
  }

  /// <summary>
  /// Cells that turned invalid lose their visuals but stay in Slots. Shares are computed over valid
  /// cells only, so the split updates live. For example, carrying 7 over 3 valid cells previews 3,
  /// 2 and 2, each capped at the max stack size.
  /// </summary>
  private static void UpdateVisuals(InventoryGui gui)
  {
    if (_distributingItem == null) return;
    List<Slot> valid = Slots.FindAll(ValidSlot);
    foreach (Slot slot in Slots)
      if (!ValidSlot(slot)) { ClearPreview(slot); ReleaseHighlight(slot, false); }
    int cap = Math.Max(0, Math.Min(DragAmount(gui), _distributingItem.m_stack));
    for (int index = 0; index < valid.Count; index++)
    {
      Slot slot = valid[index];
      UpdateHighlight(slot);
      if (Settings.DistributionPreview.Value)
        UpdatePreview(slot, Math.Min(Share(cap, valid.Count, index), _distributingItem.m_shared.m_maxStackSize));
      else
        ClearPreview(slot);
    }
  }

  // Beginning -------------------------------------------------------------------
  private static bool StartDistribution(InventoryGui gui, InventoryGrid grid, Vector2i pos)
  {
    // This needs a stackable carried item that is still in its source inventory and at least 2
    // carried items.
    ItemDrop.ItemData item = DragItem(gui);
    Inventory source = DragInventory(gui);
    if (!Stackable(item) || source == null || !source.ContainsItem(item)) return false;
    int cap = Math.Min(DragAmount(gui), item.m_stack);
    if (cap < 2) return false;
    _distributingItem = item;
    _distributingInventory = source;
    AddSlot(grid, pos, cap);
    // If the first cell is rejected, such as a quest item over another inventory, the state set
    // just above is undone.
    if (Slots.Count == 0) { CancelDistribution(false); return false; }
    // This seeds the pointer so the first TrackSlots call samples from the starting cell onward.
    _lastPointer = ZInput.pointerPosition;
    _hasLastPointer = true;
    Plugin.Debug($"Mouse Stacks: distribution started with {cap}x {item.m_shared.m_name} at slot ({pos.x},{pos.y}).");
    return true;
  }

  // Committing ------------------------------------------------------------------
  private static void FinishDistribution(InventoryGui gui)
  {
    // The item and source are copied and the valid cells collected before CancelDistribution
    // clears the shared state.
    ItemDrop.ItemData item = _distributingItem;
    Inventory source = _distributingInventory;
    List<Slot> valid = Slots.FindAll(ValidSlot);
    int total = Math.Min(DragAmount(gui), item.m_stack);
    CancelDistribution();
    if (valid.Count == 0 || total <= 0) return;
    Plugin.Debug($"Mouse Stacks: distributing {total}x {item.m_shared.m_name} over {valid.Count} slot(s).");

    int remaining = total;
    _committing = true;
    try
    {
      for (int index = 0; index < valid.Count && remaining > 0; index++)
      {
        Slot slot = valid[index];
        int amount = Math.Min(Share(total, valid.Count, index), item.m_shared.m_maxStackSize);
        // Each cell is checked again, because earlier placements can change the inventories. Once
        // the source no longer contains the item, nothing more can be placed.
        if (amount <= 0 || !ValidSlot(slot) || !source.ContainsItem(item)) continue;
        amount = Math.Min(amount, Math.Min(remaining, item.m_stack));
        int before = item.m_stack;
        // Carrying exactly the share and then invoking the stock slot-click handler places it as
        // if the player had clicked that cell.
        Select(gui, item, source, amount);
        OnSelectedItemMethod.Invoke(gui, [slot.Grid, null, slot.Position, InventoryGrid.Modifier.Normal]);
        // If the item left the source, the whole previous stack moved. Otherwise the decrease in
        // stack size is what moved.
        int moved = !source.ContainsItem(item) ? before : Math.Max(0, before - item.m_stack);
        remaining -= Math.Min(amount, moved);
      }
    }
    finally
    {
      // This runs even if a placement throws. Refreshes are re-enabled and run once, and whatever
      // was not placed stays carried. For example, 5 over 2 cells moves 3 and 2, leaving nothing,
      // so the selection is cleared.
      _committing = false;
      RunHeldCraftingRefresh(gui);
      if (remaining > 0 && source.ContainsItem(item) && item.m_stack > 0) Select(gui, item, source, Math.Min(remaining, item.m_stack));
      else Select(gui, null, null, 0);
    }
  }

  // Frame hook ------------------------------------------------------------------
  public static void UpdateGestures(InventoryGui gui)
  {
    // A live distribution keeps being handled even after the inventory hides, so it can be
    // cancelled.
    if (!InventoryGui.IsVisible() && _distributingItem == null) return;
    if (_distributingItem != null)
    {
      // The drag is cancelled if the modifier is released, the window loses focus, or the carried
      // item or its inventory changes.
      if (!Settings.DragToDistribute.Value || !ReadyToDistribute(gui) || !Application.isFocused
          || DragItem(gui) != _distributingItem || DragInventory(gui) != _distributingInventory
          || !_distributingInventory.ContainsItem(_distributingItem)) { Plugin.Debug("Mouse Stacks: distribution cancelled (modifier released or the carried stack changed)."); CancelDistribution(); return; }
      TrackSlots(gui);
      // Releasing the button commits. A button found up without a release event cancels instead.
      if (ZInput.GetMouseButtonUp(0)) { FinishDistribution(gui); return; }
      if (!ZInput.GetMouseButton(0)) CancelDistribution();
      return;
    }
    // Modifier+left press while carrying a stackable item over an empty slot starts the
    // distribution drag at that slot.
    if (Settings.DragToDistribute.Value && ZInput.GetMouseButtonDown(0) && ReadyToDistribute(gui) && Stackable(DragItem(gui)))
    {
      // The drag starts only over an empty cell.
      if (SlotAt(gui, ZInput.pointerPosition, out InventoryGrid grid, out Vector2i pos)
          && grid.GetInventory() != null
          && grid.GetInventory().GetItemAt(pos.x, pos.y) == null)
        StartDistribution(gui, grid, pos);
      return;
    }
    if (ZInput.GetMouseButtonDown(1) && ReadyForSingle(gui)) HandleRight(gui, HoveredGrid());
    // Middle-click with nothing carried picks up half of the hovered stack.
    if (Settings.MiddleClickHalf.Value && ZInput.GetMouseButtonDown(2) && Ready(gui) && DragItem(gui) == null)
    {
      InventoryGrid grid = HoveredGrid();
      ItemDrop.ItemData hovered = HoveredItem(grid);
      if (Stackable(hovered)) Select(gui, hovered, grid.GetInventory(), Half(hovered.m_stack));
    }
  }

  // Start of the distribution drag from a slot selection. Returning false means the
  // gesture took the click and the vanilla selection must not run.
  public static bool BeginDistribution(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
  {
    // Returning true lets the stock selection run. This is needed during a commit, because
    // FinishDistribution's own OnSelectedItem calls pass through here.
    if (_committing) return true;
    if (!On || !Settings.DragToDistribute.Value) return true;
    // During a live drag, slot clicks are claimed so the stock selection does nothing.
    if (_distributingItem != null) return false;
    // item is the clicked cell's content, so only an empty cell with the left button and the
    // distribute modifier held can start a drag.
    if (item != null || !ZInput.GetMouseButton(0) || !ReadyToDistribute(gui)) return true;
    return !StartDistribution(gui, grid, pos);
  }

  /// <summary>
  /// Hiding the GUI ends everything at once, with no fade left running.
  /// </summary>
  public static void OnGuiHidden() { CancelDistribution(false); ClearFadesNow(); }

  public static void AfterUpdate(InventoryGui gui) => UpdateVisuals(gui);

  /// <summary>
  /// This is the same check as HandleWheel, including its frame stamping.
  /// </summary>
  public static bool WheelConsumedBy(InventoryGui gui) => HandleWheel(gui);

  // The drag icon must not swallow clicks aimed at the slots beneath it.
  public static void MakeDragGhostClickThrough(InventoryGui gui)
  {
    // Inactive children are included, so parts shown later do not catch raycasts either.
    if (!On) return;
    GameObject ghost = DragGoRef(gui);
    if (ghost == null) return;
    foreach (Graphic graphic in ghost.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
    CanvasGroup group = ghost.GetComponent<CanvasGroup>();
    if (group != null) group.blocksRaycasts = false;
  }

  /// <summary>
  /// The highlight and preview objects belong to the slot and are destroyed through
  /// ReleaseHighlight and ClearPreview.
  /// </summary>
  private sealed class Slot
  {
    public InventoryGrid Grid;
    public Inventory Inventory;
    public Vector2i Position;
    public Image Highlight;
    public Image PreviewIcon;
    public TMP_Text PreviewAmount;
  }

  /// <summary>
  /// Age accumulates unscaled seconds, and the alpha falls linearly from StartAlpha to zero.
  /// </summary>
  private sealed class Fade
  {
    public Image Image;
    public float StartAlpha;
    public float Age;
  }
}
