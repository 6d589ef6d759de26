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

        public GameScreen(int width = 960, int height = 540, string dataDir = null)
        {
            EngineHost.Reset();
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "hhj-test-" + Guid.NewGuid().ToString("N"));
            Application.persistentDataPath = DataDir;
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            EngineHost.Boot(typeof(AppRoot).Assembly);
            Run(0.5f);
        }

        public GameSession Session => GameSession.Instance;
        public Village Village => Session.Village;

        public void Run(float seconds) => EngineHost.RunFor(seconds, 0.05f);

        /// <summary>Every element on screen, depth first.</summary>
        public IEnumerable<VisualElement> Elements() => EngineHost.Roots.SelectMany(Walk);

        private static IEnumerable<VisualElement> Walk(VisualElement e)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) yield break;
            yield return e;
            foreach (var c in e.Children())
                foreach (var d in Walk(c)) yield return d;
        }

        public string Text => string.Join("\n", Elements().OfType<TextElement>().Select(t => t.text).Where(t => t.Length > 0));

        public bool Shows(string text) => Elements().OfType<TextElement>().Any(t => t.text.Contains(text));

        /// <summary>The last button on screen (modals lie on top) whose own text, or whose label, is this.</summary>
        public Button Button(string text) =>
            Elements().OfType<Button>().LastOrDefault(b => b.text == text || b.Children().OfType<Label>().Any(l => l.text == text))
            ?? throw new Xunit.Sdk.XunitException($"No button \"{text}\" on screen:\n{Text}");

        public void Click(string text) => Click(Button(text));

        public void Click(VisualElement target, Vector2 at = default)
        {
            EngineHost.Click(target, at);
            Run(0.3f);
        }

        public void Type(string value)
        {
            Elements().OfType<TextField>().Last().value = value;
            Run(0.1f);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
