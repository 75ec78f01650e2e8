// Stand-in for the game's character motion (global namespace): ground check, jump, gravity, wall
// climbing, rope and vine climbing. Nothing walks on its own: the host places the character, sets
// its input (a jump press reaches TryToJump in the fixed step) and calls these as a player's
// actions would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterMovement : MonoBehaviour
{
    /// <summary>A point of ground under the character.</summary>
    public struct PlayerGroundSample
    {
        public Vector3 point;
        public Vector3 normal;

        public PlayerGroundSample(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }
    }

    public Character character;

    /// <summary>Ground found by the last ground check.</summary>
    public List<PlayerGroundSample> groundSamples = new List<PlayerGroundSample>();

    /// <summary>Steepest ground (degrees from up) that counts as ground.</summary>
    public float maxGroundAngle = 50f;
    public float jumpImpulse = 5f;
    public float jumpStaminaUsage = 0.1f;
    public float jumpStaminaUsageSprinting = 0.15f;
    public float gravityMultiplier = 1f;

    /// <summary>
    /// Movement scale for the physics step in which SetWaterMovementModifier set it (by the game
    /// while in water, and by the plug-in); 1 again from a step in which nothing set it.
    /// </summary>
    public float waterMovementModifier = 1f;
    public float waterJumpModifier = 1f;

    /// <summary>Time.time of the physics step in which the water modifiers were last set.</summary>
    private float waterModifierSetAt;

    /// <summary>Whether a ragdoll part lay on something under it in the last physics step (told by the part).</summary>
    internal bool bodyResting;

    /// <summary>
    /// Stand-in switch (not the game's): when on, every fixed step runs GroundCheck, so isGrounded
    /// follows the ground under the hip and the body lying on something; when off (the default)
    /// the host sets isGrounded.
    /// </summary>
    public bool checkGroundEachStep;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        CharacterData data = character.data;
        if (waterModifierSetAt < Time.time)
        {
            waterMovementModifier = 1f;
            waterJumpModifier = 1f;
        }
        if (checkGroundEachStep)
        {
            GroundCheck();
        }
        bodyResting = false;
        if (data.isGrounded)
        {
            data.groundedFor += dt;
            data.sinceGrounded = 0f;
            data.jumpsRemaining = 1;
        }
        else
        {
            data.groundedFor = 0f;
            data.sinceGrounded += dt;
        }
        data.sinceJump += dt;
        if (character.input.jumpWasPressed)
        {
            TryToJump();
        }
        if (!data.isGrounded && !data.isClimbingAnything)
        {
            Vector3 gravity = GetGravityForce();
            foreach (Bodypart part in character.refs.ragdoll.partList)
            {
                if (!part.Rig.isKinematic)
                {
                    part.Rig.AddForce(gravity * dt, ForceMode.VelocityChange);
                }
            }
        }
    }

    /// <summary>
    /// Finds the ground afresh: clears the samples, runs RaycastGroundCheck and sets isGrounded
    /// from what it found or from the body lying on something in the last physics step.
    /// </summary>
    public void GroundCheck()
    {
        groundSamples.Clear();
        RaycastGroundCheck();
        character.data.isGrounded = groundSamples.Count > 0 || bodyResting;
    }

    /// <summary>
    /// Casts down from the hip (target hip height plus 0.3) with HelperFunctions.LineCheck and adds
    /// a ground sample when the hit is not too steep and its CollisionModifier (if any) can be
    /// stood on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaycastGroundCheck()
    {
        Vector3 from = character.GetBodypartRig(BodypartType.Hip).position;
        Vector3 to = from + Vector3.down * (character.data.targetHipHeight + 0.3f);
        RaycastHit hit = HelperFunctions.LineCheck(from, to, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        if (hit.collider == null || Vector3.Angle(Vector3.up, hit.normal) >= maxGroundAngle)
        {
            return;
        }
        CollisionModifier modifier = hit.collider.GetComponent<CollisionModifier>();
        if (modifier != null && (!modifier.standable || !modifier.CanStand(character)))
        {
            return;
        }
        AddGroundSample(new PlayerGroundSample(hit.point, hit.normal));
    }

    public void AddGroundSample(PlayerGroundSample sample)
    {
        groundSamples.Add(sample);
    }

    /// <summary>
    /// Jumps when jump is pressed (CheckJump), no jump is being charged, a jump is left or the
    /// character is struggling with stamina, it was grounded within 0.2 s (or has an extra jump or
    /// is struggling) and the last jump was 0.3 s ago (0.1 s with an extra jump): every part gets
    /// jumpImpulse of upward speed, the character leaves the ground and pays the jump's stamina.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToJump()
    {
        CharacterData data = character.data;
        bool struggling = character.refs.afflictions.isStruggling && !character.OutOfStamina();
        bool extra = data.extraJumps > 0;
        if (!character.CheckJump() || data.chargingJump || (data.jumpsRemaining <= 0 && !extra && !struggling)
            || (data.sinceGrounded > 0.2f && !extra && !struggling) || data.sinceJump < (extra ? 0.1f : 0.3f))
        {
            return;
        }
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            Vector3 velocity = part.Rig.linearVelocity;
            velocity.y = jumpImpulse * waterJumpModifier;
            part.Rig.linearVelocity = velocity;
        }
        data.sinceJump = 0f;
        data.isGrounded = false;
        data.groundedFor = 0f;
        if (data.jumpsRemaining > 0)
        {
            data.jumpsRemaining--;
        }
        else if (data.extraJumps > 0)
        {
            data.extraJumps--;
        }
        character.UseStamina(data.isSprinting ? jumpStaminaUsageSprinting : jumpStaminaUsage, false, false);
    }

    /// <summary>The gravity acting on the character this step: Physics.gravity times gravityMultiplier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetGravityForce()
    {
        return Physics.gravity * gravityMultiplier;
    }

    /// <summary>Multiplies the parts' horizontal speed (and vertical too, with alsoVertical) by drag.</summary>
    public void ApplyExtraDrag(float drag, bool alsoVertical)
    {
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            Vector3 velocity = part.Rig.linearVelocity;
            part.Rig.linearVelocity = new Vector3(velocity.x * drag, alsoVertical ? velocity.y * drag : velocity.y, velocity.z * drag);
        }
    }

    /// <summary>
    /// Sets the water movement and jump scales for this physics step; the flag is passed by the
    /// plug-in and changes nothing here.
    /// </summary>
    public void SetWaterMovementModifier(float movementModifier, float jumpModifier, bool flag)
    {
        waterModifierSetAt = Time.time;
        waterMovementModifier = movementModifier;
        waterJumpModifier = jumpModifier;
    }
}

/// <summary>
/// Wall climbing: TryToStartWallClimb grabs a wall in front; while climbing, each fixed step
/// samples the wall, moves the character to GetRequestedPostition and uses stamina.
/// </summary>
public partial class CharacterClimbing : MonoBehaviour
{
    public Character character;

    /// <summary>Climbing speed scale (1 normally).</summary>
    public float climbSpeedMod = 1f;
    /// <summary>Metres per second at full input.</summary>
    public float climbSpeed = 1.5f;
    /// <summary>How far in front of the torso a wall can be grabbed.</summary>
    public float reach = 1f;
    /// <summary>Stamina used per second of climbing in a normal run.</summary>
    public float climbStaminaUsage = 0.1f;
    /// <summary>How many times climbStaminaUsage climbing costs in a Grapple run (RunSettings Grapple = 1).</summary>
    public float grappleModeStaminaMultiplier = 4f;
    /// <summary>Seconds left during which no wall can be grabbed.</summary>
    public float grabBlockedFor;

    /// <summary>The wall's surface normal where it is held.</summary>
    public Vector3 wallNormal;

    private void FixedUpdate()
    {
        if (grabBlockedFor > 0f)
        {
            grabBlockedFor = Mathf.Max(0f, grabBlockedFor - Time.fixedDeltaTime);
        }
        if (!character.data.isClimbing)
        {
            return;
        }
        RaycastHit hit = SampleWall();
        if (hit.collider == null)
        {
            StopClimbing();
            return;
        }
        // Holds on where the wall was sampled, as when the climb started.
        StartClimbing(hit);
        Vector3 target = GetRequestedPostition();
        Vector3 delta = target - character.GetBodypartRig(BodypartType.Hip).position;
        StandIn.Characters.Place(character, StandIn.Characters.Feet(character) + delta);
        character.UseStamina(GetClimbStaminaUsage() * Time.fixedDeltaTime, true, false);
        if (character.OutOfStamina())
        {
            StopClimbing();
        }
    }

    /// <summary>Stamina per second of wall climbing: climbStaminaUsage, times grappleModeStaminaMultiplier in a Grapple run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetClimbStaminaUsage()
    {
        bool grappleRun = RunSettings.GetValue(RunSettings.SETTINGTYPE.Grapple, false) == 1;
        return climbStaminaUsage * (grappleRun ? grappleModeStaminaMultiplier : 1f);
    }

    /// <summary>
    /// Grabs the wall in front of the character, unless it is already climbing, dead, not fully
    /// conscious, limp, out of stamina or blocked from grabbing (grabBlockedFor).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToStartWallClimb()
    {
        if (character.data.isClimbing || character.data.dead || !character.data.fullyConscious || character.OutOfStamina()
            || grabBlockedFor > 0f || character.data.fallSeconds > 0f)
        {
            return;
        }
        RaycastHit hit = SampleWall();
        if (hit.collider != null)
        {
            StartClimbing(hit);
        }
    }

    /// <summary>
    /// Looks for terrain or map within reach in front of the torso (toward the held wall while
    /// climbing) with HelperFunctions.LineCheck; default when there is none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastHit SampleWall()
    {
        Vector3 from = character.GetBodypartRig(BodypartType.Torso).position;
        Vector3 direction = character.data.isClimbing && wallNormal != Vector3.zero ? -wallNormal : character.data.lookDirection_Flat;
        return HelperFunctions.LineCheck(from, from + direction.normalized * reach, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Where the hip goes this step: along the wall by the movement input, climbSpeed times climbSpeedMod.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetRequestedPostition()
    {
        Vector3 hip = character.GetBodypartRig(BodypartType.Hip).position;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, wallNormal).normalized;
        Vector3 side = Vector3.Cross(wallNormal, up).normalized;
        Vector2 input = character.input.movementInput;
        Vector3 move = up * input.y + side * input.x;
        return hip + move * (climbSpeed * climbSpeedMod * Time.fixedDeltaTime);
    }

    public void StartClimbing(RaycastHit hit)
    {
        character.data.isClimbing = true;
        wallNormal = hit.normal;
        if (hit.collider.TryGetComponent(out ClimbModifierSurface surface))
        {
            surface.OnClimb(character);
        }
    }

    public void StopClimbing()
    {
        character.data.isClimbing = false;
        wallNormal = Vector3.zero;
    }
}

/// <summary>Rope climbing: while data.isRopeClimbing, the movement input moves the character up or down the rope.</summary>
public partial class CharacterRopeHandling : MonoBehaviour
{
    public Character character;
    public float climbSpeedMod = 1f;
    public float climbSpeed = 1.5f;
    public float climbStaminaUsage = 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (character == null || !character.data.isRopeClimbing)
        {
            return;
        }
        float step = character.input.movementInput.y * climbSpeed * climbSpeedMod * Time.deltaTime;
        StandIn.Characters.Place(character, StandIn.Characters.Feet(character) + Vector3.up * step);
        character.UseStamina(climbStaminaUsage * Time.deltaTime, true, false);
    }
}

/// <summary>Vine climbing: while data.isVineClimbing, the movement input moves the character along the held vine.</summary>
public partial class CharacterVineClimbing : MonoBehaviour
{
    public Character character;
    public float climbSpeedMod = 1f;
    public float climbSpeed = 1.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (character == null || !character.data.isVineClimbing || character.data.heldVine == null)
        {
            return;
        }
        Vector3 along = character.data.heldVine.transform.forward;
        float step = character.input.movementInput.y * climbSpeed * climbSpeedMod * Time.fixedDeltaTime;
        StandIn.Characters.Place(character, StandIn.Characters.Feet(character) + along * step);
    }
}
