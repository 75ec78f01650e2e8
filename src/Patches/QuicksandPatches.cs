/*
 * Quicksand handling driven by MesaQuicksand: for sinking characters, the ground check is rebuilt
 * to ignore sand colliders, contacts under the sand are dropped, jumps and wall grabs are blocked
 * when not allowed, and wall climbing is frozen while stuck. A null character always falls through
 * to the game's own code.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.RaycastGroundCheck))]
internal static class QuicksandGroundCheckPatch
{
    private const float MaxGroundAngle = 50f;

    [HarmonyPrefix]
    private static bool Prefix(CharacterMovement __instance)
    {
        Character character = __instance.character;

        if (character == null || !MesaQuicksand.IsSinking(character))
        {
            return true;
        }

        // Casts down from the hip over the target hip height plus 0.3, e.g. 1.2 becomes 1.5,
        // keeping the nearest hit that is neither ignored sand nor part of a character.
        Vector3 origin = character.GetBodypartRig(BodypartType.Hip).position;
        float length = character.data.targetHipHeight + 0.3f;
        RaycastHit hit = default;
        float nearest = float.MaxValue;

        foreach (RaycastHit candidate in Physics.RaycastAll(origin, Vector3.down, length, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
        {
            if (candidate.distance < nearest && !MesaQuicksand.IsIgnoredSand(candidate.collider) && candidate.collider.GetComponentInParent<Character>() == null)
            {
                nearest = candidate.distance;
                hit = candidate;
            }
        }

        // No valid hit adds no ground sample and still skips the original check.
        if (nearest == float.MaxValue)
        {
            return false;
        }

        CollisionModifier modifier = hit.collider.GetComponent<CollisionModifier>();

        // A surface whose modifier is not standable, or refuses this character, yields no sample.
        if (modifier != null && (!modifier.standable || !modifier.CanStand(character)))
        {
            return false;
        }

        Rigidbody surface = hit.rigidbody;
        // No rigidbody, mass above 500, or kinematic counts as static; a 200-mass dynamic body
        // does not.
        bool surfaceStatic = surface == null || surface.mass > 500f || surface.isKinematic;
        bool gentleSlope = Vector3.Angle(Vector3.up, hit.normal) < MaxGroundAngle;

        // A sample needs a slope under 50 degrees, a static surface, no climbing and groundedFor
        // above 0.1; otherwise nothing is added, and the original is still skipped.
        if (gentleSlope && surfaceStatic && !character.data.isClimbing && character.data.groundedFor > 0.1f)
        {
            __instance.AddGroundSample(new CharacterMovement.PlayerGroundSample(hit.point, hit.normal));
        }

        return false;
    }
}

[HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.Collide))]
internal static class QuicksandBuriedContactPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Character character, ref ContactPoint contactPoint)
    {
        return character == null || !MesaQuicksand.IsUnderSand(character, contactPoint.point);
    }
}

[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.TryToJump))]
internal static class QuicksandJumpPatch
{
    [HarmonyPrefix]
    private static bool Prefix(CharacterMovement __instance)
    {
        return __instance.character == null || MesaQuicksand.AllowJump(__instance.character);
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.TryToStartWallClimb))]
internal static class QuicksandWallGrabPatch
{
    [HarmonyPrefix]
    private static bool Prefix(CharacterClimbing __instance)
    {
        return __instance.character == null || MesaQuicksand.AllowWallGrab(__instance.character);
    }
}

[HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetRequestedPostition))]
internal static class QuicksandWallClimbPatch
{
    [HarmonyPrefix]
    private static void Prefix(CharacterClimbing __instance, out float __state)
    {
        __state = __instance.climbSpeedMod;

        if (__instance.character != null && MesaQuicksand.ClimbStuck(__instance.character))
        {
            // Climb speed is zero for this call only; the finalizer puts back the saved value even
            // if the call throws.
            __instance.climbSpeedMod = 0f;
        }
    }

    [HarmonyFinalizer]
    private static void Finalizer(CharacterClimbing __instance, float __state)
    {
        __instance.climbSpeedMod = __state;
    }
}
