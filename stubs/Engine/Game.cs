// Stand-in for the game's own types: only the members that the plug-in, the Cogling stand-in and the host call.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem
{
    public static ZoneSystem instance = new();

    /// <summary>The heights of the solid surfaces (ground, floors, roofs), set by the host.</summary>
    public readonly List<float> Solids = new();

    /// <summary>The highest solid height at or below p.y + margin.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int margin)
    {
        var below = Solids.Where(h => h <= p.y + margin).ToList();
        height = below.Count > 0 ? below.Max() : 0;
        return below.Count > 0;
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>The stand-in moves nothing on its own, so there is nothing to stop.</summary>
    public void StopMoving()
    {
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The host says whether this machine owns the object.</summary>
    public bool Owner = true;
    private readonly ZDO _zdo = new();

    public bool IsValid() => _zdo != null;
    public bool IsOwner() => Owner;
    public ZDO GetZDO() => _zdo;
}

public class ZDO
{
    private readonly Dictionary<string, object> _values = new();
    private Vector3 _position;

    public void Set(string name, object value) => _values[name] = value;
    public T Get<T>(string name, T fallback) => _values.TryGetValue(name, out var value) && value is T found ? found : fallback;
    public int GetInt(string name, int fallback) => Get(name, fallback);
    public float GetFloat(string name, float fallback) => Get(name, fallback);
    public string GetString(string name, string fallback) => Get(name, fallback);
    public void SetPosition(Vector3 position) => _position = position;
    public Vector3 GetPosition() => _position;
}

public static class ZDOVars
{
    public static readonly string s_queued = "queued", s_fuel = "fuel";
}

public class ZSyncTransform : MonoBehaviour
{
    public void SyncNow() => GetComponent<ZNetView>().GetZDO().SetPosition(transform.position);
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public List<ItemConversion> m_conversion = new();
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20;
}

public class Container : MonoBehaviour
{
    private readonly Inventory _inventory = new();
    public bool m_private;

    public Inventory GetInventory() => _inventory;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new();

    public List<ItemDrop.ItemData> GetAllItems() => _items;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack;
    }

    public ItemData m_itemData = new();
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}
