/*
 * Turns the colliders and visuals of each biome's ground and rocks into hazard surfaces, using one
 * BiomeHazard row per biome, and undoes every change when the mod is switched off. Tick drives the
 * work. It waits until the local character and the run parameters are ready and a hot-rock
 * material is found, or until a short wait runs out, and then calls Convert. Convert sends each
 * row to ConvertBiome, ConvertCrumble or ConvertWithPetrify, then adds drowsiness to the green
 * summit. Every change is recorded in shared static lists and dictionaries, so Revert can put
 * things back and ResetState can free created assets. While converted, Tick reapplies the chosen
 * materials and rescales summit drowsiness by the number of lit flares there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Peak;
using UnityEngine;
using Zorro.Core;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// バイオームごとに地面や岩へ状態異常の判定と見た目を付け, 無効になったら元に戻す.
/// </summary>
internal static class HazardGround
{
    /// <summary>
    /// One row of the hazard table. Which fields matter depends on the path Convert picks: Crumble
    /// selects the crumbling path, PetrifyShare above zero selects the petrify path, and any other
    /// row gets a plain status modifier.
    /// </summary>
    private sealed class BiomeHazard
    {
        public Biome.BiomeType Biome;
        public CharacterAfflictions.STATUSTYPE Status;
        public string Label = string.Empty;
        /// <summary>
        /// Returns the hot material unchanged by default. Convert compares the result by reference,
        /// so only real new materials go into _createdMaterials and are destroyed later.
        /// </summary>
        public Func<Material, Material> CreateMaterial = (Material hot) => hot;
        public bool Crumble;
        /// <summary>
        /// When set, GetHazardRoots uses only this segment index, and only if that segment's biome
        /// equals Biome. Null means every segment of the biome.
        /// </summary>
        public Segment? OnlySegment;
        public float CooldownMultiplier = 1f;
        /// <summary>
        /// Fraction from 0 to 1 of targets that petrify, chosen by a stable hash. A value of 1 or
        /// more petrifies every target.
        /// </summary>
        public float PetrifyShare;
        public Func<Material, Material> CreatePetrifyMaterial;
        /// <summary>
        /// On the petrify path, makes every non-trigger collider a target unless
        /// NeverConvertedReason excludes it. It also recolors all mesh renderers under the roots,
        /// not only those tied to targets.
        /// </summary>
        public bool Everything;
        /// <summary>
        /// Keeps only Terrain-layer colliders that lack the rock tag. Rock-tagged colliders are
        /// taken only when AlsoRocks accepts them.
        /// </summary>
        public bool TerrainOnly;
        public Func<GameObject, bool> AlsoRocks;
        public Func<MapHandler, Transform, VanillaZone> KeepVanilla;
        /// <summary>
        /// Names of transforms beside the segment root that are converted too. These use
        /// ExtraKeepVanilla in place of KeepVanilla.
        /// </summary>
        public string[] ExtraSiblings = Array.Empty<string>();
        public Func<MapHandler, Transform, VanillaZone> ExtraKeepVanilla;
        public bool ConvertVinesAndBridges;
        /// <summary>
        /// Read from config each time they are called. RefreshCooldowns calls them again after a
        /// settings change.
        /// </summary>
        public Func<float> CooldownSeconds;
        public Func<float> Amount;
    }

    /// <summary>
    /// Default amount per touch for new modifiers. Summit drowsiness multiplies this by the flare
    /// multiplier.
    /// </summary>
    internal const float HazardDamage = 0.025f;
    private const float HazardCooldown = 0.75f;
    /// <summary>
    /// Seconds of unscaled time between passes of ReassertMaterials.
    /// </summary>
    private const float ReassertInterval = 1f;
    /// <summary>
    /// Seconds after readiness that Tick keeps waiting for a hot material before converting without
    /// changing visuals.
    /// </summary>
    private const float WaitForMaterialSeconds = 5f;
    private const int DriftDetailLogLimit = 20;
    private const int SampleLogCount = 10;

    /// <summary>
    /// Objects with this tag count as rocks, alongside objects on the Terrain layer.
    /// </summary>
    private const string RockTag = "Stone1";
    /// <summary>
    /// Stripped from material names so that a runtime instance compares equal to its shared source
    /// material.
    /// </summary>
    private const string InstanceSuffix = " (Instance)";

    /// <summary>
    /// Table order is conversion order. The Volcano and Kiln rows both target the same segment, but
    /// GetHazardRoots yields roots only when that segment's biome matches the row, so at most one
    /// of them converts anything. Void falls back to VoidBiome when no segment has that biome.
    /// </summary>
    private static readonly BiomeHazard[] Hazards = new[]
    {
        new BiomeHazard { Biome = Biome.BiomeType.Shore, Status = CharacterAfflictions.STATUSTYPE.Hot, Label = "熱い岩" },
        new BiomeHazard { Biome = Biome.BiomeType.Tropics, Status = CharacterAfflictions.STATUSTYPE.Poison, Label = "毒の岩", CreateMaterial = HazardMaterials.CreatePoison,
            CooldownSeconds = () => Plugin.TropicsRockIntervalSeconds.Value,
            Amount = () => Plugin.TropicsRockAmount.Value },
        new BiomeHazard { Biome = Biome.BiomeType.Roots, Status = CharacterAfflictions.STATUSTYPE.Spores, Label = "胞子の岩・地面", CreateMaterial = HazardMaterials.CreateSporeRock,
            CooldownSeconds = () => Plugin.RootsRockIntervalSeconds.Value,
            Amount = () => Plugin.RootsRockAmount.Value },
        new BiomeHazard { Biome = Biome.BiomeType.Mesa, Label = "崩れる砂岩", Crumble = true },
        new BiomeHazard { Biome = Biome.BiomeType.Alpine, Status = CharacterAfflictions.STATUSTYPE.Cold, Label = "凍った地面・冷たい岩", CreateMaterial = HazardMaterials.CreateColdRock,
            TerrainOnly = true, AlsoRocks = AlpineColdRocks.IsPicked, CooldownMultiplier = 2f },
        new BiomeHazard { Biome = Biome.BiomeType.Volcano, OnlySegment = Segment.TheKiln, Status = CharacterAfflictions.STATUSTYPE.Hot, Label = "熱い岩7割・石化の岩3割", CreatePetrifyMaterial = HazardMaterials.CreateBluePetrify,
            PetrifyShare = 0.3f, KeepVanilla = VanillaZones.Kiln },
        new BiomeHazard { Biome = Biome.BiomeType.Kiln, OnlySegment = Segment.TheKiln, Status = CharacterAfflictions.STATUSTYPE.Hunger, Label = "空腹の岩7割・石化の岩3割(壁やギミックも)", CreateMaterial = HazardMaterials.CreateHungerRock,
            PetrifyShare = 0.3f, Everything = true, KeepVanilla = VanillaZones.Citadel, ExtraSiblings = new[] { "Gloom Temple" }, ExtraKeepVanilla = VanillaZones.CitadelOuterWall },
        new BiomeHazard { Biome = Biome.BiomeType.Void, Status = CharacterAfflictions.STATUSTYPE.Hot, Label = "石化(木やキノコも含めて全部)", PetrifyShare = 1f, CreatePetrifyMaterial = HazardMaterials.CreatePetrifyLikeKilnSlot,
            Everything = true, KeepVanilla = VanillaZones.Nadir, ConvertVinesAndBridges = true },
    };

    /// <summary>
    /// The map the recorded state belongs to. A different instance triggers ResetState in Tick.
    /// </summary>
    private static MapHandler _map;
    private static bool _converted;
    /// <summary>
    /// Below zero until the first frame on which the character and run are ready. It starts the
    /// material wait timer.
    /// </summary>
    private static float _readySince = -1f;
    private static float _nextReassertTime;
    private static readonly int TerrainLayer = LayerMask.NameToLayer("Terrain");
    private static readonly List<CollisionModifier> _addedModifiers = new List<CollisionModifier>();
    /// <summary>
    /// Modifiers whose cooldown or amount comes from config, paired with their row so
    /// RefreshCooldowns can recompute them.
    /// </summary>
    private static readonly List<(CollisionModifier Modifier, BiomeHazard Hazard)> _configuredCooldowns = new List<(CollisionModifier, BiomeHazard)>();
    /// <summary>
    /// Materials before conversion, keyed by renderer. Revert restores from it, and IsConverted
    /// checks membership.
    /// </summary>
    private static readonly Dictionary<Renderer, Material[]> _originalMaterials = new Dictionary<Renderer, Material[]>();
    /// <summary>
    /// The materials each renderer should show. ReassertMaterials reapplies them when something
    /// else changes them.
    /// </summary>
    private static readonly Dictionary<Renderer, Material[]> _targetMaterials = new Dictionary<Renderer, Material[]>();
    private static readonly List<Material> _createdMaterials = new List<Material>();
    private static readonly List<Component> _addedComponents = new List<Component>();
    private static readonly Dictionary<Transform, Vector3> _originalScales = new Dictionary<Transform, Vector3>();
    private static readonly HashSet<Renderer> _driftLogged = new HashSet<Renderer>();
    /// <summary>
    /// Mesh-split candidates gathered by CollectAllRenderers. They are consumed by SplitPending
    /// after materials are applied.
    /// </summary>
    private static readonly List<(Renderer Renderer, VanillaZone Zone)> _pendingSplits = new List<(Renderer, VanillaZone)>();
    private static readonly Dictionary<MeshFilter, Mesh> _originalMeshes = new Dictionary<MeshFilter, Mesh>();
    private static readonly List<Mesh> _createdMeshes = new List<Mesh>();
    private static readonly Dictionary<Renderer, string> _keptReasons = new Dictionary<Renderer, string>();
    /// <summary>
    /// Existing hot-rock modifiers that were made to petrify, stored with their old applyPetrify
    /// and damage so Revert can restore them.
    /// </summary>
    private static readonly List<(CollisionModifier Modifier, bool WasPetrify, float WasDamage)> _patchedVanilla = new List<(CollisionModifier, bool, float)>();
    private const int PeakLogLimit = 40;
    private const float FlareCheckInterval = 0.5f;
    private const int MaxFlareMultiplier = 4;
    private static readonly List<CollisionModifier> _peakModifiers = new List<CollisionModifier>();
    private static float _nextFlareCheck;
    private static int _litFlares;
    /// <summary>
    /// True only while ConvertWithPetrify runs a row with ConvertVinesAndBridges. It changes how
    /// KeepsOwnMaterial, NeverConvertedReason, Keep and ApplyMaterial treat vines, chains and
    /// bridges.
    /// </summary>
    private static bool _vinesAndBridges;
    /// <summary>
    /// Lowercase substrings matched against material and shader names. A match keeps a renderer
    /// slot's own material on Everything rows.
    /// </summary>
    private static readonly string[] PlantLikeNames = { "leaf", "leaves", "foliage", "grass", "vine", "plant", "moss", "fern", "bush", "chain" };
    private const int VineKeptLogLimit = 15;
    private static int _vineKeptLogs;
    private static readonly int WaterLayer = LayerMask.NameToLayer("Water");
    private static readonly int CharacterOnlyLayer = LayerMask.NameToLayer("OnlyCollideWithCharacter");
    
    /// <summary>
    /// False once the mod is inactive, even during the short gap before Tick reverts the
    /// conversion.
    /// </summary>
    public static bool MapConverted => _converted && ModState.Active;

    /// <summary>
    /// 設定が変わったとき, 入っているダメージとかCDを入れ替える.
    /// </summary>
    public static void RefreshCooldowns()
    {
        // Destroyed modifiers compare equal to null in Unity and are skipped. Example: an interval
        // of 2 with multiplier 1 gives a cooldown of 2 seconds. Rows without these functions are
        // never in this list.
        foreach (var (modifier, hazard) in _configuredCooldowns)
        {
            if (modifier == null)
            {
                continue;
            }

            if (hazard.CooldownSeconds != null)
            {
                modifier.cooldown = hazard.CooldownSeconds() * hazard.CooldownMultiplier;
            }
            if (hazard.Amount != null)
            {
                modifier.damage = hazard.Amount();
            }
        }
    }

    /// <summary>
    /// A renderer counts as converted once its original materials are stored. SplitPending removes
    /// that entry for meshes that lie wholly in a safe area.
    /// </summary>
    public static bool IsConverted(Renderer renderer) => _originalMaterials.ContainsKey(renderer);

    /// <summary>
    /// Lazily yields the roots of every table row in order, whether or not the row converted
    /// anything. It yields nothing before a map is seen.
    /// </summary>
    public static IEnumerable<Transform> CurrentRoots()
    {
        if (_map == null)
        {
            yield break;
        }
        foreach (var hazard in Hazards)
        {
            foreach (var root in GetHazardRoots(_map, hazard))
            {
                yield return root;
            }
        }
    }

    public static void Tick()
    {
        // A map change drops all records and destroys created materials and meshes without
        // restoring the old scene, then adopts the new map.
        var map = Singleton<MapHandler>.Instance;
        if (map != _map)
        {
            ResetState();
            _map = map;
        }

        if (_map == null)
        {
            return;
        }
        // Turning the mod off reverts once. Later ticks return early because _converted is false
        // again.
        if (!ModState.Active)
        {
            if (_converted)
            {
                Revert();
            }
            return;
        }
        if (!_converted)
        {
            if (Character.localCharacter == null || !RunParams.Ready)
            {
                return;
            }
            // Starts the wait timer on the first ready frame only.
            if (_readySince < 0f)
            {
                _readySince = Time.time;
            }

            Material hotMaterial = HotRockSource.FindHotMaterial();
            // Example: ready at t=10 with no hot material found, Tick keeps returning until t=15,
            // then converts with colliders only.
            if (hotMaterial == null && Time.time - _readySince < WaitForMaterialSeconds)
            {
                return;
            }
            if (hotMaterial == null)
            {
                Plugin.Log.LogWarning("[HotGround] このマップでは熱い岩のマテリアルが見つからないため、見た目は元のままで判定だけ変えます。"
                    + " 見つかった火山系マテリアル: [" + HotRockSource.DescribeCandidates() + "]");
            }
            else
            {
                Plugin.Log.LogInfo("[HotGround] 見た目に使うマテリアル: " + hotMaterial.name);
            }
            // Convert sets _converted at once, so conversion runs only once per map until Revert
            // or a map change.
            Convert(_map, hotMaterial);
            return;
        }

        // Uses unscaled time so reasserting continues while the time scale is zero.
        if (Time.unscaledTime >= _nextReassertTime)
        {
            _nextReassertTime = Time.unscaledTime + ReassertInterval;
            ReassertMaterials();
        }

        // The flare check runs only when summit modifiers exist, every half second of scaled time.
        if (_peakModifiers.Count > 0 && Time.time >= _nextFlareCheck)
        {
            _nextFlareCheck = Time.time + FlareCheckInterval;
            UpdatePeakDrowsyForFlares();
        }
    }

    private static void Convert(MapHandler map, Material hotMaterial)
    {
        // Set before any work, so an exception during conversion does not make Tick retry it every
        // frame.
        _converted = true;
        foreach (var hazard in Hazards)
        {
            // Probes for a first root with a fresh iterator. GetHazardRoots yields the segment
            // root before it looks for extra siblings, so the probe does not log missing-sibling
            // warnings.
            if (!GetHazardRoots(map, hazard).GetEnumerator().MoveNext())
            {
                Plugin.Log.LogInfo("[HotGround] このマップに" + DescribeTarget(hazard) + "はありません。");
            }
            else if (hazard.Crumble)
            {
                ConvertCrumble(map, hazard);
            }
            else if (hazard.PetrifyShare > 0f)
            {
                // Without a hot material both stay null, so the petrify path changes only
                // colliders and markers.
                Material petrifyMaterial = null;
                Material mainMaterial = null;
                if (hotMaterial != null)
                {
                    Func<Material, Material> createPetrify = hazard.CreatePetrifyMaterial ?? HazardMaterials.CreatePetrify;
                    petrifyMaterial = createPetrify(hotMaterial);
                    _createdMaterials.Add(petrifyMaterial);
                    mainMaterial = hazard.CreateMaterial(hotMaterial);
                    if (mainMaterial != hotMaterial)
                    {
                        _createdMaterials.Add(mainMaterial);
                    }
                }
                ConvertWithPetrify(map, hazard, mainMaterial, petrifyMaterial);
            }
            else
            {
                Material material = null;
                if (hotMaterial != null)
                {
                    material = hazard.CreateMaterial(hotMaterial);
                    if (material != hotMaterial)
                    {
                        _createdMaterials.Add(material);
                    }
                }
                ConvertBiome(map, hazard, material);
            }
        }
        // Runs last. Its check for an existing CollisionModifier therefore skips colliders that a
        // biome row has already converted.
        ConvertPeakDrowsy();
    }

    private static void UpdatePeakDrowsyForFlares()
    {
        // Counts only flares whose IsLit data is present and true and whose position the progress
        // handler reports as at the summit.
        var peak = Singleton<MountainProgressHandler>.Instance;
        var lit = 0;
        foreach (var flare in UnityEngine.Object.FindObjectsByType<Flare>(FindObjectsSortMode.None))
        {
            if (flare == null || !flare.HasData(DataEntryKey.IsLit) || !flare.GetData<BoolItemData>(DataEntryKey.IsLit).Value)
            {
                continue;
            }
            if (peak != null && peak.IsAtPeak(flare.transform.position))
            {
                lit++;
            }
        }

        // Skips rewriting and logging when the count is unchanged. With no lit flares, modifiers
        // keep CreateModifier's amount, which equals multiplier 1.
        if (lit == _litFlares)
        {
            return;
        }
        _litFlares = lit;

        // Example: 2 lit flares give multiplier 3 and an amount of 0.075. With the cap on, 5 lit
        // flares give min(6, 4) = 4, an amount of 0.1.
        var multiplier = Plugin.PeakFlareMultiplierCapped.Value
            ? Mathf.Min(1 + lit, MaxFlareMultiplier)
            : 1 + lit;
        foreach (var modifier in _peakModifiers)
        {
            if (modifier != null)
            {
                modifier.damage = HazardDamage * multiplier;
            }
        }
        Plugin.Log.LogInfo($"[HotGround] PEAKで点いている発炎筒{lit}本: 眠気の溜まる速さ{multiplier}倍");
    }

    private static void ConvertPeakDrowsy()
    {
        var progress = Singleton<MountainProgressHandler>.Instance;
        // Without progress points the summit cannot be located, so no drowsiness is added.
        if (progress == null || progress.progressPoints == null || progress.progressPoints.Length == 0)
        {
            Plugin.Log.LogInfo("[HotGround] PEAKの位置が分からないため、PEAKの眠気は付けません。");
            return;
        }

        var seen = new HashSet<GameObject>();
        var drowsy = 0;
        var notGreen = 0;
        var checkedCount = 0;
        // Includes inactive objects. The scene check drops assets that are not placed in a loaded
        // scene.
        foreach (var collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            GameObject go = collider.gameObject;
            if (!go.scene.IsValid() || !IsHazardCandidate(collider) || go.GetComponent<CollisionModifier>() != null)
            {
                continue;
            }
            // Tests the top of the collider's bounds against the summit. The seen set handles a
            // GameObject with several colliders only once.
            if (!progress.IsAtPeak(collider.bounds.max) || !seen.Add(go))
            {
                continue;
            }

            var visuals = new HashSet<Renderer>();
            int fromLod = 0, fromSibling = 0;
            CollectVisualRenderers(go, visuals, ref fromLod, ref fromSibling);
            bool green = LooksGreen(visuals, out var description);
            // Logs at most 40 classification lines, but every candidate is still classified.
            if (checkedCount++ < PeakLogLimit)
            {
                Plugin.Log.LogInfo($"[HotGround]   PEAK: {(green ? "眠気あり" : "対象外")} {GetPath(go.transform)} layer={LayerMask.LayerToName(go.layer)} [{description}]");
            }
            if (!green)
            {
                notGreen++;
                continue;
            }

            drowsy++;
            var modifier = CreateModifier(go, CharacterAfflictions.STATUSTYPE.Drowsy);
            _addedModifiers.Add(modifier);
            _peakModifiers.Add(modifier);
            var marker = go.AddComponent<HotGroundMarker>();
            // Marks every point outside the summit as safe for this surface.
            marker.SafeAt = point => !progress.IsAtPeak(point);
        }
        Plugin.Log.LogInfo($"[HotGround] PEAKの緑の山の部分に眠気を付けました: {drowsy}個 (緑ではないので対象外{notGreen}個、見た目はバニラのまま)");
    }

    private static bool LooksGreen(IEnumerable<Renderer> renderers, out string description)
    {
        // Checks every slot of every renderer without stopping early, so the description lists all
        // materials for the log. Any single green slot makes the result true.
        var green = false;
        var reasons = new List<string>();
        foreach (var renderer in renderers)
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null)
                {
                    continue;
                }
                var reason = string.Empty;
                // Checked in order: a top-color blend above zero with a green top color, then a
                // green base or main color, then a name match on the material or shader.
                if (material.HasProperty("_TopColorAmount")
                    && material.GetFloat("_TopColorAmount") > 0f
                    && ((material.HasProperty("_TopColor") && IsGreen(material.GetColor("_TopColor")))
                        || (material.HasProperty("_TopColor1") && IsGreen(material.GetColor("_TopColor1")))))
                {
                    reason = "上面が緑";
                }
                else if ((material.HasProperty("_BaseColor") && IsGreen(material.GetColor("_BaseColor")))
                    || (material.HasProperty("_Color") && IsGreen(material.GetColor("_Color"))))
                {
                    reason = "色が緑";
                }
                else
                {
                    var name = (material.name + " " + material.shader.name).ToLowerInvariant();
                    if (name.Contains("grass") || name.Contains("green") || name.Contains("moss"))
                    {
                        reason = "名前";
                    }
                }

                if (reason.Length > 0)
                {
                    green = true;
                }
                // Each distinct material-and-shader summary appears once, with its reason when one
                // was found.
                var summary = material.name + "(" + material.shader.name + ")" + (reason.Length > 0 ? ":" + reason : string.Empty);
                if (!reasons.Contains(summary))
                {
                    reasons.Add(summary);
                }
            }
        }
        description = string.Join(", ", reasons);
        return green;
    }

    private static bool IsGreen(Color color)
    {
        // Hue, saturation and value are all in 0 to 1. Pure green (0, 1, 0) has hue 0.333 and
        // passes. Yellow (1, 1, 0) has hue 0.1667, below 0.17, and fails.
        Color.RGBToHSV(color, out var hue, out var saturation, out var value);
        return hue >= 0.17f && hue <= 0.45f && saturation >= 0.2f && value >= 0.05f;
    }

    private static void ConvertBiome(MapHandler map, BiomeHazard hazard, Material material)
    {
        var visuals = new HashSet<Renderer>();
        var sample = new List<string>();
        int converted = 0, fromLod = 0, fromSibling = 0;

        foreach (var root in GetHazardRoots(map, hazard))
        {
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                GameObject go = collider.gameObject;
                // Skips colliders that already have any CollisionModifier, whether from the game
                // or from an earlier row.
                if (go.GetComponent<CollisionModifier>() != null || !IsHazardCandidate(collider))
                {
                    continue;
                }
                // On TerrainOnly rows, a collider survives only if it is on the Terrain layer
                // without the rock tag, or is rock-tagged and accepted by AlsoRocks. A rock-tagged
                // object on the Terrain layer therefore needs AlsoRocks.
                if (hazard.TerrainOnly && (go.layer != TerrainLayer || go.CompareTag(RockTag))
                    && !(hazard.AlsoRocks != null && go.CompareTag(RockTag) && hazard.AlsoRocks(go)))
                {
                    continue;
                }

                CollisionModifier modifier = CreateModifier(go, hazard.Status);
                // Without a configured interval the default 0.75 is still multiplied. The Alpine
                // row gets 0.75 × 2 = 1.5 seconds.
                modifier.cooldown = (hazard.CooldownSeconds?.Invoke() ?? modifier.cooldown) * hazard.CooldownMultiplier;
                modifier.damage = hazard.Amount?.Invoke() ?? modifier.damage;
                _addedModifiers.Add(modifier);
                if (hazard.CooldownSeconds != null || hazard.Amount != null)
                {
                    _configuredCooldowns.Add((modifier, hazard));
                }

                go.AddComponent<HotGroundMarker>();

                // Renderers are gathered only when a material will be applied. Otherwise only the
                // collision behavior changes.
                if (material != null)
                {
                    CollectVisualRenderers(go, visuals, ref fromLod, ref fromSibling);
                }
                converted++;
                if (sample.Count < SampleLogCount)
                {
                    sample.Add(GetPath(go.transform));
                }
            }
        }

        int hidden = 0;
        if (material != null)
        {
            // The set holds each renderer once, even when several converted objects share it.
            foreach (var renderer in visuals)
            {
                if (!renderer.enabled)
                {
                    hidden++;
                }
                // Stores the current array before replacing it, so Revert can restore it.
                _originalMaterials[renderer] = renderer.sharedMaterials;
                // One slot per original material and never fewer than one, so every submesh shows
                // the hazard material.
                var replacement = FilledWith(material, renderer.sharedMaterials.Length);
                _targetMaterials[renderer] = replacement;
                renderer.sharedMaterials = replacement;
            }
        }

        Plugin.Log.LogInfo($"[HotGround] {hazard.Biome}を{hazard.Label}({hazard.Status})に変換しました: オブジェクト{converted}個 / " +
            $"レンダラー{visuals.Count}個 (LOD由来{fromLod}個, 兄弟の表示用メッシュ{fromSibling}個, 非表示{hidden}個)" +
            (material == null ? " ※見た目は元のまま" : string.Empty));
        foreach (var path in sample)
        {
            Plugin.Log.LogInfo("[HotGround]   例: " + path);
        }

        // A row that found roots but no candidates logs a collider breakdown to help diagnose it.
        if (converted == 0)
        {
            LogColliderBreakdown(map, hazard);
        }
    }

    private static void LogColliderBreakdown(MapHandler map, BiomeHazard hazard)
    {
        // Groups non-trigger colliders by layer name and tag, keeping the first path seen as an
        // example for each group.
        var counts = new Dictionary<string, int>();
        var examples = new Dictionary<string, string>();
        foreach (var root in GetHazardRoots(map, hazard))
        {
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                GameObject go = collider.gameObject;
                var key = "layer=" + LayerMask.LayerToName(go.layer) + " tag=" + go.tag;
                Count(counts, key);
                if (!examples.ContainsKey(key))
                {
                    examples[key] = GetPath(go.transform);
                }
            }
        }

        var sorted = new List<KeyValuePair<string, int>>(counts);
        // Sorts by count from largest to smallest and logs at most the top 12 groups.
        sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
        Plugin.Log.LogInfo("[HotGround][診断] " + DescribeTarget(hazard) + "で対象が0個でした。コライダーの内訳:");
        for (int i = 0; i < sorted.Count && i < 12; i++)
        {
            Plugin.Log.LogInfo($"[HotGround][診断]   {sorted[i].Key}: {sorted[i].Value}個 (例: {examples[sorted[i].Key]})");
        }
    }

    private static void ConvertCrumble(MapHandler map, BiomeHazard hazard)
    {
        var sample = new List<string>();
        int converted = 0, visuals = 0;
        foreach (var root in GetHazardRoots(map, hazard))
        {
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                GameObject go = collider.gameObject;
                // Only rock-tagged candidates that have neither a CollisionModifier nor a
                // ClimbModifierSurface are changed.
                if (!go.CompareTag(RockTag) || go.GetComponent<CollisionModifier>() != null || go.GetComponent<ClimbModifierSurface>() != null || !IsHazardCandidate(collider))
                {
                    continue;
                }
                // Records the scale before any crumble component is added, so Revert can restore
                // it.
                RememberScale(go.transform);
                _addedComponents.Add(go.AddComponent<ClimbModifierSurface>());
                var modifier = go.AddComponent<CollisionModifier>();
                // The modifier applies no effects, no amount and no knockback. It is tracked in
                // _addedComponents, not _addedModifiers, so Revert destroys it through that list.
                modifier.applyEffects = false;
                modifier.damage = 0f;
                modifier.knockback = 0f;
                modifier.standable = true;
                _addedComponents.Add(modifier);
                _addedComponents.Add(MesaCrumble.AddRock(go));
                // Sibling visual-only LOD roots that share this rock's materials. They get their
                // scales recorded and are handed to CrumbleVisualSync.
                var companions = FindSiblingVisualRoots(go);
                if (companions.Count > 0)
                {
                    foreach (var companion in companions)
                    {
                        RememberScale(companion);
                    }
                    var sync = go.AddComponent<CrumbleVisualSync>();
                    sync.Init(companions);
                    _addedComponents.Add(sync);
                    visuals += companions.Count;
                }
                converted++;
                if (sample.Count < SampleLogCount)
                {
                    sample.Add(GetPath(go.transform));
                }
            }
        }

        Plugin.Log.LogInfo($"[HotGround] {hazard.Biome}の岩を{hazard.Label}にしました: オブジェクト{converted}個 " +
            $"(兄弟の表示用メッシュを連動{visuals}個)");
        foreach (var path in sample)
        {
            Plugin.Log.LogInfo("[HotGround]   例: " + path);
        }

        if (converted == 0)
        {
            LogColliderBreakdown(map, hazard);
        }
    }

    private static void ConvertWithPetrify(MapHandler map, BiomeHazard hazard, Material hotMaterial, Material petrifyMaterial)
    {
        // The flag must be reset even if conversion throws. Otherwise later rows and helpers would
        // keep the vine and bridge behavior.
        _vinesAndBridges = hazard.ConvertVinesAndBridges;
        try
        {
            ConvertWithPetrifyCore(map, hazard, hotMaterial, petrifyMaterial);
        }
        finally
        {
            _vinesAndBridges = false;
        }
    }

    private static void ConvertWithPetrifyCore(MapHandler map, BiomeHazard hazard, Material hotMaterial, Material petrifyMaterial)
    {
        // Runs in phases: gather targets per root, decide petrification and set up modifiers,
        // collect renderers, then apply materials, split meshes, mark vines and log.
        var roots = new List<(Transform Root, VanillaZone Zone)>();
        var targets = new List<(GameObject Go, CollisionModifier Modifier, uint Draw, VanillaZone Zone)>();
        var targeted = new HashSet<GameObject>();
        var kept = new Dictionary<string, int>();
        foreach (var root in GetHazardRoots(map, hazard))
        {
            Plugin.Log.LogInfo($"[HotGround] {DescribeTarget(hazard)}の対象範囲: " + GetPath(root));
            // Roots named in ExtraSiblings use ExtraKeepVanilla, and other roots use KeepVanilla.
            // A null zone keeps nothing as vanilla.
            var zone = Array.IndexOf(hazard.ExtraSiblings, root.name) >= 0
                ? hazard.ExtraKeepVanilla?.Invoke(map, root)
                : hazard.KeepVanilla?.Invoke(map, root);
            roots.Add((root, zone));
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                GameObject go = collider.gameObject;
                if (!collider.isTrigger)
                {
                    var existing = go.GetComponent<CollisionModifier>();
                    // A game-made hot rock without a HotGroundMarker may be reused. Any other
                    // existing modifier makes the collider off-limits.
                    bool vanillaHot = existing != null && IsVanillaHotRock(existing);
                    // Everything rows accept any non-trigger collider not excluded by
                    // NeverConvertedReason. Other rows require ground or rock.
                    bool groundLike = hazard.Everything ? NeverConvertedReason(go.transform) == null : IsHazardCandidate(collider);
                    if (existing != null && !vanillaHot)
                    {
                        continue;
                    }
                    // The set keeps a GameObject with several colliders from becoming several
                    // targets.
                    if (!(vanillaHot || groundLike) || !targeted.Add(go))
                    {
                        continue;
                    }

                    // A non-null result is the zone's reason to keep this collider as it is. It is
                    // counted for the log.
                    var saved = zone?.KeepCollider(go.transform, ColliderBounds(go));
                    if (saved != null)
                    {
                        Count(kept, saved);
                        continue;
                    }
                    // The draw is a hash of name and rounded position, so the same object gets the
                    // same choice on every load.
                    targets.Add((go, vanillaHot ? existing : null, StableHash(SelectionKey(go)), zone));
                }
            }
        }

        bool allPetrify = hazard.PetrifyShare >= 1f;
        // Example: a share of 0.3 gives a threshold near 0.3 × 4294967295 ≈ 1.29 billion, so about
        // three in ten draws fall below it.
        var petrifyBelow = (uint)(Mathf.Clamp01(hazard.PetrifyShare) * uint.MaxValue);
        int petrified = 0;
        var petrifyVisuals = new HashSet<Renderer>();
        var hotVisuals = new HashSet<Renderer>();
        int fromLod = 0, fromSibling = 0;
        int createdPetrify = 0, created = 0, fromVanilla = 0, fromVanillaPetrify = 0, petrifyTerrain = 0;
        var sample = new List<string>();
        var petrifyByObject = new Dictionary<GameObject, bool>();
        for (int index = 0; index < targets.Count; index++)
        {
            var (go, existing, draw, _) = targets[index];
            // allPetrify makes a share of 1 petrify every target without relying on the threshold
            // comparison.
            bool petrify = allPetrify || draw < petrifyBelow;
            petrifyByObject[go] = petrify;
            if (petrify)
            {
                petrified++;
            }

            // Game-made hot rocks that are not petrified are left exactly as they were and get no
            // marker.
            if (!petrify && existing != null)
            {
                fromVanilla++;
                continue;
            }

            CollisionModifier modifier;
            if (existing != null)
            {
                // Saves the original values before they are overwritten.
                _patchedVanilla.Add((existing, existing.applyPetrify, existing.damage));
                modifier = existing;
                fromVanillaPetrify++;
            }
            else
            {
                modifier = CreateModifier(go, hazard.Status);
                _addedModifiers.Add(modifier);
                if (petrify)
                {
                    createdPetrify++;
                }
                else
                {
                    created++;
                }
            }
            if (petrify)
            {
                modifier.applyEffects = true;
                modifier.applyPetrify = true;
                // Petrifying surfaces use the configured amount per touch in place of the default.
                modifier.damage = Plugin.KilnPetrifyPerTouch.Value;
                if (go.layer == TerrainLayer)
                {
                    petrifyTerrain++;
                }
                if (sample.Count < SampleLogCount)
                {
                    sample.Add(GetPath(go.transform));
                }
            }

            // Every converted target gets a marker. Its SafeAt comes from the root's zone, or
            // stays null when there is no zone.
            var marker = go.AddComponent<HotGroundMarker>();
            marker.SafeAt = targets[index].Zone?.SafeAt;
            if (hazard.ConvertVinesAndBridges)
            {
                // Pieces of one vine or bridge share a group object, so they can be treated as
                // one.
                marker.Group = VineOrBridgeGroup(go.transform);
            }

            // Non-Everything rows collect renderers per target here. Everything rows collect all
            // renderers under the roots afterwards.
            if (!hazard.Everything)
            {
                CollectVisualRenderers(go, petrify ? petrifyVisuals : hotVisuals, ref fromLod, ref fromSibling);
            }
        }

        var keptByKind = new Dictionary<string, int>();
        if (hazard.Everything)
        {
            foreach (var (rootTransform, zone) in roots)
            {
                CollectAllRenderers(rootTransform, zone, petrifyByObject,
                    renderer =>
                    {
                        // A renderer follows the choice of the nearest parent collider that is a
                        // target. Otherwise it makes its own hash draw with the same threshold.
                        var owner = renderer.GetComponentInParent<Collider>(true);
                        if (owner != null && petrifyByObject.TryGetValue(owner.gameObject, out var ownerPetrify))
                        {
                            return ownerPetrify;
                        }
                        return allPetrify || StableHash(SelectionKey(renderer.gameObject)) < petrifyBelow;
                    },
                    petrifyVisuals, hotVisuals, keptByKind);
            }
        }

        // Returns how many slots kept their own material because they were plant-like or
        // transparent.
        int keptVisuals = ApplyMaterial(hotVisuals, hotMaterial, hazard.Everything);
        keptVisuals += ApplyMaterial(petrifyVisuals, petrifyMaterial, hazard.Everything);
        // Must follow ApplyMaterial, because SplitPending reads the target and original materials
        // that ApplyMaterial records.
        SplitPending();
        if (hazard.ConvertVinesAndBridges)
        {
            // Runs after materials are set, because a vine is marked only when one of its
            // renderers has a target material.
            MarkVines(roots);
        }

        Plugin.Log.LogInfo($"[HotGround] {DescribeTarget(hazard)}を{hazard.Label}に変換しました: 対象{targets.Count}個 " +
            $"(バニラのまま: {DescribeCounts(kept)}) → " +
            $"石化{petrified}個 (新規{createdPetrify}個, 元の熱い岩から{fromVanillaPetrify}個, うちTerrainレイヤー{petrifyTerrain}個) / " +
            $"{hazard.Status}{targets.Count - petrified}個 (新規{created}個, 元から熱い岩{fromVanilla}個) / " +
            $"レンダラー {hazard.Status}{hotVisuals.Count}個・石化{petrifyVisuals.Count}個 " +
            $"(LOD由来{fromLod}個, 兄弟{fromSibling}個" +
            (hazard.Everything ? $", 元のままのレンダラー: {DescribeCounts(keptByKind)}, 葉っぱ等の切り抜き・半透明で元のままの枠{keptVisuals}個" : string.Empty) + ")" +
            (hotMaterial == null ? " ※見た目は元のまま" : string.Empty));
        foreach (var path in sample)
        {
            Plugin.Log.LogInfo("[HotGround]   石化の例: " + path);
        }

        if (targets.Count == 0)
        {
            LogColliderBreakdown(map, hazard);
        }
    }

    private static string DescribeCounts(Dictionary<string, int> counts)
    {
        // Returns a fixed word for an empty map. Otherwise it joins each key with its count.
        if (counts.Count == 0)
        {
            return "なし";
        }
        var text = new StringBuilder();
        foreach (var item in counts)
        {
            if (text.Length > 0)
            {
                text.Append(", ");
            }
            text.Append($"{item.Key}{item.Value}個");
        }
        return text.ToString();
    }

    private static bool IsVanillaHotRock(CollisionModifier modifier)
    {
        // Matches a collider that applies Hot effects with a positive amount and no petrification,
        // and that this class did not mark.
        return modifier.applyEffects
            && !modifier.applyPetrify
            && modifier.damage > 0f
            && modifier.statusType == CharacterAfflictions.STATUSTYPE.Hot
            && !modifier.TryGetComponent<HotGroundMarker>(out _);
    }

    private static int ApplyMaterial(IEnumerable<Renderer> renderers, Material material, bool opaqueOnly)
    {
        // A null material leaves renderers untouched and reports zero kept slots.
        if (material == null)
        {
            return 0;
        }
        int keptCount = 0;
        foreach (var renderer in renderers)
        {
            // Prefers already stored originals, so a renderer handled twice still restores to its
            // true first materials.
            Material[] original = _originalMaterials.TryGetValue(renderer, out var saved)
                ? saved : renderer.sharedMaterials;
            Material[] replaced = FilledWith(material, original.Length);
            // In opaque-only mode each slot is decided separately. Slots under a JungleVine, on a
            // vines-and-bridges row, get their own tinted copy. Plant-like or transparent slots
            // keep their material. All other slots take the new material.
            if (opaqueOnly)
            {
                bool changed = false;
                for (int i = 0; i < original.Length; i++)
                {
                    if (original[i] != null && _vinesAndBridges
                        && renderer.GetComponentInParent<JungleVine>(true) != null)
                    {
                        var special = HazardMaterials.CreatePetrifyTint(original[i]);
                        _createdMaterials.Add(special);
                        replaced[i] = special;
                        changed = true;
                    }
                    else if (original[i] != null && KeepsOwnMaterial(original[i]))
                    {
                        replaced[i] = original[i];
                        keptCount++;
                    }
                    else
                    {
                        changed = true;
                    }
                }
                // A renderer whose slots all stayed the same is neither recorded nor changed.
                if (!changed)
                {
                    continue;
                }
            }
            _originalMaterials[renderer] = original;
            _targetMaterials[renderer] = replaced;
            renderer.sharedMaterials = replaced;
        }
        return keptCount;
    }

    private static void SplitPending()
    {
        int split = 0, restored = 0, unreadable = 0;
        foreach (var (renderer, zone) in _pendingSplits)
        {
            // Skips renderers that were destroyed, that were kept and never recorded, or that have
            // no mesh filter or mesh.
            if (renderer == null || !_targetMaterials.TryGetValue(renderer, out var editedMaterials)
                || !_originalMaterials.TryGetValue(renderer, out var originalMaterials)
                || !renderer.TryGetComponent<MeshFilter>(out var filter) || filter.sharedMesh == null)
            {
                continue;
            }
            var source = filter.sharedMesh;
            // Only meshes whose bounds may touch the zone's safe area are split.
            if (!MayReach(renderer.bounds, zone.SafeAt))
            {
                continue;
            }
            // Meshes that cannot be read from script cannot be split, so they keep the edited
            // materials and are counted.
            if (!source.isReadable)
            {
                unreadable++;
                continue;
            }

            switch (MeshSplitter.Split(source, renderer.transform.localToWorldMatrix, zone.SafeAt, out var child))
            {
                // The whole mesh is safe, so its original materials come back and it no longer
                // counts as converted.
                case MeshSplitter.Result.AllSafe:
                    _targetMaterials.Remove(renderer);
                    _originalMaterials.Remove(renderer);
                    renderer.sharedMaterials = originalMaterials;
                    _keptReasons[renderer] = "全体が何も起きない範囲";
                    restored++;
                    break;
                // The child mesh has twice the submeshes. The first m use edited materials and the
                // last m use originals. Example: m=2 with one edited slot gives [E, E, O0, O1].
                case MeshSplitter.Result.Split:
                    int m = source.subMeshCount;
                    var combined = new Material[m * 2];
                    for (int i = 0; i < m; i++)
                    {
                        combined[i] = editedMaterials[Mathf.Min(i, editedMaterials.Length - 1)];
                        combined[m + i] = originalMaterials[Mathf.Min(i, originalMaterials.Length - 1)];
                    }
                    _originalMeshes[filter] = source;
                    _createdMeshes.Add(child);
                    filter.sharedMesh = child;
                    _targetMaterials[renderer] = combined;
                    renderer.sharedMaterials = combined;
                    split++;
                    break;
            }
        }
        if (_pendingSplits.Count > 0)
        {
            Plugin.Log.LogInfo($"[HotGround] 何も起きない範囲で見た目を切り分けたメッシュ{split}個, 全体を元の見た目に戻したメッシュ{restored}個, 読み取れず切り分けられないメッシュ{unreadable}個");
        }
        // Cleared after each pass, so the next row starts with an empty queue.
        _pendingSplits.Clear();
    }

    private static bool MayReach(Bounds bounds, Func<Vector3, bool> safeAt)
    {
        // Tests the centre and then the eight corners. Each bit of mask picks min or max on one
        // axis, so mask 5 means max x, min y, max z. It returns false when none of these nine
        // points is safe.
        if (safeAt(bounds.center))
        {
            return true;
        }
        for (int mask = 0; mask < 8; mask++)
        {
            var corner = new Vector3((mask & 1) == 0 ? bounds.min.x : bounds.max.x,
                (mask & 2) == 0 ? bounds.min.y : bounds.max.y,
                (mask & 4) == 0 ? bounds.min.z : bounds.max.z);
            if (safeAt(corner))
            {
                return true;
            }
        }
        return false;
    }

    private static bool KeepsOwnMaterial(Material material)
    {
        // "chain" is skipped on vines-and-bridges rows, so chain materials are repainted there.
        string text = (material.name + " " + material.shader.name).ToLowerInvariant();
        bool plant = false;
        foreach (var word in PlantLikeNames)
        {
            if (_vinesAndBridges && word == "chain")
            {
                continue;
            }
            if (text.Contains(word))
            {
                plant = true;
                break;
            }
        }
        // Render queues above 2500 draw after opaque geometry, so transparent materials also keep
        // their look.
        return material.renderQueue > 2500 || plant;
    }

    /// <summary>
    /// MeshRendererが対象。SkinnedMeshRendererが対象ではありません.
    /// </summary>
    private static void CollectAllRenderers(Transform root, VanillaZone zone, Dictionary<GameObject, bool> converted,
        Func<Renderer, bool> isPetrify, HashSet<Renderer> petrifyInto, HashSet<Renderer> mainInto, Dictionary<string, int> kept)
    {
        // Each mesh renderer under the root is checked in order: excluded objects are kept,
        // renderers under a target collider are checked against the zone's converted-renderer rule
        // or its general rule, renderers under another foreign modifier are kept, and then the
        // zone's general rule applies.
        foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var neverReason = NeverConvertedReason(renderer.transform);
            if (neverReason != null)
            {
                Keep(renderer, neverReason, kept);
                continue;
            }
            var ownCollider = renderer.GetComponentInParent<Collider>(true);
            if (ownCollider != null && converted.ContainsKey(ownCollider.gameObject))
            {
                var check = zone?.KeepConvertedRenderer ?? zone?.KeepRenderer;
                var ownReason = check?.Invoke(renderer.transform, renderer.bounds);
                if (ownReason == null)
                {
                    (isPetrify(renderer) ? petrifyInto : mainInto).Add(renderer);
                    // Split candidates are queued only when the zone asks for mesh splitting.
                    if (zone != null && zone.SplitMeshes)
                    {
                        _pendingSplits.Add((renderer, zone));
                    }
                }
                else
                {
                    Keep(renderer, ownReason, kept);
                }
                continue;
            }
            var own = renderer.GetComponentInParent<CollisionModifier>(true);
            if (own != null && !own.TryGetComponent<HotGroundMarker>(out _))
            {
                Keep(renderer, "元から特殊な物", kept);
                continue;
            }
            var keptReason = zone?.KeepRenderer(renderer.transform, renderer.bounds);
            if (keptReason != null)
            {
                Keep(renderer, keptReason, kept);
                continue;
            }
            (isPetrify(renderer) ? petrifyInto : mainInto).Add(renderer);
            if (zone != null && zone.SplitMeshes)
            {
                _pendingSplits.Add((renderer, zone));
            }
        }
    }

    /// <summary>
    /// Counts the reason for the log and remembers it for KeptReason. On vines-and-bridges rows it
    /// logs at most 15 kept vine or bridge renderers.
    /// </summary>
    private static void Keep(Renderer renderer, string reason, Dictionary<string, int> kept)
    {
        Count(kept, reason);
        _keptReasons[renderer] = reason;
        if (_vinesAndBridges && _vineKeptLogs < VineKeptLogLimit && IsVineOrBridge(renderer.transform))
        {
            _vineKeptLogs++;
            Plugin.Log.LogInfo($"[HotGround][診断] 元のままの鎖・橋: {GetPath(renderer.transform)} 理由={reason}");
        }
    }

    public static string KeptReason(Renderer renderer)
        => _keptReasons.TryGetValue(renderer, out var reason) ? reason : null;

    private static string NeverConvertedReason(Transform t)
    {
        // Characters and interactive objects are never converted. Vines and bridges are allowed
        // through on rows that convert them.
        if (t.GetComponentInParent<Character>(true) != null
            || (t.GetComponentInParent<IInteractible>(true) != null && !(_vinesAndBridges && IsVineOrBridge(t))))
        {
            return "操作できる物";
        }
        // Kill planes, rising lava, void walls, water and character-only colliders are also never
        // converted.
        if (t.GetComponentInParent<KillPlane>(true) != null
            || t.GetComponentInParent<LavaRising>(true) != null
            || t.GetComponentInParent<VoidInvisWall>(true) != null
            || t.gameObject.layer == WaterLayer
            || t.gameObject.layer == CharacterOnlyLayer)
        {
            return "即死床・霧・見えない壁・水";
        }
        return null;
    }

    private static bool IsVineOrBridge(Transform t)
    {
        // True for objects under a vine or breakable bridge component, or under any ancestor whose
        // name contains "chain" or "bridge" in any letter case.
        if (t.GetComponentInParent<JungleVine>(true) != null || t.GetComponentInParent<BreakableBridge>(true) != null)
        {
            return true;
        }
        for (var node = t; node != null; node = node.parent)
        {
            var name = node.name.ToLowerInvariant();
            if (name.Contains("chain") || name.Contains("bridge"))
            {
                return true;
            }
        }
        return false;
    }

    private static UnityEngine.Object VineOrBridgeGroup(Transform t)
    {
        // Priority is a bridge component, then a vine component, then the nearest ancestor named
        // like a chain or bridge. Null means the object belongs to no group.
        var bridge = t.GetComponentInParent<BreakableBridge>(true);
        if (bridge != null)
        {
            return bridge;
        }
        var vine = t.GetComponentInParent<JungleVine>(true);
        if (vine != null)
        {
            return vine;
        }
        for (var node = t; node != null; node = node.parent)
        {
            var name = node.name.ToLowerInvariant();
            if (name.Contains("chain") || name.Contains("bridge"))
            {
                return node;
            }
        }
        return null;
    }

    private static void MarkVines(List<(Transform Root, VanillaZone Zone)> roots)
    {
        int changed = 0, kept = 0;
        foreach (var (root, _) in roots)
        {
            // A vine is marked only if at least one of its renderers was recolored. Vines that
            // still look as before are counted as kept.
            foreach (var vine in root.GetComponentsInChildren<JungleVine>(true))
            {
                bool colored = false;
                foreach (var renderer in vine.GetComponentsInChildren<Renderer>(true))
                {
                    if (_targetMaterials.ContainsKey(renderer))
                    {
                        colored = true;
                        break;
                    }
                }
                if (!colored)
                {
                    kept++;
                    continue;
                }
                // Adds the marker once and records it so Revert removes it.
                if (!vine.TryGetComponent<PetrifyVineMarker>(out _))
                {
                    _addedComponents.Add(vine.gameObject.AddComponent<PetrifyVineMarker>());
                }
                changed++;
            }
        }
        Plugin.Log.LogInfo($"[HotGround] つかむと石化する鎖・吊り橋: {changed}本 (見た目が元のままなので対象外: {kept}本)");
    }

    private static Bounds ColliderBounds(GameObject go)
    {
        // Merges the bounds of all non-trigger colliders on the object. With none, the result is
        // an empty box at the object's position.
        Bounds? bounds = null;
        foreach (var collider in go.GetComponents<Collider>())
        {
            if (collider.isTrigger)
            {
                continue;
            }
            if (bounds.HasValue)
            {
                var merged = bounds.Value;
                merged.Encapsulate(collider.bounds);
                bounds = merged;
            }
            else
            {
                bounds = collider.bounds;
            }
        }
        return bounds ?? new Bounds(go.transform.position, Vector3.zero);
    }

    /// <summary>
    /// Increments a counter, starting missing keys at 1.
    /// </summary>
    private static void Count(Dictionary<string, int> counts, string key)
        => counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;

    internal static string SelectionKey(GameObject go)
    {
        // Example: "Rock" at (1.234, 5, -0.06) gives "Rock|12|50|-1". Rounding to a tenth of a
        // unit keeps the key stable against tiny position noise.
        Vector3 position = go.transform.position;
        return string.Format("{0}|{1}|{2}|{3}", go.name, Mathf.RoundToInt(position.x * 10f), Mathf.RoundToInt(position.y * 10f), Mathf.RoundToInt(position.z * 10f));
    }

    internal static uint StableHash(string text)
    {
        // 32-bit FNV-1a over the UTF-16 characters, with wrapping multiplication. Unlike
        // string.GetHashCode, it gives the same value on every run.
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return hash;
        }
    }

    private static void RememberScale(Transform t)
    {
        // The first recorded scale wins, so repeated calls keep the true original.
        if (!_originalScales.ContainsKey(t))
        {
            _originalScales[t] = t.localScale;
        }
    }

    private static List<Transform> FindSiblingVisualRoots(GameObject go)
    {
        var found = new List<Transform>();
        var parent = go.transform.parent;
        // Without a parent or its own MeshRenderer there is nothing to match, so the list is
        // empty.
        if (parent == null || !go.TryGetComponent<MeshRenderer>(out var own))
        {
            return found;
        }
        var names = new HashSet<string>();
        AddMaterialNames(own, names);
        // A sibling is taken if it is a visual-only LOD subtree with any mesh renderer that shares
        // one of this rock's material names.
        foreach (Transform sibling in parent)
        {
            if (sibling == go.transform || !IsVisualOnlyLod(sibling))
            {
                continue;
            }
            foreach (var renderer in sibling.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (UsesAnyMaterial(renderer, names))
                {
                    found.Add(sibling);
                    break;
                }
            }
        }
        return found;
    }

    private static void Revert()
    {
        // Restores in order: crumble and vine components are destroyed, then scales, meshes and
        // materials are restored. Added modifiers and their markers are destroyed, and patched
        // game modifiers get their values back.
        foreach (var component in _addedComponents)
        {
            if (component != null)
            {
                UnityEngine.Object.Destroy(component);
            }
        }
        foreach (var item in _originalScales)
        {
            if (item.Key != null)
            {
                item.Key.localScale = item.Value;
            }
        }
        foreach (var item in _originalMeshes)
        {
            if (item.Key != null)
            {
                item.Key.sharedMesh = item.Value;
            }
        }

        foreach (var item in _originalMaterials)
        {
            if (item.Key != null)
            {
                item.Key.sharedMaterials = item.Value;
            }
        }
        foreach (var modifier in _addedModifiers)
        {
            if (modifier != null)
            {
                // Markers are destroyed through their modifier because they are not tracked in a
                // list of their own.
                UnityEngine.Object.Destroy(modifier.GetComponent<HotGroundMarker>());
                UnityEngine.Object.Destroy(modifier);
            }
        }
        foreach (var (modifier, petrify, damage) in _patchedVanilla)
        {
            // 元の数値に戻す.
            if (modifier != null)
            {
                modifier.applyPetrify = petrify;
                modifier.damage = damage;
                UnityEngine.Object.Destroy(modifier.GetComponent<HotGroundMarker>());
            }
        }
        Plugin.Log.LogInfo($"[HotGround] 元に戻しました: レンダラー{_originalMaterials.Count}個");
        // Clearing comes after restoring, so created materials and meshes are destroyed only once
        // nothing still points to them.
        ResetState();
    }

    private static void ResetState()
    {
        // Forgets all records and destroys created materials and meshes, but does not touch scene
        // objects. Tick calls it directly on a map change and Revert calls it after restoring.
        MesaCrumble.Clear();
        _converted = false;
        _readySince = -1f;
        _addedModifiers.Clear();
        _configuredCooldowns.Clear();
        _originalMaterials.Clear();
        _targetMaterials.Clear();
        _driftLogged.Clear();
        _keptReasons.Clear();
        _vineKeptLogs = 0;
        _addedComponents.Clear();
        _originalScales.Clear();
        _patchedVanilla.Clear();
        _peakModifiers.Clear();
        _litFlares = 0;
        foreach (var material in _createdMaterials)
        {
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        _createdMaterials.Clear();
        _pendingSplits.Clear();
        _originalMeshes.Clear();
        foreach (var mesh in _createdMeshes)
        {
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
        _createdMeshes.Clear();
    }

    private static void ReassertMaterials()
    {
        // Each pass reapplies the target array to any renderer whose current materials no longer
        // match it.
        foreach (var item in _targetMaterials)
        {
            Renderer renderer = item.Key;
            Material[] edited = item.Value;
            if (renderer == null)
            {
                continue;
            }
            Material[] current = renderer.sharedMaterials;
            if (!Matches(current, edited))
            {
                // Logs details for at most 20 distinct renderers, but it always reapplies.
                if (_driftLogged.Count < DriftDetailLogLimit && _driftLogged.Add(renderer))
                {
                    Plugin.Log.LogInfo("[HotGround][診断] マテリアルが戻されていました: " + GetPath(renderer.transform)
                        + " 現在=[" + MaterialNames(current) + "] 元=[" + MaterialNames(_originalMaterials[renderer]) + "]"
                        + $" enabled={renderer.enabled} active={renderer.gameObject.activeInHierarchy}");
                }
                renderer.sharedMaterials = edited;
            }
        }
    }

    private static bool Matches(Material[] current, Material[] target)
    {
        // Slots match when they are the same object, or when the current name starts with the
        // target name. So "Rock (Instance)" matches "Rock". A length change or one null slot
        // fails.
        if (current.Length != target.Length)
        {
            return false;
        }
        for (int i = 0; i < current.Length; i++)
        {
            Material a = current[i];
            Material b = target[i];
            if (a == b)
            {
                continue;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (!a.name.StartsWith(b.name))
            {
                return false;
            }
        }
        return true;
    }

    internal static string MaterialNames(Material[] materials)
    {
        var text = new StringBuilder();
        foreach (var material in materials)
        {
            if (text.Length > 0)
            {
                text.Append(", ");
            }
            // Null slots appear as the word null.
            text.Append(material != null ? material.name : "null");
        }
        return text.ToString();
    }

    private static IEnumerable<Transform> GetHazardRoots(MapHandler map, BiomeHazard hazard)
    {
        if (hazard.OnlySegment is Segment segment)
        {
            // The segment enum value indexes map.segments and is bounds-checked. The root is used
            // only when it exists and its biome matches the row.
            int index = (int)segment;
            if (index < map.segments.Length && map.segments[index].segmentParent != null && map.segments[index].biome == hazard.Biome)
            {
                Transform segmentRoot = map.segments[index].segmentParent.transform;
                yield return segmentRoot;
                foreach (var name in hazard.ExtraSiblings)
                {
                    // Extra siblings are looked up by name under the segment root's parent. A
                    // missing one is logged and skipped.
                    Transform extra = segmentRoot.parent != null ? segmentRoot.parent.Find(name) : null;
                    if (extra != null)
                    {
                        yield return extra;
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[HotGround] {DescribeTarget(hazard)}の隣に{name}が見つかりません。");
                    }
                }
            }
            yield break;
        }

        bool any = false;
        foreach (var root in GetBiomeRoots(map, hazard.Biome))
        {
            any = true;
            yield return root;
        }
        // Void has a fallback: when no segment carries that biome, the VoidBiome instance's
        // transform is used.
        if (!any && hazard.Biome == Biome.BiomeType.Void && VoidBiome.instance != null)
        {
            yield return VoidBiome.instance.transform;
        }
    }

    private static string DescribeTarget(BiomeHazard hazard)
        => hazard.OnlySegment is Segment segment ? $"{segment}({hazard.Biome})" : hazard.Biome.ToString();

    internal static IEnumerable<Transform> GetBiomeRoots(MapHandler map, Biome.BiomeType biomeType)
    {
        var seen = new HashSet<Transform>();
        foreach (var segment in map.segments)
        {
            if (segment.biome != biomeType || segment.segmentParent == null)
            {
                continue;
            }
            Transform segmentRoot = segment.segmentParent.transform;
            // Prefers the enclosing Biome object as the root. Otherwise it uses the segment
            // parent. The set yields a shared Biome root only once.
            var parentBiome = segmentRoot.GetComponentInParent<Biome>(true);
            Transform displayRoot = parentBiome != null ? parentBiome.transform : segmentRoot;
            if (seen.Add(displayRoot))
            {
                yield return displayRoot;
            }
        }
    }

    internal static bool TryGetGroundUnder(Character character, float distance, out RaycastHit ground)
    {
        ground = default;
        float nearest = float.MaxValue;
        // RaycastAll returns hits in no set order, so the nearest is found by hand. Trigger
        // colliders, any character's colliders and ghost colliders are ignored. It returns false
        // when nothing lies within the distance.
        foreach (var hit in Physics.RaycastAll(character.Center, Vector3.down, distance, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance < nearest && hit.collider.GetComponentInParent<Character>() == null && !GroundlessGhost.IsGhost(hit.collider))
            {
                nearest = hit.distance;
                ground = hit;
            }
        }
        return nearest < float.MaxValue;
    }

    internal static bool IsOverGroundOrRock(Character character, float distance, out RaycastHit ground)
        => TryGetGroundUnder(character, distance, out ground) && IsGroundOrRock(ground.collider);

    internal static bool IsGroundOrRock(Collider collider) => IsHazardCandidate(collider);

    internal static bool IsTerrainGround(Collider collider)
        => collider.gameObject.layer == TerrainLayer && IsHazardCandidate(collider);

    private static bool IsHazardCandidate(Collider collider)
    {
        // A collider qualifies only if it is solid, not removed by Groundless mode, on the Terrain
        // layer or rock-tagged, and not part of a chest, campfire, luggage or item.
        if (collider.isTrigger)
        {
            return false;
        }

        GameObject go = collider.gameObject;
        if (ModState.Groundless && Groundless.IsRemovedGround(go))
        {
            return false;
        }

        if (go.layer != TerrainLayer && !go.CompareTag(RockTag))
        {
            return false;
        }

        return go.GetComponentInParent<RespawnChest>(true) == null
            && go.GetComponentInParent<Campfire>(true) == null
            && go.GetComponentInParent<Luggage>(true) == null
            && go.GetComponentInParent<Item>(true) == null;
    }

    internal static void CollectVisuals(GameObject go, HashSet<Renderer> into)
    {
        // Same as CollectVisualRenderers but discards the counters.
        int fromLod = 0, fromSibling = 0;
        CollectVisualRenderers(go, into, ref fromLod, ref fromSibling);
    }

    private static void CollectVisualRenderers(GameObject go, HashSet<Renderer> into, ref int fromLod, ref int fromSibling)
    {
        // Material names come only from the object's own renderer and its LOD renderers. Children
        // and siblings are added only when they share one of those names.
        var names = new HashSet<string>();
        if (go.TryGetComponent<MeshRenderer>(out var own))
        {
            into.Add(own);
            AddMaterialNames(own, names);
        }
        // Only MeshRenderers from the LOD group are taken. Each new one adds its material names
        // and increments the counter.
        if (FindLodGroup(go, own) is LODGroup lodGroup)
        {
            foreach (var lod in lodGroup.GetLODs())
            {
                foreach (var renderer in lod.renderers)
                {
                    if (renderer is MeshRenderer && into.Add(renderer))
                    {
                        fromLod++;
                        AddMaterialNames(renderer, names);
                    }
                }
            }
        }
        // Child renderers that match are added but not counted.
        foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.gameObject != go && UsesAnyMaterial(renderer, names))
            {
                into.Add(renderer);
            }
        }
        var parent = go.transform.parent;
        if (parent == null)
        {
            return;
        }
        foreach (Transform sibling in parent)
        {
            if (sibling == go.transform || !IsVisualOnlyLod(sibling))
            {
                continue;
            }
            foreach (var renderer in sibling.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (UsesAnyMaterial(renderer, names) && into.Add(renderer))
                {
                    fromSibling++;
                }
            }
        }
    }

    internal static bool IsVisualOnlyLod(Transform t)
    {
        // Any collider below the transform rules it out. Otherwise "LOD" in the name, in any case,
        // or a LODGroup below makes it visual-only.
        if (t.GetComponentInChildren<Collider>(true) != null)
        {
            return false;
        }
        return t.name.IndexOf("LOD", StringComparison.OrdinalIgnoreCase) >= 0
            || t.GetComponentInChildren<LODGroup>(true) != null;
    }

    private static LODGroup FindLodGroup(GameObject go, MeshRenderer ownRenderer)
    {
        // Looks at the object itself, then at most its parent and grandparent. A parent group
        // counts only if it lists the object's own renderer, or if the object has no renderer.
        if (go.TryGetComponent<LODGroup>(out var onSelf))
        {
            return onSelf;
        }
        var parent = go.transform.parent;
        for (int i = 0; i < 2 && parent != null; i++, parent = parent.parent)
        {
            if (parent.TryGetComponent<LODGroup>(out var group)
                && (ownRenderer == null || LodContains(group, ownRenderer)))
            {
                return group;
            }
        }
        return null;
    }

    private static bool LodContains(LODGroup lodGroup, Renderer renderer)
    {
        foreach (var lod in lodGroup.GetLODs())
        {
            foreach (var candidate in lod.renderers)
            {
                if (candidate == renderer)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static void AddMaterialNames(Renderer renderer, HashSet<string> into)
    {
        foreach (var material in renderer.sharedMaterials)
        {
            if (material != null)
            {
                into.Add(material.name.Replace(InstanceSuffix, string.Empty));
            }
        }
    }

    private static bool UsesAnyMaterial(Renderer renderer, HashSet<string> names)
    {
        foreach (var material in renderer.sharedMaterials)
        {
            if (material != null && names.Contains(material.name.Replace(InstanceSuffix, string.Empty)))
            {
                return true;
            }
        }
        return false;
    }

    private static Material[] FilledWith(Material material, int count)
    {
        // Never returns an empty array. A count of 0 still yields one slot.
        var materials = new Material[Mathf.Max(count, 1)];
        for (int i = 0; i < materials.Length; i++)
        {
            materials[i] = material;
        }
        return materials;
    }

    internal static CollisionModifier CreateModifier(GameObject target, CharacterAfflictions.STATUSTYPE status)
    {
        // Applies the defaults every path starts from: effects on, HazardDamage, a 0.75-second
        // cooldown, no knockback, and standable. Callers override these as needed.
        var modifier = target.AddComponent<CollisionModifier>();
        modifier.applyEffects = true;
        modifier.statusType = status;
        modifier.damage = HazardDamage;
        modifier.cooldown = HazardCooldown;
        modifier.knockback = 0f;
        modifier.standable = true;
        return modifier;
    }

    internal static string GetPath(Transform t)
    {
        // Builds a path such as Root/Child/Leaf by prepending each parent's name up to the scene
        // root.
        var text = new StringBuilder(t.name);
        for (var parent = t.parent; parent != null; parent = parent.parent)
        {
            text.Insert(0, parent.name + "/");
        }
        return text.ToString();
    }
}
