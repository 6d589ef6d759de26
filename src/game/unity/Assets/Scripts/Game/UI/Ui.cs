using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Tiny helpers for building the UI tree in code.</summary>
    public static class Ui
    {
        /// <summary>
        /// Null children are skipped, so callers can pass optional parts such as a label that may
        /// be absent.
        /// </summary>
        public static VisualElement El(string classes = null, params VisualElement[] children)
        {
            var e = new VisualElement();
            AddClasses(e, classes);
            foreach (var c in children)
                if (c != null) e.Add(c);
            return e;
        }

        public static VisualElement Row(params VisualElement[] children) => El("row", children);
        public static VisualElement Col(params VisualElement[] children) => El("col", children);
        public static VisualElement Spacer() => El("spacer");

        public static Label Text(string text, string classes = null)
        {
            var l = new Label(text);
            AddClasses(l, classes);
            return l;
        }

        public static Button Btn(string text, Action onClick, string classes = null, bool enabled = true)
        {
            var b = new Button(onClick) { text = text };
            AddClasses(b, classes);
            b.SetEnabled(enabled);
            return b;
        }

        public static Image Icon(Texture2D tex, float size = 24, string classes = null)
        {
            // flexShrink 0 keeps the icon at its set size in a crowded row.
            var img = new Image
            {
                image = tex,
                scaleMode = ScaleMode.ScaleToFit,
                style = { width = size, height = size, flexShrink = 0f },
            };
            AddClasses(img, classes);
            return img;
        }

        // --- progress bars ---

        /// <summary>A bar track holding a fill sized to <paramref name="value"/> (clamped 0..1).
        /// <paramref name="kind"/> is added as a class on the track.</summary>
        public static VisualElement Bar(float value, string kind, out VisualElement fill, float width = -1f)
        {
            var bar = El("bar " + kind);
            fill = El("bar-fill");
            bar.Add(fill);
            SetBar(fill, value);
            // A width of zero or below, the default -1 included, leaves the width to the
            // stylesheet.
            if (width > 0f) bar.style.width = width;
            return bar;
        }

        public static VisualElement Bar(float value, string kind, float width = -1f)
            => Bar(value, kind, out _, width);

        /// <summary>
        /// Out-of-range values clamp: 1.4 fills 100% and -0.2 fills 0%.
        /// </summary>
        public static void SetBar(VisualElement fill, float value)
            => fill.style.width = Length.Percent(Mathf.Clamp01(value) * 100f);

        /// <summary>Adds space-separated class names.</summary>
        public static void AddClasses(VisualElement e, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            // Split(' ') yields empty strings for repeated spaces. Those are skipped.
            foreach (var c in classes.Split(' '))
                if (c.Length > 0) e.AddToClassList(c);
        }

        /// <summary>Fires on any click on <paramref name="e"/>, children included. Use
        /// where there is no Button — chips, rooms, plates — so the whole rectangle is the
        /// target, not just its text.</summary>
        public static void OnTap(VisualElement e, Action action)
            => e.RegisterCallback<ClickEvent>(_ => action());

        /// <summary>A plain-English line over a control that shows only an icon or a coin
        /// amount. Hover only.</summary>
        public static void Tip(VisualElement target, string text)
        {
            if (target == null || string.IsNullOrEmpty(text)) return;
            // Lets the target receive the pointer enter and leave events the tip relies on.
            target.pickingMode = PickingMode.Position;
            VisualElement tip = null;
            void Remove() { tip?.RemoveFromHierarchy(); tip = null; }
            void Place(VisualElement top)
            {
                if (tip == null || tip.panel == null || top == null) return;
                // Layout size is 0 before the first layout pass, so the resolved style is tried
                // instead. If the size is still unknown, the method returns and a later call
                // places the tip.
                var tipWidth = tip.layout.width > 1 ? tip.layout.width : tip.resolvedStyle.width;
                var tipHeight = tip.layout.height > 1 ? tip.layout.height : tip.resolvedStyle.height;
                var topWidth = top.layout.width > 1 ? top.layout.width : top.resolvedStyle.width;
                var topHeight = top.layout.height > 1 ? top.layout.height : top.resolvedStyle.height;
                if (tipWidth < 1 || tipHeight < 1 || topWidth < 1 || topHeight < 1) return;
                var r = top.WorldToLocal(target.worldBound);
                var x = r.xMin;
                var y = r.yMax + 6;
                // The tip sits 6px below the target and flips above when it would cross the bottom
                // margin. It is then clamped 4px inside the container. Max(4, …) keeps the clamp
                // range valid when the tip is wider than the container.
                if (y + tipHeight > topHeight - 4) y = r.yMin - tipHeight - 6;
                x = Mathf.Clamp(x, 4, Mathf.Max(4, topWidth - tipWidth - 4));
                y = Mathf.Clamp(y, 4, Mathf.Max(4, topHeight - tipHeight - 4));
                tip.style.left = x;
                tip.style.top = y;
            }
            target.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Clears any earlier tip so a target never shows two.
                Remove();
                // Place in the coordinate space of the nearest ancestor with stylesheets and
                // clamp there; where the geometry is still unknown, retry next frame.
                var top = target;
                while (top.parent != null && top.styleSheets.count == 0) top = top.parent;
                // No stylesheet-bearing ancestor: fall back to the root of the hierarchy.
                if (top.styleSheets.count == 0)
                {
                    top = target;
                    while (top.parent != null) top = top.parent;
                }
                tip = Text(text, "town-plate hover-tip");
                // The tip must not catch the pointer, or covering the target could fire a leave
                // event.
                tip.pickingMode = PickingMode.Ignore;
                tip.style.position = Position.Absolute;
                tip.style.maxWidth = 220;
                tip.style.whiteSpace = WhiteSpace.Normal;
                top.Add(tip);
                tip.BringToFront();
                tip.RegisterCallback<GeometryChangedEvent>(_ => Place(top));
                // Placement runs on every geometry change and once on the next frame, whichever
                // first has real sizes.
                tip.schedule.Execute(() => Place(top));
            });
            target.RegisterCallback<PointerLeaveEvent>(_ => Remove());
            // Without this, a tip could remain in its ancestor after the target leaves the panel.
            target.RegisterCallback<DetachFromPanelEvent>(_ => Remove());
        }

        /// <summary>A whole-second remainder in its widest units: "45s", "3m", "2h 5m", "1d 4h".</summary>
        public static string Duration(long seconds)
        {
            // Minutes round up, so 61s gives "2m" and 3601s gives "1h 1m". Zero or negative reads
            // "done".
            if (seconds <= 0) return "done";
            if (seconds < 60) return $"{seconds}s";
            var m = (seconds + 59) / 60;
            if (m < 60) return $"{m}m";
            var h = m / 60; m %= 60;
            return h < 24 ? (m == 0 ? $"{h}h" : $"{h}h {m}m") : $"{h / 24}d {h % 24}h";
        }

        /// <summary>Whole-percent readout of a 0..1 ratio: "12%".</summary>
        public static string Percent(double v) => $"{Math.Round(v * 100)}%";
    }
}
