/*
 * Changes where the antenna call lets a creature land, and moves a called creature to its call
 * spot. FixLandingHeight rewrites one GetSolidHeight call into a call to TryGetLandingHeight. When
 * the rules are off, TryGetLandingHeight keeps the old lookup; when they are on, it accepts only
 * ground close below the spot. BeforeGathered acts only on a creature that has not gathered yet,
 * and only on the network owner. It moves the body, the transform and the synced position to the
 * stored call spot together.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CoglingReimagined;

internal static class AntennaCall
{
    /// <summary>
    /// This is a Harmony transpiler. The static replacement takes the ZoneSystem as its first
    /// parameter, so the instance and arguments already on the stack feed it unchanged, and the
    /// opcode becomes a plain call. The count check runs only after all instructions have been
    /// yielded.
    /// </summary>
    public static IEnumerable<CodeInstruction> FixLandingHeight(IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetSolidHeight),
            new[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(int) });
        var replacement = AccessTools.Method(typeof(AntennaCall), nameof(TryGetLandingHeight));
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
            yield return instruction;
        }
        if (replacements != 1)
        {
            throw new System.NotSupportedException("Cogling's antenna height lookup changed.");
        }
    }

    private static bool TryGetLandingHeight(ZoneSystem zone, Vector3 spot, out float height, int originalOffset)
    {
        if (Plugin.ActiveRules?.Enabled != true)
        {
            return zone.GetSolidHeight(spot, out height, originalOffset);
        }
        var probe = spot + Vector3.up * 0.5f;
        // The probe starts half a unit above the spot, and ground more than 1.5 below the spot is
        // rejected. For example, spot.y 10 with height 9 passes, but height 8 fails.
        return zone.GetSolidHeight(probe, out height, 0) && spot.y - height <= 1.5f;
    }

    public static void BeforeGathered(BaseAI __instance)
    {
        try
        {
            var bridge = Plugin.Bridge;
            if (bridge.HasGathered(__instance) || Plugin.ActiveRules?.Enabled != true)
            {
                return;
            }
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            var spot = bridge.CallSpot(__instance);
            var body = __instance.GetComponent<Rigidbody>();
            __instance.StopMoving();
            if (body != null)
            {
                body.position = spot;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
            __instance.transform.position = spot;
            var transform = __instance.GetComponent<ZSyncTransform>();
            if (transform != null)
            {
                transform.SyncNow();
            }
            else
            {
                view.GetZDO().SetPosition(spot);
            }
        }
        catch (System.Exception error)
        {
            Plugin.Report(error);
        }
    }
}
