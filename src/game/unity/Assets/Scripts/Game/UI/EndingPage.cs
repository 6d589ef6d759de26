/*
 * Builds the victory screen from a background, a text column and a footer button, and ties the
 * ending music to the page's lifetime: it starts when the root attaches to a panel and is cleared
 * with null on detach. The return button closes the session before showing the title page.
 */
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Victory page, shown once the dragon falls. Plays the ending music while attached and carries the
    /// village's own name.</summary>
    public sealed class EndingPage : Page
    {
        public EndingPage(AppRoot app) : base(app)
        {
            Root.RegisterCallback<AttachToPanelEvent>(_ => TownAudio.Piece(TownAudio.EndingMusic));
            Root.RegisterCallback<DetachFromPanelEvent>(_ => TownAudio.Piece(null));
        }

        protected override bool Scrolls => false;

        protected override void Build(VisualElement root)
        {
            root.AddToClassList("ending-screen");

            var bg = Ui.El("ending-bg");
            var scene = ArtLibrary.Load("ending/ending_scene");
            // Missing art leaves the background element without an image rather than failing.
            if (scene != null) bg.style.backgroundImage = new StyleBackground(scene);
            root.Add(bg);

            var col = Ui.El("ending-col");
            col.Add(Ui.Text("THE LONG NIGHT ENDS", "ending-title"));
            col.Add(Ui.El("ending-rule"));
            // Falls back to a fixed name when there is no village or its name is null or empty.
            string town = !string.IsNullOrEmpty(V?.State.Name) ? V.State.Name : "Hearthvale";
            col.Add(Ui.Text("The Ashen Dragon falls in the Dragon's Lair.", "ending-copy"));
            col.Add(Ui.Text("Dawn returns to " + town + ".", "ending-copy"));
            root.Add(col);

            var foot = Ui.El("ending-foot");
            foot.Add(Ui.Btn("Return to Title", ReturnToTitle, "title-btn ending-btn"));
            root.Add(foot);
        }

        private void ReturnToTitle()
        {
            Session.Close();
            App.Show("title");
        }
    }
}
