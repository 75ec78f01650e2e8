/*
 * While active, fades the main camera's height-fog shader globals toward values read from the
 * Gloom region's day/night profile whenever the camera is inside a ring-shaped volume around an
 * axis. Start stores the volume, reads the profile once and hooks the render pipeline's per-camera
 * begin and end events. Tick moves a 0–1 blend each frame. The begin hook saves the current
 * globals and writes the blended ones, and the end hook writes the saved values back. All state is
 * static, so only one volume is tracked at a time.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace DontTouchTheGround.HotGround
{
    // =======================================================================
    // 眠気の空間の中: 霧の見た目を Gloom の昼のプロファイルに合わせる
    // カメラが空間の中にあるとき、メインカメラの描画の間だけ
    // HeightFog 関連のシェーダーグローバル値を Gloom の値に差し替える。
    // 差し替えの強さは設定の値 (CitadelInsideFogStrength) を掛け、出入りでフェードする。
    // =======================================================================
    internal static class CitadelGloomView
    {
        const float BlendSeconds = 1.5f;  // 眠気の空間へ入る/出るときのフェード

        static bool _active;
        static Vector3 _axis;
        static float _innerRadius, _outerRadius, _bottomY, _topY;
        static float _gloomAmount = 1f;   // Gloom の HeightFogAmount (0 以下なら 1 のまま)
        static float? _gloomSoften;       // Gloom の GloomSoften
        static Color? _gloomColor;        // Gloom の DeepFogColor
        static float _blend;              // 0: Gloom の霧を適用しない、1: 完全に Gloom の霧
        static bool _overridden;          // 描画前に差し替えて、まだ元に戻していない
        /// <summary>
        /// Captured in OnBeginCamera and written back in OnEndCamera for the same camera;
        /// _overridden pairs the two so a restore never happens without a save.
        /// </summary>
        static float _savedAmount, _savedHeight, _savedSpirit, _savedSoften;
        static Color _savedColor;

        static readonly int HeightFogAmount = Shader.PropertyToID("HeightFogAmount");
        static readonly int HeightFogHeight = Shader.PropertyToID("HeightFogHeight");
        static readonly int HeightFogSpirit = Shader.PropertyToID("HeightFogSpirit");
        static readonly int DeepFogColor = Shader.PropertyToID("DeepFogColor");
        static readonly int GloomSoften = Shader.PropertyToID("GloomSoften");

        // Gloom の霧の色 (読めなかったときは null)
        public static Color? GloomColor { get { return _gloomColor; } }

        public static void Start(MapHandler map, Vector3 axis, float innerRadius, float outerRadius, float bottomY, float topY)
        {
            // Stop runs first so the render hooks are never subscribed twice when Start is called
            // again.
            Stop();
            _axis = axis;
            _innerRadius = innerRadius;
            _outerRadius = outerRadius;
            _bottomY = bottomY;
            _topY = topY;
            // The profile is read only here, so later time-of-day changes do not reach the Gloom
            // values until Start runs again.
            ReadGloomProfile(map);
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            RenderPipelineManager.endCameraRendering += OnEndCamera;
            _active = true;
        }

        public static void Stop()
        {
            if (!_active) return;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            _active = false;
            // Resetting the blend makes the next Start fade in from the game's own fog instead of
            // jumping.
            _blend = 0f;
            _overridden = false;
        }

        // Gloom の区間の昼夜プロファイルから HeightFogAmount / GloomSoften / DeepFogColor を読む
        static void ReadGloomProfile(MapHandler map)
        {
            _gloomAmount = 1f;
            _gloomSoften = null;
            _gloomColor = null;
            DayNightProfile profile = null;
            // Takes the first Gloom segment that has a profile; index 4 is never considered.
            for (int i = 0; i < map.segments.Length; i++)
            {
                if (i == (int)Segment.TheKiln) continue;
                if (map.segments[i].biome == Biome.BiomeType.GloomRegion && map.segments[i].dayNightProfile != null)
                {
                    profile = map.segments[i].dayNightProfile;
                    break;
                }
            }
            if (profile == null)
            {
                Plugin.Log.LogWarning("[CitadelGloomView] Gloomの昼夜設定が見つからないため、霧の色・濃さは決め打ちにします。");
                return;
            }
            float t = DayNightManager.instance != null ? DayNightManager.instance.timeOfDayNormalized : 0.5f;
            Action<DayNightManager.ShaderParams, float> read = delegate (DayNightManager.ShaderParams parameter, float value)
            {
                // A non-positive HeightFogAmount is ignored, so the amount stays 1; because the
                // lists are read in order, a value from a later list overrides an earlier one.
                if (parameter == DayNightManager.ShaderParams.HeightFogAmount && value > 0f)
                    _gloomAmount = value;
                else if (parameter == DayNightManager.ShaderParams.GloomSoften)
                    _gloomSoften = value;
            };
            foreach (ShaderParameters p in profile.globalShaderFloats ?? Array.Empty<ShaderParameters>())
                read(p.parameter, p.paramValue);
            foreach (ShaderParameters p in profile.globalStaticShaderFloats ?? Array.Empty<ShaderParameters>())
                read(p.parameter, p.paramValue);
            // Animated values are sampled at the time of day when Start ran, or at 0.5 if there is
            // no DayNightManager.
            foreach (AnimatedShaderParameters p in profile.animatedGlobalShaderFloats ?? Array.Empty<AnimatedShaderParameters>())
                read(p.parameter, p.paramValue.Evaluate(t));
            // The fog color is only taken from the static color list.
            foreach (ShaderParametersColors p in profile.globalStaticShaderColors ?? Array.Empty<ShaderParametersColors>())
                if (p.parameter == DayNightManager.ShaderParams.DeepFogColor) _gloomColor = p.paramValue;
            Plugin.Log.LogInfo($"[CitadelGloomView] Gloomの霧 ({profile.name}): 濃さ={_gloomAmount:F2}, 色={(_gloomColor.HasValue ? _gloomColor.Value.ToString() : "なし")}, " +
                               $"ぼかし={(_gloomSoften.HasValue ? _gloomSoften.Value.ToString("F2") : "なし")} → 空間の中では{Plugin.CitadelInsideFogStrength.Value:P0}の濃さ");
        }

        // カメラが眠気の空間の中にあるかで Gloom の霧を適用する強さを切り替える
        public static void Tick()
        {
            if (!_active || MainCamera.instance == null) return;
            bool inside = IsInside(MainCamera.instance.transform.position);
            // The step is deltaTime / 1.5, so a full fade in or out takes 1.5 s, about 0.011 per
            // frame at 60 fps.
            _blend = Mathf.MoveTowards(_blend, inside ? 1f : 0f, Time.deltaTime / BlendSeconds);
        }

        static bool IsInside(Vector3 point)
        {
            float r = new Vector2(point.x - _axis.x, point.z - _axis.z).magnitude;
            // Uses horizontal distance from the axis; the bottom and outer bounds are inclusive,
            // the top and inner bounds exclusive.
            return point.y >= _bottomY && point.y < _topY && r > _innerRadius && r <= _outerRadius;
        }

        // メインカメラだけ、描画の直前にシェーダーグローバル値を差し替え、描画の直後に元へ戻す
        #region Render hooks
        static void OnBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Other cameras and fully faded-out frames leave the globals untouched, and because
            // _overridden stays false the end hook skips them too.
            if (_blend <= 0f || MainCamera.instance == null || camera != MainCamera.instance.cam) return;
            _savedAmount = Shader.GetGlobalFloat(HeightFogAmount);
            _savedHeight = Shader.GetGlobalFloat(HeightFogHeight);
            _savedSpirit = Shader.GetGlobalFloat(HeightFogSpirit);
            _savedSoften = Shader.GetGlobalFloat(GloomSoften);
            _savedColor = Shader.GetGlobalColor(DeepFogColor);
            _overridden = true;
            float amount = _gloomAmount * Plugin.CitadelInsideFogStrength.Value;
            // The game's amount fades out as the Gloom amount fades in; e.g. saved 0.5, Gloom
            // amount 1 and strength 0.8 at blend 0.5 give Lerp(0.25, 0.8, 0.5) = 0.525, and blend
            // 1 gives exactly 0.8.
            Shader.SetGlobalFloat(HeightFogAmount, Mathf.Lerp(_savedAmount * (1f - _blend), amount, _blend));
            // Height, spirit, soften and color are written at their full values whatever the
            // blend; only the amount fades.
            Shader.SetGlobalFloat(HeightFogHeight, _topY);
            Shader.SetGlobalFloat(HeightFogSpirit, 0f);
            if (_gloomSoften.HasValue) Shader.SetGlobalFloat(GloomSoften, _gloomSoften.Value);
            if (_gloomColor.HasValue) Shader.SetGlobalColor(DeepFogColor, _gloomColor.Value);
        }

        static void OnEndCamera(ScriptableRenderContext context, Camera camera)
        {
            if (!_overridden || MainCamera.instance == null || camera != MainCamera.instance.cam) return;
            // Clearing the flag first means a second end event for the same camera cannot write
            // stale values.
            _overridden = false;
            // Restoring right after the main camera renders means other cameras, and the next
            // frame's save, see the game's own values.
            Shader.SetGlobalFloat(HeightFogAmount, _savedAmount);
            Shader.SetGlobalFloat(HeightFogHeight, _savedHeight);
            Shader.SetGlobalFloat(HeightFogSpirit, _savedSpirit);
            Shader.SetGlobalFloat(GloomSoften, _savedSoften);
            Shader.SetGlobalColor(DeepFogColor, _savedColor);
        }
        #endregion
    }
}
