/*
 * Wraps the Alpine area in a box of fog and reports Finished once an Alpine campfire is lit or
 * spent. Build measures the box from Alpine mesh colliders and campfires. It then adds a shell
 * mesh drawn with a copy of a game fog material, a mist particle system cloned from scene smoke,
 * and render-pipeline camera callbacks. Each frame, Tick moves a 0 to 1 blend toward whether the
 * main camera is inside the box, and emits mist around the camera while it is inside. Around each
 * main-camera render, the global height-fog values are saved, overridden by the blend, and
 * restored. Remove undoes all of it, and Build calls Remove first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// Alpineの範囲を霧の箱で包みます。
///
/// 外からは霧の面が見え、中に入ると高さフォグと靄のパーティクルで視界が遮られます。
/// 箱の手前は岩の始まりに合わせ、前のバイオームのキャンプファイヤーからは一定距離離します。
/// 上端はAlpineのキャンプファイヤーより下です。
///
/// Alpineのキャンプファイヤーに火が点くと <see cref="Finished"/> になります。
/// </summary>
internal static class AlpineFog
{
    /// <summary>
    /// Root object that holds the shell and the mist, so destroying it removes both.
    /// </summary>
    private const string RootName = "DontTouchTheGround_AlpineFog";

    /// <summary>箱を地面の外へ広げる距離(m)</summary>
    private const float Margin = 10f;
    /// <summary>箱の上端は雪山のキャンプファイヤーから少しだけ下(m)</summary>
    private const float TopBelowCampfire = 10f;
    /// <summary>前のバイオームのキャンプファイヤーから霧の手前までの距離(m)</summary>
    private const float StartCampfireClearance = 20f;
    /// <summary>前のバイオームの最後のキャンプファイヤー。霧の手前をここから離します。</summary>
    private static Campfire? _startCampfire;

    /// <summary>霧の面を箱の内側へ寄せる距離(m)</summary>
    private const float FaceInset = 0.4f;
    /// <summary>
    /// UV units per metre; at 0.02 the surface texture repeats every 50 m.
    /// </summary>
    private const float UvScale = 0.02f;
    /// <summary>霧に入った時の切り替え時間(秒)</summary>
    private const float BlendSeconds = 1.5f;
    /// <summary>
    /// Horizontal radius around the camera within which mist particles are placed.
    /// </summary>
    private const float EmitRadius = 25f;
    /// <summary>
    /// Limits how many mist particles the cloned system holds at once.
    /// </summary>
    private const int MaxParticles = 1500;

    // 霧の色(淡い青白)
    private static readonly Color FogColor = new Color(0.86f, 0.92f, 0.97f);

    private static readonly string[] SurfaceMaterials = { "FogSurface", "FogDepth Fade" };
    private static readonly string[] SmokeMaterials = { "GloomSmoke", "Gloom Clouds" };

    private static readonly int HeightFogAmount = Shader.PropertyToID("HeightFogAmount");
    private static readonly int HeightFogHeight = Shader.PropertyToID("HeightFogHeight");
    private static readonly int HeightFogSpirit = Shader.PropertyToID("HeightFogSpirit");
    private static readonly int DeepFogColor = Shader.PropertyToID("DeepFogColor");

    private static GameObject? _root;
    private static Material? _surface;
    private static ParticleSystem? _mist;
    /// <summary>
    /// Fractional particles carried between frames so low rates still emit; for example, 30 per
    /// second at 60 fps adds 0.5 a frame, which gives one particle every second frame.
    /// </summary>
    private static float _emitDebt;

    /// <summary>
    /// World-space fog box, meaningful only while _built is true.
    /// </summary>
    private static Bounds _box;
    private static bool _built;
    /// <summary>
    /// Records whether the camera callbacks are subscribed, so Remove unsubscribes exactly once.
    /// </summary>
    private static bool _viewHooked;
    /// <summary>0=霧の箱の外 1=霧の箱の中</summary>
    private static float _blend;
    /// <summary>霧の中の高さフォグの強さ。昼夜プロファイルのGloom値を使い、無ければ1。</summary>
    private static float _gloomAmount = 1f;
    /// <summary>
    /// Alpine campfires collected while measuring the box; Finished watches these.
    /// </summary>
    private static readonly List<Campfire> _endCampfires = new List<Campfire>();

    public static bool Built => _built;

    /// <summary>雪山のキャンプファイヤーに火が点いたら晴れます。</summary>
    public static bool Finished
    {
        get
        {
            // Any single campfire that is lit or spent is enough, and destroyed entries fail the
            // Unity null check and are skipped.
            foreach (var campfire in _endCampfires)
            {
                if (campfire != null && (campfire.Lit || campfire.state == Campfire.FireState.Spent))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Returns false before Build or after Remove, whatever the old _box still holds.
    /// </summary>
    public static bool Contains(Vector3 point) => _built && _box.Contains(point);

    public static void Build(MapHandler map, Campfire? startCampfire)
    {
        // Stored before Remove, which leaves it untouched, so TryFindBox can read it.
        _startCampfire = startCampfire;
        // Tears down the previous fog, including the camera hooks, so a rebuild never subscribes
        // twice.
        Remove();
        _endCampfires.Clear();
        // On failure _built stays false and no objects or hooks are created.
        if (!TryFindBox(map, out _box)) return;
        _built = true;

        _root = new GameObject(RootName);
        // The shell and the mist each log a warning and skip themselves when their asset is
        // missing, so the box can exist with either one absent.
        BuildShell();
        BuildMist();
        ReadGloomAmount(map);

        // Subscribed only after the box and objects exist, so the callbacks always see a finished
        // box.
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
        _viewHooked = true;

        Plugin.Log.LogInfo($"[AlpineFog] Alpineの霧: x={_box.min.x:F0}～{_box.max.x:F0}, z={_box.min.z:F0}～{_box.max.z:F0}, Y={_box.min.y:F0}～{_box.max.y:F0}");
    }

    public static void Remove()
    {
        if (_viewHooked)
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            _viewHooked = false;
        }
        if (_root != null)
        {
            foreach (var mesh in _root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes built by BuildBoxMesh are separate objects that are not destroyed with
                // their GameObject, so they are destroyed here.
                if (mesh.sharedMesh != null) Object.Destroy(mesh.sharedMesh);
            }
            Object.Destroy(_root);
        }
        // The copied surface material is also a separate object and needs its own Destroy.
        if (_surface != null) Object.Destroy(_surface);
        _root = null;
        _surface = null;
        _mist = null;
        _built = false;
        _blend = 0f;
        _overridden = false;
    }

    /// <summary>設定値を編集したら即座に反映します。</summary>
    public static void Refresh()
    {
        // Only the surface material is re-tinted here; the mist reads its opacity setting at each
        // emit in Tick.
        if (_surface != null) Tint(_surface);
    }

    private static bool TryFindBox(MapHandler map, out Bounds box)
    {
        box = default;

        // With no Alpine ground there is nothing to wrap, so no fog is built.
        var ground = SegmentGround.ForBiome(map, Biome.BiomeType.Alpine);
        if (ground.IsEmpty) return false;

        // Alpineのキャンプファイヤーのうち最も高いものを箱の上端に使い、
        // 火が点いたら霧を晴らすために覚えておきます。
        float? campfireY = null;
        // Tracks the highest y among Alpine campfires, using the segment campfire object's
        // position when it has no Campfire component.
        foreach (var segment in map.segments)
        {
            if (segment.biome != Biome.BiomeType.Alpine || segment.segmentCampfire == null) continue;
            var campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>(true);
            if (campfire != null) _endCampfires.Add(campfire);
            var point = campfire != null ? campfire.transform.position : segment.segmentCampfire.transform.position;
            campfireY = campfireY.HasValue ? Mathf.Max(campfireY.Value, point.y) : point.y;
        }

        var found = false;
        var rockMinZ = float.PositiveInfinity;
        foreach (var root in HazardGround.GetBiomeRoots(map, Biome.BiomeType.Alpine))
        {
            foreach (var collider in root.GetComponentsInChildren<MeshCollider>(true))
            {
                // Skips trigger colliders, colliders without a mesh, and colliders outside the
                // Alpine ground.
                if (collider.isTrigger || collider.sharedMesh == null || !ground.Contains(collider.transform)) continue;
                // Mesh bounds are local, so they are converted to world space before being merged.
                var part = WorldBounds(collider.sharedMesh.bounds, collider.transform.localToWorldMatrix);
                // The lowest z of any Stone1 collider marks where the rocks begin.
                if (collider.CompareTag("Stone1")) rockMinZ = Mathf.Min(rockMinZ, part.min.z);
                // The first part seeds the box, because encapsulating into a default Bounds would
                // also take in the world origin.
                if (!found)
                {
                    box = part;
                    found = true;
                }
                else
                {
                    box.Encapsulate(part);
                }
            }
        }
        if (!found || !campfireY.HasValue)
        {
            Plugin.Log.LogWarning($"[AlpineFog] Alpineの範囲かキャンプファイヤーが見つからないため、霧は出しません(地面{(found ? "あり" : "なし")}, キャンプファイヤー{(campfireY.HasValue ? "あり" : "なし")})。");
            return false;
        }

        // 霧は岩の始まりから出します。岩が無ければ地面の手前から。
        // 前のバイオームのキャンプファイヤーがあれば、そこから一定距離離します。
        var zMin = float.IsPositiveInfinity(rockMinZ) ? box.min.z - Margin : rockMinZ;
        // Example: rocks start at z=400 and the previous campfire is at z=390, so the fog starts
        // at max(400, 410) = 410.
        if (_startCampfire != null)
        {
            var start = _startCampfire.transform.position.z;
            Plugin.Log.LogInfo($"[AlpineFog] 前のバイオームの最後のキャンプファイヤー: z={start:F0} (霧はその{StartCampfireClearance:F0}m先から)");
            zMin = Mathf.Max(zMin, start + StartCampfireClearance);
        }

        // The box is widened by Margin on both x sides, and its bottom is the ground's lowest y
        // minus Margin.
        var min = new Vector3(box.min.x - Margin, box.min.y - Margin, zMin);
        Plugin.Log.LogInfo($"[AlpineFog] 霧はAlpineの岩が始まる z={zMin:F0} から(Alpineの地面は z={box.min.z:F0} から" + (float.IsPositiveInfinity(rockMinZ) ? "、岩が見つからないため地面に合わせます)" : ")"));
        // The top is the highest campfire y minus TopBelowCampfire (a campfire at y=800 gives 790),
        // and the far z end reaches Margin past the ground.
        var max = new Vector3(box.max.x + Margin, campfireY.Value - TopBelowCampfire, box.max.z + Margin);
        // Replaces the measured ground bounds with the final fog box.
        box.SetMinMax(min, max);
        return true;
    }

    /// <summary>ローカルの <see cref="Bounds"/> を変換行列で囲み直す。</summary>
    private static Bounds WorldBounds(Bounds local, Matrix4x4 localToWorld)
    {
        // Starts from the transformed centre with zero size, so the result covers only the
        // transformed corners and not the origin.
        var world = new Bounds(localToWorld.MultiplyPoint3x4(local.center), Vector3.zero);
        // Bits 0, 1 and 2 of i choose min or max on x, y and z; for example, i=5 gives (max.x,
        // min.y, max.z).
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) == 0 ? local.min.x : local.max.x,
                (i & 2) == 0 ? local.min.y : local.max.y,
                (i & 4) == 0 ? local.min.z : local.max.z);
            world.Encapsulate(localToWorld.MultiplyPoint3x4(corner));
        }
        return world;
    }

    /// <summary>
    /// 箱の壁です。外から見える霧の面を張ります。
    /// </summary>
    private static void BuildShell()
    {
        // SurfaceMaterials is searched in order, and the first name found is used.
        var material = FindMaterial(SurfaceMaterials);
        if (material == null)
        {
            Plugin.Log.LogWarning("[AlpineFog] 霧の表面のマテリアルが見つからないため、外から見た霧は出しません。");
            return;
        }
        // A copy is tinted so the game's own material stays unchanged; Remove destroys this copy.
        _surface = new Material(material) { name = "DontTouchTheGround_AlpineFogSurface" };
        Tint(_surface);

        // Parented under the root so destroying the root removes the shell.
        var shell = new GameObject("Shell") { layer = LayerMask.NameToLayer("Default") };
        shell.transform.SetParent(_root!.transform, false);
        // Every face is pulled 0.4 m inward; for example, a box 100 m wide gives a shell 99.2 m
        // wide.
        shell.AddComponent<MeshFilter>().sharedMesh = BuildBoxMesh(_box.min + Vector3.one * FaceInset, _box.max - Vector3.one * FaceInset);
        var renderer = shell.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _surface;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        Plugin.Log.LogInfo($"[AlpineFog] 外から見た霧: {material.name} (shader={material.shader.name})");
    }

    private static void Tint(Material material)
    {
        // Only the RGB is replaced, and the material's own alpha is kept.
        if (material.HasProperty("_Color"))
        {
            var original = material.GetColor("_Color");
            material.SetColor("_Color", new Color(FogColor.r, FogColor.g, FogColor.b, original.a));
        }
        if (material.HasProperty("_Opacity"))
        {
            // Reads the current config value at each call, so Refresh applies edits immediately.
            material.SetFloat("_Opacity", Plugin.AlpineFogOpacity.Value);
        }
    }

    /// <summary>面の向きに合わせて巻き順を揃えた箱のメッシュを組む。</summary>
    private static Mesh BuildBoxMesh(Vector3 min, Vector3 max)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();

        // Adds one quad from corners a, b, c and d as four vertices with the given normal and two
        // triangles.
        void Face(Vector3 normal, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var start = vertices.Count;
            var order = new[] { a, b, c, d };
            foreach (var point in order)
            {
                vertices.Add(point);
                normals.Add(normal);
                var local = Vector3.ProjectOnPlane(point, normal);
                // Planar UVs use the two axes that lie in the face: x and z for top and bottom, z
                // and y for the sides facing x, and x and y otherwise.
                uvs.Add(Mathf.Abs(normal.y) > 0.5f ? new Vector2(local.x, local.z) * UvScale
                    : Mathf.Abs(normal.x) > 0.5f ? new Vector2(local.z, local.y) * UvScale
                    : new Vector2(local.x, local.y) * UvScale);
            }
            // Compares the corner order with the normal, so every face gets the same winding
            // relative to its normal whatever order its corners are given in: clockwise seen from
            // the side the normal points to, Unity's front face.
            var winding = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(winding, normal) < 0f)
            {
                triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            else
            {
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        }

        var (x0, y0, z0) = (min.x, min.y, min.z);
        var (x1, y1, z1) = (max.x, max.y, max.z);
        // The faces list their corners in different orders; Face evens this out through the
        // winding check.
        Face(Vector3.down, new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1));
        Face(Vector3.up, new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0));
        Face(Vector3.back, new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y0, z0));
        Face(Vector3.forward, new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1));
        Face(Vector3.left, new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0));
        Face(Vector3.right, new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1));

        var mesh = new Mesh { name = "DontTouchTheGround_AlpineFogShell" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        // Tangents are recalculated after the normals and UVs are set, because the calculation
        // uses them.
        mesh.RecalculateTangents();
        return mesh;
    }

    private static Material? FindMaterial(string[] names)
    {
        // Also covers loaded materials that are not in a scene; the first exact name match wins,
        // with names tried in priority order.
        var all = Resources.FindObjectsOfTypeAll<Material>();
        foreach (var name in names)
        {
            foreach (var material in all)
            {
                if (material != null && material.name == name) return material;
            }
        }
        return null;
    }

    /// <summary>
    /// 霧の中の靄に使うパーティクルを、ゲームの煙を複製して作ります。
    /// ワールド空間で動かし、放出は <see cref="Tick"/> で行います。
    /// </summary>
    private static void BuildMist()
    {
        // シーンにある煙のパーティクルを、マテリアル名で探します。
        ParticleSystem? source = null;
        foreach (var name in SmokeMaterials)
        {
            foreach (var renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                // Prefix match on the material name.
                if (renderer.sharedMaterial == null || !renderer.sharedMaterial.name.StartsWith(name)) continue;
                // Skips objects that belong to no valid scene, such as loaded prefab assets.
                if (!renderer.gameObject.scene.IsValid()) continue;
                if (renderer.TryGetComponent<ParticleSystem>(out var system))
                {
                    source = system;
                    break;
                }
            }
            if (source != null) break;
        }
        if (source == null)
        {
            Plugin.Log.LogWarning("[AlpineFog] 煙のパーティクルが見つからないため、霧の中の靄は出しません。");
            return;
        }

        // 複製してマテリアルの見た目はそのまま使います。
        var mist = Object.Instantiate(source.gameObject, _root!.transform);
        mist.name = "Mist";
        mist.transform.localScale = Vector3.one;
        mist.SetActive(true);
        // Child objects are removed so that only this one particle system remains.
        for (var i = mist.transform.childCount - 1; i >= 0; i--)
        {
            Object.Destroy(mist.transform.GetChild(i).gameObject);
        }
        // パーティクル以外の機能は使わないので外します。
        foreach (var component in mist.GetComponents<Component>())
        {
            // Every component other than the transform and the particle system and its renderer is
            // destroyed.
            if (component is Transform || component is ParticleSystem || component is ParticleSystemRenderer) continue;
            Object.Destroy(component);
        }
        _mist = mist.GetComponent<ParticleSystem>();
        // Clears any particles the clone carried over from the source.
        _mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = _mist.main;
        main.loop = true;
        main.playOnAwake = false;
        // World simulation keeps particles where they were emitted while the camera moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = MaxParticles;
        main.gravityModifier = 0f;

        var emission = _mist.emission;
        // Automatic emission, shape, sub-emitters and collision are all off, so particles come
        // only from Emit in Tick.
        emission.enabled = false;
        var shape = _mist.shape;
        shape.enabled = false;
        var subEmitters = _mist.subEmitters;
        subEmitters.enabled = false;
        var collision = _mist.collision;
        collision.enabled = false;
        // Play is needed for emitted particles to simulate.
        _mist.Play();
    }

    /// <summary>毎フレーム呼びます。</summary>
    public static void Tick()
    {
        if (!_built || MainCamera.instance == null) return;

        var camera = MainCamera.instance.transform.position;
        // The inside test uses the camera position; with BlendSeconds 1.5 the blend changes by
        // 1/1.5 per second, so it goes from 0 to 1 in 1.5 s.
        var inside = _box.Contains(camera);
        // 箱の境界をまたいだ時に急に切り替わらないよう、時間をかけて混ぜます。
        _blend = Mathf.MoveTowards(_blend, inside ? 1f : 0f, Time.deltaTime / BlendSeconds);

        // Outside the box the blend still fades out, but no new mist is made; existing particles
        // live out their lifetime.
        if (_mist == null || !inside) return;
        // The density setting acts as particles per second.
        _emitDebt += Plugin.AlpineFogMistDensity.Value * Time.deltaTime;
        var count = Mathf.FloorToInt(_emitDebt);
        _emitDebt -= count;
        for (var i = 0; i < count; i++)
        {
            // 箱が大きくても、粒子はカメラの周りにだけ出します。
            var offset = Random.insideUnitCircle * EmitRadius;
            // Points lie in a 25 m disc around the camera, within 10 m above or below it.
            var point = camera + new Vector3(offset.x, Random.Range(-10f, 10f), offset.y);
            // 箱の上端より上には出しません。
            point.y = Mathf.Min(point.y, _box.max.y);
            // Alpha comes from the mist opacity setting at each emit.
            var color = FogColor;
            color.a = Plugin.AlpineFogMistOpacity.Value;
            _mist.Emit(new ParticleSystem.EmitParams
            {
                position = point,
                velocity = new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.2f, 0.2f), Random.Range(-0.4f, 0.4f)),
                startSize = Random.Range(6f, 12f),
                startLifetime = Random.Range(6f, 10f),
                startColor = color,
                rotation = Random.Range(0f, 360f),
            }, 1);
        }
    }

    /// <summary>
    /// 霧の中で使う Gloom の強さを、そのバイオームの昼夜プロファイルから読みます。
    /// </summary>
    private static void ReadGloomAmount(MapHandler map)
    {
        // Stays 1 when no profile supplies a positive Gloom_Scale.
        _gloomAmount = 1f;
        // The time of day is sampled once at build, using 0.5 when there is no DayNightManager.
        var time = DayNightManager.instance != null ? DayNightManager.instance.timeOfDayNormalized : 0.5f;
        foreach (var segment in map.segments)
        {
            // Only the first matching segment with a profile is read; later positive entries
            // override earlier ones, and animated values are checked after static ones.
            var profile = segment.biome == Biome.BiomeType.Roots ? segment.dayNightProfile : null;
            if (profile == null) continue;
            foreach (var shader in profile.globalShaderFloats ?? System.Array.Empty<ShaderParameters>())
            {
                if (shader.parameter == DayNightManager.ShaderParams.Gloom_Scale && shader.paramValue > 0f)
                    _gloomAmount = shader.paramValue;
            }
            foreach (var shader in profile.animatedGlobalShaderFloats ?? System.Array.Empty<AnimatedShaderParameters>())
            {
                if (shader.parameter == DayNightManager.ShaderParams.Gloom_Scale &&
                    shader.paramValue.Evaluate(time) > 0f)
                    _gloomAmount = shader.paramValue.Evaluate(time);
            }
            break;
        }
    }

    /// <summary>
    /// Set between the start and end of a main-camera render, so the end restores only what the
    /// start saved.
    /// </summary>
    private static bool _overridden;
    private static float _savedAmount, _savedHeight, _savedSpirit;
    private static Color _savedColor;

    private static void OnBeginCamera(ScriptableRenderContext context, Camera camera)
    {
        // Other cameras are untouched, and at blend 0 nothing is overridden.
        if (_blend <= 0f || MainCamera.instance == null || camera != MainCamera.instance.cam) return;
        _savedAmount = Shader.GetGlobalFloat(HeightFogAmount);
        _savedHeight = Shader.GetGlobalFloat(HeightFogHeight);
        _savedSpirit = Shader.GetGlobalFloat(HeightFogSpirit);
        _savedColor = Shader.GetGlobalColor(DeepFogColor);
        _overridden = true;

        // Example: a gloom of 1.2 and a strength setting of 0.5 give 0.6.
        var strength = _gloomAmount * Plugin.AlpineFogInsideStrength.Value;
        // Example: a saved amount of 0.4, a strength of 0.6 and a blend of 0.5 give Lerp(0.2, 0.6,
        // 0.5) = 0.4.
        Shader.SetGlobalFloat(HeightFogAmount, Mathf.Lerp(_savedAmount * (1f - _blend), strength, _blend));
        // The fog height is set to the top of the box.
        Shader.SetGlobalFloat(HeightFogHeight, _box.max.y);
        Shader.SetGlobalFloat(HeightFogSpirit, 0f);
        Shader.SetGlobalColor(DeepFogColor, Color.Lerp(_savedColor, FogColor, _blend));
    }

    private static void OnEndCamera(ScriptableRenderContext context, Camera camera)
    {
        // Puts the saved globals back so rendering after this camera sees the game's own values.
        if (!_overridden || MainCamera.instance == null || camera != MainCamera.instance.cam) return;
        _overridden = false;
        Shader.SetGlobalFloat(HeightFogAmount, _savedAmount);
        Shader.SetGlobalFloat(HeightFogHeight, _savedHeight);
        Shader.SetGlobalFloat(HeightFogSpirit, _savedSpirit);
        Shader.SetGlobalColor(DeepFogColor, _savedColor);
    }
}
