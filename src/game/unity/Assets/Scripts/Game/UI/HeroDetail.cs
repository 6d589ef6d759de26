using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Hero presentation shared by the Heroes page's list and sheet: the rarity colour of the effective
    /// power, the trait chips (colour = how good the trait is for THIS hero's class), the potion button and the
    /// gear slot. Pure UI layering over Power; no rules here.</summary>
    public static class HeroDetail
    {
        /// <summary>Rarity colour of the hero's displayed power, by its power mult's rarity band.</summary>
        public static Color PowerColor(Village v, Hero h) => PowerColor(v, h != null && h.PowerMult > 0 ? h.PowerMult : 1);

        public static Color PowerColor(Village v, double powerMult)
        {
            string id = Power.PowerMultRarityId(powerMult);
            if (v.Data.Rarities != null && v.Data.Rarities.TryGetValue(id, out var r) && ColorUtility.TryParseHtmlString(r.Color, out var col))
                return col;
            // Used when the rarity table is missing, the band id has no entry, or its colour
            // string does not parse.
            return new Color(0.94f, 0.92f, 0.89f);
        }

        public static Label PowerLabel(Village v, Hero h, string classes = "small", bool suffix = true)
        {
            double pwr = Power.CombatPower(v.Data, v.State, h);
            // The "0" format rounds to a whole number, so 1234.6 shows as "1235 power".
            var l = Ui.Text(suffix ? $"{pwr:0} power" : $"{pwr:0}", classes);
            l.style.color = PowerColor(v, h);
            return l;
        }

        public static Label FallenPowerLabel(Village v, FallenHero f, string classes = "small", bool suffix = true)
        {
            // Returns null when there is no fallen hero or its power is zero or below. Callers
            // must handle that.
            if (f == null || f.Power <= 0) return null;
            var l = Ui.Text(suffix ? $"{f.Power:0} power" : $"{f.Power:0}", classes);
            l.style.color = PowerColor(v, f.PowerMult > 0 ? f.PowerMult : 1);
            return l;
        }

        public static VisualElement TraitChips(GameData d, Hero h)
        {
            var row = Ui.El("row wrap hero-traits");
            if (h.Traits == null || h.Traits.Count == 0)
            {
                row.Add(Ui.Text("No traits", "muted small"));
                return row;
            }
            foreach (string id in h.Traits)
            {
                // Unknown trait ids are skipped. If every id is unknown, the row is empty and
                // shows no "No traits" text.
                if (!d.Traits.TryGetValue(id, out var def)) continue;
                string sign = Power.EffectiveSign(def, h.Class);
                // Any sign other than "bad" or "good" is drawn as mixed.
                string extra = sign == "bad" ? "debuff bad" : sign == "good" ? "buff good" : "chip-mixed";
                var chip = Ui.Text(def.Name, $"chip small {extra}");
                Ui.Tip(chip, Power.TraitTooltip(def));
                row.Add(chip);
            }
            return row;
        }

        /// <summary>Heal with potions. None when the stash is empty; too few potions shows the need marked bad,
        /// with the reason in the tooltip.</summary>
        public static Button PotionButton(AppRoot app, Hero h)
        {
            var v = app.Session.Village;
            int stock = v.Potions;
            // An empty stash gives no button at all, so callers must accept null.
            if (stock <= 0) return null;
            int id = h.Id;
            string name = h.Name;
            int need = v.PotionsPerHeal;
            // The callback uses these copies of the id, name and cost taken when the button is
            // built, not the hero object, so the message shows the cost that was on the button.
            var btn = Ui.Btn("", () => app.Act(v.UsePotion(id), $"{name} drinks {need} healing potions and is back on their feet."),
                "secondary potion-btn");
            btn.Add(Ui.Icon(ArtLibrary.Item(v, v.Data.Rules.Expedition.Potion.Item), 26));
            // Too few potions still gives a clickable button; only the count's style and the
            // tooltip change.
            btn.Add(Ui.Text($"{need}", stock >= need ? "potion-need" : "potion-need bad"));
            btn.tooltip = stock >= need ? $"Drink {need} healing potions: up at once ({stock} left)"
                : $"Takes {need} healing potions; you have {stock}. Upgrade the Infirmary to need fewer.";
            return btn;
        }

        /// <summary>The gear slot: one square for the equipped tool or weapon, with the slot name and an × when
        /// equipped. Tap opens the gear picker.</summary>
        public static VisualElement EquipSlots(AppRoot app, Hero h, bool interactive)
        {
            var v = app.Session.Village;
            // A tool takes precedence. With both a tool and a weapon set, only the tool shows, and
            // × unequips the tool.
            bool tool = !string.IsNullOrEmpty(h.Tool);
            string cur = tool ? h.Tool : h.Weapon;
            string label = string.IsNullOrEmpty(cur) ? "Gear" : tool ? "Tool" : "Weapon";
            var row = Ui.El("row equip-slots");
            row.Add(Slot(app, label, cur, interactive,
                change: () => app.OpenModal(new GearModal(app, h.Id)),
                unequip: () => app.Act(tool ? v.UnequipTool(h.Id) : v.UnequipWeapon(h.Id))));
            return row;
        }

        private static VisualElement Slot(AppRoot app, string label, string itemId, bool interactive, System.Action change, System.Action unequip)
        {
            var v = app.Session.Village;
            var sq = Ui.El("equip-sq" + (string.IsNullOrEmpty(itemId) ? " empty" : ""));
            sq.tooltip = label;
            if (!string.IsNullOrEmpty(itemId))
            {
                // The item's rarity colour on its border, over the default square: worth reading at a glance.
                sq.style.borderTopColor = sq.style.borderRightColor = sq.style.borderBottomColor = sq.style.borderLeftColor =
                    ItemUi.RarityColor(v, itemId);
                string power = ItemUi.PowerText(v, itemId, true);
                // An unknown item gives an empty name, as in "Tool: ".
                string nm = label + ": " + v.Item(itemId)?.Name;
                sq.tooltip = power != null ? nm + " · " + power : nm;
                // The item's own power label on its square.
                if (power != null) sq.Add(ItemUi.PowerLabel(v, itemId, true, "equip-sq-power"));
                sq.Add(Ui.Icon(ArtLibrary.Item(v, itemId), 28));
            }
            else sq.Add(Ui.Text("+", "equip-sq-plus"));
            sq.Add(Ui.Text(label, "equip-sq-label"));
            if (interactive)
            {
                Ui.OnTap(sq, change);
                if (!string.IsNullOrEmpty(itemId))
                {
                    var x = Ui.Btn("×", unequip, "equip-sq-clear");
                    // Keep the × click from bubbling to the square's tap handler, which would open the picker.
                    x.RegisterCallback<ClickEvent>(e => e.StopPropagation());
                    sq.Add(x);
                }
            }
            return sq;
        }
    }
}
