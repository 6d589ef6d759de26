// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    // Loaded from a .uss as an asset only; its rules are not read.
    public class StyleSheet : ScriptableObject { }
    public class ThemeStyleSheet : StyleSheet { }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
    }

    public static class RuntimePanelUtils
    {
        // The stand-in lays its panels out at the screen's own size: a screen pixel is a panel unit.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    // Its root belongs to a panel the size of the Screen.
    public sealed class UIDocument : MonoBehaviour
    {
        private VisualElement root;
        internal Panel ownPanel;

        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root != null || this == null) return root;
                ownPanel = new Panel();
                root = new VisualElement();
                ownPanel.visualTree.Add(root);
                EngineHost.Panels.Add(this);
                return root;
            }
        }
    }
}
