using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Opening narration over four hand-painted scenes: why there are heroes at all, what
    /// happened to turn the industry into a job, who the player is, and what the run is about. Tap to
    /// read on, Skip to leave. The epic title track plays beneath, and a voice clip narrates each
    /// panel; if a clip is missing the panel simply times out on its own.</summary>
    public sealed class IntroPage : Page
    {
        private static readonly string[] Lines =
        {
            "Once, heroes were paid in gold and glory. Then the dragon came.",
            "It took the Obsidian Citadel, the sea lanes, and every coin the Adventurers' Guild ever had.",
            "With no guild to pay them, the heroes did what heroes never do. They got jobs.",
            "You are the mayor of {0}. Put them to work, arm them well, and when they are ready, send them across the sea.",
        };

        /// <summary>
        /// Extra seconds left on a panel after its clip before it moves on alone.
        /// </summary>
        private const float LingerSeconds = 1.6f;

        /// <summary>
        /// Static, and kept across scene loads, so every intro reuses one voice source.
        /// </summary>
        private static AudioSource voice;
        private int scene;
        private bool finishing;
        private IVisualElementScheduledItem next;

        public IntroPage(AppRoot app) : base(app)
        {
            // Music lifecycle lives in these two events: whatever tears the panel down (skip, tap, and
            // later the splash→guide switch) silences the audio and restores the village track.
            Root.RegisterCallback<AttachToPanelEvent>(_ => { TownAudio.Piece(TownAudio.TitleMusic); TownAudio.Duck(true); });
            Root.RegisterCallback<DetachFromPanelEvent>(_ => { StopAudio(); TownAudio.Duck(false); TownAudio.Piece(null); });
        }

        /// <summary>
        /// Resetting started to -1 makes the next Build play scene 0 afresh.
        /// </summary>
        public void Begin() { scene = 0; started = -1; finishing = false; }

        protected override bool Scrolls { get { return false; } }

        // Observers tick every frame to refresh gold and badges; on this page that restarted the
        // voice and the dwell timer continuously.
        public override bool HoldRebuild { get { return true; } }

        private int started = -1;

        protected override void Build(VisualElement root)
        {
            root.AddToClassList("intro-screen");
            var bg = Ui.El("intro-bg");
            var art = ArtLibrary.Load($"intro/intro_{scene + 1}");
            if (art != null) bg.style.backgroundImage = new StyleBackground(art);
            root.Add(bg);
            // The class is added a moment after the element exists, so the style change from
            // unshown to shown can take effect.
            bg.schedule.Execute(() => bg.AddToClassList("shown")).StartingIn(30);

            // Falls back to a default name when there is no village or its name is empty.
            string city = V?.State.Name is { Length: > 0 } n ? n : "Hearthvale";
            var text = Ui.Text(string.Format(Lines[scene], city), "intro-line");
            var band = Ui.El("intro-band", text);
            root.Add(band);

            // One dot per scene, the current one lit.
            var dots = Ui.El("row intro-dots");
            for (int i = 0; i < Lines.Length; i++)
                dots.Add(Ui.El(i == scene ? "intro-dot on" : "intro-dot"));
            band.Add(dots);

            // A separate corner button carries the one label that must stay, because a row of four
            // anonymous dots gives no way back out.
            root.Add(Ui.Btn("Skip", Finish, "secondary small intro-skip"));
            bg.RegisterCallback<PointerUpEvent>(_ => Advance());
            band.RegisterCallback<PointerUpEvent>(_ => Advance());

            // Rebuilds of the same scene must not restart the voice or the timer.
            if (started != scene) { started = scene; Play(root); }
        }

        private void Play(VisualElement root)
        {
            // Only one automatic advance may be pending at a time.
            next?.Pause();
            var clip = Resources.Load<AudioClip>($"audio/intro_{scene + 1}");
            float seconds = 7f;
            if (clip != null)
            {
                if (voice == null)
                {
                    var go = new GameObject("IntroVoice");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    voice = go.AddComponent<AudioSource>();
                    voice.playOnAwake = false;
                }
                voice.Stop(); voice.clip = clip;
                // Narration follows the sound setting; muted, the clip still times the panel.
                voice.volume = TownAudio.SoundOn ? 1f : 0f; voice.Play();
                seconds = clip.length;
            }
            // Example: a 5.4s clip schedules the advance at 7000ms. Without a clip it is 8600ms.
            next = root.schedule.Execute(Advance).StartingIn((long)((seconds + LingerSeconds) * 1000f));
        }

        private void Advance()
        {
            // Taps that land after finishing are ignored.
            if (finishing) return;
            next?.Pause();
            if (scene + 1 >= Lines.Length) { Finish(); return; }
            scene++;
            Rebuild();
        }

        private void Finish()
        {
            // Skip and the last advance can both arrive here; only the first starts the fade.
            if (finishing) return;
            finishing = true;
            StopAudio();
            // Through black: a white frame between the intro and a guide's white panel read as a flash.
            App.FadeThroughBlack(App.EnterVillageWithGuide, 800);
        }

        private void StopAudio()
        {
            next?.Pause();
            next = null;
            if (voice != null) voice.Stop();
        }
    }
}
