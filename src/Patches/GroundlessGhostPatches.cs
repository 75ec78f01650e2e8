/*
 * Wraps the ground check, wall-grab start and wall sampling in GroundlessQueryScope so PlayerQuery
 * is above zero only while those run, and within that window replaces any LineCheck hit on a ghost
 * collider with a recast that skips ghosts. Ghosts thus vanish for a character's own ground and
 * wall queries but stay solid for other line checks.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.RaycastGroundCheck))]
[GroundlessPatch]
internal static class GhostGroundCheckPatch
{
    /// <summary>
    /// Priority.First opens the scope before other patches' prefixes on this method run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(CharacterMovement __instance)
    {
        GroundlessQueryScope.Enter(__instance.character);
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterMovement __instance)
    {
        GroundlessQueryScope.Exit(__instance.character);
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.TryToStartWallClimb))]
[GroundlessPatch]
internal static class GhostWallGrabPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(CharacterClimbing __instance)
    {
        GroundlessQueryScope.Enter(__instance.character);
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterClimbing __instance)
    {
        GroundlessQueryScope.Exit(__instance.character);
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.SampleWall))]
[GroundlessPatch]
internal static class GhostClimbSamplePatch
{
    [HarmonyPrefix]
    private static void Prefix(CharacterClimbing __instance)
    {
        GroundlessQueryScope.Enter(__instance.character);
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterClimbing __instance)
    {
        GroundlessQueryScope.Exit(__instance.character);
    }
}

[HarmonyPatch(typeof(HelperFunctions), nameof(HelperFunctions.LineCheck))]
[GroundlessPatch]
internal static class GhostLineCheckPatch
{
    [HarmonyPostfix]
    private static void Postfix(Vector3 from, Vector3 to, HelperFunctions.LayerType layerType, float radius, QueryTriggerInteraction triggerInteraction, ref RaycastHit __result)
    {
        if (GroundlessGhost.PlayerQuery <= 0 || !GroundlessGhost.IsGhost(__result.collider))
        {
            return;
        }

        // The recast goes from from towards to over their distance with the same layer mask and
        // radius, but always ignores triggers whatever the caller asked.
        __result = GroundlessGhost.RecastWithoutGhosts(new Ray(from, to - from), Vector3.Distance(from, to), HelperFunctions.GetMask(layerType), radius, QueryTriggerInteraction.Ignore);
    }
}
