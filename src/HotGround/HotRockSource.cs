/*
 * Supplies the hot volcano-rock material through one entry point, FindHotMaterial, which tries its
 * sources in a fixed order and caches the results in static fields that last for the whole
 * session. When the real material is loaded, a copy is kept and its shader name, keywords, render
 * queue and properties are written once to a JSON snapshot in the BepInEx config folder. When the
 * real material is not loaded, the snapshot is rebuilt onto a fresh material, with textures
 * matched by name among those loaded. Failing that, the most common vanilla petrify stone material
 * on the map is copied and overwritten with fixed hot-rock values. Every material this code
 * creates gets a name prefix, so it is never saved as an original or counted as vanilla.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace DontTouchTheGround.HotGround
{
    /// <summary>
    /// Finds the material the game uses for the hot rock. It is looked up among the loaded
    /// materials and in Resources, kept for the session and saved to a snapshot file. When
    /// the game has none loaded, it is rebuilt from that snapshot or assembled from the
    /// vanilla petrify stone with the hot rock's known values.
    /// </summary>
    internal static class HotRockSource
    {
        /// <summary>
        /// Exact, case-sensitive name the live and Resources lookups match against.
        /// </summary>
        private const string HotRockMaterialName = "M_Rock_Volcano_Hot";
        /// <summary>
        /// Marks materials made here; SaveSnapshot refuses them and CountMaterials skips them, so a
        /// copy is never mistaken for the original.
        /// </summary>
        private const string OwnPrefix = "DontTouchTheGround_";

        /// <summary>
        /// Set at most once per session, either by Remember or by accepting a rebuild, and never
        /// replaced afterwards.
        /// </summary>
        private static Material _sessionCopy;
        /// <summary>
        /// Stays null while FromPetrifyRock fails, so the petrify path is tried again on later
        /// calls.
        /// </summary>
        private static Material _fromPetrify;
        private static Material _vanillaPetrify;
        /// <summary>
        /// The MapHandler instance last scanned; a new instance means a new map and allows another
        /// scan.
        /// </summary>
        private static MapHandler _petrifyScannedFor;
        /// <summary>
        /// Set before the load runs, so even a failed or empty search is not repeated.
        /// </summary>
        private static bool _searchedResources;
        private static Material _fromResources;
        /// <summary>
        /// Set before saving, so a refused or failed save is also not retried this session.
        /// </summary>
        private static bool _savedThisSession;

        /// <summary>The saved contents of the hot rock material.</summary>
        private static string SnapshotPath => Path.Combine(Paths.ConfigPath, "DontTouchTheGround_HotRockMaterial.json");

        /// <summary>
        /// The one call everything else uses. The live material comes first, then Resources,
        /// the session copy, a complete snapshot, the petrify stone, an incomplete snapshot
        /// and finally the fallback materials.
        /// </summary>
        public static Material FindHotMaterial()
        {
            // The live material is returned itself, not the copy, so callers share the game's
            // instance while it exists.
            var live = FindLoaded(HotRockMaterialName);
            if (live != null)
            {
                Remember(live);
                return live;
            }

            // After the first call this only returns the cached result, because FindInResources
            // searches once.
            var fromResources = FindInResources();
            if (fromResources != null)
            {
                Remember(fromResources);
                return fromResources;
            }

            // Reached only when the game has no original; earlier live finds or accepted rebuilds
            // answer here without touching the disk.
            if (_sessionCopy != null) return _sessionCopy;
            if (_fromPetrify != null) return _fromPetrify;

            // LoadSnapshot already rejects snapshots without textures, so a non-null snapshot here
            // has at least one texture entry.
            var snapshot = LoadSnapshot();
            var missingTextures = 0;
            var rebuilt = snapshot != null ? RebuildFromSnapshot(snapshot, out missingTextures) : null;
            // A rebuild counts as complete only when every saved texture was found; for example 6
            // of 6 is accepted, while 5 of 6 falls through to the petrify path.
            if (rebuilt != null && missingTextures == 0 && snapshot.textures.Count > 0)
            {
                _sessionCopy = rebuilt;
                return rebuilt;
            }

            _fromPetrify = FromPetrifyRock();
            if (_fromPetrify != null)
            {
                // The incomplete rebuild is discarded once the petrify version wins, so it does
                // not linger as an unused material.
                if (rebuilt != null) UnityEngine.Object.Destroy(rebuilt);
                return _fromPetrify;
            }

            // An incomplete rebuild is still preferred to the plain fallbacks and is cached like a
            // complete one.
            if (rebuilt != null)
            {
                _sessionCopy = rebuilt;
                return rebuilt;
            }

            // Fallback hits are neither cached nor saved, so each call repeats this search until a
            // better source appears.
            foreach (var fallback in FallbackMaterialNames)
            {
                var material = FindLoaded(fallback);
                if (material != null) return material;
            }
            return null;
        }

        /// <summary>For the log only: which volcano materials the game has, so a new game version is easy to diagnose.</summary>
        public static string DescribeCandidates()
        {
            string[] hints = {"Volcano", "Lava", "Magma", "Hot", "Caldera", "Kiln"};
            // Matches any hint as a case-insensitive substring, formats each hit as name(shader)
            // with "?" when there is no shader, removes duplicates and keeps at most 40.
            var found = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null && hints.Any(h => m.name.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(m => m.name + "(" + (m.shader != null ? m.shader.name : "?") + ")")
                .Distinct()
                .Take(40);
            return string.Join(", ", found);
        }

        /// <summary>Keeps a copy of the material for this session and saves its contents once.</summary>
        private static void Remember(Material source)
        {
            // The first material remembered wins; a later live find does not refresh a copy made
            // earlier, whether from a rebuild or an earlier find.
            if (_sessionCopy == null)
            {
                // The prefixed name keeps this copy out of SaveSnapshot and out of the petrify
                // counts.
                _sessionCopy = new Material(source) { name = OwnPrefix + HotRockMaterialName };
            }
            if (!_savedThisSession)
            {
                _savedThisSession = true;
                SaveSnapshot(source);
            }
        }

        // --- locating the material -----------------------------------------------------------

        private static Material FindLoaded(string name)
        {
            // Includes assets loaded but not placed in any scene; the first exact match in Unity's
            // returned order is used.
            return Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m != null && m.name == name);
        }

        /// <summary>Materials under Resources folders. Searched once per session.</summary>
        private static Material FindInResources()
        {
            if (!_searchedResources)
            {
                _searchedResources = true;
                var started = Time.realtimeSinceStartup;
                // An empty path loads every Material under all Resources folders, which is why the
                // search is timed, logged and done only once.
                var materials = Resources.LoadAll<Material>(string.Empty);
                _fromResources = materials.FirstOrDefault(m => m != null && m.name == HotRockMaterialName);
                Plugin.Log.LogInfo("[HotRockSource] Resourcesフォルダのマテリアル" + materials.Length + "個を確認: 熱い岩は" +
                                   (_fromResources != null ? "ありました" : "ありませんでした") +
                                   " (" + ((Time.realtimeSinceStartup - started) * 1000f).ToString("F0") + "ms)");
            }
            return _fromResources;
        }

        // --- snapshot ------------------------------------------------------------------------

        private static void SaveSnapshot(Material material)
        {
            // Skips copies made by this code and materials whose texture slots are all empty,
            // because a snapshot without textures would be rejected on load anyway.
            if (material.name.StartsWith(OwnPrefix) || material.GetTexturePropertyNameIDs().All(id => material.GetTexture(id) == null))
            {
                Plugin.Log.LogWarning("[HotRockSource] " + material.name + "は本物の熱い岩ではないため保存しません。");
                return;
            }

            try
            {
                var shader = material.shader;
                var snapshot = new Snapshot
                {
                    shader = shader.name,
                    renderQueue = material.renderQueue,
                    keywords = material.shaderKeywords.ToList(),
                };
                // Walks the shader's declared properties, so only values the shader knows are
                // stored; property types not listed below are left out.
                for (var index = 0; index < shader.GetPropertyCount(); index++)
                {
                    var name = shader.GetPropertyName(index);
                    switch (shader.GetPropertyType(index))
                    {
                        // Float and Range properties are both read with GetFloat and stored in the
                        // same list.
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            snapshot.floats.Add(new FloatProperty { name = name, value = material.GetFloat(name) });
                            break;
                        case ShaderPropertyType.Color:
                            snapshot.colors.Add(new ColorProperty { name = name, value = material.GetColor(name) });
                            break;
                        case ShaderPropertyType.Vector:
                            snapshot.vectors.Add(new VectorProperty { name = name, value = material.GetVector(name) });
                            break;
                        case ShaderPropertyType.Texture:
                            // Only assigned textures are recorded, by texture name;
                            // ApplyParameters relies on this and clears every slot the snapshot
                            // does not name.
                            var texture = material.GetTexture(name);
                            if (texture != null)
                            {
                                snapshot.textures.Add(new TextureProperty
                                {
                                    name = name,
                                    texture = texture.name,
                                    offset = material.GetTextureOffset(name),
                                    scale = material.GetTextureScale(name),
                                });
                            }
                            break;
                    }
                }

                // Overwrites any earlier snapshot; a write or read failure ends in the warning
                // below instead of an exception.
                File.WriteAllText(SnapshotPath, JsonUtility.ToJson(snapshot, true));
                Plugin.Log.LogInfo("[HotRockSource] 熱い岩のマテリアルの中身を保存しました: " + SnapshotPath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HotRockSource] 熱い岩のマテリアルを保存できませんでした: " + e.Message);
            }
        }

        private static Snapshot LoadSnapshot()
        {
            // No file simply means no snapshot yet, with no warning logged.
            if (!File.Exists(SnapshotPath)) return null;
            try
            {
                var snapshot = JsonUtility.FromJson<Snapshot>(File.ReadAllText(SnapshotPath));
                // A snapshot without texture entries is treated as unusable, and the log asks for
                // a new one to be saved.
                if (snapshot.textures.Count == 0)
                {
                    Plugin.Log.LogWarning("[HotRockSource] 保存した熱い岩の中身が壊れている(テクスチャなし)ため使いません。Calderaのあるマップを遊ぶと保存し直されます。");
                    return null;
                }
                return snapshot;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HotRockSource] 保存した熱い岩のマテリアルを読み込めませんでした: " + e.Message);
                return null;
            }
        }

        private static Material RebuildFromSnapshot(Snapshot snapshot, out int missingTextures)
        {
            missingTextures = 0;
            // Shader.Find is tried first; the second search scans loaded shader objects by exact
            // name in case Find does not return it.
            var shader = Shader.Find(snapshot.shader)
                         ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == snapshot.shader);
            if (shader == null)
            {
                Plugin.Log.LogWarning("[HotRockSource] 保存した熱い岩を組み立てられません: シェーダー" + snapshot.shader + "が見つかりません。");
                return null;
            }

            // The prefixed name keeps the rebuild from ever being written back as a snapshot.
            var material = new Material(shader) { name = OwnPrefix + HotRockMaterialName + "_Rebuilt" };
            var missing = ApplyParameters(material, snapshot);
            // The count is the only signal FindHotMaterial uses to decide between accepting the
            // rebuild and trying the petrify stone.
            missingTextures = missing.Count;
            Plugin.Log.LogInfo("[HotRockSource] 保存した中身から熱い岩のマテリアルを組み立てました " +
                               "(テクスチャ" + (snapshot.textures.Count - missing.Count) + "/" + snapshot.textures.Count + "個" +
                               (missing.Count > 0 ? ", 見つからない: " + string.Join(", ", missing) : string.Empty) + ")");
            return material;
        }

        /// <summary>Writes the snapshot into the material and returns the textures that are not loaded.</summary>
        private static List<string> ApplyParameters(Material material, Snapshot snapshot)
        {
            // JsonUtility leaves a missing field at zero, so zero keeps the shader's own render
            // queue.
            if (snapshot.renderQueue > 0) material.renderQueue = snapshot.renderQueue;
            // Keywords are written only when the snapshot also holds float properties.
            if (snapshot.floats.Count > 0) material.shaderKeywords = snapshot.keywords.ToArray();
            foreach (var property in snapshot.floats) material.SetFloat(property.name, property.value);
            foreach (var property in snapshot.colors) material.SetColor(property.name, property.value);
            foreach (var property in snapshot.vectors) material.SetVector(property.name, property.value);

            // Built once per call and keyed by texture name, so each snapshot entry costs a single
            // lookup.
            var loaded = LoadedTexturesByName();
            var missing = new List<string>();
            foreach (var property in snapshot.textures)
            {
                if (loaded.TryGetValue(property.texture, out var texture))
                {
                    material.SetTexture(property.name, texture);
                    // A zero scale, which is what a field absent from the JSON becomes, keeps the
                    // material's default offset and tiling.
                    if (property.scale != Vector2.zero)
                    {
                        material.SetTextureOffset(property.name, property.offset);
                        material.SetTextureScale(property.name, property.scale);
                    }
                }
                else
                {
                    // Recorded as slot=texture, for example _Texture1=A_Texture 53, and shown in
                    // the rebuild log.
                    missing.Add(property.name + "=" + property.texture);
                }
            }
            // Clear every other texture slot the shader has.
            var wanted = new HashSet<string>(snapshot.textures.Select(t => t.name));
            // Slots the snapshot leaves out were empty in the original, so any default texture the
            // new material got from its shader is removed to match.
            var shader = material.shader;
            for (var index = 0; index < shader.GetPropertyCount(); index++)
            {
                var name = shader.GetPropertyName(index);
                if (shader.GetPropertyType(index) != ShaderPropertyType.Texture) continue;
                // Slots named with the unity_ prefix are skipped and left as they are.
                if (name.StartsWith("unity_") || wanted.Contains(name)) continue;
                if (material.GetTexture(name) != null) material.SetTexture(name, null);
            }
            return missing;
        }

        // --- last resort: assemble the hot material out of the petrify rock -------------------

        /// <summary>
        /// A copy of the vanilla petrify stone's material with the hot rock's values, colours
        /// and textures written into it. Only used when that stone has the same shader.
        /// </summary>
        private static Material FromPetrifyRock()
        {
            // A shared, cached copy; a fresh copy is taken below so the cached one is never
            // modified.
            var petrifyMaterial = FindVanillaPetrifyMaterial();
            if (petrifyMaterial == null) return null;
            var material = new Material(petrifyMaterial) { name = OwnPrefix + HotRockMaterialName + "_FromPetrify" };
            // The property names in the tables below are written only when the copy uses the hot
            // rock's shader; otherwise the copy is destroyed and null is returned.
            if (material.shader.name != "W/Peak_Rock")
            {
                Plugin.Log.LogWarning("[HotRockSource] 石化の石のシェーダーが" + material.shader.name + "のため、熱い岩の設定を移せません。");
                UnityEngine.Object.Destroy(material);
                return null;
            }

            // Overwrites the petrify stone's values with the fixed hot-rock numbers; names the
            // shader lacks are ignored by Unity.
            foreach (var (name, value) in HotRockFloats) material.SetFloat(name, value);
            foreach (var (name, value) in HotRockColors) material.SetColor(name, value);

            var loaded = LoadedTexturesByName();
            var moved = new List<string>();
            // Each entry is the slot, the hot rock's own texture, a fallback texture and a tiling
            // applied to both axes.
            foreach (var (slot, preferred, fallback, scale) in HotRockTextures)
            {
                // Use the hot rock's own texture when it is loaded, otherwise the fallback.
                var chosen = loaded.ContainsKey(preferred) ? preferred
                             : loaded.ContainsKey(fallback) ? fallback : null;
                // When neither texture is loaded, the petrify stone's own texture stays in the
                // slot.
                if (chosen != null) { material.SetTexture(slot, loaded[chosen]); }
                // Tiling and offset are set whether or not the texture was replaced; for example
                // _Texture1 gets a scale of (2, 2) and an offset of (0, 0).
                material.SetTextureScale(slot, new Vector2(scale, scale));
                material.SetTextureOffset(slot, Vector2.zero);
                // The log notes whether the petrify texture was kept and whether a fallback
                // replaced the preferred texture.
                moved.Add(slot + "=" + (chosen ?? "石化の石のまま") + (chosen == preferred ? "" : "(本物は" + preferred + ")"));
            }
            // These slots are emptied so the petrify stone's textures do not show through on the
            // hot version.
            foreach (var slot in HotRockEmptySlots) material.SetTexture(slot, null);

            Plugin.Log.LogInfo("[HotRockSource] 石化の石(" + petrifyMaterial.name + ")に熱い岩の設定を全部移して使います: " +
                               "数値" + HotRockFloats.Length + "個, " +
                               "色" + HotRockColors.Length + "個, " +
                               "テクスチャ [" + string.Join(", ", moved) + "]");
            return material;
        }

        private static Dictionary<string, Texture> LoadedTexturesByName()
        {
            var result = new Dictionary<string, Texture>();
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture>())
            {
                // When several textures share a name, the first one returned is kept and the later
                // ones are ignored.
                if (texture != null && !result.ContainsKey(texture.name)) result[texture.name] = texture;
            }
            return result;
        }

        /// <summary>
        /// The material most used by the petrify stones of the current map: every
        /// CollisionModifier and ClimbModifierSurface that applies petrify. Scanned once per map.
        /// </summary>
        public static Material FindVanillaPetrifyMaterial()
        {
            var handler = Zorro.Core.Singleton<MapHandler>.Instance;
            // Returns early while a material is cached, without a map handler, or for a map
            // already scanned; a scan that found nothing is not repeated on the same map, and a
            // material once found is kept for the rest of the session.
            if (_vanillaPetrify != null || handler == null || handler == _petrifyScannedFor) return _vanillaPetrify;
            _petrifyScannedFor = handler;

            var counts = new Dictionary<Material, int>();
            var sources = 0;
            // Stones of this mod's own hot ground are not counted.
            foreach (var modifier in Resources.FindObjectsOfTypeAll<CollisionModifier>())
            {
                if (modifier == null || !modifier.applyPetrify) continue;
                var scene = modifier.gameObject.scene;
                // An invalid scene excludes prefab and asset objects that are not placed on the
                // map; a HotGroundMarker excludes this mod's own hot stones.
                if (!scene.IsValid() || modifier.TryGetComponent(out HotGroundMarker _)) continue;
                sources++;
                CountMaterials(modifier.transform, counts);
            }
            foreach (var modifier in Resources.FindObjectsOfTypeAll<ClimbModifierSurface>())
            {
                if (modifier == null || !modifier.applyPetrify) continue;
                var scene = modifier.gameObject.scene;
                // Climb surfaces get only the scene check, without the marker test.
                if (!scene.IsValid()) continue;
                sources++;
                CountMaterials(modifier.transform, counts);
            }

            // Ranks materials by the number of renderer slots that use them across all petrify
            // sources.
            var used = counts.OrderByDescending(kv => kv.Value).ToList();
            Plugin.Log.LogInfo("[HotRockSource] バニラの石化の石: " + sources + "個, 使われているマテリアル: " +
                               (used.Count > 0
                                    ? string.Join(", ", used.Take(6).Select(kv => kv.Key.name + "(" + kv.Key.shader.name + ")×" + kv.Value))
                                    : "なし"));
            if (used.Count == 0) return null;

            // Only the most used material is taken, and it is copied with the prefix so the game's
            // original stays untouched.
            var source = used[0].Key;
            _vanillaPetrify = new Material(source) { name = OwnPrefix + source.name };
            return _vanillaPetrify;
        }

        private static void CountMaterials(Transform stone, Dictionary<Material, int> counts)
        {
            // Includes inactive children, so disabled stones still count.
            var renderers = stone.GetComponentsInChildren<MeshRenderer>(true);
            // When the modifier's own hierarchy has no renderer, its siblings under the parent are
            // searched instead, for colliders kept beside the visible mesh.
            if (renderers.Length == 0 && stone.parent != null) renderers = stone.parent.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || material.name.StartsWith(OwnPrefix)) continue;
                    // 2450 is Unity's AlphaTest queue, so only materials drawn before alpha-tested
                    // and transparent ones are counted.
                    if (material.renderQueue >= 2450) continue;
                    // Counts per slot, so a material used twice on one renderer adds 2.
                    counts[material] = counts.TryGetValue(material, out var count) ? count + 1 : 1;
                }
            }
        }

        // --- data ----------------------------------------------------------------------------

        private static readonly string[] FallbackMaterialNames = {
            "M_Rock_Volcano_Hot_Bridge",
        };

        /// <summary>
        /// Written into the petrify copy by FromPetrifyRock; order does not matter, because each
        /// entry sets a separate property.
        /// </summary>
        private static readonly (string, float)[] HotRockFloats =
        {
            ("_AddSpecular", 0f),
            ("_BaseSmooth", 0.19f),
            ("_CavityMapHueShift", 0.1f),
            ("_Flip2", 0f),
            ("_Flip3", 1f),
            ("_Flip4", 1f),
            ("_FlipCavityMap", 0f),
            ("_FlipTop1", 1f),
            ("_GlobalWorldScale", 0.2f),
            ("_HueStr", 0f),
            ("_HueStr1", 0.218f),
            ("_Metallic", 0f),
            ("_Smooth1", 0.119f),
            ("_Smooth2", 0.32f),
            ("_SparkleAmount", 0f),
            ("_SparkleSize", 22f),
            ("_TopBaseSmooth", 1f),
            ("_TopColorAmount", 0f),
            ("_TopColorTexInfuence", 0.5f),
            ("_TopColorTexScale", 0.3f),
            ("_TopHueStr", 0f),
            ("_TopSmooth1", 0f),
            ("_TopSmooth2", 0f),
            ("_TopUV1", 1f),
            ("_TopUV2", 0.5f),
            ("_TriplanarScale", 1f),
            ("_UV1", 1f),
            ("_UV2", 0f),
            ("_UV3", 0.5f),
        };

        /// <summary>
        /// Unity's Color does not clamp, so components above 1 reach the shader as written.
        /// </summary>
        private static readonly (string, Color)[] HotRockColors =
        {
            ("_BaseColor", new Color(0.09411765f, 0.09411765f, 0.09411765f, 0.9882353f)),
            ("_CavityMapGlow", new Color(5.6568537f, 0.1790089f, 0f, 1f)),
            ("_CavityMapGlowFresnelSmoothstep", new Color(0.039711192f, 0.20577614f, 0f, 0f)),
            ("_CavityMapGlowSmoothstep", new Color(0.10830325f, 0.10830325f, 0f, 0f)),
            ("_CavityMapHuetightness", new Color(0f, 1f, 0f, 0f)),
            ("_CavityMapTightness", new Color(0f, 0f, 0f, 0f)),
            ("_Color1", new Color(0.38679248f, 0.38679248f, 0.38679248f, 0.047058824f)),
            ("_Color2", new Color(0.084905684f, 0.084905684f, 0.084905684f, 1f)),
            ("_Color21", new Color(0.11320752f, 0.10519756f, 0.10519756f, 1f)),
            ("_Color3", new Color(22.627417f, 2.7292135f, 0f, 1f)),
            ("_Color4", new Color(8f, 0.8411472f, 0f, 1f)),
            ("_HueShifts1", new Color(0.16f, -2.36f, 2.34f, 0f)),
            ("_MoveAmount2", new Color(0f, 0f, 0f, 0f)),
            ("_MoveAmount3", new Color(0f, 0f, 0f, 0f)),
            ("_Remap1", new Color(0.60649836f, 1f, 0f, 0f)),
            ("_Remap2", new Color(0.11538458f, 0.72115386f, 0f, 0f)),
            ("_Remap3", new Color(0.3036437f, 0.8906882f, 0f, 0f)),
            ("_Remap4", new Color(0.31983805f, 1f, 0f, 0f)),
            ("_RemapEdge", new Color(0f, 1f, 0f, 0f)),
            ("_SparkleSmoothstep1", new Color(0f, 1f, 0f, 0f)),
            ("_Tint", new Color(0.49982202f, 0.7765845f, 0.9056604f, 1f)),
            ("_TopColor", new Color(0.21698111f, 0.2125947f, 0.21186364f, 1f)),
            ("_TopColor1", new Color(0.2264151f, 0.2264151f, 0.2264151f, 1f)),
            ("_TopColor2", new Color(0.028301895f, 0.028301895f, 0.028301895f, 1f)),
            ("_TopColorRemap", new Color(0.7522211f, 0.97413796f, 0f, 0f)),
            ("_TopColorSecondary", new Color(0.19811317f, 0.19811317f, 0.19811317f, 1f)),
            ("_TopColorShadowSmoothstep", new Color(0f, 0f, 0f, 0f)),
            ("_TopHueShifts", new Color(0.2f, 0.2f, 0.2f, 0.2f)),
            ("_TopRemap1", new Color(0.42020413f, 0.9058361f, 0f, 0f)),
            ("_TopRemap2", new Color(0f, 1f, 0f, 0f)),
        };

        /// <summary>Slot, the hot rock's own texture, a fallback texture and the tiling.</summary>
        private static readonly (string, string, string, float)[] HotRockTextures =
        {
            ("_Texture1", "A_Texture 53", "A_Texture 13", 2f),
            ("_Texture2", "A_Texture 47", "A_Texture 77", 1f),
            ("_Texture3", "A_Crack (3)", "A_Crack (3)", 1f),
            ("_TopTex", "A_Crack (3)", "A_Crack (3)", 1f),
            ("_TopTex2", "A_Texture 58", "A_Texture 77", 1f),
            ("_TopColorMaskTex", "A_Texture 52", "A_Texture 57", 1f),
        };

        /// <summary>
        /// Set to null after the textures are moved, so these slots end up empty on the assembled
        /// material.
        /// </summary>
        private static readonly string[] HotRockEmptySlots = { "_SparkleTex", "_BaseTexture" };

        /// <summary>
        /// JsonUtility serializes only the public fields of [Serializable] types, so these field
        /// names are the JSON keys; renaming one makes older snapshots lose that value.
        /// </summary>
        [Serializable]
        private class Snapshot
        {
            /// <summary>
            /// Zero means no queue was saved, and ApplyParameters then leaves the shader's default
            /// in place.
            /// </summary>
            public int renderQueue;
            public string shader = string.Empty;
            public List<string> keywords = new List<string>();
            public List<FloatProperty> floats = new List<FloatProperty>();
            public List<ColorProperty> colors = new List<ColorProperty>();
            public List<VectorProperty> vectors = new List<VectorProperty>();
            /// <summary>
            /// Holds only assigned textures, so an empty list marks a snapshot that LoadSnapshot
            /// rejects.
            /// </summary>
            public List<TextureProperty> textures = new List<TextureProperty>();
        }

        [Serializable]
        private class FloatProperty
        {
            public float value;
            public string name = string.Empty;
        }

        [Serializable]
        private class ColorProperty
        {
            public Color value;
            public string name = string.Empty;
        }

        [Serializable]
        private class VectorProperty
        {
            public Vector4 value;
            public string name = string.Empty;
        }

        [Serializable]
        private class TextureProperty
        {
            /// <summary>
            /// Offset and scale are applied on rebuild only when the scale is non-zero.
            /// </summary>
            public Vector2 offset;
            public Vector2 scale;
            /// <summary>
            /// The shader property (slot) name, such as _Texture1.
            /// </summary>
            public string name = string.Empty;
            /// <summary>
            /// The texture asset's name, matched against the loaded textures on rebuild.
            /// </summary>
            public string texture = string.Empty;
        }
    }
}
