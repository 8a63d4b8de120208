/*
 * Runs choices and whole jobs through the Cogling members the plug-in patches. Each fact builds a
 * Scene, places chests and stations along x, and asserts what Tending.Next, Tending.StillWanted,
 * CoglingJob.Step or CoglingAI produce. KilnScene, Delivery and Antenna also serve RuleTests.
 * Tending.Claimed, TendSmelters and the Cogling metadata are static and shared, so a fact that
 * changes them puts them back itself.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Cogling;
using CoglingReimagined;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>One test a job, each through the Cogling members that the plug-in patches.</summary>
public class JobTests
{
    [Fact]
    public void StartPatchesEveryTargetAndRefusesAnotherCoglingVersion()
    {
        _ = new Scene();
        var bridge = CoglingReimagined.Plugin.Bridge;
        var targets = new[] { bridge.Next, bridge.StillWanted, bridge.Step, bridge.Reroute, bridge.Abandon, bridge.Called, bridge.Gathered };
        Assert.NotNull(CoglingReimagined.Plugin.ActiveRules);
        Assert.All(targets, t => Assert.Contains("CoglingReimagined", Harmony.GetPatchInfo(t).Owners));

        // Counts every prefix, postfix and transpiler on the targets, whoever owns them, so a
        // second load that patched anything would raise the count.
        int Patches() => targets.Sum(t => Harmony.GetPatchInfo(t) is var p ? p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count : 0);
        var before = Patches();
        var info = Chainloader.PluginInfos["nick.Cogling"];
        var metadata = info.Metadata;
        var output = new StringWriter();
        var console = Console.Out;
        // Pretends Cogling 1.0.1 is loaded and captures the console. Both are restored in finally
        // so that later facts see the real metadata and console.
        info.Metadata = new BepInPlugin("nick.Cogling", "Cogling", "1.0.1");
        Console.SetOut(output);
        try
        {
            Chainloader.Load<CoglingReimagined.Plugin>();
        }
        finally
        {
            Console.SetOut(console);
            info.Metadata = metadata;
        }
        Assert.Contains("supports Cogling 1.0.0 only", output.ToString());
        // The refusal is logged and the count is unchanged, so the version is rejected before
        // anything is patched.
        Assert.Equal(before, Patches());
    }

    [Fact]
    public void SmelterGetsFuelBeforeInputWhileOtherStationsKeepCoglingsFeed()
    {
        var scene = new Scene();
        scene.Chest(1, ("Barley", 5));
        scene.Chest(2, ("CopperOre", 30));
        scene.Chest(6, ("Coal", 40));
        var mill = scene.Station("windmill", 1, "Barley");
        var smelter = scene.Station("smelter", 3, "CopperOre");

        Assert.Same(mill, scene.Next()!.Station);
        // Claiming the windmill makes the next call skip it. It is released at once because
        // Claimed is shared by every fact.
        Tending.Claimed.Add(mill.GetInstanceID());
        var feed = scene.Next()!;
        Tending.Claimed.Remove(mill.GetInstanceID());
        // The ore chest at 2 is nearer the smelter at 3 than the coal chest at 6, yet the smelter
        // is sent 20 of the 40 coal first.
        Assert.Equal((smelter, "Coal", 20, false), (feed.Station, feed.Item, feed.Wants, feed.Ore));
    }

    /// <summary>A kiln that also takes a wood outside Woods, which lies in the nearest chest.</summary>
    private static (Scene, Smelter, Container) KilnScene()
    {
        var scene = new Scene();
        // This chest at 1 is nearer the kiln at 2 than the Wood chest at 4, so only the Woods
        // setting keeps its wood from being chosen.
        scene.Chest(1, ("YggdrasilWood", 100));
        var chest = scene.Chest(4, ("Wood", 45), ("Coal", 70));
        var kiln = scene.Station("charcoal_kiln", 2, "YggdrasilWood", "Wood");
        kiln.m_maxOre = 50;
        return (scene, kiln, chest);
    }

    [Fact]
    public void KilnGetsOnlyConfiguredWoodWithinReserveAndCoalTarget()
    {
        var (scene, kiln, _) = KilnScene();
        var feed = scene.Next()!;
        // Free slots 50, wood 45 less the reserve 20, coal target 100 less 70 stored: 25.
        Assert.Equal((kiln, "Wood", 25), (feed.Station, feed.Item, feed.Wants));
    }

    [Fact]
    public void KilnFeedIsNoLongerWantedOnceCoalReachesTarget()
    {
        var (scene, _, chest) = KilnScene();
        var feed = scene.Next()!;
        Assert.True(Tending.StillWanted(feed, scene.Network));
        // Index 1 is the Coal stack; 100 coal reaches the default target of 100.
        chest.GetInventory().GetAllItems()[1].m_stack = 100;
        Assert.False(Tending.StillWanted(feed, scene.Network));
    }

    [Fact]
    public void JobTakesNoMoreThanTheBudgetAtTheMomentOfTaking()
    {
        var (scene, kiln, chest) = KilnScene();
        var job = scene.Job(scene.Next()!);
        // The feed was chosen at 70 coal and wants 25. With coal raised to 90 before the cogling
        // reaches the chest, only 10 is left to the target, so 10 are loaded and 35 of the 45 wood
        // stay.
        chest.GetInventory().GetAllItems()[1].m_stack = 90;
        Assert.Equal(JobState.Done, Scene.Run(job));
        Assert.Equal(10, Scene.Zdo(kiln).GetInt(ZDOVars.s_queued, 0));
        Assert.Equal(35, chest.GetInventory().GetAllItems()[0].m_stack);
    }

    /// <summary>A smelter job whose station fills up on the way, so 8 ore go back to a chest 80 away.</summary>
    internal static (Scene, CoglingJob, Container) Delivery()
    {
        var scene = new Scene();
        var chest = scene.Chest(40, ("CopperOre", 30));
        var smelter = scene.Station("smelter", -40, "CopperOre");
        Scene.Zdo(smelter).Set(ZDOVars.s_fuel, 20f);
        var job = scene.Job(scene.Next()!);
        // Runs until the ore is taken and the cogling walks the 80 units to the smelter. Then 8
        // queued items shrink the room, so part of the load is left over.
        while (job._phase != CoglingJob.Phase.ToStation)
        {
            Scene.Run(job, 0.5f);
        }
        Scene.Zdo(smelter).Set(ZDOVars.s_queued, 8);
        while (job._phase != CoglingJob.Phase.ToChest)
        {
            Scene.Run(job, 0.5f);
        }
        return (scene, job, chest);
    }

    [Fact]
    public void ChestDeliveryEndsAfterThirtySecondsWithTheStackPutDown()
    {
        var (_, job, chest) = Delivery();
        // The walk back is 80 units at 2 units per second, which takes 40 s, longer than the 30 s
        // a delivery may last. So the job fails, the 8 ore are dropped in the world, and the chest
        // keeps the 20 left after the take of 10.
        Assert.Equal(JobState.Failed, Scene.Run(job));
        Assert.Null(Carried.Read(job.Zdo));
        Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_stack == 8);
        Assert.Equal(20, chest.GetInventory().GetAllItems().Sum(i => i.m_stack));
    }

    /// <summary>An antenna on a floor at 10 under a roof at 14.</summary>
    internal static (Scene, CoglingAI, Vector3) Antenna(float antennaHeight = 10)
    {
        var scene = new Scene();
        // A fresh ZoneSystem each time, because the solids live on the shared instance.
        ZoneSystem.instance = new ZoneSystem();
        ZoneSystem.instance.Solids.AddRange(new[] { 0f, 10f, 14f });
        var ai = scene.Place<CoglingAI>("cogling", 0);
        ai.gameObject.AddComponent<ZNetView>();
        ai.gameObject.AddComponent<ZSyncTransform>();
        ai.gameObject.AddComponent<Rigidbody>();
        var antenna = new Vector3(scene.X + 20, antennaHeight, 0);
        ai.Called(antenna);
        return (scene, ai, antenna);
    }

    [Fact]
    public void CalledCoglingLandsOnTheFloorNotTheRoof()
    {
        var (_, ai, antenna) = Antenna();
        // The call spot keeps y 10, the floor the antenna stands on, rather than the roof at 14.
        Assert.Equal(antenna, ai._callSpot);
    }

    [Fact]
    public void GatheredCoglingSnapsOntoItsCallSpot()
    {
        var (_, ai, antenna) = Antenna();
        ai.Gathered(antenna);
        Assert.Equal(antenna, ai.transform.position);
        Assert.Equal(antenna, ai.GetComponent<Rigidbody>().position);
        Assert.Equal(antenna, ai.GetComponent<ZNetView>().GetZDO().GetPosition());
    }

    [Fact]
    public void SettingsTakeEffectOnTheNextCall()
    {
        var scene = new Scene();
        scene.Chest(2, ("CopperOre", 30));
        scene.Chest(6, ("Coal", 40));
        scene.Station("smelter", 3, "CopperOre");
        Assert.Equal("Coal", scene.Next()!.Item);
        // With the plug-in or its smelter switch off, the ore chest nearest the smelter is chosen
        // instead of coal.
        Scene.With("General", "Enabled", false, () => Assert.Equal("CopperOre", scene.Next()!.Item));
        Scene.With("Stations", "Smelters", false, () => Assert.Equal("CopperOre", scene.Next()!.Item));
        var (kilnScene, _, _) = KilnScene();
        // Reserve 40 leaves 45 - 40 = 5 wood, and a target of 80 leaves 80 - 70 = 10. With Kilns
        // off, the kiln wants its full 50 free slots.
        Scene.With("Kiln", "Reserve", 40, () => Assert.Equal(5, kilnScene.Next()!.Wants));
        Scene.With("Kiln", "CoalTarget", 80, () => Assert.Equal(10, kilnScene.Next()!.Wants));
        Scene.With("Kiln", "Woods", "YggdrasilWood", () => Assert.Equal("YggdrasilWood", kilnScene.Next()!.Item));
        Scene.With("Stations", "Kilns", false, () => Assert.Equal(50, kilnScene.Next()!.Wants));
        // With Cogling's own switch off, Next returns null even while the plug-in is enabled;
        // finally turns the switch back on.
        Cogling.Plugin.TendSmelters.Value = false;
        try { Assert.Null(scene.Next()); } finally { Cogling.Plugin.TendSmelters.Value = true; }
    }
}
