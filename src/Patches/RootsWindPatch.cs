/*
 * Scales the Roots wind's push on the local character by [Roots] WindMultiplier, and by
 * WindHookMultiplier as well while that character flies on its own hook (its held rescue hook is
 * pulling toward a surface, not a player, as CalderaCondors tells hook flight). 1 and 1 leave the
 * game's push as it is; other characters are left alone.
 */
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(RootsWind), nameof(RootsWind.AddWindForceToCharacter))]
internal static class RootsWindPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character character, ref Vector3 force)
    {
        if (character == null || character != Character.localCharacter)
        {
            return;
        }

        force *= Plugin.RootsWindMultiplier.Value;
        var item = character.data.currentItem;
        if (item != null && item.TryGetComponent<RescueHook>(out var hook) && hook.isPulling && hook.targetPlayer == null)
        {
            force *= Plugin.RootsWindHookMultiplier.Value;
        }
    }
}
