// Stand-in for Unity's audio (UnityEngine): sources and clips keep their fields and record what played.
namespace UnityEngine
{
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { }
}
