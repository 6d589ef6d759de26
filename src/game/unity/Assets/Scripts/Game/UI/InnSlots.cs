/*
 * Builds the Inn's visitor panel and hands back a refresh delegate for the caller to run again
 * later. Refresh rebuilds the grid of cells only when the number of open slots or the hero in any
 * slot changes, which it tracks with an identity string. Otherwise it only rewrites the countdown
 * labels, the population-cap notice, and each hire button's price, classes and tooltip, through
 * lists captured at the last rebuild. Cell draws one slot as locked, empty or occupied, and gives
 * occupied slots a HeroQuickCard hover. HeroQuickCard builds a hero summary either inline or
 * floating, and Place positions the floating one beside the hovered element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI;

/// <summary>The Inn's visitor places. Slots upgrade with the Inn; each shows its countdown so you know when fresh talent will arrive.</summary>
public static class InnSlots
{
    /// <summary>
    /// Refresh is run once before returning, so the panel starts filled. It does nothing while
    /// Session.Village is null.
    /// </summary>
    public static VisualElement Build(AppRoot app, out Action refresh)
    {
        var wrap = Ui.El("col");
        var notice = Ui.Text("", "small bad inn-notice");
        var grid = Ui.El("row wrap inn-grid");
        wrap.Add(notice);
        wrap.Add(grid);
        // These lists are cleared and refilled only together with the grid. They hold the labels
        // and buttons that each refresh updates in place, without recreating any elements.
        var timers = new List<(int Slot, Label Label)>();
        var buttons = new List<(Hero Hero, Button Button, Label Cost)>();
        // The identity string last drawn. Starting at null forces the first refresh to build the
        // grid.
        string shown = null;
        refresh = () =>
        {
            var village = app.Session.Village;
            if (village == null) return;
            // Positions redraw only when which hero sits where changes — otherwise every cell's pointer hover would break each second.
            var identity = village.VisitorSlots + ":" + string.Join(",", Enumerable.Range(0, village.VisitorSlotsMax).Select(i => village.VisitorInSlot(i)?.Hero.Id ?? 0));
            if (identity != shown)
            {
                shown = identity;
                grid.Clear();
                timers.Clear();
                buttons.Clear();
                for (var i = 0; i < village.VisitorSlotsMax; i++)
                {
                    grid.Add(Cell(app, village, i, out var timer, out var button, out var cost));
                    if (timer != null) timers.Add((i, timer));
                    // Cell returns a button only for an occupied slot, so VisitorInSlot(i) is
                    // non-null here.
                    if (button != null) buttons.Add((village.VisitorInSlot(i).Hero, button, cost));
                }
            }
            foreach (var (slot, label) in timers) label.text = Short(village.VisitorSlotSecondsLeft(slot));
            // The village counts as full once the hero count reaches PopulationCap, not only when
            // it goes past it.
            var full = village.State.Heroes.Count >= village.PopulationCap;
            notice.text = full ? $"The village is full ({village.State.Heroes.Count}/{village.PopulationCap}). Upgrade the Castle to hire." : "";
            notice.style.display = full ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var (hero, button, cost) in buttons)
            {
                var price = village.RecruitCost(hero);
                cost.text = $" {price}";
                var check = village.CanRecruit(hero.Id);
                button.EnableInClassList("afford", check.Ok);
                // "blocked" marks a hire that fails its check even though gold covers the price.
                // When neither this class nor "afford" is set, the check failed and gold is below
                // the price.
                button.EnableInClassList("blocked", !check.Ok && village.State.Gold >= price);
                button.tooltip = check.Ok ? "Hire " + hero.Name : check.Error;
            }
        };
        refresh();
        return wrap;
    }

    /// <summary>
    /// The out values stay null for locked cells. Empty and occupied cells get a timer, and only
    /// occupied cells get a button and cost label.
    /// </summary>
    static VisualElement Cell(AppRoot app, Village village, int index, out Label timer, out Button button, out Label cost)
    {
        var data = app.Session.Data;
        var cell = Ui.El("interior-slot inn-slot");
        timer = null;
        button = null;
        cost = null;
        // Slots from VisitorSlots up to VisitorSlotsMax are drawn locked, labelled with the Inn
        // level that opens them, and get no timer.
        if (index >= village.VisitorSlots)
        {
            cell.AddToClassList("locked");
            cell.Add(Ui.Text($"Lv {village.VisitorSlotOpensAt(index)}", "muted small"));
            cell.tooltip = $"Upgrade the Inn to level {village.VisitorSlotOpensAt(index)} to open this place.";
            return cell;
        }
        var visitor = village.VisitorInSlot(index);
        if (visitor == null)
        {
            cell.AddToClassList("empty");
            cell.tooltip = "Someone new will take this place soon.";
        }
        else
        {
            var hero = visitor.Hero;
            cell.Add(Ui.Icon(ArtLibrary.Hero(data, hero), 58));
            var ring = HeroDetail.PowerColor(village, hero);
            cell.style.borderTopColor = cell.style.borderBottomColor = cell.style.borderLeftColor = cell.style.borderRightColor = ring;
            // The footer is a delegate, so the countdown in the card is read fresh on each hover.
            HeroQuickCard.Attach(cell, app, hero, () => ("Moves on in " + Short(village.VisitorSlotSecondsLeft(index)) + ".", false));
            var name = hero.Name;
            var heroId = hero.Id;
            // The click recruits by the id captured at build time and passes the result, along
            // with a join message, to app.Act.
            button = Ui.Btn("", () => app.Act(village.Recruit(heroId), name + " joined the village."), "inn-hire", true);
            button.Add(Ui.Icon(ArtLibrary.Load(data.Economy.Currencies[0].Icon), 14));
            cost = Ui.Text("", "inn-hire-cost");
            button.Add(cost);
            cell.Add(button);
        }
        timer = Ui.Text("", "inn-slot-timer");
        cell.Add(timer);
        return cell;
    }

    /// <summary>
    /// Under a minute shows seconds; otherwise minutes are rounded up. For example, 59 gives "59s",
    /// 61 gives "2m" and 120 gives "2m".
    /// </summary>
    static string Short(int seconds) => seconds < 60 ? $"{seconds}s" : $"{(seconds + 59) / 60}m";
}

/// <summary>Quick card for a hero in the columns detail — mouse over someone and the full view slides out beside them.</summary>
public static class HeroQuickCard
{
    /// <summary>
    /// Applied only to inline cards.
    /// </summary>
    const float Width = 230;

    /// <summary>Quick card for any hero-housing cell. The footer says what they're doing; bound relics ride along automatically once they work.</summary>
    public static void Attach(VisualElement target, AppRoot app, Hero h, Func<(string Text, bool Bad)> footer = null, bool work = false)
    {
        // The floating card currently shown, or null when none is shown. It is shared by the
        // enter, leave and detach handlers so that each can remove it.
        VisualElement card = null;
        target.RegisterCallback<PointerEnterEvent>(_ =>
        {
            // Walks up to the nearest ancestor that has stylesheets and adds the card there. If no
            // such element is found up to the root, no card is shown.
            var top = target;
            while (top.parent != null && top.styleSheets.count == 0) top = top.parent;
            if (top.styleSheets.count == 0) return;
            // With no footer delegate, the footer text is null and Build falls back to its own
            // footer.
            var foot = footer?.Invoke() ?? (null, false);
            card = Build(app, h, true, foot.Text, foot.Bad, work);
            top.Add(card);
            // Placement waits for GeometryChanged because card.layout has no size until the layout
            // pass has run.
            card.RegisterCallback<GeometryChangedEvent>(__ => Place(card, target, top));
        }, TrickleDown.NoTrickleDown);
        target.RegisterCallback<PointerLeaveEvent>(_ => { card?.RemoveFromHierarchy(); card = null; }, TrickleDown.NoTrickleDown);
        // Removes the card when the target leaves the panel, for example when InnSlots clears its
        // grid while a card is showing.
        target.RegisterCallback<DetachFromPanelEvent>(_ => { card?.RemoveFromHierarchy(); card = null; }, TrickleDown.NoTrickleDown);
    }

    public static VisualElement Build(AppRoot app, Hero h, bool floating = true, string footer = null, bool footerBad = false, bool work = false)
    {
        var village = app.Session.Village;
        var data = app.Session.Data;
        var card = Ui.El(floating ? "hero-quick" : "hero-quick inline");
        // Pure overlay: it must never swallow the hover it is floating next to.
        if (floating) card.pickingMode = PickingMode.Ignore;
        if (!floating) card.style.width = Width;
        card.Add(Ui.Row(Ui.Icon(ArtLibrary.Hero(data, h), 48),
            Ui.Col(Ui.Text(h.Name, "title hero-quick-name"), Ui.Row(Ui.Text(data.Classes[h.Class].Name + " · ", "small"), work ? Ui.Text(HeroesPage.WorkText(village, h), "small good") : HeroDetail.PowerLabel(village, h)), Ui.Text(data.Professions[h.Profession].Name, "muted small")).AddTo("grow")));
        card.Add(HeroDetail.TraitChips(data, h));
        card.Add(HeroDetail.EquipSlots(app, h, false));
        if (work) card.Add(BoundRow(village, h));
        // An explicit footer wins. Otherwise a working hero shows their output here, unless in
        // work mode, where the work text already sits in the header row.
        var what = footer ?? (h.Activity == HeroActivity.Working && !work ? WorkPage.Output(village, h) : null);
        if (!string.IsNullOrEmpty(what)) card.Add(Ui.Text(what, footerBad ? "small bad" : "small good"));
        return card;
    }

    /// <summary>The three bound slots under a working hero's name — rarity corners like the Bag, empty when nothing's bound.</summary>
    static VisualElement BoundRow(Village v, Hero h)
    {
        var row = Ui.Row();
        row.AddToClassList("hero-quick-bound");
        // Draws one slot per MaxBound. Slots past h.Bound.Count stay empty, without an icon or
        // coloured border.
        for (var i = 0; i < v.Data.Rules.Village.MaxBound; i++)
        {
            var slot = Ui.El("hero-quick-bound-slot");
            if (i < h.Bound.Count)
            {
                var id = h.Bound[i];
                slot.Add(Ui.Icon(ArtLibrary.Item(v, id), 18));
                slot.style.borderTopColor = slot.style.borderBottomColor = slot.style.borderLeftColor = slot.style.borderRightColor = ItemUi.RarityColor(v, id);
            }
            row.Add(slot);
        }
        return row;
    }

    static void Place(VisualElement card, VisualElement target, VisualElement top)
    {
        // Converts the target's world rectangle into the coordinates of the element that holds the
        // card.
        var rect = top.WorldToLocal(target.worldBound);
        var size = card.layout.size;
        // The card goes left of the target with an 8px gap. If that would start less than 4px from
        // the left edge, it goes right of the target instead. For example, a target at xMin 100
        // with a 230-wide card gives -138, so the card is placed at xMax + 8.
        var x = rect.xMin - size.x - 8;
        if (x < 4) x = rect.xMax + 8;
        // The card's top lines up with the target's top, clamped to keep a 4px margin at the top
        // and bottom of the holder.
        var y = UnityEngine.Mathf.Clamp(rect.yMin, 4, top.layout.height - size.y - 4);
        card.style.left = x;
        card.style.top = y;
    }
}
