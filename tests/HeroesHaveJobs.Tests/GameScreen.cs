using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using HeroesHaveJobs.Game;
using HeroesHaveJobs.Game.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// The game runs on one engine stand-in per process: its tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeroesHaveJobs.Tests
{
    /// <summary>The game started as the Player starts it: the stand-in booted with a fresh data folder, its
    /// frames run, and the screen read and clicked by the texts a player sees.</summary>
    public sealed class GameScreen : IDisposable
    {
        public string DataDir { get; }

        /// <summary>What the game wrote to standard error; an exception there fails the test.</summary>
        private readonly StringWriter errors = new StringWriter();

        public GameScreen(int width = 960, int height = 540, string dataDir = null)
        {
            // The engine's state lives for the whole process, so whatever an earlier screen left
            // is cleared first.
            EngineHost.Reset();
            // Captured so that Run can fail the test on any exception the game prints.
            Console.SetError(errors);
            // A fresh folder by default, so no save from another test is loaded.
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "hhj-test-" + Guid.NewGuid().ToString("N"));
            Application.persistentDataPath = DataDir;
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            EngineHost.Boot(typeof(AppRoot).Assembly);
            // Frames run so the title screen is built before the test reads it.
            Run(0.5f);
        }

        public GameSession Session => GameSession.Instance;
        public Village Village => Session.Village;

        public void Run(float seconds)
        {
            // Steps of 0.05 s: half a second is 10 frames.
            EngineHost.RunFor(seconds, 0.05f);
            // The whole buffer is checked each time, so once an exception is printed, every later
            // Run throws too.
            if (errors.ToString().Contains("Exception")) throw new Xunit.Sdk.XunitException(errors.ToString());
        }

        /// <summary>Every element on screen, depth first.</summary>
        public IEnumerable<VisualElement> Elements() => EngineHost.Roots.SelectMany(Walk);

        private static IEnumerable<VisualElement> Walk(VisualElement e)
        {
            // A hidden element hides its whole subtree, even children whose own display is set.
            if (e.resolvedStyle.display == DisplayStyle.None) yield break;
            yield return e;
            foreach (var c in e.Children())
                foreach (var d in Walk(c)) yield return d;
        }

        public string Text => string.Join("\n", Elements().OfType<TextElement>().Select(t => t.text).Where(t => t.Length > 0));

        /// <summary>
        /// Matches on part of the text; Button and Holding need the whole text.
        /// </summary>
        public bool Shows(string text) => Elements().OfType<TextElement>().Any(t => t.text.Contains(text));

        /// <summary>The last button on screen (modals lie on top) whose own text, or whose label, is this.</summary>
        public Button Button(string text) =>
            Elements().OfType<Button>().LastOrDefault(b => b.text == text || b.Children().OfType<Label>().Any(l => l.text == text))
            ?? throw new Xunit.Sdk.XunitException($"No button \"{text}\" on screen:\n{Text}");

        public void Click(string text) => Click(Button(text));

        public void Click(VisualElement target, Vector2 at = default)
        {
            EngineHost.Click(target, at);
            // A few frames run so the click's effects reach the screen.
            Run(0.3f);
        }

        /// <summary>A new village named through the title screen, its intro skipped and its guide closed.</summary>
        public void Found(string name = "Oakvale")
        {
            Click("New Game");
            Type(name);
            Click("Begin");
            Click("Skip");
            Run(2f);
            if (Screen.width > Screen.height) Click("Let's begin");   // the guide shows in landscape only
        }

        /// <summary>A tap on the landscape town picture at a fraction of its 1280x720 art, drawn "cover".</summary>
        public void TapTown(float fx, float fy)
        {
            var scene = Elements().OfType<TownScene>().Single();
            Rect r = scene.contentRect;
            // "Cover" scales the art by the larger ratio and centres it, cropping what overflows.
            // At 960x540, k is 0.75 and there is no offset. At 540x960, k is 1.333, the art is
            // 1706.7 wide and starts at −583.3.
            float k = Mathf.Max(r.width / 1280f, r.height / 720f);
            Click(scene, new Vector2((r.width - 1280f * k) / 2f + fx * 1280f * k, (r.height - 720f * k) / 2f + fy * 720f * k));
        }

        /// <summary>The village's clock moved on, then frames run.</summary>
        public void Later(long seconds)
        {
            // Moves the village's own clock, not engine time.
            Village.SyncTime(Village.State.Now + seconds);
            Run(0.5f);
        }

        /// <summary>A card, tile or row on screen (the last one: modals lie on top) with this text in it.</summary>
        public VisualElement Holding(string cls, string text) =>
            Elements().Where(e => e.ClassListContains(cls)).LastOrDefault(e => Inside(e).OfType<TextElement>().Any(l => l.text == text))
            ?? throw new Xunit.Sdk.XunitException($"No {cls} with \"{text}\" on screen:\n{Text}");

        /// <summary>Everything below an element, depth first.</summary>
        public static IEnumerable<VisualElement> Inside(VisualElement e) => e.Children().SelectMany(c => Inside(c).Prepend(c));

        public void Type(string value)
        {
            // The last text field on screen, so a modal's field wins over one beneath it.
            Elements().OfType<TextField>().Last().value = value;
            Run(0.1f);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            // A folder that was never created gives DirectoryNotFoundException, an IOException, so
            // it is ignored.
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
