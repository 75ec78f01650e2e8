// Stand-in for Unity's render loop (host side, namespace StandIn): raises the camera events for the main
// camera each frame, keeps shader globals and the GUI labels drawn, and resets them between runs.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StandIn
{
    /// <summary>One GUI.Label call: where and what.</summary>
    public sealed class GuiLabel
    {
        public GuiLabel(Rect rect, string text)
        {
            Rect = rect;
            Text = text;
        }

        public Rect Rect { get; }
        public string Text { get; }

        public override string ToString() => $"{Rect}: {Text}";
    }

    public static class RenderWorld
    {
        internal static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        internal static readonly Dictionary<int, Color> GlobalColors = new Dictionary<int, Color>();

        /// <summary>The labels GUI.Label drew since the last RenderFrame, that is, in this frame's OnGUI.</summary>
        public static List<GuiLabel> GuiLabels { get; } = new List<GuiLabel>();

        /// <summary>
        /// Renders one frame: clears last frame's GUI labels, then raises beginCameraRendering and
        /// endCameraRendering for Camera.main, if there is one.
        /// </summary>
        public static void RenderFrame()
        {
            GuiLabels.Clear();
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            var context = new ScriptableRenderContext();
            RenderPipelineManager.BeginCamera(context, camera);
            RenderPipelineManager.EndCamera(context, camera);
        }

        /// <summary>
        /// Clears shader globals, the shader registry, GUI labels and skin, the camera event
        /// handlers, and the audio records (StandIn.AudioWorld.Reset).
        /// </summary>
        public static void Reset()
        {
            GlobalFloats.Clear();
            GlobalColors.Clear();
            GuiLabels.Clear();
            Shader.ClearRegistry();
            GUI.ResetSkin();
            RenderPipelineManager.ClearHandlers();
            AudioWorld.Reset();
        }
    }
}
