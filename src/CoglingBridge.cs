/*
 * Binds by reflection to the companion plugin's internal types, so the rest of the code can read
 * and drive its tending jobs, antenna area, chests and AI state. The constructor resolves every
 * member once. It throws if the plugin is absent, is not version 1.0.0, or has a type, member or
 * checked signature that differs. A constructed bridge therefore means every lookup succeeded. The
 * accessors only cast field values and invoke the cached members with boxed arguments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using F = System.Reflection.BindingFlags;

namespace CoglingReimagined;

internal sealed class CoglingBridge
{
    private readonly Type _feed;
    private readonly MethodInfo _area, _stored, _mayUse, _finish;
    private readonly FieldInfo _enabled, _claims, _jobFeed, _jobNetwork, _source, _count, _phase, _until;
    private readonly MethodInfo _jobZdo, _readCarried, _putDown;
    private readonly object _toChest, _opening;
    private readonly FieldInfo _callSpot, _gathered;
    private readonly Dictionary<string, FieldInfo> _fields = new();

    internal readonly MethodInfo Next, StillWanted, Step, Reroute, Abandon;
    internal readonly MethodInfo Called, Gathered;

    internal CoglingBridge()
    {
        // Both helpers search public and non-public, static and instance members. A missing name
        // throws instead of yielding null, and an overloaded method name makes GetMethod throw
        // AmbiguousMatchException.
        MethodInfo Method(Type type, string name) => type.GetMethod(name, F.Public | F.NonPublic | F.Static | F.Instance)
            ?? throw new MissingMethodException(type.FullName, name);
        FieldInfo Field(Type type, string name) => type.GetField(name, F.Public | F.NonPublic | F.Static | F.Instance)
            ?? throw new MissingFieldException(type.FullName, name);

        // The dictionary indexer throws KeyNotFoundException when the plugin is not loaded.
        var plugin = Chainloader.PluginInfos["nick.Cogling"];
        if (plugin.Metadata.Version != new Version(1, 0, 0))
        {
            throw new NotSupportedException("This build supports Cogling 1.0.0 only. A newer version needs compatibility verification.");
        }
        var assembly = plugin.Instance!.GetType().Assembly;
        // Types are looked up with throwOnError set, so a missing type throws instead of returning
        // null.
        Type Type(string name) => assembly.GetType($"Cogling.{name}", true)!;

        var tending = Type("Tending");
        var job = Type("CoglingJob");
        _feed = tending.GetNestedType("Feed", F.Public | F.NonPublic | F.Static | F.Instance)
            ?? throw new TypeLoadException("Cogling.Tending.Feed missing");
        Next = Method(tending, nameof(Next));
        StillWanted = Method(tending, nameof(StillWanted));
        Step = Method(job, nameof(Step));
        _area = Method(Type("Antenna"), "InArea");
        _stored = Method(Type("Chests"), "Stored");
        _mayUse = Method(Type("ContainerAccess"), "MayUse");
        _enabled = Field(Type("Plugin"), "TendSmelters");
        _claims = Field(tending, "Claimed");
        _jobFeed = Field(job, "_feed");
        _jobNetwork = Field(job, "_network");
        _source = Field(job, "_source");
        _count = Field(job, "_takeCount");
        _phase = Field(job, "_phase");
        _until = Field(job, "_until");
        _finish = Method(job, "Finish");
        Reroute = Method(job, nameof(Reroute));
        Abandon = Method(job, nameof(Abandon));
        _jobZdo = Method(job, "get_Zdo");
        _readCarried = Method(Type("Carried"), "Read");
        _putDown = Method(job, "PutDown");
        // The phase values are parsed from the enum type of the job's phase field. This lets them
        // be compared with the boxed field value without a compile-time reference to that enum.
        _toChest = Enum.Parse(_phase.FieldType, "ToChest");
        _opening = Enum.Parse(_phase.FieldType, "Opening");
        var ai = Type("CoglingAI");
        Called = Method(ai, nameof(Called));
        Gathered = Method(ai, nameof(Gathered));
        _callSpot = Field(ai, "_callSpot");
        _gathered = Field(ai, "_gathered");
        // Gathered must be a void method with one argument. The call-spot and gathered fields must
        // have exactly the types that the casts in CallSpot and HasGathered expect.
        if (Gathered.ReturnType != typeof(void) || Gathered.GetParameters().Length != 1
            || _callSpot.FieldType != typeof(Vector3) || _gathered.FieldType != typeof(bool))
        {
            throw new NotSupportedException("Cogling antenna call signatures changed.");
        }
        foreach (var name in new[] { "Station", "View", "Item", "Wants", "Ore", "Chest", "Stack", "Makes" })
        {
            _fields.Add(name, Field(_feed, name));
        }
        // Next must return the Feed type and take three arguments, and Step must take one argument
        // and return an enum.
        if (Next.ReturnType != _feed || Next.GetParameters().Length != 3 || Step.GetParameters().Length != 1 || !Step.ReturnType.IsEnum)
        {
            throw new NotSupportedException("Cogling method signatures changed.");
        }
    }

    /// <summary>
    /// The static field holds a BepInEx config entry, and its current Value is read on every
    /// access.
    /// </summary>
    internal bool TendingEnabled => ((BepInEx.Configuration.ConfigEntry<bool>)_enabled.GetValue(null)).Value;
    /// <summary>
    /// Claims are a static set of Unity instance IDs.
    /// </summary>
    internal bool Claimed(Smelter station) => ((HashSet<int>)_claims.GetValue(null))
        .Contains(station.GetInstanceID());
    internal bool InArea(object network, Vector3 position) => (bool)_area.Invoke(null, new[] { network, position });
    internal List<Container> Stored(object network) => (List<Container>)_stored.Invoke(null, new[] { network });
    internal bool MayUse(Container chest) => (bool)_mayUse.Invoke(null, new object[] { chest });
    internal object JobFeed(object job) => _jobFeed.GetValue(job)!;
    internal object JobNetwork(object job) => _jobNetwork.GetValue(job)!;
    internal Container? JobSource(object job) => _source.GetValue(job) as Container;
    internal int TakeCount(object job) => (int)_count.GetValue(job)!;
    internal void SetTakeCount(object job, int count) => _count.SetValue(job, count);
    /// <summary>
    /// True only in the phase named Taking, and only once the job's wait time has passed.
    /// </summary>
    internal bool IsTakingNow(object job) => _phase.GetValue(job).ToString() == "Taking" && Time.time >= (float)_until.GetValue(job)!;
    internal object CancelBeforeTaking(object job) => _finish.Invoke(job, new object[] { "extension: supplies reserved or job no longer needed" });

    internal bool IsDeliveringToChest(object job)
    {
        var phase = _phase.GetValue(job);
        return _toChest.Equals(phase) || _opening.Equals(phase);
    }

    /// <summary>
    /// Any item carried according to the job's ZDO is handed to PutDown before Finish runs.
    /// Finish's return value is passed back to the caller.
    /// </summary>
    internal object EndDelivery(object job, string reason)
    {
        var carried = (ItemDrop.ItemData?)_readCarried.Invoke(null, new[] { _jobZdo.Invoke(job, null) });
        if (carried != null)
        {
            _putDown.Invoke(job, new object[] { carried });
        }
        return _finish.Invoke(job, new object[] { reason })!;
    }
    internal bool HasGathered(BaseAI ai) => (bool)_gathered.GetValue(ai)!;
    internal Vector3 CallSpot(BaseAI ai) => (Vector3)_callSpot.GetValue(ai)!;

    internal Smelter? Station(object feed) => _fields["Station"].GetValue(feed) as Smelter;

    /// <summary>
    /// The Feed is created through a constructor that may be non-public, then filled field by
    /// field. Wants is the count to take, and Ore says whether the item is a machine input rather
    /// than fuel.
    /// </summary>
    internal object CreateFeed(Smelter station, Container chest, ItemDrop.ItemData stack, string item, int wants, bool ore)
    {
        var feed = Activator.CreateInstance(_feed, true)!;
        void Set(string name, object value) => _fields[name].SetValue(feed, value);
        Set("Station", station);
        Set("View", station.GetComponent<ZNetView>());
        Set("Item", item);
        Set("Wants", wants);
        Set("Ore", ore);
        Set("Chest", chest);
        Set("Stack", stack);
        return feed;
    }
}
