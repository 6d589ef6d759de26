using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    // World map — a read-only lens. The graph is drawn as an overlay in exactly the
    // coordinates the game data gives it: the art is authored to the same 1920x1080
    // viewport the data's MapPosition is measured in, so node (40,50) sits over
    // the same 40%,50% of the picture everywhere.
    public sealed class WorldMapView
    {

        /// <summary>
        /// Same percentages as the 1280×720 effects data, so both line up on the same painting.
        /// </summary>
        public static readonly Vector2 Size = new Vector2(1920, 1080);   // authored map size in reference pixels
        /// <summary>
        /// Example: a 1920×600 view gives fit 0.556 and full cover 1.0. Cover is capped at 0.694,
        /// so the map is 1333×750, 293 px in from the left and 75 px over the top and bottom.
        /// </summary>
        const float MaxCrop = 1.25f;                              // allowed overhang per axis, as a fraction
        const float Dash = 7;                                     // route dash length
        const float Gap = 5;                                      // route gap

        static readonly Color32 Route = new Color32(255, 220, 120, 240);
        static readonly Color32 Preview = new Color32(255, 248, 230, 220);


        readonly GameData d;
        readonly Village v;
        readonly Func<MapNodeDef, VisualElement> actions;        // caller supplies context buttons for the card
        readonly System.Action onVillageEnter;                  // village is the hub; the caller opens the village overlay
        readonly Action<int> onExpeditionTap;                   // open this ongoing run's expedition detail
        readonly VisualElement map;

        readonly Dictionary<int, VisualElement> expeditionMarkers = new Dictionary<int, VisualElement>();
        /// <summary>
        /// Keyed by ordered node pair; each edge is stored both ways so any route can be walked in
        /// either direction.
        /// </summary>
        readonly Dictionary<(string, string), Vector2[]> roads = new Dictionary<(string, string), Vector2[]>();
        public readonly VisualElement Root;
        readonly VisualElement tip;
        readonly VisualElement card;
        readonly VisualElement partyCard;   // selected ongoing expedition
        readonly Image tipIcon;
        readonly Label tipName;
        Label partyPhaseLabel, partyTimeLabel;
        readonly AppRoot app;
        ExpeditionPhase? partyCardPhase;
        bool partyCardRecalled;

        // A hover message that swells out of nowhere beside its node exists only until
        // the pointer moves, and could otherwise land half off the edge of the window.
        Vector2 tipAt;
        Vector2 fittedView;
        IVisualElementScheduledItem fitJob;

        // Zoom follows the frame, not the mouse wheel.
        float scale = 1;
        Vector2 tipPos = new Vector2(float.NaN, float.NaN);   // last placed position, so an unchanged answer is not rewritten


        // SelectedExpedition persists the same way Selected does, so a party opened
        // elsewhere still has its detail waiting after a page switch.
        public static string Selected;
        public static int? SelectedExpedition;

        public WorldMapView(AppRoot app, Func<MapNodeDef, VisualElement> actions, System.Action onVillageEnter = null, Action<int> onExpeditionTap = null)
        {
            this.app = app;
            d = app.Session.Data;
            v = app.Session.Village;
            this.actions = actions;
            this.onVillageEnter = onVillageEnter;
            this.onExpeditionTap = onExpeditionTap;

            foreach (var e in d.Map.Edges)
            {
                var pts = new List<Vector2> { NodePoint(e.From) };
                // Bend points arrive as percentages and are kept in reference pixels like the
                // nodes.
                if (e.Path != null) pts.AddRange(e.Path.Select(Percent));
                pts.Add(NodePoint(e.To));
                roads[(e.From, e.To)] = pts.ToArray();
                // The forward array is copied before the reversal, so the two directions do not
                // share points.
                pts.Reverse();
                roads[(e.To, e.From)] = pts.ToArray();
            }

            Root = Ui.El("world");
            Root.style.overflow = Overflow.Hidden;

            map = Ui.El("map");
            map.style.position = Position.Absolute;
            map.style.backgroundImage = new StyleBackground(ArtLibrary.Load("world/world_map"));
            Root.Add(map);

            // Size arrives after construction; fitting at construction time would use garbage.
            // Fit once, then again only when the window is *substantially* resized — resizing
            // the graph for a 0.1% difference is pure waste.
            Root.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Each geometry change cancels the pending fit, so a burst of resizes runs Fit
                // once.
                fitJob?.Pause();
                fitJob = Root.schedule.Execute(Fit);   // debounced
            });

            Root.RegisterCallback<AttachToPanelEvent>(_ => { TownAudio.Map(true); TownAudio.Region(null); });
            Root.RegisterCallback<DetachFromPanelEvent>(_ => TownAudio.Map(false));

            // Empty sea is a cancel — the route is a view setting, not a locked plan to undo
            Root.RegisterCallback<ClickEvent>(e =>
            {
                // Only taps on bare map or root clear the selection; taps on nodes and cards
                // target other elements.
                if (e.target == map || e.target == Root)
                {
                    Select(null);
                    SelectExpedition(null);
                }
            });

            map.generateVisualContent += Draw;
            // WorldFx hooks itself onto the map's repaint and scheduler, so no reference is kept
            // here.
            new WorldFx(map);

            foreach (var n in d.Map.Nodes)
            {
                var el = Ui.El("map-node");
                el.style.left = Length.Percent((float)n.Position.X);
                el.style.top = Length.Percent((float)n.Position.Y);
                el.AddToClassList(n.Type.ToString().ToLowerInvariant());
                if (!string.IsNullOrEmpty(n.Region)) el.AddToClassList($"region-{n.Region}");
                el.Add(Ui.El("map-dot"));
                if (n.Dungeon != null && v.State.Cleared.Contains(n.Dungeon))
                    el.AddToClassList("cleared");

                el.RegisterCallback<PointerEnterEvent>(_ => ShowTip(n));
                el.RegisterCallback<PointerLeaveEvent>(_ => tip.style.display = DisplayStyle.None);

                Ui.OnTap(el, () =>
                {
                    // Without a village callback, the village node selects like any other site.
                    if (onVillageEnter != null && n.Type == NodeType.Village)
                        onVillageEnter();
                    else
                        Select(n.Id);
                });

                map.Add(el);
            }

            tip = Ui.El("map-tip town-plate");
            tip.pickingMode = PickingMode.Ignore;
            tip.style.display = DisplayStyle.None;
            tipIcon = Ui.Icon(null, 32);
            tipName = Ui.Text("", "map-tip-name");
            tip.Add(tipIcon);
            tip.Add(tipName);
            // On the map, not the root: the tip moves and clips with the map.
            map.Add(tip);

            card = Ui.El("map-card");
            Root.Add(card);

            partyCard = Ui.El("map-card map-party-card");
            partyCard.style.display = DisplayStyle.None;
            Root.Add(partyCard);

            // Persisted selection outlives the node it pointed at.
            if (Selected != null && !d.Nodes.ContainsKey(Selected)) Selected = null;
            if (SelectedExpedition != null)
            {
                var run = v.FindExpedition(SelectedExpedition.Value);
                // A run with a report has finished and no longer has a party card.
                if (run == null || run.Report != null) SelectedExpedition = null;
            }

            // Markers refresh first: a selected run with no map spot is dropped there, so the
            // check below sees only a live one.
            RefreshExpeditionMarkers();
            if (SelectedExpedition != null) { Selected = null; SelectExpedition(SelectedExpedition); }
            else Select(Selected);
        }

        public void Select(string id)
        {
            // A site or expedition card belongs to the one target at a time, so choosing
            // any on-site node clears the ongoing-expedition card and its route.
            if (id != null) SelectExpedition(null);
            Selected = id;
            card.Clear();
            card.style.display = id == null ? DisplayStyle.None : DisplayStyle.Flex;
            // The route preview depends on Selected, so the map must repaint even when the
            // selection clears.
            map.MarkDirtyRepaint();
            if (id == null) return;

            var n = d.Nodes[id];
            if (onVillageEnter != null && n.Type == NodeType.Village)
            {
                // The village is the controller; the world map only leads back to it.
                card.style.display = DisplayStyle.None;
                onVillageEnter();
                return;
            }

            card.Add(Ui.Row(
                Ui.Icon(ArtLibrary.Load(n.Sprite), 36),
                Ui.Text(n.Name, "map-card-title grow"),
                Ui.Btn("x", () => Select(null), "map-card-close")));

            var info = Ui.El();
            info.Add(Ui.Text(n.Description, "muted small"));
            if (!string.IsNullOrEmpty(n.Region))
            {
                // Region is non-empty here, so only its first letter is raised: "coast" becomes
                // "Coast".
                string region = char.ToUpperInvariant(n.Region[0]) + n.Region.Substring(1);
                info.Add(Ui.Text($"Region: {region}", "small good"));
            }
            // Site conditions are left out while the site is on cooldown or a party is already
            // bound for it.
            if (!v.SiteOnCooldown(id) && !v.SiteHasActiveExpedition(id))
                foreach (var c in v.ConditionsAt(id))
                    info.Add(ConditionUi.Line(d, c));

            // Dungeon nodes show the range of power you could be asked to bring so you
            // don't send the wrong party. Undiscovered sites get no power readout at all.
            if (n.Level != null && v.ShowExpeditionPower(id))
            {
                double lo = v.RecommendedPower(id, ExpeditionDifficulty.Normal);
                double hi = v.RecommendedPower(id, ExpeditionDifficulty.Nightmare);
                info.Add(Ui.Text($"Power {lo:0}–{hi:0}  (Normal–Mythic)", "small"));
                // The low bound comes from Normal and the high one from Nightmare, matching the
                // power range above.
                var (lLo, _) = v.DungeonLootLevels(id, ExpeditionDifficulty.Normal);
                var (_, lHi) = v.DungeonLootLevels(id, ExpeditionDifficulty.Nightmare);
                info.Add(Ui.Text($"Gear lv {lLo}–{lHi}", "small"));
            }
            else if (n.Level != null && !v.ShowExpeditionPower(id))
            {
                info.Add(Ui.Text("Power unknown", "muted small"));
            }

            // Hint at the missing conditions so the player isn't blocked silently.
            if (!string.IsNullOrEmpty(n.Dungeon))
            {
                var entry = v.CanEnterSite(n.Dungeon);
                if (!entry.Ok)
                    info.Add(Ui.Text(entry.Error, "small bad"));
            }

            if (v.SiteOnCooldown(id))
                info.Add(Ui.Text($"Cooldown: {v.SiteCooldownRemaining(id)}s", "small bad"));
            if (v.SiteHasActiveExpedition(id))
                info.Add(Ui.Text("A party is already bound for this place.", "small bad"));

            // A site explains whether its boss still waits.
            if (n.Dungeon != null && d.Dungeons.TryGetValue(n.Dungeon, out var dungeon))
            {
                bool cleared = v.State.Cleared.Contains(dungeon.Id);
                if (dungeon.Boss)
                    info.Add(Ui.Text(cleared ? "Boss slain" : "A boss lurks here", cleared ? "muted small" : "small"));
                else if (cleared) info.Add(Ui.Text("Cleared", "muted small"));
            }
            card.Add(info);

            // Context is the caller's business: the caller supplies any buttons for this node.
            var extra = actions?.Invoke(n);
            if (extra != null) card.Add(extra);
        }

        // Selecting an ongoing expedition hides the site card and shows the party card.
        public void SelectExpedition(int? id)
        {
            // Clearing the expedition leaves the site card as it is; only a real selection hides
            // it.
            if (id != null)
            {
                Selected = null;
                card.Clear();
                card.style.display = DisplayStyle.None;
            }
            SelectedExpedition = id;
            RefreshPartyCard();
            map.MarkDirtyRepaint();
        }

        // Routine motion updates only the text that changes; a phase change (badge,
        // tile class) rebuilds the card so the status readout never goes stale.
        void TickPartyCard()
        {
            if (SelectedExpedition is not int id) return;
            var e = v.FindExpedition(id);
            if (e == null || e.Report != null) { SelectExpedition(null); return; }
            v.TryExpeditionMapSpot(e, out var phase, out _, out _);
            // A phase or recall change alters the badge, tiles and buttons, so only a full rebuild
            // is correct.
            if (partyCardPhase != phase || partyCardRecalled != e.Recalled) { RefreshPartyCard(); return; }
            // Clamped so an overdue run reads 0m 0s; 125 seconds left reads "2m 5s".
            long left = Math.Max(0L, e.CompletesAt - v.State.Now);
            if (partyTimeLabel != null)
                partyTimeLabel.text = v.ShowExpeditionPower(e.Node)
                    ? $"{left / 60}m {left % 60}s · power {e.PartyPower:0} vs {e.SitePower:0}"
                    : $"{left / 60}m {left % 60}s · power {e.PartyPower:0}";
        }

        void RefreshPartyCard()
        {
            if (partyCard == null) return;
            partyCard.Clear();
            // Labels are dropped with the old content so a tick never writes to detached elements.
            partyPhaseLabel = partyTimeLabel = null;
            partyCardPhase = null;
            if (SelectedExpedition is not int id) { partyCard.style.display = DisplayStyle.None; return; }
            var e = v.FindExpedition(id);
            if (e == null || e.Report != null) { SelectedExpedition = null; partyCard.style.display = DisplayStyle.None; return; }
            partyCard.style.display = DisplayStyle.Flex;
            // An unknown node falls back to its raw id rather than failing the card.
            string siteName = d.Nodes.TryGetValue(e.Node, out var sn) ? sn.Name : e.Node;

            v.TryExpeditionMapSpot(e, out var phase, out _, out _);
            partyCardPhase = phase;
            partyCardRecalled = e.Recalled;
            long left = Math.Max(0L, e.CompletesAt - v.State.Now);
            string phaseName = PhaseLabel(phase, e.Recalled);

            partyCard.Add(Ui.Row(Ui.Text(siteName, "map-card-title grow"), Ui.Btn("x", () => SelectExpedition(null), "map-card-close")));
            partyPhaseLabel = Ui.Text($"{e.Difficulty} · {phaseName}", "small");
            partyCard.Add(partyPhaseLabel);
            // Raw site power stays off the card until the site has been visited.
            partyTimeLabel = Ui.Text(v.ShowExpeditionPower(e.Node)
                ? $"{left / 60}m {left % 60}s · power {e.PartyPower:0} vs {e.SitePower:0}"
                : $"{left / 60}m {left % 60}s · power {e.PartyPower:0}", "muted small");
            partyCard.Add(partyTimeLabel);

            var tiles = Ui.El("row wrap party-tiles");
            foreach (var m in e.Party)
            {
                var h = v.FindHero(m.Hero);
                // Party members whose hero cannot be found get no tile.
                if (h == null) continue;
                var tile = Ui.El(m.Dead ? "party-tile dead" : "party-tile");
                tile.Add(Ui.Icon(ArtLibrary.Hero(d, h), 56));
                HeroQuickCard.Attach(tile, app, h);
                tiles.Add(tile);
            }
            partyCard.Add(tiles);

            // A party already heading home has nothing to recall — say so instead of
            // offering a no-op button.
            if (phase == ExpeditionPhase.Returning || e.Recalled)
                partyCard.Add(Ui.Text("Already heading home.", "muted small"));
            else
                partyCard.Add(Ui.Btn("Recall", () =>
                {
                    var r = v.RecallExpedition(SelectedExpedition.Value);
                    app.Act(r, r.Ok ? "They turn for home." : null);
                    RefreshPartyCard();
                    map.MarkDirtyRepaint();
                }, "danger small wide"));
        }

        static string PhaseLabel(ExpeditionPhase phase, bool recalled)
        {
            string s = phase switch
            {
                ExpeditionPhase.MarchingOut => "Marching out",
                ExpeditionPhase.Fighting => "Fighting",
                ExpeditionPhase.Returning => "Coming home",
                _ => phase.ToString(),
            };
            // Adds the suffix only before the return leg, e.g. "Fighting (recalled)"; a returning
            // party is just "Coming home".
            return recalled && phase != ExpeditionPhase.Returning ? s + " (recalled)" : s;
        }

        /// One marker per ongoing run (not per shared node) so two parties at
        /// the same site stay legible. Parties walk their own route.
        public void RefreshExpeditionMarkers()
        {
            if (map == null) return;
            // A missing runs list is treated as empty, which removes every marker below.
            var open = (v.State.ExpeditionRuns ?? new List<ExpeditionRun>())
                .Where(e => e.Report == null).ToList();
            var live = new HashSet<int>();
            foreach (var e in open)
            {
                // A run without a map spot gets no marker and is not live, so any old marker for
                // it is removed below.
                if (!v.TryExpeditionMapSpot(e, out var phase, out var path, out float t)) continue;
                live.Add(e.Id);
                if (!expeditionMarkers.TryGetValue(e.Id, out var el))
                {
                    el = Ui.El("party-marker expedition");
                    el.style.position = Position.Absolute;
                    // Dark shadow stamp behind the bright sigil — icons are near-white on
                    // transparent and vanish on this painted map without it.
                    var shadow = Ui.Icon(null, 36, "phase-badge-shadow");
                    shadow.tintColor = new Color(0.05f, 0.03f, 0.08f, 0.85f);
                    shadow.pickingMode = PickingMode.Ignore;
                    el.Add(shadow);
                    el.Add(Ui.Icon(null, 36, "phase-badge-icon"));
                    if (onExpeditionTap != null)
                        Ui.OnTap(el, () => onExpeditionTap(e.Id));
                    else
                        el.pickingMode = PickingMode.Ignore;   // marker is decorative until wired
                    map.Add(el);
                    expeditionMarkers[e.Id] = el;
                }

                // Every phase class is cleared first so a marker never carries two at once.
                // MarchingOut becomes "marchingout".
                foreach (var cls in new[] { "marchingout", "fighting", "returning" })
                    el.EnableInClassList(cls, false);
                el.EnableInClassList(phase.ToString().ToLowerInvariant(), true);

                string siteName = d.Nodes.TryGetValue(e.Node, out var n) ? n.Name : e.Node;
                long left = Math.Max(0, e.CompletesAt - v.State.Now);
                string phaseName = PhaseLabel(phase, e.Recalled);
                el.tooltip = $"{siteName} · {e.Difficulty} · {phaseName} · {left}s";

                var p = PointAlongPath(path, t);
                // The path point is in reference pixels; converting it to percent keeps the marker
                // placed at any map scale.
                el.style.left = Length.Percent(p.x / Size.x * 100f);
                el.style.top = Length.Percent(p.y / Size.y * 100f);
                SetPhaseBadge(el, phase);
            }
            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (int id in expeditionMarkers.Keys.Where(id => !live.Contains(id)).ToList())
            { expeditionMarkers[id].RemoveFromHierarchy(); expeditionMarkers.Remove(id); }
            // A selected run that is no longer live closes its card; otherwise its text is
            // refreshed.
            if (SelectedExpedition is int sel && !live.Contains(sel)) { SelectExpedition(null); }
            else if (SelectedExpedition != null) TickPartyCard();
            map.MarkDirtyRepaint();
        }

        // Each phase gets its own badge art; no art means the marker is hidden.
        static void SetPhaseBadge(VisualElement marker, ExpeditionPhase phase)
        {
            var icon = marker.Q<Image>(className: "phase-badge-icon");
            var shadow = marker.Q<Image>(className: "phase-badge-shadow");
            if (icon == null) return;
            string sprite = phase switch
            {
                ExpeditionPhase.MarchingOut => "icons/map/phase_outbound",
                ExpeditionPhase.Fighting => "icons/map/phase_fight",
                ExpeditionPhase.Returning => "icons/map/phase_return",
                _ => null,
            };
            var tex = sprite != null ? ArtLibrary.Load(sprite) : null;
            icon.image = tex;
            if (shadow != null) shadow.image = tex;
            // A phase with no badge art hides the whole marker, shadow included.
            marker.style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// Place along the exact painted route: `t` is forward fraction of route
        /// (0 home, 1 site). Path nodes are not equal spacing — polyline length wins.
        Vector2 PointAlongPath(List<string> path, float t)
        {
            // An empty path puts the party at the start node; a single node puts it on that node.
            if (path == null || path.Count == 0) return NodePoint(d.Map.StartNode);
            if (path.Count == 1) return NodePoint(path[0]);
            float total = 0;
            for (int i = 0; i + 1 < path.Count; i++)
                total += RoadLength(path[i], path[i + 1]);
            // If every leg has no stored road the total is zero, and the party sits at the end of
            // the path.
            if (total <= 0) return NodePoint(path[path.Count - 1]);
            // Example: legs of 300 and 100 with t 0.9 give target 360. That passes the first leg
            // and lands 60 into the second, i.e. RoadPoint at 0.6.
            float target = Mathf.Clamp01(t) * total;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                float seg = RoadLength(path[i], path[i + 1]);
                if (target <= seg)
                    return RoadPoint(path[i], path[i + 1], seg > 0 ? target / seg : 1f);
                target -= seg;
            }
            return NodePoint(path[path.Count - 1]);
        }

        /// Route from the start node to the site on the card.
        List<string> PreviewPath()
        {
            if (Selected == null) return null;
            string from = d.Map.StartNode;

            var p = Routes.Find(d, from, Selected);
            if (p == null || p.Count == 0)
                return null;
            // The start node goes in front so the first pair Dashed walks begins there.
            p.Insert(0, from);
            return p;
        }

        void Draw(MeshGenerationContext ctx)
        {
            var painter = ctx.painter2D;
            painter.lineCap = LineCap.Round;
            painter.lineWidth = 3;

            // The selected ongoing party paints its own route, in a cooler colour on
            // the way home; nothing is drawn while it fights.
            if (v.State.ExpeditionRuns != null && SelectedExpedition is int selected
                && v.FindExpedition(selected) is { Report: null } sel
                && v.TryExpeditionMapSpot(sel, out var selPhase, out var selPath, out _)
                && selPhase != ExpeditionPhase.Fighting)
            {
                Dashed(painter, selPath, selPhase == ExpeditionPhase.Returning
                    ? new Color32(180, 220, 255, 220) : Route);
            }

            // Player's journey plan from the start, drawn separately so it can never
            // be read as a route there and back.
            var plan = PreviewPath();
            if (plan != null) Dashed(painter, plan, Preview);
        }

        void Dashed(Painter2D p, List<string> path, Color32 color)
        {
            p.strokeColor = color;
            float offset = 0;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                // Pairs with no stored road are skipped; no straight line is drawn between them.
                if (!roads.TryGetValue((path[i], path[i + 1]), out var pts)) continue;
                for (int j = 1; j < pts.Length; j++)
                {
                    // roads are in reference pixels; the painter works in display pixels
                    var a = pts[j - 1] * scale;
                    var b = pts[j] * scale;
                    float seg = Vector2.Distance(a, b);
                    var dir = seg > 0 ? (b - a) / seg : Vector2.zero;
                    float into = 0;
                    while (into < seg)
                    {
                        // the pattern lives on the whole route, not on each segment separately
                        float phase = offset % (Dash + Gap);
                        // With a 7 px dash and 5 px gap the period is 12. At offset 10 the step is
                        // in the gap and lasts 2 px; at offset 3 it is a dash of 4 px, each cut
                        // short at the segment end.
                        float step = Mathf.Min(phase < Dash ? Dash - phase : (Dash + Gap) - phase, seg - into);
                        if (phase < Dash)
                        {
                            p.BeginPath();
                            p.MoveTo(a + dir * into);
                            p.LineTo(a + dir * (into + step));
                            p.Stroke();
                        }
                        into += step;
                        offset += step;
                    }
                }
            }
        }

        /// The dot's name — a Label on the card is too small to convey at a glance what a dot is.
        void ShowTip(MapNodeDef node)
        {
            tipIcon.image = ArtLibrary.Load(node.Sprite);   // emblem echoes the dot
            tipName.text = node.Name;
            tipAt = Percent(node.Position);
            tipPos = new Vector2(float.NaN, float.NaN);   // fresh content, so remeasure unconditionally
            // Shown while unpositioned: a display:none element lays out at size 0, and
            // measuring that is how a message ends up anywhere but where its node is.
            tip.style.display = DisplayStyle.Flex;
            tip.BringToFront();
            // Placed on the next scheduler pass, once layout has given the tip a real size.
            tip.schedule.Execute(PlaceTip);
        }

        void PlaceTip()
        {
            // The pointer may have left before this ran; a hidden tip stays where it was.
            if (tip.resolvedStyle.display == DisplayStyle.None) return;
            Vector2 size = tip.layout.size;          // the real pixel size
            // Not laid out yet, so this retries on the next pass until a size exists.
            if (float.IsNaN(size.x) || size.x <= 0) { tip.schedule.Execute(PlaceTip); return; }

            Vector2 view = Root.contentRect.size;
            Vector2 mapPos = new Vector2(map.layout.x, map.layout.y);   // current pan offset
            // tipAt is in reference pixels; times scale it lands in the displayed map's pixels.
            Vector2 anchor = tipAt * scale;         // the node's centre, in current map coordinates

            float left = anchor.x - size.x / 2;
            float top = anchor.y - size.y - 10;
            // Example: a node at y 20 with a 40 px tip would sit at -30. Once that is above the 4
            // px margin it flips to 12 px below the node.
            if (top + mapPos.y < 4f) top = anchor.y + 12;           // above the node, below when clipped by the window
            // The map may be panned off-window, so the bounds subtract its offset to keep a 4 px
            // margin inside the view.
            left = Mathf.Clamp(left, 4f - mapPos.x, view.x - mapPos.x - size.x - 4f);   // left/top are map-local

            // Only touch the style when the answer actually changed.
            if (!float.IsNaN(tipPos.x) && Mathf.Abs(tipPos.x - left) < 0.5f && Mathf.Abs(tipPos.y - top) < 0.5f)
                return;
            tipPos = new Vector2(left, top);
            tip.style.left = left;
            tip.style.top = top;
        }

        void Fit()
        {
            Vector2 view = Root.contentRect.size;
            if (float.IsNaN(view.x) || view.x <= 0 || view.y <= 0) return;
            if ((view - fittedView).sqrMagnitude < 0.25f) return;   // <0.5px is invisible
            float fit = Mathf.Min(view.x / Size.x, view.y / Size.y);
            // Fills as much of the frame as possible, but crops at most 25% beyond a full fit on
            // either axis.
            float cover = Mathf.Min(Mathf.Max(view.x / Size.x, view.y / Size.y), fit * MaxCrop);
            Vector2 displayed = Size * cover;                                        // what actually fills the frame
            float left = (view.x - displayed.x) / 2;
            float top = (view.y - displayed.y) / 2;

            fittedView = view;
            // Dashed and PlaceTip read scale, so it must be set before the repaint and the tip
            // placement below.
            scale = cover;
            map.style.width = displayed.x;
            map.style.height = displayed.y;
            map.style.left = left;
            map.style.top = top;
            map.MarkDirtyRepaint();   // the route is drawn in node coordinates, so it has to be redrawn at the new scale

            if (tip.resolvedStyle.display != DisplayStyle.None)
            {
                tipPos = new Vector2(float.NaN, float.NaN);   // the node moved with the map, so the old answer is stale
                PlaceTip();
            }
        }

        // percent of the viewport → authored map pixels
        static Vector2 Percent(MapPosition p) => new Vector2((float)p.X / 100f * Size.x, (float)p.Y / 100f * Size.y);
        public Vector2 NodePoint(string id) => Percent(d.Nodes[id].Position);

        public float RoadLength(string x, string y)
        {
            // A same-node pair or one with no stored road has length zero, which PointAlongPath
            // treats as instant.
            if (x == y || !roads.TryGetValue((x, y), out var p)) return 0;
            float sum = 0;
            for (int i = 1; i < p.Length; i++) sum += Vector2.Distance(p[i - 1], p[i]);
            return sum;
        }

        public Vector2 RoadPoint(string x, string y, float t)
        {
            // With no road, the point stays on the first node for every t.
            if (x == y || !roads.TryGetValue((x, y), out var p)) return NodePoint(x);
            float total = 0;
            for (int i = 1; i < p.Length; i++) total += Vector2.Distance(p[i - 1], p[i]);
            float target = Mathf.Clamp01(t) * total;
            for (int i = 1; i < p.Length; i++)
            {
                float seg = Vector2.Distance(p[i - 1], p[i]);
                // Zero-length segments are passed over so the division never uses a zero divisor.
                if (target <= seg && seg > 0) return Vector2.Lerp(p[i - 1], p[i], target / seg);
                target -= seg;
            }
            return p[p.Length - 1];
        }
    }
}
