using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Cogling;
using CoglingReimagined;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One antenna area per test, far from the others. The plug-ins load once, before any test runs Cogling code.
/// </summary>
internal sealed class Scene
{
    internal static readonly ConfigFile Config;
    private static readonly Dictionary<string, ItemDrop> Items = new();
    private static int _count;
    internal readonly Network Network;
    internal readonly float X = 1000 * ++_count;

    static Scene()
    {
        Chainloader.Load<Cogling.Plugin>();
        Config = Chainloader.Load<CoglingReimagined.Plugin>().Config;
    }

    internal Scene() => Network = new Network(new Vector3(X, 0, 0), 50);

    internal static Rules Rules => CoglingReimagined.Plugin.ActiveRules!;

    /// <summary>Runs the action with a setting changed, then puts the setting back.</summary>
    internal static void With<T>(string section, string key, T value, Action action)
    {
        var entry = Config.Bind(section, key, value, "");
        var old = entry.Value;
        entry.Value = value;
        try { action(); } finally { entry.Value = old; }
    }

    internal static ItemDrop Item(string name) =>
        Items.TryGetValue(name, out var item) ? item : Items[name] = new GameObject(name).AddComponent<ItemDrop>();

    internal T Place<T>(string name, float x) where T : Component, new()
    {
        var component = new GameObject(name).AddComponent<T>();
        component.transform.position = new Vector3(X + x, 0, 0);
        return component;
    }

    internal Container Chest(float x, params (string item, int stack)[] items)
    {
        var chest = Place<Container>("piece_chest", x);
        chest.GetInventory().GetAllItems().AddRange(items.Select(i => new ItemDrop.ItemData { m_dropPrefab = Item(i.item).gameObject, m_stack = i.stack }));
        return chest;
    }

    /// <summary>A kiln turns its inputs into coal and burns nothing; other stations burn coal.</summary>
    internal Smelter Station(string prefab, float x, params string[] inputs)
    {
        var station = Place<Smelter>(prefab, x);
        station.gameObject.AddComponent<ZNetView>();
        station.m_fuelItem = prefab == "charcoal_kiln" ? null! : Item("Coal");
        station.m_conversion.AddRange(inputs.Select(i => new Smelter.ItemConversion { m_from = Item(i), m_to = Item("Coal") }));
        return station;
    }

    internal static ZDO Zdo(Component station) => station.GetComponent<ZNetView>().GetZDO();

    internal List<Container> Usable() => Chests.Stored(Network).Where(ContainerAccess.MayUse).ToList();

    internal Tending.Feed? Next() => Tending.Next(Network, new Vector3(X, 0, 0), Usable());

    internal CoglingJob Job(Tending.Feed feed) => new(feed, Network, Place<ZNetView>("cogling", 0));

    /// <summary>Steps the job while the clock advances, until it ends or the time is up.</summary>
    internal static JobState Run(CoglingJob job, float seconds = 200)
    {
        var state = JobState.Working;
        for (var end = Time.time + seconds; state == JobState.Working && Time.time < end;)
        {
            Time.time += 0.5f;
            state = job.Step(0.5f);
        }
        return state;
    }
}
