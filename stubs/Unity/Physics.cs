// Stand-in for Unity's physics (UnityEngine): colliders, bodies and queries over world-space bounding boxes.
namespace UnityEngine
{
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Rigidbody : Component { }
    public static class Physics { }
    public struct RaycastHit { }
    public struct Ray { }
    public struct ContactPoint { }
    public class Collision { }
    public struct LayerMask { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
