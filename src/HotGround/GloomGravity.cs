/*
 * Tracks a heaviness value from 0 to 1 for the local player, which rises while inside any active
 * gloom status field and falls outside. Gravity and speed multipliers are interpolated from the
 * config by that value. Tick runs per frame: it updates heaviness and refreshes the field list
 * once per second. FixedTick applies the speed multiplier through the movement modifier while
 * heaviness is above zero.
 */
using Peak;
using UnityEngine;

namespace DontTouchTheGround.HotGround
{
    internal static class GloomGravity
    {
        const float FieldRefreshInterval = 1f;
        const float LogInterval = 5f;

        /// <summary>
        /// The cache is refreshed only every FieldRefreshInterval, so entries can be destroyed in
        /// between; the loop below checks them for null.
        /// </summary>
        private static StatusFieldGloom[] _fields = System.Array.Empty<StatusFieldGloom>();
        private static float _nextFieldRefresh;
        private static float _nextLog;
        private static float _heaviness;
        private static bool _inFog;

        /// <summary>
        /// With a maximum gravity multiplier of 2 and heaviness 0.5, this gives 1.5.
        /// </summary>
        public static float GravityMultiplier => Mathf.Lerp(1f, Plugin.GloomMaxGravityMultiplier.Value, _heaviness);

        public static float SpeedMultiplier => Mathf.Lerp(1f, Plugin.GloomMinSpeedMultiplier.Value, _heaviness);

        public static bool Active => _heaviness > 0f;

        public static void Tick()
        {
            Character character = Character.localCharacter;
            if (!ModState.Active || character == null)
            {
                // Without an active mod or a local character, the weight is dropped at once
                // instead of wearing off.
                _heaviness = 0f;
                _inFog = false;
                return;
            }

            if (Time.time >= _nextFieldRefresh)
            {
                _nextFieldRefresh = Time.time + FieldRefreshInterval;
                _fields = Object.FindObjectsByType<StatusFieldGloom>(FindObjectsSortMode.None);
            }

            bool inFog = false;
            // A dead player counts as outside the fog, so heaviness recovers.
            if (!character.data.dead)
            {
                foreach (StatusFieldGloom field in _fields)
                {
                    if (field != null && field.isActiveAndEnabled && field.CharacterInField(character))
                    {
                        inFog = true;
                        break;
                    }
                }
            }

            if (inFog != _inFog)
            {
                _inFog = inFog;
                Plugin.Log.LogInfo($"[GloomGravity] 霧の{(inFog ? "中に入りました" : "外に出ました")} (重さ{_heaviness:P0})");
            }

            // Rate per second: with GloomHeavySeconds at 10, heaviness goes from 0 to 1 in 10 s.
            // Max(0.01) keeps a zero or negative setting from dividing by zero.
            float speed = inFog
                ? 1f / Mathf.Max(0.01f, Plugin.GloomHeavySeconds.Value)
                : -1f / Mathf.Max(0.01f, Plugin.GloomRecoverSeconds.Value);
            _heaviness = Mathf.Clamp01(_heaviness + speed * Time.deltaTime);
            if (_heaviness > 0f && Time.time >= _nextLog)
            {
                _nextLog = Time.time + LogInterval;
                Plugin.Log.LogInfo($"[GloomGravity] 重さ{_heaviness:P0}: 重力×{GravityMultiplier:F2}, 移動・よじ登り×{SpeedMultiplier:F2}");
            }
        }

        public static void FixedTick()
        {
            Character character = Character.localCharacter;
            if (!ModState.Active || character == null || !Active)
            {
                return;
            }
            character.refs.movement.SetWaterMovementModifier(SpeedMultiplier, 1f, false);
        }

        public static bool IsLocal(Character character)
        {
            return character != null && character == Character.localCharacter;
        }
    }
}
