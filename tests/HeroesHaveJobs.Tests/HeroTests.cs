using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    public class HeroTests
    {
        private static int Heal => TestData.Data.Rules.Expedition.HealSeconds;
        private static int Stay => TestData.Data.Rules.Village.VisitorStaySeconds;
        private static int Arrive => TestData.Data.Rules.Village.VisitorArriveSeconds;
        private static string Potion => TestData.Data.Rules.Expedition.Potion.Item;

        private static string WeaponOf(Hero h) => TestData.Data.Classes[h.Class].WeaponType;

        private static void Hurt(params Hero[] heroes)
        {
            // Only the flags are set. The next SyncTime moves these heroes into beds or the
            // waiting line.
            foreach (var h in heroes) { h.Activity = HeroActivity.Idle; h.Wounded = true; }
        }

        /// <summary>
        /// A weapon of another class's type is refused, and a stronger piece of the hero's own type
        /// replaces the weaker one, which goes back to storage.
        /// </summary>
        [Fact]
        public void EquipsOnlyTheClassWeaponAndPutsTheOldOneBack()
        {
            var v = TestData.NewVillage();
            var h = v.State.Heroes[0];
            // This needs at least one class whose weapon type differs from this hero's, or First
            // throws.
            string wrong = v.MakeGear(TestData.Data.Classes.Values.First(c => c.WeaponType != WeaponOf(h)).WeaponType, 1);
            string first = v.MakeGear(WeaponOf(h), 1), second = v.MakeGear(WeaponOf(h), 2);

            Assert.False(v.EquipWeapon(h.Id, wrong).Ok);
            Assert.Null(h.Weapon);
            Assert.True(v.EquipWeapon(h.Id, first).Ok);
            // Equipping takes the piece out of storage.
            Assert.Equal(0, v.Count(first));
            Assert.True(v.EquipWeapon(h.Id, second).Ok);
            Assert.Equal(second, h.Weapon);
            // The swap puts the old piece back in storage.
            Assert.Equal(1, v.Count(first));
            // The second piece is now on the hero and no longer stored, so equipping it again
            // fails with the storage message.
            Assert.Equal("That is not in storage.", v.EquipWeapon(h.Id, second).Error);
            h.Activity = HeroActivity.Adventuring;
            // An adventuring hero keeps the weapon: unequipping is refused until the hero is idle.
            Assert.False(v.UnequipWeapon(h.Id).Ok);
            h.Activity = HeroActivity.Idle;
            Assert.True(v.UnequipWeapon(h.Id).Ok);
            Assert.Equal(1, v.Count(second));
        }

        [Fact]
        public void EquipBestGivesIdleHeroesWeaponsAndWorkersTools()
        {
            var v = TestData.NewVillage();
            var idle = v.State.Heroes[0];
            var worker = v.State.Heroes[1];
            worker.Activity = HeroActivity.Working;
            worker.Building = "building.mine";
            worker.Profession = "profession.miner";
            // Three levels of the idle hero's weapon. The expected pick is the one with the
            // highest combat power, not simply the highest level.
            var weapons = new[] { 1, 4, 8 }.Select(l => v.MakeGear(WeaponOf(idle), l)).ToList();
            string pick = v.MakeGear("itemtype.pickaxe", 1);
            // A weapon fits the worker's class, but a working hero must get the tool and no
            // weapon.
            v.MakeGear(WeaponOf(worker), 1);

            Assert.True(v.EquipBestAll().Ok);
            Assert.Equal(weapons.OrderByDescending(id => Power.ItemCombatPower(TestData.Data, v.State, id)).First(), idle.Weapon);
            Assert.Equal(pick, worker.Tool);
            Assert.Null(worker.Weapon);
            // With nothing better left to hand out, a second pass reports no success.
            Assert.False(v.EquipBestAll().Ok);
        }

        [Fact]
        public void BindsUpToThreeForGoldAndBreaks()
        {
            var v = TestData.NewVillage();
            var h = v.State.Heroes[0];
            // Four rings at levels 1 to 4: three fill the binding slots and the fourth must be
            // refused.
            var rings = Enumerable.Range(1, 4).Select(l => v.MakeGear("itemtype.ring", l)).ToList();
            v.State.Gold = 1000;
            int expect = 1000;
            foreach (string ring in rings.Take(3))
            {
                // The cost is read before each bind, so the running total matches what was
                // charged.
                expect -= v.BindCost(ring);
                Assert.True(v.Bind(h.Id, ring).Ok);
                Assert.Equal(0, v.Count(ring));
            }
            Assert.Equal(expect, v.State.Gold);
            // The third ring, at level 3, costs more to bind than the first, at level 1.
            Assert.True(v.BindCost(rings[2]) > v.BindCost(rings[0]));
            Assert.False(v.CanBind(h, rings[3]).Ok);
            Assert.False(v.Bind(h.Id, rings[3]).Ok);
            Assert.Equal(1, v.Count(rings[3]));

            // Breaking destroys the ring: it leaves the hero and the gear records and does not go
            // back to storage.
            Assert.True(v.BreakBound(h.Id, rings[0]).Ok);
            Assert.DoesNotContain(rings[0], h.Bound);
            Assert.False(v.State.Gear.ContainsKey(rings[0]));
            // The freed slot still needs gold, so with none the bind fails until gold is restored.
            v.State.Gold = 0;
            Assert.False(v.Bind(h.Id, rings[3]).Ok);
            v.State.Gold = 1000;
            Assert.True(v.Bind(h.Id, rings[3]).Ok);
        }

        [Fact]
        public void WoundedTakeBedsHealByTheClockAndWaitWhenFull()
        {
            var v = TestData.NewVillage();
            // One hero more than there are beds leaves exactly one waiting. This needs at least
            // Beds + 1 heroes in a new village.
            var heroes = v.State.Heroes.Take(v.Beds + 1).ToList();
            Hurt(heroes.ToArray());
            // One second in, the wounded are bedded in hero order, so HealedAt counts from Start +
            // 1.
            v.SyncTime(TestData.Start + 1);
            Assert.Equal(heroes.Take(v.Beds).Select(h => h.Id), v.Sleepers.Select(h => h.Id));
            Assert.Equal(0, v.FreeBeds);
            Assert.Equal(heroes.Last(), Assert.Single(v.WaitingWounded));
            Assert.All(v.Sleepers, h => Assert.Equal(TestData.Start + 1 + Heal, h.HealedAt));

            // Start + Heal + 5 is past the first heal at Start + 1 + Heal. The waiting hero is
            // bedded at that heal time, not at this sync. With Heal = 60, beds free at Start + 61
            // and the last hero heals at Start + 121.
            v.SyncTime(TestData.Start + Heal + 5);
            Assert.All(heroes.Take(v.Beds), h => Assert.True(h.Activity == HeroActivity.Idle && !h.Wounded && h.HealedAt == 0));
            Assert.Equal(heroes.Last(), Assert.Single(v.Sleepers));
            Assert.Equal(TestData.Start + 1 + 2 * Heal, heroes.Last().HealedAt);
            Assert.Empty(v.WaitingWounded);
        }

        [Fact]
        public void PotionsHealAtOnceOrAreRefused()
        {
            var v = TestData.NewVillage();
            var h = v.State.Heroes[0];
            Assert.False(v.UsePotion(h.Id).Ok);
            Hurt(h);
            v.SyncTime(TestData.Start + 1);
            // One potion short of a heal is refused, and the hero stays in the infirmary.
            v.State.Inventory[Potion] = v.PotionsPerHeal - 1;
            Assert.False(v.UsePotion(h.Id).Ok);
            Assert.Equal(HeroActivity.Infirmary, h.Activity);

            // One potion spare, so exactly one is left after the heal and the bed is freed.
            v.State.Inventory[Potion] = v.PotionsPerHeal + 1;
            Assert.True(v.UsePotion(h.Id).Ok);
            Assert.Equal(1, v.Potions);
            Assert.True(h.Activity == HeroActivity.Idle && !h.Wounded);
            Assert.Equal(v.Beds, v.FreeBeds);
        }

        [Fact]
        public void VisitorsMoveOnAndNewOnesArriveByTheClock()
        {
            var v = TestData.NewVillage();
            var events = new List<VillageEvent>();
            v.EventRaised += events.Add;
            var first = v.VisitorInSlot(0).Hero;
            Assert.Equal(Stay, v.VisitorSlotSecondsLeft(0));
            Assert.Null(v.VisitorInSlot(v.VisitorSlotsMax - 1));
            // The last slot starts empty and opens later.
            Assert.True(v.VisitorSlotOpensAt(v.VisitorSlotsMax - 1) > 1);

            v.SyncTime(TestData.Start + Stay - 1);
            Assert.Same(first, v.VisitorInSlot(0).Hero);
            // The visitor leaves at exactly Stay seconds. A leaving raises no Visitor event; only
            // an arrival does.
            v.SyncTime(TestData.Start + Stay);
            Assert.Null(v.VisitorInSlot(0));
            Assert.Equal(Arrive, v.VisitorSlotSecondsLeft(0));
            Assert.DoesNotContain(events, e => e.Kind == VillageEventKind.Visitor);

            // One second past the next arrival, the newcomer shows Stay - 1. The stay counts from
            // Start + Stay + Arrive, not from this sync.
            v.SyncTime(TestData.Start + Stay + Arrive + 1);
            var next = v.VisitorInSlot(0).Hero;
            Assert.NotEqual(first.Id, next.Id);
            Assert.Equal(Stay - 1, v.VisitorSlotSecondsLeft(0));
            Assert.Contains(events, e => e.Kind == VillageEventKind.Visitor && e.Text.Contains(next.Name));
        }

        [Fact]
        public void RecruitsWhenThereIsGoldAndRoom()
        {
            var v = TestData.NewVillage();
            var hero = v.VisitorInSlot(0).Hero;
            int cost = v.RecruitCost(hero);
            v.State.Gold = cost - 1;
            Assert.Equal("Not enough gold.", v.CanRecruit(hero.Id).Error);
            v.State.Gold = cost;
            while (v.State.Heroes.Count < v.PopulationCap) v.State.Heroes.Add(new Hero { Id = 1000 + v.State.Heroes.Count });
            Assert.Equal($"The village is full ({v.PopulationCap}/{v.PopulationCap}). Upgrade the Castle to hire.", v.Recruit(hero.Id).Error);

            v.State.Heroes.RemoveAt(v.State.Heroes.Count - 1);
            Assert.True(v.Recruit(hero.Id).Ok);
            Assert.Equal(0, v.State.Gold);
            Assert.Same(hero, v.FindHero(hero.Id));
            Assert.Null(v.VisitorInSlot(0));
            // Once the visitor is hired, the slot is empty and a second hire fails.
            Assert.False(v.Recruit(hero.Id).Ok);
        }
    }
}
