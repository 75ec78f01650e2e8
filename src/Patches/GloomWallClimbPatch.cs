/*
 * Multiplies the local character's wall-climb speed by GloomGravity.SpeedMultiplier for one
 * GetRequestedPostition call only; the prefix saves the original in __state and the finalizer
 * restores it even if the call throws, so the factor never accumulates.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetRequestedPostition))]
internal static class GloomWallClimbPatch
{
    [HarmonyPrefix]
    private static void Prefix(CharacterClimbing __instance, out float __state)
    {
        __state = __instance.climbSpeedMod;

        if (GloomGravity.Active && GloomGravity.IsLocal(__instance.character))
        {
            __instance.climbSpeedMod *= GloomGravity.SpeedMultiplier;
        }
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterClimbing __instance, float __state)
    {
        __instance.climbSpeedMod = __state;
    }
}
