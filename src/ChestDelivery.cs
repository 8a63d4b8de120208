/*
 * Limits how long a job may spend carrying items to a chest. Each tracked job gets a
 * DeliveryAttempt on its first step in a chest phase. After 30 seconds, or on a second reroute
 * request, the job is ended through the bridge, which first puts down any carried item.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CoglingReimagined;

internal sealed class DeliveryAttempt
{
    internal const float TimeoutSeconds = 30f;
    private readonly float _startedAt;
    private bool _retried;

    internal DeliveryAttempt(float now) => _startedAt = now;
    internal bool Expired(float now) => now - _startedAt >= TimeoutSeconds;

    /// <summary>
    /// Allows one reroute per attempt inside the window. For an attempt started at 100, a reroute
    /// at 110 succeeds, but a second one at 115, or any at 130, fails.
    /// </summary>
    internal bool TryReroute(float now)
    {
        if (_retried || Expired(now))
        {
            return false;
        }
        _retried = true;
        return true;
    }
}

internal static class ChestDelivery
{
    private static readonly ConditionalWeakTable<object, DeliveryAttempt> Attempts = new();

    public static bool BeforeStep(object __instance, ref object __result)
    {
        if (!Track(__instance))
        {
            return true;
        }
        var now = Time.time;
        var attempt = Attempts.GetValue(__instance, _ => new DeliveryAttempt(now));
        return attempt.Expired(now) ? Stop(__instance, "extension: chest delivery timed out", ref __result) : true;
    }

    public static bool BeforeReroute(object __instance, string __0, ref object __result)
    {
        if (!Track(__instance))
        {
            return true;
        }
        var now = Time.time;
        var attempt = Attempts.GetValue(__instance, _ => new DeliveryAttempt(now));
        return attempt.TryReroute(now)
            ? true
            : Stop(__instance, $"extension: chest delivery ended after reroute failure: {__0}", ref __result);
    }

    public static void Reset(object __instance) => Attempts.Remove(__instance);

    private static bool Track(object job)
    {
        if (Plugin.Bridge.IsDeliveringToChest(job) && (Plugin.ActiveRules?.Enabled ?? false))
        {
            return true;
        }
        // Dropping the entry when the job leaves the chest phases means a later delivery starts
        // with a fresh 30-second timer and a fresh reroute allowance.
        Reset(job);
        return false;
    }

    private static bool Stop(object job, string reason, ref object result)
    {
        try
        {
            result = Plugin.Bridge.EndDelivery(job, reason);
            return false;
        }
        catch (System.Exception error)
        {
            // On failure the original method runs, so the result is not left unset.
            Plugin.Report(error);
            return true;
        }
    }
}
