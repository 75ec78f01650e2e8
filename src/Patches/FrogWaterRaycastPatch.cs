/*
 * Swallows NullReferenceException thrown from FrogTongue.WaterRaycast; any other exception passes
 * through unchanged, and a normal return is unaffected.
 */
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[GroundlessPatch]
[HarmonyPatch(typeof(FrogTongue), "WaterRaycast")]
internal static class FrogWaterRaycastPatch
{
    [HarmonyFinalizer]
    private static System.Exception? Finalizer(System.Exception? __exception)
    {
        return __exception is System.NullReferenceException ? null : __exception;
    }
}
