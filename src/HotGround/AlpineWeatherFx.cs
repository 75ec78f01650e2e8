/*
 * Borrows the heat pack's screen-edge effect to tint the screen for the Alpine weather. Show is
 * called every frame with the wanted Kind and takes over the effect only when it is inactive. It
 * rebuilds the material colours when the kind changes, then eases colours and intensity toward
 * their targets, and releases the effect once faded to zero. Hide releases at once, Forget drops
 * the cached effect and material, and a working heat pack always gets the effect back.
 */
using Peak.Afflictions;
using UnityEngine;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// ヒートパックの画面効果を借りて、Alpineで画面の端を暖めたり冷やしたりする。
/// ヒートパックが効いているあいだは、そちらの表示に任せる。
/// </summary>
internal static class AlpineWeatherFx
{
    public enum Kind { None, Cold, Warm }

    /// <summary>
    /// The shader property id is looked up once and reused for every SetFloat.
    /// </summary>
    private static readonly int Intensity = Shader.PropertyToID("_Intensity");

    private static ScreenVFX _effect;
    private static Material _material;
    private static Kind _shown = Kind.None;
    /// <summary>
    /// SetColors runs only when the wanted kind differs from this one.
    /// </summary>
    private static Kind _colored = Kind.None;
    /// <summary>
    /// True while this class has activated the effect and owns its material values.
    /// </summary>
    private static bool _driving;
    private static float _intensity;
    /// <summary>
    /// Keeps the missing-effect warning to a single log line, and Forget does not reset it.
    /// </summary>
    private static bool _logged;

    #region 画面の効果
    /// <summary>元の色を控えておき、時間をかけて狙った色へ寄せる。</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Color> _originalColors = new System.Collections.Generic.Dictionary<string, Color>();
    /// <summary>
    /// Show lerps each entry in _currentColors toward its entry in _targetColors every frame and
    /// writes the result to the material.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Color> _targetColors = new System.Collections.Generic.Dictionary<string, Color>();
    private static readonly System.Collections.Generic.Dictionary<string, Color> _currentColors = new System.Collections.Generic.Dictionary<string, Color>();

    public static void Show(Character character, Kind kind)
    {
        if (!EnsureEffect()) return;

        // ヒートパックが効いているあいだは、そちらの表示に任せる
        if (HeatPackWorking(character))
        {
            if (_driving) Release();
            _shown = Kind.None;
            return;
        }

        if (!_driving)
        {
            // An already active effect belongs to the game, so it is left alone, and nothing
            // starts for Kind.None.
            if (kind == Kind.None || _effect.gameObject.activeSelf)
            {
                _shown = Kind.None;
                return;
            }
            _driving = true;
            // Intensity starts at zero, which also makes the first SetColors snap instead of
            // fading.
            _intensity = 0f;
            _effect.gameObject.SetActive(true);
        }

        // The character's colorCold supplies the hue for the cold tint.
        if (kind != Kind.None && kind != _colored)
            SetColors(kind, character.refs.afflictions.colorCold, _intensity <= 0f);

        // 値の変化は一瞬で切り替えず、時間をかけて近づける
        float fade = Mathf.Max(0.05f, Plugin.AlpineScreenEffectFadeSeconds.Value);
        // T is the share of the remaining gap closed this frame; at fade 1 s and 60 fps t is 0.05,
        // and 0.95 to the power 60 leaves about 5 % after one second.
        float t = Mathf.Clamp01(Time.deltaTime / fade * 3f); // 狙った色には fade秒程度で近づく
        foreach (System.Collections.Generic.KeyValuePair<string, Color> entry in _targetColors)
        {
            // A colour with no current value starts at its target.
            Color current = _currentColors.TryGetValue(entry.Key, out Color c) ? c : entry.Value;
            current = Color.Lerp(current, entry.Value, t);
            _currentColors[entry.Key] = current;
            _material.SetColor(entry.Key, current);
        }

        _shown = kind;

        // 強さも時間をかけて狙った値へ近づける。光過敏の設定では弱める。
        float target = kind == Kind.None ? 0f : Plugin.AlpineScreenEffectIntensity.Value * (GUIManager.instance.photosensitivity ? 0.3f : 1f);
        // Speed uses the unreduced value, so 0 to full takes about fade seconds; e.g. value 1 and
        // fade 2 give 0.5 per second, reaching a photosensitive 0.3 in 0.6 s.
        float speed = Mathf.Max(0.01f, Plugin.AlpineScreenEffectIntensity.Value) / fade;
        _intensity = Mathf.MoveTowards(_intensity, target, speed * Time.deltaTime);
        _material.SetFloat(Intensity, _intensity);

        // Once a None request has faded the intensity to zero, the effect is handed back.
        if (kind == Kind.None && _intensity <= 0f) Release();
    }
    #endregion

    #region 終了
    public static void Hide()
    {
        if (_driving) Release();
        _shown = Kind.None;
    }

    /// <summary>
    /// Teardown calls Hide before this, so colours are restored before the saved originals are
    /// cleared.
    /// </summary>
    public static void Forget()
    {
        _effect = null;
        _material = null;
        _originalColors.Clear();
        _targetColors.Clear();
        _currentColors.Clear();
        _colored = Kind.None;
        _driving = false;
        _shown = Kind.None;
    }
    #endregion

    private static bool EnsureEffect()
    {
        // The cached effect is reused until Forget; if the heat pack effect or its renderer is
        // missing, Show does nothing this frame.
        if (_effect != null && _material != null) return true;
        _effect = GUIManager.instance != null ? GUIManager.instance.heatSVFX : null;
        if (_effect == null || _effect.renderer == null)
        {
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogWarning("[AlpineWeatherFx] ヒートパックの画面効果が見つからないため、画面端の表示は出しません。");
            }
            _effect = null;
            return false;
        }
        // Renderer.material returns the renderer's own material instance, so changes do not reach
        // the shared asset.
        _material = _effect.renderer.material;
        return true;
    }

    /// <summary>
    /// 寒さを減らし続けるヒートパックの影響がキャラクターに付いているか。
    /// </summary>
    private static bool HeatPackWorking(Character character)
    {
        // Only a HeatPack affliction whose per-second change is negative, meaning it is removing
        // cold, counts as working.
        if (character.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.HeatPack, out Affliction affliction) &&
            affliction is Affliction_AdjustColdOverTime heat)
            return heat.statusPerSecond < 0f;
        return false;
    }

    #region 色(Alpine専用)
    /// <summary>
    /// 画面効果の色を作り変える。寒いときは寒さの色の色相へ寄せる。
    /// 元の色は初回に控えておき、snapなら狙った色へすぐ切り替える。
    /// </summary>
    private static void SetColors(Kind kind, Color cold, bool snap)
    {
        if (_material == null) return;
        // Colours for Cold take the cold colour's hue and keep their own brightness, with
        // saturation at least 80 % of the cold colour's; Warm keeps the original, and both are
        // scaled by boost, so 1.5 turns (0.4, 0.2, 0.1) into (0.6, 0.3, 0.15).
        Color.RGBToHSV(cold, out float hue, out float sat, out float valueHsv);
        float boost = Plugin.AlpineScreenEffectColorBoost.Value;
        Shader shader = _material.shader;
        System.Collections.Generic.List<string> changed = new System.Collections.Generic.List<string>();
        for (int p = 0; p < shader.GetPropertyCount(); p++)
        {
            if (shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
            string name = shader.GetPropertyName(p);

            // 一度控えた元の色を基準にする
            if (!_originalColors.TryGetValue(name, out Color current))
            {
                // Originals are saved the first time only, so later calls never build on a tinted
                // colour and Release can restore them.
                current = _material.GetColor(name);
                _originalColors[name] = current;
            }

            Color target = current;
            if (kind == Kind.Cold)
            {
                Color.RGBToHSV(current, out _, out float currentSat, out float currentValue);
                target = Color.HSVToRGB(hue, Mathf.Max(currentSat, sat * 0.8f), currentValue);
            }

            // 色の明るさに倍率を掛ける。アルファは元のまま。
            target = new Color(target.r * boost, target.g * boost, target.b * boost, current.a);
            _targetColors[name] = target;
            // On snap, or for a colour not yet tracked, the value jumps straight to its target;
            // otherwise Show fades it over later frames.
            if (snap || !_currentColors.ContainsKey(name))
            {
                _currentColors[name] = target;
                _material.SetColor(name, target);
            }
            changed.Add($"{name}:{current}->{target}");
        }
        _colored = kind;
        Plugin.Log.LogInfo($"[AlpineWeatherFx] 画面端の効果({(kind == Kind.Cold ? "寒い" : "暖かい")}): {string.Join(", ", changed)}");
    }

    private static void Release()
    {
        // Release restores the saved originals and zero intensity, deactivates the effect and
        // clears the targets, so the next Show rebuilds its colours; _originalColors is kept.
        if (_material != null)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, Color> entry in _originalColors)
                _material.SetColor(entry.Key, entry.Value);
            _material.SetFloat(Intensity, 0f);
        }
        if (_effect != null) _effect.gameObject.SetActive(false);
        _colored = Kind.None;
        _driving = false;
        _intensity = 0f;
        _targetColors.Clear();
        _currentColors.Clear();
    }
    #endregion
}
