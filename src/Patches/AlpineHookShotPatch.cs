/*
 * After a rescue hook fires, informs AlpineWeather only when the item's holder is the local
 * character; a hook with no item or no holder is ignored.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(RescueHook), nameof(RescueHook.Fire))]
internal static class AlpineHookShotPatch
{
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance)
    {
        Character character = __instance.item != null ? __instance.item.holderCharacter : null;

        if (character != null && character.IsLocal)
        {
            AlpineWeather.OnLocalHookShot();
        }
    }
}
