/*
 * Shows the world map edge to edge and gives the view three callbacks: what a node's panel offers,
 * a way back to the village, and expedition selection. Build makes a new view each time, while
 * Frame only refreshes the expedition markers on the current one.
 */
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>The world map. Expedition markers refresh every frame without a full rebuild (Frame),
    /// so the map does not blink.</summary>
    public sealed class MapPage : Page
    {
        private WorldMapView mapView;

        public MapPage(AppRoot app) : base(app) { }

        protected override bool Scrolls { get { return false; } }

        protected override void Build(VisualElement root)
        {
            root.style.paddingLeft = root.style.paddingRight = root.style.paddingTop = 0;
            // Declared before construction so the selection callback can capture it; by the time a
            // marker is picked, it holds the built view.
            WorldMapView view = null;
            view = new WorldMapView(App,
                node =>
                {
                    // The first check that fails supplies the panel: nothing for a village, then
                    // the dungeon's entry rule, a party already heading there, the cooldown, and
                    // only then the planning button.
                    if (node.Type == NodeType.Village) return null;
                    if (!string.IsNullOrEmpty(node.Dungeon))
                    {
                        var entry = V.CanEnterSite(node.Dungeon);
                        if (!entry.Ok) return Ui.Text(entry.Error, "small bad");
                    }
                    if (V.SiteHasActiveExpedition(node.Id)) return Ui.Text("A party is already bound for this place.", "small bad");
                    if (V.SiteOnCooldown(node.Id)) return Ui.Text("Cooldown: " + V.SiteCooldownRemaining(node.Id) + "s", "small bad");
                    return Ui.Btn("Plan an expedition", () => App.OpenModal(new ExpeditionModal(App, node.Id)), "wide");
                },
                () => App.Show("village"),
                id => view.SelectExpedition(id));
            mapView = view;
            mapView.Root.AddToClassList("fill");
            root.Add(mapView.Root);
            mapView.RefreshExpeditionMarkers();
        }

        /// <summary>
        /// Before the first Build, mapView is null and this does nothing.
        /// </summary>
        public override void Frame() => mapView?.RefreshExpeditionMarkers();
    }
}
