/*
 * Builds the interior screen for one building: a full-size scene drawn busy or idle, then a panel
 * whose sections are picked from the building's id and definition. These include Town Hall taxes
 * and reputation, inn beds, visitor slots, the graveyard list, a production flow, worker slots and
 * upgrade costs. Live sections register callbacks through OnTick, and some also schedule a 250 ms
 * refresh; each call re-reads village state from V and data from D rather than caching it.
 * Assigning, unassigning and upgrading go through App modals or Act, and Leave returns to the
 * "village" page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    public sealed class BuildingPage : Page
    {
        /// <summary>
        /// Must be set before the page builds; while it is null, Build adds nothing.
        /// </summary>
        public string BuildingId;

        public BuildingPage(AppRoot app) : base(app) { }

        /// <summary>Buildings get one local back-out button. The bottom row owns travel.</summary>
        protected override bool Scrolls => false;

        /// <summary>
        /// True only for ids that have an entry in InteriorScene.Rooms, the same id Build passes to
        /// the scene.
        /// </summary>
        public static bool HasInterior(string buildingId) => InteriorScene.Rooms.ContainsKey(buildingId);

        protected override void Build(VisualElement root)
        {
            if (BuildingId == null) return;
            // Clears top and side padding so the scene reaches the edges; bottom padding is left
            // as the base page set it.
            root.style.paddingTop = root.style.paddingRight = root.style.paddingLeft = 0;
            // The scene is drawn as working when any hero of any profession is assigned here.
            bool working = V.Workers(BuildingId).Count > 0;
            var scene = new InteriorScene(BuildingId, working);
            scene.AddToClassList("fill");
            root.Add(scene);

            var b = D.Buildings[BuildingId];
            // The graveyard gets no level badge and no upgrade section. The visitors hall gets the
            // inn panel style and the visitor list, while "building.inn" separately gets the bed
            // list.
            bool isGrave = b.Id == "building.graveyard";
            bool isInn = b.Id == "building.visitors_hall";
            var panel = Ui.El(isInn ? "interior-panel inn-panel" : "interior-panel");
            var head = Ui.Row(Ui.Text(PanelTitle(b), "interior-title grow"));
            if (!isGrave) head.Add(Ui.Text($"Level {V.Level(b.Id)}", "interior-badge"));
            head.AddToClassList("interior-head");
            panel.Add(head);
            var body = new ScrollView(ScrollViewMode.Vertical);
            body.AddToClassList("interior-body");
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            body.Add(Ui.Text(b.Description, "interior-desc"));
            if (b.Id == "building.town_hall")
            {
                body.Add(Ui.Text($"Craft band: items up to level {V.CraftBand}", "small good"));
                body.Add(TaxBar());
                body.Add(Ui.Btn("Town logs", () => App.OpenModal(new TownLogsModal(App)), "wide", true));
                body.Add(TownHallReputation());
            }
            if (b.Id == "building.inn") body.Add(InnBeds());
            if (isInn) body.Add(VisitorsList());
            if (isGrave) body.Add(FallenList());
            // Production and worker sections appear only for buildings whose definition names a
            // profession.
            if (b.Profession != null)
            {
                body.Add(Production(b));
                body.Add(Workers(b));
            }
            if (!isGrave) body.Add(Upgrade(b));
            panel.Add(body);
            panel.Add(Ui.Btn("Leave", () => App.Show("village"), "secondary wide interior-leave", true));
            root.Add(panel);
        }

        /// <summary>
        /// Only the jeweler's title is spelled out; every other building shows its name
        /// upper-cased.
        /// </summary>
        static string PanelTitle(BuildingDef b) => b.Id == "building.jewelers" ? "JEWELER'S" : b.Name.ToUpperInvariant();

        /// <summary>
        /// Shows one row per bed. The first beds hold current sleepers with a countdown label, and
        /// the rest read "Free bed". Sleepers beyond the bed count get no row, and at most six
        /// waiting wounded are listed.
        /// </summary>
        VisualElement InnBeds()
        {
            var box = Ui.El("col inn-beds");
            var sleepers = V.Sleepers;
            var waiting = V.WaitingWounded;
            var timers = new List<(int id, Label label)>();
            for (int i = 0; i < V.Beds; i++)
            {
                if (i < sleepers.Count)
                {
                    var when = Ui.Text("", "muted small");
                    box.Add(PatientRow(sleepers[i], when, "taken"));
                    timers.Add((sleepers[i].Id, when));
                }
                else box.Add(Ui.El("inn-bed-row", Ui.Text("Free bed", "muted small")));
            }
            foreach (var h in waiting.Take(6))
                box.Add(PatientRow(h, Ui.Text("Waiting for a bed", "small bad"), "waiting"));
            // Compares live counts against the snapshot taken when the list was built. Any change
            // in sleepers or waiting wounded, or a timed hero who is gone or no longer in the
            // infirmary, rebuilds the whole page instead of patching rows.
            void Refresh()
            {
                if (V.Sleepers.Count != sleepers.Count || V.WaitingWounded.Count != waiting.Count)
                {
                    Rebuild();
                    return;
                }
                foreach (var (id, label) in timers)
                {
                    var h = V.FindHero(id);
                    if (h == null || h.Activity != HeroActivity.Infirmary) { Rebuild(); return; }
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // A HealedAt of zero or a time already past gives 0, which shows "ready" in
                    // the good style. For example, HealedAt = now + 125 shows "2m 5s".
                    int left = h.HealedAt > 0 ? (int)Math.Max(0, h.HealedAt - now) : 0;
                    label.text = left > 0 ? FmtHeal(left) : "ready";
                    label.EnableInClassList("good", left <= 0);
                    label.EnableInClassList("muted", left > 0);
                }
            }
            Refresh();
            // Runs every 250 ms as well as on each game tick, so the seconds count down smoothly
            // between ticks.
            box.schedule.Execute(Refresh).Every(250);
            OnTick(Refresh);
            return box;
        }

        VisualElement PatientRow(Hero h, Label status, string kind)
        {
            var row = Ui.El("inn-bed-row " + kind);
            row.Add(Ui.Icon(ArtLibrary.Hero(D, h), 36));
            row.Add(Ui.Col(Ui.Text(h.Name, "small"), status).AddTo("grow"));
            // A potion button is added only when HeroDetail returns one for this hero.
            var use = HeroDetail.PotionButton(App, h);
            if (use != null) row.Add(use);
            return row;
        }

        /// <summary>
        /// Has no hour unit: 59 gives "59s", 125 gives "2m 5s" and 3700 gives "61m 40s".
        /// </summary>
        static string FmtHeal(int seconds) => seconds < 60 ? $"{seconds}s" : $"{seconds / 60}m {seconds % 60}s";

        VisualElement VisitorsList()
        {
            // InnSlots hands back its own refresh callback, which is driven here both by the 250
            // ms schedule and by the game tick.
            var panel = InnSlots.Build(App, out var refresh);
            panel.schedule.Execute(refresh).Every(250);
            OnTick(refresh);
            var box = Box(null, panel);
            box.AddToClassList("inn-box");
            return box;
        }

        VisualElement FallenList()
        {
            // Shows the last 40 entries of the list in reverse order, so the newest come first
            // when entries are appended as heroes die. The heading counts every entry.
            var fallen = V.State.Fallen;
            if (fallen == null || fallen.Count == 0)
                return Box("The fallen", Ui.Text("No one rests here yet.", "muted small"));
            var list = Ui.El("col");
            foreach (var f in fallen.AsEnumerable().Reverse().Take(40))
            {
                // Uses the class's display name when the id is known, otherwise the raw id, which
                // may be null.
                var cn = f.Class != null && D.Classes.TryGetValue(f.Class, out var cd) ? cd.Name : f.Class;
                var row = Ui.El("interior-fallen");
                row.Add(Ui.Row(Ui.Text(f.Name, "title grow"), HeroDetail.FallenPowerLabel(V, f, "small")));
                row.Add(Ui.Text(cn + " · " + FallenWhereWhen(f), "muted small"));
                list.Add(row);
            }
            return Box($"The fallen ({fallen.Count})", list);
        }

        /// <summary>Where and when a fallen hero died, or "unknown" when neither is recorded.</summary>
        string FallenWhereWhen(FallenHero f)
        {
            string place = null;
            if (!string.IsNullOrEmpty(f.Place))
                place = D.Nodes.TryGetValue(f.Place, out var n) ? n.Name : f.Place;
            string when = f.DiedAt > 0 ? AgoLabel(f.DiedAt) : null;
            if (place != null && when != null) return place + " · " + when;
            return place ?? when ?? "unknown";
        }

        /// <summary>
        /// Measures against the game's V.State.Now rather than the wall clock, and clamps future
        /// times to zero. Units are truncated: 7200 gives "2h ago" and 90000 gives "1d ago".
        /// </summary>
        string AgoLabel(long unix)
        {
            long s = Math.Max(0, V.State.Now - unix);
            if (s < 60) return $"{s}s ago";
            if (s < 3600) return $"{s / 60}m ago";
            if (s < 86400) return $"{s / 3600}h ago";
            return $"{s / 86400}d ago";
        }

        VisualElement TownHallReputation()
        {
            int have = V.State.Reputation;
            var next = V.NextLevel("building.town_hall");
            var box = Ui.El("col");
            // The progress bar appears only when a next Town Hall level exists and costs
            // reputation; otherwise only the current total is shown.
            if (next?.Cost != null && next.Cost.Reputation > 0)
            {
                // Progress measured from the previous Town Hall level's requirement.
                int lo = D.Buildings["building.town_hall"].Levels.Take(V.Level("building.town_hall"))
                    .Max(l => l.Cost?.Reputation ?? 0);
                int hi = next.Cost.Reputation;
                // For example, with level costs 0 and 100 already passed, a next cost of 300 and
                // 200 reputation in hand: lo = 100, hi = 300, and pct = 100 / 200 = 0.5. When hi
                // does not exceed lo, the bar is shown full.
                float pct = hi > lo ? (float)(have - lo) / (hi - lo) : 1f;
                box.Add(Ui.Row(Ui.Text($"{have:N0} / {hi:N0}", have >= hi ? "small good grow" : "small grow"),
                    Ui.Text($"Town Hall {next.Level}", "muted small")));
                box.Add(Ui.Bar(pct, "progress"));
            }
            else box.Add(Ui.Text($"{have:N0}", "small good"));
            box.Add(Ui.Text("Earned in dungeons: the harder the fight and the better it goes, the more.", "muted small"));
            return Box("Reputation", box);
        }

        /// <summary>Town Hall taxes: a rotating line, the gold per collection and a bar counting down
        /// to the next payment.</summary>
        VisualElement TaxBar()
        {
            // The text labels start empty and are first filled by the tick callback, while the bar
            // starts at the current tax progress.
            var line = Ui.Text("", "small grow");
            var gold = Ui.Text("", "small gold-text");
            var stats = Ui.Row(line, Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 14), gold);
            var bar = Ui.Bar(V.TaxProgress(), "progress", out var fill);
            bar.AddToClassList("tax-bar");
            OnTick(() =>
            {
                // Divides the last shop tick by the length of one tax period, so the flavour line
                // changes once per collection. Max(1) avoids dividing by zero. For example,
                // ShopTickSeconds 10 × TaxEveryTicks 6 = 60, and 1200 / 60 = 20; 20 % 6 = 2 picks
                // the third line.
                long beat = V.State.LastShopTick / Math.Max(1, D.Rules.Village.ShopTickSeconds * D.Rules.Village.TaxEveryTicks);
                // {0} is replaced by the hero count; lines without a placeholder simply ignore
                // that argument.
                line.text = string.Format(TaxLines[beat % TaxLines.Length], V.State.Heroes.Count);
                gold.text = $" {V.TaxPerCollection()}";
                Ui.SetBar(fill, V.TaxProgress());
            });
            return Ui.El("tax-box", stats, bar);
        }

        static readonly string[] TaxLines =
        {
            "Collecting taxes from {0} grumbling heroes...",
            "Counting coins. Then counting them again...",
            "Knocking on {0} doors, politely...",
            "Checking under the Castle cushions...",
            "Explaining what taxes are, again...",
            "Taxing {0} heroes and one suspicious goat..."
        };

        /// <summary>
        /// A null title leaves out the heading, and null children are skipped, which lets
        /// VisitorsList pass no title.
        /// </summary>
        VisualElement Box(string title, params VisualElement[] children)
        {
            var box = Ui.El("interior-box");
            if (title != null) box.Add(Ui.Text(title, "interior-box-title"));
            foreach (var c in children)
                if (c != null) box.Add(c);
            return box;
        }

        /// <summary>
        /// The first cell is either the item gathered by the gather professions or the input drawn
        /// by the working professions, never both, and the gathered item wins. An arrow and an
        /// output cell follow only when a working profession exists, and the output is labelled
        /// from the first working profession alone.
        /// </summary>
        VisualElement Production(BuildingDef b)
        {
            var flow = Ui.Row();
            flow.AddToClassList("interior-flow");
            var gatherers = b.AllProfessions.Select(id => D.Professions[id])
                .Where(p => p.Category == ProfessionCategory.Gather).ToList();
            var working = b.AllProfessions.Select(id => D.Professions[id])
                .Where(p => p.Category == ProfessionCategory.Working).ToList();
            string gathered = gatherers.Select(p => p.Production.Item).FirstOrDefault(id => id != null);
            string input = working.Select(p => p.Production.Input).FirstOrDefault(id => id != null);
            if (gathered != null)
            {
                var gatheredCell = ProduceCell(ArtLibrary.Item(D, gathered),
                    D.Items.TryGetValue(gathered, out var gatheredDef) ? gatheredDef.Name : gathered);
                flow.Add(gatheredCell.root);
                // The gather cell's gain is the rounded per-shift total of gather workers. When
                // the building also crafts, the cell shows what crafting draws from that stock.
                WatchProduce(b.Id, gatheredCell, gathered,
                    () => BatchOf(V.Workers(b.Id).Where(h => D.Professions[h.Profession].Category == ProfessionCategory.Gather)),
                    gather: true, consume: working.Count > 0 ? () => V.CraftInputPerTick(b.Id) : null);
            }
            else if (input != null)
            {
                var inputCell = ProduceCell(ArtLibrary.Item(D, input),
                    D.Items.TryGetValue(input, out var inputDef) ? inputDef.Name : input);
                flow.Add(inputCell.root);
                // The input cell hides its progress fill, and its batch is fixed at 0, so it only
                // ever shows the draw and the stock count.
                inputCell.fill.style.display = DisplayStyle.None;
                WatchProduce(b.Id, inputCell, input, () => 0, gather: false, consume: () => V.CraftInputPerTick(b.Id));
            }
            if (working.Count > 0)
            {
                if (gathered != null || input != null) flow.Add(Ui.Text("→", "interior-arrow"));
                var outputCell = TypesProduceCell(working[0].Production);
                flow.Add(outputCell.root);
                // With no stock item and gather false, the output cell shows progress and gain but
                // no count or draw.
                WatchProduce(b.Id, outputCell, null,
                    () => BatchOf(V.Workers(b.Id).Where(h => D.Professions[h.Profession].Category == ProfessionCategory.Working)));
            }
            return Box("Production", flow);
        }

        ProduceBits ProduceCell(Texture2D icon, string tip)
        {
            var bits = ProduceFrame(null, tip);
            bits.root.Add(Ui.Icon(icon));
            // The labels are added after the icon so that they render above it, because later
            // children draw on top.
            FinishProduce(bits);
            return bits;
        }

        /// <summary>A cell for a profession that makes whatever item of its types an order calls for,
        /// rather than one specific item, so it is labelled by the kind of thing made.</summary>
        ProduceBits TypesProduceCell(ProductionDef p)
        {
            var bits = ProduceFrame("wide", WorkPage.Makes(D, p));
            bits.root.Add(Ui.Text(OutputName(p), "produce-output-name"));
            FinishProduce(bits);
            return bits;
        }

        /// <summary>What a workshop's profession produces: weapons, tools, jewelry, or potions.</summary>
        string OutputName(ProductionDef p)
        {
            // Any explicit item list counts as potions. Otherwise unknown type ids are dropped,
            // and the result is Jewelry or Tools only when every remaining type matches; an empty
            // or mixed list falls back to Weapons.
            if (p.Items != null && p.Items.Count > 0) return "Potions";
            var types = (p.ItemTypes ?? new List<string>()).Select(id => D.ItemTypes.TryGetValue(id, out var t) ? t : null)
                .Where(t => t != null).ToList();
            if (types.Count > 0 && types.All(t => t.IsJewelry)) return "Jewelry";
            if (types.Count > 0 && types.All(t => t.Category == "tool")) return "Tools";
            return "Weapons";
        }

        ProduceBits ProduceFrame(string extra, string tip)
        {
            var item = Ui.El(string.IsNullOrEmpty(extra) ? "interior-item produce-cell" : "interior-item produce-cell " + extra);
            var fill = Ui.El("produce-fill");
            // The overlays ignore the pointer so that taps and tooltips reach the cell itself.
            fill.pickingMode = PickingMode.Ignore;
            item.Add(fill);
            var incoming = Ui.Text("", "produce-incoming");
            incoming.pickingMode = PickingMode.Ignore;
            var outgoing = Ui.Text("", "produce-outgoing");
            outgoing.pickingMode = PickingMode.Ignore;
            var stock = Ui.Text("", "interior-count");
            stock.pickingMode = PickingMode.Ignore;
            item.tooltip = tip;
            return new ProduceBits { root = item, fill = fill, incoming = incoming, outgoing = outgoing, stock = stock, tip = tip };
        }

        static void FinishProduce(ProduceBits bits)
        {
            bits.root.Add(bits.incoming);
            bits.root.Add(bits.outgoing);
            bits.root.Add(bits.stock);
        }

        /// <summary>Keeps one cell's fill, gain, draw and stock counts up to date each tick, and puts what
        /// (if anything) is holding up the batch in its tooltip.</summary>
        void WatchProduce(string buildingId, ProduceBits cell, string stockItem, Func<int> batch,
            bool gather = false, Func<int> consume = null)
        {
            // With no workers there is no stall check, the fill is empty and nothing is shown as
            // gained. The draw re-checks the stall reason with gather false, so it can differ from
            // the gather stall. The stall reason replaces the tooltip and the default tip returns
            // once the stall clears.
            OnTick(() =>
            {
                int workers = V.Workers(buildingId).Count;
                string stall = workers == 0 ? null : V.ShopStallReason(buildingId, gather);
                bool running = workers > 0 && stall == null;
                float prog = workers > 0 ? V.ShopTickProgress() : 0f;
                cell.fill.style.height = Length.Percent(prog * 100f);
                cell.fill.EnableInClassList("stalled", stall != null);
                int yield = running ? batch() : 0;
                // Food shows its net gain: a batch of 5 with 3 expected to be eaten shows "+2",
                // and with 7 eaten it is clamped to 0 and nothing is shown.
                if (running && stockItem != null && stockItem == D.Rules.Food?.Item)
                    yield = Math.Max(0, yield - V.ExpectedTownEatThisTick());
                cell.incoming.text = yield > 0 ? $"+{yield}" : "";
                int draw = consume != null && workers > 0 && V.ShopStallReason(buildingId, false) == null
                    ? consume() : 0;
                cell.outgoing.text = draw > 0 ? $"−{draw}" : "";
                cell.stock.text = stockItem != null ? $"{V.Count(stockItem)}" : "";
                cell.root.tooltip = stall ?? cell.tip;
            });
        }

        /// <summary>
        /// Sums fractional output per shift and rounds halves away from zero: 2.5 gives 3 and 1.4
        /// gives 1.
        /// </summary>
        int BatchOf(IEnumerable<Hero> workers) => (int)Math.Round(workers.Sum(h => V.PerShift(h)), MidpointRounding.AwayFromZero);

        VisualElement Workers(BuildingDef b)
        {
            // Each profession the building hosts gets its own box of slots.
            var column = Ui.El("col");
            foreach (var professionId in b.AllProfessions)
                column.Add(WorkerRow(b, professionId));
            return column;
        }

        /// <summary>
        /// Lays out as many cards as the highest level offers. Assigned workers fill the first
        /// cards, open places show "+", and places not yet unlocked show the level that adds them.
        /// For example, with slots 1, 2 and 4 at levels 1 to 3, at level 2 with one worker the
        /// cards read worker, "+", "Lv 3", "Lv 3".
        /// </summary>
        VisualElement WorkerRow(BuildingDef b, string professionId)
        {
            var profession = D.Professions[professionId];
            var row = Ui.El("row wrap");
            var here = V.Workers(b.Id, professionId);
            int slots = V.WorkerSlots(b.Id, professionId);
            // As many cards as the building's top level offers; places not yet open show as locked.
            int layout = b.Levels.Max(l => V.WorkerSlotsAt(b, l.Level, professionId));
            for (int i = 0; i < layout; i++)
            {
                var slot = Ui.El("interior-slot");
                if (i < here.Count)
                {
                    var worker = here[i];
                    slot.Add(Ui.Icon(ArtLibrary.Hero(D, worker), 44));
                    // The number under the portrait is the hero's output per shift, printed with
                    // at most one decimal in invariant culture.
                    slot.Add(Ui.Text(V.PerShift(worker).ToString("0.#", CultureInfo.InvariantCulture), "interior-slot-level"));
                    HeroQuickCard.Attach(slot, App, worker, null, true);
                    // The id and name are copied into locals so the tap callback captures these
                    // values and does not read from the hero object later.
                    int heroId = worker.Id;
                    string name = worker.Name;
                    Ui.OnTap(slot, () => Act(V.Unassign(heroId), $"{name} stopped working."));
                }
                else if (i < slots)
                {
                    slot.AddToClassList("empty");
                    slot.Add(Ui.Text("+", "interior-plus"));
                    slot.tooltip = "Assign a " + profession.Name;
                    Ui.OnTap(slot, () => App.OpenModal(new AssignModal(App, b.Id, professionId)));
                }
                else
                {
                    slot.AddToClassList("locked");
                    // The building level that adds this place.
                    int need = b.Levels
                        .First(l => V.WorkerSlotsAt(b, l.Level, professionId) > i).Level;
                    slot.Add(Ui.Text($"Lv {need}", "muted small"));
                }
                row.Add(slot);
            }
            // The "+" hint appears only while open places remain.
            var hint = Ui.Text(here.Count < slots
                    ? "Tap + to put a " + profession.Name.ToLowerInvariant() + " to work. Tap a worker to send them home."
                    : "Tap a worker to send them home. Upgrade for more places.", "muted small worker-hint");
            return Box($"Assign workers: {profession.Name}s {here.Count}/{slots}", hint, row);
        }

        /// <summary>
        /// Returns "Fully upgraded" when no next level exists. Otherwise it lists building,
        /// reputation and item needs, each styled good or bad, then shows a gold button that is
        /// enabled only when CanUpgrade succeeds. A null cost is treated as an empty Cost.
        /// </summary>
        VisualElement Upgrade(BuildingDef b)
        {
            var next = V.NextLevel(b.Id);
            if (next == null) return Box("Upgrade", Ui.Text("Fully upgraded", "muted small"));
            var cost = next.Cost ?? new Cost();
            var box = Box($"Upgrade to level {next.Level}");
            foreach (var need in next.Requires)
            {
                bool met = V.Level(need.Building) >= need.Level;
                box.Add(Ui.Text($"Needs {D.Buildings[need.Building].Name} level {need.Level}", met ? "small good" : "small bad"));
            }
            if (cost.Reputation > 0)
                box.Add(Ui.Text($"Needs {cost.Reputation:N0} reputation (have {V.State.Reputation:N0})",
                    V.State.Reputation >= cost.Reputation ? "small good" : "small bad"));
            foreach (var need in V.UpgradeItemCost(b.Id))
            {
                int have = V.Count(need.Item);
                var item = V.Item(need.Item);
                string name = item?.Name ?? need.Item;
                box.Add(Ui.Text($"{need.Quantity}× {name} (have {have})", have >= need.Quantity ? "small good" : "small bad"));
            }
            var result = V.CanUpgrade(b.Id);
            // The button is created with an empty label and filled with child elements, so the
            // gold amount can turn red alone when gold is short.
            var btn = Ui.Btn("", () => Act(V.Upgrade(b.Id), $"{b.Name} reached level {next.Level}."), "wide interior-upgrade", result.Ok);
            btn.Add(Ui.Text("Upgrade", "interior-upgrade-label"));
            btn.Add(Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 18));
            btn.Add(Ui.Text($" {cost.Gold}", V.State.Gold >= cost.Gold ? "interior-upgrade-label" : "interior-upgrade-label bad"));
            // A disabled button explains itself through the error returned by CanUpgrade.
            if (!result.Ok) btn.tooltip = result.Error;
            box.Add(btn);
            return box;
        }

        /// <summary>
        /// Holds the parts of one production cell for WatchProduce to update. Tip keeps the default
        /// tooltip so it can be restored after a stall clears.
        /// </summary>
        sealed class ProduceBits
        {
            public VisualElement root;
            public VisualElement fill;
            public Label incoming;
            public Label outgoing;
            public Label stock;
            public string tip;
        }
    }
}
