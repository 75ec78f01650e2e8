// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms, values and time.
// Plain and computed for real from the plug-in's calls; nothing reaches a screen.
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public class ScriptableObject : Object { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Bounds { }
    public struct Color { }
    public struct Rect { }
    public static class Mathf { }
    public static class Random { }
    public static class Time { }
    public static class Debug { }
    public static class Resources { }
    public static class JsonUtility { }
    public class Coroutine { }
    public class WaitForSeconds { }
}
