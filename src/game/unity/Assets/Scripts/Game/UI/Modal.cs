/*
 * Shows a page as a dialog: CreateOverlay puts a title row with a Close button and the page's Root
 * into a box on an overlay, and Close asks the app to remove it.
 */
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>A page shown in a dialog over the current screen.</summary>
    public abstract class Modal : Page
    {
        protected Modal(AppRoot app) : base(app) { }

        public abstract string Title { get; }

        public VisualElement Overlay { get; private set; }

        protected virtual bool Large => false;
        protected virtual bool Compact => false;

        public VisualElement CreateOverlay()
        {
            Overlay = Ui.El("overlay");
            // Large wins when a subclass sets both flags.
            var box = Ui.El(Large ? "modal large" : Compact ? "modal compact" : "modal");
            var head = Ui.Row(
                Ui.Text(Title, Compact ? "modal-title compact" : "modal-title"),
                Ui.Btn("Close", Close, "secondary small", true));
            head.style.marginBottom = Compact ? 4 : 6;
            box.Add(head);
            Root.RemoveFromClassList("screen");
            Root.AddToClassList("grow");
            // Adding Root to the box detaches it from any earlier parent, so calling CreateOverlay
            // again moves the page into the new overlay.
            box.Add(Root);
            Overlay.Add(box);
            Ui.OnTap(Overlay, () => { });
            return Overlay;
        }

        public virtual void Close()
        {
            App.CloseModal(this);
        }
    }
}
