/*
 * Scales the gravity force computed for the local character by GloomGravity.GravityMultiplier
 * while gloom is active; e.g. a multiplier of 0.5 halves it.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.GetGravityForce))]
internal static class GloomGravityForcePatch
{
    [HarmonyPostfix]
    private static void Postfix(CharacterMovement __instance, ref Vector3 __result)
    {
        if (GloomGravity.Active && GloomGravity.IsLocal(__instance.character))
        {
            __result *= GloomGravity.GravityMultiplier;
        }
    }
}
