// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler { }

    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        internal bool stopped;
        public void StopPropagation() => stopped = true;
    }

    public abstract class PointerEventBase : EventBase
    {
        internal Vector2 world;
        public Vector3 localPosition { get; internal set; }
    }

    public sealed class ClickEvent : PointerEventBase { }
    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerEnterEvent : PointerEventBase { }
    public sealed class PointerLeaveEvent : PointerEventBase { }
    public sealed class AttachToPanelEvent : EventBase { }
    public sealed class DetachFromPanelEvent : EventBase { }
    public sealed class GeometryChangedEvent : EventBase { }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<(Type type, Action<EventBase> callback, bool trickle)> callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase =>
            callbacks.Add((typeof(TEventType), e => callback((TEventType)e), useTrickleDown == TrickleDown.TrickleDown));

        public bool HasBubbleUpHandlers() => callbacks.Exists(c => !c.trickle);

        internal void Invoke(EventBase evt, bool trickle)
        {
            foreach (var c in callbacks.ToArray())
            {
                // Once stopped, this element's remaining callbacks are skipped too; Unity's
                // StopPropagation still runs the current element's other handlers, and only
                // StopImmediatePropagation halts them.
                if (evt.stopped) return;
                if (c.type != evt.GetType() || c.trickle != trickle) continue;
                if (evt is PointerEventBase p && this is VisualElement ve)
                    p.localPosition = new Vector3(p.world.x - ve.worldBound.x, p.world.y - ve.worldBound.y, 0);
                try { c.callback(evt); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            }
        }

        // To the target only (both phases), or from the root down (trickle) and back up (bubble).
        internal void Send(EventBase evt, bool propagate)
        {
            evt.target = this;
            var path = new List<CallbackEventHandler> { this };
            if (propagate)
                for (var p = (this as VisualElement)?.hierarchyParent; p != null; p = p.hierarchyParent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !evt.stopped; i--) path[i].Invoke(evt, true);
            for (int i = 0; i < path.Count && !evt.stopped; i++) path[i].Invoke(evt, false);
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }
}
