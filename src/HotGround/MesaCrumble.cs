/*
 * Shares the shrinking of desert rocks between players over a WorldSync channel. Keys are rock
 * hashes, and the data is shrink and speed pairs. AddRock registers rocks. Each Tick resets state
 * on a map change, sends batched local contacts (LocalContact to _pending to Report), and lets the
 * host or an offline player turn recent contacts into a speed and advance shrink in UpdateMaster.
 * It then animates every rock. CrumbleChannel records reported contacts on the host, applies
 * broadcast state on each client and supplies snapshots. Rocks whose key is shared by another rock
 * are not synced and shrink only from local contact.
 */
using System.Collections.Generic;
using DontTouchTheGround.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

/// <summary>Hot Mesaの岩を、Mod有効時に触れたり登ったりすると小さくする Feature。</summary>
/// <remarks>
/// 進捗は WorldSync (チャネル1: キー=岩のkey、データ=縮んだ量と速度) で同期する。
/// 非hostは接触を報告し、hostが岩ごとの速度を決めて進捗を進め、変化があれば配る。
/// 各クライアントは受け取った速度で見た目をローカル再生する。
/// </remarks>
internal static class MesaCrumble
{
    /// <summary>WorldSync のチャネル番号。</summary>
    public const byte Channel = 1;

    /// <summary>
    /// Synced rocks by key; a key in _duplicates is never present here.
    /// </summary>
    private static readonly Dictionary<int, CrumbleRock> _rocks = new();
    /// <summary>
    /// Keys found on more than one rock; kept so that a third rock with the same key is excluded as
    /// well.
    /// </summary>
    private static readonly HashSet<int> _duplicates = new();
    /// <summary>未報告の接触 (岩ごとに大きい方の値を残す。登り=2、触れただけ=1)。</summary>
    private static readonly Dictionary<int, float> _pending = new();
    private static MapHandler _map;
    private static float _nextReport;
    private static float _nextBroadcast;
    /// <summary>
    /// Local contacts are sent at most once every 0.2 seconds.
    /// </summary>
    private const float ReportInterval = 0.2f;
    /// <summary>最後の接触からこの秒数までは縮め続ける。</summary>
    private const float ContactGrace = 0.4f;
    /// <summary>
    /// While a rock keeps shrinking, its state is re-sent at least this often.
    /// </summary>
    private const float BroadcastInterval = 0.25f;
    /// <summary>見た目が進捗に追いつく速さの倍率。</summary>
    private const float CatchUpFactor = 1.5f;

    /// <summary>登録済みの岩と未報告の接触を消す。</summary>
    public static void Clear()
    {
        _rocks.Clear();
        _duplicates.Clear();
        _pending.Clear();
    }

    public static void Register() => WorldSync.Register(_channel);

    /// <summary>岩に CrumbleRock を付けて登録する。同じkeyの岩が複数あれば、どれも同期対象から外す。</summary>
    public static CrumbleRock AddRock(GameObject go)
    {
        var rock = go.AddComponent<CrumbleRock>();
        // The key is the stable hash of the object's selection key, cast to int, so every client
        // computes the same key for the same rock.
        var key = (int)HazardGround.StableHash(HazardGround.SelectionKey(go));
        rock.Init(key);
        // Three cases: the key is already known to be duplicated, the key collides with a
        // registered rock, or the key is new and the rock is registered.
        if (_duplicates.Contains(key))
        {
            rock.Synced = false;
        }
        else if (_rocks.TryGetValue(key, out var existing))
        {
            // The earlier rock is unregistered too, because a key must name exactly one rock on
            // every client.
            existing.Synced = false;
            rock.Synced = false;
            _rocks.Remove(key);
            _duplicates.Add(key);
        }
        else
        {
            _rocks[key] = rock;
        }

        return rock;
    }

    /// <summary>接触の報告、host側の更新、見た目の再生を行う。</summary>
    public static void Tick()
    {
        var map = Singleton<MapHandler>.Instance;
        if (map != _map)
        {
            _map = map;
            _rocks.Clear();
            _duplicates.Clear();
            _pending.Clear();
        }

        // While inactive nothing is reported, simulated or animated.
        if (!ModState.Active || _rocks.Count == 0)
        {
            return;
        }

        Report();
        // Outside a room the local player acts as host, so offline play still shrinks rocks.
        if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
        {
            UpdateMaster();
        }

        // Example: touch speed 0.2 and climb speed 0.5 give a catch-up of 0.75 per second.
        var catchUp = Mathf.Max(Plugin.MesaCrumbleTouchSpeed.Value, Plugin.MesaCrumbleClimbSpeed.Value) * CatchUpFactor;
        foreach (var rock in _rocks.Values)
        {
            if (rock != null)
            {
                rock.Animate(catchUp);
            }
        }
    }

    /// <summary>同期対象の岩へのローカルの接触を未報告分に溜める。</summary>
    public static void LocalContact(CrumbleRock rock, bool climbing)
    {
        if (!rock.Synced)
        {
            return;
        }

        // A climb is stored as 2 and a touch as 1; the larger value is kept, so a later touch in
        // the same window does not downgrade a climb.
        var value = climbing ? 2f : 1f;
        if (!_pending.TryGetValue(rock.Key, out var current) || current < value)
        {
            _pending[rock.Key] = value;
        }
    }

    /// <summary>溜めた変化を一度に送る。</summary>
    private static void Report()
    {
        if (Time.time < _nextReport || _pending.Count == 0)
        {
            return;
        }

        _nextReport = Time.time + ReportInterval;
        var keys = new int[_pending.Count];
        var data = new float[_pending.Count];
        var i = 0;
        foreach (var pair in _pending)
        {
            keys[i] = pair.Key;
            data[i] = pair.Value;
            i++;
        }
        // Pending contacts are cleared before sending, so each contact is reported only once.
        _pending.Clear();
        WorldSync.Report(Channel, keys, data);
    }

    /// <summary>Host側: 接触から岩ごとの速度を決めて進捗を進め、速度が変わったか送信時刻なら配る。</summary>
    private static void UpdateMaster()
    {
        var now = Time.time;
        var due = now >= _nextBroadcast;
        var changedKeys = new List<int>();
        var changedData = new List<float>();
        foreach (var pair in _rocks)
        {
            var rock = pair.Value;
            if (rock == null)
            {
                continue;
            }

            // A climb within the grace period wins over a touch; rocks that are Gone, or untouched
            // for more than 0.4 seconds, get speed 0.
            var wanted = 0f;
            if (!rock.Gone)
            {
                if (now - rock.LastClimb <= ContactGrace)
                {
                    wanted = Plugin.MesaCrumbleClimbSpeed.Value;
                }
                else if (now - rock.LastTouch <= ContactGrace)
                {
                    wanted = Plugin.MesaCrumbleTouchSpeed.Value;
                }
            }

            var speedChanged = !Mathf.Approximately(wanted, rock.SentSpeed);
            if (wanted > 0f)
            {
                // Example: climb speed 0.5 at a 0.02-second frame adds 0.01, capped at MaxShrink.
                rock.Shrink = Mathf.Min(rock.Shrink + wanted * Time.deltaTime, rock.MaxShrink);
            }
            // A rock is sent when its speed changes, including a drop to 0 that stops clients'
            // playback, or on the periodic tick while it is still shrinking.
            if (speedChanged || (due && wanted > 0f))
            {
                rock.SentSpeed = wanted;
                rock.Speed = wanted;
                changedKeys.Add(pair.Key);
                // Each key adds a shrink value and then a speed, matching the channel's stride of
                // 2.
                changedData.Add(rock.Shrink);
                changedData.Add(wanted);
            }
        }

        if (due)
        {
            // The timer moves only when due, so the periodic re-send happens about every 0.25
            // seconds.
            _nextBroadcast = now + BroadcastInterval;
        }
        if (changedKeys.Count > 0)
        {
            WorldSync.Broadcast(Channel, changedKeys.ToArray(), changedData.ToArray());
        }
    }

    /// <summary>Hot Mesa Crumble の WorldSync チャネル。Stride=2 (shrink, speed)。</summary>
    private sealed class CrumbleChannel : ISyncChannel
    {
        public byte Id => Channel;

        /// <summary>1つの岩あたりのデータ数 (shrink, speed)。</summary>
        public int Stride => 2;

        /// <summary>マップが変換済みなら受け取る準備ができている。</summary>
        public bool Ready => HazardGround.MapConverted;

        /// <summary>接触の報告を受け取り、岩ごとに最後に触れた/登った時刻を記録する。</summary>
        public void OnReport(Player sender, int[] keys, float[] data)
        {
            var now = Time.time;
            // A report carries one value per key; the loop stops at the shorter array.
            for (var i = 0; i < keys.Length && i < data.Length; i++)
            {
                if (_rocks.TryGetValue(keys[i], out var rock) && rock != null)
                {
                    // The host's receive time is recorded; any report counts as a touch, and a
                    // value of 2 or more also counts as a climb.
                    rock.LastTouch = now;
                    if (data[i] >= 2f)
                    {
                        rock.LastClimb = now;
                    }
                }
            }
        }

        /// <summary>届いた進捗とspeedを適用する (クライアントはspeedをローカル再生する)。</summary>
        public void OnState(int[] keys, float[] data)
        {
            var isMaster = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
            for (var i = 0; i < keys.Length; i++)
            {
                if (!_rocks.TryGetValue(keys[i], out var rock) || rock == null)
                {
                    continue;
                }

                // Entry i reads its pair at indexes 2i and 2i+1.
                var shrink = data[i * 2];
                var speed = data[i * 2 + 1];
                if (!isMaster)
                {
                    // 縮めている最中なら、ローカル再生で進んだ分は戻さない。
                    rock.Shrink = speed > 0f ? Mathf.Max(rock.Shrink, shrink) : shrink;
                }
                // The host keeps its own Shrink and only takes the speed.
                rock.Speed = speed;
            }
        }

        /// <summary>縮み始めた岩の状態をsnapshotに足す。</summary>
        public void GetSnapshot(List<int> keys, List<float> data)
        {
            foreach (var pair in _rocks)
            {
                var rock = pair.Value;
                // Rocks that have not started shrinking are left out, so a snapshot lists only
                // changed rocks.
                if (rock == null || rock.Shrink <= 0f)
                {
                    continue;
                }

                keys.Add(pair.Key);
                data.Add(rock.Shrink);
                data.Add(rock.Speed);
            }
        }
    }

    private static readonly CrumbleChannel _channel = new();
}
