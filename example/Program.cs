// The host's part, as the game and the mod loader would play it: load Cogling and then the plug-in, build one
// antenna area, let a cogling work, and call it to an antenna standing on a floor under a roof.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Cogling;
using UnityEngine;

// Cogling is loaded first because the plug-in depends on it and patches its members while it
// wakes.
Chainloader.Load<Cogling.Plugin>();
Chainloader.Load<CoglingReimagined.Plugin>();

T Place<T>(string name, float x) where T : Component, new()
{
    var component = new GameObject(name).AddComponent<T>();
    component.transform.position = new Vector3(x, 0, 0);
    return component;
}
ItemDrop Item(string name) => new GameObject(name).AddComponent<ItemDrop>();
var (coal, ore, copper, wood, fineWood, barley, flour) = (Item("Coal"), Item("CopperOre"), Item("Copper"), Item("Wood"),
    Item("FineWood"), Item("Barley"), Item("BarleyFlour"));
// A locked chest has m_private set, so ContainerAccess.MayUse turns it down and Work leaves it out
// of the usable chests.
Container Chest(float x, bool locked, params (ItemDrop item, int stack)[] items)
{
    var chest = Place<Container>("piece_chest_wood", x);
    chest.m_private = locked;
    chest.GetInventory().GetAllItems().AddRange(items.Select(i => new ItemDrop.ItemData { m_dropPrefab = i.item.gameObject, m_stack = i.stack }));
    return chest;
}
Smelter Station(string name, float x, ItemDrop? fuel, int maxOre, params (ItemDrop from, ItemDrop to)[] conversions)
{
    var station = Place<Smelter>(name, x);
    // The station needs a ZNetView because the room left and the loaded amount are read from its
    // ZDO.
    station.gameObject.AddComponent<ZNetView>();
    station.m_fuelItem = fuel!;
    station.m_maxOre = maxOre;
    station.m_conversion.AddRange(conversions.Select(c => new Smelter.ItemConversion { m_from = c.from, m_to = c.to }));
    return station;
}

// Every piece lies between x 1 and x 30, inside this 50-unit area around the origin; that includes
// the private chest at 30.
var network = new Network(Vector3.zero, 50);
Chest(4, false, (ore, 30));
Chest(8, false, (coal, 80));
var woodChest = Chest(12, false, (wood, 45), (fineWood, 10));
Chest(1, false, (barley, 10));
Chest(30, true, (coal, 100));
Station("windmill", 2, null, 10, (barley, flour));
Station("smelter(Clone)", 5, coal, 10, (ore, copper));
Station("charcoal_kiln", 10, null, 50, (wood, coal), (fineWood, coal));
foreach (var chest in Chests.Stored(network))
{
    var items = chest.GetInventory().GetAllItems().Select(i => $"{i.m_stack} {i.m_dropPrefab.name}");
    Console.WriteLine($"Chest at x={chest.transform.position.x}{(chest.m_private ? ", private" : "")}: {string.Join(", ", items)}");
}
foreach (var station in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
{
    Console.WriteLine($"{Utils.GetPrefabName(station.gameObject)} at x={station.transform.position.x}, room for {station.m_maxOre}");
}

var cogling = Place<ZNetView>("cogling", 0);
void Work()
{
    // The list of chests stays fixed for the whole call, but their stacks are read live, so each
    // job sees what earlier jobs took.
    var usable = Chests.Stored(network).Where(ContainerAccess.MayUse).ToList();
    // Next is patched by the plug-in, so the plug-in chooses the feeds printed here. The loop ends
    // when Next returns null.
    while (Tending.Next(network, cogling.transform.position, usable) is { } feed)
    {
        var zdo = feed.View.GetZDO();
        float Loaded() => feed.Ore ? zdo.GetInt(ZDOVars.s_queued, 0) : zdo.GetFloat(ZDOVars.s_fuel, 0);
        var before = Loaded();
        var job = new CoglingJob(feed, network, cogling);
        var (state, taken) = (JobState.Working, 0);
        while (state == JobState.Working)
        {
            // The clock moves only here. A 4-unit walk at the job's speed of 2 units per second
            // ends after 2 s, which is four steps of 0.5 s.
            Time.time += 0.5f;
            state = job.Step(0.5f);
            // The carried stack is cleared once it is loaded, so the largest stack seen is what
            // was taken.
            taken = Math.Max(taken, Carried.Read(job.Zdo)?.m_stack ?? 0);
        }
        Console.WriteLine($"{Utils.GetPrefabName(feed.Station.gameObject),-13} {feed.Item,-9} wants {feed.Wants,2}, took {taken,2}, "
            + $"loaded {Loaded() - before,2} ({(feed.Ore ? "queued" : "fuel")} now {Loaded()}): {state}");
    }
    Console.WriteLine("No more work.");
}
Work();
var delivery = new ItemDrop.ItemData { m_dropPrefab = wood.gameObject, m_stack = 30 };
// A second Wood stack in the same chest gives the next Work call more wood than the first call
// left.
woodChest.GetInventory().GetAllItems().Add(delivery);
Console.WriteLine($"{delivery.m_stack} {delivery.m_dropPrefab.name} arrive at x={woodChest.transform.position.x}.");
Work();

ZoneSystem.instance.Solids.AddRange(new[] { 0f, 10f, 14f });
var antenna = new Vector3(20, 10, 0);
Console.WriteLine($"Antenna at {antenna}; solid heights there: {string.Join(", ", ZoneSystem.instance.Solids)}.");
cogling.gameObject.AddComponent<ZSyncTransform>();
var ai = cogling.gameObject.AddComponent<CoglingAI>();
// With the plug-in's transpiler, the call spot lands on the floor at 10 the antenna stands on, not
// on the roof at 14.
ai.Called(antenna);
// The plug-in's prefix runs here; the next line prints where the transform and the ZDO then place
// the cogling.
ai.Gathered(antenna);
Console.WriteLine($"Call spot {ai._callSpot}; the cogling stands at {cogling.transform.position}, the network sees it at {cogling.GetZDO().GetPosition()}.");
