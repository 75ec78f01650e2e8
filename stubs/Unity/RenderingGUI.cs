// Stand-in for Unity's immediate-mode GUI (UnityEngine): GUI.Label records each label drawn, with its
// rectangle and text, into StandIn.RenderWorld.GuiLabels; nothing reaches a screen.
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle()
        {
            normal = new GUIStyleState { textColor = Color.black };
        }

        /// <summary>A copy of another style, its states included.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>0 means the font's own size.</summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static partial class GUI
    {
        private static GUISkin s_Skin;

        public static GUISkin skin
        {
            get => s_Skin ??= new GUISkin();
            set => s_Skin = value;
        }

        /// <summary>Records the label as drawn now.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            StandIn.RenderWorld.GuiLabels.Add(new StandIn.GuiLabel(position, text));
        }

        internal static void ResetSkin()
        {
            s_Skin = null;
        }
    }
}
