// Stand-in for the Cogling mod (nick.Cogling 1.0.0): only the members that CoglingBridge resolves and the host
// calls, written from those callers. Coglings feed smelting stations from the chests in an antenna's area.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Cogling;

[BepInPlugin("nick.Cogling", "Cogling", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public static ConfigEntry<bool> TendSmelters;
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        TendSmelters = Config.Bind("Work", "TendSmelters", true, "Coglings feed smelters, furnaces and kilns.");
    }
}

/// <summary>The area an antenna covers.</summary>
public class Network
{
    public readonly Vector3 Centre;
    public readonly float Radius;

    public Network(Vector3 centre, float radius)
    {
        Centre = centre;
        Radius = radius;
    }
}

public static class Antenna
{
    public static bool InArea(Network network, Vector3 position) => (position - network.Centre).sqrMagnitude <= network.Radius * network.Radius;
}

public static class Chests
{
    public static List<Container> Stored(Network network) => UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
        .Where(c => Antenna.InArea(network, c.transform.position)).ToList();
}

public static class ContainerAccess
{
    public static bool MayUse(Container chest) => !chest.m_private;
}

/// <summary>The stack a carrier holds lives in its ZDO.</summary>
public static class Carried
{
    public static ItemDrop.ItemData Read(ZDO zdo) => zdo.Get<ItemDrop.ItemData>("carried", null);
    internal static void Write(ZDO zdo, ItemDrop.ItemData stack) => zdo.Set("carried", stack);
}

public static class Tending
{
    /// <summary>Instance IDs of the stations that running jobs hold.</summary>
    public static readonly HashSet<int> Claimed = new();

    public class Feed
    {
        public Smelter Station;
        public ZNetView View;
        public string Item;
        public int Wants;
        public bool Ore;
        public Container Chest;
        public ItemDrop.ItemData Stack;
        public string Makes;
    }

    internal static int Room(Smelter station, bool ore)
    {
        var zdo = station.GetComponent<ZNetView>().GetZDO();
        return ore ? station.m_maxOre - zdo.GetInt(ZDOVars.s_queued, 0) : Mathf.FloorToInt(station.m_maxFuel - zdo.GetFloat(ZDOVars.s_fuel, 0));
    }

    /// <summary>The nearest unclaimed station in the area, fed from the nearest chest holding anything it takes.</summary>
    public static Feed Next(Network network, Vector3 from, List<Container> usable)
    {
        if (!Plugin.TendSmelters.Value)
        {
            return null;
        }
        foreach (var station in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None)
            .Where(s => !Claimed.Contains(s.GetInstanceID()) && Antenna.InArea(network, s.transform.position))
            .OrderBy(s => (s.transform.position - from).sqrMagnitude))
        {
            foreach (var chest in usable.OrderBy(c => (c.transform.position - station.transform.position).sqrMagnitude))
            {
                foreach (var stack in chest.GetInventory().GetAllItems())
                {
                    var name = stack.m_dropPrefab.name;
                    var conversion = station.m_conversion.FirstOrDefault(c => c.m_from.name == name);
                    bool fuel = station.m_fuelItem != null && station.m_fuelItem.name == name;
                    int room = fuel || conversion != null ? Room(station, !fuel) : 0;
                    if (room > 0 && stack.m_stack > 0)
                    {
                        return new Feed
                        {
                            Station = station, View = station.GetComponent<ZNetView>(), Item = name, Wants = Math.Min(room, stack.m_stack),
                            Ore = !fuel, Chest = chest, Stack = stack, Makes = conversion?.m_to.name,
                        };
                    }
                }
            }
        }
        return null;
    }

    public static bool StillWanted(Feed feed, Network network) => feed.Station != null && feed.View.IsValid()
        && Antenna.InArea(network, feed.Station.transform.position) && Room(feed.Station, feed.Ore) > 0;
}

public enum JobState { Working, Done, Failed }

/// <summary>One trip: chest, station, and a chest again for what did not fit.</summary>
public class CoglingJob
{
    public enum Phase { ToSource, Taking, ToStation, ToChest, Opening, Done }

    private const float Speed = 2f, Wait = 1f;
    public readonly Tending.Feed _feed;
    public readonly Network _network;
    public Container _source, _chest;
    public int _takeCount;
    public Phase _phase;
    public float _until;
    private readonly ZNetView _carrier;
    private Vector3 _to;

    public CoglingJob(Tending.Feed feed, Network network, ZNetView carrier)
    {
        _feed = feed;
        _network = network;
        _carrier = carrier;
        _source = feed.Chest;
        _takeCount = feed.Wants;
        Tending.Claimed.Add(feed.Station.GetInstanceID());
        WalkTo(_source.transform.position, Phase.ToSource);
    }

    public ZDO Zdo => _carrier.GetZDO();

    public JobState Step(float dt)
    {
        if (_phase == Phase.Done || Time.time < _until)
        {
            return _phase == Phase.Done ? JobState.Done : JobState.Working;
        }
        _carrier.transform.position = _to;
        switch (_phase)
        {
            case Phase.ToSource:
                WaitFor(Phase.Taking);
                return JobState.Working;
            case Phase.Taking:
                if (!Tending.StillWanted(_feed, _network))
                {
                    return Finish("the station no longer wants it");
                }
                var stack = _feed.Stack;
                int count = Math.Min(_takeCount, stack.m_stack);
                stack.m_stack -= count;
                if (stack.m_stack == 0)
                {
                    _source.GetInventory().GetAllItems().Remove(stack);
                }
                Carried.Write(Zdo, new ItemDrop.ItemData { m_dropPrefab = stack.m_dropPrefab, m_stack = count });
                WalkTo(_feed.Station.transform.position, Phase.ToStation);
                return JobState.Working;
            case Phase.ToStation:
                return Load();
            case Phase.ToChest:
                WaitFor(Phase.Opening);
                return JobState.Working;
            default:
                if (!Chests.Stored(_network).Contains(_chest) || !ContainerAccess.MayUse(_chest))
                {
                    return Reroute("the chest is gone");
                }
                _chest.GetInventory().GetAllItems().Add(Carried.Read(Zdo));
                Carried.Write(Zdo, null);
                return End(JobState.Done);
        }
    }

    /// <summary>Fuel raises the fuel level; an input fills the next item slot. What does not fit goes to a chest.</summary>
    private JobState Load()
    {
        var carried = Carried.Read(Zdo);
        var zdo = _feed.View.GetZDO();
        int count = Math.Max(0, Math.Min(carried.m_stack, Tending.Room(_feed.Station, _feed.Ore)));
        if (_feed.Ore)
        {
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            for (int i = 0; i < count; i++)
            {
                zdo.Set($"item{queued + i}", _feed.Item);
            }
            zdo.Set(ZDOVars.s_queued, queued + count);
        }
        else
        {
            zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel, 0) + count);
        }
        carried.m_stack -= count;
        if (carried.m_stack == 0)
        {
            Carried.Write(Zdo, null);
            return End(JobState.Done);
        }
        _chest = null;
        return Reroute("the station is full");
    }

    /// <summary>Carries the stack to the nearest usable chest other than the current one.</summary>
    public JobState Reroute(string reason)
    {
        var next = Chests.Stored(_network).Where(c => c != _chest && ContainerAccess.MayUse(c))
            .OrderBy(c => (c.transform.position - _carrier.transform.position).sqrMagnitude).FirstOrDefault();
        if (next == null)
        {
            return Finish(reason);
        }
        _chest = next;
        WalkTo(next.transform.position, Phase.ToChest);
        return JobState.Working;
    }

    /// <summary>Ends the job early; a carried stack stays held.</summary>
    public JobState Finish(string reason)
    {
        Plugin.Log.LogInfo($"Job ended: {reason}");
        return End(JobState.Failed);
    }

    public void Abandon() => Finish("abandoned");

    /// <summary>Drops the stack into the world at the carrier.</summary>
    public void PutDown(ItemDrop.ItemData item)
    {
        var drop = new GameObject(item.m_dropPrefab.name + "(Clone)").AddComponent<ItemDrop>();
        drop.m_itemData = item;
        drop.transform.position = _carrier.transform.position;
        Carried.Write(Zdo, null);
    }

    private JobState End(JobState state)
    {
        Tending.Claimed.Remove(_feed.Station.GetInstanceID());
        _phase = Phase.Done;
        return state;
    }

    private void WalkTo(Vector3 to, Phase next)
    {
        _until = Time.time + (float)Math.Sqrt((to - _carrier.transform.position).sqrMagnitude) / Speed;
        _to = to;
        _phase = next;
    }

    private void WaitFor(Phase next)
    {
        _until = Time.time + Wait;
        _phase = next;
    }
}

public class CoglingAI : BaseAI
{
    public Vector3 _callSpot;
    public bool _gathered;

    /// <summary>The call spot is the antenna's position on the top-most solid; the antenna's height when there is none.</summary>
    public void Called(Vector3 antenna)
    {
        var spot = antenna;
        if (ZoneSystem.instance.GetSolidHeight(spot, out var height, 1000))
        {
            spot.y = height;
        }
        _callSpot = spot;
        _gathered = false;
    }

    public void Gathered(Vector3 antenna) => _gathered = true;
}
