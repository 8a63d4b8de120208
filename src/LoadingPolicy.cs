/*
 * Pure arithmetic and choice rules for loading machines from stock. None of it touches game state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoglingReimagined;

internal static class LoadingPolicy
{
    internal static int Available(int stored, int reserve) => (int)Math.Max(0L, (long)stored - Math.Max(0, reserve));

    /// <summary>
    /// Example: wood 100, reserve 20, coal 30, queued 10, target 60 and room 25 give missing 20 and
    /// available 80, so 20 are loaded.
    /// </summary>
    internal static int KilnLoad(int storedWood, int reserve, int storedCoal, int queuedCoal, int target, int room)
    {
        var missing = Math.Max(0L, (long)target - storedCoal - queuedCoal);
        return (int)Math.Min(Math.Max(0, room), Math.Min(Available(storedWood, reserve), missing));
    }

    internal static string? ChooseInput(IEnumerable<string> accepted, IEnumerable<string> queued, Func<string, int> stock)
    {
        // A machine that has queued items keeps its most common accepted input, and gets nothing
        // once that input's stock runs out. An empty machine takes the best-stocked accepted item,
        // with ties broken by name.
        var allowed = new HashSet<string>(accepted, StringComparer.Ordinal);
        var current = queued.Where(allowed.Contains).GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault();
        if (current == null)
        {
            return allowed.Where(x => stock(x) > 0).OrderByDescending(stock).ThenBy(x => x, StringComparer.Ordinal).FirstOrDefault();
        }
        return stock(current.Key) > 0 ? current.Key : null;
    }
}
