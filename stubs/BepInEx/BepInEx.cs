// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): the plug-in base,
// its config file and its logger.
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public class BepInPlugin : System.Attribute { }
    public static class Paths { }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public class ConfigEntry<T> { }
    public class ConfigDescription { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
