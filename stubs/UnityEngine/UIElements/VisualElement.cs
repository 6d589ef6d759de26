// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public interface IPanel { VisualElement visualTree { get; } }

    internal sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public Panel() { visualTree = new VisualElement(); visualTree.SetPanel(this); }
    }

    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action timerUpdateEvent); }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        void ExecuteLater(long delayMs);
        void Pause();
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal Action action;
        internal long next = Now, interval;
        internal bool paused, done;
        internal static long Now => (long)Math.Round(Time.clock * 1000.0);
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
        public IVisualElementScheduledItem StartingIn(long delayMs) { next = Now + delayMs; return this; }
        public void ExecuteLater(long delayMs) { paused = done = false; next = Now + delayMs; }
        public void Pause() => paused = true;
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public enum LineCap { Butt, Round }

    // Takes the strokes and draws nothing.
    public class Painter2D
    {
        public LineCap lineCap { get; set; }
        public float lineWidth { get; set; }
        public Color strokeColor { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Stroke() { }
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> sheets;
        internal VisualElementStyleSheetSet(List<StyleSheet> sheets) { this.sheets = sheets; }
        public int count => sheets.Count;
        public void Add(StyleSheet styleSheet) { if (!sheets.Contains(styleSheet)) sheets.Add(styleSheet); }
    }

    public class VisualElement : CallbackEventHandler, IVisualElementScheduler, IResolvedStyle
    {
        private readonly List<VisualElement> kids = new();
        private readonly List<string> classes = new();
        private readonly List<StyleSheet> sheets = new();
        private readonly InlineStyle inline = new();
        internal readonly List<ScheduledItem> scheduled = new();
        internal VisualElement hierarchyParent;
        internal Rect rect, world;
        internal bool laidOut, dirty;
        private bool enabled = true;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => this;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(sheets);
        public IPanel panel { get; private set; }
        public IVisualElementScheduler schedule => this;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public virtual VisualElement contentContainer => this;

        // ---- hierarchy (Add, Clear, Children... work on contentContainer, as in Unity)
        public VisualElement parent => hierarchyParent;
        public int childCount => contentContainer.kids.Count;
        public IEnumerable<VisualElement> Children() => contentContainer.kids.ToArray();

        public void Add(VisualElement child) => contentContainer.HierarchyAdd(child);

        internal void HierarchyAdd(VisualElement child)
        {
            if (child == null) return;
            child.RemoveFromHierarchy();
            kids.Add(child);
            child.hierarchyParent = this;
            child.SetPanel(panel);
        }

        public void RemoveAt(int index) => contentContainer.Remove(contentContainer.kids[index]);
        public void Clear() { foreach (var k in contentContainer.kids.ToArray()) contentContainer.Remove(k); }
        public void RemoveFromHierarchy() => hierarchyParent?.Remove(this);

        private void Remove(VisualElement child)
        {
            if (!kids.Remove(child)) return;
            child.hierarchyParent = null;
            child.SetPanel(null);
        }

        public void BringToFront() { if (hierarchyParent is { } p && p.kids.Remove(this)) p.kids.Add(this); }
        public void SendToBack() { if (hierarchyParent is { } p && p.kids.Remove(this)) p.kids.Insert(0, this); }

        internal IReadOnlyList<VisualElement> HierarchyChildren => kids;

        internal void SetPanel(IPanel p)
        {
            if (panel == p) return;
            if (panel != null) Send(new DetachFromPanelEvent(), false);
            panel = p;
            if (p != null) { laidOut = false; dirty = true; Send(new AttachToPanelEvent(), false); }
            foreach (var k in kids.ToArray()) k.SetPanel(p);
        }

        // ---- classes and state
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public void SetEnabled(bool value) => enabled = value;
        public bool enabledSelf => enabled;
        public bool enabledInHierarchy => enabled && (hierarchyParent?.enabledInHierarchy ?? true);

        // ---- layout: absolute elements take left/top/width/height in their parent, the rest fill it
        public Rect layout => rect;
        public Rect worldBound => world;
        /// <summary>
        /// Only padding is taken off the layout rect, with percentages measured against its width
        /// or height. Unity also subtracts border widths, which this stub does not have.
        /// </summary>
        public Rect contentRect
        {
            get
            {
                float l = Px(inline.paddingLeft, rect.width) ?? 0, r = Px(inline.paddingRight, rect.width) ?? 0;
                float t = Px(inline.paddingTop, rect.height) ?? 0, b = Px(inline.paddingBottom, rect.height) ?? 0;
                return new Rect(l, t, Math.Max(0, rect.width - l - r), Math.Max(0, rect.height - t - b));
            }
        }

        float IResolvedStyle.left => rect.x;
        float IResolvedStyle.top => rect.y;
        float IResolvedStyle.width => rect.width;
        float IResolvedStyle.height => rect.height;
        DisplayStyle IResolvedStyle.display => inline.display.keyword == StyleKeyword.Undefined ? inline.display.value : DisplayStyle.Flex;

        private static float? Px(StyleLength s, float of) =>
            s.keyword != StyleKeyword.Undefined ? null : s.value.unit == LengthUnit.Percent ? s.value.value * of / 100f : s.value.value;

        internal void Layout(Rect r, Vector2 origin, List<VisualElement> changed)
        {
            if (resolvedStyle.display == DisplayStyle.None) r = new Rect(r.x, r.y, 0, 0);
            if (!laidOut || r != rect) { changed.Add(this); dirty = true; }
            laidOut = true;
            rect = r;
            world = new Rect(origin.x + r.x, origin.y + r.y, r.width, r.height);
            var c = contentRect;
            foreach (var k in kids) k.Layout(k.Place(c), world.position, changed);
        }

        /// <summary>
        /// Unlike Unity's flex layout, children that are not absolute are not stacked: each gets
        /// the whole content rect, and margins, flexGrow, flexBasis and min and max sizes are
        /// ignored. For an absolute child in a 200x100 content rect with right 10, width 50, and no
        /// left, top, bottom or height, x = 200 - 10 - 50 = 140, y = 0 and the height is 100.
        /// </summary>
        private Rect Place(Rect c)
        {
            if (inline.position.value != Position.Absolute) return c;
            float? l = Px(inline.left, c.width), t = Px(inline.top, c.height), r = Px(inline.right, c.width), b = Px(inline.bottom, c.height);
            float? w = Px(inline.width, c.width), h = Px(inline.height, c.height);
            float x = l ?? (r.HasValue && w.HasValue ? c.width - r.Value - w.Value : 0);
            float y = t ?? (b.HasValue && h.HasValue ? c.height - b.Value - h.Value : 0);
            return new Rect(x, y, w ?? Math.Max(0, c.width - x - (r ?? 0)), h ?? Math.Max(0, c.height - y - (b ?? 0)));
        }

        // ---- scheduling and drawing
        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem { action = timerUpdateEvent };
            scheduled.Add(item);
            return item;
        }

        public void MarkDirtyRepaint() => dirty = true;
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return t;
            foreach (var k in e.HierarchyChildren)
                if (k.Q<T>(name, className) is { } found) return found;
            return null;
        }
    }

    public static class VisualElementExtensions
    {
        public static void StretchToParentSize(this VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = e.style.top = e.style.right = e.style.bottom = 0;
        }

        /// <summary>
        /// Only the world position is subtracted here. Unity's version also undoes translate,
        /// rotate and scale, which this stub never applies.
        /// </summary>
        public static Rect WorldToLocal(this VisualElement e, Rect r) =>
            new Rect(r.x - e.worldBound.x, r.y - e.worldBound.y, r.width, r.height);
    }
}
