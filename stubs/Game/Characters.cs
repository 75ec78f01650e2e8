// Stand-in for the game's characters (global namespace): Character with its data, refs, input and
// ragdoll parts, the helpers that find characters, and the host's StandIn.Characters.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// A player's body: a GameObject with ragdoll parts, CharacterData, refs and a PhotonView.
/// The game is not simulated: the host sets position and state; the methods do what their names say.
/// </summary>
public partial class Character : MonoBehaviour
{
    /// <summary>The character this client plays, or null.</summary>
    public static Character localCharacter;

    /// <summary>Every live character, in the order they were made.</summary>
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();

    /// <summary>The player's inventory object.</summary>
    public CharacterPlayer player;

    public string characterName = "Scout";
    public bool warping;
    public bool isBot;
    public bool isZombie;

    /// <summary>How long StartPassedOutOnTheBeach keeps the character down, in seconds.</summary>
    public float beachPassOutSeconds = 3f;

    /// <summary>How fast a fall wears off in the air, relative to on the ground.</summary>
    public float airborneFallRecovery = 0.2f;

    /// <summary>True when this client owns the character's PhotonView.</summary>
    public bool IsLocal => photonView != null && photonView.IsMine;

    public PhotonView photonView => refs.view;

    /// <summary>The mean position of the ragdoll parts (the root's position when it has none).</summary>
    public Vector3 Center
    {
        get
        {
            if (refs.ragdoll == null || refs.ragdoll.partList.Count == 0)
            {
                return transform.position;
            }
            Vector3 sum = Vector3.zero;
            foreach (Bodypart part in refs.ragdoll.partList)
            {
                sum += part.transform.position;
            }
            return sum / refs.ragdoll.partList.Count;
        }
    }

    private void Awake()
    {
        data.character = this;
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this))
        {
            localCharacter = null;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (data.fallSeconds > 0f)
        {
            data.fallSeconds = Mathf.Max(0f, data.fallSeconds - dt * (data.isGrounded ? 1f : airborneFallRecovery));
        }
        if (data.wobbleSeconds > 0f)
        {
            data.wobbleSeconds = Mathf.Max(0f, data.wobbleSeconds - dt);
        }
        if (data.passedOutOnTheBeach > 0f)
        {
            data.passedOutOnTheBeach = Mathf.Max(0f, data.passedOutOnTheBeach - dt);
            if (data.passedOutOnTheBeach <= 0f && !data.dead)
            {
                data.fullyConscious = true;
            }
        }
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        return refs.ragdoll != null ? refs.ragdoll.GetPart(type) : null;
    }

    public Rigidbody GetBodypartRig(BodypartType type)
    {
        Bodypart part = GetBodypart(type);
        return part != null ? part.Rig : null;
    }

    /// <summary>Adds force to every part's body, each scaled by a random factor between the two multipliers.</summary>
    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        foreach (Bodypart part in refs.ragdoll.partList)
        {
            part.Rig.AddForce(force * Random.Range(minRandomMultiplier, maxRandomMultiplier), ForceMode.Force);
        }
    }

    /// <summary>
    /// Takes usage from stamina; it never goes below zero unless allowNegative. Returns whether
    /// there was enough. The stand-in has no bonus stamina, so useBonusStamina changes nothing.
    /// </summary>
    public bool UseStamina(float usage, bool useBonusStamina = true, bool allowNegative = false)
    {
        float taken = allowNegative ? usage : Mathf.Min(usage, Mathf.Max(0f, data.currentStamina));
        data.currentStamina -= taken;
        return taken >= usage;
    }

    public bool OutOfRegularStamina()
    {
        return data.currentStamina <= 0.005f;
    }

    /// <summary>Without bonus stamina, the same as OutOfRegularStamina.</summary>
    public bool OutOfStamina()
    {
        return OutOfRegularStamina();
    }

    /// <summary>Whether jump was pressed this frame by a living, conscious character.</summary>
    public bool CheckJump()
    {
        return input.jumpWasPressed && !data.dead && data.fullyConscious;
    }

    /// <summary>
    /// Makes the character limp for that many seconds (the longer of this and any fall already
    /// running); in the air the time wears off at airborneFallRecovery of the normal rate.
    /// </summary>
    public void Fall(float seconds, float screenShake = 0f)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
        if (screenShake > 0f && IsLocal && GamefeelHandler.instance != null)
        {
            GamefeelHandler.instance.AddPerlinShake(screenShake, 0.2f, 15f);
        }
    }

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake)
    {
        Fall(seconds, screenShake);
    }

    /// <summary>Moves the character so that its feet stand at position.</summary>
    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        StandIn.Characters.Place(this, position);
        data.sinceGrounded = 0f;
        warping = false;
    }

    public void DieInstantly()
    {
        data.dead = true;
        data.fullyConscious = false;
    }

    /// <summary>Starts the run passed out on the beach: unconscious for beachPassOutSeconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPassedOutOnTheBeach()
    {
        data.passedOutOnTheBeach = beachPassOutSeconds;
        data.fullyConscious = false;
    }

    /// <summary>Brings a dead or passed-out character back, standing at position.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position)
    {
        data.dead = false;
        data.fullyConscious = true;
        data.fallSeconds = 0f;
        data.passedOutOnTheBeach = 0f;
        StandIn.Characters.Place(this, position);
    }

    /// <summary>Whether a checkpoint can be made here: the character is alive and on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryCheckpoint()
    {
        return !data.dead && data.isGrounded;
    }

    /// <summary>Gives the run's challenge items: the grapple item when the Grapple run setting is 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestSpawnChallengeItems()
    {
        if (RunSettings.GetValue(RunSettings.SETTINGTYPE.Grapple, false) == 1)
        {
            refs.items.SpawnItemInHand(RunSettings.GRAPPLE_MODE_ITEM);
        }
    }
}

/// <summary>A character's state. The host sets what the game would compute.</summary>
[System.Serializable]
public partial class CharacterData
{
    internal Character character;

    public bool dead;
    public bool fullyConscious = true;
    public bool isGrounded;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isCrouching;
    public bool isSprinting;
    public bool chargingJump;

    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;

    /// <summary>Seconds left lying on the beach at the start of a run.</summary>
    public float passedOutOnTheBeach;
    /// <summary>Seconds left limp after a fall (wearing off slower in the air).</summary>
    public float fallSeconds;
    /// <summary>Seconds left of unsteady control (after letting go of a hooked surface).</summary>
    public float wobbleSeconds;

    public float targetHipHeight = StandIn.Characters.HipHeight;
    public float targetHeadHeight = StandIn.Characters.HeadHeight;
    public float groundedFor;
    public float sinceGrounded;
    public float sinceJump = 10f;
    public int jumpsRemaining = 1;
    public int extraJumps;

    public float currentStamina = 1f;

    public Vector3 lookDirection_Flat = Vector3.forward;

    public JungleVine heldVine;
    /// <summary>The handle (rope anchor, ladder rung...) being held, or null.</summary>
    public Component currentClimbHandle;
    public Condor carrierCondor;
    public Item currentItem;

    /// <summary>Petrification in percent (100 = fully petrified), the Petrify status times 100.</summary>
    public float petrifyAmount => character != null && character.refs.afflictions != null
        ? character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Petrify) * 100f
        : 0f;

    /// <summary>Sets petrification to amount percent.</summary>
    public void SetPetrify(float amount)
    {
        character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Petrify, amount / 100f);
    }
}

/// <summary>The components a character is made of.</summary>
[System.Serializable]
public partial class CharacterRefs
{
    public PhotonView view;
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
    public CharacterRagdoll ragdoll;
}

/// <summary>What the player is pressing; the host sets it.</summary>
[System.Serializable]
public partial class CharacterInput
{
    public Vector2 movementInput;
    public bool sprintIsPressed;
    public bool jumpWasPressed;
}

public enum BodypartType
{
    Hip,
    Torso,
    Head,
    Hip_L,
    Leg_L,
    Shin_L,
    Foot_L,
    Foot_R,
    Arm_L,
    Hand_L,
}

/// <summary>One ragdoll part: a child GameObject with a Rigidbody and a collider.</summary>
public partial class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig;
    public Character character;

    /// <summary>The part's place relative to the character's root when standing.</summary>
    public Vector3 restOffset;
}

/// <summary>The character's ragdoll: its parts and their colliders.</summary>
public partial class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
    public List<Collider> colliderList = new List<Collider>();

    public Bodypart GetPart(BodypartType type)
    {
        foreach (Bodypart part in partList)
        {
            if (part != null && part.partType == type)
            {
                return part;
            }
        }
        return null;
    }

    /// <summary>The character whose ragdoll part owns this collider.</summary>
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = null;
        if (collider == null)
        {
            return false;
        }
        Bodypart part = collider.GetComponentInParent<Bodypart>();
        character = part != null ? part.character : null;
        return character != null;
    }
}

/// <summary>A source of warmth carried by a character: heatAmount of Cold removed every rate seconds.</summary>
public partial class CharacterHeatEmission : MonoBehaviour
{
    public float rate = 0.5f;
    public float heatAmount = 0.05f;
}

public static partial class CharacterStats
{
    /// <summary>Metres per game unit.</summary>
    public static float unitsToMeters = 1.6f;
}

public static partial class PlayerHandler
{
    /// <summary>The character owned by that player, or null.</summary>
    public static Character GetPlayerCharacter(Photon.Realtime.Player player)
    {
        if (player == null)
        {
            return null;
        }
        foreach (Character character in Character.AllCharacters)
        {
            if (character != null && character.photonView != null && character.photonView.OwnerActorNr == player.ActorNumber)
            {
                return character;
            }
        }
        return null;
    }
}

public static partial class CharacterSpawner
{
    /// <summary>Radius of the spread around a base camp where characters are placed.</summary>
    public static float baseCampSpread = 2f;

    /// <summary>A random horizontal offset within baseCampSpread.</summary>
    public static Vector3 RandomBaseCampOffset
    {
        get
        {
            Vector2 flat = Random.insideUnitCircle * baseCampSpread;
            return new Vector3(flat.x, 0f, flat.y);
        }
    }
}

namespace StandIn
{
    /// <summary>The host's side of characters: make, place and forget them.</summary>
    public static partial class Characters
    {
        /// <summary>Hip and head heights above the feet of a standing character.</summary>
        public const float HipHeight = 0.95f;
        public const float HeadHeight = 1.65f;

        private static readonly (BodypartType Type, Vector3 Offset, Vector3 Size)[] Layout =
        {
            (BodypartType.Hip, new Vector3(0f, HipHeight, 0f), new Vector3(0.35f, 0.25f, 0.25f)),
            (BodypartType.Torso, new Vector3(0f, 1.25f, 0f), new Vector3(0.4f, 0.4f, 0.25f)),
            (BodypartType.Head, new Vector3(0f, HeadHeight, 0f), new Vector3(0.25f, 0.25f, 0.25f)),
            (BodypartType.Hip_L, new Vector3(-0.12f, 0.85f, 0f), new Vector3(0.15f, 0.15f, 0.15f)),
            (BodypartType.Leg_L, new Vector3(-0.12f, 0.6f, 0f), new Vector3(0.14f, 0.3f, 0.14f)),
            (BodypartType.Shin_L, new Vector3(-0.12f, 0.3f, 0f), new Vector3(0.12f, 0.3f, 0.12f)),
            // Feet reach 2 cm below the given feet position, so a character placed on a surface touches it.
            (BodypartType.Foot_L, new Vector3(-0.12f, 0.06f, 0.05f), new Vector3(0.12f, 0.16f, 0.25f)),
            (BodypartType.Foot_R, new Vector3(0.12f, 0.06f, 0.05f), new Vector3(0.12f, 0.16f, 0.25f)),
            (BodypartType.Arm_L, new Vector3(-0.3f, 1.3f, 0f), new Vector3(0.12f, 0.3f, 0.12f)),
            (BodypartType.Hand_L, new Vector3(-0.3f, 1.05f, 0f), new Vector3(0.1f, 0.12f, 0.1f)),
        };

        private static int spawned;

        /// <summary>
        /// Makes a character standing with its feet at feet: a "Character" GameObject with ragdoll
        /// parts (kinematic Rigidbodies with BoxColliders on the Character layer), CharacterData,
        /// refs, afflictions, movement, climbing, rope and vine handling, items, the inventory and a
        /// PhotonView owned by this client when local (else by another player, brought into the room
        /// if there is none). A local character becomes Character.localCharacter and gets a
        /// MainCamera (with a GamefeelHandler) and an SFX_Player if none exist.
        /// </summary>
        public static Character Spawn(Vector3 feet, bool local = true)
        {
            spawned++;
            var root = new GameObject("Character");
            root.transform.position = feet;
            int layer = LayerMask.NameToLayer("Character");
            if (layer >= 0)
            {
                root.layer = layer;
            }

            PhotonView view = root.AddComponent<PhotonView>();
            view.OwnerActorNr = local ? PhotonNetwork.LocalPlayer.ActorNumber : RemoteOwner();

            Character character = root.AddComponent<Character>();
            character.characterName = local ? "Scout" : "Scout " + spawned;
            character.refs.view = view;

            CharacterRagdoll ragdoll = root.AddComponent<CharacterRagdoll>();
            character.refs.ragdoll = ragdoll;
            foreach (var (type, offset, size) in Layout)
            {
                var go = new GameObject(type.ToString());
                if (layer >= 0)
                {
                    go.layer = layer;
                }
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = offset;
                Rigidbody rig = go.AddComponent<Rigidbody>();
                rig.isKinematic = true;
                rig.useGravity = false;
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.size = size;
                Bodypart part = go.AddComponent<Bodypart>();
                part.partType = type;
                part.Rig = rig;
                part.character = character;
                part.restOffset = offset;
                ragdoll.partList.Add(part);
                ragdoll.colliderList.Add(box);
            }

            CharacterAfflictions afflictions = root.AddComponent<CharacterAfflictions>();
            afflictions.character = character;
            afflictions.injuryHunger = ScriptableObject.CreateInstance<SFX_Instance>();
            character.refs.afflictions = afflictions;
            CharacterMovement movement = root.AddComponent<CharacterMovement>();
            movement.character = character;
            character.refs.movement = movement;
            CharacterClimbing climbing = root.AddComponent<CharacterClimbing>();
            climbing.character = character;
            character.refs.climbing = climbing;
            root.AddComponent<CharacterRopeHandling>().character = character;
            root.AddComponent<CharacterVineClimbing>().character = character;
            CharacterItems items = root.AddComponent<CharacterItems>();
            items.character = character;
            character.refs.items = items;
            character.player = root.AddComponent<CharacterPlayer>();

            if (local)
            {
                Character.localCharacter = character;
                EnsureCameraAndSound(character);
            }
            return character;
        }

        /// <summary>Moves the character (all its parts, back in their standing pose, at rest) so its feet are at feet.</summary>
        public static void Place(Character character, Vector3 feet)
        {
            character.transform.position = feet;
            if (character.refs.ragdoll == null)
            {
                return;
            }
            foreach (Bodypart part in character.refs.ragdoll.partList)
            {
                part.transform.localPosition = part.restOffset;
                part.Rig.position = part.transform.position;
                part.Rig.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>The feet position: where the root would be for the hip's current position.</summary>
        public static Vector3 Feet(Character character)
        {
            Bodypart hip = character.GetBodypart(BodypartType.Hip);
            return hip != null ? hip.Rig.position - hip.restOffset : character.transform.position;
        }

        /// <summary>Forgets every character and the character-side singletons.</summary>
        public static void Reset()
        {
            Character.AllCharacters.Clear();
            Character.localCharacter = null;
            MainCamera.instance = null;
            GamefeelHandler.instance = null;
            SFX_Player.instance = null;
            spawned = 0;
        }

        private static int RemoteOwner()
        {
            foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerListOthers)
            {
                if (PlayerHandler.GetPlayerCharacter(other) == null)
                {
                    return other.ActorNumber;
                }
            }
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                actor = Mathf.Max(actor, p.ActorNumber);
            }
            return Network.AddRemotePlayer(actor + 1).ActorNumber;
        }

        private static void EnsureCameraAndSound(Character character)
        {
            if (MainCamera.instance == null)
            {
                var cameraObject = new GameObject("MainCamera");
                cameraObject.tag = "MainCamera";
                Rigidbody head = character.GetBodypartRig(BodypartType.Head);
                cameraObject.transform.position = head.position;
                cameraObject.transform.rotation = Quaternion.LookRotation(character.data.lookDirection_Flat);
                cameraObject.AddComponent<Camera>();
                cameraObject.AddComponent<MainCamera>();
                cameraObject.AddComponent<GamefeelHandler>();
            }
            if (SFX_Player.instance == null)
            {
                new GameObject("SFX_Player").AddComponent<SFX_Player>();
            }
        }
    }
}
