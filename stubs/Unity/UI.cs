// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMesh Pro (TMPro).
namespace UnityEngine.UI
{
    public class Toggle : Behaviour { }
    public class Button : Behaviour { }
    public class LayoutGroup : Behaviour { }
}
namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour { }
}
