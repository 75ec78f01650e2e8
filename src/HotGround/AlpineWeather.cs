/*
 * Runs the Alpine weather for the local player, with Tick as the single per-frame entry point.
 * Tick resets everything when the map changes or the mod is inactive. On first use for a map it
 * disables the Alpine snowstorms and finds the campfire that gates the fog. It builds the fog once
 * that campfire is lit or extinguished, or at once if there is none, and removes it when AlpineFog
 * reports Finished. While the fog exists, UpdateState turns unbroken movement streaks into a
 * State, Apply adds or removes Cold inside the fog, and AlpineWeatherFx tints the screen, with
 * hook and slip callbacks feeding timestamps into the same static state.
 */
using Peak.Afflictions;
using UnityEngine;

namespace DontTouchTheGround.HotGround;

/// <summary>
/// Alpineの霧の中で、キャラクターの行動に応じて寒さを足したり減らしたりする。
///
/// 霧はAlpineの手前のキャンプファイヤーが点いてから出し、最後のキャンプファイヤーが点くと消す。
/// その間、霧の中で何をしているかによって、熱を奪ったり、与えたりする。
/// </summary>
internal static class AlpineWeather
{
    /// <summary>
    /// 地面を離れたあとでも、この秒数以内までは「まだ動いている」とみなす。
    /// 小さな段差やジャンプのたびに歩きのカウントが0へ戻らないよう、ごく短い猶予を挟む。
    /// </summary>
    private const float LandingGrace = 1f;

    /// <summary>
    /// 空中移動がフックを撃ってからのものかを見るときに、撃った時刻へ許す余裕(秒)。
    /// </summary>
    private const float HookWindowSlack = 0.25f;

    /// <summary>
    /// キャラクターの熱の放出(CharacterHeatEmission)が見つからないときの熱の量と間隔。
    /// </summary>
    private const float DefaultHeatAmount = 0.05f;
    /// <summary>
    /// Stands in for the emission's rate as the base interval in seconds between heat ticks, while
    /// DefaultHeatAmount also floors both interval multipliers in Apply.
    /// </summary>
    private const float DefaultHeatRate = 0.5f;

    /// <summary>
    /// The state below belongs to this MapHandler, and a different instance from
    /// MapHandler.Instance triggers a full Teardown.
    /// </summary>
    private static MapHandler _map;
    /// <summary>
    /// True once storms are stopped and the start campfire has been searched for on the current
    /// map.
    /// </summary>
    private static bool _built;

    /// <summary>
    /// Alpineの手前のキャンプファイヤーが点き、霧を出したあとはtrue。
    /// </summary>
    private static bool _fogStarted;

    /// <summary>
    /// 霧が出る条件にしたAlpineの手前のキャンプファイヤー。
    /// これが点くと「行程が始まった」とみなして霧を出す。
    /// </summary>
    private static Campfire _startCampfire;

    #region キャラクター状態
    /// <summary>
    /// Seconds spent in each kind of movement without a break; each resets to zero when that
    /// movement stops, so they measure streaks, not totals.
    /// </summary>
    private static float _walkTime, _sprintTime, _climbTime, _airTime;
    /// <summary>
    /// Seconds gathered toward the next heat tick in Apply.
    /// </summary>
    private static float _heatCounter;

    /// <summary>
    /// 他のプレイヤーの<see cref="RescueHook"/>で引っ張られているあいだ、そのフックを持つ。
    /// 引っ張られている移動は歩きや空中移動のカウントに入れない。
    /// </summary>
    private static RescueHook _pulledBy;
    #endregion

    /// <summary>霧が溜まるAlpineの行程の始まり(手前のキャンプファイヤー)を見つける。</summary>
    private static Campfire FindStartCampfire(MapHandler map)
    {
        // The first Alpine segment in order decides the result, and its campfire comes from the
        // previous segment, so an Alpine segment at index 0 gives null.
        for (int i = 0; i < map.segments.Length; i++)
        {
            if (map.segments[i].biome != Biome.BiomeType.Alpine) continue;
            GameObject before = i > 0 ? map.segments[i - 1].segmentCampfire : null;
            Campfire fire = before != null ? before.GetComponentInChildren<Campfire>(true) : null;
            Plugin.Log.LogInfo($"[AlpineWeather] Alpineの手前のキャンプファイヤー: {(fire != null ? HazardGround.GetPath(fire.transform) : "なし")}");
            return fire;
        }
        // With no Alpine segment this returns null, and Tick then starts the fog straight away.
        return null;
    }

    public static void Tick()
    {
        MapHandler map = MapHandler.Instance;
        // Teardown runs before _map is replaced, so storms stopped on the old map are re-enabled
        // first; this also covers the map going away.
        if (map != _map)
        {
            Teardown();
            _map = map;
        }

        if (_map == null || !ModState.Active)
        {
            if (_built) Teardown();
            return;
        }
        Character local = Character.localCharacter;
        // Without a local character nothing is set up yet, so setup waits for a later frame.
        if (local == null) return;

        if (!_built)
        {
            _built = true;
            // Storms are stopped during setup, before the fog exists, so the blizzard is already
            // gone while the fog still waits on its campfire.
            StopBlizzard(_map);
            _startCampfire = FindStartCampfire(_map);
            _fogStarted = false;
        }

        if (!_fogStarted)
        {
            // The fog waits only while the campfire is neither lit nor extinguished, so a missing
            // or extinguished campfire starts it immediately.
            if (_startCampfire != null && !_startCampfire.Lit && _startCampfire.state != Campfire.FireState.Extinguished)
                return;
            _fogStarted = true;
            Plugin.Log.LogInfo("[AlpineWeather] Alpineの手前のキャンプファイヤーが点いたので、霧を出します。");
            AlpineFog.Build(_map, _startCampfire);
        }

        // When the fog finishes it is removed and the state goes back to Neutral; the Built check
        // below guards the rest of the frame.
        if (AlpineFog.Built && AlpineFog.Finished)
        {
            Plugin.Log.LogInfo("[AlpineWeather] Alpineの最後のキャンプファイヤーが点いたので、霧を消しました。");
            AlpineWeatherFx.Hide();
            AlpineFog.Remove();
            _state = State.Neutral;
        }
        AlpineFog.Tick();
        if (!AlpineFog.Built) return;

        // The state updates every frame while the fog exists, even outside it, so streaks started
        // outside carry over when the player enters.
        UpdateState(local);

        // A dead character counts as outside, which stops Apply and passes Kind.None so the tint
        // fades out.
        bool inFog = !local.data.dead && AlpineFog.Contains(local.Center);
        if (inFog) Apply(local);
        AlpineWeatherFx.Show(local, inFog ? (_state is State.Freezing or State.Cold ? AlpineWeatherFx.Kind.Cold
                                             : _state is State.Hot or State.Warm ? AlpineWeatherFx.Kind.Warm
                                             : AlpineWeatherFx.Kind.None)
                                            : AlpineWeatherFx.Kind.None);
    }

    /// <summary>
    /// Re-enables the stopped storms, hides the tint and drops its cached material, removes the fog
    /// and zeroes the streaks; the hook, slip and grounded timestamps are left as they are.
    /// </summary>
    private static void Teardown()
    {
        foreach (GameObject go in _stoppedStorms)
            if (go != null) go.SetActive(true);
        if (_stoppedStorms.Count > 0)
            Plugin.Log.LogInfo($"[AlpineWeather] 吹雪を元に戻しました: {_stoppedStorms.Count}個");
        _stoppedStorms.Clear();

        AlpineWeatherFx.Hide();
        AlpineWeatherFx.Forget();
        AlpineFog.Remove();
        _built = false;
        _fogStarted = false;
        _startCampfire = null;
        _state = State.Neutral;

        _walkTime = _sprintTime = _climbTime = _airTime = 0;
        _pulledBy = null;
    }

    #region 吹雪
    /// <summary>
    /// Alpineの中にある吹雪(StormVisualが吹雪のWindChillZone)を止め、
    /// あとで元に戻せるように、止めたものを覚えておく。
    /// <para>
    /// WindChillZoneの風を止めたうえで、ゲームオブジェクトごと無効にする。
    /// </para>
    /// </summary>
    private static readonly System.Collections.Generic.List<GameObject> _stoppedStorms =
        new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// A zone counts as a snowstorm if any StormVisual under it, active or not, is of type
    /// Snowstorm, and as Alpine if it or any ancestor is one of the Alpine biome roots.
    /// </summary>
    private static void StopBlizzard(MapHandler map)
    {
        System.Collections.Generic.HashSet<Transform> alpineRoots =
            new System.Collections.Generic.HashSet<Transform>(HazardGround.GetBiomeRoots(map, Biome.BiomeType.Alpine));

        foreach (WindChillZone zone in Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            bool isSnowStorm = false;
            foreach (StormVisual visual in zone.GetComponentsInChildren<StormVisual>(true))
                isSnowStorm |= visual.stormType == StormVisual.StormType.Snowstorm;
            if (!isSnowStorm) continue;

            bool inAlpine = false;
            for (Transform t = zone.transform; t != null; t = t.parent)
                inAlpine |= alpineRoots.Contains(t);
            // Zones that are already inactive are skipped, so Teardown only reactivates objects
            // this method switched off.
            if (!inAlpine || !zone.gameObject.activeSelf) continue;

            zone.windActive = false;
            zone.gameObject.SetActive(false);
            _stoppedStorms.Add(zone.gameObject);
            Plugin.Log.LogInfo($"[AlpineWeather] 吹雪を止めました: {HazardGround.GetPath(zone.transform)}");
        }

        // The global snowstorm wind factor is zeroed only when at least one storm was stopped, and
        // Teardown does not set it back.
        if (_stoppedStorms.Count > 0 && DayNightManager.instance != null)
            DayNightManager.instance.snowstormWindFactor = 0f;

        if (_stoppedStorms.Count == 0 && alpineRoots.Count > 0)
            Plugin.Log.LogWarning("[AlpineWeather] Alpineの吹雪が見つかりませんでした。");
    }
    #endregion

    #region フック・スリップの記録
    /// <summary>こちら側でフックを撃ったときに呼ぶ。</summary>
    public static void OnLocalHookShot()
    {
        _lastHookShot = Time.time;
    }

    /// <summary>こちら側のキャラクターが他のフックで引っ張られ始めたときに呼ぶ。</summary>
    public static void OnHookedByOther(RescueHook hook)
    {
        _pulledBy = hook;
    }

    /// <summary>こちら側のキャラクターが滑ったときに呼ぶ。</summary>
    public static void OnLocalSlip()
    {
        // For the configured number of seconds after a slip, cold gains are multiplied; a new slip
        // restarts the window rather than extending it.
        _slipUntil = Time.time + Plugin.AlpineSlipColdSeconds.Value;
    }

    /// <summary>
    /// These start far in the past, so no hook or slip window is open before the first event.
    /// </summary>
    private static float _lastHookShot = -100f;
    private static float _slipUntil = -100f;
    #endregion

    #region 状態の判定
    /// <summary>寒さに変化をつける行動。同時に当てはまるときは、列挙値の大きいものを優先する。</summary>
    private enum State
    {
        /// <summary>とても寒い。長く歩き続けている。</summary>
        Freezing,
        /// <summary>寒い。しばらく歩き続けている。</summary>
        Cold,
        /// <summary>変化なし。</summary>
        Neutral,
        /// <summary>付与なし。登り続けている。</summary>
        Calm,
        /// <summary>暖かい。ダッシュし続けているか、フックを撃ってしばらく空中にいる。</summary>
        Warm,
        /// <summary>とても暖かい。フックを撃ったあとの空中移動が長いとき。</summary>
        Hot,
    }

    /// <summary>
    /// The state changes only when some rule matches; for example, a long fall without a hook shot
    /// matches nothing and keeps whatever state came before it.
    /// </summary>
    private static State _state = State.Neutral;
    private static float _lastGrounded = -100f;

    private static void UpdateState(Character character)
    {
        float dt = Time.deltaTime;
        CharacterData data = character.data;

        if (_pulledBy != null)
        {
            // The pull is kept only while that hook is still pulling this character, so no
            // matching end callback is needed.
            bool still = _pulledBy.isPulling && _pulledBy.targetPlayer == character;
            if (!still) _pulledBy = null;
        }
        bool hooked = _pulledBy != null;
        bool climbing = data.isClimbingAnything || data.currentClimbHandle != null;
        bool grounded = data.isGrounded;
        if (grounded) _lastGrounded = Time.time;
        // Moving holds on the ground, while being pulled, and for LandingGrace seconds after
        // leaving the ground, and never while climbing; speed is not checked, so standing on the
        // ground counts as walking.
        bool moving = !climbing && (grounded || hooked || Time.time - _lastGrounded <= LandingGrace);

        if (!moving)
        {
            _walkTime = _sprintTime = 0;
        }
        else if (data.isSprinting && !hooked && !character.OutOfRegularStamina())
        {
            // Sprinting counts only when not pulled and not out of regular stamina, otherwise the
            // frame counts as walking, and each branch zeroes the other streak.
            _sprintTime += dt;
            _walkTime = 0;
        }
        else
        {
            _walkTime += dt;
            _sprintTime = 0;
        }
        _climbTime = climbing ? _climbTime + dt : 0f;
        // Airtime grows only when not grounded, not climbing and not pulled, and it resets on
        // landing.
        _airTime = !grounded && !climbing && !hooked ? _airTime + dt : 0;

        // Each second threshold is the first plus an extra; e.g. AirSeconds 2 and AirWarmSeconds 3
        // give Warm from 2 s of air and Hot from 5 s, and the shot must be no more than 2.25 s or
        // 5.25 s old, so it came at most 0.25 s before leaving the ground.
        float warmAt = Plugin.AlpineAirSeconds.Value;
        float hotAt = warmAt + Plugin.AlpineAirWarmSeconds.Value;
        float coldAt = Plugin.AlpineIdleSeconds.Value;
        float freezeAt = coldAt + Plugin.AlpineIdleHarderSeconds.Value;
        float hookShot = Time.time - _lastHookShot;

        State? next = null;
        // Within LandingGrace the walk and air streaks both grow, so a hook flight that reaches
        // Warm outranks a Cold walk streak.
        void Consider(State candidate) { if (next == null || candidate > next.Value) next = candidate; }

        if (_airTime >= hotAt && hookShot <= hotAt + HookWindowSlack) Consider(State.Hot);
        if ((_airTime >= warmAt && hookShot <= warmAt + HookWindowSlack) || _sprintTime >= Plugin.AlpineSprintSeconds.Value) Consider(State.Warm);
        if (_climbTime >= Plugin.AlpineClimbSeconds.Value) Consider(State.Calm);
        // The else lets only the deeper of Freezing and Cold be considered.
        if (_walkTime >= freezeAt) Consider(State.Freezing);
        else if (_walkTime >= coldAt) Consider(State.Cold);

        // With no matching rule, next stays null and the previous state is kept.
        if (next != null && next.Value != _state)
        {
            Plugin.Log.LogInfo($"[AlpineWeather] 状態: {Name(_state)} → {Name(next.Value)}");
            _state = next.Value;
        }
    }

    private static string Name(State state) => state switch
    {
        State.Freezing => "とても寒い",
        State.Cold => "寒い",
        State.Calm => "動いている(付与なし)",
        State.Warm => "暖かい",
        State.Hot => "とても暖かい",
        _ => "平常",
    };
    #endregion

    #region 適用
    private static void Apply(Character character)
    {
        CharacterAfflictions afflictions = character.refs.afflictions;
        switch (_state)
        {
            case State.Cold:
            case State.Freezing:
            {
                // Cold per second is the game's night cold rate, doubled when Freezing, divided by
                // the multiplier floored at 0.05; a multiplier of 2 halves it and 0 multiplies it
                // by twenty, then deltaTime makes it per frame.
                float rate = Ascents.nightColdRate * (_state == State.Freezing ? 2f : 1f) / Mathf.Max(DefaultHeatAmount, Plugin.AlpineColdIntervalMultiplier.Value);
                if (Time.time < _slipUntil) rate *= Plugin.AlpineSlipColdMultiplier.Value;
                afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, rate * Time.deltaTime);
                // Cold frames drop any partial warm interval, so warmth restarts from zero later.
                _heatCounter = 0;
                break;
            }
            case State.Warm:
            case State.Hot:
            {
                CharacterHeatEmission emission = character.GetComponentInChildren<CharacterHeatEmission>(true);
                // Warmth comes in ticks: the interval is the emission rate, or 0.5 s, times the
                // floored multiplier; e.g. 0.5 s × 2 gives one tick per second, removing
                // heatAmount of Cold, or twice that when Hot.
                float interval = (emission != null ? emission.rate : DefaultHeatRate) * Mathf.Max(DefaultHeatAmount, Plugin.AlpineWarmIntervalMultiplier.Value);
                _heatCounter += Time.deltaTime;
                if (_heatCounter >= interval)
                {
                    _heatCounter = 0;
                    float amount = emission != null ? emission.heatAmount : DefaultHeatAmount;
                    afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, _state == State.Hot ? amount * 2 : amount, false);
                }
                break;
            }
            default:
                // Neutral and Calm change nothing and reset the heat counter.
                _heatCounter = 0;
                break;
        }
    }
    #endregion
}
