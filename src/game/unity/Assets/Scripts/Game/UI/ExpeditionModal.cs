/*
 * Builds two modal screens: one for sending a party to a dungeon, and one for reading the report
 * when the party gets back. A third helper writes the condition lines that both screens show.
 * ExpeditionModal keeps the picked heroes, difficulty and potion in fields, so they last across
 * rebuilds. Taps on heroes, potions and difficulties change one of these fields and call Rebuild,
 * which runs Build again and works out power, cost, duration and the start check from scratch.
 * ExpeditionReportModal finds the run that matches the arrival in Build, keeps its id, and
 * acknowledges that run when the modal closes.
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
    public sealed class ExpeditionModal : Modal
    {
        readonly string destination;
        /// <summary>
        /// Starts at the enum's default value until a difficulty button is tapped, and Build forces
        /// it to Normal for chain steps marked NormalOnly.
        /// </summary>
        ExpeditionDifficulty difficulty;
        /// <summary>
        /// Item id of the chosen potion, or null for none; a tap on the chosen chip sets it back to
        /// null.
        /// </summary>
        string potion;
        /// <summary>
        /// Hero ids in the order they were picked; party slot s shows picked[s], and the list is
        /// kept across rebuilds.
        /// </summary>
        readonly List<int> picked = new();

        public ExpeditionModal(AppRoot app, string destination) : base(app) { this.destination = destination; }
        public override string Title => "Expedition: " + D.Nodes[destination].Name;
        protected override bool Large => true;
        protected override bool Scrolls => false;

        int PartySize => D.Rules.Expedition.PartySize;

        protected override void Build(VisualElement root)
        {
            // FindHero returning null gives a null Activity, which is not Idle, so heroes that are
            // gone or now busy both leave the party.
            picked.RemoveAll(id => V.FindHero(id)?.Activity != HeroActivity.Idle);
            // Only nodes with a dungeon get the site entry check; if it fails, the error replaces
            // the whole body.
            if (D.Nodes.TryGetValue(destination, out var n) && !string.IsNullOrEmpty(n.Dungeon))
            {
                var site = V.CanEnterSite(n.Dungeon);
                if (!site.Ok) { root.Add(Ui.Text(site.Error, "small bad")); return; }
            }
            // The gates run in order (site entry, cooldown, active party) and each one returns
            // early, so only the first failure is shown.
            if (V.SiteOnCooldown(destination)) { root.Add(Ui.Text($"On cooldown — ready in {Fmt(V.SiteCooldownRemaining(destination))}.", "small bad")); return; }
            if (V.SiteHasActiveExpedition(destination)) { root.Add(Ui.Text("A party is already bound for this place.", "small bad")); return; }
            var showPower = V.ShowExpeditionPower(destination);
            // Drops a potion whose stock has run out, so power, duration and the start check don't
            // count on it.
            if (potion != null && V.Count(potion) <= 0) potion = null;
            var party = picked.Select(V.FindHero).Where(h => h != null).ToList();
            var applied = new List<ConditionEffect>();
            // ExpeditionPartyPower fills applied with the conditions that affected this party, and
            // the Conditions section below lists them.
            var power = V.ExpeditionPartyPower(destination, party, applied, potion);
            var basePower = Power.PartyCombatPower(D, V.State, party);
            // With nobody picked, both values are zero, so the power label shows "—" because it
            // needs power > 0.
            if (party.Count == 0) power = basePower = 0;
            // Party size is passed as at least 1, so an empty selection is costed as a one-member
            // party.
            var (food, gold) = V.ExpeditionCost(destination, difficulty, Mathf.Max(1, picked.Count));
            var secs = V.DurationSeconds(destination, difficulty, potion);

            var body = Ui.El("row expedition-prep");
            var left = Ui.El("expedition-prep-left"); var right = Ui.El("expedition-prep-right");

            left.Add(Ui.Text("Duration " + Fmt(secs), "small"));
            // Each amount gets the "bad" class when stock is short: food is checked against the
            // stored count of the food item, gold against State.Gold.
            var costRow = Ui.Row(Ui.Text("Cost", "muted small expedition-cost-label"),
                Ui.Icon(ArtLibrary.Item(D, D.Rules.Food.Item), size: 16),
                Ui.Text($" {food}", V.Count(D.Rules.Food.Item) >= food ? "small expedition-cost" : "small bad expedition-cost"),
                Ui.Icon(ArtLibrary.Load(D.Economy.Currencies[0].Icon), size: 16),
                Ui.Text($" {gold}", V.State.Gold >= gold ? "small expedition-cost" : "small bad expedition-cost"));
            costRow.AddToClassList("expedition-cost-row");
            left.Add(costRow);
            left.Add(Ui.Text(LootPreview(destination, difficulty), "muted small"));
            if (applied.Count > 0)
            {
                Section(left, "Conditions");
                foreach (var c in applied)
                    left.Add(ConditionUi.Line(D, c.Condition, party.Count > 0 ? c.Value : null));
            }
            Section(left, $"Party {picked.Count}/{PartySize}");
            var partyRow = Ui.El("row expedition-party-row");
            var slots = Ui.El("row wrap expedition-party-slots");
            // Slots past picked.Count show a "+" placeholder; tapping a filled slot removes that
            // hero and rebuilds.
            for (int s = 0; s < PartySize; s++)
            {
                var slot = Ui.El("card expedition-slot");
                if (s < picked.Count)
                {
                    var h = V.FindHero(picked[s]);
                    slot.Add(Ui.Icon(ArtLibrary.Hero(D, h), size: 56));
                    slot.Add(HeroDetail.PowerLabel(V, h, "small"));
                    slot.tooltip = h.Name;
                    slot.AddToClassList("selected");
                    // The handler captures the hero id and removes by id, so it doesn't depend on
                    // where the hero sits in the list later.
                    var id = h.Id;
                    Ui.OnTap(slot, () => { picked.Remove(id); Rebuild(); });
                }
                else { slot.AddToClassList("empty"); slot.Add(Ui.Text("+", "muted")); }
                slots.Add(slot);
            }
            partyRow.Add(slots);
            var powerBlock = Ui.El("expedition-party-power-block");
            powerBlock.Add(Ui.Text("Party power", "muted small"));
            var powerVal = Ui.Text(power > 0 ? $"{power:0}" : "—", "expedition-party-power");
            // The pre-condition figure is mentioned only when the gap reaches half a point, since
            // the label is rounded to whole numbers; 120.3 against 120 gets the plain tooltip,
            // while 132 against 120 mentions 120.
            powerVal.tooltip = Math.Abs(power - basePower) >= 0.5 ? $"Your party's combat power: {basePower:0} before this dungeon's conditions and the potion" : "Your party's combat power";
            powerBlock.Add(powerVal);
            if (party.Count > 0 && V.HasDeathRisk(destination, difficulty, party, potion))
            {
                var risk = Ui.Text("Death risk", "small bad expedition-death-risk");
                risk.tooltip = "Your party is weaker than this dungeon. Someone may not come back.";
                powerBlock.Add(risk);
            }
            partyRow.Add(powerBlock);
            left.Add(partyRow);

            left.Add(PotionRow());

            Section(left, "Difficulty");
            var diffs = Ui.El("row expedition-action-row");
            var chain = V.ChainStepForNode(destination);
            // Resetting the field here also clears a Hard or Nightmare choice carried over from an
            // earlier build.
            if (chain?.NormalOnly == true) difficulty = ExpeditionDifficulty.Normal;
            var modes = chain?.NormalOnly == true
                ? new[] { ExpeditionDifficulty.Normal }
                : new[] { ExpeditionDifficulty.Normal, ExpeditionDifficulty.Hard, ExpeditionDifficulty.Nightmare };
            foreach (var d in modes)
            {
                // The second line shows recommended power only when ShowExpeditionPower allows it;
                // the selected difficulty gets the primary style, the others "secondary".
                var btn = Ui.Btn(showPower ? $"{d}\n{V.RecommendedPower(destination, d):0}" : d.ToString(), () => { difficulty = d; Rebuild(); }, difficulty == d ? "expedition-diff-btn" : "secondary expedition-diff-btn");
                diffs.Add(btn);
            }
            // The start check runs only with a full party; otherwise the failure says "Pick N",
            // and that text becomes the disabled button's label.
            var can = picked.Count == PartySize
                ? V.CanStartExpedition(picked, destination, difficulty, potion)
                : Result.Fail($"Pick {PartySize}");
            diffs.Add(Ui.Btn(can.Ok ? "Send party" : can.Error, Start, can.Ok ? "expedition-send-btn" : "secondary expedition-send-btn", can.Ok));
            left.Add(diffs);

            right.Add(Ui.Text("Idle heroes", "section-title"));
            var pool = new ScrollView(ScrollViewMode.Vertical);
            pool.AddToClassList("expedition-hero-scroll");
            pool.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Idle heroes not already picked, strongest by combat power first.
            var idle = V.IdleHeroes().Where(h => !picked.Contains(h.Id)).OrderByDescending(h => Power.CombatPower(D, V.State, h)).ToList();
            if (idle.Count == 0) pool.Add(Ui.Text(picked.Count > 0 ? "No more idle heroes." : "No idle heroes. Free someone from a shop or wait for a return.", "muted small"));
            foreach (var h in idle)
            {
                var row = Ui.El("expedition-hero-row", Ui.Row(Ui.Icon(ArtLibrary.Hero(D, h), size: 28), Ui.Col(
                    Ui.Text(h.Name, "expedition-hero-name"),
                    Ui.Row(Ui.Text($"{D.Classes[h.Class].Name} · ", "muted small"), HeroDetail.PowerLabel(V, h, "muted small"))).AddTo("grow")));
                var id = h.Id;
                // Once the party is full, the tap only rebuilds and adds no one.
                Ui.OnTap(row, () => { if (picked.Count < PartySize) picked.Add(id); Rebuild(); });
                pool.Add(row);
            }
            right.Add(pool);

            body.Add(left);
            body.Add(right);
            root.Add(body);
        }

        void Start()
        {
            // A copy of the list is passed, so later edits to picked don't change the list handed
            // to StartExpedition.
            var r = V.StartExpedition(picked.ToList(), destination, difficulty, potion);
            // On failure the modal stays open with the error reported; on success it closes first
            // and then shows the message.
            if (!r.Ok) { Act(r); return; }
            Close();
            Act(r, "The party is away. They will return on their own.");
        }

        // — Potion picker —
        VisualElement PotionRow()
        {
            var row = Ui.El("row expedition-potion-row");
            row.Add(Ui.Text("Potion", "muted small expedition-potion-label"));
            var stocked = V.BrewsInStock();
            // With no brews in stock, the row shows only a hint and no chips.
            if (stocked.Count == 0) { row.Add(Ui.Text("None in storage. The Alchemy Lab brews them.", "muted small")); return row; }
            foreach (var id in stocked)
            {
                var chip = Ui.El("hero-gear-slot expedition-potion");
                chip.Add(Ui.Icon(ArtLibrary.Item(V, id), size: 28));
                chip.Add(Ui.Text($"{V.Count(id)}", "expedition-potion-count"));
                if (id == potion) chip.AddToClassList("selected");
                var item = V.Item(id);
                chip.tooltip = item?.Name + "\n" + item?.Description;
                // Tapping the chosen potion clears it; tapping another one switches to it.
                Ui.OnTap(chip, () => { potion = potion == id ? null : id; Rebuild(); });
                row.Add(chip);
            }
            var brew = V.Brew(potion);
            // The effect summary appears only when Brew returns rules for the current potion.
            if (brew != null) row.Add(Ui.Text(BrewSummary(brew), "small good expedition-potion-effect"));
            return row;
        }

        /// <summary>
        /// Turns a brew effect into a short label. Power 0.15 gives "+15% party power". For swift,
        /// Value reads as a duration factor: 0.8 gives "20% shorter trip". Unknown effects give an
        /// empty string.
        /// </summary>
        internal static string BrewSummary(BrewRules b) => b.Effect switch
        {
            "power" => $"+{b.Value * 100:0}% party power",
            "ward" => "Ignores penalties",
            "fortune" => "Rarer loot",
            "swift" => $"{(1 - b.Value) * 100:0}% shorter trip",
            _ => "",
        };

        string LootPreview(string nodeId, ExpeditionDifficulty d)
        {
            var (minLv, maxLv) = V.DungeonLootLevels(nodeId, d);
            // When the min and max level are equal, one level is shown instead of a range, e.g.
            // "lv 5" instead of "lv 5–5".
            var lvRange = minLv == maxLv ? $"lv {minLv}" : $"lv {minLv}–{maxLv}";
            var chance = (int)Math.Round(V.DifficultyGearChance(d) * 100);
            var drops = d == ExpeditionDifficulty.Nightmare ? "up to 2 gear" : d == ExpeditionDifficulty.Hard ? "1–2 gear" : "1 gear";
            // Reputation is estimated as recommended power times PerDungeonPower, rounded; 200
            // power at 0.05 gives ~10.
            var repEarned = (int)Math.Round(V.RecommendedPower(nodeId, d) * D.Rules.Reputation.PerDungeonPower);
            return $"Loot: gold + {drops} (~{chance}%, {lvRange}) · ~{repEarned} reputation";
        }

        /// <summary>
        /// Two units at most: 45 gives "45s", 125 gives "2m 5s", and 3725 gives "1h 2m", with
        /// seconds dropped past an hour.
        /// </summary>
        static string Fmt(long seconds)
        {
            if (seconds < 60) return $"{seconds}s";
            if (seconds < 3600) return $"{seconds / 60}m {seconds % 60}s";
            return $"{seconds / 3600}h {seconds % 3600 / 60}m";
        }
    }

    // Arrival modal: flavor text + result chips, and crossing it off the books.
    public sealed class ExpeditionReportModal : Modal
    {
        readonly VillageEvent arrival;

        public ExpeditionReportModal(AppRoot app, VillageEvent arrival) : base(app) { this.arrival = arrival; }
        public override string Title => "Expedition report";

        /// <summary>
        /// -1 means no run is matched; Build sets it and Close uses it and resets it.
        /// </summary>
        int runId = -1;

        protected override void Build(VisualElement root)
        {
            var match = MatchRun();
            if (match != null) runId = match.Id;
            // A failed trip is detected only by the text prefix, which switches the story to the
            // "bad" style.
            var failed = arrival.Text?.StartsWith("No one returned") == true;
            root.Add(Ui.Text(arrival.Text ?? "The party is home.", failed ? "bad report-story" : "report-story"));

            // Party cards appear only when a run matched and has members.
            if (match?.Party != null && match.Party.Count > 0)
            {
                var party = Ui.El("row report-party");
                foreach (var m in match.Party)
                    party.Add(PartyCard(m));
                root.Add(party);
            }

            // The potion strip needs a known item; the brew summary is added only when brew rules
            // exist.
            if (!string.IsNullOrEmpty(match?.Potion) && V.Item(match.Potion) != null)
            {
                var brew = V.Brew(match.Potion);
                var strip = Ui.Row(Ui.Icon(ArtLibrary.Item(V, match.Potion), size: 24), Ui.Text(" " + V.Item(match.Potion).Name, "small"),
                    brew != null ? Ui.Text("  ·  " + ExpeditionModal.BrewSummary(brew), "small good") : null);
                strip.AddToClassList("report-potion");
                root.Add(strip);
            }

            if (match?.Conditions != null && match.Conditions.Count > 0)
            {
                root.Add(Ui.Text("Conditions", "muted small"));
                foreach (var c in V.Conditions(match.Conditions))
                    root.Add(ConditionUi.Line(D, c));
            }

            // Reputation, gold and item chips go into one wrap row, and the "Brought home" header
            // shows only if at least one chip was added.
            var loot = Ui.El("row wrap");
            if (arrival.Reputation > 0)
            {
                var chip = Ui.Text($"+{arrival.Reputation} reputation", "small good");
                chip.AddToClassList("loot-chip");
                loot.Add(chip);
            }
            if (arrival.Gold > 0)
            {
                var chip = Ui.Row(Ui.Icon(ArtLibrary.Load("icons/currencies/gold"), size: 24), Ui.Text($" {arrival.Gold}", "small gold-text"));
                chip.AddToClassList("loot-chip");
                loot.Add(chip);
            }
            // Null Items counts as empty and unknown item ids are skipped; gear sorts first, then
            // by name, and gear hides its quantity.
            foreach (var s in (arrival.Items ?? new List<ItemStack>()).Where(s => V.Item(s.Item) != null)
                .OrderByDescending(s => V.IsGear(s.Item)).ThenBy(s => V.Item(s.Item).Name))
            {
                var item = V.Item(s.Item);
                var name = Ui.Text(V.IsGear(s.Item) ? " " + item.Name : $" {s.Quantity} {item.Name}", "small");
                name.style.color = ItemUi.RarityColor(V, s.Item);
                var chip = Ui.Row(Ui.Icon(ArtLibrary.Item(V, s.Item), size: 28), name);
                chip.AddToClassList("loot-chip");
                loot.Add(chip);
            }

            if (loot.childCount > 0)
            {
                root.Add(Ui.Text("Brought home", "muted small"));
                root.Add(loot);
            }
        }

        public override void Close()
        {
            // runId is reset after acknowledging, so a second Close doesn't acknowledge the same
            // run again.
            if (runId >= 0) { V.AcknowledgeExpedition(runId); App.Session.Touch(); runId = -1; }
            base.Close();
        }

        // The ledger row this report belongs to.
        ExpeditionRun MatchRun()
        {
            // Candidates are runs with a report at this arrival's node, newest completion first; a
            // null ledger gives null and no match.
            var runs = V.State.ExpeditionRuns
                ?.Where(e => e.Report != null && e.Node == arrival.Definition)
                .OrderByDescending(e => e.CompletesAt).ToList();
            if (runs == null || runs.Count == 0) return null;
            // Preference order: the exact hero set (same count, and every member in the arrival's
            // ids), then identical narrative text, then the newest candidate.
            if (arrival.Heroes != null && arrival.Heroes.Count > 0)
            {
                var ids = new HashSet<int>(arrival.Heroes);
                var byParty = runs.FirstOrDefault(r => r.Party != null && r.Party.Count == ids.Count && r.Party.All(m => ids.Contains(m.Hero)));
                if (byParty != null) return byParty;
            }
            if (arrival.Text != null)
            {
                var byNarrative = runs.FirstOrDefault(r => r.Report?.Narrative == arrival.Text);
                if (byNarrative != null) return byNarrative;
            }
            return runs[0];
        }

        VisualElement PartyCard(ExpeditionMember m)
        {
            // Status checks run Dead, then Wounded, then Fled, so a member both wounded and fled
            // shows as Wounded.
            var (label, css) = m.Dead ? ("Fallen", "dead") : m.Wounded ? ("Wounded", "wounded") : m.Fled ? ("Fled", "fled") : ("Safe", "alive");
            var hero = V.FindHero(m.Hero);
            Texture2D portrait = null;
            string name = m.Name;
            // A living hero supplies the current portrait and name; otherwise the class portrait
            // and the recorded name are used, with "#id" as the last fallback.
            if (hero != null) { portrait = ArtLibrary.Hero(D, hero); name = hero.Name; }
            else if (!string.IsNullOrEmpty(m.Class) && D.Classes.TryGetValue(m.Class, out var cls))
                portrait = ArtLibrary.Load(cls.Art?.Portrait);
            var card = Ui.El($"report-hero {css}", Ui.Icon(portrait, size: 44), Ui.Text(name ?? $"#{m.Hero}", "tiny report-hero-name"),
                Ui.Row(Ui.El($"report-dot {css}"), Ui.Text(" " + label, css == "dead" ? "tiny bad" : css == "wounded" ? "tiny warn" : css == "alive" ? "tiny good" : "tiny muted")));
            return card;
        }
    }

    // A dungeon condition line, shared by the preview and the report.
    // `applied` null = the static definition; otherwise the value applied to the party.
    internal static class ConditionUi
    {
        public static VisualElement Line(GameData d, DungeonConditionDef c, double? applied = null)
        {
            // Class ids are shown as class names; ids missing from D.Classes are shown raw.
            var subject = string.Join(", ", c.Classes.Select(id => d.Classes.TryGetValue(id, out var cls) ? cls.Name : id));
            // A bonus reads like "+10% per Mage", a penalty like "−20% without Mage".
            var basis = c.IsBonus ? Pct(c.Value) + " per " + subject : Pct(c.Value) + " without " + subject;
            var shown = applied.HasValue ? "  →  " + Pct(applied.Value) : "";
            // An applied value that is effectively zero is muted, whatever the sign of the
            // definition.
            var cls = applied.HasValue && Math.Abs(applied.Value) < 1e-9 ? "muted small" : c.IsBonus ? "small good" : "small bad";
            var el = Ui.Text(c.Name + ": " + basis + shown, cls);
            el.tooltip = c.Description;
            return el;
        }

        /// <summary>
        /// Negative values use a minus sign, with the magnitude rounded to whole percent: -0.2
        /// gives "−20%".
        /// </summary>
        static string Pct(double v) => $"{(v >= 0 ? "+" : "−")}{Math.Abs(v) * 100:0}%";
    }
}
