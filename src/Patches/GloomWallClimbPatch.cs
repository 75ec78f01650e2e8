/*
 * Multiplies the local character's wall-climb speed by GloomGravity.SpeedMultiplier for one
 * GetRequestedPostition call only; the prefix saves the original in __state and the finalizer
 * restores it even if the call throws, so the factor never accumulates. It runs inside the
 * quicksand's own save and restore of climbSpeedMod on the same method (prefix last, finalizer
 * first), so the quicksand's restore comes last.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetRequestedPostition))]
internal static class GloomWallClimbPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(CharacterClimbing __instance, out float __state)
    {
        __state = __instance.climbSpeedMod;

        if (GloomGravity.Active && GloomGravity.IsLocal(__instance.character))
        {
            __instance.climbSpeedMod *= GloomGravity.SpeedMultiplier;
        }
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.First)]
    private static void Finalizer(CharacterClimbing __instance, float __state)
    {
        __instance.climbSpeedMod = __state;
    }
}
