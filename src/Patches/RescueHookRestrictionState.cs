/*
 * RemoveHookRestrictions: after the local player fires the Rescue Hook at a wall, the limp ends
 * after HookShotFallSeconds of real (unscaled) time instead of the game's own, which lasts about
 * five times longer in the air; letting go gives full control back at once, with no short
 * no-wall-grab and no wobble. The shake on firing and the let-go motion stay the game's. The
 * player who fired decides, so only the local holder's hook is touched, by the local settings.
 */
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

internal static class RescueHookRestrictionState
{
    /// <summary>The local holder limp from its own wall shot, until Time.unscaledTime reaches _limpEndsAt.</summary>
    private static Character _limp;
    private static float _limpEndsAt;

    private static Character LocalHolder(RescueHook hook)
    {
        Character holder = hook.item != null ? hook.item.holderCharacter : null;
        return holder != null && holder.IsLocal && Plugin.RemoveHookRestrictions.Value ? holder : null;
    }

    /// <summary>A wall shot (pulling, no target player) starts the shortened limp.</summary>
    internal static void OnFired(RescueHook hook)
    {
        Character holder = LocalHolder(hook);
        if (holder == null || !hook.isPulling || hook.targetPlayer != null) return;
        _limp = holder;
        _limpEndsAt = Time.unscaledTime + Plugin.HookShotFallSeconds.Value;
    }

    /// <summary>Letting go of a wall hands control back at once.</summary>
    internal static void OnLetGo(RescueHook hook)
    {
        Character holder = LocalHolder(hook);
        if (holder == null) return;
        holder.refs.climbing.grabBlockedFor = 0f;
        holder.data.wobbleSeconds = 0f;
        EndLimp();
    }

    public static void Tick()
    {
        if (_limp != null && Time.unscaledTime >= _limpEndsAt) EndLimp();
    }

    private static void EndLimp()
    {
        if (_limp != null && _limp.data.fallSeconds > 0f) _limp.data.fallSeconds = 0f;
        _limp = null;
    }
}

[HarmonyPatch(typeof(RescueHook), nameof(RescueHook.Fire))]
internal static class RescueHookFirePatch
{
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance) => RescueHookRestrictionState.OnFired(__instance);
}

[HarmonyPatch(typeof(RescueHook), nameof(RescueHook.RPCA_LetGo))]
internal static class RescueHookLetGoPatch
{
    /// <summary>Undoes the restrictions that the game's let-go has just set.</summary>
    [HarmonyPostfix]
    private static void Postfix(RescueHook __instance) => RescueHookRestrictionState.OnLetGo(__instance);
}
