/*
 * Forwards game events to Groundless: the start of a beach pass-out for any character, and a shelf
 * schedule after the local character revives, after a successful local checkpoint, and after any
 * segment jump.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.StartPassedOutOnTheBeach))]
internal static class GroundlessBeachStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance)
    {
        Groundless.OnBeachStart(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPCA_ReviveAtPosition))]
internal static class GroundlessRevivePatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance)
    {
        if (__instance.IsLocal)
        {
            Groundless.ScheduleShelf();
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.TryCheckpoint))]
internal static class GroundlessCheckpointPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, bool __result)
    {
        // Only a checkpoint the original accepted, as reported by __result, counts.
        if (__result && __instance.IsLocal)
        {
            Groundless.ScheduleShelf();
        }
    }
}

[HarmonyPatch(typeof(MapHandler), nameof(MapHandler.JumpToSegmentLogic))]
internal static class GroundlessSegmentJumpPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Runs on every client for every segment jump, with no local-character filter.
        Groundless.ScheduleShelf();
    }
}
