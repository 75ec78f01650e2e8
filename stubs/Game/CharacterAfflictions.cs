// Stand-in for the game's status effects (global namespace, Peak.Afflictions): a character's
// statuses (0..1 each), their colours and sounds, and the afflictions that change them over time.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

public partial class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Hunger,
        Cold,
        Poison,
        Drowsy,
        Hot,
        Spores,
        Petrify,
    }

    public Character character;

    /// <summary>Each status's amount, indexed by STATUSTYPE, each between 0 and 1.</summary>
    public float[] currentStatuses = new float[System.Enum.GetValues(typeof(STATUSTYPE)).Length];

    /// <summary>Afflictions on the character; each changes statuses while it lasts.</summary>
    public List<Affliction> afflictionList = new List<Affliction>();

    /// <summary>Set by the game while the character struggles against something holding it.</summary>
    public bool isStruggling;

    public Color colorPoison = new Color(0.45f, 0.8f, 0.2f);
    public Color colorDrowsy = new Color(0.6f, 0.45f, 0.85f);
    public Color colorCold = new Color(0.55f, 0.8f, 1f);
    public Color colorSpores = new Color(0.85f, 0.45f, 0.7f);

    /// <summary>The sound of a rising injury or hunger status.</summary>
    public SFX_Instance injuryHunger;

    private void Update()
    {
        float dt = Time.deltaTime;
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            Affliction affliction = afflictionList[i];
            affliction.character = character;
            affliction.UpdateEffect(dt);
        }
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    public void SetStatus(STATUSTYPE statusType, float amount)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(amount);
    }

    /// <summary>
    /// Adds amount to the status (kept within 0..1) and, with playEffects and a positive amount,
    /// plays its sound. The last three flags are passed by the plug-in and change nothing here.
    /// Returns whether the status changed.
    /// </summary>
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true,
        bool flag3 = true, bool flag4 = false, bool flag5 = false)
    {
        float before = GetCurrentStatus(statusType);
        SetStatus(statusType, before + amount);
        if (playEffects && amount > 0f)
        {
            StatusSFX(statusType);
        }
        return !Mathf.Approximately(before, GetCurrentStatus(statusType));
    }

    /// <summary>Takes amount from the status (not below 0). Returns whether the status changed.</summary>
    public bool SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        float before = GetCurrentStatus(statusType);
        SetStatus(statusType, before - amount);
        return !Mathf.Approximately(before, GetCurrentStatus(statusType));
    }

    /// <summary>Adds amount percent of petrification (100 = fully petrified).</summary>
    public bool AddPetrify(int amount)
    {
        return AddStatus(STATUSTYPE.Petrify, amount / 100f);
    }

    /// <summary>Plays the sound of a rising status at the character: injuryHunger for Hunger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StatusSFX(STATUSTYPE sT)
    {
        if (sT == STATUSTYPE.Hunger && injuryHunger != null && character != null)
        {
            injuryHunger.Play(character.Center);
        }
    }

    /// <summary>The first affliction of that type on the character.</summary>
    public bool HasAfflictionType(Affliction.AfflictionType afflictionType, out Affliction affliction)
    {
        foreach (Affliction candidate in afflictionList)
        {
            if (candidate != null && candidate.GetAfflictionType() == afflictionType)
            {
                affliction = candidate;
                return true;
            }
        }
        affliction = null;
        return false;
    }
}

namespace Peak.Afflictions
{
    /// <summary>A lasting effect on a character, until it is removed from its afflictionList.</summary>
    [System.Serializable]
    public abstract partial class Affliction
    {
        public enum AfflictionType
        {
            HeatPack,
            SuffocatingInWater,
        }

        public Character character;

        public abstract AfflictionType GetAfflictionType();

        /// <summary>Applies the effect for dt seconds.</summary>
        public virtual void UpdateEffect(float dt)
        {
        }
    }

    /// <summary>Changes Cold by statusPerSecond each second (a heat pack gives a negative rate).</summary>
    [System.Serializable]
    public partial class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;

        public override AfflictionType GetAfflictionType() => AfflictionType.HeatPack;

        public override void UpdateEffect(float dt)
        {
            if (character == null)
            {
                return;
            }
            if (statusPerSecond >= 0f)
            {
                character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, statusPerSecond * dt, false, false);
            }
            else
            {
                character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, -statusPerSecond * dt);
            }
        }
    }
}
