/*
 * The mod's own messages between players, sent as Photon RPCs on the GameUtils object's
 * PhotonView (GameUtilsPatches adds this component there once). Each static call sends one
 * message, and the client that receives it hands it to the method that owns it. A message meant
 * for the master is applied at once when this client is the master or plays alone; a message for
 * everyone is applied at once when there is no room to send it through.
 */
using System;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace DontTouchTheGround.Network;

internal sealed class DontTouchTheGroundNetwork : MonoBehaviour
{
    /// <summary>The component on the current GameUtils object; null until GameUtils.Awake has run.</summary>
    public static DontTouchTheGroundNetwork Instance { get; private set; }

    private PhotonView _view;

    private void Awake()
    {
        Instance = this;
        _view = GetComponent<PhotonView>();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private static bool IsMasterOrAlone => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;

    private static bool CanSend => PhotonNetwork.InRoom && Instance != null && Instance._view != null;

    /// <summary>To the master client; on the master, or alone, runs here at once.</summary>
    private static void ToMaster(Action here, string method, params object[] args)
    {
        if (IsMasterOrAlone) here();
        else if (CanSend) Instance._view.RPC(method, RpcTarget.MasterClient, args);
        else Plugin.Log.LogWarning($"[Network] {method}: 送れません(ネットワークの準備ができていません)");
    }

    /// <summary>To every client, this one included; with no room to send through, runs here only.</summary>
    private static void ToAll(Action here, string method, params object[] args)
    {
        if (CanSend) Instance._view.RPC(method, RpcTarget.All, args);
        else here();
    }

    /// <summary>To the other clients only.</summary>
    private static void ToOthers(string method, params object[] args)
    {
        if (CanSend) Instance._view.RPC(method, RpcTarget.Others, args);
    }

    /// <summary>To one player.</summary>
    private static void ToPlayer(Player player, string method, params object[] args)
    {
        if (CanSend && player != null) Instance._view.RPC(method, player, args);
    }

    // ---- mode state ----

    // A request for the value this client already holds asks for nothing: it is the master's state
    // coming back through the config entry, and sending it would echo between the clients.
    public static void RequestSetEnabled(bool value)
    {
        if (value != ModState.Enabled) ToMaster(() => ModState.SetEnabled(value), nameof(DTTG_RequestSetEnabled), value);
    }

    public static void RequestSetGroundless(bool value)
    {
        if (value != ModState.GroundlessEnabled) ToMaster(() => ModState.SetGroundless(value), nameof(DTTG_RequestSetGroundless), value);
    }

    /// <summary>The master's current state to one player (a player who just joined).</summary>
    public void SendCurrentStateTo(Player player) =>
        ToPlayer(player, nameof(DTTG_State), ModState.Enabled, ModState.GroundlessEnabled);

    /// <summary>The master's current state to every other client.</summary>
    public static void BroadcastCurrentState() =>
        ToOthers(nameof(DTTG_State), ModState.Enabled, ModState.GroundlessEnabled);

    [PunRPC]
    private void DTTG_RequestSetEnabled(bool value, PhotonMessageInfo info) => ModState.SetEnabled(value);

    [PunRPC]
    private void DTTG_RequestSetGroundless(bool value, PhotonMessageInfo info) => ModState.SetGroundless(value);

    [PunRPC]
    private void DTTG_State(bool enabled, bool groundless, PhotonMessageInfo info)
    {
        // The master's own state is the one everyone follows.
        if (PhotonNetwork.IsMasterClient) return;
        ModState.SetEnabled(enabled);
        ModState.SetGroundless(groundless);
    }

    // ---- WorldSync ----

    public static void SendReport(byte channel, int[] keys, float[] data) =>
        ToMaster(() => WorldSync.HandleReport(channel, PhotonNetwork.LocalPlayer, keys, data), nameof(DTTG_Report), channel, keys, data);

    public static void BroadcastState(byte channel, int[] keys, float[] data) =>
        ToAll(() => WorldSync.HandleState(channel, keys, data, false), nameof(DTTG_WorldState), channel, keys, data);

    public static void RequestSnapshot(byte channel) =>
        ToMaster(() => WorldSync.HandleSnapshotRequest(channel, PhotonNetwork.LocalPlayer), nameof(DTTG_SnapshotRequest), channel);

    public static void SendSnapshot(Player to, byte channel, int[] keys, float[] data) =>
        ToPlayer(to, nameof(DTTG_Snapshot), channel, keys, data);

    [PunRPC]
    private void DTTG_Report(byte channel, int[] keys, float[] data, PhotonMessageInfo info) =>
        WorldSync.HandleReport(channel, info.Sender, keys, data);

    [PunRPC]
    private void DTTG_WorldState(byte channel, int[] keys, float[] data, PhotonMessageInfo info) =>
        WorldSync.HandleState(channel, keys, data, false);

    [PunRPC]
    private void DTTG_SnapshotRequest(byte channel, PhotonMessageInfo info) =>
        WorldSync.HandleSnapshotRequest(channel, info.Sender);

    [PunRPC]
    private void DTTG_Snapshot(byte channel, int[] keys, float[] data, PhotonMessageInfo info) =>
        WorldSync.HandleState(channel, keys, data, true);

    // ---- run parameters ----

    public static void BroadcastRunParams(float alpineColdRockShare, int seed, bool grappleStamina) =>
        ToOthers(nameof(DTTG_RunParams), alpineColdRockShare, seed, grappleStamina);

    public static void RequestRunParams() =>
        ToMaster(() => RunParams.HandleRequest(PhotonNetwork.LocalPlayer), nameof(DTTG_RunParamsRequest));

    public static void SendRunParams(Player to, float alpineColdRockShare, int seed, bool grappleStamina) =>
        ToPlayer(to, nameof(DTTG_RunParams), alpineColdRockShare, seed, grappleStamina);

    [PunRPC]
    private void DTTG_RunParams(float alpineColdRockShare, int seed, bool grappleStamina, PhotonMessageInfo info) =>
        RunParams.Receive(alpineColdRockShare, seed, grappleStamina);

    [PunRPC]
    private void DTTG_RunParamsRequest(PhotonMessageInfo info) => RunParams.HandleRequest(info.Sender);

    // ---- biomes ----

    public static void BroadcastQuicksandStage(int viewID, int stage) =>
        ToAll(() => MesaQuicksand.SetStage(viewID, stage), nameof(DTTG_QuicksandStage), viewID, stage);

    public static void SendRockStandTime(int index, float seconds) =>
        ToMaster(() => AlpineShaky.AddStandTime(index, seconds), nameof(DTTG_RockStandTime), index, seconds);

    public static void BroadcastShakyRock(int index) =>
        ToAll(() => AlpineShaky.Shake(index), nameof(DTTG_ShakyRock), index);

    public static void BroadcastSlip(int viewID) =>
        ToAll(() => AlpineSlip.Slip(viewID), nameof(DTTG_Slip), viewID);

    public static void RequestCondor() =>
        ToMaster(() => CalderaCondors.HandleRequest(PhotonNetwork.LocalPlayer), nameof(DTTG_CondorRequest));

    public static void SendCalderaGroundTime(float seconds) =>
        ToMaster(() => CalderaLava.AddGroundTimeAsMaster(seconds), nameof(DTTG_CalderaGroundTime), seconds);

    public static void BroadcastCalderaLava(float totalGroundSeconds, float offset) =>
        ToOthers(nameof(DTTG_CalderaLava), totalGroundSeconds, offset);

    public static void SendRootsContact(int key) =>
        ToMaster(() => RootsInfection.HandleContact(key), nameof(DTTG_RootsContact), key);

    public static void BroadcastRootsLevels(int[] keys, int[] codes) =>
        ToAll(() => RootsInfection.SetLevels(keys, codes), nameof(DTTG_RootsLevels), keys, codes);

    public static void RequestFrog() =>
        ToMaster(() => GloomFrogs.HandleRequest(PhotonNetwork.LocalPlayer), nameof(DTTG_FrogRequest));

    public static void RequestGiveItem(int viewID, string itemName) =>
        ToMaster(() => GrappleItemPatch.Give(viewID, itemName), nameof(DTTG_GiveItem), viewID, itemName);

    [PunRPC]
    private void DTTG_QuicksandStage(int viewID, int stage, PhotonMessageInfo info) => MesaQuicksand.SetStage(viewID, stage);

    [PunRPC]
    private void DTTG_RockStandTime(int index, float seconds, PhotonMessageInfo info) => AlpineShaky.AddStandTime(index, seconds);

    [PunRPC]
    private void DTTG_ShakyRock(int index, PhotonMessageInfo info) => AlpineShaky.Shake(index);

    [PunRPC]
    private void DTTG_Slip(int viewID, PhotonMessageInfo info) => AlpineSlip.Slip(viewID);

    [PunRPC]
    private void DTTG_CondorRequest(PhotonMessageInfo info) => CalderaCondors.HandleRequest(info.Sender);

    [PunRPC]
    private void DTTG_CalderaGroundTime(float seconds, PhotonMessageInfo info) => CalderaLava.AddGroundTimeAsMaster(seconds);

    [PunRPC]
    private void DTTG_CalderaLava(float totalGroundSeconds, float offset, PhotonMessageInfo info) =>
        CalderaLava.ReceiveFromMaster(totalGroundSeconds, offset);

    [PunRPC]
    private void DTTG_RootsContact(int key, PhotonMessageInfo info) => RootsInfection.HandleContact(key);

    [PunRPC]
    private void DTTG_RootsLevels(int[] keys, int[] codes, PhotonMessageInfo info) => RootsInfection.SetLevels(keys, codes);

    [PunRPC]
    private void DTTG_FrogRequest(PhotonMessageInfo info) => GloomFrogs.HandleRequest(info.Sender);

    [PunRPC]
    private void DTTG_GiveItem(int viewID, string itemName, PhotonMessageInfo info) => GrappleItemPatch.Give(viewID, itemName);
}
