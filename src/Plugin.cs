/*
 * Starts the plug-in once Cogling is loaded. Awake reads the settings, resolves Cogling's methods
 * through a CoglingBridge and attaches the plug-in's patch classes to them with Harmony. Any
 * exception on the way, such as the refusal of an unsupported Cogling version, is only logged, and
 * setup stops there.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace CoglingReimagined;

[BepInPlugin(Guid, "Cogling Reimagined", "1.0.0")]
[BepInDependency("nick.Cogling")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// One id serves as both the BepInEx plug-in id and the Harmony id, so Harmony lists
    /// "CoglingReimagined" as the owner of every patch.
    /// </summary>
    private const string Guid = "CoglingReimagined";
    private static ManualLogSource? _log;

    /// <summary>Set only once the bridge is built and every patch is applied.</summary>
    internal static Rules? ActiveRules { get; private set; }
    internal static CoglingBridge Bridge { get; private set; } = null!;

    private void Awake()
    {
        _log = Logger;
        try
        {
            var rules = new Rules(Config);
            var bridge = new CoglingBridge();
            // Bridge is set before the first patch, so it holds the bridge even when a later patch
            // throws.
            Bridge = bridge;
            var harmony = new Harmony(Guid);
            harmony.Patch(bridge.Next, postfix: new HarmonyMethod(typeof(WorkPatches), nameof(WorkPatches.AfterNext)));
            harmony.Patch(bridge.StillWanted, prefix: new HarmonyMethod(typeof(WorkPatches), nameof(WorkPatches.BeforeStillWanted)));
            harmony.Patch(bridge.Step, prefix: new HarmonyMethod(typeof(WorkPatches), nameof(WorkPatches.BeforeStep)));
            // Step gets two prefixes; at equal priority Harmony runs them in the order they are
            // added, WorkPatches first.
            harmony.Patch(bridge.Step, prefix: new HarmonyMethod(typeof(ChestDelivery), nameof(ChestDelivery.BeforeStep)));
            harmony.Patch(bridge.Reroute, prefix: new HarmonyMethod(typeof(ChestDelivery), nameof(ChestDelivery.BeforeReroute)));
            harmony.Patch(bridge.Abandon, prefix: new HarmonyMethod(typeof(ChestDelivery), nameof(ChestDelivery.Reset)));
            harmony.Patch(bridge.Called, transpiler: new HarmonyMethod(typeof(AntennaCall), nameof(AntennaCall.FixLandingHeight)));
            harmony.Patch(bridge.Gathered, prefix: new HarmonyMethod(typeof(AntennaCall), nameof(AntennaCall.BeforeGathered)));
            // Assigned last, so a non-null ActiveRules means every patch above went in.
            ActiveRules = rules;
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    internal static void Report(Exception error) => _log?.LogError(error);
}
