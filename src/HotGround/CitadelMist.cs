/*
 * Copies a Gloom smoke particle system found in the loaded scene, strips it down to the particle
 * system and its renderer, and then feeds it particles by hand so mist keeps appearing in the ring
 * volume near the camera. Build makes the copy with built-in emission off. Tick is called each
 * frame with the volume's bounds and a height weighting, and emits as many particles as the
 * density setting calls for at random points around the camera's angle about the axis. Remove
 * destroys the copy and clears the emission carry-over.
 */
using System;
using UnityEngine;

namespace DontTouchTheGround.HotGround
{
    // =======================================================================
    // 眠気の空間の靄: カメラの近くに湧き続ける靄
    //
    // Gloom の煙のパーティクルを複製し、放出は自前で行う。
    // カメラが空間の近くにある間だけ、空間の中にパーティクルを出す。
    // =======================================================================
    internal static class CitadelMist
    {
        const string MistName = "DontTouchTheGround_CitadelMist";
        static readonly string[] MaterialNames = { "GloomSmoke", "Gloom Clouds" };
        const float EmitHeight = 25f;      // カメラより上に湧かせる高さ
        const float EmitArc = 45f;         // カメラの左右に湧かせる弧の長さ
        const float NearMargin = 15f;      // 空間の外でも湧かせる余白
        const int MaxParticles = 1500;

        static GameObject _root;
        static ParticleSystem _particles;
        /// <summary>
        /// Fractional particles owed from earlier frames, carried over so low densities still emit
        /// over time.
        /// </summary>
        static float _emitDebt;
        /// <summary>
        /// Set once and never cleared, so a missing source is logged only the first time.
        /// </summary>
        static bool _loggedMissing;

        // 複製できたら true を返す
        public static bool Build(Transform parent)
        {
            Remove();
            ParticleSystem source = FindSource();
            if (source == null)
            {
                if (!_loggedMissing)
                {
                    _loggedMissing = true;
                    Plugin.Log.LogWarning("[CitadelMist] Gloomの煙のパーティクルが見つからないため、眠気の空間の靄は出しません。");
                }
                return false;
            }
            // 複製し、子を消してパーティクルと見た目に関わるコンポーネントだけ残す
            _root = UnityEngine.Object.Instantiate(source.gameObject, parent);
            _root.name = MistName;
            _root.transform.localScale = Vector3.one;
            _root.SetActive(true);
            for (int i = _root.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_root.transform.GetChild(i).gameObject);
            foreach (Component c in _root.GetComponents<Component>())
            {
                if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue;
                UnityEngine.Object.Destroy(c);
            }
            _particles = _root.GetComponent<ParticleSystem>();
            // Clears the particles copied over from the source before the system is reconfigured.
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _particles.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space keeps each particle where it was emitted while the camera and parent
            // move.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = MaxParticles;
            main.gravityModifier = 0f;
            // Emission / Shape / SubEmitters / Collision は切る
            var emission = _particles.emission; emission.enabled = false;
            var shape = _particles.shape; shape.enabled = false;
            var subEmitters = _particles.subEmitters; subEmitters.enabled = false;
            var collision = _particles.collision; collision.enabled = false;
            // With emission and shape off, the only particles come from the Emit calls in Tick.
            _particles.Play();
            var renderer = _root.GetComponent<ParticleSystemRenderer>();
            Plugin.Log.LogInfo($"[CitadelMist] 眠気の空間の靄: {HazardGround.GetPath(source.transform)} のパーティクルを複製 (マテリアル={(renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "なし")})");
            return true;
        }

        public static void Remove()
        {
            if (_root != null)
                UnityEngine.Object.Destroy(_root);
            _root = null;
            _particles = null;
            _emitDebt = 0f;
        }

        // シーン上にある Gloom の煙のパーティクルをマテリアル名で探す
        static ParticleSystem FindSource()
        {
            ParticleSystemRenderer[] all = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
            foreach (string wanted in MaterialNames)
            {
                foreach (ParticleSystemRenderer r in all)
                {
                    Material m = r.sharedMaterial;
                    // Matched by prefix, so a material name with extra text after the wanted name
                    // also counts.
                    if (m == null || !m.name.StartsWith(wanted)) continue;
                    if (!r.gameObject.scene.IsValid()) continue;  // プレハブは除く
                    if (r.TryGetComponent(out ParticleSystem ps)) return ps;
                }
            }
            return null;
        }

        // カメラの周りの空間の中へパーティクルを出す
        // 密度は秒間の発生数
        public static void Tick(Vector3 axis, float innerRadius, float outerRadius, float bottomY, float topY,
                                Func<float, float> heightFactor)
        {
            if (_particles == null || MainCamera.instance == null) return;
            Vector3 cam = MainCamera.instance.transform.position;
            Vector2 flat = new Vector2(cam.x - axis.x, cam.z - axis.z);
            float camRadius = flat.magnitude;
            // Emits only while the camera is within 25 m above or below the volume and 15 m beyond
            // its radii, e.g. radii 10 and 30 allow horizontal distances up to 45 m; returning
            // here also keeps the debt from building up while the camera is away.
            if (cam.y < bottomY - EmitHeight || cam.y > topY + EmitHeight ||
                camRadius < innerRadius - NearMargin || camRadius > outerRadius + NearMargin) return;
            float density = Plugin.CitadelMistDensity.Value;
            _emitDebt += density * Time.deltaTime;
            // Example: density 20 per second at 60 fps adds about 0.33 per frame, so one particle
            // comes out roughly every third frame.
            int count = Mathf.FloorToInt(_emitDebt);
            _emitDebt -= count;
            // The camera's angle around the axis centres where particles appear.
            float angle = Mathf.Atan2(flat.y, flat.x);
            Color drowsy = Character.localCharacter != null
                ? Character.localCharacter.refs.afflictions.colorDrowsy
                : new Color(0.6f, 0.45f, 0.9f);
            for (int i = 0; i < count; i++)
            {
                // Picks a height from 25 m below to 25 m above the camera, clamped into the
                // volume's height.
                float y = Mathf.Clamp(cam.y + UnityEngine.Random.Range(-EmitHeight, EmitHeight), bottomY, topY);
                // Radius is spread over the whole band between the radii and is not tied to the
                // camera's own radius.
                float radius = UnityEngine.Random.Range(innerRadius, outerRadius);
                // EmitArc is a length along the ring, so dividing by the radius gives radians: at
                // radius 30, ±45 m becomes ±1.5 rad; the Max keeps small radii from producing huge
                // angles.
                float particleAngle = angle + UnityEngine.Random.Range(-EmitArc, EmitArc) / Mathf.Max(1f, radius);
                var pos = new Vector3(axis.x + Mathf.Cos(particleAngle) * radius, y, axis.z + Mathf.Sin(particleAngle) * radius);
                // The caller's height weight maps to 0.35–1, so mist never drops below 35% of the
                // opacity setting; Mathf.Lerp clamps the weight to 0–1 first.
                float factor = Mathf.Lerp(0.35f, 1f, heightFactor(y));
                Color color = Color.Lerp(Color.white, drowsy, 0.6f);
                color.a = Plugin.CitadelMistOpacity.Value * factor;
                // Slight random sideways drift and a small upward speed; with gravity zeroed in
                // Build, the mist rises slowly.
                var emitParams = new ParticleSystem.EmitParams
                {
                    position = pos,
                    velocity = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.1f, 0.5f), UnityEngine.Random.Range(-0.3f, 0.3f)),
                    startSize = UnityEngine.Random.Range(6f, 12f),
                    startLifetime = UnityEngine.Random.Range(6f, 10f),
                    startColor = color,
                    rotation = UnityEngine.Random.Range(0f, 360f)
                };
                _particles.Emit(emitParams, 1);
            }
        }
    }
}
