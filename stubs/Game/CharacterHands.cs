// Stand-in for a hand held out from one player to another (global namespace, part of Character):
// the helper reaches for a character, and one who can be helped up takes the hand and is pulled.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    /// <summary>Helper side: the character this one holds a hand out to, or null (the host sets it, as a player reaching out would).</summary>
    public Character reachingFor;

    /// <summary>How near the two hands must be for the hand to be taken.</summary>
    public float handReach = 1.5f;

    /// <summary>Metres per second a character holding the hand is pulled toward the helper.</summary>
    public float handPullSpeed = 2f;

    /// <summary>Helper side, each physics step: a character that can be helped up is pulled by this hand (PullByHand).</summary>
    private void FixedUpdate()
    {
        if (reachingFor != null && !data.dead && CanBeHelpedUp(reachingFor))
        {
            reachingFor.PullByHand(this);
        }
    }

    /// <summary>Helper side: whether target can take a hand: alive, conscious and hanging on a wall.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeHelpedUp(Character target)
    {
        return !target.data.dead && target.data.fullyConscious && target.data.isClimbing;
    }

    /// <summary>Whether the helper's hand is within handReach of this character's hand.</summary>
    public bool HandInReach(Character helper)
    {
        return Vector3.Distance(GetBodypartRig(BodypartType.Hand_L).position, helper.GetBodypartRig(BodypartType.Hand_L).position) <= handReach;
    }

    /// <summary>
    /// Pulled side, one physics step: while the helper's hand is in reach, this character moves
    /// handPullSpeed × step toward the helper.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PullByHand(Character helper)
    {
        if (!HandInReach(helper))
        {
            return;
        }
        Vector3 feet = StandIn.Characters.Feet(this);
        StandIn.Characters.Place(this, Vector3.MoveTowards(feet, StandIn.Characters.Feet(helper), handPullSpeed * Time.fixedDeltaTime));
    }
}
