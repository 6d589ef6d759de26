/*
 * Builds UI Toolkit text and elements for showing items: rarity-tinted names and labels, a kind
 * line, which heroes or guilds the gear suits, a power readout, roman item levels, store tiles and
 * cards, and a modal with sell buttons. Every ItemUi helper reads one Village and looks the item
 * up by id, so the tiles, cards and the ItemModal built from them reflect the village as it stands
 * when they are built. ItemModal puts these helpers together and sells through the Village,
 * closing itself once the stack runs out or a piece of gear is sold.
 */
using System;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Shared item display: rarity color, bigger icons, tap-for-details.</summary>
    public static class ItemUi
    {
        /// <summary>
        /// Looks up the item's rarity in the data table and parses that rarity's HTML color string.
        /// An unknown item, a missing rarity, an unknown rarity key or an unparseable color all
        /// fall back to the same light off-white.
        /// </summary>
        public static Color RarityColor(Village v, string itemId)
        {
            var it = v.Item(itemId); string r = it?.Rarity;
            if (r != null && v.Data.Rarities.TryGetValue(r, out var rd) && ColorUtility.TryParseHtmlString(rd.Color, out var c)) return c;
            return new Color(0.94f, 0.92f, 0.89f);
        }

        /// <summary>Item name tinted by rarity.</summary>
        public static Label Name(Village v, string itemId, string classes = "")
        {
            // Falls back to the raw id when the item is unknown, so the label never comes out
            // blank.
            var l = Ui.Text(v.Item(itemId)?.Name ?? itemId, classes);
            l.style.color = RarityColor(v, itemId); return l;
        }

        /// <summary>What kind of thing this is: "Common Heirloom Wand, item level 3".</summary>
        public static string Kind(Village v, string itemId)
        {
            var it = v.Item(itemId); var t = v.TypeOf(itemId);
            string rarity = it?.Rarity != null && v.Data.Rarities.TryGetValue(it.Rarity, out var rd) ? rd.Name : "";
            // Uses ItemLevel when it is positive, otherwise Tier, and 0 when the item is unknown.
            // GearTile repeats this rule, so the two should change together.
            int level = it != null && it.ItemLevel > 0 ? it.ItemLevel : it?.Tier ?? 0;
            // Trim drops the leading space when there is no rarity name. For example, no rarity,
            // type "Wand" and level 3 give "Wand, item level 3".
            return $"{rarity} {t?.Name ?? it?.Category.ToString()}, item level {level}".Trim();
        }

        /// <summary>What this gear is for: the wand that suits a hero, the pick a guild uses,
        /// the job a ring improves. Null when a weapon fits nothing.</summary>
        public static string UsedBy(Village v, string itemId)
        {
            var t = v.TypeOf(itemId);
            if (t == null) return null;
            // Jewelry is checked before the tool branch, so rings and every other jewelry category
            // get fixed text.
            if (t.IsJewelry) return t.Category == "ring" ? "Bind to a hero for more power" : "Bind to a hero for faster work";
            if (t.Category == "tool")
                return string.IsNullOrEmpty(t.Profession) || !v.Data.Professions.TryGetValue(t.Profession, out var prof)
                    ? null : $"For {prof.Name}s";
            // Collects every class whose WeaponType equals this type id and sorts the names
            // ordinally so the text is stable. One class "Mage" gives "For Mages". Two classes
            // give "For Cleric, Mage", with no plural added.
            var classes = v.Data.Classes.Values.Where(c => c.WeaponType == t.Id).Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            if (classes.Count == 0) return null;
            if (classes.Count == 1) return $"For {classes[0]}s";
            return "For " + string.Join(", ", classes);
        }

        /// <summary>The readable effect of one item, or null for plain materials.</summary>
        public static string PowerText(Village v, string itemId, bool compact = false)
        {
            var t = v.TypeOf(itemId);
            if (t is null) return null;
            // Tool and amulet bonuses are fractions shown as percent with at most one decimal. For
            // example, 0.125 shows as "+12.5%" and 0.1234 shows as "+12.3%".
            if (t.Category == "tool")
            {
                var eff = Power.ToolWorkBonus(v.Data, v.State, itemId);
                return compact ? $"+{eff * 100:0.#}%" : $"+{eff * 100:0.#}% work";
            }
            if (t.Category == "amulet")
            {
                var eff = Power.AmuletWorkBonus(v.Data, v.State, itemId);
                return compact ? $"+{eff * 100:0.#}%" : $"+{eff * 100:0.#}% work";
            }
            if (t.Category == "ring")
            {
                // A ring's power comes straight from its gear record in state, or 0 when it has no
                // record, and is rounded to a whole number.
                double pw = v.State.Gear.TryGetValue(itemId, out var g) ? g.Power : 0;
                return compact ? $"+{pw:0}" : $"+{pw:0} base power";
            }
            // Any other category with a known type is shown as combat power. Only an unknown type
            // yields null.
            var power = Power.ItemCombatPower(v.Data, v.State, itemId);
            return compact ? $"{power:0}" : $"{power:0} power";
        }

        public static Label PowerLabel(Village v, string itemId, bool compact = false, string classes = "small")
        {
            // Shows a dash when PowerText has nothing, which happens when the item has no type.
            var l = Ui.Text(PowerText(v, itemId, compact) ?? "—", classes);
            l.style.color = RarityColor(v, itemId); return l;
        }

        /// <summary>Icon for a collected loot stack: items first, then currency, then a generic coin.</summary>
        public static Texture2D LootIcon(Village v, ItemStack s)
        {
            // Tries the item's own art first. The stack may be null, and every lookup here
            // tolerates that by ending at the gold icon.
            var item = ArtLibrary.Item(v, s?.Item);
            if (item != null) return item;
            if (!string.IsNullOrEmpty(s?.Icon))
            {
                var icon = ArtLibrary.Load(s.Icon);
                if (icon != null) return icon;
            }
            return ArtLibrary.Load("icons/currencies/gold");
        }

        /// <summary>Item level rendered the classic way: 1 → "I", 9 → "IX", 10 → "X".</summary>
        public static string RomanLevel(int level) =>
            level is > 0 and < 50
                ? new[] { "", "X", "XX", "XXX", "XL", "L" }[level / 10] + new[] { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX" }[level % 10]
                : (level > 0 ? level.ToString() : "");

        /// <summary>A store shelf tile: icon, roman item level, power, price — rarity on the
        /// border. Equipment and jewelry only. <paramref name="onTap"/> null = view only.</summary>
        public static VisualElement GearTile(AppRoot app, string itemId, Action onTap)
        {
            var v = app.Session.Village;
            var tile = Ui.El("store-tile");
            // All four borders carry the rarity color.
            tile.style.borderLeftColor = tile.style.borderRightColor =
                tile.style.borderTopColor = tile.style.borderBottomColor = RarityColor(v, itemId);
            tile.Add(Ui.Icon(ArtLibrary.Item(v, itemId), 36));
            var it = v.Item(itemId);
            int lvl = it != null && it.ItemLevel > 0 ? it.ItemLevel : it?.Tier ?? 0;
            // The roman numeral is left out when the level is 0. RomanLevel gives 47 as "XLVII",
            // any level of 50 or more as plain digits, and anything below 1 as an empty string.
            if (lvl > 0) { var roman = Ui.Text(RomanLevel(lvl), "store-tile-tier"); roman.style.color = RarityColor(v, itemId); tile.Add(roman); }
            tile.Add(PowerLabel(v, itemId, compact: true, classes: "store-tile-power"));
            tile.Add(Ui.Text($"{v.SellPrice(itemId)}g", "store-tile-gold"));
            tile.tooltip = v.Item(itemId)?.Name + "\n" + Kind(v, itemId) + " · " + PowerText(v, itemId);
            // A null onTap leaves the tile view-only.
            if (onTap != null) Ui.OnTap(tile, onTap);
            return tile;
        }

        /// <summary>A store shelf tile for a stocked, non-gear stack (e.g. consumables).</summary>
        public static VisualElement StockTile(AppRoot app, string itemId, Action onTap)
        {
            // The count is read once at build time, so the tile does not update after a sale
            // unless it is rebuilt.
            var v = app.Session.Village; var it = v.Item(itemId); int q = v.Count(itemId);
            var tile = Ui.El("store-tile");
            tile.Add(Ui.Icon(ArtLibrary.Item(v, itemId), 36));
            // Reuses the tier style for the stack count and formats it with thousands separators.
            tile.Add(Ui.Text($"×{q:N0}", "store-tile-tier"));
            tile.Add(Ui.Text($"{v.SellPrice(itemId)}g", "store-tile-gold"));
            tile.tooltip = $"{it?.Name ?? itemId}\n×{q:N0}";
            if (onTap != null) Ui.OnTap(tile, onTap);
            return tile;
        }

        /// <summary>An empty shelf — room to hang something.</summary>
        public static VisualElement EmptyStoreSlot()
        {
            var tile = Ui.El("store-tile empty", Ui.Text("+", "store-tile-empty"));
            tile.tooltip = "Empty shelf";
            return tile;
        }

        /// <summary>One store row: icon, name (rarity-tinted), kind, power.</summary>
        public static VisualElement GearCard(AppRoot app, string itemId, Action onTap, string extra = null, VisualElement right = null)
        {
            var v = app.Session.Village;
            // Optional lines are passed as null when they don't apply. The power label appears
            // only when PowerText has text, and the right-hand slot defaults to the sell price.
            var row = Ui.Row(Ui.Icon(ArtLibrary.Item(v, itemId), 32), Ui.Col(
                Name(v, itemId, "title"),
                Ui.Text(Kind(v, itemId), "muted small"),
                PowerText(v, itemId) != null ? PowerLabel(v, itemId, classes: "small") : null,
                extra != null ? Ui.Text(extra, "small") : null).AddTo("grow"),
                right ?? Ui.Text($"{v.SellPrice(itemId)}g", "gold-text"));
            var box = Ui.El("card", row);
            if (onTap != null) Ui.OnTap(box, onTap);
            return box;
        }
    }

    /// <summary>
    /// Compact modal for one item, resolved by id each time it builds.
    /// </summary>
    public sealed class ItemModal : Modal
    {
        private readonly string itemId;
        public ItemModal(AppRoot app, string itemId) : base(app) { this.itemId = itemId; }
        /// <summary>
        /// Falls back to "Item" when the id no longer resolves.
        /// </summary>
        public override string Title => V.Item(itemId)?.Name ?? "Item";
        protected override bool Compact => true; // how an item reads, not a management screen

        protected override void Build(VisualElement root)
        {
            var it = V.Item(itemId);
            // The item is unknown, so the modal closes instead of building empty content.
            if (it is null) { Close(); return; }
            int q = V.Count(itemId);
            bool gear = V.IsGear(itemId); // gear is priced and sold individually
            string usedBy = gear ? ItemUi.UsedBy(V, itemId) : null;
            // Gear shows its power readout (or its description when there is none), its kind and
            // who uses it. Non-gear shows its description plus a count box of what is in storage.
            root.Add(Ui.Row(Ui.Icon(ArtLibrary.Load(it.Icon), 48),
                Ui.Col(
                    gear && ItemUi.PowerText(V, itemId) != null ? ItemUi.PowerLabel(V, itemId) : Ui.Text(it.Description, "muted small"),
                    gear ? Ui.Text(ItemUi.Kind(V, itemId), "muted small") : null,
                    usedBy != null ? Ui.Text(usedBy, "small") : null).AddTo("grow"),
                gear ? null : Ui.Col(Ui.Text($"{q:N0}", "item-count"), Ui.Text("in storage", "muted small")).AddTo("item-count-box")));
            // Nothing is held, so no sell buttons are built.
            if (q == 0) return;

            // Gear sells one at a time; goods show the usual bulk presets.
            var sells = Ui.El("col item-sells");
            // Gear gets one "Sell" button that closes the modal. Goods get one button per quantity
            // from StoragePage.SellQuantities, and the preset equal to the full count is labelled
            // "Sell all".
            if (gear) sells.Add(SellRow("Sell", 1, close: true));
            else foreach (int n in StoragePage.SellQuantities(q))
                    sells.Add(SellRow(n == q ? "Sell all" : $"Sell {n:N0}", n, close: false));
            root.Add(sells);
        }

        private Button SellRow(string label, int quantity, bool close)
        {
            // Act applies the sale. Afterwards the modal closes for gear or when none remain.
            // Otherwise it stays open, and the labels and prices keep the values they had when the
            // buttons were built.
            var b = Ui.Btn("", () => { Act(V.Sell(itemId, quantity)); if (close || V.Count(itemId) == 0) Close(); }, "secondary item-sell-row");
            b.Add(Ui.Text(label, "grow item-sell-label"));
            // The price icon is always the first currency in the economy data.
            b.Add(Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 16));
            // Shows the total price for this quantity, with thousands separators.
            b.Add(Ui.Text($" {V.SellPrice(itemId, quantity):N0}", "gold-text"));
            return b;
        }
    }
}
