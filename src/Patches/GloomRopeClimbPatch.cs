/*
 * Applies GloomGravity.SpeedMultiplier to rope climbing only while each local Update runs: the old
 * climbSpeedMod goes into __state and the finalizer writes it back, even on exception, so repeated
 * frames never compound the factor.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterRopeHandling), nameof(CharacterRopeHandling.Update))]
internal static class GloomRopeClimbPatch
{
    [HarmonyPrefix]
    private static void Prefix(CharacterRopeHandling __instance, out float __state)
    {
        __state = __instance.climbSpeedMod;

        if (GloomGravity.Active && GloomGravity.IsLocal(__instance.character))
        {
            __instance.climbSpeedMod *= GloomGravity.SpeedMultiplier;
        }
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterRopeHandling __instance, float __state)
    {
        __instance.climbSpeedMod = __state;
    }
}
