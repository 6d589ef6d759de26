/*
 * Runs expeditions on the world map: checks and prices them, sends a party out, moves it along its
 * route, settles the fight when it returns, and then scores prestige at the end of the tale.
 * StartExpedition fixes the party and site power, cost and end time in an ExpeditionRun. SyncTime
 * then calls SyncExpeditions at each step, and once a run's CompletesAt has passed, Return turns
 * it into a report, loot, wounds, deaths and a cooldown. Every chance uses Roll, so for a given
 * seed the order of rolls here decides every outcome. Finished runs stay in State.ExpeditionRuns
 * until AcknowledgeExpedition removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    public sealed partial class VillageState
    {
        /// <summary>Map nodes a party has reached: their power shows from then on.</summary>
        public HashSet<string> VisitedSites { get; set; } = new HashSet<string>();
        /// <summary>Map node to the second its cooldown ends.</summary>
        public Dictionary<string, long> SiteReadyAt { get; set; } = new Dictionary<string, long>();
    }

    /// <summary>A line of the end-of-tale score.</summary>
    public sealed class PrestigeLine
    {
        public string Label { get; set; }
        public int Points { get; set; }
    }

    /// <summary>Expeditions across the world map, their return, the end of the tale and the prestige it earns.</summary>
    public sealed partial class Village
    {
        // ---------------- sites ----------------

        public Result CanEnterSite(string dungeonId)
        {
            // The site's requirements are checked by dungeon id, so the caller must already have
            // mapped the node to its dungeon.
            if (dungeonId == null || !Data.Dungeons.TryGetValue(dungeonId, out var dungeon)) return Result.Fail("Nothing to fight there.");
            foreach (string need in dungeon.Requires ?? new List<string>())
                if (!State.Cleared.Contains(need))
                    return Result.Fail($"Clear {(Data.Dungeons.TryGetValue(need, out var d) ? d.Name : need)} first.");
            return Result.Success;
        }

        /// <summary>
        /// A run is active until Return gives it a report, and that includes a party that is
        /// walking home.
        /// </summary>
        public bool SiteHasActiveExpedition(string nodeId) => State.ExpeditionRuns.Any(r => r.Node == nodeId && r.Report == null);

        public bool SiteOnCooldown(string nodeId) => SiteCooldownRemaining(nodeId) > 0;

        /// <summary>
        /// Gives 0 for a null node or one that has never been fought, and never a negative value
        /// once the ready second has passed.
        /// </summary>
        public long SiteCooldownRemaining(string nodeId) =>
            nodeId != null && State.SiteReadyAt.TryGetValue(nodeId, out long ready) ? Math.Max(0, ready - State.Now) : 0;

        /// <summary>
        /// The site's power is shown only after SyncExpeditions has marked it visited, which
        /// happens when a party has marched for a full March leg.
        /// </summary>
        public bool ShowExpeditionPower(string nodeId) => nodeId != null && State.VisitedSites.Contains(nodeId);

        public IEnumerable<DungeonConditionDef> ConditionsAt(string nodeId) => Conditions(DungeonAt(nodeId)?.Conditions);

        /// <summary>
        /// Ids missing from Data.Conditions are skipped silently, and a null list yields nothing.
        /// </summary>
        public IEnumerable<DungeonConditionDef> Conditions(List<string> conditionIds) =>
            (conditionIds ?? new List<string>()).Where(Data.Conditions.ContainsKey).Select(id => Data.Conditions[id]);

        /// <summary>The site's step in the chain to the final lair, until that step is cleared.</summary>
        public ChainStep ChainStepForNode(string nodeId)
        {
            var dungeon = DungeonAt(nodeId);
            // Gives null once the dungeon is cleared, which also lifts the Normal-only limit that
            // CanStartExpedition enforces.
            return dungeon == null || State.Cleared.Contains(dungeon.Id) ? null : dungeon.Chain;
        }

        public double RecommendedPower(string nodeId, ExpeditionDifficulty difficulty) =>
            (DungeonAt(nodeId)?.Power ?? 0) * Difficulty(difficulty).Power;

        public (int Min, int Max) DungeonLootLevels(string nodeId, ExpeditionDifficulty difficulty)
        {
            // The level is at least 1, so a node with no dungeon still gets a valid loot range.
            // For example, level 3 with LootLevels 2 gives levels 3 to 5.
            int level = Math.Max(1, DungeonAt(nodeId)?.Level ?? 1);
            return (level, level + Difficulty(difficulty).LootLevels);
        }

        public double DifficultyGearChance(ExpeditionDifficulty difficulty) => Difficulty(difficulty).GearChance;

        private DungeonDef DungeonAt(string nodeId) =>
            nodeId != null && Data.Nodes.TryGetValue(nodeId, out var node) && node.Dungeon != null
                && Data.Dungeons.TryGetValue(node.Dungeon, out var d) ? d : null;

        /// <summary>
        /// A difficulty missing from the rules falls back to a default-constructed DifficultyRules
        /// instead of failing.
        /// </summary>
        private DifficultyRules Difficulty(ExpeditionDifficulty difficulty) =>
            Data.Rules.Expedition.Difficulty.TryGetValue(difficulty.ToString(), out var r) ? r : new DifficultyRules();

        private string SiteName(string nodeId) => nodeId != null && Data.Nodes.TryGetValue(nodeId, out var n) ? n.Name : nodeId;

        // ---------------- planning ----------------

        /// <summary>The party's power at the site. A bonus condition adds its value for each hero of its classes;
        /// a penalty (a negative value) takes it when the party has none of them, unless the ward brew is taken.
        /// Each is listed in <paramref name="applied"/> with the value it had; the power brew adds its value.</summary>
        public double ExpeditionPartyPower(string nodeId, List<Hero> party, List<ConditionEffect> applied, string potion)
        {
            // Worked example: base 100, power brew 0.15, a bonus of 0.1 that matches 2 heroes
            // (+0.2) and an unmatched penalty of −0.3 give a change of 0.05, so the power is 105.
            double basePower = Power.PartyCombatPower(Data, State, party);
            var brew = Brew(potion);
            double change = brew?.Effect == "power" ? brew.Value : 0;
            foreach (var c in ConditionsAt(nodeId))
            {
                int touched = party.Count(h => c.Classes.Contains(h.Class));
                // A bonus scales with the number of matching heroes. A penalty applies in full
                // only when no hero matches, and the ward brew cancels it.
                double value = c.IsBonus ? c.Value * touched : touched == 0 && brew?.Effect != "ward" ? c.Value : 0;
                applied?.Add(new ConditionEffect { Condition = c, Value = value });
                change += value;
            }
            // The change is a sum of fractions. If it falls below −1, the clamp keeps the power at
            // 0.
            return Math.Max(0, basePower * (1 + change));
        }

        public (int Food, int Gold) ExpeditionCost(string nodeId, ExpeditionDifficulty difficulty, int partySize)
        {
            var rules = Data.Rules.Expedition;
            // The cost scales with party size times the difficulty's duration multiplier, not with
            // the dungeon level. For example, FoodPerHero 2, GoldPerHero 5, 4 heroes and Duration
            // 1.5 give 12 food and 30 gold.
            double scale = partySize * Difficulty(difficulty).Duration;
            return ((int)Math.Round(rules.FoodPerHero * scale, MidpointRounding.AwayFromZero),
                (int)Math.Round(rules.GoldPerHero * scale, MidpointRounding.AwayFromZero));
        }

        public long DurationSeconds(string nodeId, ExpeditionDifficulty difficulty, string potion)
        {
            var rules = Data.Rules.Expedition;
            int level = Math.Max(1, DungeonAt(nodeId)?.Level ?? 1);
            var brew = Brew(potion);
            double swift = brew?.Effect == "swift" ? brew.Value : 1;
            // For example, BaseSeconds 600, SecondsPerLevel 60 and level 3 give 720 seconds. With
            // Duration 1.5 and a swift brew of 0.8 that becomes 864. A swift brew's value
            // multiplies the duration, while a power brew's value is added as a fraction.
            return (long)Math.Round((rules.BaseSeconds + rules.SecondsPerLevel * (level - 1)) * Difficulty(difficulty).Duration * swift);
        }

        /// <summary>
        /// A party weaker than the site is exactly the case in which Return's death chance,
        /// DeathChance × (odds − 1), is above zero.
        /// </summary>
        public bool HasDeathRisk(string nodeId, ExpeditionDifficulty difficulty, List<Hero> party, string potion) =>
            ExpeditionPartyPower(nodeId, party, null, potion) < RecommendedPower(nodeId, difficulty);

        public List<string> BrewsInStock() => Data.Items.Values.Where(i => i.Brew != null && Count(i.Id) > 0).Select(i => i.Id).ToList();

        public BrewRules Brew(string potionItemId) => Item(potionItemId)?.Brew;

        public Result CanStartExpedition(List<int> heroIds, string nodeId, ExpeditionDifficulty difficulty, string potion)
        {
            int size = Data.Rules.Expedition.PartySize;
            // The Distinct count rejects a list that names the same hero twice, even when the list
            // has the right length.
            if (heroIds == null || heroIds.Count != size || heroIds.Distinct().Count() != size) return Result.Fail($"Pick {size} heroes.");
            foreach (int id in heroIds)
            {
                var hero = FindHero(id);
                if (hero == null) return Result.Fail("A hero is missing.");
                if (hero.Wounded) return Result.Fail($"{hero.Name} is wounded.");
                if (hero.Activity != HeroActivity.Idle) return Result.Fail($"{hero.Name} is busy.");
            }
            // The cost is priced on the required party size, the same figure StartExpedition gets
            // from party.Count after this check passes.
            var (food, gold) = ExpeditionCost(nodeId, difficulty, size);
            if (Count(Data.Rules.Food.Item) < food) return Result.Fail($"Needs {food} rations.");
            if (State.Gold < gold) return Result.Fail($"Needs {gold} gold.");
            if (potion != null && (Brew(potion) == null || Count(potion) < 1)) return Result.Fail("That brew is not in storage.");
            var dungeon = DungeonAt(nodeId);
            if (dungeon == null) return Result.Fail("Nothing to fight there.");
            var enter = CanEnterSite(dungeon.Id);
            if (!enter.Ok) return enter;
            if (SiteOnCooldown(nodeId)) return Result.Fail("The site is on cooldown.");
            if (SiteHasActiveExpedition(nodeId)) return Result.Fail("A party is already there.");
            // The checks run in this order, so the first failing one decides the message the
            // player sees.
            if (ChainStepForNode(nodeId)?.NormalOnly == true && difficulty != ExpeditionDifficulty.Normal)
                return Result.Fail("Only Normal until the boss falls.");
            return Result.Success;
        }

        public Result StartExpedition(List<int> heroIds, string nodeId, ExpeditionDifficulty difficulty, string potion)
        {
            var can = CanStartExpedition(heroIds, nodeId, difficulty, potion);
            if (!can.Ok) return can;
            // FindHero cannot return null here, because CanStartExpedition has just checked every
            // id.
            var party = heroIds.Select(FindHero).ToList();
            var (food, gold) = ExpeditionCost(nodeId, difficulty, party.Count);
            Add(Data.Rules.Food.Item, -food);
            State.Gold -= gold;
            // Party power and site power are fixed now, so gear or building changes made during
            // the trip do not change the fight.
            var run = new ExpeditionRun
            {
                Id = NewId(), Node = nodeId, Difficulty = difficulty, Potion = potion,
                PartyPower = ExpeditionPartyPower(nodeId, party, null, potion),
                SitePower = RecommendedPower(nodeId, difficulty),
                Conditions = ConditionsAt(nodeId).Select(c => c.Id).ToList(),
                StartedAt = State.Now, CompletesAt = State.Now + DurationSeconds(nodeId, difficulty, potion),
                Party = party.Select(h => new ExpeditionMember { Hero = h.Id, Name = h.Name, Class = h.Class }).ToList(),
            };
            if (potion != null) Add(potion, -1);
            // Marking the heroes Adventuring makes CanStartExpedition reject them as busy until
            // Return sets them back to Idle.
            foreach (var h in party) h.Activity = HeroActivity.Adventuring;
            State.ExpeditionRuns.Add(run);
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.Departure, Definition = nodeId, Heroes = heroIds.ToList(),
                Text = $"{Names(party.Select(h => h.Name))} set out for {SiteName(nodeId)}.",
            });
            return Result.Success;
        }

        // ---------------- under way ----------------

        public ExpeditionRun FindExpedition(int runId) => State.ExpeditionRuns.FirstOrDefault(r => r.Id == runId);

        /// <summary>Where the party is: marching out along the road (t 0 to 1), fighting at the site, or coming home
        /// (t 1 to 0); the path starts at the start node. False once the run is over.</summary>
        public bool TryExpeditionMapSpot(ExpeditionRun run, out ExpeditionPhase phase, out List<string> path, out float t)
        {
            phase = ExpeditionPhase.MarchingOut;
            path = null;
            t = 0;
            if (run == null || run.Report != null) return false;
            string start = Data.Map.StartNode;
            // If no route is found, the path is only the target node. In either case the start
            // node is placed first, so the path runs from the village out to the site.
            path = Routes.Find(Data, start, run.Node) ?? new List<string> { run.Node };
            path.Insert(0, start);
            phase = PhaseOf(run, out double at);
            t = (float)at;
            return true;
        }

        private ExpeditionPhase PhaseOf(ExpeditionRun run, out double t)
        {
            // March is total × (1 − FightShare) / 2, so the fight lasts total × FightShare. For
            // example, total 1000 and FightShare 0.4 give a 300-second march each way and a
            // 400-second fight.
            double march = March(run), elapsed = State.Now - run.StartedAt;
            double fight = run.CompletesAt - run.StartedAt - 2 * march;
            // With those numbers, elapsed 150 gives MarchingOut at t 0.5, and elapsed 500 gives
            // Fighting.
            if (elapsed < march) { t = elapsed / march; return ExpeditionPhase.MarchingOut; }
            if (elapsed < march + fight) { t = 1; return ExpeditionPhase.Fighting; }
            // On the way home, t is the share of the march still left. For example, 150 seconds
            // left of 300 gives t 0.5. When the march has zero length, t is 0.
            t = march > 0 ? Math.Clamp((run.CompletesAt - State.Now) / march, 0, 1) : 0;
            return ExpeditionPhase.Returning;
        }

        /// <summary>Seconds of the march each way: the trip less its fight, halved.</summary>
        private double March(ExpeditionRun run) =>
            (run.CompletesAt - run.StartedAt) * (1 - Data.Rules.Expedition.FightShare) / 2;

        /// <summary>Turns the party home: they walk back the way they came (leaving a fight they were in), and
        /// bring nothing home.</summary>
        public Result RecallExpedition(int runId)
        {
            var run = FindExpedition(runId);
            if (run == null || run.Report != null) return Result.Fail("That party is already home.");
            var phase = PhaseOf(run, out _);
            if (run.Recalled || phase == ExpeditionPhase.Returning) return Result.Fail("Already heading home.");
            // The way back takes as long as the party has walked so far, or a full march if it was
            // already at the site.
            long back = phase == ExpeditionPhase.MarchingOut ? State.Now - run.StartedAt : (long)Math.Round(March(run));
            if (phase == ExpeditionPhase.Fighting) foreach (var m in run.Party) m.Fled = true;
            long length = run.CompletesAt - run.StartedAt;
            run.CompletesAt = State.Now + back;
            // Both ends shift and the length is kept, so March stays the same and PhaseOf reads
            // the run as Returning. For example, length 1000 and a recall 120 seconds into the
            // march give elapsed 880, which is past 700, and t = 120/300 = 0.4.
            run.StartedAt = run.CompletesAt - length;
            run.Recalled = true;
            return Result.Success;
        }

        /// <summary>
        /// Only runs with a report are removed, so a party still under way cannot be dismissed.
        /// </summary>
        public void AcknowledgeExpedition(int runId) => State.ExpeditionRuns.RemoveAll(r => r.Id == runId && r.Report != null);

        // ---------------- the return ----------------

        partial void SyncExpeditions()
        {
            // The runs are copied to a list first, so the loop does not enumerate
            // State.ExpeditionRuns while Return and the events it raises run.
            foreach (var run in State.ExpeditionRuns.Where(r => r.Report == null).ToList())
            {
                // A recalled party never marks the site visited from here, although it may have
                // been marked by an earlier sync before the recall.
                if (!run.Recalled && State.Now - run.StartedAt >= March(run)) State.VisitedSites.Add(run.Node);
                if (run.CompletesAt <= State.Now) Return(run);
            }
        }

        /// <summary>The fight (the site fights at its power times a roll between 1 − FightSpread and 1), each
        /// member's fate (the more outmatched the party, the likelier wounds and, on a loss, deaths), the loot of a
        /// win, the report and its events, and the site's cooldown.</summary>
        private void Return(ExpeditionRun run)
        {
            var rules = Data.Rules.Expedition;
            var dungeon = DungeonAt(run.Node);
            string site = SiteName(run.Node);
            // A recall, or a node that no longer has a dungeon, loses without rolling. Because &&
            // stops early, those cases also use no roll from the sequence.
            bool won = !run.Recalled && dungeon != null
                && run.PartyPower >= run.SitePower * (1 - rules.FightSpread * Roll());
            // Odds above 1 mean the site outmatches the party. A party with no power gives
            // infinite odds, so both chances are capped at 1.
            double odds = run.PartyPower > 0 ? run.SitePower / run.PartyPower : double.PositiveInfinity;
            var fallen = new List<ExpeditionMember>();
            var story = new List<string>();
            foreach (var m in run.Party)
            {
                var hero = FindHero(m.Hero);
                // A member whose hero no longer exists is skipped, and is neither counted among
                // the fallen nor set Idle.
                if (hero == null) continue;
                if (!run.Recalled)
                {
                    // Below odds 1 the death chance is negative, so no one can die. For example,
                    // DeathChance 0.5 at odds 1.4 gives 0.2. A recalled party rolls nothing and
                    // keeps any Fled set by the recall.
                    if (!won && Roll() < Math.Min(1, rules.DeathChance * (odds - 1))) m.Dead = true;
                    else if (Roll() < Math.Min(1, rules.WoundChance * odds)) m.Wounded = true;
                    else m.Fled = !won;
                }
                if (m.Dead)
                {
                    fallen.Add(m);
                    story.Add($"{hero.Name} fell.");
                    Bury(hero, run.Node);
                    continue;
                }
                // Survivors go back to Idle here, and any wounded hero is then handed to Wound.
                hero.Activity = HeroActivity.Idle;
                if (m.Wounded) { story.Add($"{hero.Name} was wounded."); Wound(hero); }
            }

            int gold = 0, reputation = 0;
            var loot = new List<ItemStack>();
            bool newlyCleared = false;
            if (won)
            {
                var difficulty = Difficulty(run.Difficulty);
                gold = Power.Gold(Data, State, (int)Math.Round(dungeon.Power * rules.GoldPerPower * difficulty.Reward));
                reputation = (int)Math.Round(RecommendedPower(run.Node, run.Difficulty) * Data.Rules.Reputation.PerDungeonPower);
                State.Gold += gold;
                State.Reputation += reputation;
                var brew = Brew(run.Potion);
                var (lo, hi) = DungeonLootLevels(run.Node, run.Difficulty);
                var types = Data.ItemTypes.Keys.ToList();
                // Normal gets one draw at gear and every other difficulty gets two, each one
                // succeeding with the difficulty's GearChance.
                for (int i = run.Difficulty == ExpeditionDifficulty.Normal ? 1 : 2; i > 0; i--)
                    if (Roll() < difficulty.GearChance)
                    {
                        // Roll(hi − lo + 1) gives 0 to hi − lo, so the level falls anywhere from
                        // lo to hi inclusive. A fortune brew's value becomes MakeGear's rarity
                        // tilt.
                        string id = MakeGear(Pick(types), lo + Roll(hi - lo + 1), brew?.Effect == "fortune" ? brew.Value : 0);
                        loot.Add(new ItemStack { Item = id, Quantity = 1 });
                    }
                // HashSet.Add is true only the first time a dungeon is cleared, so the boss line
                // and the Rescue event happen once.
                newlyCleared = State.Cleared.Add(dungeon.Id);
                story.Add($"They brought home {gold} gold{(loot.Count > 0 ? $" and {loot.Count} piece{(loot.Count == 1 ? "" : "s")} of gear" : "")}.");
            }
            // The counter is incremented before the end-of-tale check, so FinishedAfter includes
            // the winning run.
            State.Expeditions++;

            var names = Names(run.Party.Select(m => m.Name));
            string opening = fallen.Count == run.Party.Count ? $"No one returned from {site}. {names} fell there."
                : run.Recalled ? $"Recalled, {names} came home from {site} empty-handed."
                : won ? $"{names} fought through {site} ({run.Difficulty}) and won{(newlyCleared && dungeon.Boss ? ": its boss is slain" : "")}."
                : $"{site} ({run.Difficulty}) was too strong for {names}.";
            // When everyone falls, the opening line already names them all, so the separate "fell"
            // lines are dropped.
            if (fallen.Count == run.Party.Count) story.Clear();
            run.Report = new ExpeditionReport { Narrative = string.Join(" ", new[] { opening }.Concat(story)) };
            // The cooldown counts from the run's scheduled end rather than from the current
            // second.
            State.SiteReadyAt[run.Node] = run.CompletesAt + rules.CooldownSeconds;

            Raise(new VillageEvent
            {
                Kind = VillageEventKind.Return, Text = run.Report.Narrative, Definition = run.Node,
                Heroes = run.Party.Select(m => m.Hero).ToList(), Gold = gold, Reputation = reputation, Items = loot,
            });
            foreach (var m in fallen)
                Raise(new VillageEvent
                {
                    Kind = VillageEventKind.Death, Text = $"{m.Name} fell at {site}.", Definition = run.Node, Heroes = new List<int> { m.Hero },
                });
            if (newlyCleared && dungeon.Boss)
                Raise(new VillageEvent { Kind = VillageEventKind.Rescue, Text = $"The boss of {site} is slain.", Definition = run.Node });
            // The !Finished guard lets GameOver fire only once, even if the final lair is won
            // again.
            if (won && dungeon.Final && !State.Finished)
            {
                State.Finished = true;
                State.FinishedAfter = State.Expeditions;
                Raise(new VillageEvent { Kind = VillageEventKind.GameOver, Text = $"The beast of {dungeon.Name} is slain!", Definition = run.Node });
            }
        }

        /// <summary>A hero dies: to the graveyard, and the bound pieces and gear they carried are lost.</summary>
        private void Bury(Hero hero, string nodeId)
        {
            State.Fallen.Add(new FallenHero
            {
                Name = hero.Name, Class = hero.Class, Profession = hero.Profession, Place = nodeId, DiedAt = State.Now,
                Power = Power.CombatPower(Data, State, hero), PowerMult = hero.PowerMult,
            });
            // Bound pieces, weapon and tool are removed from State.Gear, so Item no longer
            // resolves their ids.
            foreach (string id in hero.Bound.Append(hero.Weapon).Append(hero.Tool).Where(id => id != null))
                State.Gear.Remove(id);
            State.Heroes.Remove(hero);
        }

        private static string Names(IEnumerable<string> names)
        {
            var list = names.ToList();
            // For example, one name gives "A", and three give "A, B and C". An empty list gives an
            // empty string.
            return list.Count <= 1 ? string.Concat(list) : string.Join(", ", list.Take(list.Count - 1)) + " and " + list.Last();
        }

        // ---------------- the end and prestige ----------------

        public string FinalDungeon => Data.Dungeons.Values.FirstOrDefault(d => d.Final)?.Id;

        public IEnumerable<PrestigeLine> PrestigeScore()
        {
            var p = Data.Rules.Prestige;
            // Only cleared dungeons flagged Boss count, and ids unknown to the data are skipped.
            int bosses = State.Cleared.Count(id => Data.Dungeons.TryGetValue(id, out var d) && d.Boss);
            // The sum is over every building's current level, so one building at level 3 counts as
            // 3.
            int levels = State.Buildings.Values.Sum();
            return new List<PrestigeLine>
            {
                new PrestigeLine { Label = $"Expeditions ({State.Expeditions})", Points = State.Expeditions * p.PointsPerExpedition },
                new PrestigeLine { Label = $"Heroes ({State.Heroes.Count})", Points = State.Heroes.Count * p.PointsPerHero },
                new PrestigeLine { Label = $"Bosses slain ({bosses})", Points = bosses * p.PointsPerBossSlain },
                new PrestigeLine { Label = $"Building levels ({levels})", Points = levels * p.PointsPerBuildingLevel },
            };
        }

        public int PrestigeGain => PrestigeScore().Sum(l => l.Points);

        /// <summary>The prestige this tale leaves: its points added, levels gained while they reach the next one.</summary>
        public PrestigeState NextPrestige()
        {
            var now = State.Prestige ?? new PrestigeState();
            // A new state is built and State.Prestige is left unchanged. Each call counts one more
            // run.
            var next = new PrestigeState { Level = now.Level, Xp = now.Xp + PrestigeGain, Runs = now.Runs + 1 };
            // For example, with Levels [100, 200] and 350 xp from level 0: 250 xp at level 1, then
            // 50 xp at level 2, where the required points become 0 and the loop stops.
            for (int need = PrestigeToNext(next.Level); need > 0 && next.Xp >= need; need = PrestigeToNext(next.Level))
            {
                next.Xp -= need;
                next.Level++;
            }
            return next;
        }

        /// <summary>Points from <paramref name="level"/> to the next; 0 at the highest.</summary>
        public int PrestigeToNext(int level)
        {
            var levels = Data.Rules.Prestige.Levels;
            // Levels[i] is the number of points needed to go from level i to i + 1. A level
            // outside the list gives 0, which ends NextPrestige's loop.
            return level >= 0 && level < levels.Count ? levels[level] : 0;
        }

        /// <summary>
        /// Finished is set only when Return settles a won run at the final lair.
        /// </summary>
        public Result CanStartOver() => State.Finished ? Result.Success : Result.Fail("Slay the final beast first.");
    }
}
