/*
 * Makes tagged volcano rocks in the caldera sink while players stand on them. The master client
 * decides which rocks sink, and every client moves them. Each tick, Tick indexes the rocks once
 * per map and has the local player report the rock under them. On the master it then turns those
 * reports into sinking states and depths, and finally eases every rock's transform toward its
 * depth. Rocks are keyed by a hash that every client computes the same way, so reports, broadcasts
 * and snapshots on channel 3 name rocks by that key. All state is static: it is dropped when the
 * map changes, and rocks are put back at their start positions when the mod turns off.
 */
using System.Collections.Generic;
using DontTouchTheGround.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
    // プレイヤーが乗っている間だけ沈む「Stone1」の岩。
    // 実際に下へ動かすので、WorldSync(チャンネル3)で同期する。
    internal static class CalderaSinkingRocks
    {
        /// <summary>
        /// Per-rock state: Depth is the sink distance that drives movement, and ShownDepth is the
        /// distance the transform currently shows. SentSinking is the state the master last
        /// broadcast, and Sinking is the state last received.
        /// </summary>
        private sealed class Rock
        {
            public Transform Top;
            public Vector3 StartPosition;
            public readonly List<Collider> Colliders = new List<Collider>();
            public bool SentSinking;
            public float Depth;
            /// <summary>
            /// Negative until measured from the colliders; MaxDepth caches a positive value here.
            /// </summary>
            public float MaxDepth = -1f;
            /// <summary>
            /// Starts far in the past so no rock counts as touched within ContactGrace before any
            /// report arrives.
            /// </summary>
            public float LastContact = -100f;
            public bool Sinking;
            public float ShownDepth;
        }

        private const string RockTag = "Stone1";
        private const float GroundProbeDistance = 2.5f;
        private const float ReportInterval = 0.2f;
        // ホストは猶予を持たせて接触を判定し、結果を250msごとに配る。
        private const float ContactGrace = 0.5f;
        private const float BroadcastInterval = 0.25f;
        /// <summary>
        /// Rocks resting below their start are rebroadcast at this interval even when nothing has
        /// changed.
        /// </summary>
        private const float ResendInterval = 5f;
        private const float SinkMargin = 0.5f;
        // 岩の大きさが分からなかった時に沈み続けないための安全策。
        private const float FallbackMaxDepth = 30f;
        /// <summary>
        /// Shown depth chases Depth at 1.5 times the sink rate so a lagging client closes the gap;
        /// at 0.4 m/s it moves 0.6 m/s.
        /// </summary>
        private const float CatchUpFactor = 1.5f;
        // ジオメトリを多く抱える親は岩ではないので、そこで上へたどるのをやめる。
        private const int MaxRockRenderers = 16;
        private static readonly string[] ExcludedNames = { "LavaTemple" };
        public const byte Channel = 3;

        private static MapHandler _map;
        private static SegmentGround _caldera;
        private static readonly Dictionary<int, Rock> _rocks = new Dictionary<int, Rock>();
        private static readonly Dictionary<Collider, int> _colliderRock = new Dictionary<Collider, int>();
        private static bool _indexed;
        private static float _nextReport;
        private static float _nextBroadcast;
        private static float _nextResend;
        private static readonly SinkingChannel _channel = new SinkingChannel();

        public static void Register()
        {
            WorldSync.Register(_channel);
        }

        /// <summary>
        /// Interleaves the two lists to match the channel's stride of 2, depth then 1 or 0 for
        /// sinking: depths [1.2, 0] with sinking [true, false] become [1.2, 1, 0, 0].
        /// </summary>
        private static float[] Pack(List<float> depths, List<bool> sinking)
        {
            var data = new float[depths.Count * 2];
            for (var i = 0; i < depths.Count; i++)
            {
                data[i * 2] = depths[i];
                data[i * 2 + 1] = sinking[i] ? 1f : 0f;
            }
            return data;
        }

        /// <summary>
        /// Per-frame entry point; Animate runs last so it moves rocks using the states set earlier
        /// in the same tick.
        /// </summary>
        public static void Tick()
        {
            var map = Singleton<MapHandler>.Instance;
            if (map != _map)
            {
                // On a new map the old transforms belong to a scene that is gone, so state is
                // cleared without moving anything back.
                Reset(restore: false);
                _map = map;
            }

            if (_map == null || !ModState.Active)
            {
                if (_rocks.Count > 0)
                {
                    // Turning the mod off puts every rock back at its start position before
                    // forgetting it.
                    Reset(restore: true);
                }
                return;
            }

            if (_caldera == null)
                _caldera = SegmentGround.ForBiome(_map, Biome.BiomeType.Volcano);
            // The caldera lookup is cached even when empty, so a map without volcano ground
            // returns here every tick until the map changes.
            if (_caldera.IsEmpty) return;

            EnsureIndex();
            ReportLocalCharacter();
            if (PhotonNetwork.IsMasterClient)
                UpdateMaster();
            Animate();
        }

        private static void Reset(bool restore)
        {
            if (restore)
            {
                foreach (var rock in _rocks.Values)
                {
                    if (rock.Top != null)
                        rock.Top.position = rock.StartPosition;
                }
            }
            _rocks.Clear();
            _colliderRock.Clear();
            _indexed = false;
            _caldera = null;
        }

        /// <summary>
        /// Builds the rock table once per map; SetDepths also calls it so an early state message
        /// still finds its keys.
        /// </summary>
        private static void EnsureIndex()
        {
            if (_indexed || _map == null || _caldera == null) return;
            _indexed = true;

            // 見分けがつかない岩が一つでもあったら、その並びは対象に含めない。調べる順で決まらないようにする。
            var ambiguous = new HashSet<int>();
            foreach (var root in HazardGround.GetBiomeRoots(_map, Biome.BiomeType.Volcano))
            {
                foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                {
                    // Keeps only solid colliders tagged Stone1 inside the caldera, skipping
                    // anything under an interactible and anything below an excluded parent.
                    if (collider.isTrigger || !collider.CompareTag(RockTag) || !_caldera.Contains(collider.transform)) continue;
                    if (collider.GetComponentInParent<IInteractible>(true) != null) continue;
                    if (IsExcluded(collider.transform)) continue;

                    var top = RockTop(collider.transform);
                    // The key has to come out the same on every client, because keys are all the
                    // network messages use to name a rock.
                    var key = (int)HazardGround.StableHash(HazardGround.SelectionKey(top.gameObject));
                    if (_rocks.TryGetValue(key, out var existing))
                    {
                        // Two different tops hashing to one key cannot be told apart across
                        // clients, so the key is marked and dropped after the scan instead of
                        // keeping whichever came first.
                        if (existing.Top != top) ambiguous.Add(key);
                        else existing.Colliders.Add(collider);
                    }
                    else
                    {
                        _rocks[key] = new Rock { Top = top, StartPosition = top.position };
                        _rocks[key].Colliders.Add(collider);
                    }
                }
            }
            foreach (var key in ambiguous) _rocks.Remove(key);
            // The reverse map lets a ground raycast hit on any collider of a rock find that rock's
            // key.
            foreach (var pair in _rocks)
            {
                foreach (var collider in pair.Value.Colliders)
                    _colliderRock[collider] = pair.Key;
            }
            Plugin.Log.LogInfo($"[CalderaSinkingRocks] 沈む岩: {_rocks.Count}個 (同じ名前・位置で見分けられず対象外: {ambiguous.Count}個)");
        }

        private static bool IsExcluded(Transform t)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (System.Array.IndexOf(ExcludedNames, p.name) >= 0) return true;
            }
            return false;
        }

        // 岩のコライダーが入っているだけの親は残し、ジオメトリを抱える親で止める。
        private static Transform RockTop(Transform t)
        {
            // Climbs parents while they add no colliders, hold at most 16 mesh renderers and carry
            // no Biome. A collider under an empty rock parent climbs to that parent, but stops
            // below a group that also holds other rocks' colliders.
            var current = t;
            var members = current.GetComponentsInChildren<Collider>(true).Length;
            while (current.parent != null)
            {
                var parent = current.parent;
                if (parent.GetComponentsInChildren<Collider>(true).Length != members) break;
                if (parent.GetComponentsInChildren<MeshRenderer>(true).Length > MaxRockRenderers) break;
                if (parent.GetComponent<Biome>() != null) break;
                current = parent;
            }
            return current;
        }

        /// <summary>
        /// Uses the tallest enabled, active collider plus 0.5 m, so a 3 m tall rock sinks at most
        /// 3.5 m. The 30 m fallback is not cached, so the measurement is retried later.
        /// </summary>
        private static float MaxDepth(Rock rock)
        {
            if (rock.MaxDepth > 0f) return rock.MaxDepth;
            var height = 0f;
            foreach (var collider in rock.Colliders)
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                height = Mathf.Max(height, collider.bounds.size.y);
            }
            if (height <= 0f) return FallbackMaxDepth;
            rock.MaxDepth = height + SinkMargin;
            return rock.MaxDepth;
        }

        /// <summary>
        /// Reports at most every 0.2 s, but the timer is set only after a report, so stepping onto
        /// a rock reports at once. Dead, airborne or off-rock players send nothing.
        /// </summary>
        private static void ReportLocalCharacter()
        {
            if (Time.time < _nextReport) return;
            var character = Character.localCharacter;
            if (character == null || character.data.dead || !character.data.isGrounded) return;
            if (!HazardGround.TryGetGroundUnder(character, GroundProbeDistance, out var hit)) return;
            if (!_colliderRock.TryGetValue(hit.collider, out var key)) return;

            _nextReport = Time.time + ReportInterval;
            WorldSync.Report(Channel, new[] { key }, new[] { 1f });
        }

        /// <summary>
        /// Stamps the contact time for a known key; the master's ContactGrace window then decides
        /// whether the rock sinks.
        /// </summary>
        public static void HandleContact(int key)
        {
            if (!ModState.Active) return;
            if (_rocks.TryGetValue(key, out var rock))
                rock.LastContact = Time.time;
        }

        /// <summary>
        /// Master only. A rock sinks while it was touched within the last 0.5 s and still has depth
        /// left; with reports every 0.2 s, one missed report does not stop it.
        /// </summary>
        private static void UpdateMaster()
        {
            var perSecond = Plugin.CalderaRockSinkPerSecond.Value;
            // 沈む状態が変わった岩があれば、間隔を待たずに送る。
            var pending = false;
            foreach (var rock in _rocks.Values)
            {
                var wouldSink = perSecond > 0f && Time.time - rock.LastContact <= ContactGrace && rock.Depth < MaxDepth(rock);
                if (wouldSink != rock.SentSinking) pending = true;
            }
            // Without a state change, sends happen at most every 0.25 s.
            if (!pending && Time.time < _nextBroadcast) return;
            // 現在の深さは定期的に送り直す。
            var refresh = Time.time >= _nextResend;

            var keys = new List<int>();
            var depths = new List<float>();
            var sinking = new List<bool>();
            foreach (var pair in _rocks)
            {
                var rock = pair.Value;
                var sinksNow = perSecond > 0f && Time.time - rock.LastContact <= ContactGrace && rock.Depth < MaxDepth(rock);
                // A rock is sent while sinking, and once more on the tick it stops (SentSinking
                // still true) so clients learn it stopped. On resend ticks it is also sent if it
                // rests below its start.
                if (sinksNow || rock.SentSinking || (refresh && rock.Depth > 0f))
                {
                    rock.SentSinking = sinksNow;
                    keys.Add(pair.Key);
                    depths.Add(rock.Depth);
                    sinking.Add(sinksNow);
                }
            }
            _nextBroadcast = Time.time + BroadcastInterval;
            if (refresh) _nextResend = Time.time + ResendInterval;
            // Empty sends are skipped, but the timers still advance.
            if (keys.Count > 0) WorldSync.Broadcast(Channel, keys.ToArray(), Pack(depths, sinking));
        }

        /// <summary>
        /// Applies a received state. On clients a sinking rock never rises from its local depth, so
        /// a late message cannot pull it back, while a stopped rock takes the master's depth. The
        /// master keeps its own depth and records only the flag.
        /// </summary>
        public static void SetDepths(int[] keys, float[] depths, bool[] sinking)
        {
            // Mismatched array lengths drop the whole message.
            if (!ModState.Active || keys.Length != depths.Length || keys.Length != sinking.Length) return;
            EnsureIndex();
            for (var i = 0; i < keys.Length; i++)
            {
                if (!_rocks.TryGetValue(keys[i], out var rock)) continue;
                if (!PhotonNetwork.IsMasterClient)
                    rock.Depth = sinking[i] ? Mathf.Max(rock.Depth, depths[i]) : depths[i];
                rock.Sinking = sinking[i];
            }
        }

        /// <summary>
        /// On every client, deepens sinking rocks at the configured rate up to MaxDepth, then moves
        /// a transform only when its shown depth lags.
        /// </summary>
        private static void Animate()
        {
            var perSecond = Plugin.CalderaRockSinkPerSecond.Value;
            foreach (var rock in _rocks.Values)
            {
                if (rock.Top == null) continue;
                // ホストは自分が送った沈む状態に従って沈める。
                if (rock.Sinking || (PhotonNetwork.IsMasterClient && rock.SentSinking))
                    rock.Depth = Mathf.Min(rock.Depth + perSecond * Time.deltaTime, MaxDepth(rock));
                if (!Mathf.Approximately(rock.ShownDepth, rock.Depth))
                {
                    // The 0.01 floor keeps the transform moving toward Depth even when the
                    // configured rate is zero.
                    rock.ShownDepth = Mathf.MoveTowards(rock.ShownDepth, rock.Depth, Mathf.Max(0.01f, perSecond * CatchUpFactor) * Time.deltaTime);
                    rock.Top.position = rock.StartPosition + Vector3.down * rock.ShownDepth;
                }
            }
        }

        /// <summary>
        /// Connects WorldSync to this class: reports feed HandleContact, state messages are
        /// unpacked into SetDepths, and snapshots list every rock below its start.
        /// </summary>
        private sealed class SinkingChannel : ISyncChannel
        {
            public byte Id { get { return Channel; } }
            public int Stride { get { return 2; } }
            public bool Ready { get { return _indexed && ModState.Active; } }

            public void OnReport(Player sender, int[] keys, float[] data)
            {
                foreach (var key in keys) HandleContact(key);
            }

            public void OnState(int[] keys, float[] data)
            {
                var depths = new float[keys.Length];
                var sinking = new bool[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                {
                    depths[i] = data[i * 2];
                    // Anything above 0.5 counts as sinking, matching the 1 or 0 that Pack writes.
                    sinking[i] = data[i * 2 + 1] > 0.5f;
                }
                SetDepths(keys, depths, sinking);
            }

            /// <summary>
            /// Uses the same stride-2 layout as Pack; rocks at depth zero are left out.
            /// </summary>
            public void GetSnapshot(List<int> keys, List<float> data)
            {
                foreach (var pair in _rocks)
                {
                    if (pair.Value.Depth <= 0f) continue;
                    keys.Add(pair.Key);
                    data.Add(pair.Value.Depth);
                    data.Add(pair.Value.Sinking || pair.Value.SentSinking ? 1f : 0f);
                }
            }
        }
    }
}
