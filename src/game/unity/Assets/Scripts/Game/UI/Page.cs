/*
 * Base for app screens: a subclass fills the page's Root through Build, and Rebuild clears
 * everything and calls Build again, inside a vertical scroll view unless Scrolls is false. Updates
 * registered through OnTick run once when registered and again on each Tick. Rebuild drops them,
 * so only the new build's updates remain.
 */
using System;
using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>A screen of the app, built into its root and rebuilt on demand.</summary>
    public abstract class Page
    {
        protected readonly AppRoot App;
        private ScrollView scroll;
        private readonly List<Action> ticks = new List<Action>();

        public VisualElement Root { get; } = Ui.El("screen");

        protected Page(AppRoot app)
        {
            App = app;
        }

        protected GameSession Session => App.Session;
        protected Village V => Session.Village;
        protected GameData D => Session.Data;

        protected virtual bool Scrolls => true;

        /// <summary>
        /// StoragePage overrides this to report true while the pointer is over its shelves.
        /// </summary>
        public virtual bool HoldRebuild => false;

        protected abstract void Build(VisualElement root);

        /// <summary>Clears the page and builds it again, keeping the scroll position.</summary>
        public void Rebuild()
        {
            // The first rebuild has no scroll view yet and keeps zero; later rebuilds read the
            // offset of the view about to be discarded.
            Vector2 offset = scroll?.scrollOffset ?? Vector2.zero;
            Root.Clear();
            ticks.Clear();
            if (Scrolls)
            {
                scroll = new ScrollView(ScrollViewMode.Vertical);
                scroll.AddToClassList("grow");
                scroll.contentContainer.AddToClassList("page-body");
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                Root.Add(scroll);
                Build(scroll.contentContainer);
                // Applied on a later scheduler pass rather than now, so the new content can lay
                // out first.
                scroll.schedule.Execute(() => { scroll.scrollOffset = offset; });
                return;
            }
            Build(Root);
        }

        public virtual void Frame() { }

        public void Tick()
        {
            foreach (Action update in ticks) update();
        }

        /// <summary>Runs the update now and again on every tick until the next rebuild.</summary>
        protected void OnTick(Action update)
        {
            ticks.Add(update);
            update();
        }

        protected VisualElement Section(VisualElement parent, string title)
        {
            parent.Add(Ui.Text(title, "section-title"));
            // Returns parent itself, so content after the title goes into the same container.
            return parent;
        }

        protected void Act(Result result, string success = null)
        {
            App.Act(result, success);
        }
    }
}
