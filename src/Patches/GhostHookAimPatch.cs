/*
 * When the rescue hook's aim ray lands on a ghost collider, repeats the aim with RaycastAll on
 * climbable layers and takes the nearest hit that is not a ghost, an item held by the hook's
 * holder, or that holder's own body.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(RescueHook), nameof(RescueHook.GetHit))]
[GroundlessPatch]
internal static class GhostHookAimPatch
{
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance, ref RaycastHit __result)
    {
        if (!GroundlessGhost.Any || !GroundlessGhost.IsGhost(__result.collider) || MainCamera.instance == null)
        {
            return;
        }

        Ray ray = __instance.GetMiddleScreenRay();
        Character holder = __instance.item.holderCharacter;
        RaycastHit best = default;

        foreach (RaycastHit hit in Physics.RaycastAll(ray, __instance.curRange, HelperFunctions.GetMask(HelperFunctions.LayerType.Climbable)))
        {
            if (GroundlessGhost.IsGhost(hit.collider))
            {
                continue;
            }

            if (hit.rigidbody != null)
            {
                Item item = hit.rigidbody.GetComponent<Item>();

                if (item != null && item.holderCharacter == holder)
                {
                    continue;
                }
            }

            if (CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out Character character) && character == holder)
            {
                continue;
            }

            // A best.distance of zero marks no pick yet, so the first valid hit is always taken.
            if (best.distance == 0f || hit.distance < best.distance)
            {
                best = hit;
            }
        }

        // A hit closer than minRaycastDistance is discarded, leaving an empty result; with no
        // valid hit the result is already empty.
        if (Vector3.Distance(ray.origin, best.point) < __instance.minRaycastDistance)
        {
            best = default;
        }

        __result = best;
    }
}
