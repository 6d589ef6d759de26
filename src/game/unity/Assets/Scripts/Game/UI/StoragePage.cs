/*
 * Builds the storehouse interior from the village state on each Build. The page holds a header
 * with level and capacity badges, an upgrade and equip-all row, and tab buttons. Below them a
 * split holds the current tab's shelf column and, on gear tabs, a sell rail. Gear tabs show one
 * tile per stored item id, padded with empty slots; Materials shows resources, potions and
 * materials. A browsing flag, raised while the pointer is inside the split, is reported through
 * HoldRebuild.
 */
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>The Storehouse as you walk into it: gear stacked on roomy shelves, tabbed as Weapons, Tools,
    /// Jewelry and Materials, the haul trimmed right from the shelf, with a storehouse badge showing the capacity read clearly.</summary>
    public sealed class StoragePage : Page
    {
        private const string StoreId = "building.storehouse";
        /// <summary>
        /// A field on the page, so the tab picked by a tab button outlasts the Rebuild that button
        /// triggers.
        /// </summary>
        private Tab tab = Tab.Weapons;
        // True while the cursor is over a shelf or a sell button. Rebuilding then would swap the very item
        // under the pointer, clearing its tooltip and leaving it blank, so rebuilds hold off while browsing.
        private bool browsing;
        public override bool HoldRebuild => browsing;

        public StoragePage(AppRoot app) : base(app) { }

        protected override bool Scrolls => false;

        protected override void Build(VisualElement root)
        {
            // Scrolls is false, so root is the page's Root itself and the interior is laid out
            // without a scroll view.
            root.style.paddingLeft = root.style.paddingRight = root.style.paddingTop = 0;

            if (App.Wide)
            {
                // The interior scene is added only on wide layouts; narrow ones get the panel
                // alone with its narrow class.
                var sky = new InteriorScene(StoreId);
                sky.AddToClassList("fill");
                root.Add(sky);
            }
            var panel = Ui.El(App.Wide ? "interior-panel store-panel" : "interior-panel store-panel-narrow");

            // The storehouse badge reads the capacity clearly: stored over capacity, flagging when it is full.
            int stored = V.GearStored, capacity = V.StoreCapacity;
            var header = Ui.Row(Ui.Text("STOREHOUSE", "interior-title grow"));
            header.Add(Ui.Text($"Level {V.Level(StoreId)}", "interior-badge"));
            // With 30 stored, capacity 30 and StorageFull true, the badge reads "30/30 FULL" with
            // the bad class.
            header.Add(Ui.Text($"{stored}/{capacity}" + (V.StorageFull ? " FULL" : ""),
                V.StorageFull ? "interior-badge bad" : "interior-badge"));
            var nextStore = V.NextLevel(StoreId);
            if (nextStore != null)
                header.Add(Ui.Text($"next level {nextStore.Effect("storeCapacity")}", "interior-badge"));
            header.AddToClassList("interior-head");
            panel.Add(header);

            var actions = Ui.El("row store-actions");
            actions.Add(UpgradeButton());
            actions.Add(Ui.Btn("Equip all with the best", () =>
            {
                var r = V.EquipBestAll();
                // A failed result passes no success text, so App.Act gets only the result to
                // report.
                Act(r, r.Ok ? "Heroes at home and in the Infirmary took the best weapons; workers took the best tools." : null);
            }, "secondary small", true));
            panel.Add(actions);

            var tabs = Ui.El("row store-tabs");
            // A fixed array sets the tab order; each button keeps its own t, sets the field and
            // rebuilds, and the current tab's button drops the secondary class.
            foreach (Tab t in new[] { Tab.Weapons, Tab.Tools, Tab.Jewelry, Tab.Materials })
            {
                tabs.Add(Ui.Btn(TabLabel(t), () => { tab = t; Rebuild(); },
                    tab == t ? "small" : "secondary small", true));
            }
            panel.Add(tabs);

            var split = Ui.El(App.Wide ? "row store-split" : "col store-split");

            // Materials get a 464-wide shelf and no sell rail; gear tabs get 280 plus the 168-wide
            // rail.
            var shelves = FixedColumn("store-shelves", tab == Tab.Materials ? 464 : 280);
            if (tab == Tab.Materials) BuildMaterials(shelves.body.contentContainer);
            else BuildGear(shelves.body.contentContainer, Shelf);
            split.Add(shelves.col);

            if (tab != Tab.Materials) split.Add(BuildSellRail().col);

            // Hold the rebuild off while the cursor is in the shelves, so the item under it stays put: a shelf
            // item is pointed at merely by passing over it, which is how its tooltip has to be read.
            browsing = false;
            // The flag is reset each build because it described the discarded split; the new split
            // sets it again on pointer enter, and leaving it clears the flag and calls
            // App.Refresh.
            split.RegisterCallback<PointerEnterEvent>(_ => browsing = true);
            split.RegisterCallback<PointerLeaveEvent>(_ => { browsing = false; App.Refresh(); });

            panel.Add(split);

            panel.Add(Ui.Btn("Leave", () => App.Show("village"), "secondary wide interior-leave"));
            root.Add(panel);
        }

        private static string TabLabel(Tab t) => t switch
        {
            Tab.Weapons => "Weapons",
            Tab.Tools => "Tools",
            Tab.Jewelry => "Jewelry",
            _ => "Materials",
        };

        /// <summary>
        /// Materials falls to the Weapons arm, but Shelf is only read on gear tabs.
        /// </summary>
        private GearShelf Shelf => tab switch
        {
            Tab.Tools => GearShelf.Tools,
            Tab.Jewelry => GearShelf.Jewelry,
            _ => GearShelf.Weapons,
        };

        /// <summary>
        /// One entry per id with a positive count, scored by combat power plus 100 times the tool
        /// and amulet work bonuses: a tool with bonus 0.5 and no combat power scores 50, above a
        /// weapon scoring 40. Ties go to the higher item level, with unknown items counted as 0.
        /// </summary>
        private List<string> StoredGear(GearShelf shelf) =>
            V.State.Inventory
                .Where(kv => kv.Value > 0 && V.IsGear(kv.Key) && V.ShelfOf(kv.Key) == shelf)
                .Select(kv => kv.Key)
                .OrderByDescending(id => Power.ItemCombatPower(D, V.State, id)
                    + (Power.ToolWorkBonus(D, V.State, id)
                    + Power.AmuletWorkBonus(D, V.State, id)) * 100d)
                .ThenByDescending(id => V.Item(id)?.ItemLevel ?? 0)
                .ToList();

        private void BuildGear(VisualElement root, GearShelf shelf)
        {
            var stored = StoredGear(shelf);

            var visual = Ui.El("row wrap store-grid");
            foreach (string id in stored)
            {
                // One tile per id, not per unit; tapping it opens an ItemModal for that id.
                visual.Add(ItemUi.GearTile(App, id, () => App.OpenModal(new ItemModal(App, id))));
            }
            // Every storehouse unit is a shelf slot, so fill the rest of this shelf with empty ones.
            int free = System.Math.Max(0, V.StoreCapacity - V.GearStored);
            // free spans the whole storehouse, so every gear tab shows the same count. Above 40,
            // only 12 empty slots are drawn plus a tail: 70 free gives 12 slots and "+58", while
            // 30 free gives 30 slots and no tail.
            int empty = free > 40 ? 12 : free;
            for (int i = 0; i < empty; i++) visual.Add(ItemUi.EmptyStoreSlot());
            if (free > empty) visual.Add(Ui.Text($"+{free - empty}", "store-tile-more"));
            root.Add(visual);

            if (stored.Count == 0)
                root.Add(Ui.Text(
                    shelf == GearShelf.Jewelry ? "No rings or amulets. The jeweler makes them; heroes bind them in the Castle." :
                    shelf == GearShelf.Tools ? "No tools on the shelves. The carpenter makes them." :
                    "No weapons on the shelves. Craft or loot some, or sell to free space.", "muted small"));
        }

        /// <summary>Every stocked thing that is not gear: rations and building materials.</summary>
        private List<string> StoredStock() =>
            V.State.Inventory
                .Where(kv => kv.Value > 0 && IsSellableStock(kv.Key))
                .Select(kv => kv.Key)
                .OrderBy(id => V.Item(id)?.Category == ItemCategory.Resource ? 0 : 1)
                .ThenByDescending(id => V.Count(id))
                .ThenBy(id => V.Item(id)?.Name)
                .ToList();

        private void BuildMaterials(VisualElement root)
        {
            // StoredStock puts Resource items first, then larger stacks, then names in order.
            var stock = StoredStock();
            var visual = Ui.El("row wrap store-grid");
            foreach (string id in stock)
            {
                visual.Add(ItemUi.StockTile(App, id, () => App.OpenModal(new ItemModal(App, id))));
            }
            root.Add(visual);
            if (stock.Count == 0) root.Add(Ui.Text("No rations or materials stacked here.", "muted small"));
        }

        private (VisualElement col, ScrollView body) BuildSellRail()
        {
            var col = FixedColumn("store-sell-rail", 168);
            BuildGearSells(col.body.contentContainer, Shelf);
            return col;
        }

        private (VisualElement col, ScrollView body) FixedColumn(string extraClass, int width)
        {
            var v = Ui.El("store-col " + extraClass);
            // On wide layouts, min, max and basis all equal width and grow and shrink are off, so
            // the column keeps exactly that width; narrow layouts leave sizing to the classes.
            if (App.Wide) { v.style.minWidth = v.style.width = v.style.maxWidth = width; v.style.flexGrow = 0; v.style.flexShrink = 0; v.style.flexBasis = width; }
            var body = new ScrollView(ScrollViewMode.Vertical);
            body.AddToClassList("store-col-scroll");
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            v.Add(body);
            return (v, body);
        }

        /// <summary>The sell-all buttons for one shelf. Worthless Poor/Common gear stays out of the list but is
        /// always swept up too, so clearing out never strands it.</summary>
        private void BuildGearSells(VisualElement root, GearShelf shelf)
        {
            root.Add(Ui.Text("Sell all", "interior-box-title"));
            // Counts buttons from all three groups, so "Nothing to sell." appears only when none
            // was added.
            int sections = 0;

            if (shelf == GearShelf.Jewelry)
            {
                // Jewelry types come first and only on the jewelry shelf, one button per type in
                // stock, each named by appending s to the type name.
                foreach (var type in D.ItemTypes.Values.Where(t => t.IsJewelry).OrderBy(t => t.Name))
                {
                    if (V.CountOfType(type.Id) <= 0) continue;
                    string id = type.Id, plural = type.Name + "s";
                    root.Add(Ui.Btn($"{plural} {V.SellAllPriceOfType(id)}g",
                        () => Act(V.SellAllOfType(id), $"Sold all {plural.ToLowerInvariant()}."),
                        "secondary store-sell-btn", true));
                    sections++;
                }
            }

            // Rarities follow in their Order value, skipping any without items on this shelf, and
            // each button is tinted with its rarity color.
            foreach (var rarity in D.Rarities.Values.OrderBy(r => r.Order))
            {
                if (V.CountOfRarity(rarity.Id, shelf) <= 0) continue;
                string id = rarity.Id, name = rarity.Name;
                var tile = Ui.Btn($"{name} {V.SellAllPriceOfRarity(id, shelf)}g",
                    () => Act(V.SellAllOfRarity(id, shelf), $"Sold all {name.ToLowerInvariant()}."),
                    "store-sell-btn", true);
                TintRarity(tile, rarity.Color);
                root.Add(tile);
                sections++;
            }

            // Tiers come from the items listed on this shelf, kept if positive, made distinct and
            // sorted ascending: tiers 2, 1, 2 and 0 give buttons for tiers 1 and 2.
            foreach (int tier in StoredGear(shelf).Select(V.GearTier).Where(t => t > 0).Distinct().OrderBy(t => t))
            {
                string roman = ItemUi.RomanLevel(tier);
                root.Add(Ui.Btn($"{roman} {V.SellAllPriceOfTier(tier, shelf)}g",
                    () => Act(V.SellAllOfTier(tier, shelf), $"Sold all {roman}."),
                    "secondary store-sell-btn", true));
                sections++;
            }

            if (sections == 0) root.Add(Ui.Text("Nothing to sell.", "muted small"));
        }

        /// <summary>Rarity color on the button itself: the dark port with a bright rarity edge and label. Inline
        /// colors beat the page styling, so the tell stands out against the other sell buttons.</summary>
        private static void TintRarity(VisualElement btn, string hex)
        {
            // A missing or unparsable color leaves the button in its default style.
            if (string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out Color c)) return;
            // The background is the color at 22 percent brightness, fully opaque: (1, 0.5, 0)
            // gives (0.22, 0.11, 0). Text and all four borders take the full color.
            btn.style.backgroundColor = new Color(c.r * 0.22f, c.g * 0.22f, c.b * 0.22f, 1f);
            btn.style.color = c;
            btn.style.borderTopColor = btn.style.borderBottomColor =
                btn.style.borderLeftColor = btn.style.borderRightColor = c;
        }

        private VisualElement UpgradeButton()
        {
            var next = V.NextLevel(StoreId);
            if (next == null)
            {
                var full = Ui.Btn("", () => { }, "secondary small interior-upgrade", false);
                full.Add(Ui.Text("Upgrade", "interior-upgrade-label"));
                full.tooltip = "Fully upgraded";
                return full;
            }
            var can = V.CanUpgrade(StoreId);
            int gold = next.Cost?.Gold ?? 0;
            // Upgrade runs before the message is built, since arguments are evaluated left to
            // right, so the message reports the new level.
            var button = Ui.Btn("", () => Act(V.Upgrade(StoreId), $"Storehouse reached level {V.Level(StoreId)}."),
                "secondary small interior-upgrade", can.Ok);
            button.Add(Ui.Text("Upgrade", "interior-upgrade-label"));
            button.Add(Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 16));
            button.Add(Ui.Text($"{gold}", V.State.Gold >= gold ? "interior-upgrade-label" : "interior-upgrade-label bad"));
            if (!can.Ok) button.tooltip = can.Error;
            return button;
        }

        private bool IsSellableStock(string id)
        {
            // Gear and empty or unknown ids are excluded; only Resource, Potion and Material items
            // count as stock.
            if (string.IsNullOrEmpty(id) || V.IsGear(id)) return false;
            var def = V.Item(id);
            return def != null && def.Category is ItemCategory.Resource or ItemCategory.Potion or ItemCategory.Material;
        }

        internal static IEnumerable<int> SellQuantities(int count)
        {
            // Yields each of 10, 100 and 1000 that fits, then the full count unless it matched one
            // of them: 250 gives 10, 100, 250; 100 gives 10, 100; 5 gives just 5; 0 or less gives
            // nothing.
            if (count < 1) yield break;
            foreach (int option in new[] { 10, 100, 1000 })
                if (count >= option) yield return option;
            if (count != 10 && count != 100 && count != 1000) yield return count;
        }

        private enum Tab { Weapons, Tools, Jewelry, Materials }
    }
}
