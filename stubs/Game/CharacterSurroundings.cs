// Stand-in for the game's surfaces, queries, camera and sounds around characters (global
// namespace): CollisionModifier, ClimbModifierSurface, HelperFunctions, MainCamera,
// GamefeelHandler and the SFX types.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A surface that affects characters touching it: each touch calls Collide, which (every cooldown
/// seconds per character) adds damage to statusType, or damage percent of petrification.
/// </summary>
public partial class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public bool applyPetrify;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Hot;
    /// <summary>Status added per touch (percent of petrification when applyPetrify).</summary>
    public float damage = 0.025f;
    /// <summary>Seconds between two applications to the same character.</summary>
    public float cooldown = 0.75f;
    /// <summary>Speed pushed into the character away from the surface per touch.</summary>
    public float knockback;
    public bool standable = true;

    /// <summary>Told of every touch: the character, this modifier, the contact and the damage.</summary>
    public Action<Character, CollisionModifier, ContactPoint, float> onCollide;

    private readonly Dictionary<Character, float> lastApplied = new Dictionary<Character, float>();

    public bool CanStand(Character character)
    {
        return standable;
    }

    /// <summary>
    /// A character's part touches this surface (called from the part's side, so the contact normal
    /// points from the surface toward the character).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Character character, ContactPoint contactPoint)
    {
        onCollide?.Invoke(character, this, contactPoint, damage);
        if (!applyEffects || character == null)
        {
            return;
        }
        if (lastApplied.TryGetValue(character, out float last) && Time.time < last + cooldown)
        {
            return;
        }
        lastApplied[character] = Time.time;
        if (applyPetrify)
        {
            character.refs.afflictions.AddPetrify(Mathf.RoundToInt(damage));
        }
        else if (damage > 0f)
        {
            character.refs.afflictions.AddStatus(statusType, damage);
        }
        if (knockback > 0f)
        {
            foreach (Bodypart part in character.refs.ragdoll.partList)
            {
                part.Rig.AddForce(contactPoint.normal * knockback, ForceMode.VelocityChange);
            }
        }
    }
}

/// <summary>
/// The character side of touching: a ragdoll part that touches a collider with a CollisionModifier
/// finds its Character and calls Collide with the contact seen from the part; a part lying on
/// something under it (not its own body) and not moving up tells the movement the body rests.
/// </summary>
public partial class Bodypart
{
    private void OnCollisionEnter(Collision collision)
    {
        Touch(collision);
    }

    private void OnCollisionStay(Collision collision)
    {
        Touch(collision);
    }

    private void Touch(Collision collision)
    {
        if (collision.collider != null && collision.contactCount > 0 && collision.GetContact(0).normal.y > 0f
            && Rig.linearVelocity.y <= 0f && collision.collider.GetComponentInParent<Character>() != character)
        {
            character.refs.movement.bodyResting = true;
        }
        if (collision.collider == null || collision.contactCount == 0
            || !collision.collider.TryGetComponent(out CollisionModifier modifier)
            || !CharacterRagdoll.TryGetCharacterFromCollider(collision.GetContact(0).thisCollider, out Character touching))
        {
            return;
        }
        modifier.Collide(touching, collision.GetContact(0));
    }
}

/// <summary>A climbable surface that affects climbers: each climbing step calls OnClimb.</summary>
public partial class ClimbModifierSurface : MonoBehaviour
{
    public bool applyPetrify;
    /// <summary>Percent of petrification per application while applyPetrify.</summary>
    public int petrifyAmount = 2;
    public float cooldown = 0.75f;

    /// <summary>Told of every climbing step on this surface.</summary>
    public Action<Character> onClimbAction;

    private float lastApplied = -1000f;

    public void OnClimb(Character character)
    {
        onClimbAction?.Invoke(character);
        if (applyPetrify && Time.time >= lastApplied + cooldown)
        {
            lastApplied = Time.time;
            character.refs.afflictions.AddPetrify(petrifyAmount);
        }
    }
}

public static partial class HelperFunctions
{
    public enum LayerType
    {
        TerrainMap,
        AllPhysical,
        Climbable,
    }

    /// <summary>The Terrain and Map layers.</summary>
    public static int terrainMapMask => LayerMask.GetMask("Terrain", "Map");

    public static int GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.TerrainMap:
                return terrainMapMask;
            default:
                return LayerMask.GetMask("Terrain", "Map", "Default", "Character");
        }
    }

    /// <summary>The nearest hit on the layers of layerType from from to to (a sphere cast when radius is above 0), or default.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 direction = to - from;
        float distance = direction.magnitude;
        RaycastHit hit;
        bool found = radius > 0f
            ? Physics.SphereCast(from, radius, direction, out hit, distance, GetMask(layerType), triggerInteraction)
            : Physics.Raycast(from, direction, out hit, distance, GetMask(layerType), triggerInteraction);
        return found ? hit : default;
    }

    /// <summary>Whether a living character's centre lies between the two z values (either order).</summary>
    public static bool AnyPlayerInZRange(float zA, float zB)
    {
        float min = Mathf.Min(zA, zB);
        float max = Mathf.Max(zA, zB);
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && !character.data.dead && character.Center.z >= min && character.Center.z <= max)
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// The player's camera; Awake makes it the instance. It stays at the local character's head
/// (LateUpdate); where it looks is the host's to set.
/// </summary>
public partial class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        Character local = Character.localCharacter;
        Rigidbody head = local != null ? local.GetBodypartRig(BodypartType.Head) : null;
        if (head != null)
        {
            transform.position = head.position;
        }
    }
}

/// <summary>Camera shakes: AddPerlinShake records each one's amount (no screen shakes here).</summary>
public partial class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;

    public struct Shake
    {
        public float amount;
    }

    public List<Shake> shakes = new List<Shake>();

    private void Awake()
    {
        instance = this;
    }

    public void AddPerlinShake(float amount, float duration, float scale)
    {
        shakes.Add(new Shake { amount = amount });
    }
}

/// <summary>How a sound plays.</summary>
[Serializable]
public partial class SFX_Settings
{
    public float volume = 1f;
    public float pitch = 1f;
    public float spatialBlend = 1f;
    public float range = 40f;
    /// <summary>Least seconds between two plays of the same sound.</summary>
    public float cooldown = 0.1f;
}

/// <summary>A sound: its clips and settings, and when it last played.</summary>
public partial class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = Array.Empty<AudioClip>();
    public SFX_Settings settings = new SFX_Settings();
    public float lastTimePlayed = -1000f;

    /// <summary>Plays the sound at position through SFX_Player.</summary>
    public void Play(Vector3 position)
    {
        if (SFX_Player.instance != null)
        {
            SFX_Player.instance.PlaySFX(this, position);
        }
    }
}

/// <summary>Plays sounds; nothing reaches a speaker, each play is recorded in played.</summary>
public partial class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    public struct PlayedSFX
    {
        public SFX_Instance sfx;
        public Vector3 position;
        public float volume;
    }

    public List<PlayedSFX> played = new List<PlayedSFX>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Plays sfx at position (or at followTransform) unless it played less than its cooldown ago.
    /// Returns whether it played.
    /// </summary>
    public bool PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform = null, SFX_Settings overrideSettings = null,
        float volumeMultiplier = 1f, bool loop = false)
    {
        if (sfx == null)
        {
            return false;
        }
        SFX_Settings settings = overrideSettings ?? sfx.settings ?? new SFX_Settings();
        if (Time.time < sfx.lastTimePlayed + settings.cooldown)
        {
            return false;
        }
        sfx.lastTimePlayed = Time.time;
        played.Add(new PlayedSFX
        {
            sfx = sfx,
            position = followTransform != null ? followTransform.position : position,
            volume = settings.volume * volumeMultiplier,
        });
        return true;
    }
}

/// <summary>
/// A part that plays its sounds on Start and/or OnEnable, as its flags say; the plug-in's sound
/// dump only lists its sounds and flags, so nothing here plays them.
/// </summary>
public partial class SFX_PlayOneShot : MonoBehaviour
{
    public SFX_Instance[] sfxs = Array.Empty<SFX_Instance>();
    public bool playOnStart;
    public bool playOnEnable;
}
