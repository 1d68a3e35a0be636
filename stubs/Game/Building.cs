// Stand-in for the game's building: pieces and their tables, wear and weather damage, the
// network view and its data, effects and sounds, wards, boats, carts and stands.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public string m_item;
        public int m_amount;
    }

    public string m_name;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    public string m_category = "Misc";
    public string m_material = "Wood";
    public List<Requirement> m_resources = new List<Requirement>();
    public EffectList m_placeEffect = new EffectList();
    private long m_creator;

    public long GetCreator() => m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => m_creator = uid;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (piece.isActiveAndEnabled && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }
}

/// <summary>A piece's health, kept in its ZDO, and the model it shows for it: New above 75%,
/// Worn above 25%, else Broken. Weather wears it down once a second.</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
    public float m_health = 1000f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    private float m_rainTimer, m_ashTimer, m_lavaTimer, m_snowTimer;
    private float m_nextWear;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => GetHealth() / m_health;

    public string ShownLook() => m_broken != null && m_broken.activeSelf && m_broken != m_new ? "Broken" : m_worn != null && m_worn.activeSelf && m_worn != m_new ? "Worn" : "New";

    private void Update()
    {
        UpdateVisual();
        if (Time.time < m_nextWear) return;
        m_nextWear = Time.time + 1f;
        UpdateWear(Time.time);
    }

    public void UpdateVisual()
    {
        float p = GetHealthPercentage();
        GameObject show = p > 0.75f || m_worn == null ? m_new : p > 0.25f || m_broken == null ? m_worn : m_broken;
        foreach (GameObject look in new[] { m_new, m_worn, m_broken }) if (look != null && look != show) look.SetActive(false);
        if (show != null) show.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        string weather = Game.instance.m_weather;
        float max = m_health;
        if (Due(ref m_rainTimer, weather == "rain", time, 60f) && GetHealthPercentage() >= 0.5f) ApplyDamage(max * 0.05f);
        if (Due(ref m_ashTimer, weather == "ash", time, 5f)) ApplyDamage(max * 0.01f);
        if (Due(ref m_lavaTimer, weather == "lava", time, 2f)) ApplyDamage(max * 0.01f);
        if (weather == "snow" && Game.instance.m_snowDamage > 0f)
        {
            if (m_snowTimer > 0f) ApplyDamage(Game.instance.m_snowDamage * (time - m_snowTimer));
            m_snowTimer = time;
        }
        else m_snowTimer = 0f;
    }

    /// <summary>A weather timer starts when its weather does and is due once the interval has
    /// passed since it last started; it stops when the weather ends.</summary>
    private static bool Due(ref float timer, bool weather, float time, float interval)
    {
        if (!weather) { timer = 0f; return false; }
        if (timer == 0f) { timer = time; return false; }
        if (time - timer <= interval) return false;
        timer = time;
        return true;
    }

    private void ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(1f, GetHealth() - damage));
        UpdateVisual();
    }

    /// <summary>Repairs a damaged piece through the network view; false when it needs none.</summary>
    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_Repair");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Repair(long sender)
    {
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        UpdateVisual();
    }

    private void RPC_HealthChanged(long sender, float health) => UpdateVisual();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        UpdateVisual();
    }
}

public static class ZDOVars
{
    /// <summary>
    /// string.GetHashCode is randomized per process under .NET Core, so unlike the game's stable
    /// hash this key differs between runs.
    /// </summary>
    public static readonly int s_health = "health".GetHashCode();
}

/// <summary>A network object's data: named ints and hashed floats.</summary>
public class ZDO
{
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public IEnumerable<KeyValuePair<string, int>> Ints => m_ints;
    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int v) ? v : defaultValue;
    public void Set(string name, int value) => m_ints[name] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_owner = true;
    private ZDO m_zdo = new ZDO();

    /// <summary>Each network object gets data of its own; a copy never shares its original's.</summary>
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;

    /// <summary>Runs the named RPC on this object's components, as every client would.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // This stub finds a method of that name on each component by reflection and runs it at
        // once, ignoring target; the game routes the call through the network to handlers
        // registered under the name.
        foreach (Component c in GetComponents<Component>())
        {
            var m = c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null) m.Invoke(c, new object[] { 0L }.Concat(parameters).ToArray());
        }
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>Every effect made, for the host to show.</summary>
    public static readonly List<GameObject> s_made = new List<GameObject>();

    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);

    /// <summary>
    /// baseParent, scale and variant are ignored here, where the game's version uses them to
    /// parent, scale and choose effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (!data.m_enabled || data.m_prefab == null) continue;
            GameObject go = Object.Instantiate(data.m_prefab, basePos, baseRot);
            go.name = data.m_prefab.name;
            made.Add(go);
            s_made.Add(go);
        }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public static readonly List<ZSFX> Instances = new List<ZSFX>();
    public float m_volume = 1f;
    private float m_volumeModifier = 1f;

    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
    public float GetVolumeModifier() => m_volumeModifier;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
}

/// <summary>A terrain change that the hoe places; its own effect plays where it lands.</summary>
public class TerrainOp : MonoBehaviour
{
    public EffectList m_onPlacedEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced() => m_onPlacedEffect.Create(transform.position, Quaternion.identity);
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public long m_owner;

    /// <summary>False when the point lies in a ward the local player does not own.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored here; the game's check also flashes the ward when flash
        // is set and lets permitted players through, which this stub does not.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None)
            .Any(a => a.m_owner != me && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
    }
}

public class Ship : MonoBehaviour
{
    public List<Player> m_players = new List<Player>();
    public bool CanBeRemoved() => m_players.Count == 0;
}

public class Vagon : MonoBehaviour
{
    public Container m_container;
    public bool m_attached;
    public bool InUse() => m_attached || m_container != null && m_container.IsInUse();
}

public class Destructible : MonoBehaviour { }

/// <summary>Holds one item; the hotbar key puts the item in hand on it.</summary>
public class ItemStand : MonoBehaviour
{
    public string m_item;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => GameWorld.PutOnStand(user, item, ref m_item);
}

public class ArmorStand : MonoBehaviour
{
    public string m_item;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => GameWorld.PutOnStand(user, item, ref m_item);
}

public class TerrainModifier : MonoBehaviour { }
public class GuidePoint : MonoBehaviour { }
public class Demister : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class WispSpawner : MonoBehaviour { }
public class Windmill : MonoBehaviour { }

/// <summary>The stand-in's own helpers: printing to the host and moving items.</summary>
public static class GameWorld
{
    public static System.Action<string> Output = System.Console.WriteLine;

    public static void Print(string line) => Output(line);

    public static void GiveItem(Inventory inventory, string name, int amount)
    {
        ItemDrop.ItemData same = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name && i.m_stack + amount <= i.m_shared.m_maxStackSize);
        if (same != null) { same.m_stack += amount; inventory.Changed(false, false); return; }
        ItemDrop.ItemData template = ItemTemplates.TryGetValue(name, out var t) ? t : new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = 50 } };
        ItemDrop.ItemData item = template.Clone();
        item.m_stack = amount;
        for (int y = 0; y < inventory.GetHeight(); y++)
        for (int x = 0; x < inventory.GetWidth(); x++)
            if (inventory.GetItemAt(x, y) == null) { inventory.AddItem(item, x, y); return; }
        ItemDrop.DropItem(item, amount, Vector3.zero);
    }

    public static readonly Dictionary<string, ItemDrop.ItemData> ItemTemplates = new Dictionary<string, ItemDrop.ItemData>();

    public static bool PutOnStand(Humanoid user, ItemDrop.ItemData item, ref string held)
    {
        if (held != null || item == null) return false;
        held = item.m_shared.m_name;
        if (item.m_equipped) user.UnequipItem(item);
        user.GetInventory().RemoveItem(item);
        return true;
    }
}
