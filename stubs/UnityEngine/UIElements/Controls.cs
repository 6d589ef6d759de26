// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        private readonly Action clickEvent;

        public Button(Action clickEvent)
        {
            this.clickEvent = clickEvent;
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) this.clickEvent?.Invoke(); });
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; } = new Color(1, 1, 1, 1);
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement content = new VisualElement();

        /// <summary>
        /// The mode is ignored here; Unity's constructor sets the view's mode from it.
        /// </summary>
        public ScrollView(ScrollViewMode mode)
        {
            HierarchyAdd(content);
        }

        public override VisualElement contentContainer => content;
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public Vector2 scrollOffset { get; set; }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        private T current;

        public string label { get; set; }

        public virtual T value
        {
            get => current;
            set
            {
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                var previous = current;
                current = value;
                // The change goes to the field alone, with no propagation; in Unity a ChangeEvent
                // also trickles down and bubbles up through the parents.
                Send(new ChangeEvent<T> { previousValue = previous, newValue = value }, false);
            }
        }
    }

    public class TextField : BaseField<string>
    {
        public int maxLength { get; set; } = -1;
        public override string value { get => base.value; set => base.value = maxLength >= 0 && value?.Length > maxLength ? value.Substring(0, maxLength) : value; }
    }

    public class DropdownField : BaseField<string>
    {
        public DropdownField(List<string> choices, int defaultIndex)
        {
            this.choices = choices ?? new List<string>();
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) value = this.choices[defaultIndex];
        }

        public List<string> choices { get; set; }
    }
}
