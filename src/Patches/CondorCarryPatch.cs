/*
 * After the condor's private Carry method runs, hands the condor and the carried character to
 * CalderaCondors.OnCarry, with no filtering here.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(Condor), "Carry")]
internal static class CondorCarryPatch
{
    [HarmonyPostfix]
    private static void Postfix(Condor __instance, Character character)
    {
        CalderaCondors.OnCarry(__instance, character);
    }
}
