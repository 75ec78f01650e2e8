/*
 * Keeps one set of run settings for each MapHandler instance. When the map changes, Ready resets.
 * The master client, or a client outside a room, then picks the settings and broadcasts them.
 * Other clients request the settings once per second until Receive accepts the first reply. After
 * 15 seconds with no reply they use their own config with seed 0. Once Ready is true nothing
 * changes until the map changes.
 */
using DontTouchTheGround.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround
{
    // Alpine Summit の冷たい岩の割合、シード、登りのスタミナ消費を、ホストがランごとに1度だけ決めて送ります。
    // 届かないまま時間が過ぎたら、自分の設定で進めます。
    internal static class RunParams
    {
        private const float RequestInterval = 1f;
        private const float FallbackSeconds = 15f;

        private static MapHandler _map;
        private static float _since;
        private static float _nextRequest;

        public static bool Ready { get; private set; }
        public static float AlpineColdRockShare { get; private set; }
        public static int Seed { get; private set; }
        public static bool GrappleStamina { get; private set; }

        private static bool LocalGrappleStamina => Plugin.StaminaMode.Value == StaminaMode.Normal;

        public static void Tick()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            // A different MapHandler instance, including null, starts a new run, so the wait clock
            // and the request timer restart.
            if (map != _map)
            {
                _map = map;
                Ready = false;
                _since = Time.time;
                _nextRequest = 0f;
            }
            if (_map == null || Ready || !ModState.Active)
            {
                return;
            }
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Set(Plugin.AlpineColdRockShare.Value, Random.Range(int.MinValue, int.MaxValue), LocalGrappleStamina, "このランの設定を決めました");
                DontTouchTheGroundNetwork.BroadcastRunParams(AlpineColdRockShare, Seed, GrappleStamina);
                return;
            }
            // Measured from the moment the current map was first seen.
            if (Time.time - _since > FallbackSeconds)
            {
                Plugin.Log.LogWarning("[RunParams] ホストからランの設定が届かないため、自分の設定で進めます(見た目がずれる可能性があります)。");
                Set(Plugin.AlpineColdRockShare.Value, 0, LocalGrappleStamina, "自分の設定を使います");
                return;
            }
            if (Time.time >= _nextRequest)
            {
                _nextRequest = Time.time + RequestInterval;
                DontTouchTheGroundNetwork.RequestRunParams();
            }
        }

        public static void HandleRequest(Player sender)
        {
            // Requests that arrive before the host is Ready go unanswered. The client's one-second
            // retry asks again.
            if (PhotonNetwork.IsMasterClient && Ready)
            {
                DontTouchTheGroundNetwork.SendRunParams(sender, AlpineColdRockShare, Seed, GrappleStamina);
            }
        }

        public static void Receive(float alpineColdRockShare, int seed, bool grappleStamina)
        {
            // A reply that arrives after the fallback or after an earlier reply cannot overwrite
            // the settings.
            if (PhotonNetwork.IsMasterClient || _map == null || Ready)
            {
                return;
            }
            Set(alpineColdRockShare, seed, grappleStamina, "ホストからこのランの設定を受け取りました");
        }

        private static void Set(float alpineColdRockShare, int seed, bool grappleStamina, string what)
        {
            // The share is held within 0 to 1 whatever value arrives over the network.
            AlpineColdRockShare = Mathf.Clamp01(alpineColdRockShare);
            Seed = seed;
            GrappleStamina = grappleStamina;
            Ready = true;
            Plugin.Log.LogInfo($"[RunParams] {what}: Alpineの冷たい岩の割合={AlpineColdRockShare:P0}, シード={Seed}, 登りのスタミナ消費={(GrappleStamina ? "Normal(Grapple modeと同じ4倍)" : "Easy(普通の山頂モードと同じ)")}");
        }
    }
}
