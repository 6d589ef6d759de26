using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    public class ExpeditionTests
    {
        /// <summary>
        /// Node ids on the shipped map.
        /// </summary>
        private const string Village = "node.village", Cave = "node.goblin_cave", Wood = "node.wolf_wood",
            Fort = "node.bandit_fort", Lair = "node.dragon_lair";

        /// <summary>A new village whose first three heroes are idle and fight at <paramref name="mult"/> times their power.</summary>
        private static (Village v, List<int> party) Setup(double mult)
        {
            var v = TestData.NewVillage();
            // The party is the first PartySize heroes on the roster.
            var party = v.State.Heroes.Take(TestData.Data.Rules.Expedition.PartySize).ToList();
            // Each hero is reset to a state that can be sent. PowerMult sets the outcome: 100
            // always wins, and 0.01 always loses.
            foreach (var h in party) { h.PowerMult = mult; h.Activity = HeroActivity.Idle; h.Building = null; h.Wounded = false; }
            return (v, party.Select(h => h.Id).ToList());
        }

        /// <summary>
        /// Only events raised after this call are recorded.
        /// </summary>
        private static List<VillageEvent> Watch(Village v)
        {
            var events = new List<VillageEvent>();
            v.EventRaised += events.Add;
            return events;
        }

        [Fact]
        public void Routes_follow_the_roads_both_ways()
        {
            var d = TestData.Data;
            var path = Routes.Find(d, Village, Lair);
            // The path leaves out the start node and ends at the destination.
            Assert.Equal(new[] { Cave, Fort, "node.troll_bridge", "node.witch_tower", Lair }, path);
            // The start is put back so that each neighbouring pair, including the first step, can
            // be checked against a road.
            path.Insert(0, Village);
            for (int i = 0; i + 1 < path.Count; i++)
                Assert.Contains(d.Map.Edges, e => (e.From == path[i] && e.To == path[i + 1]) || (e.To == path[i] && e.From == path[i + 1]));
            // Going from Fort back through Cave to Village uses the roads against their From/To
            // direction.
            Assert.Equal(new[] { Cave, Village }, Routes.Find(d, Fort, Village));
            // Five again, so the Insert above did not change what Find returns next time.
            Assert.Equal(5, Routes.Find(d, Village, Lair).Count); // a new list each time
            // An unknown or unreachable node gives null, not an empty list.
            Assert.Null(Routes.Find(d, Village, "node.nowhere"));
        }

        [Fact]
        public void An_expedition_is_refused_for_each_reason_then_sent_and_paid()
        {
            var (v, party) = Setup(1);
            var rules = TestData.Data.Rules;
            var extra = v.MakeHero();
            v.State.Heroes.Add(extra);
            // Defaults to Cave, Normal and no brew, so each check below changes only what it
            // tests.
            Result Can(List<int> ids, string node = Cave, ExpeditionDifficulty diff = ExpeditionDifficulty.Normal, string potion = null) =>
                v.CanStartExpedition(ids, node, diff, potion);

            // Each refusal breaks one thing and then restores it, so every later check fails for
            // its own reason only.
            Assert.Equal("Pick 3 heroes.", Can(party.Take(2).ToList()).Error);
            Assert.Equal("A hero is missing.", Can(new List<int> { party[0], party[1], 999 }).Error);
            v.FindHero(party[0]).Wounded = true;
            Assert.Contains("is wounded", Can(party).Error);
            v.FindHero(party[0]).Wounded = false;
            v.FindHero(party[0]).Activity = HeroActivity.Working;
            Assert.Contains("is busy", Can(party).Error);
            v.FindHero(party[0]).Activity = HeroActivity.Idle;

            var (food, gold) = v.ExpeditionCost(Cave, ExpeditionDifficulty.Normal, 3);
            // The cost grows with party size: at 2 rations per hero, three heroes need 6.
            Assert.Equal((rules.Expedition.FoodPerHero * 3, rules.Expedition.GoldPerHero * 3), (food, gold));
            int rations = v.Count(rules.Food.Item);
            // One short is refused, and the message names the full amount needed.
            v.State.Inventory[rules.Food.Item] = food - 1;
            Assert.Equal($"Needs {food} rations.", Can(party).Error);
            v.State.Inventory[rules.Food.Item] = rations;
            int purse = v.State.Gold;
            v.State.Gold = gold - 1;
            Assert.Equal($"Needs {gold} gold.", Can(party).Error);
            v.State.Gold = purse;
            Assert.Equal("That brew is not in storage.", Can(party, potion: "item.brew.swift").Error);

            // Fort comes after Cave in the chain.
            Assert.Equal("Clear Goblin Cave first.", Can(party, Fort).Error);
            Assert.Equal("Only Normal until the boss falls.", Can(party, Cave, ExpeditionDifficulty.Hard).Error);
            // Any ready time later than Now blocks the site, even one only 5 seconds ahead.
            v.State.SiteReadyAt[Cave] = v.State.Now + 5;
            Assert.Equal("The site is on cooldown.", Can(party).Error);
            v.State.SiteReadyAt.Clear();

            var events = Watch(v);
            // Exactly one brew is stocked, so the count of 0 below shows that the departure used
            // it up.
            v.State.Inventory["item.brew.swift"] = 1;
            Assert.True(v.StartExpedition(party, Cave, ExpeditionDifficulty.Normal, "item.brew.swift").Ok);
            Assert.Equal(rations - food, v.Count(rules.Food.Item));
            Assert.Equal(purse - gold, v.State.Gold);
            Assert.Equal(0, v.Count("item.brew.swift"));
            Assert.All(party, id => Assert.Equal(HeroActivity.Adventuring, v.FindHero(id).Activity));
            var run = Assert.Single(v.State.ExpeditionRuns);
            Assert.Equal(Cave, run.Node);
            Assert.Equal(party, run.Party.Select(m => m.Hero));
            // The run's length is BaseSeconds times the swift brew's value, rounded to whole
            // seconds: 600 × 0.5 gives 300.
            Assert.Equal(TestData.Start + (long)Math.Round(rules.Expedition.BaseSeconds * TestData.Data.Items["item.brew.swift"].Brew.Value), run.CompletesAt);
            // The site's power is fixed when the party sets out.
            Assert.Equal(v.RecommendedPower(Cave, ExpeditionDifficulty.Normal), run.SitePower);
            Assert.Equal(new[] { "condition.dark", "condition.narrow" }, run.Conditions);
            var e = Assert.Single(events);
            Assert.Equal(VillageEventKind.Departure, e.Kind);
            Assert.Equal(Cave, e.Definition);
            Assert.Equal(party, e.Heroes);

            // Two idle heroes plus party[0]. Setting party[0] back to Idle keeps "is busy" from
            // being the refusal, so the refusal here comes from the site holding a run.
            var others = v.State.Heroes.Where(h => !party.Contains(h.Id)).Take(2).Select(h => h.Id).Append(party[0]).ToList();
            v.FindHero(party[0]).Activity = HeroActivity.Idle;
            Assert.Equal("A party is already there.", Can(others).Error);
        }

        [Fact]
        public void Conditions_and_brews_change_the_party_power()
        {
            var (v, party) = Setup(1);
            var heroes = party.Select(v.FindHero).ToList();
            // All rangers, so the class-bound conditions apply to every member.
            foreach (var h in heroes) h.Class = "class.ranger";
            double basePower = Power.PartyCombatPower(TestData.Data, v.State, heroes);
            var applied = new List<ConditionEffect>();
            // Cave applies two conditions, one at −0.2 and one at 0. Each is recorded in the order
            // applied, and the result is the base power × 0.8.
            Assert.Equal(basePower * 0.8, v.ExpeditionPartyPower(Cave, heroes, applied, null), 6);
            Assert.Equal(new[] { -0.2, 0 }, applied.Select(a => Math.Round(a.Value, 6)));
            v.State.Inventory["item.brew.ward"] = 1;
            v.State.Inventory["item.brew.might"] = 1;
            // The ward brew cancels Cave's penalty entirely.
            Assert.Equal(basePower, v.ExpeditionPartyPower(Cave, heroes, null, "item.brew.ward"), 6);
            // Wood raises ranger power to 1.6 times the base, and the might brew lifts it to 1.8
            // times.
            Assert.Equal(basePower * 1.6, v.ExpeditionPartyPower(Wood, heroes, null, null), 6);
            Assert.Equal(basePower * 1.8, v.ExpeditionPartyPower(Wood, heroes, null, "item.brew.might"), 6);
            // Ward was stocked first, yet might comes first: the list is sorted by id, not by
            // insertion order.
            Assert.Equal(new[] { "item.brew.might", "item.brew.ward" }, v.BrewsInStock());
            // An item that is not a brew gives null.
            Assert.Null(v.Brew(TestData.Data.Rules.Food.Item));
        }

        [Fact]
        public void A_party_marches_out_fights_and_comes_home_along_its_route()
        {
            // Power × 100 ensures the fight at Wood is won.
            var (v, party) = Setup(100);
            Assert.True(v.StartExpedition(party, Wood, ExpeditionDifficulty.Normal, null).Ok);
            var run = v.State.ExpeditionRuns[0];
            long length = run.CompletesAt - run.StartedAt;
            // Each march is the non-fight share split in two: a 600 s run with FightShare 0.4
            // gives 180 s out, 240 s fighting and 180 s back.
            double march = length * (1 - TestData.Data.Rules.Expedition.FightShare) / 2;

            v.SyncTime(TestData.Start + 10);
            Assert.True(v.TryExpeditionMapSpot(run, out var phase, out var path, out float t));
            Assert.Equal(ExpeditionPhase.MarchingOut, phase);
            Assert.Equal(new[] { Village, Wood }, path);
            // t is the share of the road covered from the village: 10 s into a 180 s march gives
            // about 0.056.
            Assert.Equal(10 / march, t, 4);
            // The site's power stays hidden until the fight starts.
            Assert.False(v.ShowExpeditionPower(Wood));

            v.SyncTime(TestData.Start + (long)march + 1);
            v.TryExpeditionMapSpot(run, out phase, out _, out t);
            // t holds at 1 (at the site) for the whole fight.
            Assert.Equal((ExpeditionPhase.Fighting, 1f), (phase, t));
            Assert.True(v.ShowExpeditionPower(Wood));

            v.SyncTime(run.CompletesAt - 10);
            v.TryExpeditionMapSpot(run, out phase, out _, out t);
            Assert.Equal(ExpeditionPhase.Returning, phase);
            // t is measured from the village on the way back too, so 10 s before arrival it equals
            // 10 s after departure.
            Assert.Equal(10 / march, t, 4);

            v.SyncTime(run.CompletesAt);
            Assert.NotNull(run.Report);
            // Once the report is written, the run has no place on the map.
            Assert.False(v.TryExpeditionMapSpot(run, out _, out _, out _));
        }

        [Fact]
        public void A_won_fight_brings_home_gold_reputation_and_loot()
        {
            var (v, party) = Setup(100);
            var rules = TestData.Data.Rules;
            var events = Watch(v);
            Assert.True(v.StartExpedition(party, Wood, ExpeditionDifficulty.Nightmare, null).Ok);
            var run = v.State.ExpeditionRuns[0];
            // Stops one second short, so the gold read next is the gold before the return.
            v.SyncTime(run.CompletesAt - 1);
            int gold = v.State.Gold, goldAtReturn = 0;
            // Read while the Return event is raised, to show that the reward is already paid by
            // then.
            v.EventRaised += e => { if (e.Kind == VillageEventKind.Return) goldAtReturn = v.State.Gold; };
            v.SyncTime(run.CompletesAt);

            var back = events.Single(e => e.Kind == VillageEventKind.Return);
            var nightmare = rules.Expedition.Difficulty["Nightmare"];
            // The gold reward is a power value × GoldPerPower × the difficulty's reward factor,
            // rounded.
            Assert.Equal((int)Math.Round(40 * rules.Expedition.GoldPerPower * nightmare.Reward), back.Gold);
            Assert.Equal(gold + back.Gold, goldAtReturn); // taxes aside
            Assert.Equal((int)Math.Round(40 * nightmare.Power * rules.Reputation.PerDungeonPower), back.Reputation);
            Assert.Equal(back.Reputation, v.State.Reputation);
            Assert.Equal(2, back.Items.Count); // gear chance 1, two rolls beyond Normal
            var (lo, hi) = v.DungeonLootLevels(Wood, ExpeditionDifficulty.Nightmare);
            Assert.All(back.Items, s =>
            {
                // Each loot piece is a new item held once, and its level falls within the
                // dungeon's range for that difficulty.
                Assert.Equal(1, v.Count(s.Item));
                Assert.InRange(v.Item(s.Item).ItemLevel, lo, hi);
            });
            Assert.Equal((Wood, run.Report.Narrative), (back.Definition, back.Text));
            Assert.Equal(party, back.Heroes);
            Assert.All(run.Party, m => Assert.False(m.Dead || m.Fled || m.Wounded));
            Assert.All(party, id => Assert.Equal(HeroActivity.Idle, v.FindHero(id).Activity));
            Assert.Equal(1, v.State.Expeditions);
            Assert.Contains("dungeon.wolf_wood", v.State.Cleared);
            Assert.DoesNotContain(events, e => e.Kind == VillageEventKind.Rescue); // no boss at the wood

            // Acknowledging removes the finished run from the state.
            v.AcknowledgeExpedition(run.Id);
            Assert.Empty(v.State.ExpeditionRuns);
        }

        [Fact]
        public void A_hopeless_party_dies_and_its_bound_pieces_are_lost()
        {
            // Power × 0.01 ensures the party loses.
            var (v, party) = Setup(0.01);
            var heroes = party.Select(v.FindHero).ToList();
            string ring = v.MakeGear("itemtype.ring", 1);
            // The ring is taken out of storage and bound to a hero, so it survives only with that
            // hero.
            v.State.Inventory.Remove(ring);
            heroes[0].Bound.Add(ring);
            // The risk is reported before the party is sent.
            Assert.True(v.HasDeathRisk(Cave, ExpeditionDifficulty.Normal, heroes, null));
            var events = Watch(v);
            Assert.True(v.StartExpedition(party, Cave, ExpeditionDifficulty.Normal, null).Ok);
            var run = v.State.ExpeditionRuns[0];
            v.SyncTime(run.CompletesAt);

            Assert.All(run.Party, m => Assert.True(m.Dead));
            // The dead leave the roster and are listed in Fallen in party order, each with place,
            // time of death and power.
            Assert.All(party, id => Assert.Null(v.FindHero(id)));
            Assert.Equal(heroes.Select(h => h.Name), v.State.Fallen.Select(f => f.Name));
            Assert.All(v.State.Fallen, f => Assert.Equal((Cave, run.CompletesAt), (f.Place, f.DiedAt)));
            Assert.True(v.State.Fallen[0].Power > 0);
            Assert.False(v.State.Gear.ContainsKey(ring));
            Assert.StartsWith("No one returned", events.Single(e => e.Kind == VillageEventKind.Return).Text);
            Assert.Equal(3, events.Count(e => e.Kind == VillageEventKind.Death));
            // A loss gives no reputation and does not clear the site.
            Assert.Equal(0, v.State.Reputation);
            Assert.DoesNotContain("dungeon.goblin_cave", v.State.Cleared);
        }

        [Fact]
        public void A_recalled_party_walks_back_and_brings_nothing()
        {
            var (v, party) = Setup(100);
            Assert.True(v.StartExpedition(party, Wood, ExpeditionDifficulty.Normal, null).Ok);
            var run = v.State.ExpeditionRuns[0];
            int gold = v.State.Gold;
            v.SyncTime(TestData.Start + 10);
            v.TryExpeditionMapSpot(run, out _, out _, out float before);

            // Recalled 10 s into the march.
            Assert.True(v.RecallExpedition(run.Id).Ok);
            Assert.True(run.Recalled);
            // The walk home takes as long as the walk out so far: 10 s out plus 10 s back ends the
            // run at Start + 20.
            Assert.Equal(TestData.Start + 20, run.CompletesAt);
            v.TryExpeditionMapSpot(run, out var phase, out _, out float t);
            // The party turns round where it stood, so t is unchanged and only the phase flips.
            Assert.Equal((ExpeditionPhase.Returning, before), (phase, t));
            // A second recall is refused.
            Assert.Equal("Already heading home.", v.RecallExpedition(run.Id).Error);

            v.SyncTime(TestData.Start + 20);
            Assert.NotNull(run.Report);
            // A recalled run pays no gold, reputation or items.
            Assert.Equal(gold, v.State.Gold);
            Assert.Equal(0, v.State.Reputation);
            Assert.Empty(v.State.Log.Last(e => e.Kind == VillageEventKind.Return).Items);
            Assert.All(party, id => Assert.Equal(HeroActivity.Idle, v.FindHero(id).Activity));
            Assert.False(v.ShowExpeditionPower(Wood));
        }

        [Fact]
        public void A_site_rests_for_its_cooldown_after_a_return()
        {
            var (v, party) = Setup(100);
            Assert.True(v.StartExpedition(party, Wood, ExpeditionDifficulty.Normal, null).Ok);
            long back = v.State.ExpeditionRuns[0].CompletesAt;
            Assert.True(v.SiteHasActiveExpedition(Wood));
            // The run ends at CompletesAt, and the cooldown starts from then.
            v.SyncTime(back);
            Assert.False(v.SiteHasActiveExpedition(Wood));
            int cooldown = TestData.Data.Rules.Expedition.CooldownSeconds;
            Assert.True(v.SiteOnCooldown(Wood));
            // At the moment of return, the full cooldown remains.
            Assert.Equal(cooldown, v.SiteCooldownRemaining(Wood));
            Assert.Equal("The site is on cooldown.", v.CanStartExpedition(party, Wood, ExpeditionDifficulty.Normal, null).Error);
            // At exactly back + cooldown the site is open again, so the cooldown's end is
            // exclusive.
            v.SyncTime(back + cooldown);
            Assert.False(v.SiteOnCooldown(Wood));
            Assert.True(v.CanStartExpedition(party, Wood, ExpeditionDifficulty.Normal, null).Ok);
        }

        [Fact]
        public void Slaying_a_chain_boss_opens_the_next_site_and_harder_difficulties()
        {
            var (v, party) = Setup(100);
            Assert.Equal("Clear Goblin Cave first.", v.CanEnterSite("dungeon.bandit_fort").Error);
            // Cave allows only Normal until its boss falls.
            Assert.True(v.ChainStepForNode(Cave).NormalOnly);
            var events = Watch(v);
            Assert.True(v.StartExpedition(party, Cave, ExpeditionDifficulty.Normal, null).Ok);
            // Waits out the cooldown as well, so the Hard check below is not refused for it.
            v.SyncTime(v.State.ExpeditionRuns[0].CompletesAt + TestData.Data.Rules.Expedition.CooldownSeconds);

            Assert.Contains("dungeon.goblin_cave", v.State.Cleared);
            Assert.Single(events, e => e.Kind == VillageEventKind.Rescue && e.Definition == Cave);
            // Once the boss is slain, the node no longer has a chain step.
            Assert.Null(v.ChainStepForNode(Cave));
            Assert.True(v.CanEnterSite("dungeon.bandit_fort").Ok);
            Assert.True(v.CanStartExpedition(party, Cave, ExpeditionDifficulty.Hard, null).Ok);
        }

        [Fact]
        public void The_final_boss_ends_the_tale_and_its_prestige_carries_on()
        {
            var (v, party) = Setup(1000);
            var rules = TestData.Data.Rules.Prestige;
            // Marks the witch tower cleared by hand so the lair is open; that clear counts as one
            // of the two bosses scored below.
            v.State.Cleared.Add("dungeon.witch_tower");
            // 60 xp is carried in from an earlier run.
            v.State.Prestige = new PrestigeState { Xp = 60 };
            // Starting over is refused until the tale is finished.
            Assert.False(v.CanStartOver().Ok);
            var events = Watch(v);
            Assert.Equal("dungeon.dragon_lair", v.FinalDungeon);
            Assert.True(v.StartExpedition(party, Lair, ExpeditionDifficulty.Normal, null).Ok);
            v.SyncTime(v.State.ExpeditionRuns[0].CompletesAt);

            Assert.True(v.State.Finished);
            // Finished after one expedition.
            Assert.Equal(1, v.State.FinishedAfter);
            Assert.Single(events, e => e.Kind == VillageEventKind.GameOver);
            Assert.True(v.CanStartOver().Ok);

            var score = v.PrestigeScore().ToList();
            int buildings = v.State.Buildings.Values.Sum();
            // The score lines come in this order: expeditions, heroes, bosses slain, building
            // levels.
            Assert.Equal(new[] { rules.PointsPerExpedition, v.State.Heroes.Count * rules.PointsPerHero, 2 * rules.PointsPerBossSlain,
                buildings * rules.PointsPerBuildingLevel }, score.Select(l => l.Points));
            Assert.Equal(score.Sum(l => l.Points), v.PrestigeGain);
            var next = v.NextPrestige();
            // The gain is added to the carried xp, and the first level's cost is taken off: with
            // Levels[0] = 100 and a gain of 70, 60 + 70 − 100 leaves 30 xp at level 1.
            Assert.Equal((1, 60 + v.PrestigeGain - rules.Levels[0], 1), (next.Level, next.Xp, next.Runs));
            // The xp still needed at a level is that level's entry in Levels.
            Assert.Equal(rules.Levels[1], v.PrestigeToNext(1));
            // Past the last level, nothing more is needed.
            Assert.Equal(0, v.PrestigeToNext(rules.Levels.Count));

            var heir = TestData.NewVillage(8, next);
            Assert.Same(next, heir.State.Prestige);
            Assert.False(heir.State.Finished);
        }
    }
}
