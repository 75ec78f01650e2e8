/*
 * After RPCA_RescueCharacter runs on any client, passes the hook to AlpineWeather only on the
 * client whose own character was the target.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(RescueHook), "RPCA_RescueCharacter")]
internal static class AlpineHookedPatch
{
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance)
    {
        if (__instance.targetPlayer != null && __instance.targetPlayer.IsLocal)
        {
            AlpineWeather.OnHookedByOther(__instance);
        }
    }
}
