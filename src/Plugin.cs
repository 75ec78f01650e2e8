/*
 * Registers the mod with BepInEx and is its only entry point. Awake binds every configuration
 * entry, the challenge and Groundless state flags and the live-reload handlers, then registers
 * three hazard types and initialises PatchGate. After that Unity reaches the mod only through this
 * component's callbacks: Update ticks each subsystem once per frame in a fixed order, FixedUpdate
 * steps the physics-rate parts, and OnGUI draws the quicksand debug readout. Each setting is a
 * static property that other classes read, so the values exist only after Awake has run. The
 * challenge on/off flag is kept in step between the config file, ModState and the network request.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DontTouchTheGround.Patches;
using DontTouchTheGround.HotGround;
using DontTouchTheGround.Network;
using UnityEngine.InputSystem;

namespace DontTouchTheGround;

/// <summary>
/// The attribute only accepts compile-time constants, so Id is a const and the version is written
/// here as a literal. The Version property repeats the same text, so the two must be edited
/// together.
/// </summary>
[BepInPlugin(Id, Id, "0.1.0")]
public class Plugin : BaseUnityPlugin
{
    internal static bool DebugToolsActive;

    /// <summary>
    /// Serves as both the BepInEx GUID and the plugin name. BepInEx names the plugin's config file
    /// after the GUID, and Awake passes the same GUID to PatchGate.Init through Info.Metadata.
    /// Changing this string therefore moves every saved setting to a new file.
    /// </summary>
    public const string Id = "DontTouchTheGround";

    public static string Name => Id;
    public static string Version => "0.1.0";

    /// <summary>
    /// Holds null, despite the null! initializer, until Awake assigns it from the plugin's own
    /// Logger.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// Like every Setting and ConfigEntry property below, this is initialised with null! only to
    /// satisfy nullable checks. Awake assigns the real object, so reading any of these before Awake
    /// has run returns null.
    /// </summary>
    internal static Setting<float> UiRowOffsetY { get; private set; } = null!;
    internal static Setting<bool> DamageOnlyWhenStanding { get; private set; } = null!;
    /// <summary>
    /// Uses the Unity Input System Key enum, so the key is stored and compared as a physical key
    /// rather than as a legacy KeyCode.
    /// </summary>
    internal static Setting<Key> ProbeKey { get; private set; } = null!;
    /// <summary>Mesaの流砂のメーターを画面に数字で出すデバッグ表示。</summary>
    internal static Setting<bool> ShowQuicksandMeter { get; private set; } = null!;
    /// <summary>自分に付いた毒・胞子・coldの付与元を3秒ごとに集計してログに出す。</summary>
    internal static Setting<bool> LogStatusSources { get; private set; } = null!;
    internal static Setting<Key> SoundDumpKey { get; private set; } = null!;
    internal static Setting<bool> RemoveHookRestrictions { get; private set; } = null!;
    internal static Setting<float> HookShotFallSeconds { get; private set; } = null!;
    internal static Setting<float> CalderaLavaRisePerGroundSecond { get; private set; } = null!;

    internal static Setting<float> CalderaLavaMaxRise { get; private set; } = null!;

    /// <summary>
    /// The two State entries are plain BepInEx ConfigEntry objects bound directly with Config.Bind
    /// rather than through Settings.Create, because they mirror ModState and carry change handlers
    /// that send network requests.
    /// </summary>
    internal static ConfigEntry<bool> ChallengeEnabled { get; private set; } = null!;
    /// <summary>
    /// Assigned only in BindGroundlessState. It stays null for the whole session unless
    /// GroundlessAvailable was on at startup or was switched on later, so any reader must allow for
    /// null.
    /// </summary>
    internal static ConfigEntry<bool> GroundlessEnabled { get; private set; } = null!;
    /// <summary>GROUNDLESSモードを使えるようにするか(OFFならカスタムラン画面にチェックボックスが出ず常にOFF)。</summary>
    internal static Setting<bool> GroundlessAvailable { get; private set; } = null!;
    /// <summary>
    /// Read from the host and handed to everyone when a run starts, according to its description.
    /// Changing it mid-run takes effect from the next run.
    /// </summary>
    internal static ConfigEntry<StaminaMode> StaminaMode { get; private set; } = null!;
    internal static Setting<float> MesaCrumbleTouchSpeed { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandHelpRepeatSeconds { get; private set; } = null!;
    internal static Setting<float> CampfireRangeMeters { get; private set; } = null!;
    internal static Setting<float> GroundlessAbyssDepth { get; private set; } = null!;
    internal static Setting<float> GroundlessStepSpacing { get; private set; } = null!;
    internal static Setting<float> GroundlessLavaEndZ { get; private set; } = null!;
    internal static Setting<float> GroundlessPathStartX { get; private set; } = null!;
    internal static Setting<float> GroundlessPathStartY { get; private set; } = null!;
    internal static Setting<float> GroundlessPathStartZ { get; private set; } = null!;
    internal static Setting<float> GroundlessStepRockSize { get; private set; } = null!;
    internal static Setting<float> GroundlessCampfireRockSize { get; private set; } = null!;
    internal static Setting<float> GroundlessCampfireRingRadius { get; private set; } = null!;
    internal static Setting<float> GroundlessLavaRockTop { get; private set; } = null!;
    internal static Setting<float> MesaCrumbleClimbSpeed { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandStartSeconds { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandStagesPerSecond { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandFastMultiplier { get; private set; } = null!;
    /// <summary>流砂の中でジャンプしたとき、メーターが0以下まで減ると流砂から抜け出せる(ジャンプできる)ようにするか。初期値OFF(抜けられない)。</summary>
    internal static Setting<bool> MesaQuicksandJumpEscape { get; private set; } = null!;

    internal static Setting<float> MesaQuicksandJumpUnlockStage { get; private set; } = null!;

    internal static Setting<bool> MesaQuicksandJumpUnlockEnabled { get; private set; } = null!;

    internal static Setting<string> MesaQuicksandDeepSound { get; private set; } = null!;
    internal static Setting<string> MesaQuicksandSwirlLoops { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandJumpRelief { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandClimbStagesPerSecond { get; private set; } = null!;
    internal static Setting<float> MesaQuicksandPullRelief { get; private set; } = null!;
    internal static Setting<int> KilnPetrifyPerTouch { get; private set; } = null!;
    internal static Setting<float> KilnSafeHeightAboveCampfire { get; private set; } = null!;
    internal static Setting<float> CitadelSummitSafeDepth { get; private set; } = null!;
    internal static Setting<float> CitadelOuterWallRadius { get; private set; } = null!;
    internal static Setting<float> CitadelDrowsyPerSecond { get; private set; } = null!;
    internal static Setting<float> CitadelDrowsyMaxMultiplier { get; private set; } = null!;
    internal static Setting<float> CitadelMistDensity { get; private set; } = null!;
    internal static Setting<float> CitadelMistOpacity { get; private set; } = null!;
    internal static Setting<float> CitadelFogOpacity { get; private set; } = null!;
    internal static Setting<float> CitadelInsideFogStrength { get; private set; } = null!;
    internal static Setting<float> RootsLakeDepth { get; private set; } = null!;
    internal static Setting<float> RootsLakeSporesPerSecond { get; private set; } = null!;
    internal static Setting<float> RootsZombieNearDistance { get; private set; } = null!;
    internal static Setting<float> RootsZombieWarpCooldown { get; private set; } = null!;
    internal static Setting<float> RootsZombieWarpMinDistance { get; private set; } = null!;
    internal static Setting<bool> RootsInfectionEnabled { get; private set; } = null!;
    internal static Setting<float> RootsWindMultiplier { get; private set; } = null!;
    internal static Setting<float> RootsRockIntervalSeconds { get; private set; } = null!;
    internal static Setting<float> TropicsRockIntervalSeconds { get; private set; } = null!;
    internal static Setting<float> RootsRockAmount { get; private set; } = null!;
    internal static Setting<float> TropicsRockAmount { get; private set; } = null!;
    internal static Setting<float> RootsWindHookMultiplier { get; private set; } = null!;
    internal static Setting<float> TropicsRainForceMultiplier { get; private set; } = null!;
    internal static Setting<float> RootsInfectSeconds { get; private set; } = null!;
    internal static Setting<float> RootsCureSeconds { get; private set; } = null!;
    /// <summary>Nadirのスタート地点に入れるスポーン地点からの距離。</summary>
    internal static Setting<float> NadirStartSearchRadius { get; private set; } = null!;
    /// <summary>Nadirのスタート地点の範囲を広げる量。</summary>
    internal static Setting<float> NadirSafeMargin { get; private set; } = null!;
    /// <summary>Nadirのゴールの門からこの半径の中はバニラのまま残す。</summary>
    internal static Setting<float> NadirGoalSafeRadius { get; private set; } = null!;
    internal static Setting<float> AlpineShakyRockShare { get; private set; } = null!;
    internal static Setting<float> AlpineColdRockShare { get; private set; } = null!;
    internal static Setting<float> AlpineShakyCameraShake { get; private set; } = null!;
    internal static Setting<float> AlpineScreenEffectIntensity { get; private set; } = null!;

    internal static Setting<float> AlpineScreenEffectColorBoost { get; private set; } = null!;

    internal static Setting<float> AlpineScreenEffectFadeSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineColdIntervalMultiplier { get; private set; } = null!;

    internal static Setting<float> AlpineWarmIntervalMultiplier { get; private set; } = null!;
    internal static Setting<float> AlpineFogOpacity { get; private set; } = null!;
    internal static Setting<float> AlpineFogMistDensity { get; private set; } = null!;
    internal static Setting<float> AlpineFogMistOpacity { get; private set; } = null!;
    internal static Setting<float> AlpineFogInsideStrength { get; private set; } = null!;
    internal static Setting<float> AlpineIdleSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineIdleHarderSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineSprintSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineClimbSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineAirSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineAirWarmSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineSlipColdMultiplier { get; private set; } = null!;
    internal static Setting<float> AlpineSlipColdSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineShakyStandSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineSlipRunSeconds { get; private set; } = null!;
    internal static Setting<float> AlpineSlipFallSeconds { get; private set; } = null!;
    internal static Setting<float> CondorStillSeconds { get; private set; } = null!;
    internal static Setting<float> CondorSpeedMultiplier { get; private set; } = null!;
    /// <summary>コンドルの索敵(急降下判定)の範囲の倍率。バニラは「通り道の真下から水平方向に5m」。</summary>
    internal static Setting<float> CondorScanMultiplier { get; private set; } = null!;
    /// <summary>急降下中のコンドルの掴み判定の大きさの倍率(自分のフックで引っ張られて移動中のプレイヤーにだけ使う)。</summary>
    internal static Setting<float> CondorHookGrabMultiplier { get; private set; } = null!;
    /// <summary>カルデラの噴火(岩から一時的に火が噴き出す現象)の回数の倍率(平均)。</summary>
    internal static Setting<float> CalderaEruptionMultiplier { get; private set; } = null!;

    /// <summary>PEAKの眠気が発炎筒の本数で速くなる倍率に上限(4倍)を付けるか。初期値OFF(本数+1倍まで)。</summary>
    internal static Setting<bool> PeakFlareMultiplierCapped { get; private set; } = null!;
    /// <summary>カルデラの岩が、誰かが乗っている間に沈む速さ(m/秒)。</summary>
    internal static Setting<float> CalderaRockSinkPerSecond { get; private set; } = null!;
    internal static Setting<float> CondorStillDistance { get; private set; } = null!;
    internal static Setting<float> CondorCarrySeconds { get; private set; } = null!;
    internal static Setting<float> CondorCampfireSafeRadius { get; private set; } = null!;
    internal static Setting<float> GloomFrogRockSeconds { get; private set; } = null!;
    internal static Setting<float> GloomFrogPopRadius { get; private set; } = null!;
    internal static Setting<float> GloomFrogLifetime { get; private set; } = null!;
    internal static Setting<float> GloomHeavySeconds { get; private set; } = null!;
    internal static Setting<float> GloomRecoverSeconds { get; private set; } = null!;
    internal static Setting<float> GloomMaxGravityMultiplier { get; private set; } = null!;
    internal static Setting<float> GloomMinSpeedMultiplier { get; private set; } = null!;

    /// <summary>
    /// Unity calls Awake once when the plugin component is created, before any Update, FixedUpdate
    /// or OnGUI. All binding happens here, so every static property is filled before the first Tick
    /// reads it.
    /// </summary>
    private void Awake()
    {
        // Assigned first so that nothing later in Awake, including the Register calls and
        // PatchGate.Init, can see a null Log.
        Log = Logger;

        // Section "State", default false. The value survives restarts because the checkbox writes
        // through ModState back into this entry.
        ChallengeEnabled = Config.Bind(
            "State",
            "DontTouchTheGroundEnabled",
            false,
            "カスタムラン画面のDON'T TOUCH THE GROUNDのON/OFF(チェックボックスと連動して自動で保存されます)。");
        // The default is fully qualified because, inside this class, the simple name StaminaMode
        // refers to the property of type ConfigEntry<StaminaMode>, not to the enum. A bare
        // StaminaMode.Easy would be looked up on the property and would not compile.
        StaminaMode = Config.Bind(
            "General",
            "StaminaMode",
            DontTouchTheGround.StaminaMode.Easy,
            "Don't Touch The Groundのランでの、登りのスタミナ消費。Easy = 普通の山頂モードと同じ / Normal = Grapple modeと同じ4倍。ホストの設定がラン開始時に全員へ配られます(途中で変えても次のランから)。");
        // ModState receives the saved value before either handler is attached. Loading the setting
        // at startup therefore neither writes back into the entry nor sends a network request.
        ModState.SetEnabled(ChallengeEnabled.Value);
        // A change reported by ModState is written into the entry. BepInEx raises SettingChanged
        // only when the stored value actually differs, so that write also reaches
        // RequestSetEnabled unless the entry already held the same value.
        ModState.Changed += enabled => ChallengeEnabled.Value = enabled;
        // Edits made directly to the config entry, for example from a config manager, are
        // forwarded as a network request rather than applied to ModState here.
        ChallengeEnabled.SettingChanged += (_, _) =>
            DontTouchTheGroundNetwork.RequestSetEnabled(ChallengeEnabled.Value);

        // Settings.Create takes a section, a key, a default, and either a plain description string
        // or a ConfigDescription that adds an AcceptableValueRange. Where the key is written with
        // nameof, it follows the property name: renaming the property changes the key, and a value
        // saved under the old key is no longer read.
        UiRowOffsetY = Settings.Create(
            "UI", nameof(UiRowOffsetY), 0f,
            "カスタムラン画面でGrapple modeの直下に追加するチェックボックスのY方向オフセット。レイアウトが自動整列される場合は使われません。");
        // With the default false, touching a hot rock from any side counts, the same as Kiln
        // rocks. With true, only an upward-facing contact, meaning standing on the rock, deals
        // damage.
        DamageOnlyWhenStanding = Settings.Create(
            "Damage", nameof(DamageOnlyWhenStanding), false,
            "trueなら熱い岩の上に立っている(接触面が上向き)ときだけダメージを受け、側面を登っているときは熱くありません。falseならKilnの岩と同じく触れるだけで熱くなります。");
        // The setting of the player who fires the hook decides the behaviour, so in multiplayer
        // different players can see different hook behaviour.
        RemoveHookRestrictions = Settings.Create(
            "RescueHook", nameof(RemoveHookRestrictions), true,
            "trueにするとRescue Hookで壁に向かって飛んだときの脱力を短くします: 撃った瞬間の脱力(画面のふらつき)はHookShotFallSeconds秒だけで終わり、手を離した瞬間に体の制御が全回復するので、離した後約0.5秒の壁掴み不可と約1.5秒のふらつきも無くなります。撃った瞬間の画面揺れと壁から手を離す動作はバニラのまま残ります。マルチでは、フックを撃った本人の設定で決まります。");
        // Allowed range is 0 to 1 real-time seconds. At the default 0.3 the limp moment after
        // firing is shorter than the vanilla 0.5, which lasts about five times longer in the air.
        HookShotFallSeconds = Settings.Create(
            "RescueHook", nameof(HookShotFallSeconds), 0.3f,
            new ConfigDescription(
                "RemoveHookRestrictionsがtrueのとき、フックを撃った瞬間に脱力する時間(実時間の秒)。バニラは0.5秒ですが空中では約5倍長く続きます。",
                new AcceptableValueRange<float>(0f, 1f)));
        // The default 0 leaves the lava at its vanilla heights. The net ground-minus-airborne
        // total cannot go below zero, so the lava never sinks under vanilla. As the description
        // states, at 0.1 the lava band rises 10 m after 100 net seconds.
        CalderaLavaRisePerGroundSecond = Settings.Create(
            "Caldera", "LavaRisePerGroundSecond", 0f,
            new ConfigDescription(
                "カルデラでの全員の「地面・岩にいた時間(ジャンプ中も含む) − 足が地面に付いていない時間(フック・落下・登り)」の合計1秒あたり、上下するマグマの最小・最大の高さを両方何m上げるか。合計は0未満にならないのでバニラより下がりません。ホストの設定が使われます。(バニラのマグマは71.8秒周期でY=779.0〜785.3の間を上下します)",
                new AcceptableValueRange<float>(0f, 1f)));
        // Caps the rise from LavaRisePerGroundSecond. At 0.1 m per net second, the default 55 m
        // cap is reached after 550 net seconds. The host's value is the one used.
        CalderaLavaMaxRise = Settings.Create(
            "Caldera", "LavaMaxRise", 55f,
            new ConfigDescription(
                "カルデラのマグマを上げる量の上限(m)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0f, 200f)));
        // A jump that lands back on the sand within one second keeps the count running. So with
        // the default 2 s, brief hops do not reset the delay before the meter starts.
        MesaQuicksandStartSeconds = Settings.Create(
            "Mesa", "QuicksandStartSeconds", 2f,
            new ConfigDescription(
                "Mesaの砂地(Terrain)に足を付けてからこの秒数で流砂のメーター(0〜20段階)が進み始めます(ジャンプで1秒以内に砂地に戻れば数え続けます)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Worked through with the defaults: the meter starts after 2 s on sand and then gains 1
        // stage per second. It reaches stage 10 (unable to move) at 12 s. From there the 1.5× rate
        // covers the remaining 10 stages in about 6.7 s, giving full burial and petrification near
        // 18.7 s. The lower bound of 0.05 keeps the rate from reaching zero.
        MesaQuicksandStagesPerSecond = Settings.Create(
            "Mesa", "QuicksandStagesPerSecond", 1f,
            new ConfigDescription(
                "流砂のメーターが1秒に進む段階数。砂地より上(岩の上・ロープやツタ・足が砂より上の空中)に出ると即0に戻ります。段階×0.1だけ移動が遅くなり(10段階で動けない)、段階に応じて目の高さまで沈み、20段階で頭まで砂に埋まって石化100が付きます(石化して死亡)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.05f, 20f)));
        // Applies only above stage 10. The range starts at 1, so the swirl phase is never slower
        // than the phase before it.
        MesaQuicksandFastMultiplier = Settings.Create(
            "Mesa", "QuicksandFastMultiplier", 1.5f,
            new ConfigDescription(
                "流砂のメーターが10段階を超えたあと(流砂が渦巻く)の進む速さの倍率。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 10f)));
        // The value is a name, with "auto" and "none" handled as special words per its
        // description. The same name can refer to either an SFX_Instance or an AudioClip, and
        // candidate names are logged the first time it plays.
        MesaQuicksandDeepSound = Settings.Create(
            "Mesa", "QuicksandDeepSound", "Au_RunLoop_Grass",
            "流砂のメーターが10段階を超えた(砂が渦巻き始めた)瞬間に1回鳴らす音。ゲームの効果音(SFX_Instance、例: SFXI SandLion Dig 1)か音声ファイル(AudioClip、例: Au_SandLion_Loop1)の名前。auto = SFXI SandLion 1、none = 鳴らさない。最初に鳴らすときに候補の名前がログに出ます(F10の音の一覧も参照)。各自の設定が使われます。");
        // Both sound settings call ResetSounds when they change, so a new name is looked up again
        // instead of reusing what was resolved for the old one.
        MesaQuicksandDeepSound.SettingChanged += (_, _) => MesaQuicksand.ResetSounds();
        // Takes a comma-separated list of AudioClip names, and an empty string plays nothing.
        // Volume and spatial settings are copied from whatever source plays that clip in the game.
        MesaQuicksandSwirlLoops = Settings.Create(
            "Mesa", "QuicksandSwirlLoops", "Au_Earth_Rumble",
            "流砂が渦巻いている間(10段階超え)鳴らし続ける音。音声ファイル(AudioClip)の名前をカンマ区切りで複数書けます(例: Au_Earth_Rumble, Au_SandLion_Loop1, Au_RunLoop_Grass)。音量と聞こえ方はゲーム内でその音を鳴らしている元の設定に合わせます。空欄で鳴らしません。各自の設定が使われます。");
        MesaQuicksandSwirlLoops.SettingChanged += (_, _) => MesaQuicksand.ResetSounds();
        // One of two routes to jump-escaping, the other being JumpUnlockEnabled. When this one is
        // on, each jump subtracts QuicksandJumpRelief from the meter, and the player leaves the
        // ground only once the meter is at 0 or below.
        MesaQuicksandJumpEscape = Settings.Create(
            "Mesa", "QuicksandJumpEscape", false,
            "流砂からジャンプで抜け出せるようにするか。OFF(初期値)ならメーターが残っている間はジャンプできません。ONならジャンプごとにQuicksandJumpReliefだけメーターが減り、0以下になれば飛べます。各自の設定が使われます。");
        // Off by default. When on, reaching QuicksandJumpUnlockStage allows jump-escape until the
        // meter drops back to 0, after which jumping is blocked again.
        MesaQuicksandJumpUnlockEnabled = Settings.Create(
            "Mesa", "QuicksandJumpUnlockEnabled", false,
            "流砂のメーターがQuicksandJumpUnlockStageまで進んだら、抜け出すまでジャンプで抜け出せるようにするか(OFFならこの仕組みは無し)。各自の設定が使われます。");
        // With the default 20, jump-escape unlocks only at full burial. A lower value such as 10
        // unlocks it as soon as the swirl phase begins.
        MesaQuicksandJumpUnlockStage = Settings.Create(
            "Mesa", "QuicksandJumpUnlockStage", 20f,
            new ConfigDescription(
                "流砂のメーターがこの段階まで進むと、そこから抜け出すまで(メーターが0に戻るまで)はジャンプで抜け出せます(ジャンプごとにQuicksandJumpReliefだけ減り、0以下になれば飛べる)。0に戻るとまた不可。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 20f)));
        // Worked example with the default 3: from meter 8, jumps take it to 5, then 2, then −1,
        // and only that third jump actually leaves the ground. Each attempt costs stamina and
        // cooldown like a normal jump.
        MesaQuicksandJumpRelief = Settings.Create(
            "Mesa", "QuicksandJumpRelief", 3f,
            new ConfigDescription(
                "ジャンプで抜け出せるとき(QuicksandJumpEscapeがON、またはQuicksandJumpUnlockStageまで進んだ後)、流砂の中でジャンプすると減るメーターの段階数。0以下になればそのままジャンプでき、残っていれば飛べません(スタミナと待ち時間はジャンプと同じ)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 20f)));
        // While clinging to a wall in quicksand, holding up removes this many stages per second
        // and not holding up adds stages at the sand rate. At stage 10 or above the grip is
        // released regardless. The minimum of 0.1 prevents a rate of zero.
        MesaQuicksandClimbStagesPerSecond = Settings.Create(
            "Mesa", "QuicksandClimbStagesPerSecond", 1f,
            new ConfigDescription(
                "流砂のメーターが残っている間は壁を掴んでもその場から動けず、上に登ろうとしている1秒ごとにこの段階数だけ減ります(上に入力していない間は砂地と同じ速さで増えます)。0以下になれば普通に登れます。10段階以上では壁を掴めません(掴んでいても離されます)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 20f)));
        // Subtracted once per pull, whether from firing one's own hook at a wall or being pulled
        // by another player's hook or hand. With the default 5, a meter of 4 is cleared in one
        // pull, but a meter of 7 needs two.
        MesaQuicksandPullRelief = Settings.Create(
            "Mesa", "QuicksandPullRelief", 5f,
            new ConfigDescription(
                "自分のフックで壁に飛ぶ・ほかの人のフックや手で引っ張られると減るメーターの段階数。0以下になれば普通に引っ張られ、残っていれば動きません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 20f)));
        // An integer percent added every 0.75 s while standing on a petrifying rock. With the
        // default 2, 100% is reached after 50 ticks, which is 37.5 s. Campfires remove 20%, and
        // with Petrifying stones off in the custom run nothing petrifies.
        KilnPetrifyPerTouch = Settings.Create(
            "Kiln", "PetrifyPerTouch", 2,
            new ConfigDescription(
                "Kiln・Nadirの石化の岩に立っているとき、0.75秒ごとに増える石化度(%)。100%で石像になって死亡します。石化度は自然には減らず、キャンプファイヤーで20%減ります。各自の設定が使われます。カスタムランのPetrifying stonesがOFFだと石化しません。",
                new AcceptableValueRange<int>(1, 100)));
        // Visual and gameplay layout is worked out from each player's own value here. Players with
        // different values see different rocks left vanilla, which is why the description asks for
        // the same value everywhere.
        KilnSafeHeightAboveCampfire = Settings.Create(
            "Kiln", "SafeHeightAboveCampfire", 10f,
            new ConfigDescription(
                "Kiln入口のキャンプファイヤーからこの高さ(m)までに一部でも掛かっている地面・岩は、熱い岩・石化の岩にせずバニラのまま残します。見た目を揃えるため全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 100f)));
        // Measured downward from the summit progress point. Everything within that band keeps
        // vanilla looks and behaviour, and the value must match on all players.
        CitadelSummitSafeDepth = Settings.Create(
            "Citadel", "SummitSafeDepth", 10f,
            new ConfigDescription(
                "Citadelの頂上(ゴール前)は、頂上の進行地点からこの高さ(m)下までバニラのまま(何も起きない・見た目もそのまま)にします。全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 100f)));
        // Measured horizontally from the Citadel's central axis. Pressing ProbeKey on the outer
        // wall logs that distance, which helps when choosing a value.
        CitadelOuterWallRadius = Settings.Create(
            "Citadel", "OuterWallRadius", 50f,
            new ConfigDescription(
                "Citadelの外壁は、中心の軸からこの距離(m)より外側(Gloomから見える面)をバニラのままにします。Hキーで外壁を調べると軸からの距離がログに出ます。全員同じ値にしてください。",
                new AcceptableValueRange<float>(10f, 300f)));
        // This is the rate at the bottom of the drowsy space. It scales linearly up to
        // DrowsyMaxMultiplier at goal height, so with the defaults the rate climbs from 0.01 to
        // 0.08 of the gauge per second.
        CitadelDrowsyPerSecond = Settings.Create(
            "Citadel", "DrowsyPerSecond", 0.01f,
            new ConfigDescription(
                "Citadelの内側の円柱と外壁の間の空間(空腹・石化の岩が始まる高さから上)にいる間、1秒に付く眠気の量(0.01 = ゲージの1%)。一番下での値で、高いほど増えます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        CitadelDrowsyMaxMultiplier = Settings.Create(
            "Citadel", "DrowsyMaxMultiplier", 8f,
            new ConfigDescription(
                "ゴールの高さでの眠気の倍率。一番下の1倍からこの倍率まで、高さに比例して増えます。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 50f)));
        // Measured in smoke puffs spawned around the camera per second, so 0 disables the mist
        // entirely.
        CitadelMistDensity = Settings.Create(
            "Citadel", "MistDensity", 300f,
            new ConfigDescription(
                "眠気の空間の靄の濃さ(カメラの周りに1秒に出す煙の数)。0で靄なし。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 300f)));
        // Only FogOpacity among the Citadel fog settings has a change handler in Awake.
        CitadelMistOpacity = Settings.Create(
            "Citadel", "MistOpacity", 1f,
            new ConfigDescription(
                "眠気の空間の靄の不透明度(一番上での値。下ほど薄くなります)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        CitadelFogOpacity = Settings.Create(
            "Citadel", "FogOpacity", 1f,
            new ConfigDescription(
                "眠気の空間を外から見たときの霧の濃さ(ゲームの霧の表面の不透明度。バニラの上がってくる霧は0.42)。中に入ると見えなくなります。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        // Refreshes the fog shell right away, so the new outer-surface opacity shows without
        // waiting for a new run.
        CitadelFogOpacity.SettingChanged += (_, _) => CitadelFogShell.Refresh();
        CitadelInsideFogStrength = Settings.Create(
            "Citadel", "InsideFogStrength", 0.5f,
            new ConfigDescription(
                "眠気の空間の中にいるときにかかるGloomの霧の濃さ(Gloomの霧を1として)。0でかけません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        // The depth is measured up from the lowest Roots ground to the water surface, and 0
        // removes the lake. The change handler below rebuilds it mid-game.
        RootsLakeDepth = Settings.Create(
            "Roots", "LakeDepth", 45f,
            new ConfigDescription(
                "Rootsに張る胞子の湖の水深: Rootsで一番低い地面から水面までの高さ(m)。0で湖なし。ゲーム中に変えるとすぐ張り直します。見た目を揃えるため全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 400f)));
        // Rebuild runs on every change, so dragging the value in a config editor rebuilds the lake
        // repeatedly.
        RootsLakeDepth.SettingChanged += (_, _) => SporeLake.Rebuild();
        // A zombie warps toward the nearest player when that player is farther than this distance.
        // Each warp covers at most the rescue hook reach, 30 m up and 40 m down, so a far target
        // may take several warps. The host's value is used.
        RootsZombieNearDistance = Settings.Create(
            "Roots", "ZombieNearDistance", 30f,
            new ConfigDescription(
                "起きているキノコゾンビから一番近いプレイヤーまでがこの距離(m)より遠いと、ゾンビがそのプレイヤーの方へワープします(1回の距離はバニラのレスキューフックの射程、上30m・下40mまで)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(5f, 300f)));
        // The cooldown is per zombie, so several zombies can warp in the same second.
        RootsZombieWarpCooldown = Settings.Create(
            "Roots", "ZombieWarpCooldown", 5f,
            new ConfigDescription(
                "同じゾンビが次にワープするまでの秒数。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0.5f, 120f)));
        // Keeps warp destinations outside this radius around every player, not only around the
        // target player.
        RootsZombieWarpMinDistance = Settings.Create(
            "Roots", "ZombieWarpMinDistance", 2f,
            new ConfigDescription(
                "ゾンビはプレイヤー(誰でも)からこの半径(m)以内にはワープしません(すぐ隣に出て即飛びかかるのを防ぐ)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0f, 30f)));
        // The Roots and Tropics rock settings share key names, but they live in different
        // sections, so BepInEx keeps them as separate entries. Worked example with the defaults:
        // 0.025 every 1.4 s is about 0.018 per second, compared with Kiln's 0.025 every 0.75 s at
        // about 0.033. A full bar takes 56 ticks, roughly 78 s.
        RootsRockIntervalSeconds = Settings.Create(
            "Roots", "RockIntervalSeconds", 1.4f,
            new ConfigDescription(
                "Rootsの胞子の岩・地面に立っている間、胞子が付く間隔(秒)。1回の量は熱い岩と同じ。0.75でKilnの熱い岩と同じ。ゲーム中に変えてもすぐ反映されます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.05f, 10f)));
        // All four Roots and Tropics rock settings share this handler, so interval or amount
        // changes reach HazardGround during play.
        RootsRockIntervalSeconds.SettingChanged += (_, _) => HazardGround.RefreshCooldowns();
        TropicsRockIntervalSeconds = Settings.Create(
            "Tropics", "RockIntervalSeconds", 1.4f,
            new ConfigDescription(
                "Tropicsの毒の岩に立っている間、毒が付く間隔(秒)。1回の量は熱い岩と同じ。0.75でKilnの熱い岩と同じ。ゲーム中に変えてもすぐ反映されます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.05f, 10f)));
        TropicsRockIntervalSeconds.SettingChanged += (_, _) => HazardGround.RefreshCooldowns();
        RootsRockAmount = Settings.Create(
            "Roots", "RockAmount", 0.025f,
            new ConfigDescription(
                "Rootsの胞子の岩・地面で1回に付く胞子の量(バーの1が満タン、0.025でKilnの熱い岩と同じ)。ゲーム中に変えてもすぐ反映されます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        RootsRockAmount.SettingChanged += (_, _) => HazardGround.RefreshCooldowns();
        TropicsRockAmount = Settings.Create(
            "Tropics", "RockAmount", 0.025f,
            new ConfigDescription(
                "Tropicsの毒の岩・地面で1回に付く毒の量(バーの1が満タン、0.025でKilnの熱い岩と同じ)。ゲーム中に変えてもすぐ反映されます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        TropicsRockAmount.SettingChanged += (_, _) => HazardGround.RefreshCooldowns();
        // Scales how hard the Roots wind pushes players, with 1 matching vanilla and 0 removing
        // the push.
        RootsWindMultiplier = Settings.Create(
            "Roots", "WindMultiplier", 1.3f,
            new ConfigDescription(
                "Rootsの風に押される強さの倍率(1でバニラ)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 10f)));
        // Multiplies on top of WindMultiplier while flying on one's own hook. With the defaults
        // the hook-flight push is 1.3 × 2 = 2.6 times vanilla. The minimum of 1 means hook flight
        // is never less affected by wind than normal movement.
        RootsWindHookMultiplier = Settings.Create(
            "Roots", "WindHookMultiplier", 2f,
            new ConfigDescription(
                "自分のフックで飛んでいる間、Rootsの風に押される強さにさらに掛ける倍率(1で普段と同じ。WindMultiplierと掛け合わせ)。バニラでもフック中に風は当たりますが、フックの強い空気抵抗でほぼ打ち消されるため、風上へ飛んでも距離が変わりません。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 20f)));
        // Expressed as a fraction of the Roots wind force rather than an absolute force. At the
        // default 0.5, the downward rain push is half that force, and sheltered spots are exempt.
        TropicsRainForceMultiplier = Settings.Create(
            "Tropics", "RainForceMultiplier", 0.5f,
            new ConfigDescription(
                "Tropicsで雨が降っている間(屋根や木の下など雨の当たらない所を除く)、真下に押される強さ。Rootsの風の強さに対する倍率(0で無し)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 5f)));
        // Off by default, and all players must use the same value for the infection visuals to
        // match.
        RootsInfectionEnabled = Settings.Create(
            "Roots", "InfectionEnabled", false,
            "(デバッグ用) Rootsの木やキノコ・吊り橋・ツタに乗り続けると毒の色に変わって胞子が付くようになるギミックを使うか。難しすぎるので初期値はOFF。全員同じ値にしてください。");
        // The infection climbs through ten stages, so the default 10 s means one stage per second
        // of someone standing on the object. The host's value is used.
        RootsInfectSeconds = Settings.Create(
            "Roots", "InfectSeconds", 10f,
            new ConfigDescription(
                "Rootsの木やキノコなど(地面・岩以外)は、誰かが乗っている間10段階で毒の色に近づき、この秒数で10段階目に達すると触れたときに胞子が付くようになります。ホストの設定が使われます。",
                new AcceptableValueRange<float>(1f, 120f)));
        // Curing works downward from wherever the stage currently is. An object at stage 5 needs
        // about half of CureSeconds to clear, and it climbs again from that point if stood on.
        RootsCureSeconds = Settings.Create(
            "Roots", "CureSeconds", 10f,
            new ConfigDescription(
                "誰も乗っていない間は段階が下がり、10段階目からこの秒数で元の色に戻って胞子も付かなくなります(途中で誰かが乗るとそこからまた上がります)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(1f, 300f)));
        // The default is twice the spore-rock rate: 0.025 per 0.75 s is about 0.0333 per second,
        // and doubled gives 0.0667.
        RootsLakeSporesPerSecond = Settings.Create(
            "Roots", "LakeSporesPerSecond", 0.0667f,
            new ConfigDescription(
                "胞子の湖に足か体が浸かっている間、1秒あたりに溜まる胞子の量(バーの1が満タン)。初期値は胞子の岩(0.75秒ごとに0.025 = 1秒に約0.033)の2倍。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        // Only the host's value is read, once when a run starts, and which rocks become cold is
        // random per run. ShakyRockShare then applies to the rocks that are left.
        AlpineColdRockShare = Settings.Create(
            "Alpine", "ColdRockShare", 0.203f,
            new ConfigDescription(
                "Alpineの岩のうち、落ちる岩ではなく地面と同じギミック(冷たい岩の見た目・触るとcold・走ると滑る)にする割合(0〜1)。どの岩になるかはランごとにランダム。ホストの設定がラン開始時に1回だけ読まれ、途中で変えても次のランまで変わりません。",
                new AcceptableValueRange<float>(0f, 1f)));
        // A jump that lands within one second keeps the idle timer running. Standing still or
        // walking for 2 s gives "cold", and IdleHarderSeconds adds more time on top of that.
        AlpineIdleSeconds = Settings.Create(
            "AlpineWeather", "IdleSeconds", 2f,
            new ConfigDescription(
                "Alpineの霧の中で、立ち止まる・普通に歩くをこの秒数続けると「寒い」(夜の寒さと同じ量のcold)になります。ジャンプは1秒以内に着地すれば続けて数えます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Counted after "cold" has been reached. With the defaults, "very cold" arrives 2 + 4 = 6
        // s after standing still begins.
        AlpineIdleHarderSeconds = Settings.Create(
            "AlpineWeather", "IdleHarderSeconds", 4f,
            new ConfigDescription(
                "「寒い」からさらにこの秒数続けると「とても寒い」(夜の寒さの倍のcold)になります。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        AlpineSprintSeconds = Settings.Create(
            "AlpineWeather", "SprintSeconds", 2f,
            new ConfigDescription(
                "ダッシュをこの秒数続けると「暖かい」(二人で身を寄せ合ったのと同じだけcoldが減る)になります。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Reaching this state only stops the effect and applies nothing, unlike sprinting or being
        // airborne.
        AlpineClimbSeconds = Settings.Create(
            "AlpineWeather", "ClimbSeconds", 1f,
            new ConfigDescription(
                "登り(壁・ロープ・ツタ・杭)をこの秒数続けると「動いている」(付与なし)になります。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Counts only if one's own hook was fired during the airborne time; climbing does not
        // count as airborne.
        AlpineAirSeconds = Settings.Create(
            "AlpineWeather", "AirSeconds", 2f,
            new ConfigDescription(
                "足を付けずに(登りは除く)この秒数、その間に自分のフックを撃っていれば「暖かい」(二人で身を寄せ合ったのと同じだけcoldが減る)になります。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Added to AirSeconds. With the defaults, "very warm" needs 4 s off the ground with a hook
        // shot somewhere in that time.
        AlpineAirWarmSeconds = Settings.Create(
            "AlpineWeather", "AirWarmSeconds", 2f,
            new ConfigDescription(
                "さらにこの秒数足を付けずに(合計の時間の中で自分のフックを撃っていれば)「とても暖かい」(二人で身を寄せ合ったときの倍coldが減る)になります。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Applies only for SlipColdSeconds after a slip. With the defaults, fog cold is 1.5 times
        // as strong for 5 s after falling.
        AlpineSlipColdMultiplier = Settings.Create(
            "AlpineWeather", "SlipColdMultiplier", 1.5f,
            new ConfigDescription(
                "冷たい地面・岩で滑って転んだあと、霧によるcoldをこの倍率にします。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 10f)));
        AlpineSlipColdSeconds = Settings.Create(
            "AlpineWeather", "SlipColdSeconds", 5f,
            new ConfigDescription(
                "滑って転んだあと、霧のcoldが増える秒数。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 60f)));
        // Scaled against the heat pack's edge effect, which counts as 1; 0 hides the effect.
        AlpineScreenEffectIntensity = Settings.Create(
            "AlpineWeather", "ScreenEffectIntensity", 2.5f,
            new ConfigDescription(
                "Alpineの霧で寒い・暖かいときの画面端の効果の濃さ(ヒートパックの効果を1として)。0で出しません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 10f)));
        AlpineScreenEffectColorBoost = Settings.Create(
            "AlpineWeather", "ScreenEffectColorBoost", 1.5f,
            new ConfigDescription(
                "画面端の効果の色の強さの倍率(1でヒートパックと同じ)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.5f, 5f)));
        // Multiplies the interval, not the amount. The default 0.5 halves the interval, so cold
        // arrives twice as often per second.
        AlpineColdIntervalMultiplier = Settings.Create(
            "AlpineWeather", "ColdIntervalMultiplier", 0.5f,
            new ConfigDescription(
                "Alpineの霧で寒いときのcold付与の間隔の倍率(1で夜の寒さと同じ、0.5で間隔が半分=1秒あたり2倍)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.05f, 5f)));
        // Only the interval changes and each removal stays the same size, so 0.5 doubles warming
        // per second.
        AlpineWarmIntervalMultiplier = Settings.Create(
            "AlpineWeather", "WarmIntervalMultiplier", 1f,
            new ConfigDescription(
                "Alpineの霧で暖かいときのcold除去の間隔の倍率(1で身を寄せ合ったときと同じ0.5秒ごと、0.5で間隔が半分)。1回の量は変わりません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.05f, 5f)));
        // One duration covers fade-in, fade-out and the cold-to-warm colour switch. The heat pack
        // uses 0.5 s.
        AlpineScreenEffectFadeSeconds = Settings.Create(
            "AlpineWeather", "ScreenEffectFadeSeconds", 1.5f,
            new ConfigDescription(
                "画面端の効果が出る・消える・寒い⇔暖かいの色が切り替わるのにかける秒数(ヒートパックは0.5秒)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 10f)));
        // The change handler below refreshes the fog at once, as for the Citadel fog.
        AlpineFogOpacity = Settings.Create(
            "AlpineWeather", "FogOpacity", 0.6f,
            new ConfigDescription(
                "Alpineの霧を外から見たときの濃さ(ゲームの霧の表面の不透明度)。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        AlpineFogOpacity.SettingChanged += (_, _) => AlpineFog.Refresh();
        AlpineFogMistDensity = Settings.Create(
            "AlpineWeather", "MistDensity", 40f,
            new ConfigDescription(
                "Alpineの霧の中の靄の濃さ(カメラの周りに1秒に出す煙の数)。0で靄なし。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 300f)));
        AlpineFogMistOpacity = Settings.Create(
            "AlpineWeather", "MistOpacity", 0.35f,
            new ConfigDescription(
                "Alpineの霧の中の靄の不透明度。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        // The default 0 applies no Gloom-style fog while inside the Alpine fog.
        AlpineFogInsideStrength = Settings.Create(
            "AlpineWeather", "InsideFogStrength", 0f,
            new ConfigDescription(
                "Alpineの霧の中にいるときにかかる霧の濃さ(Gloomの霧を1として)。0でかけません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 1f)));
        // Scales a shake that grows the longer someone stays on the rock and peaks when it falls;
        // 0 turns it off.
        AlpineShakyCameraShake = Settings.Create(
            "Alpine", "ShakyRockCameraShake", 1f,
            new ConfigDescription(
                "揺れて落ちる岩に乗っている間の画面の揺れの強さの倍率(乗り続けるほど強くなり、落ちる瞬間に大きく揺れます)。0で揺らしません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 5f)));
        // Applied to the rocks left after ColdRockShare. With the defaults, about 20.3% become
        // cold and all of the remaining 79.7% become shaky. Because each rock's choice comes from
        // its position, every player agrees, provided they all use the same value.
        AlpineShakyRockShare = Settings.Create(
            "Alpine", "ShakyRockShare", 1f,
            new ConfigDescription(
                "Alpineの岩のうち(冷たい岩にならなかった残りの中で)、触ると揺れて落ちる岩にする割合(0〜1、岩ごとに位置から決まるので全員同じ)。見た目を揃えるため全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 1f)));
        // Standing time is summed over all players. Two players on one rock bring it down in half
        // the time, 1.5 s with the default 3 s. The host's value is used.
        AlpineShakyStandSeconds = Settings.Create(
            "Alpine", "ShakyRockStandSeconds", 3f,
            new ConfigDescription(
                "揺れる岩は誰かが立っている間揺れ、立っていた時間(全員の合計)がこの秒数になると落ちます。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 60f)));
        // Only running on Alpine Terrain counts. A jump keeps the count going if the player lands
        // within a second while still running.
        AlpineSlipRunSeconds = Settings.Create(
            "Alpine", "SlipRunSeconds", 1.5f,
            new ConfigDescription(
                "Alpineの凍った地面(Terrain)をこの秒数連続で走ると(ジャンプを挟んでも、走ったまま1秒以内に地面に戻れば数え続けます)、バナナの皮のように滑って転びます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 60f)));
        // Matches the banana-peel fall length of 2 s by default.
        AlpineSlipFallSeconds = Settings.Create(
            "Alpine", "SlipFallSeconds", 2f,
            new ConfigDescription(
                "滑って転んだときに倒れている秒数(バナナの皮と同じ2秒が初期値)。",
                new AcceptableValueRange<float>(0.1f, 10f)));
        // Multiplies the vanilla 5 m horizontal scan from under the flight path, so the default 4
        // gives 20 m.
        CondorScanMultiplier = Settings.Create(
            "Caldera", nameof(CondorScanMultiplier), 4f,
            new ConfigDescription(
                "コンドルがプレイヤーを見つけて急降下してくる範囲(バニラは通り道の真下から水平に5m)の倍率。全員同じ値にしてください。",
                new AcceptableValueRange<float>(0.5f, 10f)));
        // Enlarges the diving condor's grab area only against players who are being pulled by
        // their own hook. The host's value is used.
        CondorHookGrabMultiplier = Settings.Create(
            "Caldera", nameof(CondorHookGrabMultiplier), 3f,
            new ConfigDescription(
                "急降下中のコンドルの掴み判定の大きさの倍率。自分のフックで引っ張られて移動中のプレイヤーにだけ使われます(1でバニラと同じ)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(1f, 10f)));
        // The multiplier is on the average number of eruptions, so individual runs can differ. 1
        // matches vanilla.
        CalderaEruptionMultiplier = Settings.Create(
            "Caldera", "EruptionMultiplier", 2f,
            new ConfigDescription(
                "カルデラの噴火(岩から一時的に火が噴き出す現象)の回数の倍率(平均)。1でバニラと同じ。ホストの設定が使われます。",
                new AcceptableValueRange<float>(1f, 10f)));
        // Uncapped, the multiplier is the number of lit flares plus one, so five flares give 6×.
        // When capped, the same five flares give 4×.
        PeakFlareMultiplierCapped = Settings.Create(
            "Peak", "FlareMultiplierCapped", false,
            "PEAKの眠気が発炎筒の本数で速くなる倍率に、上限(4倍)を付けるか。OFFなら点いている本数+1倍まで上がり続けます。各自の設定が使われます。");
        // The sink rate is a distance per second, independent of rock size or how many people
        // stand on it. At the default 0.5, a rock 3 m tall sinks fully after about 6 s of
        // occupancy; 0 stops sinking.
        CalderaRockSinkPerSecond = Settings.Create(
            "Caldera", "RockSinkPerSecond", 0.5f,
            new ConfigDescription(
                "カルデラの岩は、誰かが乗っている間この速さ(m/秒)で滑らかに沈みます(人数は関係なし、岩ごと)。割合ではなく距離なので背の高い岩ほど長く持ち、乗り続けると最後は岩全体が地面に沈みます。0で沈みません。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0f, 10f)));
        // Standing on ground or rock without moving CondorStillDistance for this long triggers an
        // abduction. The destination is chosen with equal chance among the nests and the previous
        // biome's last campfire.
        CondorStillSeconds = Settings.Create(
            "Caldera", nameof(CondorStillSeconds), 3f,
            new ConfigDescription(
                "カルデラで地面・岩に立ったまま、この秒数のあいだCondorStillDistance以上動かないとコンドルに連れ去られ、コンドルの巣か前のバイオームの最後のキャンプファイヤーのどれか(等確率)へ連れて行かれます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.5f, 60f)));
        // Every player must use the same value, or the condor motion differs between clients.
        CondorSpeedMultiplier = Settings.Create(
            "Caldera", nameof(CondorSpeedMultiplier), 3f,
            new ConfigDescription(
                "コンドルの飛ぶ速さ(周回と急降下)の倍率。動きを揃えるため全員同じ値にしてください。",
                new AcceptableValueRange<float>(0.1f, 5f)));
        // Moving at least this far resets the stillness timer.
        CondorStillDistance = Settings.Create(
            "Caldera", nameof(CondorStillDistance), 5f,
            new ConfigDescription(
                "「動いていない」とみなす移動距離(m)。この距離以上動くと数え直しです。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.5f, 50f)));
        // The upper bound of 4.5 keeps the transfer inside the 5 s before the condor lets go on
        // its own. 0 moves the player immediately.
        CondorCarrySeconds = Settings.Create(
            "Caldera", nameof(CondorCarrySeconds), 2.5f,
            new ConfigDescription(
                "コンドルに掴まれてから、連れて行かれる先(巣かキャンプファイヤー)へ移されるまでの秒数(コンドル自体は5秒で放すので、それより短く)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0f, 4.5f)));
        // Each player uses their own value for the abduction exemption near campfires.
        CondorCampfireSafeRadius = Settings.Create(
            "Caldera", nameof(CondorCampfireSafeRadius), 20f,
            new ConfigDescription(
                "キャンプファイヤーからこの距離(m)以内では連れ去られません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0f, 100f)));
        // Only time standing on Gloom rocks or trees counts. Gloom ground, suitcases, objects from
        // the previous biome and climbing do not.
        GloomFrogRockSeconds = Settings.Create(
            "Gloom", "FrogRockSeconds", 3f,
            new ConfigDescription(
                "Gloomの岩や木の上(Gloomの地面・スーツケース等・前のバイオームの物は除く、登り中は数えない)にこの秒数立っていると、近くの地面にカエルが出て、その人の高さまで跳び上がって舌で地面の方へ引き寄せます。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 60f)));
        // Frogs appear only on ground lower than the target player, within this radius. The host's
        // value is used.
        GloomFrogPopRadius = Settings.Create(
            "Gloom", "FrogPopRadius", 15f,
            new ConfigDescription(
                "カエルが出る地面を探す半径(m、その人より低い地面)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(4f, 100f)));
        GloomFrogLifetime = Settings.Create(
            "Gloom", "FrogLifetime", 10f,
            new ConfigDescription(
                "出てきたカエルが消えるまでの秒数。ホストの設定が使われます。",
                new AcceptableValueRange<float>(2f, 120f)));
        // Weight grows toward its maximum over this time spent in the Gloom fog. Lit lanterns and
        // candles count as being outside the fog.
        GloomHeavySeconds = Settings.Create(
            "Gloom", "HeavySeconds", 60f,
            new ConfigDescription(
                "Gloomの霧の中に何秒いると重さが最大になるか。重いほど重力が強く(ジャンプ・バックフリップ・フックの弧が低く)、移動とよじ登りが遅くなります。灯ったランタン・ロウソクの近くは霧の外扱いです。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 600f)));
        // Recovery runs from maximum weight, so with the defaults it takes 30 s against 60 s to
        // build up; weight falls twice as fast as it rises.
        GloomRecoverSeconds = Settings.Create(
            "Gloom", "RecoverSeconds", 30f,
            new ConfigDescription(
                "霧の外で、最大の重さから元に戻るまでの秒数。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 600f)));
        // The extra gravity lowers jumps, backflips and hook arcs together.
        GloomMaxGravityMultiplier = Settings.Create(
            "Gloom", "MaxGravityMultiplier", 4f,
            new ConfigDescription(
                "重さ最大のときの重力の倍率。各自の設定が使われます。",
                new AcceptableValueRange<float>(1f, 5f)));
        // Lowers both walking speed and climbing speed on walls, ropes and vines. The minimum of
        // 0.1 prevents a complete stop.
        GloomMinSpeedMultiplier = Settings.Create(
            "Gloom", "MinSpeedMultiplier", 0.3f,
            new ConfigDescription(
                "重さ最大のときの移動速度・よじ登り速度(壁・ロープ・ツタ)の倍率。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 1f)));
        // Interactable objects within this distance of the spawn point mark the start area, and
        // ground touching that area stays vanilla.
        NadirStartSearchRadius = Settings.Create(
            "Nadir", "StartSearchRadius", 40f,
            new ConfigDescription(
                "Nadirのスポーン地点からこの距離(m)以内にあるスーツケースなどの操作できる物までをスタート地点とみなし、そこに掛かる地面・岩はバニラのまま残します。見た目を揃えるため全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 200f)));
        // Pads the start area by this many metres around the spawn point and the objects found.
        NadirSafeMargin = Settings.Create(
            "Nadir", "StartSafeMargin", 5f,
            new ConfigDescription(
                "Nadirのスタート地点の範囲を、スポーン地点と操作できる物からさらに何m広げるか。全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 100f)));
        // Ground and rock within this radius of the goal gate keep vanilla behaviour and looks.
        NadirGoalSafeRadius = Settings.Create(
            "Nadir", "GoalSafeRadius", 15f,
            new ConfigDescription(
                "Nadirのゴールの門からこの距離(m)以内に掛かる地面・岩はバニラのまま残します。全員同じ値にしてください。",
                new AcceptableValueRange<float>(0f, 200f)));
        // Input System keys are stored in the config by enum name.
        ProbeKey = Settings.Create(
            "Debug", nameof(ProbeKey), Key.H,
            "押すと画面中央に見えているメッシュの情報をログに出す調査用キー。");
        ShowQuicksandMeter = Settings.Create(
            "Debug", nameof(ShowQuicksandMeter), false,
            "(デバッグ用) Mesaの流砂のメーター(0〜20)を画面左上に数字で表示するか。メーターが0より大きいときだけ表示されます。");
        // Tallies poison, spores and cold by where they came from, and writes the totals to the
        // log every 3 seconds.
        LogStatusSources = Settings.Create(
            "Debug", nameof(LogStatusSources), false,
            "(デバッグ用) 自分に付いた毒・胞子・coldを、どこから付いたか(このmodの岩・地面/バニラの岩/胞子の雲など)ごとに集計して3秒ごとにログに出すか。");
        // Writes CSV files under BepInEx/DontTouchTheGround_SoundDump/, which helps find names for
        // the quicksand sound settings.
        SoundDumpKey = Settings.Create(
            "Debug", nameof(SoundDumpKey), Key.F10,
            "(デバッグ用) 押すと、今読み込まれている音(SFX_Instance・AudioSource・AudioClip)と、それを使っているオブジェクトの一覧を BepInEx/DontTouchTheGround_SoundDump/ にCSVで書き出します。");
        // Shrink speed does not grow with the number of players touching the rock. The host's
        // value is used.
        MesaCrumbleTouchSpeed = Settings.Create(
            "Mesa", "CrumbleTouchSpeed", 0.1f,
            new ConfigDescription(
                "Mesaの崩れる砂岩が、誰かが触れて(立って)いる間に縮む速さ(大きさが1秒にこれだけ0に近づく。人数が増えても速くならない)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0f, 2f)));
        MesaCrumbleClimbSpeed = Settings.Create(
            "Mesa", "CrumbleClimbSpeed", 0.1f,
            new ConfigDescription(
                "Mesaの崩れる砂岩が、誰かが登っている間に縮む速さ(バニラのSandStoneClimbは0.1)。ホストの設定が使われます。",
                new AcceptableValueRange<float>(0f, 2f)));
        // The first relief happens at the moment of grabbing, and then once per interval. With the
        // defaults, 5 stages come off immediately and 5 more every second, and the meter does not
        // rise while held.
        MesaQuicksandHelpRepeatSeconds = Settings.Create(
            "Mesa", "QuicksandHelpRepeatSeconds", 1f,
            new ConfigDescription(
                "流砂の中でほかの人の手に掴まれ続けている間、この秒数ごとにQuicksandPullReliefだけメーターが減ります(掴まれた瞬間に1回目)。掴まれている間はメーターが増えません。各自の設定が使われます。",
                new AcceptableValueRange<float>(0.1f, 10f)));
        // One radius drives ignition, morale boost, healing, hunger pause, fog stop and fire
        // burnout, replacing the vanilla ~19 m. All players must match.
        CampfireRangeMeters = Settings.Create(
            "Campfire", "RangeMeters", 30f,
            new ConfigDescription(
                "Don't Touch The Groundのランでの、キャンプファイヤーの範囲(m、バニラは約19m)。点火に全員が必要な距離、点火時の士気ブースト・回復、近くにいる間の空腹停止、全員が範囲内なら霧が止まる・火が燃え尽きない、の判定がすべてこの範囲になります。全員同じ値にしてください。",
                new AcceptableValueRange<float>(1f, 200f)));
        // Measured down from the beach spawn point, or from the Nadir spawn if that one is lower.
        GroundlessAbyssDepth = Settings.Create(
            "Groundless", "AbyssDepth", 100f,
            new ConfigDescription(
                "GROUNDLESSの奈落の底(触れると石化して死ぬ高さ): 浜辺のスポーン地点(Nadirではそのスポーン地点の方が低ければそちら)からこの距離(m)下。",
                new AcceptableValueRange<float>(5f, 2000f)));
        // Set above the lava's highest point of 785, so rocks whose tops sit in or just above the
        // lava band are removed. Applied from the next run.
        GroundlessLavaRockTop = Settings.Create(
            "Groundless", "LavaRockTop", 790f,
            "GROUNDLESSでカルデラの岩のうち、上面がこの高さY以下の物(マグマの中で赤く見える岩=赤い床)を消します(マグマはY=779〜785で上下)。次のランから。");
        // PathStartX, Y and Z are offsets from the Caldera campfire, not world coordinates, and
        // they have no declared range.
        GroundlessPathStartX = Settings.Create(
            "Groundless", "PathStartX", -0.85f,
            "GROUNDLESSのカルデラの浮き岩の道の始点(神殿の後ろの橋の先): カルデラのキャンプファイヤーからのX方向の位置(m)。");
        GroundlessPathStartY = Settings.Create(
            "Groundless", "PathStartY", -35.7f,
            "その始点の、キャンプファイヤーからの高さ(m)。");
        GroundlessPathStartZ = Settings.Create(
            "Groundless", "PathStartZ", -148.6f,
            "その始点の、キャンプファイヤーからのZ方向の位置(m)。");
        // Has no range check. The default is large enough to carry the lava to below the campfire,
        // and the extension rises and falls with the original lava.
        GroundlessLavaEndZ = Settings.Create(
            "Groundless", "LavaEndZ", 2000f,
            "GROUNDLESSでカルデラのマグマの湖をこのZまで延長します(キャンプファイヤーの下まで。元のマグマと一緒に上下します)。次のランから。");
        // At the default 15 m, a 150 m gap holds about ten floating steps. The minimum of 3 m
        // keeps steps from overlapping too much.
        GroundlessStepSpacing = Settings.Create(
            "Groundless", "StepSpacing", 15f,
            new ConfigDescription(
                "GROUNDLESSでカルデラの神殿からキャンプファイヤーまで浮かべる岩の間隔(m、フックで渡れる距離に)。次のランから。",
                new AcceptableValueRange<float>(3f, 60f)));
        GroundlessStepRockSize = Settings.Create(
            "Groundless", "StepRockSize", 4f,
            new ConfigDescription(
                "その浮き岩の幅(m)。",
                new AcceptableValueRange<float>(1f, 30f)));
        GroundlessCampfireRockSize = Settings.Create(
            "Groundless", "CampfireRockSize", 12f,
            new ConfigDescription(
                "カルデラのキャンプファイヤーの下に置く、パーティ全員が乗れる岩の幅(m)。",
                new AcceptableValueRange<float>(2f, 60f)));
        GroundlessCampfireRingRadius = Settings.Create(
            "Groundless", "CampfireRingRadius", 12f,
            new ConfigDescription(
                "キャンプファイヤーのまわりに置く6つの岩の、キャンプファイヤーからの距離(m)。",
                new AcceptableValueRange<float>(2f, 30f)));
        // Off by default. While it is off, GroundlessEnabled is never bound and stays null.
        GroundlessAvailable = Settings.Create(
            "Groundless", "Available", false,
            "(開発中) GROUNDLESSモードを使えるようにするか。OFFならカスタムラン画面にチェックボックスが出ず、常にOFFです(配布版はOFF)。");
        // Binds the Groundless state only if it is available at startup.
        if (GroundlessAvailable.Value) BindGroundlessState();
        // Turning Available on during play binds the state then. Turning it off afterwards leaves
        // the existing entry and its handlers in place.
        GroundlessAvailable.SettingChanged += (_, _) =>
        {
            if (GroundlessAvailable.Value) BindGroundlessState();
        };

        // Every setting takes its saved value and is saved from now on; a saved value that differs
        // from the default raises its SettingChanged, so the handlers above see it.
        Settings.Bind(Config);
        // The probe and sound-dump keys work; a key set to None switches its tool off.
        DebugToolsActive = true;

        // The three hazard types are registered after every setting exists and before PatchGate is
        // initialised.
        MesaCrumble.Register();
        AlpineShaky.Register();
        CalderaSinkingRocks.Register();

        // Called last in Awake, with the same GUID as Id taken from the plugin metadata.
        PatchGate.Init(Info.Metadata.GUID);
        Log.LogInfo($"Plugin {Name} is loaded!");
    }

    /// <summary>
    /// Unity may call OnGUI several times per frame for layout and repaint events, so DrawDebug
    /// runs once for each of those events.
    /// </summary>
    private void OnGUI()
    {
        MesaQuicksand.DrawDebug();
    }

    /// <summary>
    /// GroundlessAvailableがONになったときに1回だけエントリを作る。
    /// </summary>
    private void BindGroundlessState()
    {
        // The null check makes repeated calls harmless. Switching Available off and on again
        // neither binds a second entry nor adds duplicate handlers.
        if (GroundlessEnabled != null) return;
        GroundlessEnabled = Config.Bind(
            "State",
            "GroundlessEnabled",
            false,
            "カスタムラン画面のGROUNDLESSのON/OFF(チェックボックスと連動して自動で保存されます)。DON'T TOUCH THE GROUNDと両方ONならGROUNDLESSが優先されます。");
        // Same order as the challenge flag: ModState gets the saved value before either handler is
        // attached, so loading it sends nothing over the network.
        ModState.SetGroundless(GroundlessEnabled.Value);
        // Writing back only raises SettingChanged when the value differs, and that event then
        // forwards it as RequestSetGroundless.
        ModState.GroundlessChanged += enabled => GroundlessEnabled.Value = enabled;
        GroundlessEnabled.SettingChanged += (_, _) =>
            DontTouchTheGroundNetwork.RequestSetGroundless(GroundlessEnabled.Value);
    }

    /// <summary>
    /// Runs on Unity's fixed physics timestep, which can happen zero, one or several times in a
    /// rendered frame.
    /// </summary>
    private void FixedUpdate()
    {
        // MesaQuicksand, SporeLake and GloomGravity are stepped both here and in Update.
        MesaQuicksand.FixedTick();
        SporeLake.FixedTick();
        GloomGravity.FixedTick();
        TropicsRain.FixedTick();
    }

    /// <summary>
    /// Every subsystem's Tick runs once per frame in this listed order. PatchGate, state sync,
    /// campfire range, Groundless, world sync and run parameters come before the per-biome hazard
    /// ticks, so those hazard ticks run after them in the same frame.
    /// </summary>
    private void Update()
    {
        // Runs first in each frame, before any other subsystem ticks.
        PatchGate.Tick();
        ModStateSync.Tick();
        CampfireRange.Tick();
        Groundless.Tick();
        WorldSync.Tick();
        MesaCrumble.Tick();
        RunParams.Tick();
        HazardGround.Tick();
        RenderProbe.Tick();
        SoundDump.Tick();
        RescueHookRestrictionState.Tick();
        CalderaLava.Tick();
        MesaQuicksand.Tick();
        KilnLava.Tick();
        SporeLake.Tick();
        CitadelDrowsy.Tick();
        NadirVines.Tick();
        RootsZombieWarp.Tick();
        RootsInfection.Tick();
        GloomGravity.Tick();
        GloomFrogs.Tick();
        CalderaCondors.Tick();
        CalderaSinkingRocks.Tick();
        CalderaEruptions.Tick();
        AlpineShaky.Tick();
        AlpineSlip.Tick();
        AlpineWeather.Tick();
    }
}
