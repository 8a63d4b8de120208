/*
 * Checks the rules the jobs rest on: first LoadingPolicy's caps and input choice and
 * DeliveryAttempt's window, then MachineJobs.Find, MachineJobs.Budget, chest rerouting and the
 * antenna call. These later checks run in scenes and through the JobTests helpers. The numbers in
 * the asserts are the worked cases.
 */
using Cogling;
using CoglingReimagined;
using UnityEngine;
using Xunit;

/// <summary>The rules and branches that the jobs rest on, related cases together.</summary>
public class RuleTests
{
    [Fact]
    public void LoadingPolicy()
    {
        // A negative second argument takes nothing off, and a second argument above the first
        // gives 0, never a negative.
        Assert.Equal(50, CoglingReimagined.LoadingPolicy.Available(50, -5));
        Assert.Equal(0, CoglingReimagined.LoadingPolicy.Available(10, 20));
        // Each of the three caps in turn: free slots, the wood reserve, the coal still missing.
        Assert.Equal(10, CoglingReimagined.LoadingPolicy.KilnLoad(100, 20, 0, 0, 100, 10));
        Assert.Equal(30, CoglingReimagined.LoadingPolicy.KilnLoad(50, 20, 0, 0, 100, 50));
        // 60 coal in the chests and 25 queued leave 100 - 60 - 25 = 15 to the target, below the
        // other two caps of 80 and 50.
        Assert.Equal(15, CoglingReimagined.LoadingPolicy.KilnLoad(100, 20, 60, 25, 100, 50));

        string? Choose(string[] queued, int a, int b) =>
            CoglingReimagined.LoadingPolicy.ChooseInput(new[] { "a", "B" }, queued, name => name == "a" ? a : b);
        // With B and a queued, a is kept at a stock of 1 against 100. With only another input
        // queued, a tie of 5 and 5 gives B. With nothing queued, the larger stock wins. With a
        // queued but out of stock, nothing is chosen.
        Assert.Equal("a", Choose(new[] { "B", "a", "a" }, 1, 100));
        Assert.Equal("B", Choose(new[] { "Other" }, 5, 5));
        Assert.Equal("a", Choose(Array.Empty<string>(), 6, 5));
        Assert.Null(Choose(new[] { "a" }, 0, 5));
    }

    [Fact]
    public void DeliveryAttemptAllowsOneRerouteWithinThirtySeconds()
    {
        var attempt = new DeliveryAttempt(100);
        // An attempt started at 100 lasts until 130. It is still live at 129.9, allows one reroute
        // at 110 and refuses a second, and a reroute at 130 itself is refused.
        Assert.False(attempt.Expired(129.9f));
        Assert.True(attempt.TryReroute(110));
        Assert.False(attempt.TryReroute(111));
        Assert.True(attempt.Expired(130));
        Assert.False(new DeliveryAttempt(100).TryReroute(130));
    }

    [Fact]
    public void FindFetchesFuelOnlyForWorkSkipsClaimedStationsAndTakesTheNearest()
    {
        var scene = new Scene();
        scene.Chest(0, ("Coal", 40));
        var near = scene.Station("smelter", 2, "CopperOre");
        var far = scene.Station("blastfurnace", 9, "CopperOre");
        // The far furnace has 3 ore queued and the near smelter has none, so with only coal
        // around, fuel goes to the station that has work rather than the nearest one.
        Scene.Zdo(far).Set(ZDOVars.s_queued, 3);
        for (int i = 0; i < 3; i++) Scene.Zdo(far).Set($"item{i}", "CopperOre");
        object? Find() => MachineJobs.Find(scene.Network, new Vector3(scene.X, 0, 0), scene.Usable(), Scene.Rules);
        Smelter? Station() => CoglingReimagined.Plugin.Bridge.Station(Find()!);

        Assert.Same(far, Station());
        // Once ore is at hand, the near smelter wins. Claimed stations are then skipped until none
        // is left.
        scene.Chest(1, ("CopperOre", 10));
        Assert.Same(near, Station());
        Tending.Claimed.Add(near.GetInstanceID());
        Assert.Same(far, Station());
        Tending.Claimed.Add(far.GetInstanceID());
        Assert.Null(Find());
    }

    [Fact]
    public void BudgetCancelsOutOfAreaForeignWoodAndReachedTargetElseCaps()
    {
        var scene = new Scene();
        var chest = scene.Chest(1, ("Wood", 50), ("Coal", 70));
        var kiln = scene.Station("charcoal_kiln", 2, "Wood", "YggdrasilWood");
        int Budget(string item, Network network) => MachineJobs.Budget(new FeedContext(kiln, item, true, true), network, Scene.Rules);

        // Wood is capped at 10 here. The kiln outside another scene's network, a wood not in
        // Woods, and reaching the coal target of 100 each give 0, while fuel for a smelter is
        // uncapped.
        Assert.Equal(10, Budget("Wood", scene.Network));
        Assert.Equal(0, Budget("Wood", new Scene().Network));
        Assert.Equal(0, Budget("YggdrasilWood", scene.Network));
        Assert.Equal(int.MaxValue, MachineJobs.Budget(new FeedContext(scene.Station("smelter", 3), "Coal", false, false), scene.Network, Scene.Rules));
        chest.GetInventory().GetAllItems()[1].m_stack = 100;
        Assert.Equal(0, Budget("Wood", scene.Network));
    }

    [Fact]
    public void ChestDeliveryEndsOnTheSecondRerouteAndRestartsItsTimer()
    {
        var (scene, job, _) = JobTests.Delivery();
        // An empty chest at -20 gives the leftover a second place to go, so the first reroute
        // keeps working and the second ends the job with nothing carried.
        scene.Chest(-20);
        Assert.Equal(JobState.Working, job.Reroute("the chest is gone"));
        Assert.Equal(JobState.Failed, job.Reroute("the chest is gone"));
        Assert.Null(Carried.Read(job.Zdo));

        // A job that leaves the chest phases, or is abandoned, starts its next delivery with a fresh timer.
        var leaving = new Action<CoglingJob>[] { j => { j._phase = CoglingJob.Phase.ToStation; j.Step(0); }, j => j.Abandon() };
        foreach (var leave in leaving)
        {
            (_, job, _) = JobTests.Delivery();
            job.Step(0);
            // 25 s pass before the job leaves the chest phases and 10 more after it starts again.
            // Those 35 s in all exceed 30, so Working shows that the timer began afresh.
            Time.time += 25;
            leave(job);
            job._phase = CoglingJob.Phase.ToChest;
            job.Step(0);
            Time.time += 10;
            Assert.Equal(JobState.Working, job.Step(0));
        }
    }

    [Fact]
    public void AntennaCallRejectsLongDropsAndSnapsOnceOnTheOwnerWhileEnabled()
    {
        var (_, ai, antenna) = JobTests.Antenna(12);
        // With the antenna at 12, between the floor at 10 and the roof at 14, the call spot keeps
        // the antenna's own height.
        Assert.Equal(antenna, ai._callSpot);

        void Gather(CoglingAI cogling, Vector3 spot)
        {
            cogling.transform.position = Vector3.zero;
            cogling.Gathered(spot);
        }
        (_, ai, antenna) = JobTests.Antenna();
        Gather(ai, antenna);
        // Each gather first moves the cogling to the origin, so finding it still there means no
        // snap. Only the first gather snaps, and none does without ownership or with the plug-in
        // disabled.
        Gather(ai, antenna);
        Assert.Equal(Vector3.zero, ai.transform.position);
        (_, ai, antenna) = JobTests.Antenna();
        ai.GetComponent<ZNetView>().Owner = false;
        Gather(ai, antenna);
        Assert.Equal(Vector3.zero, ai.transform.position);
        (_, ai, antenna) = JobTests.Antenna();
        Scene.With("General", "Enabled", false, () => Gather(ai, antenna));
        Assert.Equal(Vector3.zero, ai.transform.position);
    }
}
