/*
 * Hero-side village rules: who may leave, changing weapons and tools, binding jewelry, the
 * Infirmary's beds and potions, and the Inn's visiting travelers. Gear moves between
 * State.Inventory and a hero through Swap, PutBack and Add, so a held piece is never also counted
 * in storage. Wound, UsePotion and SyncInfirmary all end in FillBeds, which gives free beds to
 * idle wounded heroes. SyncVisitors and Recruit share State.VisitorTimers, one countdown per Inn
 * place, and the countdown means "stay" while a traveler sits there and "arrive" while the place
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    public sealed partial class VillageState
    {
        /// <summary>Inn place to the second its countdown ends: the occupant moves on, or a traveler arrives.</summary>
        public Dictionary<int, long> VisitorTimers { get; set; } = new Dictionary<int, long>();
    }

    public sealed partial class Village
    {
        /// <summary>
        /// The Infirmary constant names the building whose level and "innBeds" effect give beds and
        /// cheaper healing; the Inn constant names the building whose "visitorSlots" effect opens
        /// visitor places.
        /// </summary>
        private const string Infirmary = "building.inn", Inn = "building.visitors_hall";

        // ---------------- heroes ----------------

        public bool CanDepart(Hero hero) => hero.Activity == HeroActivity.Idle && !hero.Wounded;

        /// <summary>
        /// Only heroes who are idle and not wounded; working, resting or adventuring heroes are
        /// left out.
        /// </summary>
        public IEnumerable<Hero> IdleHeroes() => State.Heroes.Where(CanDepart);

        /// <summary>
        /// Gear and binding checks start here: a missing hero or one on an expedition fails, while
        /// working, wounded or bedded heroes still pass.
        /// </summary>
        private static Result Away(Hero hero) =>
            hero == null ? Result.Fail("That hero is gone.")
            : hero.Activity == HeroActivity.Adventuring ? Result.Fail($"{hero.Name} is on an expedition.") : Result.Success;

        // ---------------- gear ----------------

        public Result CanEquipWeapon(Hero hero, string itemId)
        {
            var r = Away(hero);
            if (!r.Ok) return r;
            var type = TypeOf(itemId);
            // A null type means the id is not a known item; tools and jewelry are turned away
            // before the class check.
            if (type == null || type.Category == "tool" || type.IsJewelry) return Result.Fail("That is not a weapon.");
            var cls = Data.Classes.TryGetValue(hero.Class ?? "", out var c) ? c : null;
            // A hero with no class or an unknown one gets a null class, which never matches, so
            // the message reads "Not a hero's weapon: forge a fitting one."
            if (cls?.WeaponType != type.Id)
                return Result.Fail($"Not {A(cls?.Name ?? "hero")}'s weapon: forge {A(TypeName(cls?.WeaponType))}.");
            // Storage is checked last, so a piece that does not fit reports the fit problem even
            // when none is stored.
            return Count(itemId) > 0 ? Result.Success : Result.Fail("That is not in storage.");
        }

        public Result CanEquipTool(Hero hero, string itemId)
        {
            var r = Away(hero);
            if (!r.Ok) return r;
            var type = TypeOf(itemId);
            if (type?.Category != "tool") return Result.Fail("That is not a tool.");
            // The fix-it hint names the first tool type in data for the hero's profession, or says
            // no tool helps when none exists.
            if (type.Profession != hero.Profession)
            {
                string prof = Data.Professions.TryGetValue(hero.Profession ?? "", out var p) ? p.Name : "hero";
                var fits = Data.ItemTypes.Values.FirstOrDefault(t => t.Category == "tool" && t.Profession == hero.Profession);
                return Result.Fail(fits == null ? $"No tool helps {A(prof)}." : $"Not {A(prof)}'s tool: craft {A(TypeName(fits.Id))}.");
            }
            return Count(itemId) > 0 ? Result.Success : Result.Fail("That is not in storage.");
        }

        private string TypeName(string typeId) =>
            Data.ItemTypes.TryGetValue(typeId ?? "", out var t) ? t.Name.ToLowerInvariant() : "fitting one";

        /// <summary>
        /// Adds "an" before a word that starts with a vowel letter, either case, e.g. "axe" gives
        /// "an axe" and "sword" gives "a sword".
        /// </summary>
        private static string A(string word) => ("AEIOUaeiou".IndexOf(word[0]) >= 0 ? "an " : "a ") + word;

        public Result EquipWeapon(int heroId, string itemId)
        {
            var hero = FindHero(heroId);
            var r = CanEquipWeapon(hero, itemId);
            // The hero is dereferenced only after the check passes, because that check fails a
            // null hero first.
            if (r.Ok) hero.Weapon = Swap(hero.Weapon, itemId);
            return r;
        }

        public Result EquipTool(int heroId, string itemId)
        {
            var hero = FindHero(heroId);
            var r = CanEquipTool(hero, itemId);
            if (r.Ok) hero.Tool = Swap(hero.Tool, itemId);
            return r;
        }

        /// <summary>The new piece leaves the shelf; the one held goes back.</summary>
        private string Swap(string held, string itemId)
        {
            // One piece leaves and at most one returns, so the stored piece count never rises; no
            // storehouse-full check is made here.
            Add(itemId, -1);
            if (!string.IsNullOrEmpty(held)) Add(held, 1);
            return itemId;
        }

        public Result UnequipWeapon(int heroId)
        {
            var hero = FindHero(heroId);
            // The null-conditional lets a missing hero reach PutBack, which fails it through Away
            // before the hero is touched.
            var r = PutBack(hero, hero?.Weapon);
            if (r.Ok) hero.Weapon = null;
            return r;
        }

        public Result UnequipTool(int heroId)
        {
            var hero = FindHero(heroId);
            var r = PutBack(hero, hero?.Tool);
            if (r.Ok) hero.Tool = null;
            return r;
        }

        private Result PutBack(Hero hero, string held)
        {
            var r = Away(hero);
            if (!r.Ok) return r;
            if (string.IsNullOrEmpty(held)) return Result.Fail("Nothing to take off.");
            // The check comes before Add, so a full storehouse leaves the piece on the hero.
            if (StorageFull) return Result.Fail("The storehouse is full.");
            Add(held, 1);
            return Result.Success;
        }

        /// <summary>Heroes at home and in the Infirmary take the best weapons, workers the best tools.</summary>
        public Result EquipBestAll()
        {
            bool changed = false;
            // The strongest heroes pick first: each Swap takes a piece off the shelf, so heroes
            // later in the order choose from what is left.
            foreach (var hero in State.Heroes.OrderByDescending(h => h.PowerMult))
            {
                // Workers get tools scored by work bonus; heroes who are idle or in the Infirmary
                // get weapons scored by combat power; adventurers are skipped.
                if (hero.Activity == HeroActivity.Working)
                {
                    string best = Best(hero.Tool, id => CanEquipTool(hero, id).Ok, id => Power.ToolWorkBonus(Data, State, id));
                    if (best != null) { hero.Tool = Swap(hero.Tool, best); changed = true; }
                }
                else if (hero.Activity != HeroActivity.Adventuring)
                {
                    string best = Best(hero.Weapon, id => CanEquipWeapon(hero, id).Ok, id => Power.ItemCombatPower(Data, State, id));
                    if (best != null) { hero.Weapon = Swap(hero.Weapon, best); changed = true; }
                }
            }
            return changed ? Result.Success : Result.Fail("Everyone already has the best gear in storage.");
        }

        /// <summary>The strongest fitting piece in storage if it beats the one held, else null.</summary>
        private string Best(string held, Func<string, bool> fits, Func<string, double> score)
        {
            // fits wraps the CanEquip checks, which also require a positive stored count, so
            // inventory keys with zero count drop out.
            string best = State.Inventory.Keys.Where(id => IsGear(id) && fits(id)).OrderByDescending(score).FirstOrDefault();
            // The candidate must score strictly higher than the held piece, and an empty hand
            // scores 0: with a held piece of 12 and a best of 12 nothing changes, and a best of 0
            // is never equipped.
            return best != null && score(best) > (string.IsNullOrEmpty(held) ? 0 : score(held)) ? best : null;
        }

        // ---------------- binding ----------------

        public int BindCost(string itemId)
        {
            var rules = Data.Rules.Village;
            // With a base of 50, 10 per level and an item level of 3, the cost is 50 + 10×3 = 80;
            // an unknown item counts as level 0.
            return rules.BindCost + rules.BindCostPerLevel * (Item(itemId)?.ItemLevel ?? 0);
        }

        public Result CanBind(Hero hero, string itemId)
        {
            var r = Away(hero);
            if (!r.Ok) return r;
            if (!IsJewelry(itemId)) return Result.Fail("Only rings and amulets can be bound.");
            if (Count(itemId) <= 0) return Result.Fail("That is not in storage.");
            int max = Data.Rules.Village.MaxBound;
            // MaxBound caps how many pieces each hero may hold bound; reaching the cap fails
            // before gold is checked.
            if (hero.Bound.Count >= max) return Result.Fail($"{hero.Name} has {max} bound pieces already.");
            return State.Gold < BindCost(itemId) ? Result.Fail("Not enough gold.") : Result.Success;
        }

        public Result Bind(int heroId, string itemId)
        {
            var hero = FindHero(heroId);
            var r = CanBind(hero, itemId);
            if (!r.Ok) return r;
            State.Gold -= BindCost(itemId);
            // The piece leaves storage and goes to hero.Bound, so it no longer counts as stored
            // gear.
            Add(itemId, -1);
            hero.Bound.Add(itemId);
            return r;
        }

        public Result BreakBound(int heroId, string itemId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("That hero is gone.");
            if (!hero.Bound.Remove(itemId)) return Result.Fail($"That is not bound to {hero.Name}.");
            // The piece is also dropped from State.Gear instead of going back to storage, so
            // breaking a bond destroys it; this path does not go through Away.
            State.Gear.Remove(itemId);
            return Result.Success;
        }

        // ---------------- the infirmary ----------------

        public List<Hero> Sleepers =>
            State.Heroes.Where(h => h.Activity == HeroActivity.Infirmary).OrderBy(h => h.HealedAt).ToList();

        public List<Hero> WaitingWounded =>
            State.Heroes.Where(h => h.Activity == HeroActivity.Idle && h.Wounded).ToList();

        public int Beds => Effect(Infirmary, "innBeds");

        /// <summary>
        /// Clamped so that a bed count below the number of sleepers gives 0, not a negative number.
        /// </summary>
        public int FreeBeds => Math.Max(0, Beds - Sleepers.Count);

        public int Potions => Count(Data.Rules.Expedition.Potion.Item);

        /// <summary>
        /// Each Infirmary level above 1 saves one potion, with a floor of 1: a PerHeal of 3 costs 3
        /// at levels 0–1, 2 at level 2 and 1 from level 3.
        /// </summary>
        public int PotionsPerHeal => Math.Max(1, Data.Rules.Expedition.Potion.PerHeal - Math.Max(0, Level(Infirmary) - 1));

        public Result UsePotion(int heroId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("That hero is gone.");
            if (!hero.Wounded) return Result.Fail($"{hero.Name} is not wounded.");
            int need = PotionsPerHeal;
            if (Potions < need) return Result.Fail($"Takes {need} healing potions; you have {Potions}.");
            Add(Data.Rules.Expedition.Potion.Item, -need);
            // Heal works for a hero who is in a bed or waiting; a freed bed goes to the next
            // wounded hero straight away.
            Heal(hero);
            FillBeds(State.Now);
            return Result.Success;
        }

        partial void Wound(Hero hero)
        {
            hero.Wounded = true;
            // The hero stops any work and goes Idle and wounded, which is exactly what
            // WaitingWounded looks for, so FillBeds may bed them at once.
            hero.Activity = HeroActivity.Idle;
            hero.Building = null;
            FillBeds(State.Now);
        }

        /// <summary>The healed leave their beds in the order they heal; the waiting take the beds as they free.</summary>
        partial void SyncInfirmary()
        {
            // Waiting heroes take any beds already free at Now before the catch-up below.
            FillBeds(State.Now);
            Hero next;
            // Each pass heals the earliest sleeper that is due, so a long absence is replayed in
            // heal order.
            while ((next = Sleepers.FirstOrDefault()) != null && next.HealedAt <= State.Now)
            {
                long at = next.HealedAt;
                Heal(next);
                Raise(VillageEventKind.News, $"{next.Name} is healed and leaves the Infirmary.");
                // The freed bed is filled at the heal time, not at Now: with 60 heal seconds, a
                // bed freed at t=100 while Now is 250 gives the next hero HealedAt 160, and that
                // hero also heals in this loop.
                FillBeds(at);
            }
        }

        private void Heal(Hero hero)
        {
            // Only a bedded hero's activity changes; a hero healed by potion while waiting is
            // already Idle.
            if (hero.Activity == HeroActivity.Infirmary) hero.Activity = HeroActivity.Idle;
            hero.Wounded = false;
            hero.HealedAt = 0;
        }

        private void FillBeds(long at)
        {
            // Both WaitingWounded and FreeBeds are evaluated once before the loop, so changing
            // activities inside it cannot shift the selection; heroes are taken in State.Heroes
            // order.
            foreach (var hero in WaitingWounded.Take(FreeBeds))
            {
                hero.Activity = HeroActivity.Infirmary;
                hero.HealedAt = at + Data.Rules.Expedition.HealSeconds;
            }
        }

        // ---------------- the Inn's visitors ----------------

        public int VisitorSlots => Effect(Inn, "visitorSlots");

        /// <summary>
        /// The largest "visitorSlots" of any Inn level, or 0 when the building or its levels are
        /// absent.
        /// </summary>
        public int VisitorSlotsMax =>
            Data.Buildings.TryGetValue(Inn, out var b) ? b.Levels.Select(l => l.Effect("visitorSlots")).DefaultIfEmpty(0).Max() : 0;

        public Visitor VisitorInSlot(int index) => State.Visitors.FirstOrDefault(v => v.Slot == index);

        public int VisitorSlotSecondsLeft(int index) =>
            State.VisitorTimers.TryGetValue(index, out long at) ? (int)Math.Max(0, at - State.Now) : 0;

        public int VisitorSlotOpensAt(int index) =>
            Data.Buildings.TryGetValue(Inn, out var b) ? b.Levels.FirstOrDefault(l => l.Effect("visitorSlots") > index)?.Level ?? 0 : 0;

        public int RecruitCost(Hero hero)
        {
            var rules = Data.Rules.Village;
            // Math.Round rounds halves to even here: a base of 100 and 0.5 per power with power 37
            // gives 100 + Round(18.5) = 118.
            return rules.RecruitCost + (int)Math.Round(rules.RecruitCostPerPower * Power.CombatPower(Data, State, hero));
        }

        public Result CanRecruit(int heroId)
        {
            var visitor = State.Visitors.FirstOrDefault(v => v.Hero.Id == heroId);
            if (visitor == null) return Result.Fail("That traveler has moved on.");
            if (State.Gold < RecruitCost(visitor.Hero)) return Result.Fail("Not enough gold.");
            int cap = PopulationCap;
            if (State.Heroes.Count >= cap) return Result.Fail($"The village is full ({State.Heroes.Count}/{cap}). Upgrade the Castle to hire.");
            return Result.Success;
        }

        public Result Recruit(int heroId)
        {
            var r = CanRecruit(heroId);
            if (!r.Ok) return r;
            // CanRecruit has just confirmed this visitor exists, so First cannot throw.
            var visitor = State.Visitors.First(v => v.Hero.Id == heroId);
            State.Gold -= RecruitCost(visitor.Hero);
            State.Visitors.Remove(visitor);
            // The place empties and starts an arrive countdown, which SyncVisitors later fills
            // with a new traveler.
            State.VisitorTimers[visitor.Slot] = State.Now + Data.Rules.Village.VisitorArriveSeconds;
            visitor.Hero.Activity = HeroActivity.Idle;
            State.Heroes.Add(visitor.Hero);
            return r;
        }

        /// <summary>The Inn's first visitors: a traveler in each open place.</summary>
        partial void Founded()
        {
            // Only the places open at the current Inn level get a traveler, each with a stay
            // countdown from Now.
            for (int i = 0; i < VisitorSlots; i++) Arrive(i, State.Now);
        }

        /// <summary>Every place whose countdown ended by now, earliest first: the occupant moves on and the
        /// place waits, or a new traveler takes the empty place. A newly opened place starts waiting.</summary>
        partial void SyncVisitors()
        {
            var rules = Data.Rules.Village;
            // Places that became open since the last sync get an arrive countdown from Now, so
            // they fill only after a wait.
            for (int i = 0; i < VisitorSlots; i++)
                if (!State.VisitorTimers.ContainsKey(i)) State.VisitorTimers[i] = State.Now + rules.VisitorArriveSeconds;
            while (true)
            {
                // Timers for places above the current slot count are kept but ignored; ties on
                // time go to the lower index.
                var due = State.VisitorTimers.Where(t => t.Key < VisitorSlots && t.Value <= State.Now)
                    .OrderBy(t => t.Value).ThenBy(t => t.Key).FirstOrDefault();
                // With nothing due, FirstOrDefault yields the default pair, whose value is 0, and
                // that ends the loop.
                if (due.Value == 0) return;
                var visitor = VisitorInSlot(due.Key);
                if (visitor == null)
                {
                    // The newcomer's stay counts from the due time, not from Now, so catch-up
                    // reproduces the sequence of arrivals.
                    Raise(VillageEventKind.Visitor, $"{Arrive(due.Key, due.Value).Name} arrived at the Inn.");
                    continue;
                }
                State.Visitors.Remove(visitor);
                // The next arrival is also timed from the due time, chaining stay and arrive
                // periods until one lies past Now.
                State.VisitorTimers[due.Key] = due.Value + rules.VisitorArriveSeconds;
                Raise(VillageEventKind.News, $"{visitor.Hero.Name} moved on from the Inn.");
            }
        }

        private Hero Arrive(int slot, long at)
        {
            var hero = MakeHero();
            State.Visitors.Add(new Visitor { Slot = slot, Hero = hero });
            State.VisitorTimers[slot] = at + Data.Rules.Village.VisitorStaySeconds;
            return hero;
        }
    }
}
