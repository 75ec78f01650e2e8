// Stand-in for the game's characters (global namespace): the types the plug-in reads, writes, calls and patches.
using UnityEngine;

public class Character : MonoBehaviour { }
public class CharacterAfflictions : MonoBehaviour { }
public class CharacterMovement : MonoBehaviour { }
public class CharacterClimbing : MonoBehaviour { }
public class CharacterRopeHandling : MonoBehaviour { }
public class CharacterVineClimbing : MonoBehaviour { }
public enum BodypartType { Hip, Torso, Head, Foot_L, Foot_R, Shin_L, Shin_R }
public class Item : MonoBehaviour { }
public class RescueHook : MonoBehaviour { }
public class CollisionModifier : MonoBehaviour { }
public class SFX_Instance : ScriptableObject { }
public static class HelperFunctions { }

namespace Peak.Afflictions
{
    public class Affliction { }
    public class Affliction_AdjustColdOverTime : Affliction { }
}
