// Stand-in for Unity's rendering (UnityEngine, UnityEngine.Rendering): property bags and bounds; nothing is drawn.
namespace UnityEngine
{
    public class Shader : Object { }
    public class Material : Object { }
    public class Texture : Object { }
    public class Mesh : Object { }
    public class MeshFilter : Component { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class LODGroup : Component { }
    public class Camera : Behaviour { }
    public class ParticleSystem : Component { }
    public class GUIStyle { }
    public static class GUI { }
}
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager { }
}
