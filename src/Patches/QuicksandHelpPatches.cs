/*
 * Joins MesaQuicksand's help rules to the game: the local player's own rescue hook hitting a wall,
 * another player's hook catching a character and the pull that hook applies each step, a tornado
 * catching a character, and a hand held out between players (the helper's side asks whether a
 * sinking player can take it; the pulled side sets InReach and asks whether the pull may go
 * ahead). A null character always falls through to the game's own code.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;

namespace DontTouchTheGround.Patches;

[HarmonyPatch(typeof(RescueHook), nameof(RescueHook.Fire))]
internal static class QuicksandOwnHookPatch
{
    /// <summary>Only a wall shot (pulling, no target player) is a hit; a miss or a hooked player hit nothing to pull toward.</summary>
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance)
    {
        if (__instance.item != null)
        {
            MesaQuicksand.OnOwnHookHit(__instance, !__instance.isPulling || __instance.targetPlayer != null);
        }
    }
}

[HarmonyPatch(typeof(RescueHook), "RPCA_RescueCharacter")]
internal static class QuicksandHookedPatch
{
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance)
    {
        if (__instance.targetPlayer != null)
        {
            MesaQuicksand.OnHookedByOther(__instance, __instance.targetPlayer);
        }
    }
}

[HarmonyPatch(typeof(RescueHook), nameof(RescueHook.AddPullForce))]
internal static class QuicksandHookForcePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character character)
    {
        return character == null || MesaQuicksand.AllowHookForce(character);
    }
}

[HarmonyPatch(typeof(Tornado), nameof(Tornado.CatchCharacter))]
internal static class QuicksandTornadoPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character character)
    {
        if (character != null)
        {
            MesaQuicksand.OnTornadoCaught(character);
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.CanBeHelpedUp))]
internal static class QuicksandHelpTargetPatch
{
    /// <summary>A sinking player can take a hand as well as those the game allows.</summary>
    [HarmonyPostfix]
    private static void Postfix(Character target, ref bool __result)
    {
        if (!__result && target != null)
        {
            __result = MesaQuicksand.CanBeHelped(target);
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.PullByHand))]
internal static class QuicksandHandPullPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance, Character helper)
    {
        MesaQuicksand.InReach = helper != null && __instance.HandInReach(helper);
        return MesaQuicksand.AllowHandPull(__instance);
    }
}
