/*
 * Keeps extra state the same for every player, one byte-keyed channel at a time. Guests send
 * reports to the master client, and the master sends state to everyone. A guest that has no
 * snapshot of a ready channel asks the master again every two seconds until one arrives. The
 * record of received snapshots is cleared whenever the MapHandler instance changes, so each new
 * map starts a fresh round of requests. The Handle methods take incoming messages and drop them
 * while ModState is inactive or the channel is not Ready.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.Network;

/// <summary>
/// ゲーム本来の同期に載らない状態を、チャンネルごとに全員で同じにします。
///
/// <para>・報告(ゲスト→マスタークライアント): <see cref="Report"/>。
/// ・状態(マスター→全員): <see cref="Broadcast"/>。
/// ・スナップショット: ゲストはまだ状態を受け取っていないチャンネルについて、一定間隔でマスターに要求します。</para>
/// </summary>
internal static class WorldSync
{
    /// <summary>
    /// Seconds between repeated snapshot requests for one channel while its snapshot has not
    /// arrived.
    /// </summary>
    private const float SnapshotRetryInterval = 2f;

    /// <summary>
    /// Registering a second channel with the same Id replaces the first.
    /// </summary>
    private static readonly Dictionary<byte, ISyncChannel> _channels = new Dictionary<byte, ISyncChannel>();
    /// <summary>
    /// Time.time after which each channel may be asked again; a channel with no entry is asked on
    /// the next Tick.
    /// </summary>
    private static readonly Dictionary<byte, float> _nextSnapshotRequest = new Dictionary<byte, float>();
    /// <summary>
    /// Channels whose snapshot reply has arrived since the last reset; Tick stops requesting these.
    /// </summary>
    private static readonly HashSet<byte> _haveSnapshot = new HashSet<byte>();
    private static MapHandler? _map;

    public static void Register(ISyncChannel channel) => _channels[channel.Id] = channel;

    /// <summary>受け取り済みのスナップショットの記録を捨てます。古い状態を持ち込ませません。</summary>
    public static void ResetSnapshots()
    {
        _haveSnapshot.Clear();
        _nextSnapshotRequest.Clear();
    }

    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        // Compares instances, so this also fires when the map becomes null, clearing the records
        // before the early return below.
        if (map != _map)                                            // マップが建て替わった
        {
            _map = map;
            ResetSnapshots();
        }
        // Only a guest in a room requests, because the master holds the state and solo play has
        // nobody to ask.
        if (map == null || !ModState.Active || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;

        var now = Time.time;
        foreach (var channel in _channels.Values)
        {
            if (!channel.Ready || _haveSnapshot.Contains(channel.Id)) continue;
            // Example: a request sent at time 10 sets the next time to 12, so ticks before 12 skip
            // this channel.
            if (_nextSnapshotRequest.TryGetValue(channel.Id, out var next) && now < next) continue;

            _nextSnapshotRequest[channel.Id] = now + SnapshotRetryInterval;
            DontTouchTheGroundNetwork.RequestSnapshot(channel.Id);
        }
    }

    /// <summary>ゲストの報告をマスターへ送ります。マスター・単独なら直接取り込みます。</summary>
    public static void Report(byte channel, int[] keys, float[] data)
    {
        // Solo play is treated like the master: the report is applied at once, with the local
        // player as sender.
        if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            HandleReport(channel, PhotonNetwork.LocalPlayer, keys, data);
        else
            DontTouchTheGroundNetwork.SendReport(channel, keys, data);
    }

    /// <summary>ホストの状態を全員へ送ります。単独プレイなら直接取り込みます。</summary>
    public static void Broadcast(byte channel, int[] keys, float[] data)
    {
        if (keys.Length == 0) return;                               // 空は送りません
        if (PhotonNetwork.InRoom)
            DontTouchTheGroundNetwork.BroadcastState(channel, keys, data);
        else
            HandleState(channel, keys, data, snapshot: false);
    }

    public static void HandleReport(byte channel, Player sender, int[] keys, float[] data)
    {
        if (!ModState.Active) return;
        if (_channels.TryGetValue(channel, out var target) && target.Ready) target.OnReport(sender, keys, data);
    }

    public static void HandleState(byte channel, int[] keys, float[] data, bool snapshot)
    {
        if (!ModState.Active) return;
        // Rejects a payload unless it has exactly Stride floats per key; for example, 3 keys at
        // stride 4 need 12 floats.
        if (!_channels.TryGetValue(channel, out var target) || !target.Ready || data.Length != keys.Length * target.Stride) return;
        target.OnState(keys, data);
        // Only a snapshot reply marks the channel, so ordinary broadcasts do not stop the guest's
        // requests.
        if (snapshot)
        {
            _haveSnapshot.Add(channel);
            Plugin.Log.LogInfo($"[WorldSync] チャンネル{channel}の状態をホストから受け取りました: {keys.Length}個");
        }
    }

    public static void HandleSnapshotRequest(byte channel, Player sender)
    {
        // Only the master answers, and only for a channel that is registered and Ready.
        if (!PhotonNetwork.IsMasterClient || !ModState.Active || !_channels.TryGetValue(channel, out var target) || !target.Ready)
            return;
        var keys = new List<int>();
        var data = new List<float>();
        target.GetSnapshot(keys, data);
        // The reply goes back to the requester alone.
        DontTouchTheGroundNetwork.SendSnapshot(sender, channel, keys.ToArray(), data.ToArray());
    }
}
