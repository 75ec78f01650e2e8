/*
 * Decides whether a collision with a HotGroundMarker block applies the game's effect, and sets
 * static flags that other patches read while the original Collide runs; blocks without a marker
 * run unchanged.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.Collide))]
internal static class CollisionModifierPatches
{
    private const float StandableAngle = 50f;

    internal static bool ApplyingHungerRock;
    internal static bool CollidingOurs;

    [HarmonyPrefix]
    private static bool Prefix(CollisionModifier __instance, Character character, ContactPoint contactPoint)
    {
        if (!__instance.TryGetComponent(out HotGroundMarker marker))
        {
            return true;
        }

        if (marker.SafeAt is not null && marker.SafeAt(contactPoint.point))
        {
            return false;
        }

        // The contact must pass one of three tests (the marker accepts any contact, the
        // standing-only setting is off, or the surface normal is within 50 degrees of straight up)
        // and then TryTouchGroup must return true; a false result skips the original Collide.
        bool damageThisBlock = (marker.AnyContact
                                || !Plugin.DamageOnlyWhenStanding.Value
                                || Vector3.Angle(Vector3.up, contactPoint.normal) <= StandableAngle)
                               && marker.TryTouchGroup(character);

        ApplyingHungerRock = damageThisBlock
                             && !__instance.applyPetrify
                             && __instance.statusType == CharacterAfflictions.STATUSTYPE.Hunger;

        CollidingOurs = damageThisBlock;

        return damageThisBlock;
    }

    /// <summary>
    /// Runs even if Collide throws, so the flags are always cleared before any later, unrelated
    /// collision.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer()
    {
        ApplyingHungerRock = false;
        CollidingOurs = false;
    }
}
