/*
 * Builds hazard ground materials by cloning a source material and recolouring every colour
 * property of its shader, leaving textures as they are. Most hazards take the hot ground material
 * and move each colour to the hue of an affliction colour read from the local character, or to a
 * fixed fallback when no character exists. Cold, petrification and spore water first look for a
 * matching game material and fall back to tinting the hot material. Every call returns a new clone
 * named with the mod prefix, which is how the scene searches skip the mod's own materials.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

internal static class HazardMaterials
{
    /// <summary>
    /// These stand in for the affliction colours when there is no local character. Only their hue
    /// is used, plus saturation for cold.
    /// </summary>
    private static readonly Color FallbackPoisonColor = new Color(0.45f, 0.90f, 0.20f);
    private static readonly Color FallbackColdColor = new Color(0.45f, 0.75f, 1.00f);
    private static readonly Color HungerColor = new Color(1.00f, 0.82f, 0.15f);
    /// <summary>
    /// PetrifyStoneTint is used only by CreatePetrifyTint. PetrifyRockColor supplies the hue for
    /// the blue and fallback petrified rock.
    /// </summary>
    private static readonly Color PetrifyStoneTint = new Color(0.55f, 0.68f, 0.85f);
    private static readonly Color PetrifyRockColor = new Color(0.25f, 0.55f, 1.00f);
    private static readonly Color FallbackSporeColor = new Color(0.55f, 0.85f, 0.25f);

    public static Material CreatePoison(Material hot)
    {
        // When there is no local character, the fallback colour is used so the material can still
        // be built.
        var color = Character.localCharacter != null
            ? Character.localCharacter.refs.afflictions.colorPoison
            : FallbackPoisonColor;
        // Only the hue is kept. Each original colour keeps its own saturation and brightness
        // through WithHue.
        Color.RGBToHSV(color, out var poisonHue, out _, out _);

        return CreateTinted(hot, "DontTouchTheGround_PoisonRock", "毒", color,
            c => WithHue(c, poisonHue));
    }

    public static Material CreateSporeRock(Material hot)
    {
        var color = Character.localCharacter != null
            ? Character.localCharacter.refs.afflictions.colorSpores
            : FallbackSporeColor;
        Color.RGBToHSV(color, out var sporeHue, out _, out _);

        return CreateTinted(hot, "DontTouchTheGround_SporeRock", "胞子", color,
            c => WithHue(c, sporeHue));
    }

    public static Material CreateColdRock(Material hot)
    {
        // Tries the exact game material names first, then whatever is rendered under an object
        // named RockCold, then the plain ice material. The first non-null result wins.
        var vanillaCold = FindLoadedMaterial("M_Rock_ice_Cold")
            ?? FindMaterialOn("RockCold")
            ?? FindLoadedMaterial("M_Rock_ice");
        if (vanillaCold != null)
        {
            Plugin.Log.LogInfo($"[HotGround] 凍った地面の見た目: バニラの冷たい岩 ({vanillaCold.name}, shader={vanillaCold.shader.name}) を冷えの色の水色に");
            var color = ColdColor();
            // The cold colour's saturation becomes a cap, so LightCold can pale the game colours
            // but never make them more saturated than the status colour.
            Color.RGBToHSV(color, out var coldHue, out var coldSaturation, out _);
            return CreateTinted(vanillaCold, "DontTouchTheGround_ColdRock", "冷たい", color,
                c => LightCold(c, coldHue, coldSaturation));
        }

        // With no game cold material loaded, the hot material gets the same hue shift as the other
        // hazards.
        return CreateColdTint(hot);
    }

    private static Color ColdColor()
    {
        return Character.localCharacter != null
            ? Character.localCharacter.refs.afflictions.colorCold
            : FallbackColdColor;
    }

    private const float ColdLighten = 0.55f;

    /// <summary>
    /// Works like WithHue but also lightens: value moves 55% of the way to 1, and saturation is
    /// capped. Example: (0.2, 0.4, 0.8) has brightest 0.8 and scale 1, so its value of 0.8 becomes
    /// 0.8 + 0.55 × 0.2 = 0.91. The scale only divides out components above 1, so HDR colours keep
    /// their intensity.
    /// </summary>
    private static Color LightCold(Color color, float hue, float maxSaturation)
    {
        var brightest = Mathf.Max(color.r, color.g, color.b);
        // Keeps black and non-positive colours as they are instead of lightening them to grey.
        if (brightest <= 0f)
        {
            return color;
        }
        var scale = Mathf.Max(1f, brightest);
        var normalized = new Color(
            color.r / scale,
            color.g / scale,
            color.b / scale);
        Color.RGBToHSV(normalized, out _, out var saturation, out var value);
        var lighter = Color.HSVToRGB(hue, Mathf.Min(saturation, maxSaturation),
            Mathf.Lerp(value, 1f, ColdLighten)) * scale;
        lighter.a = color.a;
        return lighter;
    }

    private static Material FindLoadedMaterial(string name)
    {
        // FindObjectsOfTypeAll also returns in-memory assets that are not in any scene. The first
        // exact name match is returned.
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m != null && m.name == name)
            {
                return m;
            }
        }
        return null;
    }

    private static Material FindMaterialOn(string objectName)
    {
        foreach (var renderer in Resources.FindObjectsOfTypeAll<MeshRenderer>())
        {
            // IsValid rejects prefab assets, so only objects placed in a scene count.
            if (renderer != null && renderer.gameObject.scene.IsValid())
            {
                // Climbs from the renderer through its parents, and the first ancestor with the
                // name decides the result.
                for (var t = renderer.transform; t != null; t = t.parent)
                {
                    if (t.name == objectName)
                    {
                        var m = renderer.sharedMaterial;
                        if (m != null && !m.name.StartsWith("DontTouchTheGround_"))
                        {
                            return m;
                        }
                        // Stops climbing this renderer and moves to the next one, so a missing
                        // material or a mod clone is never returned.
                        break;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Hue-shifts the hot material toward the cold colour. Used only when no game cold material is
    /// found.
    /// </summary>
    private static Material CreateColdTint(Material hot)
    {
        var color = Character.localCharacter != null
            ? Character.localCharacter.refs.afflictions.colorCold
            : FallbackColdColor;
        Color.RGBToHSV(color, out var coldHue, out _, out _);

        return CreateTinted(hot, "DontTouchTheGround_ColdRock", "冷たい", color,
            c => WithHue(c, coldHue));
    }

    public static Material CreateHungerRock(Material hot)
    {
        Color.RGBToHSV(HungerColor, out var hungerHue, out _, out _);

        return CreateTinted(hot, "DontTouchTheGround_HungerRock", "空腹", HungerColor,
            c => WithHue(c, hungerHue));
    }

    /// <summary>
    /// Turns each colour to grey and then moves 45% toward a bluish stone tint scaled by that grey,
    /// keeping alpha. Example: grey 0.5 gives about (0.436, 0.474, 0.524).
    /// </summary>
    public static Material CreatePetrifyTint(Material source)
    {
        var material = new Material(source);
        material.name = $"DontTouchTheGround_PetrifyTint_{source.name}";
        var shader = material.shader;
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
            {
                continue;
            }
            var name = shader.GetPropertyName(i);
            var original = material.GetColor(name);
            var gray = original.grayscale;
            var stone = PetrifyStoneTint * gray * 1.3f;
            var tinted = Color.Lerp(new Color(gray, gray, gray), stone, 0.45f);
            tinted.a = original.a;
            material.SetColor(name, tinted);
        }
        return material;
    }

    public static Material CreateBluePetrify(Material hot)
    {
        Color.RGBToHSV(PetrifyRockColor, out var petrifyHue, out _, out _);

        return CreateTinted(hot, "DontTouchTheGround_PetrifyRock", "石化(青)", PetrifyRockColor,
            c => WithHue(c, petrifyHue));
    }

    /// <summary>
    /// Checks whether the map segment at index 4 is a volcano biome. A missing MapHandler or a
    /// shorter segment array counts as not volcano and falls back to CreatePetrify.
    /// </summary>
    public static Material CreatePetrifyLikeKilnSlot(Material hot)
    {
        var mapHandler = Singleton<MapHandler>.Instance;
        var kilnSlot = (int)Segment.TheKiln;
        var isKilnMap = mapHandler != null
            && kilnSlot < mapHandler.segments.Length
            && mapHandler.segments[kilnSlot].biome == Biome.BiomeType.Volcano;
        Plugin.Log.LogInfo("[HotGround] Nadirの石化の岩: " + (isKilnMap ? "このマップはKilnなので青" : "このマップはCitadelなので白(バニラ)"));
        return isKilnMap ? CreateBluePetrify(hot) : CreatePetrify(hot);
    }

    public static Material CreatePetrify(Material hot)
    {
        var vanillaPetrify = HotRockSource.FindVanillaPetrifyMaterial();
        // A found game petrification material is copied and renamed, with its colours untouched.
        if (vanillaPetrify != null)
        {
            Plugin.Log.LogInfo($"[HotGround] 石化の岩の見た目: バニラの石化の石 ({vanillaPetrify.name})");
            var clone = new Material(vanillaPetrify);
            clone.name = "DontTouchTheGround_PetrifyRock";
            return clone;
        }

        Color.RGBToHSV(PetrifyRockColor, out var petrifyHue, out _, out _);
        return CreateTinted(hot, "DontTouchTheGround_PetrifyRock", "石化", PetrifyRockColor,
            c => WithHue(c, petrifyHue));
    }

    /// <summary>
    /// Prefers a scene water material and uses the hot material otherwise. The label only changes
    /// the log text. Returns null when both are missing.
    /// </summary>
    public static Material CreateSporeWater(Material hot)
    {
        var statusColor = Character.localCharacter != null
            ? Character.localCharacter.refs.afflictions.colorSpores
            : FallbackSporeColor;
        Color.RGBToHSV(statusColor, out var sporeHue, out _, out _);

        var waterSource = FindWaterMaterial();
        var source = waterSource ?? hot;
        if (source == null)
        {
            return null;
        }
        return CreateTinted(source, "DontTouchTheGround_SporeWater",
            waterSource != null ? "胞子の湖(水)" : "胞子の湖(岩)", statusColor,
            c => WithHue(c, sporeHue));
    }

    private static Material FindWaterMaterial()
    {
        // Keying by material merges zones that share one material. The log keeps the path of the
        // last such zone.
        var candidates = new System.Collections.Generic.Dictionary<Material, string>();
        foreach (var zone in Resources.FindObjectsOfTypeAll<WaterZone>())
        {
            if (zone == null)
            {
                continue;
            }
            // Skips prefab assets, zones without a rendered plane, and the mod's own zones or
            // materials, so the mod's spore water is never picked up and tinted again.
            if (!zone.gameObject.scene.IsValid() || zone.waterPlane == null
                || zone.waterPlane.sharedMaterial == null
                || zone.name.StartsWith("DontTouchTheGround_")
                || zone.waterPlane.sharedMaterial.name.StartsWith("DontTouchTheGround_"))
            {
                continue;
            }
            candidates[zone.waterPlane.sharedMaterial] = HazardGround.GetPath(zone.transform);
        }
        Plugin.Log.LogInfo("[HotGround] 水のマテリアル: " + (candidates.Count > 0
            ? string.Join(", ", candidates.Select(kv => kv.Key.name + "(" + kv.Key.shader.name + ", " + kv.Value + ")"))
            : "なし"));
        return candidates.Keys.FirstOrDefault();
    }

    /// <summary>
    /// Copies the source with new Material so the source itself is never changed. Every Color
    /// property passes through the tint function, while textures are only listed in the log.
    /// </summary>
    private static Material CreateTinted(Material source, string name, string label, Color statusColor, System.Func<Color, Color> tint)
    {
        var material = new Material(source);
        material.name = name;
        var shader = material.shader;
        var colors = new StringBuilder();
        var textures = new StringBuilder();
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var propertyName = shader.GetPropertyName(i);
            switch (shader.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                {
                    var original = material.GetColor(propertyName);
                    var tinted = tint(original);
                    material.SetColor(propertyName, tinted);
                    colors.Append($" {propertyName}:{original}->{tinted}");
                    break;
                }
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                {
                    var tex = material.GetTexture(propertyName);
                    textures.Append($" {propertyName}=" + (tex != null ? tex.name : "なし"));
                    break;
                }
            }
        }
        Plugin.Log.LogInfo($"[HotGround] {label}の岩マテリアルを作成 (shader={shader.name}, {label}の色={statusColor})");
        Plugin.Log.LogInfo($"[HotGround]   色:{colors}");
        Plugin.Log.LogInfo($"[HotGround]   テクスチャ:{textures}");
        return material;
    }

    /// <summary>
    /// Scales the colour so its brightest component is 1, which makes the HSV value 1. It then
    /// swaps in the new hue, keeps the saturation (capped if requested) and multiplies the
    /// brightness back. Example: (0.5, 0.25, 0.25) becomes (1, 0.5, 0.5) with saturation 0.5, and
    /// then HSVToRGB(hue, 0.5, 1) × 0.5. HDR values above 1 survive.
    /// </summary>
    private static Color WithHue(Color color, float hue, float? maxSaturation = null)
    {
        var brightest = Mathf.Max(color.r, color.g, color.b);
        if (brightest <= 0f)
        {
            return color;
        }
        var normalized = new Color(color.r / brightest, color.g / brightest, color.b / brightest);
        Color.RGBToHSV(normalized, out _, out var saturation, out var value);
        if (maxSaturation.HasValue)
        {
            saturation = Mathf.Min(saturation, maxSaturation.Value);
        }
        var result = Color.HSVToRGB(hue, saturation, value) * brightest;
        result.a = color.a;
        return result;
    }
}
