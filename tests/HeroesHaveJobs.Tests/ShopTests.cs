/*
 * Tests the village's shop economy through the Village API: building upgrades and their refusals,
 * putting heroes with a profession to work in buildings, and the timed shop tick that mines ore,
 * makes gear, eats food and collects taxes. The tests also cover selling and saving. Each test
 * builds a fresh village from TestData, sets up its case by writing to State directly, then moves
 * time only through SyncTime. SyncTime takes an absolute clock built as TestData.Start plus whole
 * or part multiples of the tick length. Work must run before time moves, so that a worker is
 * present for the tick, and Record must subscribe before the action whose events it should catch.
 */
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using Newtonsoft.Json;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    public class ShopTests
    {
        const string Forge = "building.forge", Mine = "building.mine", TownHall = "building.town_hall";
        const string Ore = "item.material.ore", Wood = "item.material.wood";
        /// <summary>
        /// Read from the loaded rules on each use, so every time offset below scales with whatever
        /// tick length the data sets.
        /// </summary>
        static int Tick => TestData.Data.Rules.Village.ShopTickSeconds;

        /// <summary>Puts a hero of the village to work as the profession, with no traits or gear to tilt the rate.</summary>
        static Hero Work(Village v, string profession, string building)
        {
            // First throws when no hero is idle, so a test that calls Work more often than it has
            // idle heroes fails here rather than in a later count.
            var hero = v.State.Heroes.First(h => h.Activity == HeroActivity.Idle);
            hero.Profession = profession;
            hero.Traits.Clear();
            // The assignment is checked here so that a refused Assign fails the test at setup, not
            // in a later worker or stock count.
            Assert.True(v.Assign(hero.Id, building).Ok);
            return hero;
        }

        static List<VillageEvent> Record(Village v)
        {
            var events = new List<VillageEvent>();
            // Only events raised after this subscription are caught; the handler is never removed,
            // and each village lives for a single test.
            v.EventRaised += events.Add;
            return events;
        }

        /// <summary>
        /// Each step meets the requirement that just failed and leaves one other short, so every
        /// message checked is for a single shortfall.
        /// </summary>
        [Fact]
        public void UpgradeIsRefusedForEachThingMissingThenPaid()
        {
            var v = TestData.NewVillage();
            var s = v.State;

            // Giving the castle a level entry makes its next level's requirement the thing
            // checked, and the message shows a new village's Town Hall is below level 2.
            s.Buildings["building.castle"] = 2;
            Assert.Equal("Needs Town Hall level 2", v.CanUpgrade("building.castle").Error);

            var hall = v.NextLevel(TownHall);
            // Gold is met first, so reputation is the shortfall reported, shown against the new
            // village's 0.
            s.Gold = hall.Cost.Gold;
            Assert.Equal($"Needs {hall.Cost.Reputation} reputation (have 0)", v.CanUpgrade(TownHall).Error);
            s.Reputation = hall.Cost.Reputation;
            s.Gold = hall.Cost.Gold - 1;
            Assert.Equal($"Needs {hall.Cost.Gold} gold (have {hall.Cost.Gold - 1})", v.CanUpgrade(TownHall).Error);

            // The test expects Town Hall 3, Forge 3 and 5000 gold to leave Wood as the only unmet
            // need once it is removed from the inventory.
            s.Buildings[TownHall] = 3;
            s.Buildings[Forge] = 3;
            s.Gold = 5000;
            s.Inventory.Remove(Wood);
            // UpgradeItemCost lists the next level's items; Single requires exactly one Wood line
            // in it.
            var wood = v.UpgradeItemCost(Forge).Single(x => x.Item == Wood);
            Assert.Equal($"Needs {wood.Quantity} Wood (have 0)", v.CanUpgrade(Forge).Error);
            // A refused Upgrade must leave the level where it was.
            Assert.False(v.Upgrade(Forge).Ok);
            Assert.Equal(3, v.Level(Forge));

            // Five spare wood make the deduction visible: a cost of 20, for example, gives 25 and
            // leaves 25 - 20 = 5 after paying.
            s.Inventory[Wood] = wood.Quantity + 5;
            var events = Record(v);
            Assert.True(v.Upgrade(Forge).Ok);
            Assert.Equal(4, v.Level(Forge));
            // The gold charged is the cost listed at level 4, the level reached, and reputation is
            // only checked, not spent, so it stays at the hall's figure.
            Assert.Equal(5000 - v.Data.Buildings[Forge].At(4).Cost.Gold, s.Gold);
            Assert.Equal(5, v.Count(Wood));
            Assert.Equal(hall.Cost.Reputation, s.Reputation);
            Assert.Contains(events, e => e.Kind == VillageEventKind.Upgrade && e.Text == "Forge reached level 4.");

            // At MaxLevel the answer is the fully upgraded message rather than any cost.
            s.Buildings[Forge] = v.Data.Buildings[Forge].MaxLevel;
            Assert.Equal("Fully upgraded", v.CanUpgrade(Forge).Error);
        }

        [Fact]
        public void AssignNeedsTheProfessionAndAFreePlace()
        {
            var v = TestData.NewVillage();
            var smith = Work(v, "profession.blacksmith", Forge);
            Assert.Single(v.Workers(Forge));
            var other = v.State.Heroes.First(h => h.Activity == HeroActivity.Idle);
            other.Profession = "profession.miner";
            Assert.Equal("Needs a Blacksmith.", v.CanAssign(other.Id, Forge).Error);
            other.Profession = "profession.blacksmith";
            // The profession now matches yet the call is still refused, so the Forge has no free
            // place while the smith works there.
            Assert.False(v.CanAssign(other.Id, Forge).Ok);
            other.Activity = HeroActivity.Infirmary;
            Assert.False(v.CanAssign(other.Id, Mine).Ok);

            smith.Profession = "profession.miner";
            // Assigning a worker to another building takes them out of the old one, so the Forge
            // empties.
            Assert.True(v.Assign(smith.Id, Mine).Ok);
            Assert.Empty(v.Workers(Forge));
            // Unassign returns the hero to Idle and frees the Mine place.
            Assert.True(v.Unassign(smith.Id).Ok);
            Assert.Equal(HeroActivity.Idle, smith.Activity);
            Assert.Empty(v.Workers(Mine));
        }

        [Fact]
        public void AShopTickGathersMakesPiecesAndFeedsTheVillage()
        {
            // Prestige makes each worker 1.5 a tick: the half is carried to the next tick.
            var v = TestData.NewVillage(prestige: new PrestigeState { Level = 10 });
            // Work clears traits, so prestige alone lifts PerShift to 1.5: one unit is made on the
            // first tick and the carried half adds a second unit on the next.
            var smith = Work(v, "profession.blacksmith", Forge);
            Work(v, "profession.miner", Mine);
            Assert.Equal(1.5, v.PerShift(smith), 6);
            // Baselines are read before any tick; eat is the ration the next tick will take.
            int ore = v.Count(Ore), food = v.Count(v.Data.Rules.Food.Item), eat = v.ExpectedTownEatThisTick();
            // The ration is heroes times PerHero rounded up, so 5 heroes at 0.3 each eat ceil(1.5)
            // = 2.
            Assert.Equal((int)System.Math.Ceiling(v.State.Heroes.Count * v.Data.Rules.Food.PerHero), eat);
            var events = Record(v);

            v.SyncTime(TestData.Start + Tick);
            Assert.Equal(1, v.GearStored);
            // After one tick the miner has added 1 ore, with the half carried, and the smith's one
            // piece has used 2 ore.
            Assert.Equal(ore + 1 - 2, v.Count(Ore));
            Assert.Equal(food - eat, v.Count(v.Data.Rules.Food.Item));
            Assert.Contains(events, e => e.Kind == VillageEventKind.News);

            v.SyncTime(TestData.Start + 2 * Tick);
            // After two ticks the carried halves bring both workers to 3 units, so 3 pieces are
            // stored and ore stands at ore + 3 mined - 6 used at 2 ore per piece.
            Assert.Equal(3, v.GearStored);
            Assert.Equal(ore + 3 - 6, v.Count(Ore));
            var (lo, hi) = v.CraftLevels(smith);
            // Every piece made must lie inside the smith's craft level range and be one of the
            // blacksmith's item types.
            foreach (string id in v.State.Inventory.Keys.Where(v.IsGear))
            {
                Assert.InRange(v.Item(id).ItemLevel, lo, hi);
                Assert.Contains(v.TypeOf(id).Id, v.Data.Professions["profession.blacksmith"].Production.ItemTypes);
            }
            // Null means the Forge is not stalled.
            Assert.Null(v.ShopStallReason(Forge));
        }

        [Fact]
        public void AMakerStallsOnAFullStorehouseAndWarnsOnce()
        {
            var v = TestData.NewVillage();
            Work(v, "profession.blacksmith", Forge);
            v.State.Inventory[Ore] = 1000;
            var events = Record(v);

            // With 1000 ore only storage limits the smith: after StoreCapacity + 3 ticks the store
            // holds StoreCapacity pieces, each having used 2 ore, and the last three ticks stall.
            v.SyncTime(TestData.Start + (v.StoreCapacity + 3) * Tick);
            Assert.True(v.StorageFull);
            Assert.Equal(v.StoreCapacity, v.GearStored);
            Assert.Equal(1000 - 2 * v.StoreCapacity, v.Count(Ore));
            Assert.Contains("full", v.ShopStallReason(Forge));
            // With true as the second argument the reason is null here, where the default call
            // gives the full-store message.
            Assert.Null(v.ShopStallReason(Forge, true));
            // Three stalled ticks raise one warning, not one for each tick.
            Assert.Single(events, e => e.Kind == VillageEventKind.Warning);
        }

        [Fact]
        public void AMakerStallsWithNoInputAndWarnsOnce()
        {
            var v = TestData.NewVillage();
            Work(v, "profession.blacksmith", Forge);
            v.State.Inventory.Remove(Ore);
            var events = Record(v);

            // With no ore the smith makes nothing over three ticks, and only one Forge warning is
            // raised.
            v.SyncTime(TestData.Start + 3 * Tick);
            Assert.Equal(0, v.GearStored);
            Assert.StartsWith("Need", v.ShopStallReason(Forge));
            Assert.Single(events, e => e.Kind == VillageEventKind.Warning && e.Text.StartsWith("Forge"));
            // The Mine takes no craft input.
            Assert.Equal(0, v.CraftInputPerTick(Mine));
        }

        [Fact]
        public void TaxesArePaidEveryFewTicks()
        {
            var v = TestData.NewVillage();
            // Tax falls only on every TaxEveryTicks-th tick, with the gold amount read first.
            int every = v.Data.Rules.Village.TaxEveryTicks, gold = v.State.Gold;
            Assert.Equal(v.State.Heroes.Count * v.Data.Rules.Village.TaxPerHero, v.TaxPerCollection());

            v.SyncTime(TestData.Start + (every - 1) * Tick);
            Assert.Equal(gold, v.State.Gold);
            // TaxProgress is the fraction of the way to the next collection; with every = 4 it
            // reads 3/4 = 0.75 after 3 ticks.
            Assert.Equal((every - 1) / (float)every, v.TaxProgress(), 3);
            v.SyncTime(TestData.Start + every * Tick);
            Assert.Equal(gold + v.TaxPerCollection(), v.State.Gold);

            var rich = TestData.NewVillage(prestige: new PrestigeState { Level = 2 });
            int raw = rich.State.Heroes.Count * rich.Data.Rules.Village.TaxPerHero;
            // Prestige adds PerLevel.Gold per level to the raw sum, rounded; a raw 50 with 0.05
            // per level gives round(50 * 1.1) = 55 at level 2.
            Assert.Equal((int)System.Math.Round(raw * (1 + 2 * rich.Data.Rules.Prestige.PerLevel.Gold)), rich.TaxPerCollection());
        }

        [Fact]
        public void APieceAndGoodsAreSoldAndAllOfARarity()
        {
            var v = TestData.NewVillage();
            Work(v, "profession.blacksmith", Forge);
            v.State.Inventory[Ore] = 1000;
            // Fifteen ticks with plenty of ore fill the shelves with gear to sell.
            v.SyncTime(TestData.Start + 15 * Tick);
            var s = v.State;

            string piece = s.Inventory.Keys.First(v.IsGear);
            int gold = s.Gold, price = v.SellPrice(piece);
            Assert.Equal(v.Item(piece).Price, price);
            Assert.True(v.Sell(piece, 1).Ok);
            Assert.Equal(gold + price, s.Gold);
            Assert.Equal(0, v.Count(piece));
            // Selling the last copy removes the piece's entry, so Item returns null, while IsGear
            // still answers true for the id.
            Assert.Null(v.Item(piece));
            Assert.True(v.IsGear(piece));

            gold = s.Gold;
            Assert.Equal(v.Item(Ore).Price * 10, v.SellPrice(Ore, 10));
            Assert.True(v.Sell(Ore, 10).Ok);
            Assert.Equal(gold + v.Item(Ore).Price * 10, s.Gold);
            // Asking to sell more than is held is refused with a message starting Not enough.
            Assert.StartsWith("Not enough", v.Sell(Ore, 100000).Error);

            // Picks the first rarity that is not worthless and has at least one weapon on the
            // shelf; First throws if fifteen ticks made none.
            var rarity = v.Data.Rarities.Values.Where(r => !r.Worthless)
                .First(r => v.CountOfRarity(r.Id, GearShelf.Weapons) > 0);
            // The gear of every other non-worthless rarity, which the sell-all must leave; the
            // final check expects the remaining gear to be exactly this list.
            var keep = s.Inventory.Keys.Where(id => v.IsGear(id) && v.Item(id).Rarity != rarity.Id
                && !v.Data.Rarities[v.Item(id).Rarity].Worthless).ToList();
            gold = s.Gold;
            int all = v.SellAllPriceOfRarity(rarity.Id, GearShelf.Weapons);
            Assert.True(v.SellAllOfRarity(rarity.Id, GearShelf.Weapons).Ok);
            Assert.Equal(gold + all, s.Gold);
            Assert.Equal(0, v.CountOfRarity(rarity.Id, GearShelf.Weapons));
            Assert.Equal(keep.OrderBy(x => x), s.Inventory.Keys.Where(v.IsGear).OrderBy(x => x));
        }

        [Fact]
        public void SyncTimeCatchesUpSeveralTicksAndRepeatsNothing()
        {
            var v = TestData.NewVillage();
            Work(v, "profession.miner", Mine);
            int ore = v.Count(Ore);

            // Half a tick past the third boundary runs exactly three ticks.
            v.SyncTime(TestData.Start + 3 * Tick + Tick / 2);
            Assert.Equal(3, v.State.ShopTicks);
            // LastShopTick is set on the boundary, not at the call time, so the half tick already
            // passed counts toward the next tick.
            Assert.Equal(TestData.Start + 3 * Tick, v.State.LastShopTick);
            Assert.Equal(ore + 3, v.Count(Ore));
            // The save text captures all state, so a second call with the same time can be shown
            // to change nothing.
            string before = SaveGame.Write(v);

            v.SyncTime(TestData.Start + 3 * Tick + Tick / 2);
            Assert.Equal(before, SaveGame.Write(v));
            // The seconds left are the tick minus the half already passed; with a 5-second tick,
            // Tick / 2 is 2 and 3 are left.
            Assert.Equal(Tick - Tick / 2, v.ShopTickSecondsLeft());
        }

        [Fact]
        public void AVillageIsWrittenAndReadBackEqual()
        {
            var v = TestData.NewVillage();
            Work(v, "profession.blacksmith", Forge);
            v.SyncTime(TestData.Start + 4 * Tick);
            v.State.PlayedSeconds = 123.5;
            string text = SaveGame.Write(v);

            var back = SaveGame.Read(TestData.Data, text);
            // Writing the read-back village must give the same text, and its State must serialize
            // identically under Newtonsoft.
            Assert.Equal(text, SaveGame.Write(back));
            Assert.Equal(JsonConvert.SerializeObject(v.State), JsonConvert.SerializeObject(back.State));

            // Peek reads header fields from the text alone, with no GameData passed.
            var header = SaveGame.Peek(text);
            Assert.Equal("Testvale", header.Name);
            Assert.Equal(v.State.Gold, header.Gold);
            // A null hero list in the header counts as 0.
            Assert.Equal(v.State.Heroes.Count, header.Heroes?.Count ?? 0);
            Assert.Equal(123.5, header.PlayedSeconds);
        }
    }
}
