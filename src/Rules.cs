/*
 * Binds the plug-in's six config entries under General, Stations and Kiln and hands them to the
 * patches through read-only properties.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace CoglingReimagined;

/// <summary>
/// The settings. Every property reads its config entry, so a change takes effect on the next call.
/// </summary>
internal sealed class Rules
{
    private readonly ConfigEntry<bool> _enabled, _smelters, _kilns;
    private readonly ConfigEntry<string> _woods;
    private readonly ConfigEntry<int> _reserve, _coalTarget;

    internal Rules(ConfigFile config)
    {
        _enabled = config.Bind("General", "Enabled", true, "Take over the choice of work for the stations below.");
        _smelters = config.Bind("Stations", "Smelters", true, "Manage smelters and blast furnaces.");
        _kilns = config.Bind("Stations", "Kilns", true, "Manage charcoal kilns.");
        _woods = config.Bind("Kiln", "Woods", "Wood,FineWood,RoundLog", "Comma-separated woods a kiln may be fed.");
        // Tests count on these defaults: a Reserve of 20 leaves 25 of 45 wood, and a CoalTarget of
        // 100 with 70 stored leaves 30.
        _reserve = config.Bind("Kiln", "Reserve", 20, "Wood of each kind left in the chests.");
        _coalTarget = config.Bind("Kiln", "CoalTarget", 100, "Coal in the chests plus coal queued in kilns at which kilns stop being fed.");
    }

    internal bool Enabled => _enabled.Value;
    internal bool Smelters => _smelters.Value;
    internal bool Kilns => _kilns.Value;
    /// <summary>
    /// Builds a new set on every read by splitting at commas and trimming each name, so "Wood,
    /// FineWood" gives Wood and FineWood. The set compares names case-sensitively, and two commas
    /// in a row add an empty name.
    /// </summary>
    internal HashSet<string> Woods => new(_woods.Value.Split(',').Select(wood => wood.Trim()));
    internal int Reserve => _reserve.Value;
    internal int CoalTarget => _coalTarget.Value;
}
