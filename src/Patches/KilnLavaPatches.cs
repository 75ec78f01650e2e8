/*
 * While the mod is active, keeps kiln lava from starting on its own: ReadyToStart reports false,
 * and the master client zeroes the wait counter before every Update until the lava has started.
 */
using DontTouchTheGround.HotGround;
using HarmonyLib;
using Photon.Pun;

namespace DontTouchTheGround.Patches;

/// <summary>
/// Elevator Shaft (Kiln) の生存カウントダウン。明確なプレイヤー主導の進行だけで開始。
/// </summary>
[HarmonyPatch(typeof(LavaRising), "ReadyToStart")]
internal static class LavaRisingReadyToStartPatch
{
    [HarmonyPrefix]
    private static bool Prefix(LavaRising __instance, ref bool __result)
    {
        if (!ModState.Active || !KilnLava.IsKilnLava(__instance))
        {
            return true;
        }

        // Skips the original and forces false only for kiln lava; other LavaRising instances run
        // unchanged.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(LavaRising), "Update")]
internal static class LavaRisingUpdatePatch
{
    [HarmonyPrefix]
    private static void Prefix(LavaRising __instance)
    {
        if (ModState.Active && PhotonNetwork.IsMasterClient && !__instance.started && KilnLava.IsKilnLava(__instance))
        {
            __instance.secondsWaitedToStart = 0f;
        }
    }
}
