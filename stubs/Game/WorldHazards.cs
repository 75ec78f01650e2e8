// Stand-in for the game's world hazards and weather (global namespace): rising lava, condors, eruptions, frogs, zombies, wind, tornadoes, gloom, day and night.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Lava (or the Citadel's fog) that waits, then rises from startHeight to endHeight over
/// travelTime seconds. The master decides the start and syncs it with RPC_SyncLava.
/// </summary>
public partial class LavaRising : MonoBehaviourPun
{
    public enum RisingFieldType
    {
        Water,
        Citadel,
    }

    public static List<LavaRising> ALL_LAVA = new List<LavaRising>();

    public Segment requiredSegment = Segment.TheKiln;
    public RisingFieldType risingFieldType;
    public float initialWaitTime = 30f;
    public float secondsWaitedToStart;
    public float travelTime = 300f;
    public float timeTraveled;
    public float startHeight;
    public float endHeight = 100f;
    public bool started;
    public bool ended;

    private void Awake()
    {
        ALL_LAVA.Add(this);
    }

    private void OnDestroy()
    {
        ALL_LAVA.Remove(this);
    }

    /// <summary>
    /// Waited long enough, and the players are on the lava's segment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadyToStart()
    {
        MapHandler map = MapHandler.Instance;
        return secondsWaitedToStart >= initialWaitTime && map != null && map.GetCurrentSegment() == requiredSegment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!started)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            secondsWaitedToStart += Time.deltaTime;
            if (!ReadyToStart())
            {
                return;
            }
            started = true;
            photonView.RPC("RPC_SyncLava", RpcTarget.Others, started, ended, timeTraveled, secondsWaitedToStart);
        }
        if (ended)
        {
            return;
        }
        timeTraveled += Time.deltaTime;
        float t = travelTime > 0f ? Mathf.Clamp01(timeTraveled / travelTime) : 1f;
        Vector3 position = transform.position;
        position.y = Mathf.Lerp(startHeight, endHeight, t);
        transform.position = position;
        ended = t >= 1f;
    }

    [PunRPC]
    public void RPC_SyncLava(bool started, bool ended, float timeTraveled, float secondsWaitedToStart)
    {
        this.started = started;
        this.ended = ended;
        this.timeTraveled = timeTraveled;
        this.secondsWaitedToStart = secondsWaitedToStart;
    }
}

/// <summary>
/// A condor that circles its nest, dives at a player, carries them off and lets go.
/// </summary>
public partial class Condor : MonoBehaviour
{
    public enum CondorActionType
    {
        CarryChar,
        Dive,
        Release,
    }

    public enum CondorState
    {
        None,
        Diving,
        FlyingCarrying,
    }

    public GameObject carryTrigger;
    public GameObject nest;
    public float loopDuration = 20f;
    public float swoopTime = 3f;
    public float scanCharacterSuccessDistance = 30f;
    public CondorState _state;
    public Character _targetChar;

    /// <summary>Where the current dive started, where the target was grabbed, and how long ago that was.</summary>
    private Vector3 diveFrom;
    private Vector3 grabbedAt;
    private float stateTime;

    public PhotonView view => GetComponent<PhotonView>();

    /// <summary>
    /// A diving condor swoops onto its target over swoopTime, and there the master has it carry the
    /// target off (CarryChar to all); a carrying condor climbs back to where it dove from over
    /// swoopTime, the character hanging below its carry trigger.
    /// </summary>
    private void Update()
    {
        stateTime += Time.deltaTime;
        float t = swoopTime > 0f ? Mathf.Clamp01(stateTime / swoopTime) : 1f;
        if (_state == CondorState.Diving)
        {
            if (_targetChar == null || _targetChar.data.dead)
            {
                _targetChar = null;
                _state = CondorState.None;
                return;
            }
            transform.position = Vector3.Lerp(diveFrom, _targetChar.Center, t);
            if (t >= 1f && PhotonNetwork.IsMasterClient)
            {
                view.RPC("RPCA_CondorAction", RpcTarget.All, _targetChar.photonView, CondorActionType.CarryChar);
            }
        }
        else if (_state == CondorState.FlyingCarrying && _targetChar != null)
        {
            transform.position = Vector3.Lerp(grabbedAt, diveFrom, t);
            Transform claws = carryTrigger != null ? carryTrigger.transform : transform;
            StandIn.Characters.Place(_targetChar, claws.position + Vector3.down * StandIn.Characters.HeadHeight);
        }
    }

    [PunRPC]
    public void RPCA_CondorAction(PhotonView characterView, CondorActionType action)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        switch (action)
        {
            case CondorActionType.CarryChar:
                if (character != null)
                {
                    Carry(character);
                }
                break;
            case CondorActionType.Dive:
                _targetChar = character;
                _state = CondorState.Diving;
                diveFrom = transform.position;
                stateTime = 0f;
                break;
            case CondorActionType.Release:
                if (_targetChar != null && _targetChar.data.carrierCondor == this)
                {
                    _targetChar.data.carrierCondor = null;
                }
                _targetChar = null;
                _state = CondorState.None;
                break;
        }
    }

    /// <summary>
    /// Picks the character up: it becomes the target and rides with this condor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Carry(Character character)
    {
        if (_state != CondorState.Diving)
        {
            diveFrom = transform.position;
        }
        grabbedAt = transform.position;
        stateTime = 0f;
        _targetChar = character;
        _state = CondorState.FlyingCarrying;
        character.data.carrierCondor = this;
    }
}

/// <summary>
/// Spawns volcanic eruptions where the master tells it to.
/// </summary>
public partial class EruptionSpawner : MonoBehaviourPun
{
    /// <summary>
    /// Where eruptions were spawned, oldest first.
    /// </summary>
    public List<Vector3> eruptions = new List<Vector3>();

    [PunRPC]
    public void RPCA_SpawnEruption(Vector3 position)
    {
        eruptions.Add(position);
    }
}

/// <summary>
/// The frog item's tongue: licks a player.
/// </summary>
public partial class FrogTongue : MonoBehaviourPun
{
    public enum FrogActionType
    {
        Lick,
    }

    public float waterCheckDistance = 2f;

    /// <summary>
    /// The characters licked so far, oldest first.
    /// </summary>
    public List<Character> licked = new List<Character>();

    [PunRPC]
    public void RPCA_FrogAction(PhotonView targetView, FrogActionType action, Vector3 direction)
    {
        Character target = targetView != null ? targetView.GetComponent<Character>() : null;
        if (action == FrogActionType.Lick && target != null)
        {
            licked.Add(target);
        }
    }

    /// <summary>
    /// The water surface just below the frog, if any.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private WaterZone WaterRaycast()
    {
        if (!Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, waterCheckDistance,
                1 << LayerMask.NameToLayer("Water"), QueryTriggerInteraction.Collide))
        {
            return null;
        }
        return hit.collider.GetComponentInParent<WaterZone>();
    }
}

/// <summary>
/// A mushroom zombie: a Character driven by a small state machine that chases a target.
/// </summary>
public partial class MushroomZombie : MonoBehaviourPun
{
    public enum State
    {
        Idle,
        Detect,
        Chasing,
        Dead,
    }

    public Character character;
    public State currentState;
    public Character currentTarget;

    /// <summary>Chases target (Idle when null). The stand-in zombie never forgets it, so forgetAfter changes nothing.</summary>
    public void SetCurrentTarget(Character target, float forgetAfter)
    {
        currentTarget = target;
        currentState = target != null ? State.Chasing : State.Idle;
    }
}

/// <summary>
/// A box of cold wind (or rain, in the Tropics) around the object, of size zoneSize.
/// </summary>
public partial class WindChillZone : MonoBehaviour
{
    public Vector3 zoneSize = new Vector3(50f, 50f, 50f);
    public bool windActive;
    public bool localCharacterInsideBounds;
    public float windPlayerFactor = 1f;
    public float hasBeenActiveFor;
    public float ragdolledWindForceMult = 1f;

    private void Update()
    {
        hasBeenActiveFor = windActive ? hasBeenActiveFor + Time.deltaTime : 0f;
        Character local = Character.localCharacter;
        localCharacterInsideBounds = local != null && new Bounds(transform.position, zoneSize).Contains(local.Center);
    }
}

/// <summary>
/// A tornado: each physics step it catches the living characters within catchRadius of its axis
/// (CatchCharacter), lifts those it holds liftSpeed upward and lets go of those beyond the radius.
/// </summary>
public partial class Tornado : MonoBehaviour
{
    public float catchRadius = 4f;
    public float liftSpeed = 2f;
    public List<Character> caughtCharacters = new List<Character>();

    private void FixedUpdate()
    {
        foreach (Character character in Character.AllCharacters.ToArray())
        {
            Vector3 offset = character.Center - transform.position;
            offset.y = 0f;
            bool inside = !character.data.dead && offset.magnitude <= catchRadius;
            if (inside && !caughtCharacters.Contains(character))
            {
                CatchCharacter(character);
            }
            else if (!inside)
            {
                caughtCharacters.Remove(character);
            }
        }
        foreach (Character character in caughtCharacters)
        {
            StandIn.Characters.Place(character, StandIn.Characters.Feet(character) + Vector3.up * (liftSpeed * Time.fixedDeltaTime));
        }
    }

    /// <summary>Takes hold of the character: it leaves the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CatchCharacter(Character character)
    {
        caughtCharacters.Add(character);
        character.data.isGrounded = false;
    }
}

/// <summary>
/// The look of a storm zone.
/// </summary>
public partial class StormVisual : MonoBehaviour
{
    public enum StormType
    {
        Snowstorm,
        Phantom,
    }

    public StormType stormType;
}

/// <summary>
/// The Roots' wind: while it blows, each fixed step pushes the local character inside its zone (a
/// box of zoneSize around the object) along windDirection with windForce.
/// </summary>
public partial class RootsWind : MonoBehaviour
{
    [Serializable]
    public partial class Zone
    {
        public float windForce = 10f;
        public float forceRadius = 20f;
        public Vector3 windDirection = Vector3.forward;
        public Vector3 zoneSize = new Vector3(100f, 100f, 100f);
        public bool windActive = true;
    }

    public static RootsWind instance;

    public Zone windZone = new Zone();

    private void Awake()
    {
        instance = this;
    }

    private void FixedUpdate()
    {
        Character local = Character.localCharacter;
        if (windZone.windActive && local != null && new Bounds(transform.position, windZone.zoneSize).Contains(local.Center))
        {
            AddWindForceToCharacter(local, windZone.windDirection.normalized * windZone.windForce);
        }
    }

    /// <summary>Pushes every part of the character with the force for this step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWindForceToCharacter(Character character, Vector3 force)
    {
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            part.Rig.AddForce(force, ForceMode.Force);
        }
    }
}

/// <summary>
/// A sphere of gloom, radius fieldRadius around the object.
/// </summary>
public partial class StatusFieldGloom : MonoBehaviour
{
    public float fieldRadius = 10f;

    public bool CharacterInField(Character character)
    {
        return character != null && Vector3.Distance(transform.position, character.Center) <= fieldRadius;
    }
}

/// <summary>
/// The time of day and the sky's shader values.
/// </summary>
public partial class DayNightManager : MonoBehaviour
{
    public enum ShaderParams
    {
        HeightFogAmount,
        GloomSoften,
        DeepFogColor,
        Gloom_Scale,
    }

    public static DayNightManager instance;

    public float timeOfDayNormalized = 0.5f;
    public float snowstormWindFactor;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>
/// One segment's sky settings: shader values by time of day.
/// </summary>
public partial class DayNightProfile : ScriptableObject
{
    public ShaderParameters[] globalShaderFloats = Array.Empty<ShaderParameters>();
    public ShaderParameters[] globalStaticShaderFloats = Array.Empty<ShaderParameters>();
    public AnimatedShaderParameters[] animatedGlobalShaderFloats = Array.Empty<AnimatedShaderParameters>();
    public ShaderParametersColors[] globalStaticShaderColors = Array.Empty<ShaderParametersColors>();
}

[Serializable]
public partial class ShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public float paramValue;
}

[Serializable]
public partial class AnimatedShaderParameters
{
    public DayNightManager.ShaderParams parameter;

    /// <summary>
    /// The value over the day (time 0..1).
    /// </summary>
    public AnimationCurve paramValue;
}

[Serializable]
public partial class ShaderParametersColors
{
    public DayNightManager.ShaderParams parameter;
    public Color paramValue;
}

/// <summary>
/// The run's difficulty values.
/// </summary>
public static partial class Ascents
{
    /// <summary>
    /// Cold added per second at night.
    /// </summary>
    public static float nightColdRate = 0.01f;
}
