/*
 * Same save, scale and restore pattern for vine climbing in FixedUpdate: climbSpeedMod is
 * multiplied only during the call for the local character while gloom is active, then restored
 * from __state.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterVineClimbing), "FixedUpdate")]
internal static class GloomVineClimbPatch
{
    [HarmonyPrefix]
    private static void Prefix(CharacterVineClimbing __instance, out float __state)
    {
        __state = __instance.climbSpeedMod;

        if (GloomGravity.Active && GloomGravity.IsLocal(__instance.character))
        {
            __instance.climbSpeedMod *= GloomGravity.SpeedMultiplier;
        }
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterVineClimbing __instance, float __state)
    {
        __instance.climbSpeedMod = __state;
    }
}
