/*
 * On GameUtils.Awake, attaches the mod's network component once and, running after any
 * HardcoreMode patch, forces that mode off when the run is active; when a player joins, the master
 * client sends them the current mod state.
 */
using HarmonyLib;
using UnityEngine;

namespace DontTouchTheGround.Patches;

[AlwaysPatched]
[HarmonyPatch(typeof(GameUtils))]
internal static class GameUtilsPatches
{
    [HarmonyPatch(nameof(GameUtils.Awake))]
    [HarmonyPostfix]
    [HarmonyAfter("HardcoreMode")]
    private static void Awake_Postfix(GameUtils __instance)
    {
        if (__instance.GetComponent<DontTouchTheGround.Network.DontTouchTheGroundNetwork>() == null)
        {
            __instance.gameObject.AddComponent<DontTouchTheGround.Network.DontTouchTheGroundNetwork>();
        }

        if (ModState.Active)
        {
            DontTouchTheGround.Compat.HardcoreModeBridge.ForceOff(false);
        }
    }

    [HarmonyPatch(nameof(GameUtils.OnPlayerEnteredRoom))]
    [HarmonyPostfix]
    private static void OnPlayerEnteredRoom_Postfix(Photon.Realtime.Player newPlayer)
    {
        // Only the master sends, and only once the network component exists.
        if (Photon.Pun.PhotonNetwork.IsMasterClient
            && DontTouchTheGround.Network.DontTouchTheGroundNetwork.Instance != null)
        {
            DontTouchTheGround.Network.DontTouchTheGroundNetwork.Instance.SendCurrentStateTo(newPlayer);
        }
    }
}
