/*
 * Builds the town page and the building detail sheet. On wide screens VillagePage hands a
 * TownScene three callbacks: one names a plot id, one says whether it is lit, and one routes a
 * click to a page, a building interior or a BuildingModal. On narrow screens it builds a scrolling
 * list of place tiles and one tile per building instead. BuildingModal reads the building's
 * definition from D and its live state from V, then stacks a header, the current effects, the
 * upgrade block and the section for its category. The infirmary and inn sections keep themselves
 * current with callbacks scheduled every 250 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>The town page: a scene of the town on wide screens, a list of places and
    /// buildings on narrow ones.</summary>
    public sealed class VillagePage : Page
    {
        public VillagePage(AppRoot app) : base(app) { }

        // The scene is fixed art that must sit against the page's edges.
        protected override bool Scrolls => !App.Wide;

        /// <summary>
        /// The layout is chosen from App.Wide each time the page is built. Setting
        /// StyleKeyword.Null removes the inline padding so the stylesheet's values apply, which
        /// keeps a zero set by a wide build on this same root from lingering.
        /// </summary>
        protected override void Build(VisualElement root)
        {
            if (App.Wide)
            {
                // The chained assignment zeroes the left, right and top padding. Bottom padding
                // keeps its stylesheet value.
                root.style.paddingLeft = root.style.paddingRight = root.style.paddingTop = 0;
                TownView(root);
            }
            else
            {
                root.style.paddingLeft = root.style.paddingRight = root.style.paddingTop = StyleKeyword.Null;
                TownList(root);
            }
        }

        /// <summary>The town scene, with each area's name, whether it is lit and what a click opens.</summary>
        private void TownView(VisualElement root) => root.Add(new TownScene(
            TownName, TownActive, OpenInTown));

        /// <summary>A ground-plot area's name.</summary>
        public string PlaceName(string id) => TownName(id);

        /// <summary>A ground-plot area's name: castle, town gate, storehouse or building.</summary>
        private string TownName(string id) => id switch
        {
            "place.heroes" => "Castle",
            "place.gate" => "Town gate",
            "place.storage" => "Storehouse",
            _ => D.Buildings[id].Name,
        };

        /// <summary>Whether a plot cell shows as active: places always, workshops once a hero
        /// works there, other buildings once built.</summary>
        private bool TownActive(string id)
        {
            // Any id without the "building." prefix (castle, gate, storehouse) is always lit.
            if (!id.StartsWith("building."))
            {
                return true;
            }
            var building = D.Buildings[id];
            // Shops light up only while at least one hero works there, whatever their level. A
            // level 2 shop with no workers stays dark. Every other building lights up at level 1.
            return building.Category == BuildingCategory.Shop
                ? V.Workers(id).Count > 0
                : V.Level(id) > 0;
        }

        /// <summary>A scene click: the castle, gate and storehouse open their pages; a building
        /// with an interior opens it; any other building opens its detail sheet.</summary>
        private void OpenInTown(string id)
        {
            // The checks run in order, so "building.storehouse" goes to the storage page before
            // the interior check and never opens an interior or a modal.
            if (id == "place.heroes") { App.Show("heroes"); return; }
            if (id == "place.gate") { App.Show("map"); return; }
            if (id == "place.storage" || id == "building.storehouse") { App.Show("storage"); return; }
            if (BuildingPage.HasInterior(id)) { App.ShowBuilding(id); return; }
            App.OpenModal(new BuildingModal(App, id));
        }

        /// <summary>Narrow screens: the town as a list of places and buildings.</summary>
        private void TownList(VisualElement root)
        {
            // V is read into a local once so every figure in the header comes from the same value.
            var v = V;
            Section(root, v.State.Name);
            root.Add(Ui.Text(
                $"{v.State.Heroes.Count}/{v.PopulationCap} heroes   " +
                $"{v.FreeBeds}/{v.Beds} beds free   {v.State.Visitors.Count} visitors", "muted"));

            Section(root, "Around town");
            var places = Ui.El("row wrap");
            // The castle tile counts heroes for which CanDepart holds, shown against the total
            // roster.
            int free = v.State.Heroes.Count(v.CanDepart);
            // Each place tile routes by page key ("map", "work", "heroes", "storage"), and its
            // icon is borrowed from existing data art. The map uses the start node's sprite.
            places.Add(Place("World map", "Plan Normal / Heroic / Mythic expeditions",
                ArtLibrary.Load(D.Nodes[D.Map.StartNode].Sprite), "map"));
            places.Add(Place("Shops", $"{v.State.Heroes.Count(h => h.Activity == HeroActivity.Working)} heroes working",
                ArtLibrary.Load(D.Professions["profession.blacksmith"].Icon), "work"));
            places.Add(Place("Castle", $"{free} of {v.State.Heroes.Count} free",
                ArtLibrary.Load(D.Classes["class.knight"].Art.Portrait), "heroes"));
            // The sum adds quantities across all stacks, not distinct items. With 3 ore and 2 wood
            // the tile shows "5 items".
            places.Add(Place("Storehouse", $"{v.State.Inventory.Values.Sum()} items",
                ArtLibrary.Item(D, "item.material.ore"), "storage"));
            root.Add(places);

            Section(root, "Buildings");
            var grid = Ui.El("row wrap");
            // Every building in D.BuildingList gets a tile in list order, built or not.
            foreach (var b in D.BuildingList)
            {
                grid.Add(BuildingTile(b));
            }
            root.Add(grid);
        }

        /// <summary>
        /// A place tile has a 56 px icon, a title and a muted detail line. Tapping it shows the
        /// page named by the key.
        /// </summary>
        private VisualElement Place(string name, string detail, Texture2D icon, string page)
        {
            var tile = Ui.El("card tile place");
            tile.Add(Ui.Icon(icon, 56));
            tile.Add(Ui.Text(name, "title"));
            tile.Add(Ui.Text(detail, "muted small"));
            Ui.OnTap(tile, () => App.Show(page));
            return tile;
        }

        /// <summary>
        /// On narrow screens a building tile always opens the detail sheet, even when the scene
        /// would open an interior. Level 0 reads "Not built". Otherwise it reads level over
        /// MaxLevel, such as "Level 2/5".
        /// </summary>
        private VisualElement BuildingTile(BuildingDef b)
        {
            int level = V.Level(b.Id);
            var tile = Ui.El("card tile");
            tile.Add(Ui.Icon(ArtLibrary.Load(b.Sprite), 64));
            tile.Add(Ui.Text(b.Name, "small"));
            tile.Add(Ui.Text(level == 0 ? "Not built" : $"Level {level}/{b.MaxLevel}", "muted"));

            // The category lines are separate ifs, so a tile gains only the line for its own
            // category.
            if (b.Category == BuildingCategory.ArenaMaster)
            {
                tile.Add(Ui.Text($"{V.State.Visitors.Count} visitors", "small good"));
            }
            if (b.Category == BuildingCategory.Healer)
            {
                tile.Add(Ui.Text($"{V.FreeBeds}/{V.Beds} beds free", "small"));
            }
            if (b.Category == BuildingCategory.Shop)
            {
                // Slots are summed over every profession the building allows. With 2 slots for one
                // profession and 1 for another, the line reads "n/3 working".
                int slots = b.AllProfessions.Sum(p => V.WorkerSlots(b.Id, p));
                tile.Add(Ui.Text($"{V.Workers(b.Id).Count}/{slots} working", "small"));
            }
            // "Can upgrade" appears only when the full upgrade check passes, so costs and
            // requirements are all met.
            if (V.CanUpgrade(b.Id).Ok)
            {
                tile.Add(Ui.Text("Can upgrade", "small good"));
            }
            Ui.OnTap(tile, () => App.OpenModal(new BuildingModal(App, b.Id)));
            return tile;
        }
    }

    /// <summary>
    /// Adds the classes and returns the same element, so it can be chained inside a constructor
    /// expression such as Ui.Col(...).AddTo("grow").
    /// </summary>
    internal static class VisualElementExtensions
    {
        public static VisualElement AddTo(this VisualElement e, string classes)
        {
            Ui.AddClasses(e, classes);
            return e;
        }
    }

    /// <summary>A building's detail sheet: its level and effects, the next upgrade, and the
    /// section that belongs to its category.</summary>
    public sealed class BuildingModal : Modal
    {
        /// <summary>
        /// The id is the only state the modal keeps. B looks the definition up again on every
        /// access.
        /// </summary>
        private readonly string buildingId;

        public BuildingModal(AppRoot app, string buildingId) : base(app) => this.buildingId = buildingId;

        private BuildingDef B => D.Buildings[buildingId];
        public override string Title => B.Name;

        protected override void Build(VisualElement root)
        {
            var b = B;
            int level = V.Level(b.Id);
            root.Add(Ui.Row(Ui.Icon(ArtLibrary.Load(b.Sprite), 72), Ui.Col(
                Ui.Text(level == 0 ? "Not built yet" : $"Level {level} of {b.MaxLevel}", "title"),
                Ui.Text(b.Description, "muted")).AddTo("grow")));

            // At may return null for the current level, so the effects line is skipped when there
            // is no entry or it has no effects.
            var now = b.At(level)?.Effects;
            if (now != null && now.Count > 0)
            {
                root.Add(Ui.Text(string.Join("   ",
                    now.Select(kv => $"{EffectName(kv.Key)}: {kv.Value}")), "small"));
            }

            // The town hall is picked out by its id, not its category, so only that building shows
            // the craft band and the logs button.
            if (b.Id == "building.town_hall")
            {
                root.Add(Ui.Text($"Craft band: shops make gear up to level {V.CraftBand}.", "small good"));
                root.Add(Ui.Btn("Town logs",
                    () => App.OpenModal(new TownLogsModal(App)), "secondary wide"));
            }

            // The upgrade block always comes before the category section. A building whose
            // category matches none of the checks below gets only the header, effects and upgrade.
            UpgradeSection(root);
            if (b.Category == BuildingCategory.Shop)
            {
                Section(root, "Workers");
                root.Add(WorkPage.ShopCard(App, b.Id, false));
            }
            if (b.Category == BuildingCategory.Healer)
            {
                InnSection(root);
            }
            if (b.Category == BuildingCategory.ArenaMaster)
            {
                VisitorsSection(root);
            }
            if (b.Category == BuildingCategory.Graveyard)
            {
                GraveSection(root);
            }
        }

        /// <summary>
        /// Known effect keys get display names. Any other key is shown as its raw string.
        /// </summary>
        private static string EffectName(string key) => key switch
        {
            "workers" => "Workers",
            "populationCap" => "Max heroes",
            "innBeds" => "Infirmary beds",
            "visitorSlots" => "Inn places",
            _ => key,
        };

        private void UpgradeSection(VisualElement root)
        {
            // A null next level means the building is at its maximum, so only the "Fully upgraded"
            // heading is added.
            var next = V.NextLevel(buildingId);
            Section(root, next == null ? "Fully upgraded" : $"Upgrade to level {next.Level}");
            if (next == null)
            {
                return;
            }
            // A missing cost counts as an empty Cost, so the gold chip shows a need of 0 and is
            // green.
            var cost = next.Cost ?? new Cost();
            var row = Ui.El("row wrap");
            // Gold always uses the icon of the first currency in the economy data.
            row.Add(CostChip(ArtLibrary.Load(D.Economy.Currencies[0].Icon), cost.Gold, V.State.Gold));
            if (cost.Reputation > 0)
            {
                // Reputation appears only when the level asks for some. N0 groups digits, so 12500
                // reads "12,500".
                row.Add(Ui.Text($"Reputation {V.State.Reputation:N0}/{cost.Reputation:N0}  ",
                    V.State.Reputation >= cost.Reputation ? "small good" : "small bad"));
            }
            foreach (var stack in V.UpgradeItemCost(buildingId))
            {
                // Each item chip's tooltip uses the item's display name when V knows the item, and
                // its raw id otherwise.
                row.Add(CostChip(ArtLibrary.Item(D, stack.Item), stack.Quantity, V.Count(stack.Item),
                    V.Item(stack.Item)?.Name ?? stack.Item));
            }
            if (next.Effects != null && next.Effects.Count > 0)
            {
                row.Add(Ui.Text("  then " + string.Join(", ",
                    next.Effects.Select(kv => $"{EffectName(kv.Key)} {kv.Value}")), "small good"));
            }
            root.Add(row);
            // Each prerequisite line is green when the required building has reached the needed
            // level, red when not.
            foreach (var req in next.Requires)
            {
                bool met = V.Level(req.Building) >= req.Level;
                root.Add(Ui.Text($"Needs {D.Buildings[req.Building].Name} level {req.Level}", met ? "small good" : "small bad"));
            }
            // The check runs once at build time. When it fails, its error text becomes the button
            // label and check.Ok is passed to the button along with it. The success message uses
            // next.Level captured here.
            var check = V.CanUpgrade(buildingId);
            root.Add(Ui.Btn(check.Ok ? "Upgrade" : check.Error, () =>
                Act(V.Upgrade(buildingId), $"{D.Buildings[buildingId].Name} reached level {next.Level}."), "wide", check.Ok));
        }

        /// <summary>One cost figure (have/need) with its currency art; red when short.</summary>
        private static VisualElement CostChip(Texture2D icon, int need, int have, string name = null)
        {
            // A chip reads " have/need" and is red when short. Have 40 against need 50 gives "
            // 40/50" in red. The tooltip is set only when a name is passed.
            var chip = Ui.Row(Ui.Icon(icon, 18), Ui.Text($" {have}/{need}", have >= need ? "small good" : "small bad"));
            chip.style.marginRight = 10;
            chip.style.marginBottom = 4;
            if (name != null) { chip.tooltip = name; }
            return chip;
        }

        /// <summary>The travelers staying at the inn, refreshed every quarter second.</summary>
        private void VisitorsSection(VisualElement root)
        {
            Section(root, "Travelers at the Inn");
            // InnSlots.Build returns its element and, through the out parameter, the update
            // delegate. The delegate is scheduled on that element's own scheduler.
            VisualElement body = InnSlots.Build(App, out var update);
            body.schedule.Execute(update).Every(250);
            root.Add(body);
        }

        /// <summary>The infirmary: beds, who is healing in them and for how long.</summary>
        private void InnSection(VisualElement root)
        {
            // The title is kept in a variable so Tick can rewrite the free-bed count without a
            // rebuild.
            var title = Ui.Text($"Beds ({V.FreeBeds}/{V.Beds} free)", "section-title");
            root.Add(title);
            root.Add(Ui.Text("Wounded heroes heal here on the wall clock. They leave when ready, " +
                             "or you can discharge them early.", "muted small"));
            var column = Ui.El("col inn-beds");
            // The sleeper list is snapshotted at build time. Tick compares the live count against
            // it.
            var sleepers = V.Sleepers;
            var timers = new List<(int id, Label label)>();
            // There is one row per bed, and the first sleepers.Count rows are filled in list
            // order.
            for (int i = 0; i < V.Beds; i++)
            {
                var row = Ui.El("card inn-bed-row");
                if (i < sleepers.Count)
                {
                    var hero = sleepers[i];
                    int id = hero.Id;
                    row.AddToClassList("taken");
                    row.Add(Ui.Icon(ArtLibrary.Hero(D, hero, true), 36));
                    var timer = Ui.Text("", "muted small");
                    row.Add(Ui.Col(Ui.Text(hero.Name, "small"), timer).AddTo("grow"));
                    // A timer stores the hero's id, not the hero, so each tick looks the hero up
                    // again.
                    timers.Add((id, timer));
                    // The potion button is optional, and a null result adds nothing.
                    var potion = HeroDetail.PotionButton(App, hero);
                    if (potion != null)
                    {
                        row.Add(potion);
                    }
                }
                else
                {
                    row.Add(Ui.Text("Free bed", "muted small"));
                }
                column.Add(row);
            }
            root.Add(column);
            if (sleepers.Count == 0)
            {
                root.Add(Ui.Text("No one is recovering right now.", "muted"));
            }
            // Tick rebuilds the whole sheet when the sleeper count changes or a tracked hero is
            // gone or out of the infirmary. Otherwise it recomputes each countdown from the real
            // UTC clock. A HealedAt 125 s ahead reads "healing, 2m 5s". A HealedAt of 0 or in the
            // past reads "ready".
            void Tick()
            {
                title.text = $"Beds ({V.FreeBeds}/{V.Beds} free)";
                // A change in the number of sleepers, or a sleeper no longer recovering, rebuilds.
                if (V.Sleepers.Count != sleepers.Count)
                {
                    Rebuild();
                    return;
                }
                foreach (var (id, label) in timers)
                {
                    var hero = V.FindHero(id);
                    if (hero == null || hero.Activity != HeroActivity.Infirmary)
                    {
                        Rebuild();
                        return;
                    }
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The remaining time is clamped at zero before the cast to int.
                    int remaining = hero.HealedAt > 0 ? (int)Math.Max(0, hero.HealedAt - now) : 0;
                    label.text = remaining > 0 ? $"healing, {FmtHeal(remaining)}" : "ready";
                    // The "good" and "muted" classes are toggled as a pair, so a label carries
                    // exactly one of them.
                    label.EnableInClassList("good", remaining <= 0);
                    label.EnableInClassList("muted", remaining > 0);
                }
            }
            // Tick runs once immediately so the labels are filled before the first 250 ms
            // interval. It is then scheduled on the column and also passed to OnTick.
            Tick();
            column.schedule.Execute(Tick).Every(250);
            OnTick(Tick);
        }

        /// <summary>A countdown for the infirmary's bedside timers.</summary>
        private static string FmtHeal(int seconds)
            => seconds < 60 ? $"{seconds}s" : $"{seconds / 60}m {seconds % 60}s";

        /// <summary>A grave row's age: the fall's wall time as long ago.</summary>
        private string GraveAgo(long unix)
        {
            // Age is measured against the game state's Now, not the system clock, and is clamped
            // at zero. Integer division truncates, so 7200 s gives "2h ago" and 90000 s gives "1d
            // ago".
            long age = Math.Max(0, V.State.Now - unix);
            return age < 60 ? $"{age}s ago"
                : age < 3600 ? $"{age / 60}m ago"
                : age < 24 * 3600 ? $"{age / 3600}h ago"
                : $"{age / 86400}d ago";
        }

        /// <summary>
        /// The fallen list is walked in reverse, so its last entry is shown first. When the list is
        /// empty, only the placeholder line appears.
        /// </summary>
        private void GraveSection(VisualElement root)
        {
            Section(root, "Here lie");
            if (V.State.Fallen.Count == 0)
            {
                root.Add(Ui.Text("No graves yet. May it stay that way.", "muted"));
            }
            foreach (var f in V.State.Fallen.AsEnumerable().Reverse())
            {
                string where = null;
                // The place is shown by its node name when it is a known node id, as raw text when
                // it is unknown, and left out when empty.
                if (!string.IsNullOrEmpty(f.Place) && D.Nodes.TryGetValue(f.Place, out var node))
                {
                    where = node.Name;
                }
                else if (!string.IsNullOrEmpty(f.Place))
                {
                    where = f.Place;
                }
                string when = f.DiedAt > 0 ? GraveAgo(f.DiedAt) : null;
                // Place and age join as "place · age". Either one alone is shown by itself, and
                // with neither the line reads "unknown".
                string how = where != null && when != null ? $"{where} · {when}" : (where ?? when ?? "unknown");
                // The job is blank when the fallen hero had no profession or its id is not in the
                // data.
                string job = f.Profession != null && D.Professions.TryGetValue(f.Profession, out var pr)
                    ? pr.Name : "";
                // An unknown class id is shown as is.
                string role = D.Classes.TryGetValue(f.Class, out var c) ? c.Name : f.Class;
                // The second line reads "job. how." when there is a job, and just "how" when there
                // is none.
                root.Add(Ui.El("card",
                    Ui.Row(Ui.Text($"{f.Name}, {role}", "title grow"),
                        HeroDetail.FallenPowerLabel(V, f, "small", true)),
                    Ui.Text(string.IsNullOrEmpty(job) ? how : $"{job}. {how}.", "muted")));
            }
        }
    }
}
