/*
 * Builds the shop screen and the dialog for putting heroes to work. WorkPage.Build draws a card
 * for each shop building through ShopCard. Each card has a header whose text comes from
 * DescribeBuilding, and one row of worker slots for each profession. A filled slot is drawn by
 * WorkerSlot, and its output line comes from Output. An empty slot opens AssignModal for that
 * building and profession, whose hero cards reuse Output, and every change goes through Act with
 * the Village's Assign or Unassign result.
 */
using System;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI;

public sealed class WorkPage(AppRoot app) : Page(app)
{
    protected override void Build(VisualElement root)
    {
        // This filters on activity alone, so it counts heroes working in any building, not only in
        // shops.
        var working = V.State.Heroes.Count(h => h.Activity == HeroActivity.Working);
        Section(root, $"Shops ({working} heroes working)");
        root.Add(Ui.Text($"Workers produce every {D.Rules.Village.ShopTickSeconds}s on the wall clock. " +
                         "Gather shops fill materials; craft shops turn them into weapons and tools. The Lumber Mill both " +
                         "yields wood and crafts from it.", "muted"));

        // Buildings outside the Shop category get no card on this page.
        foreach (var building in D.BuildingList.Where(b => b.Category == BuildingCategory.Shop))
            root.Add(ShopCard(App, building.Id));
    }

    /// <summary>One building block: level, what it produces, and a slot for each worker it can hold,
    /// locked ones showing the level that opens them.
    /// A building with several professions (the mill) gets one row of slots for each.</summary>
    public static VisualElement ShopCard(AppRoot app, string buildingId, bool upgradeButton = true)
    {
        var village = app.Session.Village;
        var data = app.Session.Data;
        var b = data.Buildings[buildingId];
        var card = Ui.El("card");

        // Tapping Upgrade opens a BuildingModal for this building; when upgradeButton is false,
        // null is passed in the button's place.
        var head = Ui.Row(
            Ui.Icon(ArtLibrary.Load(b.Sprite), 40),
            Ui.Col(Ui.Text($"{b.Name}  Lv {village.Level(b.Id)}", "title"), Ui.Text(DescribeBuilding(village, b), "muted small")).AddTo("grow"),
            upgradeButton ? Ui.Btn("Upgrade", () => app.OpenModal(new BuildingModal(app, b.Id)), "secondary small") : null);
        card.Add(head);

        foreach (var professionId in b.AllProfessions)
        {
            var profession = data.Professions[professionId];
            card.Add(Ui.Text(profession.Name, "muted tiny"));
            var slots = Ui.El("row wrap");
            // Three counts drive the slots: the heroes already placed for this profession, the
            // slots open at the current level, and a capacity taken as the largest workers effect
            // over all levels, which is the same for every profession in the building.
            var workers = village.Workers(b.Id, professionId);
            var slotCount = village.WorkerSlots(b.Id, professionId);
            var capacity = b.Levels.Max(l => l.Effect("workers"));
            // Slots fill in order: filled ones, then open ones, then locked ones. For example,
            // levels granting 1, 2 and 4 workers, at the level granting 2 with one hero placed,
            // give the hero, one "+ Assign", and two slots locked at the level granting 4.
            for (var i = 0; i < capacity; i++)
            {
                if (i < workers.Count)
                {
                    slots.Add(WorkerSlot(app, workers[i]));
                    continue;
                }
                if (i < slotCount)
                {
                    var empty = Ui.El("card worker-slot empty", Ui.Text("+ Assign", "title"), Ui.Text($"a {profession.Name}", "muted small"));
                    Ui.OnTap(empty, () => app.OpenModal(new AssignModal(app, b.Id, professionId)));
                    slots.Add(empty);
                    continue;
                }
                // Because i is below capacity, some level's workers effect exceeds i, so First
                // always finds one; it takes the first such level in list order.
                var unlocksAt = b.Levels.First(l => l.Effect("workers") > i).Level;
                slots.Add(Ui.El("card worker-slot locked", Ui.Text("Locked", "muted small"), Ui.Text($"Lv {unlocksAt}", "muted small")));
            }
            card.Add(slots);
        }
        return card;
    }

    /// <summary>What a building as a whole produces, one clause per profession working in it.</summary>
    public static string DescribeBuilding(Village v, BuildingDef b) =>
        string.Join(" · ", b.AllProfessions.Select(id => DescribeShop(v, v.Data.Professions[id])));

    /// <summary>Present the shop as "inputs -> outputs", delegating numbers to the Village model.
    /// Gather yields an item; any other shop turns its input into what <see cref="Makes"/> describes.</summary>
    public static string DescribeShop(Village v, ProfessionDef prof)
    {
        var data = v.Data;
        var production = prof.Production;
        if (prof.Category == ProfessionCategory.Gather)
            return prof.Name + "s make " + data.Items[production.Item].Name;
        var makes = Makes(data, production);
        return $"{prof.Name}s turn {data.Items[production.Input].Name} into {makes} (have {v.Count(production.Input)})";
    }

    public static string Makes(GameData d, ProductionDef p)
    {
        // Without item types, a production that lists items reads as potions, and one with neither
        // reads as goods.
        if (p.ItemTypes == null || p.ItemTypes.Count == 0) return p.Items?.Count > 0 ? "potions" : "goods";
        // Type ids missing from the item type table are dropped; if none of them resolve, both
        // lists are empty and the result is an empty string.
        var types = p.ItemTypes.Select(t => d.ItemTypes.TryGetValue(t, out var def) ? def : null).Where(t => t != null).ToList();
        var weapons = string.Join(", ", types.Where(t => t.Category != "tool").Select(t => t.Name));
        var tools = string.Join(", ", types.Where(t => t.Category == "tool").Select(t => t.Name));
        // For example, Sword and Axe with Pick give "Sword, Axe · tools: Pick"; with only weapons
        // or only tools, the separator is left out.
        return tools.Length == 0 ? weapons : weapons.Length == 0 ? tools : $"{weapons} · tools: {tools}";
    }

    public static string Output(Village v, Hero h)
    {
        var prof = v.Data.Professions[h.Profession];
        // The per-shift amount is printed with the format 0.#, so 2.5 shows as 2.5 and 3.0 shows
        // as 3.
        var per = v.PerShift(h);
        var tick = v.Data.Rules.Village.ShopTickSeconds;
        if (prof.Category == ProfessionCategory.Gather)
            return $"~{per:0.#} {v.Data.Items[prof.Production.Item].Name} / {tick}s";
        var p = prof.Production;
        if (p.ItemTypes is { Count: > 0 })
        {
            var (lo, hi) = v.CraftLevels(h);
            // Spell out which products draw on wood: the mill both yields wood and crafts from it.
            var how = !string.IsNullOrEmpty(p.Item) ? $"wood+craft, band {lo}-{hi}" : $"band {lo}-{hi}";
            // This undoes the line above unless Item is exactly the wood id, so "wood+craft"
            // appears only for that output.
            if (p.Item != "item.material.wood") how = $"band {lo}-{hi}";
            return $"~{per:0.#} items / {tick}s, {how}";
        }
        return $"~{per:0.#} goods / {tick}s";
    }

    private static VisualElement WorkerSlot(AppRoot app, Hero h)
    {
        var v = app.Session.Village;
        var data = app.Session.Data;
        var id = h.Id;
        var self = Ui.El("card worker-slot");
        self.Add(Ui.Row(
            Ui.Icon(ArtLibrary.Hero(data, h, portrait: true), 32),
            Ui.Col(Ui.Text(h.Name, "small"), Ui.Text(data.Professions[h.Profession].Name, "muted small")).AddTo("grow")));
        self.Add(Ui.Text(Output(v, h), "small good"));
        // The handler passes the Village's Unassign result for this hero's id to Act, together
        // with the message.
        self.Add(Ui.Btn("Take off", () => app.Act(v.Unassign(id), $"{h.Name} stopped working."), "secondary small"));
        return self;
    }
}

/// <summary>Put a hero to work in a specific building (or shop) — lists who's free to go.</summary>
public sealed class AssignModal(AppRoot app, string buildingId, string professionId = null) : Modal(app)
{
    public override string Title => "Work at the " + D.Buildings[buildingId].Name;
    protected override bool Large => true;

    protected override void Build(VisualElement root)
    {
        var b = D.Buildings[buildingId];
        // When a profession is given, only that profession qualifies; otherwise any profession the
        // building employs does.
        var allowed = professionId != null ? new[] { professionId } : b.AllProfessions.ToArray();
        // Heroes working in another building are still offered; idle heroes sort first because
        // true orders above false, and ties sort by name.
        var candidates = V.State.Heroes
            .Where(h =>
                allowed.Contains(h.Profession)
                && h.Activity != HeroActivity.Adventuring
                // A hero already working in this building isn't offered again.
                && (h.Activity != HeroActivity.Working || h.Building != b.Id))
            .OrderByDescending(h => h.Activity == HeroActivity.Idle)
            .ThenBy(h => h.Name)
            .ToList();
        if (candidates.Count == 0)
        {
            var names = string.Join(" / ", allowed.Select(id => D.Professions[id].Name));
            root.Add(Ui.Text($"Every {names} is already here, away, or the village has none. Travelers at the Inn may be one.", "muted"));
            return;
        }
        var grid = Ui.El("row wrap assign-grid");
        foreach (var h in candidates)
        {
            var id = h.Id;
            // CanAssign is checked for each hero; a rejected hero still appears, greyed out, with
            // its error in the footer instead of the output line.
            var why = V.CanAssign(id, buildingId);
            var self = HeroQuickCard.Build(App, h, floating: false, why.Ok ? WorkPage.Output(V, h) : why.Error, footerBad: !why.Ok);
            // The assignment runs through Act before the modal closes.
            if (why.Ok)
                Ui.OnTap(self, () => { Act(V.Assign(id, buildingId), $"{h.Name} works at the {b.Name}."); Close(); });
            else
                self.AddToClassList("disabled");
            grid.Add(self);
        }
        root.Add(grid);
    }
}
