// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
// EngineHost is the one part that is not Unity's: the host (console player, tests) drives the engine through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<UIDocument> Panels = new();

        private static readonly RuntimeInitializeLoadType[] Order =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        public static bool Running { get; internal set; }

        public static IReadOnlyList<VisualElement> Roots =>
            Panels.Where(d => d != null).Select(d => d.ownPanel.visualTree).ToList();

        // Runs the [RuntimeInitializeOnLoadMethod] methods of these assemblies in Unity's order.
        public static void Boot(params Assembly[] assemblies)
        {
            Running = true;
            var methods = new List<(MethodInfo m, RuntimeInitializeLoadType when)>();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a) methods.Add((m, a.loadType));
            }
            foreach (var when in Order)
                foreach (var (m, w) in methods)
                    if (w == when) m.Invoke(null, null);
        }

        // One frame: time, Update, LateUpdate, due scheduled items, layout, GeometryChangedEvent, generateVisualContent, audio.
        public static void Frame(float deltaSeconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaSeconds;
            Time.clock += deltaSeconds;
            foreach (var b in GameObject.Live()) (b as MonoBehaviour)?.Send("Update");
            foreach (var b in GameObject.Live()) (b as MonoBehaviour)?.Send("LateUpdate");

            var due = new List<ScheduledItem>();
            long now = ScheduledItem.Now;
            foreach (var e in Attached())
            {
                e.scheduled.RemoveAll(i => i.done);
                foreach (var i in e.scheduled) if (!i.paused && now >= i.next) due.Add(i);
            }
            foreach (var i in due)
            {
                if (i.paused || i.done) continue;
                if (i.interval > 0) i.next = now + i.interval; else i.done = true;
                try { i.action?.Invoke(); }
                catch (Exception ex) { Debug.LogError(ex.ToString()); }
            }

            for (int pass = 0; pass < 4; pass++)
            {
                var changed = new List<VisualElement>();
                foreach (var d in Panels.ToArray())
                    if (d != null) d.ownPanel.visualTree.Layout(new Rect(0, 0, Screen.width, Screen.height), Vector2.zero, changed);
                if (changed.Count == 0) break;
                foreach (var e in changed) if (e.panel != null) e.Send(new GeometryChangedEvent(), false);
            }
            foreach (var e in Attached())
                if (e.dirty) { e.dirty = false; e.generateVisualContent?.Invoke(new MeshGenerationContext()); }

            foreach (var b in GameObject.Live()) (b as AudioSource)?.Advance(deltaSeconds);
        }

        public static void RunFor(float seconds, float step = 1f / 60f)
        {
            for (float t = 0; t < seconds - step * 0.001f; t += step) Frame(step);
        }

        // Destroys every object and clears panels and time: a fresh start for the next Boot.
        public static void Reset()
        {
            GameObject.DestroyAll();
            Object.Generation++;
            Panels.Clear();
            Resources.Reset();
            PlayerPrefs.Reset();
            Screen.SetResolution(960, 540, FullScreenMode.Windowed);
            Time.clock = Time.unscaledDeltaTime = 0;
            Time.frameCount = 0;
            Running = false;
        }

        public static void Click(VisualElement target, Vector2 localPosition = default)
        {
            Pointer(target, new PointerDownEvent(), localPosition, true);
            Pointer(target, new PointerUpEvent(), localPosition, true);
            Pointer(target, new ClickEvent(), localPosition, true);
        }

        public static void PointerEnter(VisualElement target) => Pointer(target, new PointerEnterEvent(), default, false);
        public static void PointerLeave(VisualElement target) => Pointer(target, new PointerLeaveEvent(), default, false);
        public static void PointerMove(VisualElement target, Vector2 localPosition) => Pointer(target, new PointerMoveEvent(), localPosition, true);

        private static void Pointer(VisualElement target, PointerEventBase evt, Vector2 local, bool propagate)
        {
            evt.world = new Vector2(target.worldBound.x + local.x, target.worldBound.y + local.y);
            target.Send(evt, propagate);
        }

        private static List<VisualElement> Attached()
        {
            var all = new List<VisualElement>();
            void Walk(VisualElement e) { all.Add(e); foreach (var k in e.HierarchyChildren) Walk(k); }
            foreach (var d in Panels.ToArray()) if (d != null) Walk(d.ownPanel.visualTree);
            return all;
        }
    }
}
