// The host's world: the player and inventory, two chests, the hammer's and hoe's build tables,
// the build menu, the placed pieces, a ward, a boat, a cart and two stands.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public static class World
    {
        public static Player Player;
        public static readonly Dictionary<string, GameObject> Named = new Dictionary<string, GameObject>();
        private static Transform _prefabs;

        public static void Build()
        {
            var prefabs = new GameObject("_prefabs");
            // Templates parented under this inactive root stay inactive in the hierarchy.
            // Instantiate without a parent still gives an active copy at the scene root, because
            // each template's own active flag stays true.
            prefabs.SetActive(false);
            _prefabs = prefabs.transform;
            new GameObject("_game", typeof(Game), typeof(MessageHud), typeof(Chat), typeof(UnifiedPopup));
            Words();
            Items();

            var player = new GameObject("Player", typeof(Player));
            Player = player.GetComponent<Player>();
            var eye = new GameObject("eye");
            eye.transform.SetParent(player.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Player.m_eye = eye.transform;
            var camera = new GameObject("camera", typeof(Camera), typeof(GameCamera));
            camera.transform.position = eye.transform.position;
            Inventory inv = Player.GetInventory();
            Give(inv, "Hammer", 1, 0, 0); Give(inv, "Hoe", 1, 1, 0); Give(inv, "Wood", 10, 2, 0);
            Give(inv, "Wood", 25, 0, 1); Give(inv, "Stone", 12, 3, 1); Give(inv, "Arrows", 40, 6, 1);
            Give(inv, "Raspberries", 5, 2, 2); Give(inv, "Sword", 1, 4, 2); Give(inv, "Wood", 30, 5, 2);
            Give(inv, "Flint", 20, 1, 3); Give(inv, "Resin", 7, 7, 3);

            Container chest = Chest("chest", new Vector3(2f, 0.5f, -2f), 5, 2, 0L);
            Give(chest.GetInventory(), "Stone", 10, 0, 0); Give(chest.GetInventory(), "Wood", 3, 1, 0);
            Give(chest.GetInventory(), "Stone", 5, 2, 0); Give(chest.GetInventory(), "Coins", 100, 3, 0);
            Chest("chest2", new Vector3(-2f, 0.5f, -2f), 4, 2, 2L);

            BuildPieces();
            Ui();
        }

        private static void Words()
        {
            foreach (var (token, text) in new[] {
                ("item_hammer", "Hammer"), ("item_hoe", "Hoe"), ("item_wood", "Wood"), ("item_stone", "Stone"), ("item_arrows", "Arrows"),
                ("item_raspberries", "Raspberries"), ("item_sword", "Sword"), ("item_flint", "Flint"), ("item_resin", "Resin"), ("item_coins", "Coins"),
                ("piece_woodwall", "Wood wall"), ("piece_woodfloor", "Wood floor"), ("piece_woodbeam", "Wood beam"), ("piece_woodpole", "Wood pole"),
                ("piece_stonewall", "Stone wall"), ("piece_repair", "Repair"), ("piece_path", "Path"), ("piece_levelground", "Level ground"),
                ("ship_karve", "Karve"), ("tool_cart", "Cart"), ("msg_repaired", "Repaired"), ("msg_cantremovenow", "Can't remove this now"),
                ("msg_privatezone", "This area is protected"), ("remove_list_title", "Remove list"), ("add_list_title", "New list"), ("add_list_text", "Name the new list.") })
                Localization.instance.m_words[token] = text;
        }

        private static void Items()
        {
            void Item(string name, int max, float weight, ItemDrop.ItemData.ItemType type)
            {
                var prefab = new GameObject(name);
                prefab.transform.SetParent(_prefabs, false);
                var icon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), Vector2.zero, 100f);
                icon.name = name;
                GameWorld.ItemTemplates["$item_" + name.ToLowerInvariant()] = new ItemDrop.ItemData
                {
                    m_dropPrefab = prefab,
                    m_shared = { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = max, m_weight = weight, m_itemType = type, m_icons = new[] { icon } }
                };
            }
            Item("Hammer", 1, 2f, ItemDrop.ItemData.ItemType.Tool);
            Item("Hoe", 1, 2f, ItemDrop.ItemData.ItemType.Tool);
            Item("Wood", 50, 2f, ItemDrop.ItemData.ItemType.Material);
            Item("Stone", 50, 2f, ItemDrop.ItemData.ItemType.Material);
            Item("Arrows", 100, 0.1f, ItemDrop.ItemData.ItemType.Ammo);
            Item("Raspberries", 50, 0.1f, ItemDrop.ItemData.ItemType.Consumable);
            Item("Sword", 1, 1.5f, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Item("Flint", 50, 1f, ItemDrop.ItemData.ItemType.Material);
            Item("Resin", 50, 0.3f, ItemDrop.ItemData.ItemType.Material);
            Item("Coins", 999, 0f, ItemDrop.ItemData.ItemType.Material);
        }

        public static void Give(Inventory inv, string name, int amount, int x, int y)
        {
            ItemDrop.ItemData item = GameWorld.ItemTemplates["$item_" + name.ToLowerInvariant()].Clone();
            item.m_stack = amount;
            inv.AddItem(item, x, y);
        }

        private static GameObject Thing(string name, Vector3 pos, Vector3 size, string layer, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.position = pos;
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<BoxCollider>().size = size;
            Named[name] = go;
            return go;
        }

        private static Container Chest(string name, Vector3 pos, int w, int h, long owner)
        {
            Container c = Thing(name, pos, new Vector3(1f, 1f, 1f), "piece", typeof(Container)).GetComponent<Container>();
            c.m_name = name;
            c.m_width = w;
            c.m_height = h;
            c.m_owner = owner;
            return c;
        }

        private static GameObject Effect(string name, bool particles, bool sound, float volume = 1f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_prefabs, false);
            if (particles) go.AddComponent<ParticleSystem>();
            if (sound) { go.AddComponent<AudioSource>(); go.AddComponent<ZSFX>().m_volume = volume; }
            return go;
        }

        private static EffectList Effects(params GameObject[] prefabs)
        {
            var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
            for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i] };
            return list;
        }

        private static GameObject Look(GameObject parent, string name, bool extras)
        {
            var look = new GameObject(name, typeof(MeshRenderer));
            look.transform.SetParent(parent.transform, false);
            look.SetActive(name == "new");
            // Unity's Material has no constructor that takes a name and pairs of property names
            // and values. The host's Material does.
            look.GetComponent<MeshRenderer>().sharedMaterial = new Material(parent.name + "_" + name, ("_RippleDistance", 0.5f), ("_ValueNoise", 1f));
            if (!extras) return look;
            look.AddComponent<Rigidbody>();
            look.AddComponent<Joint>();
            var debris = new GameObject("debris", typeof(ParticleSystem), typeof(Light), typeof(AudioSource), typeof(LightFlicker));
            debris.transform.SetParent(look.transform, false);
            var part = new GameObject("part");
            part.transform.SetParent(look.transform, false);
            part.layer = LayerMask.NameToLayer("Default_small");
            part.AddComponent<BoxCollider>();
            return look;
        }

        private static GameObject Prefab(string name, string token, Vector3 size, string category, string material, bool looks, EffectList place, EffectList hit, params (string item, int amount)[] cost)
        {
            var go = new GameObject(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            go.transform.SetParent(_prefabs, false);
            go.layer = LayerMask.NameToLayer("piece");
            go.AddComponent<BoxCollider>().size = size;
            Piece piece = Setup(go, token, hit, looks, cost);
            piece.m_category = category;
            piece.m_material = material;
            piece.m_placeEffect = place;
            return go;
        }

        /// <summary>The piece's name and cost, and its wear's effects and looks.</summary>
        private static Piece Setup(GameObject go, string token, EffectList hit, bool looks, (string item, int amount)[] cost)
        {
            Piece piece = go.GetComponent<Piece>();
            piece.m_name = token;
            foreach (var (item, amount) in cost) piece.m_resources.Add(new Piece.Requirement { m_item = item, m_amount = amount });
            WearNTear wear = go.GetComponent<WearNTear>();
            wear.m_hitEffect = hit;
            wear.m_destroyedEffect = hit;
            wear.m_new = Look(go, "new", false);
            // Without looks, worn and broken are the same object as new, so ShowGhost's Distinct
            // lists that object once.
            wear.m_worn = looks ? Look(go, "worn", true) : wear.m_new;
            wear.m_broken = looks ? Look(go, "broken", false) : wear.m_new;
            return piece;
        }

        public static PieceTable HammerTable, HoeTable;

        private static void BuildPieces()
        {
            GameObject vfx = Effect("vfx_Place_wood", true, false), sfx = Effect("sfx_build_hammer_wood", false, true, 0.8f);
            GameObject vfxStone = Effect("vfx_Place_stone", true, false), sfxStone = Effect("sfx_build_hammer_stone", false, true, 0.8f);
            GameObject breakSfx = Effect("sfx_wood_break", false, true, 0.6f), hitVfx = Effect("vfx_SawDust", true, false);
            GameObject repairVfx = Effect("vfx_Repair", true, false), repairSfx = Effect("sfx_repair", false, true);
            GameObject hoeVfx = Effect("vfx_digging", true, false), hoeSfx = Effect("sfx_dig", false, true);
            EffectList place = Effects(vfx, sfx), hit = Effects(hitVfx, breakSfx);

            var wall = Prefab("wood_wall", "$piece_woodwall", new Vector3(2f, 2f, 0.2f), "Building", "Wood", true, place, hit, ("$item_wood", 2));
            var floor = Prefab("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.5f, 2f), "Building", "Wood", true, place, hit, ("$item_wood", 2));
            var beam = Prefab("wood_beam", "$piece_woodbeam", new Vector3(2f, 0.2f, 0.2f), "Building", "Wood", true, place, hit, ("$item_wood", 1));
            var pole = Prefab("wood_pole", "$piece_woodpole", new Vector3(0.2f, 2f, 0.2f), "Building", "Wood", true, place, hit, ("$item_wood", 1));
            var stone = Prefab("stone_wall", "$piece_stonewall", new Vector3(2f, 2f, 0.5f), "Building", "Stone", false, Effects(vfxStone, sfxStone), hit, ("$item_stone", 6));
            var repair = new GameObject("Repair", typeof(Piece));
            repair.transform.SetParent(_prefabs, false);
            repair.GetComponent<Piece>().m_name = "$piece_repair";
            repair.GetComponent<Piece>().m_repairPiece = true;
            repair.GetComponent<Piece>().m_placeEffect = Effects(repairVfx, repairSfx);
            HammerTable = Table("_HammerPieceTable", wall, floor, beam, pole, stone, repair);

            GameObject TerrainPiece(string name, string token)
            {
                var go = new GameObject(name, typeof(Piece), typeof(TerrainOp));
                go.transform.SetParent(_prefabs, false);
                go.GetComponent<Piece>().m_name = token;
                go.GetComponent<Piece>().m_placeEffect = Effects(hoeVfx, hoeSfx);
                go.GetComponent<TerrainOp>().m_onPlacedEffect = Effects(Effect("vfx_" + name, true, false));
                return go;
            }
            HoeTable = Table("_HoePieceTable", TerrainPiece("path", "$piece_path"), TerrainPiece("level_ground", "$piece_levelground"));
            GameWorld.ItemTemplates["$item_hammer"].m_shared.m_buildPieces = HammerTable;
            GameWorld.ItemTemplates["$item_hoe"].m_shared.m_buildPieces = HoeTable;
            // Items given before the tables existed are pointed at the template's shared data, so
            // the hammer and hoe already in the inventory see their piece tables.
            foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
                item.m_shared = GameWorld.ItemTemplates[item.m_shared.m_name].m_shared;

            Place(wall, "wall", new Vector3(0f, 1.5f, 4f), 0.5f);
            Place(floor, "floor", new Vector3(0f, 0.25f, 4f), 1f);
            Place(beam, "beam", new Vector3(0f, 2.6f, 4f), 0.6f);
            Place(pole, "pole", new Vector3(1f, 1f, 4f), 1f);
            Place(wall, "shed", new Vector3(-6f, 1.5f, 2f), 0.4f);
            var ward = Thing("ward", new Vector3(-6f, 0.5f, 3f), new Vector3(0.3f, 1f, 0.3f), "piece", typeof(PrivateArea));
            ward.GetComponent<PrivateArea>().m_owner = 2L;
            ward.GetComponent<PrivateArea>().m_radius = 4f;

            GameObject karve = Thing("karve", new Vector3(5f, 0.5f, 3f), new Vector3(2f, 1f, 4f), "vehicle", typeof(ZNetView), typeof(Piece), typeof(Ship), typeof(WearNTear));
            Vehicle(karve, "$ship_karve", hit, ("$item_wood", 20), ("$item_resin", 10));
            Container hold = Child<Container>(karve, "cargo hold");
            hold.m_width = 2; hold.m_height = 2; hold.m_rootObjectOverride = karve.GetComponent<ZNetView>();
            Give(hold.GetInventory(), "Wood", 5, 0, 0);
            Container locker = Child<Container>(karve, "locker");
            locker.m_width = locker.m_height = 1;
            locker.transform.localPosition = new Vector3(0f, 0.75f, -1.5f);
            locker.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            Named["locker"] = locker.gameObject;

            GameObject cart = Thing("cart", new Vector3(-4f, 0.5f, -6f), new Vector3(1.5f, 1f, 2f), "vehicle", typeof(ZNetView), typeof(Piece), typeof(Vagon), typeof(WearNTear));
            Vehicle(cart, "$tool_cart", hit, ("$item_wood", 20));
            Container box = Child<Container>(cart, "load box");
            box.m_rootObjectOverride = cart.GetComponent<ZNetView>();
            cart.GetComponent<Vagon>().m_container = box;

            Thing("itemstand", new Vector3(3f, 1f, -3f), new Vector3(0.5f, 0.5f, 0.2f), "piece", typeof(ItemStand));
            Thing("armorstand", new Vector3(-3f, 1f, 2f), new Vector3(0.6f, 2f, 0.6f), "piece", typeof(ArmorStand));
        }

        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(T));
            go.transform.SetParent(parent.transform, false);
            return go.GetComponent<T>();
        }

        private static void Vehicle(GameObject go, string token, EffectList hit, params (string item, int amount)[] cost)
        {
            Setup(go, token, hit, false, cost).m_canBeRemoved = false;
            WearNTear wear = go.GetComponent<WearNTear>();
            wear.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, wear.m_health);
        }

        private static PieceTable Table(string name, params GameObject[] pieces)
        {
            var go = new GameObject(name, typeof(PieceTable));
            var table = go.GetComponent<PieceTable>();
            foreach (GameObject p in pieces) { table.m_pieces.Add(p); table.m_availablePieces.Add(p.GetComponent<Piece>()); }
            return table;
        }

        private static void Place(GameObject prefab, string name, Vector3 pos, float health)
        {
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = name;
            Named[name] = go;
            WearNTear wear = go.GetComponent<WearNTear>();
            // health is a fraction of full health. The wall's 0.5 stores m_health * 0.5 in the ZDO
            // before UpdateVisual picks a look.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, wear.m_health * health);
            wear.UpdateVisual();
        }

        // ---- the screen -------------------------------------------------------------------

        public static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size, params System.Type[] components)
        {
            var all = new List<System.Type> { typeof(RectTransform) };
            all.AddRange(components);
            var go = new GameObject(name, all.ToArray());
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Anchors and pivot go to the bottom left, not the centre that Unity gives a new
            // RectTransform. pos is then the offset of the bottom-left corner from the parent's
            // bottom-left corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        private static void Ui()
        {
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            new GameObject("EventSystem", typeof(EventSystem));

            RectTransform gui = Rect("InventoryGui", canvas.transform, Vector2.zero, new Vector2(Screen.width, Screen.height), typeof(InventoryGui));
            RectTransform root = Rect("root", gui, Vector2.zero, new Vector2(Screen.width, Screen.height));
            var inventoryGui = gui.GetComponent<InventoryGui>();
            inventoryGui.m_playerGrid = Grid("PlayerGrid", root, new Vector2(100f, 600f), inventoryGui);
            RectTransform container = Rect("Container", root, new Vector2(100f, 200f), new Vector2(560f, 280f), typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            RectTransform content = Rect("content", container, Vector2.zero, new Vector2(560f, 280f));
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            container.GetComponent<ScrollRect>().content = content;
            inventoryGui.m_containerGrid = Grid("ContainerGrid", content, Vector2.zero, inventoryGui);
            ((RectTransform)inventoryGui.m_containerGrid.transform).anchorMin = ((RectTransform)inventoryGui.m_containerGrid.transform).anchorMax = new Vector2(0f, 1f);
            ((RectTransform)inventoryGui.m_containerGrid.transform).pivot = new Vector2(0f, 1f);
            inventoryGui.m_container = container.gameObject;
            container.gameObject.SetActive(false);
            root.gameObject.SetActive(false);
            inventoryGui.m_playerGrid.UpdateInventory(Player.GetInventory());

            new GameObject("Hud", typeof(Hud));
            Hud.instance.m_buildUi = BuildMenu.Make(canvas.transform);
        }

        private static InventoryGrid Grid(string name, Transform parent, Vector2 pos, InventoryGui gui)
        {
            RectTransform rt = Rect(name, parent, pos, new Vector2(560f, 280f), typeof(InventoryGrid));
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            var grid = rt.GetComponent<InventoryGrid>();
            grid.m_gui = gui;
            return grid;
        }

        /// <summary>The screen point at the centre of a slot of a grid.</summary>
        public static Vector2 SlotCentre(InventoryGrid grid, int x, int y)
        {
            Rect r = ((RectTransform)grid.transform).WorldRect();
            // Columns count rightward from the grid's left edge and rows downward from its top
            // edge. The -1 and +1 move the point one unit left of and one unit above each slot's
            // exact centre.
            return new Vector2(r.xMin + x * InventoryGrid.Slot + InventoryGrid.Slot / 2f - 1f, r.yMax - y * InventoryGrid.Slot - InventoryGrid.Slot / 2f + 1f);
        }
    }
}
