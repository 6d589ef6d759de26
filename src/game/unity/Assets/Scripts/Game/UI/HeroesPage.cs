/*
 * Builds the hero roster page: a header with the hero count against the population cap, a castle
 * upgrade button and an equip-all action, then three filter dropdowns (activity, class,
 * profession) and a sorted list of hero cards. Each dropdown change writes a static filter field
 * and calls Rebuild, so Build runs again and applies every filter from scratch. The public static
 * helpers (Status, WorkText, ClassIcon, Gear, HeroCard) take a Village or AppRoot, so cards can be
 * built by other pages. HeroCard hands a refresh action to the caller's tick hook, which keeps
 * each status badge's text and style class current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Hero roster: filter, equip and bind heroes, and grow the population cap.</summary>
    public sealed class HeroesPage : Page
    {
        /// <summary>
        /// Filter state is static, so it survives rebuilds.
        /// </summary>
        private enum ActivityFilter { All, Idle, Expedition, Infirmary, Working }

        /// <summary>
        /// Defaults to All, the first enum member; being static, it is shared by every instance of
        /// the page.
        /// </summary>
        private static ActivityFilter activity;
        /// <summary>
        /// Null means any class; Build resets a stale id back to null.
        /// </summary>
        private static string classFilter;
        private static string professionFilter;

        public HeroesPage(AppRoot app) : base(app) { }

        protected override void Build(VisualElement root)
        {
            // Only Adventuring and Working are counted directly; hurt comes from V.Sleepers and
            // idle is whatever remains, e.g. 10 heroes with 3 adventuring, 2 working and 1 sleeper
            // gives idle 4.
            int onExpedition = V.State.Heroes.Count(h => h.Activity == HeroActivity.Adventuring);
            int working = V.State.Heroes.Count(h => h.Activity == HeroActivity.Working);
            int hurt = V.Sleepers.Count;
            int idle = V.State.Heroes.Count - onExpedition - working - hurt;

            VisualElement head = Ui.Row();
            head.AddToClassList("heroes-head");
            head.Add(Ui.Text($"Heroes {V.State.Heroes.Count}/{V.PopulationCap}", "section-title grow"));
            head.Add(RoomButton());
            head.Add(Ui.Btn("Equip best", () =>
            {
                Core.Town.Result r = V.EquipBestAll();
                // The confirmation text is passed only on success; on failure Act receives null.
                Act(r, r.Ok ? "Idle heroes took the best weapons; workers took the best tools." : null);
            }, "secondary small"));
            root.Add(head);

            VisualElement filters = Ui.El("row heroes-filter-bar");
            var statusChoices = new List<string>
            {
                $"All ({V.State.Heroes.Count})", $"Idle ({idle})", $"Expedition ({onExpedition})",
                $"Infirmary ({hurt})", $"Working ({working})",
            };
            // Parallel to statusChoices: position i in one must describe position i in the other,
            // so the two lists must be reordered together.
            var statusMap = new[]
            {
                ActivityFilter.All, ActivityFilter.Idle, ActivityFilter.Expedition,
                ActivityFilter.Infirmary, ActivityFilter.Working,
            };
            // If the stored filter is somehow not in the map, IndexOf returns -1 and the dropdown
            // falls back to All.
            int status = Array.IndexOf(statusMap, activity);
            if (status < 0) { status = 0; }

            var statusDd = new DropdownField(statusChoices, status);
            statusDd.AddToClassList("heroes-filter-dd");
            WireFilterDropdown(statusDd);
            statusDd.RegisterValueChangedCallback(evt =>
            {
                // Labels carry live counts, so the selection is mapped back through its position
                // in the choice list rather than parsed.
                int index = statusChoices.IndexOf(evt.newValue);
                if (index >= 0 && index < statusMap.Length)
                {
                    activity = statusMap[index];
                }

                // Rebuild runs even when the index is out of range, leaving the filter unchanged.
                Rebuild();
            });
            filters.Add(statusDd);

            // Class dropdown lists only classes you actually have heroes of.
            var classChoices = new List<string> { "Any class" };
            // Parallel to classChoices; slot 0 is null and stands for "Any class".
            var classIds = new List<string> { null };
            foreach (ClassDef cls in D.Classes.Values.OrderBy(c => c.Name))
            {
                int count = V.State.Heroes.Count(h => h.Class == cls.Id);
                if (count == 0)
                {
                    continue;
                }

                classChoices.Add($"{cls.Name} ({count})");
                classIds.Add(cls.Id);
            }

            // Clears a filter whose class no longer has heroes (for example, the last one left),
            // so the list is not silently empty.
            if (!classIds.Contains(classFilter)) classFilter = null;
            // IndexOf returns -1 for a missing id; Math.Max turns that into the "Any class" slot.
            int classIndex = Math.Max(0, classIds.IndexOf(classFilter));
            var classDd = new DropdownField(classChoices, classIndex);
            classDd.AddToClassList("heroes-filter-dd");
            WireFilterDropdown(classDd);
            classDd.RegisterValueChangedCallback(evt =>
            {
                int index = classChoices.IndexOf(evt.newValue);
                // Index 0 ("Any class") or an unmatched label both clear the filter.
                classFilter = index > 0 && index < classIds.Count ? classIds[index] : null;
                Rebuild();
            });
            filters.Add(classDd);

            // Profession dropdown, same deal: only lists ones you actually have.
            var jobChoices = new List<string> { "Any job" };
            var jobIds = new List<string> { null };
            // Uses ProfessionList when it is non-null, otherwise the dictionary values; either way
            // the entries are sorted by name.
            foreach (ProfessionDef prof in (D.ProfessionList ?? D.Professions.Values.ToList()).OrderBy(p => p.Name))
            {
                int count = V.State.Heroes.Count(h => h.Profession == prof.Id);
                if (count == 0)
                {
                    continue;
                }

                jobChoices.Add($"{prof.Name} ({count})");
                jobIds.Add(prof.Id);
            }

            if (!jobIds.Contains(professionFilter)) professionFilter = null;
            int jobIndex = Math.Max(0, jobIds.IndexOf(professionFilter));
            var jobDd = new DropdownField(jobChoices, jobIndex);
            jobDd.AddToClassList("heroes-filter-dd");
            WireFilterDropdown(jobDd);
            jobDd.RegisterValueChangedCallback(evt =>
            {
                int index = jobChoices.IndexOf(evt.newValue);
                professionFilter = index > 0 && index < jobIds.Count ? jobIds[index] : null;
                Rebuild();
            });
            filters.Add(jobDd);
            root.Add(filters);

            // Filters are stacked lazily and run once, at the ToList below; All has no case, so it
            // leaves the sequence unfiltered.
            IEnumerable<Hero> shown = V.State.Heroes.AsEnumerable();
            switch (activity)
            {
                case ActivityFilter.Idle:
                    shown = shown.Where(h => h.Activity == HeroActivity.Idle);
                    break;
                case ActivityFilter.Expedition:
                    shown = shown.Where(h => h.Activity == HeroActivity.Adventuring);
                    break;
                case ActivityFilter.Infirmary:
                    shown = shown.Where(h => h.Activity == HeroActivity.Infirmary);
                    break;
                case ActivityFilter.Working:
                    shown = shown.Where(h => h.Activity == HeroActivity.Working);
                    break;
            }

            if (classFilter != null)
            {
                shown = shown.Where(h => h.Class == classFilter);
            }

            if (professionFilter != null)
            {
                shown = shown.Where(h => h.Profession == professionFilter);
            }

            root.AddToClassList("heroes-page-body");

            // Sort order: activity rank from ActivityOrder, then higher combat power first, then
            // name as the tie-breaker.
            List<Hero> heroes = shown
                .OrderBy(ActivityOrder)
                .ThenByDescending(h => Power.CombatPower(D, V.State, h))
                .ThenBy(h => h.Name)
                .ToList();
            if (heroes.Count == 0)
            {
                root.Add(Ui.Text("No heroes match these filters.", "muted small"));
            }

            foreach (Hero h in heroes)
            {
                // Cards on this page get no tap action; OnTick is the page's hook that keeps each
                // card's status badge updated.
                root.Add(HeroCard(App, h, null, OnTick));
            }
        }

        private VisualElement RoomButton()
        {
            // A null next level means the castle is at its top level, so a label replaces the
            // button.
            BuildingLevel lvl = V.NextLevel("building.castle");
            if (lvl == null)
            {
                return Ui.Text("Castle fully built", "muted small");
            }

            // A level with no cost, or no gold cost, is treated as costing 0.
            int cost = lvl.Cost?.Gold ?? 0;
            // Gain is the next level's cap minus the current cap, e.g. a next-level cap of 20
            // against a current 15 shows "+5 room".
            int gain = lvl.Effect("populationCap") - V.PopulationCap;
            Core.Town.Result ok = V.CanUpgrade("building.castle");

            // Arguments run left to right, so Upgrade completes before the message is formatted
            // and the message reads the new cap.
            VisualElement btn = Ui.Btn("", () => Act(V.Upgrade("building.castle"),
                    $"The Castle has room for {V.PopulationCap} heroes."), "small castle-upgrade", ok.Ok);
            btn.Add(Ui.Text($"+{gain} room", "interior-upgrade-label"));
            // The first configured currency's icon is shown next to the gold cost.
            btn.Add(Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), 16));
            // The price gets the "bad" class when the village has less gold than the cost.
            btn.Add(Ui.Text($" {cost}", V.State.Gold >= cost ? "interior-upgrade-label" : "interior-upgrade-label bad"));
            // Enabled buttons explain the next level; disabled ones show why CanUpgrade refused.
            btn.tooltip = ok.Ok ? $"Castle level {lvl.Level}: room for {V.PopulationCap + gain} heroes." : ok.Error;
            return btn;
        }

        /// <summary>"+25% work" / "-20% work": the hero's production rate against the base rate.</summary>
        public static string WorkText(Village v, Hero h)
        {
            // Ratio of the hero's rate to the base rate, minus 1; a missing Power block means a
            // base of 1, and Math.Max keeps a zero base from dividing by zero.
            double speed = Power.ProductionRate(v.Data, v.State, h)
                           / Math.Max(1e-9, v.Data.Rules.Power?.BaseProductionRate ?? 1) - 1;
            // Only positive values need an explicit "+"; e.g. rate 1.25 over base 1 gives "+25%
            // work" and 0.8 gives "-20% work".
            return $"{(speed >= 0 ? "+" : "")}{speed * 100:0.#}% work";
        }

        /// <summary>Idle first, then infirmary, expedition, working — then by power.</summary>
        private static int ActivityOrder(Hero h) => h.Activity switch
        {
            HeroActivity.Idle => 0,
            HeroActivity.Infirmary => 1,
            HeroActivity.Adventuring => 2,
            HeroActivity.Working => 3,
            _ => 4,
        };

        /// <summary>Widen the DropdownField popup so long filter labels are not clipped.</summary>
        private static void WireFilterDropdown(DropdownField dd)
        {
            // Registered for the trickle-down phase, so it runs before the field's own pointer
            // handling opens the popup.
            dd.RegisterCallback<PointerDownEvent>(_ =>
            {
                // Styling is tried twice, 1 ms and 16 ms later; StyleFilterDropdownPopup returns
                // quietly if no popup is found, so either attempt may be the one that applies it.
                dd.schedule.Execute(() => StyleFilterDropdownPopup(dd)).ExecuteLater(1);
                dd.schedule.Execute(() => StyleFilterDropdownPopup(dd)).ExecuteLater(16);
            }, TrickleDown.TrickleDown);
        }

        private static void StyleFilterDropdownPopup(DropdownField dd)
        {
            // Searches the whole panel for the first base dropdown popup, not one tied to this
            // particular field.
            VisualElement popup = dd.panel?.visualTree?.Q(className: "unity-base-dropdown");
            if (popup == null)
            {
                return;
            }

            VisualElement outer = popup.Q(className: "unity-base-dropdown__container-outer");
            if (outer != null)
            {
                // A 280 px minimum with auto width lets the list grow to fit long labels instead
                // of clipping them.
                outer.style.minWidth = 280f;
                outer.style.width = StyleKeyword.Auto;
            }

            VisualElement inner = popup.Q(className: "unity-base-dropdown__container-inner");
            if (inner != null)
            {
                inner.style.minWidth = 280f;
            }

            ScrollView scroll = popup.Q<ScrollView>();
            if (scroll != null)
            {
                // Hides the horizontal scroller that would otherwise appear for the widened
                // content.
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            }
        }

        /// <summary>
        /// Falls back to "shop" when the hero has no building or its id is not in the data.
        /// </summary>
        private static string BuildingName(Village v, Hero h)
            => h.Building != null && v.Data.Buildings.TryGetValue(h.Building, out BuildingDef b) ? b.Name : "shop";

        public static (string Text, string Style) Status(Village v, Hero h)
        {
            switch (h.Activity)
            {
                case HeroActivity.Working:
                    return ("At the " + BuildingName(v, h), "status-task");
                case HeroActivity.Adventuring:
                    return ("On the expedition", "status-adventure");
                case HeroActivity.Infirmary:
                    // Remaining heal time in whole seconds, e.g. HealedAt 42 s after now shows
                    // "Infirmary · 42s"; an unset (0) or past HealedAt shows "ready".
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    int secs = h.HealedAt > 0 ? (int)Math.Max(0, h.HealedAt - now) : 0;
                    return secs <= 0 ? ("Infirmary · ready", "status-inn") : ($"Infirmary · {secs}s", "status-inn");
                default:
                    // Covers Idle and any other activity; a wounded hero with no infirmary bed is
                    // shown as waiting.
                    return h.Wounded
                        ? ("Waiting for a bed", "status-tired")
                        : ("Idle", "status-idle");
            }
        }

        /// <summary>The hero's class icon: its own art, else its weapon's.</summary>
        public static Texture2D ClassIcon(GameData d, Hero h)
        {
            // Tries the class's icon, then portrait, then sprite, and only then the icon of its
            // weapon type.
            ClassDef cls = d.Classes[h.Class];
            Texture2D tex = ArtLibrary.Load(cls.Art?.Icon)
                            ?? ArtLibrary.Load(cls.Art?.Portrait)
                            ?? ArtLibrary.Load(cls.Art?.Sprite);
            if (tex != null)
            {
                return tex;
            }

            if (!string.IsNullOrEmpty(cls.WeaponType) && d.ItemTypes != null
                                                      && d.ItemTypes.TryGetValue(cls.WeaponType, out ItemTypeDef kind))
            {
                return ArtLibrary.Load(kind.Icon);
            }

            return null;
        }

        /// <summary>Tool (their weapon, if no tool) as a rarity-framed chip with its power tag.</summary>
        public static VisualElement Gear(AppRoot app, Hero h)
        {
            Village v = app.Session.Village;
            GameData d = app.Session.Data;
            // A tool takes precedence; the weapon is shown only when no tool is equipped.
            string gear = !string.IsNullOrEmpty(h.Tool) ? h.Tool : h.Weapon;
            var slot = Ui.El("hero-gear-slot");
            var text = Ui.El("hero-gear-text");
            if (!string.IsNullOrEmpty(gear))
            {
                slot.Add(Ui.Icon(ArtLibrary.Item(v, gear), 34));
                // The chained assignment paints all four borders with the item's rarity color.
                slot.style.borderLeftColor = slot.style.borderRightColor
                    = slot.style.borderTopColor = slot.style.borderBottomColor = new StyleColor(ItemUi.RarityColor(v, gear));
                text.Add(ItemUi.PowerLabel(v, gear, false, "small hero-gear-power"));
                // This item-name tooltip survives only for adventuring heroes; otherwise it is
                // replaced below.
                slot.tooltip = v.Item(gear)?.Name;
            }
            else
            {
                slot.Add(Ui.Text("+", "equip-sq-plus"));
                text.Add(Ui.Text("No gear", "muted small"));
            }

            // Heroes on an expedition get no tap handler, so their gear cannot be changed from the
            // card.
            if (h.Activity != HeroActivity.Adventuring)
            {
                slot.tooltip = "Change gear";
                Ui.OnTap(slot, () => app.OpenModal(new GearModal(app, h.Id)));
            }

            return Ui.Row(slot, text).AddTo("hero-gear");
        }

        /// <summary>Tap a hero to open them.</summary>
        public static VisualElement HeroCard(AppRoot app, Hero h, Action onTap,
                                             Action<Action> onTick)
        {
            Village v = app.Session.Village;
            GameData d = app.Session.Data;
            var card = Ui.El("card hero-card");
            // Any activity other than Idle marks the card as busy.
            if (h.Activity != HeroActivity.Idle)
            {
                card.AddToClassList("busy");
            }

            var status = Ui.Text("", "status hero-status");
            VisualElement portrait = Ui.El("hero-avatar",
                Ui.Icon(ArtLibrary.Hero(d, h, true), 80), status);
            // Shows bound items against the rule's maximum; the button is disabled while the hero
            // is adventuring.
            var bind = Ui.Btn($"Bind {h.Bound.Count}/{d.Rules.Village.MaxBound}",
                () => app.OpenModal(new BindModal(app, h.Id)),
                "secondary small hero-bind", h.Activity != HeroActivity.Adventuring);
            bind.tooltip = "Bind rings for power and amulets for faster work. Bound for good.";
            VisualElement gearRow = Ui.Row(
                Gear(app, h).AddTo("grow"),
                bind);
            gearRow.AddToClassList("hero-gear-row");

            var name = Ui.Row(Ui.Text(h.Name, "title grow"));
            name.Add(Ui.Col(HeroDetail.PowerLabel(v, h, "small", true),
                            Ui.Text(WorkText(v, h), "muted small")).AddTo("hero-power-col"));
            VisualElement info = Ui.El("hero-info",
                name,
                Ui.Row(
                    Ui.Icon(ClassIcon(d, h)), Ui.Text(" " + d.Classes[h.Class].Name, "small"),
                    Ui.Text("   ", "small"),
                    Ui.Icon(ArtLibrary.Load(d.Professions[h.Profession].Icon)), Ui.Text(" " + d.Professions[h.Profession].Name, "small")),
                HeroDetail.TraitChips(d, h),
                gearRow);
            card.Add(Ui.Row(portrait, info).AddTo("hero-row"));
            // The badge starts empty and is filled only when the tick hook runs this action; it
            // re-reads Status each time.
            onTick(() =>
            {
                (string txt, string style) = Status(v, h);
                status.text = txt;
                // Every known status class is toggled so that exactly the current style is on and
                // stale ones are removed.
                foreach (string s in new[] { "status-task", "status-adventure", "status-inn", "status-tired", "status-idle" })
                {
                    status.EnableInClassList(s, s == style);
                }
            });

            // Tapping is optional; callers pass null to make the card inert.
            if (onTap != null)
            {
                Ui.OnTap(card, onTap);
            }

            return card;
        }
    }
}
