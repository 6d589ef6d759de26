using System;
using System.Linq;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>What a hero has bound to their spirit, and the bindable pieces on the shelf. Three
    /// slots sit beside the hero; picking a piece previews what the binding changes and what it costs.</summary>
    public sealed class BindModal : Modal
    {
        private readonly int heroId;
        private string picked;

        /// <summary>A bound piece is broken, not unequipped — so there is the one tap to ask about.</summary>
        private string breaking;
        private string tab;

        public BindModal(AppRoot app, int heroId) : base(app) { this.heroId = heroId; }

        public override string Title { get { return "Bind"; } }

        protected override void Build(UnityEngine.UIElements.VisualElement root)
        {
            Hero h = V.FindHero(heroId);
            if (h == null) { return; } // the hero died under the open modal — nothing left to bind
            var head = Ui.Row(Ui.Icon(ArtLibrary.Hero(D, h), 48), Ui.Col(
                Ui.Text(h.Name, "title"),
                HeroDetail.PowerLabel(V, h),
                Ui.Text(HeroesPage.WorkText(V, h), "small muted")).AddTo("grow"));
            head.AddToClassList("bind-head");
            var side = Ui.El("bind-side");
            head.Add(side);
            root.Add(head);

            // The three slots. The first empty one shows what is about to land in it. The framed
            // square and its plus keep the class the page's slots use.
            var slots = Ui.Row();
            slots.AddToClassList("bind-slots");
            for (int i = 0; i < D.Rules.Village.MaxBound; i++)
            {
                var slot = Ui.El("hero-gear-slot bind-slot");
                if (i < h.Bound.Count)
                {
                    string id = h.Bound[i];
                    slot.Add(Ui.Icon(ArtLibrary.Item(V, id), 34));
                    slot.style.borderLeftColor = slot.style.borderRightColor =
                        slot.style.borderTopColor = slot.style.borderBottomColor = ItemUi.RarityColor(V, id);
                    slot.tooltip = V.Item(id)?.Name + " · " + ItemUi.PowerText(V, id) + "\nTap to break it and free the slot.";
                    slot.EnableInClassList("selected", id == breaking);
                    // Tapping the selected piece again clears the choice. Tapping another piece
                    // moves the choice to that one.
                    Ui.OnTap(slot, () => { breaking = breaking == id ? null : id; Rebuild(); });
                }
                else if (i == h.Bound.Count && picked != null)
                {
                    slot.Add(Ui.Icon(ArtLibrary.Item(V, picked), 34));
                    slot.AddToClassList("bind-slot-preview");
                    slot.tooltip = "Not bound yet. Tap to put it back.";
                    Ui.OnTap(slot, () => { picked = null; Rebuild(); });
                }
                else slot.Add(Ui.Text("+", "equip-sq-plus"));
                slots.Add(slot);
            }
            side.Add(slots);

            // breaking can name a piece that is no longer bound, for example one broken since the
            // last build. The Contains check hides the confirm row in that case.
            if (breaking != null && h.Bound.Contains(breaking))
            {
                // Captured so the Break button acts on the piece shown, even if breaking changes
                // before the tap.
                string id = breaking;
                string name = V.Item(id)?.Name.ToLowerInvariant() ?? "piece";
                var confirm = Ui.Row(
                    Ui.Text("Break the " + name + "? It is destroyed for good and frees the slot.", "small bad grow"),
                    Ui.Btn("Break", () => { breaking = null; Act(V.BreakBound(h.Id, id), h.Name + "'s " + name + " is broken."); Rebuild(); }, "danger small"),
                    Ui.Btn("Keep", () => { breaking = null; Rebuild(); }, "secondary small"));
                confirm.AddToClassList("bind-confirm-row");
                root.Add(confirm);
            }

            // Returning here also leaves out the shelf, so nothing can be picked while every slot
            // is full.
            if (h.Bound.Count >= D.Rules.Village.MaxBound)
            {
                // Nothing to bind into — say so, rather than offering a confirm that can never succeed.
                root.Add(Ui.Text("Every slot is bound. Tap a piece to break it and make room.", "muted small"));
                return;
            }

            // A picked piece whose stock has dropped to zero gets no preview or confirm row.
            // picked stays set, so the first empty slot still shows it.
            if (picked != null && V.Count(picked) > 0)
            {
                bool ring = V.TypeOf(picked)?.Category == "ring";
                string now = ring ? Power.CombatPower(D, V.State, h).ToString("0") + " power" : HeroesPage.WorkText(V, h);
                // Append the picked piece so the hero is scored as if it were bound, then remove
                // it from the end. RemoveAt(Count - 1) takes out exactly that piece only because
                // nothing else touches the list in between.
                h.Bound.Add(picked);
                string then = ring ? Power.CombatPower(D, V.State, h).ToString("0") + " power" : HeroesPage.WorkText(V, h);
                h.Bound.RemoveAt(h.Bound.Count - 1);
                // Before and after: combat power for a ring, the work line for an amulet.
                side.Add(Ui.Text(now + "  →  " + then, "title good bind-preview"));
                var ok = V.CanBind(h, picked);
                // Copied because the tap clears picked before Bind runs, and Bind needs the piece
                // that was confirmed.
                string pick = picked;
                int cost = V.BindCost(pick);
                var btn = Ui.Btn("", () =>
                {
                    picked = null;
                    Act(V.Bind(h.Id, pick), h.Name + " bound the " + V.Item(pick)?.Name.ToLowerInvariant() + ".");
                    Rebuild(); // no reopen — the hero's modal is the one being confirmed in, and its scroll should not snap back
                }, "bind-confirm", ok.Ok);
                btn.Add(Ui.Text("Bind", "interior-upgrade-label"));
                btn.Add(Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 16));
                // The red cost is only a hint. Whether the button is enabled comes from CanBind.
                btn.Add(Ui.Text(" " + cost, V.State.Gold >= cost ? "interior-upgrade-label" : "interior-upgrade-label bad"));
                if (!ok.Ok) btn.tooltip = ok.Error;
                var confirmRow = Ui.Row(Ui.Text("It can't be taken off, and it is lost if the hero dies.", "muted small grow"), btn);
                confirmRow.AddToClassList("bind-confirm-row");
                root.Add(confirmRow);
            }

            // The shelf, one tab per kind of jewelry; a gatherer opens on amulets, anyone else on rings.
            if (tab == null) tab = h.Activity == HeroActivity.Working ? "amulet" : "ring";
            // Only jewelry with a positive count is listed, so the tab counts skip used-up stacks.
            var held = V.State.Inventory.Where(kv => kv.Value > 0 && V.IsJewelry(kv.Key)).Select(kv => kv.Key).ToList();
            var tabs = Ui.Row();
            tabs.AddToClassList("bind-tabs");
            foreach (var (cat, label) in new[] { ("ring", "Rings"), ("amulet", "Amulets") })
            {
                int n = held.Count(id => V.TypeOf(id)?.Category == cat);
                tabs.Add(Ui.Btn(label + " (" + n + ")", () => { tab = cat; Rebuild(); }, tab == cat ? "small" : "secondary small"));
            }
            root.Add(tabs);
            // Best first. The work bonus is scaled by 100 so it can compete with combat power in
            // one key: a bonus of 0.15 adds 15. Ties go to the higher item level.
            var shelf = held.Where(id => V.TypeOf(id)?.Category == tab).OrderByDescending(id => Power.ItemCombatPower(D, V.State, id) + Power.AmuletWorkBonus(D, V.State, id) * 100.0).ThenByDescending(id => V.Item(id)?.ItemLevel ?? 0).ToList();
            if (shelf.Count == 0)
            {
                root.Add(Ui.Text(tab == "ring" ? "No rings in storage. The jeweler makes them." : "No amulets in storage. The jeweler makes them.", "muted"));
                return;
            }
            foreach (string id in shelf)
            {
                var cost = V.BindCost(id);
                var price = Ui.Row(Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 16), Ui.Text(" " + cost, V.State.Gold >= cost ? "gold-text" : "bad"));
                price.tooltip = "Gold to bind it";
                var card = ItemUi.GearCard(App, id, () => { picked = id; Rebuild(); }, right: price);
                if (id == picked) card.AddToClassList("selected");
                root.Add(card);
            }
        }
    }
}
