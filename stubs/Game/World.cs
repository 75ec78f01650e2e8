// Stand-in for the game's world (global namespace, Peak, Zorro.Core): map, segments, biomes and their props.
using UnityEngine;

public class MapHandler : MonoBehaviour { }
public class Biome : MonoBehaviour { }
public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }
public class Campfire : MonoBehaviour { }
public class LavaRising : MonoBehaviour { }
public class Condor : MonoBehaviour { }
public class EruptionSpawner : MonoBehaviour { }
public class FrogTongue : MonoBehaviour { }
public class MushroomZombie : MonoBehaviour { }
public class WindChillZone : MonoBehaviour { }
public class StatusFieldGloom : MonoBehaviour { }
public class ScreenVFX : MonoBehaviour { }
public class GameUtils : MonoBehaviour { }
public class CustomOptionsWindow : MonoBehaviour { }
public class CustomOptionBase : MonoBehaviour { }
public class CustomOptionToggle : CustomOptionBase { }
public static class RunSettings { }

public class MountainProgressHandler : MonoBehaviour { }
public class ItemDatabase : ScriptableObject { }

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour { }
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject { }
}

namespace Peak
{
    public class VoidBiome : MonoBehaviour { }
    public class ScoutStatue : MonoBehaviour { }
    public class PropSpawner_AmuletStatues : MonoBehaviour { }
}
