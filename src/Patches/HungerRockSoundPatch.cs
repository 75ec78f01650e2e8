/*
 * While CollisionModifierPatches marks a hunger block as being applied, replaces the normal hunger
 * status sound with one played from the hip at double volume after resetting its last-played time.
 */
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.StatusSFX))]
internal static class HungerRockSoundPatch
{
    private const float VolumeMultiplier = 2f;

    [HarmonyPrefix]
    private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE sT)
    {
        // Any other status, no hunger block in progress, or a missing sound or player falls back
        // to the original method.
        if (sT != CharacterAfflictions.STATUSTYPE.Hunger
            || !CollisionModifierPatches.ApplyingHungerRock
            || __instance.injuryHunger == null
            || SFX_Player.instance == null)
        {
            return true;
        }

        __instance.injuryHunger.lastTimePlayed = -1000f;
        Vector3 position = __instance.character.GetBodypartRig(BodypartType.Hip).transform.position;
        SFX_Player.instance.PlaySFX(__instance.injuryHunger, position, null, null, VolumeMultiplier, false);
        return false;
    }
}
