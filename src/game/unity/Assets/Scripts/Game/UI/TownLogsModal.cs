/*
 * Renders a large four-tab modal that summarizes the town: an overview with headline counts and
 * recent graves, a newest-first feed of expedition events, management tips with affordable
 * upgrades, and a live production snapshot. Clicking a tab stores the choice in the tab field and
 * calls Rebuild, so Build runs again and draws only that tab's content inside its own vertical
 * scroll view. Every tab reads V and D at build time and nothing is cached, so figures are only as
 * current as the last rebuild. Tips are gathered as TownTip objects, with at most one upgrade
 * suggestion placed at the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI;

/// <summary>
/// Single reference window for town state: village log, expedition reports,
/// production snapshot, and upgrade / management tips.
/// </summary>
public sealed class TownLogsModal : Modal
{
    /// <summary>
    /// Tab identities; the button order comes from the explicit array in Build, not from the
    /// declaration order here.
    /// </summary>
    private enum Tab
    {
        Overview,
        Expeditions,
        Town,
        Production
    }

    /// <summary>
    /// The selected tab is kept on the modal, so it survives Rebuild; a newly constructed modal
    /// opens on Overview.
    /// </summary>
    private Tab tab = Tab.Overview;

    public TownLogsModal(AppRoot app) : base(app) { }

    public override string Title => "Town logs";

    protected override bool Large => true;
    /// <summary>
    /// Base scrolling is off because Build adds its own ScrollView after the tab row, which leaves
    /// the tabs outside the scrolled area.
    /// </summary>
    protected override bool Scrolls => false;

    protected override void Build(VisualElement root)
    {
        var tabs = Ui.El("row wrap town-log-tabs");
        foreach (var t in new[] { Tab.Overview, Tab.Expeditions, Tab.Town, Tab.Production })
        {
            // Each foreach iteration gets its own t, so each button's lambda selects its own tab;
            // the active tab's button drops the "secondary" class.
            tabs.Add(Ui.Btn(TabLabel(t), () => { tab = t; Rebuild(); },
                tab == t ? "small" : "secondary small"));
        }
        root.Add(tabs);

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("town-log-scroll");
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        var body = scroll.contentContainer;
        body.AddToClassList("town-log-body");

        switch (tab)
        {
            case Tab.Overview:
                BuildOverview(body);
                break;
            case Tab.Expeditions:
                // Only death, rescue, departure and return events are shown, newest first, capped
                // at 120 cards.
                BuildFeed(body, IsExpedition, take: 120);
                break;
            case Tab.Town:
                BuildTownAdvice(body);
                break;
            case Tab.Production:
                BuildProductionSummary(body);
                break;
        }

        root.Add(scroll);
    }

    /// <summary>
    /// The Expeditions tab is labelled "Battles"; the discard arm covers Production.
    /// </summary>
    private static string TabLabel(Tab t) => t switch
    {
        Tab.Overview => "Overview",
        Tab.Expeditions => "Battles",
        Tab.Town => "Town",
        _ => "Production"
    };

    private static bool IsExpedition(VillageEvent e) =>
        e.Kind is VillageEventKind.Death or VillageEventKind.Rescue
            or VillageEventKind.Departure or VillageEventKind.Return;

    // ===== Overview (header counts) =====

    private void BuildOverview(VisualElement root)
    {
        // A null log is treated as empty, so the four counts come out as zero instead of throwing.
        var log = V.State.Log ?? new List<VillageEvent>();
        int departures = log.Count(e => e.Kind == VillageEventKind.Departure);
        int returns = log.Count(e => e.Kind == VillageEventKind.Return);
        int deaths = log.Count(e => e.Kind == VillageEventKind.Death);
        int upgrades = log.Count(e => e.Kind == VillageEventKind.Upgrade);

        Section(root, "Village");
        // The age is elapsed seconds since creation, formatted by AgeLabel; for example, 90061
        // seconds shows as "1d 1h".
        root.Add(StatRow("Age", AgeLabel(V.State.Now - V.State.CreatedAt)));
        root.Add(StatRow("Gold", $"{V.State.Gold:N0}"));
        root.Add(StatRow("Heroes", $"{V.State.Heroes.Count}/{V.PopulationCap}"));
        root.Add(StatRow("Fallen", $"{V.State.Fallen?.Count ?? 0}"));
        root.Add(StatRow("Storehouse", $"{V.GearStored}/{V.StoreCapacity}"));
        root.Add(StatRow("Craft band", $"items ≤ lv {V.CraftBand}"));

        Section(root, "Expeditions");
        root.Add(StatRow("Recorded trips", $"{V.State.Expeditions}"));
        root.Add(StatRow("Departures / returns", $"{departures} / {returns}"));
        root.Add(StatRow("Deaths (log)", $"{deaths}"));
        // Runs still without a report count as away, and runs holding a report count as unread; a
        // null run list gives 0 / 0.
        int away = V.State.ExpeditionRuns?.Count(r => r.Report == null) ?? 0;
        int unread = V.State.ExpeditionRuns?.Count(r => r.Report != null) ?? 0;
        root.Add(StatRow("Away now / unread reports", $"{away} / {unread}"));
        root.Add(StatRow("Building upgrades", $"{upgrades}"));

        // Reversing and taking five lists the last five entries of Fallen, the last one first; the
        // section is skipped when there are none.
        var graves = (V.State.Fallen ?? new List<FallenHero>())
            .AsEnumerable().Reverse().Take(5).ToList();
        if (graves.Count > 0)
        {
            Section(root, "Recent graves");
            foreach (var f in graves)
            {
                // A known node id is shown by its display name; otherwise the raw Place value is
                // shown, or a dash when Place is null.
                string place = string.IsNullOrEmpty(f.Place) || !D.Nodes.TryGetValue(f.Place, out var fn)
                    ? f.Place ?? "—" : fn.Name;
                var row = Ui.Row(Ui.Text(f.Name, "small"));
                var power = HeroDetail.FallenPowerLabel(V, f, "small", suffix: true);
                // FallenPowerLabel can return null, in which case both the separator and the power
                // element are left out.
                if (power != null)
                {
                    row.Add(Ui.Text(" · ", "small"));
                    row.Add(power);
                }
                row.Add(Ui.Text(" · " + place + " · " + AgoLabel(f.DiedAt), "small"));
                root.Add(row);
            }
        }
    }

    // ===== Production totals (live snapshot) =====

    private void BuildProductionSummary(VisualElement root)
    {
        // This tick length is used both in the intro text and as the unit of each shop's rate
        // label below.
        int tick = D.Rules.Village.ShopTickSeconds;
        root.Add(Ui.Text($"Live chain snapshot. Shops tick every {tick}s on the wall clock — not an event log.", "muted small"));

        Section(root, "Materials");
        // The food row appears only when the rules name a food item and that id exists in D.Items.
        string foodId = D.Rules.Food?.Item;
        if (!string.IsNullOrEmpty(foodId) && D.Items.TryGetValue(foodId, out var food))
            root.Add(StatRow(food.Name, $"{V.Count(foodId):N0}"));

        foreach (var mat in new[]
        {
            "item.material.ore", "item.material.wood", "item.material.herb", "item.material.gem"
        })
        {
            // Material ids missing from the item table are skipped, not shown as zero.
            if (!D.Items.TryGetValue(mat, out var md)) continue;
            root.Add(StatRow(md.Name, $"{V.Count(mat):N0}"));
        }

        Section(root, "Storehouse");
        var full = V.StorageFull;
        root.Add(StatRow("Gear slots", $"{V.GearStored}/{V.StoreCapacity}"));
        root.Add(Ui.Text(full ? "FULL — crafts pause. Ore, wood, herbs, gems and food keep piling." : "Space available for new gear.",
            full ? "small bad" : "muted small"));

        Section(root, "Shops");
        root.Add(Ui.Text($"Next batch in {V.ShopTickSecondsLeft()}s", "muted small"));
        foreach (var b in D.BuildingList.Where(x => x.Category == BuildingCategory.Shop))
        {
            var workers = V.Workers(b.Id);
            // The rate is the sum of per-shift output over assigned workers; two workers at 1.5
            // and 2 give "~3.5/{tick}s", and the "0.#" format turns 3.0 into "3".
            double per = workers.Sum(h => V.PerShift(h));
            string stall = V.ShopStallReason(b.Id);
            string names = WorkPage.DescribeBuilding(V, b);
            var card = Ui.El("card town-log-entry", Ui.Row(
                Ui.Text($"{b.Name}  Lv {V.Level(b.Id)}", "small grow"),
                Ui.Text(workers.Count == 0 ? "idle" : $"~{per:0.#}/{tick}s",
                    workers.Count == 0 ? "muted small" : "small good")));
            card.Add(Ui.Text($"{workers.Count} worker{(workers.Count == 1 ? "" : "s")} · {names}",
                "muted small"));
            // A null stall reason means the shop is running; any other value is shown in red under
            // the card.
            if (stall != null) card.Add(Ui.Text(stall, "small bad"));
            root.Add(card);
        }
    }

    private VisualElement StatRow(string label, string value) =>
        Ui.Row(Ui.Text(label, "muted small"), Ui.Text(" · ", "muted small"),
            Ui.Text(value, "small"));

    private void BuildFeed(VisualElement root, Func<VillageEvent, bool> filter, int take)
    {
        // Reversing before filtering makes Take keep the most recent matching events rather than
        // the oldest.
        var entries = (V.State.Log ?? new List<VillageEvent>())
            .AsEnumerable().Reverse().Where(filter).Take(take).ToList();

        if (entries.Count == 0)
        {
            root.Add(Ui.Text("Nothing recorded here yet.", "muted"));
            return;
        }

        foreach (var entry in entries)
        {
            // Deaths render red, rescues and upgrades green, and every other kind plain.
            bool bad = entry.Kind == VillageEventKind.Death;
            bool good = entry.Kind == VillageEventKind.Rescue
                        || entry.Kind == VillageEventKind.Upgrade;
            string tone = bad ? "small bad" : good ? "small good" : "small";
            var head = Ui.Row(
                Ui.Text(AgoLabel(entry.Time), "muted small"),
                Ui.Spacer(),
                Ui.Text(KindLabel(entry.Kind), "muted small"));
            var card = Ui.El("card town-log-entry",
                head,
                Ui.Text(entry.Text, tone));
            // The loot row is added only when there is positive gold, positive reputation or at
            // least one item stack.
            if (entry.Gold > 0 || entry.Reputation > 0 || (entry.Items != null && entry.Items.Count > 0))
                card.Add(LootRow(entry));
            root.Add(card);
        }
    }

    private VisualElement LootRow(VillageEvent e)
    {
        var row = Ui.El("row wrap town-log-loot");
        if (e.Gold > 0)
        {
            var gold = Ui.Row(Ui.Icon(ArtLibrary.Load("icons/currencies/gold"), 22f),
                Ui.Text($" +{e.Gold}", "small gold-text"));
            gold.AddToClassList("loot-chip");
            row.Add(gold);
        }

        if (e.Reputation > 0)
            row.Add(Ui.Text($"+{e.Reputation} reputation", "small good"));

        // OrderByDescending on a bool puts gear stacks first, then ties are sorted by LootLabel.
        foreach (var s in (e.Items ?? new List<ItemStack>()).OrderByDescending(s => V.IsGear(s.Item)).ThenBy(LootLabel))
        {
            var item = V.Item(s.Item);
            // Known gear shows its label, or the item name; known non-gear shows the name with a
            // quantity prefix above 1; unknown ids fall back to the label with the same prefix
            // rule, then "Gear (sold)" for gear, then the raw id.
            string name = item != null && V.IsGear(s.Item)
                ? (!string.IsNullOrEmpty(s.Label) ? s.Label : item.Name)
                : item != null
                    ? (s.Quantity > 1 ? $"{s.Quantity}× {item.Name}" : item.Name)
                    : !string.IsNullOrEmpty(s.Label)
                        ? (s.Quantity > 1 ? $"{s.Quantity}× {s.Label}" : s.Label)
                        : V.IsGear(s.Item) ? "Gear (sold)" : s.Item;
            var label = Ui.Text(" " + name, item != null ? "small" : "muted small");
            // Rarity colour is applied only when an item definition was found; unknown items keep
            // the muted style.
            if (item != null) label.style.color = ItemUi.RarityColor(V, s.Item);
            var chip = Ui.Row(Ui.Icon(ItemUi.LootIcon(V, s), 24f), label);
            chip.AddToClassList("loot-chip");
            // Gear chips get a tooltip of kind, plus power on a second line when PowerText returns
            // non-null.
            if (item != null && V.IsGear(s.Item))
            {
                string k = ItemUi.Kind(V, s.Item);
                string p = ItemUi.PowerText(V, s.Item);
                chip.tooltip = p != null ? k + "\n" + p : k;
            }
            row.Add(chip);
        }
        return row;
    }

    /// <summary>
    /// Sort key for loot: the label when set, else the item id, else an empty string so ThenBy
    /// never compares null.
    /// </summary>
    private static string LootLabel(ItemStack s) => string.IsNullOrEmpty(s.Label) ? s.Item ?? "" : s.Label;

    /// <summary>
    /// Concrete management advice from current shortages / full capacity —
    /// no synthetic building history.
    /// </summary>
    private void BuildTownAdvice(VisualElement root)
    {
        root.Add(Ui.Text("Town management tips based on the village right now — not an upgrade history.", "muted small"));

        // When there are no tips the method returns before the upgrade list; any affordable
        // upgrade always yields a tip from FirstUpgradeSuggestion, so the list is skipped only
        // when it would be empty.
        var tips = CollectTownAdvice();
        if (tips.Count == 0)
        {
            root.Add(Ui.Text("Town looks healthy. Keep dungeons and shops feeding reputation and gold.", "small good"));
            return;
        }

        foreach (var tip in tips)
        {
            var card = Ui.El("card town-log-entry",
                Ui.Text(tip.Title, tip.Urgent ? "small bad" : "small good"),
                Ui.Text(tip.Body, "muted small"));
            root.Add(card);
        }

        // At most five upgrades, taken in building-name order from AffordableUpgrades.
        var upgrades = AffordableUpgrades().Take(5).ToList();
        if (upgrades.Count > 0)
        {
            Section(root, "Ready to upgrade");
            foreach (var (def, next, gold) in upgrades)
            {
                int nextLevel = V.Level(def.Id) + 1;
                var row = Ui.El("card town-log-entry");
                row.Add(Ui.Row(
                    Ui.Text(def.Name ?? "", "small grow"),
                    Ui.Text($"Lv {V.Level(def.Id)} → {nextLevel}", "muted small")));
                // Gold is zero when the next level has no cost or no gold in its cost, which shows
                // as "No gold cost".
                row.Add(Ui.Text(gold > 0 ? $"{gold:N0} gold" : "No gold cost", "muted small"));
                root.Add(row);
            }
        }
    }

    private List<TownTip> CollectTownAdvice()
    {
        var tips = new List<TownTip>();

        int idle = V.State.Heroes.Count(h => h.Activity == HeroActivity.Idle);
        int expedition = V.State.Heroes.Count(h => h.Activity == HeroActivity.Adventuring);
        int working = V.State.Heroes.Count(h => h.Activity == HeroActivity.Working);
        int popCap = V.PopulationCap;
        int heroCount = V.State.Heroes.Count;

        string foodId = D.Rules.Food?.Item;
        int rations = string.IsNullOrEmpty(foodId) ? 0 : V.Count(foodId);

        // The two storehouse tips are exclusive; the warning fires at 85% of capacity, so with 20
        // slots it appears at 17 stored.
        if (V.StorageFull)
        {
            tips.Add(new TownTip
            {
                Urgent = true,
                Title = "Storehouse is full",
                Body = "Crafts pause until there is a free shelf. Sell spare gear or upgrade the Storehouse — gatherers keep working."
            });
        }
        else if (V.StoreCapacity > 0 && V.GearStored >= V.StoreCapacity * 0.85)
        {
            tips.Add(new TownTip
            {
                Title = "Storehouse nearly full",
                Body = $"{V.GearStored}/{V.StoreCapacity} slots used. Clear shelves before the next craft tick."
            });
        }

        // The ration floor is the larger of 10 and twice the hero count: 3 heroes need 10, 8
        // heroes need 16.
        if (!string.IsNullOrEmpty(foodId) && rations < Math.Max(10, heroCount * 2))
        {
            tips.Add(new TownTip
            {
                Urgent = true,
                Title = "Rations are low",
                Body = $"Only {rations} left. Put more farmers on the Farmstead before the next expedition."
            });
        }

        // At or above the cap the tip is urgent; one below the cap gives a plain warning, guarded
        // so a zero cap never triggers it. With a cap of 6, 6 heroes is full and 5 is almost full.
        if (heroCount >= popCap)
        {
            tips.Add(new TownTip
            {
                Urgent = true,
                Title = "The Castle is full",
                Body = $"Population {heroCount}/{popCap}. Upgrade the Castle before hiring more heroes at the Inn."
            });
        }
        else if (popCap > 0 && heroCount >= popCap - 1)
        {
            tips.Add(new TownTip
            {
                Title = "Almost out of beds",
                Body = $"Population {heroCount}/{popCap}. One more hire fills the Castle — plan an upgrade."
            });
        }

        // At most three stalled shops that have workers are reported; urgency is a case-sensitive
        // check for "full" or "Need" in the stall text.
        foreach (var (b, reason) in D.BuildingList
                     .Where(b => b.Category == BuildingCategory.Shop)
                     .Select(b => (b, reason: V.ShopStallReason(b.Id)))
                     .Where(x => x.reason != null && V.Workers(x.b.Id).Count > 0)
                     .Take(3))
        {
            tips.Add(new TownTip
            {
                Urgent = reason.Contains("full") || reason.Contains("Need"),
                Title = $"{b.Name} is stalled",
                Body = reason
            });
        }

        // Built shops (level above zero) with nobody assigned.
        var emptyShops = D.BuildingList
            .Where(b => b.Category == BuildingCategory.Shop
                        && V.Level(b.Id) > 0
                        && V.Workers(b.Id).Count == 0)
            .ToList();
        // The "Nobody is working" tip is considered only when the idle-and-empty-shop tip was not
        // added, and requires no one working or adventuring.
        if (emptyShops.Count > 0 && idle > 0)
        {
            tips.Add(new TownTip
            {
                Title = "Idle hands, empty shops",
                Body = $"{idle} idle hero{(idle == 1 ? "" : "es")} and {emptyShops.Count} shop{(emptyShops.Count == 1 ? "" : "s")} with no workers. Assign gatherers before crafting."
            });
        }
        else if (working == 0 && idle > 0 && expedition == 0)
        {
            tips.Add(new TownTip
            {
                Title = "Nobody is working",
                Body = "Send idle heroes to Mine, Herb Garden, Gem Quarry or Lumber Mill so crafters have materials."
            });
        }

        // Inserting at index 0 makes the upgrade suggestion the first card shown.
        var upgrade = FirstUpgradeSuggestion();
        if (upgrade != null)
            tips.Insert(0, upgrade);

        return tips;
    }

    /// <summary>
    /// Returns the first matching suggestion in priority order: Castle when at the population cap,
    /// Storehouse when full, Town Hall when upgradable, then the first affordable building by name;
    /// null when none applies.
    /// </summary>
    private TownTip FirstUpgradeSuggestion()
    {
        int heroCount = V.State.Heroes.Count;
        int popCap = V.PopulationCap;

        if (heroCount >= popCap && V.CanUpgrade("building.castle").Ok)
        {
            return new TownTip
            {
                Urgent = true,
                Title = "Upgrade first: Castle",
                Body = "You're at the population cap. More beds unlock more workers and expedition parties."
            };
        }

        if (V.StorageFull && V.CanUpgrade("building.storehouse").Ok)
        {
            return new TownTip
            {
                Urgent = true,
                Title = "Upgrade first: Storehouse",
                Body = "Full shelves block crafts. Expand storage before pouring gold into shops."
            };
        }

        if (V.CanUpgrade("building.town_hall").Ok)
        {
            return new TownTip
            {
                Title = "Upgrade next: Town Hall",
                Body = $"The village has the reputation for Town Hall Lv {V.Level("building.town_hall") + 1}. Raising the craft band boosts every shop's gear."
            };
        }

        var affordable = AffordableUpgrades().FirstOrDefault();
        // FirstOrDefault on an empty sequence returns a default tuple whose def is null, which
        // this check detects.
        if (affordable.def != null)
        {
            return new TownTip
            {
                Title = $"Upgrade next: {affordable.def.Name}",
                Body = $"You can afford Lv {V.Level(affordable.def.Id) + 1} now ({affordable.gold:N0} gold). Shop levels raise worker output."
            };
        }

        return null;
    }

    /// <summary>
    /// Yields lazily, in name order, each building that has a next level and passes CanUpgrade,
    /// with the gold cost defaulting to 0.
    /// </summary>
    private IEnumerable<(BuildingDef def, BuildingLevel next, int gold)> AffordableUpgrades()
    {
        foreach (var b in D.BuildingList.OrderBy(x => x.Name))
        {
            var next = V.NextLevel(b.Id);
            if (next == null) continue;
            if (!V.CanUpgrade(b.Id).Ok) continue;
            yield return (b, next, next.Cost?.Gold ?? 0);
        }
    }

    /// <summary>
    /// Timestamps later than Now are clamped to zero, giving "0s ago".
    /// </summary>
    private string AgoLabel(long unix) =>
        AgeLabel(Math.Max(0, V.State.Now - unix)) + " ago";

    /// <summary>
    /// Picks the two largest units: 45 gives "45s", 125 gives "2m", 3725 gives "1h 2m", and 90061
    /// gives "1d 1h".
    /// </summary>
    private static string AgeLabel(long seconds)
    {
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{seconds / 60}m";
        if (seconds < 86400) return $"{seconds / 3600}h {(seconds % 3600) / 60}m";
        return $"{seconds / 86400}d {(seconds % 86400) / 3600}h";
    }

    /// <summary>
    /// Rescue events are labelled "Clear"; any kind not listed falls back to its enum name.
    /// </summary>
    private static string KindLabel(VillageEventKind k) => k switch
    {
        VillageEventKind.Departure => "Departed",
        VillageEventKind.Return => "Returned",
        VillageEventKind.Death => "Death",
        VillageEventKind.Upgrade => "Upgrade",
        VillageEventKind.Rescue => "Clear",
        VillageEventKind.Visitor => "Visitor",
        _ => k.ToString()
    };

    /// <summary>
    /// One advice card; Urgent renders the title red, otherwise green.
    /// </summary>
    private sealed class TownTip
    {
        public string Title;
        public string Body;
        public bool Urgent;
    }
}
