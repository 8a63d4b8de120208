/*
 * Hooks the tending job's choice, continuation and step so that managed machines use MachineJobs
 * instead of the built-in logic. Other work passes through unchanged, and errors are reported
 * rather than thrown.
 */
using System.Collections.Generic;

namespace CoglingReimagined;

internal static class WorkPatches
{
    public static void AfterNext(object __0, UnityEngine.Vector3 __1, List<Container> __2, ref object? __result)
    {
        if (Plugin.ActiveRules is not { Enabled: true } rules || !Plugin.Bridge.TendingEnabled)
        {
            return;
        }
        try
        {
            // A result for an unmanaged station is kept. A result for a managed station, or no
            // result at all, is replaced by this code's own search.
            if (__result != null)
            {
                var station = Plugin.Bridge.Station(__result);
                if (station == null || !MachineJobs.Managed(station, rules))
                {
                    return;
                }
                __result = null;
            }
            __result = MachineJobs.Find(__0, __1, __2, rules);
        }
        catch (System.Exception error)
        {
            Plugin.Report(error);
        }
    }

    public static bool BeforeStillWanted(object __0, object __1, ref bool __result)
    {
        if (!MachineJobs.Contexts.TryGetValue(__0, out var context))
        {
            return true;
        }
        try
        {
            // Only feeds created by Find reach this point. The original method is skipped every
            // time, and an error counts as no longer wanted.
            __result = Plugin.ActiveRules is { } rules && MachineJobs.ContinueFeeding(context, __1, rules);
        }
        catch (System.Exception error)
        {
            Plugin.Report(error);
            __result = false;
        }
        return false;
    }

    public static bool BeforeStep(object __instance, ref object? __result)
    {
        var bridge = Plugin.Bridge;
        var feed = bridge.JobFeed(__instance);
        if (feed == null || !MachineJobs.Contexts.TryGetValue(feed, out var context) || !bridge.IsTakingNow(__instance))
        {
            return true;
        }
        int budget;
        try
        {
            budget = Plugin.ActiveRules is { } rules ? MachineJobs.Budget(context, bridge.JobNetwork(__instance), rules) : 0;
        }
        catch (System.Exception error)
        {
            Plugin.Report(error);
            budget = 0;
        }
        // A budget of zero or less cancels the job before anything is taken. Otherwise the take
        // count is clamped to the budget, so 40 with a budget of 25 becomes 25.
        if (budget <= 0)
        {
            __result = bridge.CancelBeforeTaking(__instance);
            return false;
        }
        bridge.SetTakeCount(__instance, System.Math.Min(bridge.TakeCount(__instance), budget));
        return true;
    }
}
