/*
 * Finds smelter, blast furnace and kiln work for the tending job, and decides whether an existing
 * feed should go on. Find scans valid machines inside the network area, nearest first. For each,
 * it builds a Feed for fuel or input from the nearest chest holding the item, and records a
 * FeedContext for that Feed in Contexts. Later hooks look up that context to call ContinueFeeding
 * and Budget. Both recheck the rules and, for kilns, stop once stored plus queued coal reaches the
 * coal target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CoglingReimagined;

internal sealed class FeedContext
{
    internal readonly Smelter Station;
    internal readonly string Item;
    internal readonly bool Input;
    internal readonly bool Kiln;

    internal FeedContext(Smelter station, string item, bool input, bool kiln)
    {
        Station = station;
        Item = item;
        Input = input;
        Kiln = kiln;
    }
}

internal static class MachineJobs
{
    /// <summary>
    /// Weakly keyed by the Feed object, so an entry lasts only as long as its feed. An entry also
    /// marks a feed as one this code created.
    /// </summary>
    internal static readonly ConditionalWeakTable<object, FeedContext> Contexts = new();

    private static bool IsKiln(Smelter station) => Utils.GetPrefabName(station.gameObject) == "charcoal_kiln";

    internal static bool Managed(Smelter station, Rules rules)
    {
        var name = Utils.GetPrefabName(station.gameObject);
        // Kilns follow the Kilns rule. The expression reads as Smelters && (name is smelter or
        // blastfurnace), and any other prefab is unmanaged.
        return name == "charcoal_kiln" ? rules.Kilns : rules.Smelters && name is "smelter" or "blastfurnace";
    }

    internal static List<Container> Supplies(object network) => Plugin.Bridge.Stored(network)
        .Where(c => c != null && c.GetInventory() != null && Plugin.Bridge.MayUse(c)).ToList();

    /// <summary>
    /// Sums in long and clamps to int.MaxValue, so many large stacks cannot overflow.
    /// </summary>
    internal static int Stock(IEnumerable<Container> chests, string prefab) => (int)Math.Min(int.MaxValue,
        chests.SelectMany(c => c.GetInventory().GetAllItems())
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && i.m_stack > 0)
            .Sum(i => (long)i.m_stack));

    private static IEnumerable<Smelter> Machines(object network) => UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None)
        .Where(s => s != null && s.GetComponent<ZNetView>() is { } view && view.IsValid() && Plugin.Bridge.InArea(network, s.transform.position));

    /// <summary>
    /// Items already queued in kilns are counted toward the coal target, and negative queued counts
    /// are treated as zero.
    /// </summary>
    private static int QueuedCoal(IEnumerable<Smelter> machines) =>
        machines.Where(IsKiln).Sum(s => Math.Max(0, s.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_queued, 0)));

    /// <summary>
    /// Returns how many items a feed may take now. Zero cancels the feed, and non-kiln machines are
    /// unlimited. Kilns get KilnLoad, with room equal to capacity minus the items already queued.
    /// </summary>
    internal static int Budget(FeedContext context, object network, Rules rules)
    {
        if (!rules.Enabled || context.Station == null || !Managed(context.Station, rules) || !Plugin.Bridge.TendingEnabled)
        {
            return 0;
        }
        var view = context.Station.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !Plugin.Bridge.InArea(network, context.Station.transform.position))
        {
            return 0;
        }
        if (!context.Kiln)
        {
            return int.MaxValue;
        }
        if (!rules.Woods.Contains(context.Item))
        {
            return 0;
        }
        var chests = Supplies(network);
        return LoadingPolicy.KilnLoad(Stock(chests, context.Item), rules.Reserve, Stock(chests, "Coal"),
            QueuedCoal(Machines(network)), rules.CoalTarget, context.Station.m_maxOre - view.GetZDO().GetInt(ZDOVars.s_queued, 0));
    }

    internal static bool ContinueFeeding(FeedContext context, object network, Rules rules)
    {
        if (!rules.Enabled || context.Station == null || !Managed(context.Station, rules) || !Plugin.Bridge.TendingEnabled)
        {
            return false;
        }
        if (!context.Kiln)
        {
            return true;
        }
        // The sum is taken in long, so stock near int.MaxValue plus queued coal cannot overflow.
        return rules.Woods.Contains(context.Item) && (long)Stock(Supplies(network), "Coal") + QueuedCoal(Machines(network)) < rules.CoalTarget;
    }

    internal static object? Find(object network, Vector3 from, List<Container> usable, Rules rules)
    {
        var machines = Machines(network).ToList();
        var chests = Supplies(network);
        int coal = Stock(chests, "Coal"), queuedCoal = QueuedCoal(machines);
        // Stations are tried nearest to the caller first. Coal stock and queued coal are measured
        // once for the whole scan.
        foreach (var station in machines.Where(s => Managed(s, rules)).OrderBy(s => (s.transform.position - from).sqrMagnitude))
        {
            if (Plugin.Bridge.Claimed(station)) continue;
            var zdo = station.GetComponent<ZNetView>().GetZDO();
            int counted = Math.Max(0, zdo.GetInt(ZDOVars.s_queued, 0));
            bool kiln = IsKiln(station);
            var accepted = station.m_conversion
                .Where(c => c?.m_from != null && (!kiln || rules.Woods.Contains(c.m_from.name)))
                .Select(c => c.m_from.name).Distinct().ToArray();
            // Queued items are read from the ZDO strings item0, item1 and onward, up to the
            // smaller of the queued count and the capacity.
            var queued = Enumerable.Range(0, Math.Min(counted, station.m_maxOre))
                .Select(i => zdo.GetString($"item{i}", ""));
            var input = LoadingPolicy.ChooseInput(accepted, queued, name => Stock(usable, name));

            // Fuel comes first for a machine that has queued items or an available input. Wants is
            // the whole free fuel room: for example, a maximum of 20 with 7.5 stored gives 12.
            if (!kiln && station.m_fuelItem != null && (counted > 0 || input != null))
            {
                int wants = Mathf.FloorToInt(station.m_maxFuel - zdo.GetFloat(ZDOVars.s_fuel, 0));
                if (FindStack(station, station.m_fuelItem.name, wants, false, false, usable) is { } fuel)
                {
                    return fuel;
                }
            }
            // The input is chosen by stock in usable, while the kiln cap uses stock across all
            // permitted network chests.
            if (input != null && counted < station.m_maxOre)
            {
                int wants = station.m_maxOre - counted;
                if (kiln)
                {
                    wants = LoadingPolicy.KilnLoad(Stock(chests, input), rules.Reserve, coal, queuedCoal, rules.CoalTarget, wants);
                }
                if (FindStack(station, input, wants, true, kiln, usable) is { } feed)
                {
                    return feed;
                }
            }
        }
        return null;
    }

    private static object? FindStack(Smelter station, string item, int wants, bool input, bool kiln, List<Container> usable)
    {
        // Zero or negative wants yields no feed, which also covers kilns already at the coal
        // target.
        if (wants <= 0)
        {
            return null;
        }
        foreach (var chest in usable.Where(c => c != null && c.GetInventory() != null)
            .OrderBy(c => (c.transform.position - station.transform.position).sqrMagnitude))
        {
            // Takes the largest matching stack in the nearest chest, caps the count at wants, and
            // registers the feed's context before returning it.
            var stack = chest.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item && i.m_stack > 0)
                .OrderByDescending(i => i.m_stack).FirstOrDefault();
            if (stack != null)
            {
                var feed = Plugin.Bridge.CreateFeed(station, chest, stack, item, Math.Min(wants, stack.m_stack), input);
                Contexts.Add(feed, new FeedContext(station, item, input, kiln));
                return feed;
            }
        }
        return null;
    }
}
