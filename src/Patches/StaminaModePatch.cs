/*
 * [General] StaminaMode, as the host picked it for this run (RunParams.GrappleStamina): Normal
 * makes wall climbing cost four times the stamina, as Grapple runs do; Easy costs as in a normal
 * run, whatever the run's own Grapple setting.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetClimbStaminaUsage))]
internal static class StaminaModePatch
{
    [HarmonyPostfix]
    private static void Postfix(CharacterClimbing __instance, ref float __result)
    {
        if (!ModState.Active || !RunParams.Ready) return;
        __result = __instance.climbStaminaUsage * (RunParams.GrappleStamina ? __instance.grappleModeStaminaMultiplier : 1f);
    }
}
