/*
 * Runs the village economy: building upgrades, assigning workers to shops, the periodic shop tick,
 * taxes, food and selling from the storehouse. ShopTick makes two passes over every building and
 * profession pair that has workers. First, producers add their item, so makers can spend this
 * tick's yield. Then makers turn inputs into goods or gear, capped by stock and storehouse room.
 * Fractional output is kept in State.ShopCarry between ticks, and stalls are tracked in
 * State.ShopStalls, so each warning is raised only when a shop starts stalling. The sell-all
 * family builds an id list with Stored and Sweep, and SellAll empties it and applies Power.Gold
 * once to the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    public sealed partial class VillageState
    {
        /// <summary>Shop output not yet whole, by building and profession; added to the next tick.</summary>
        public Dictionary<string, double> ShopCarry { get; set; } = new Dictionary<string, double>();
        /// <summary>Shops stalled at the last tick, to the reason (warned once when they start).</summary>
        public Dictionary<string, string> ShopStalls { get; set; } = new Dictionary<string, string>();
        /// <summary>The last tick's rations ran short.</summary>
        public bool Hungry { get; set; }
    }

    /// <summary>Buildings and their upgrades, work in the shops, the shop tick, taxes and the storehouse.</summary>
    public sealed partial class Village
    {
        /// <summary>
        /// The Town Hall level sets CraftBand; the Castle's "populationCap" effect limits hiring.
        /// </summary>
        private const string TownHallId = "building.town_hall", CastleId = "building.castle";

        // ---------------- buildings ----------------

        public BuildingLevel NextLevel(string buildingId) =>
            buildingId != null && Data.Buildings.TryGetValue(buildingId, out var b) ? b.At(Level(buildingId) + 1) : null;

        public Result CanUpgrade(string buildingId)
        {
            // Checks run in order: building exists, next level exists, required buildings,
            // reputation, gold, then each item stack; the first failure is reported.
            if (buildingId == null || !Data.Buildings.ContainsKey(buildingId)) return Result.Fail("No such building.");
            var next = NextLevel(buildingId);
            if (next == null) return Result.Fail("Fully upgraded");
            // A level with no requirements or no cost is treated as empty, so it passes those
            // checks.
            foreach (var need in next.Requires ?? new List<Requirement>())
                if (Level(need.Building) < need.Level)
                    return Result.Fail($"Needs {Data.Buildings[need.Building].Name} level {need.Level}");
            var cost = next.Cost ?? new Cost();
            if (State.Reputation < cost.Reputation)
                return Result.Fail($"Needs {cost.Reputation} reputation (have {State.Reputation})");
            if (State.Gold < cost.Gold) return Result.Fail($"Needs {cost.Gold} gold (have {State.Gold})");
            foreach (var stack in UpgradeItemCost(buildingId))
                if (Count(stack.Item) < stack.Quantity)
                    return Result.Fail($"Needs {stack.Quantity} {Item(stack.Item)?.Name ?? stack.Item} (have {Count(stack.Item)})");
            return Result.Success;
        }

        /// <summary>Pays gold and items (reputation is a threshold, not spent) and raises the level.</summary>
        public Result Upgrade(string buildingId)
        {
            var can = CanUpgrade(buildingId);
            if (!can.Ok) return can;
            var next = NextLevel(buildingId);
            // Reputation is never deducted; only gold and item stacks are spent.
            State.Gold -= next.Cost?.Gold ?? 0;
            foreach (var stack in UpgradeItemCost(buildingId)) Add(stack.Item, -stack.Quantity);
            // The level is set to the next level's own Level value rather than incremented.
            State.Buildings[buildingId] = next.Level;
            Raise(VillageEventKind.Upgrade, $"{Data.Buildings[buildingId].Name} reached level {next.Level}.");
            return Result.Success;
        }

        public IEnumerable<ItemStack> UpgradeItemCost(string buildingId) =>
            NextLevel(buildingId)?.Cost?.Items ?? new List<ItemStack>();

        /// <summary>
        /// An example: a Town Hall at level 3 with 5 per level makes gear up to level 15.
        /// </summary>
        public int PopulationCap => Effect(CastleId, "populationCap");

        /// <summary>The highest gear level the shops make.</summary>
        public int CraftBand => Level(TownHallId) * Data.Rules.Village.CraftBandPerLevel;

        // ---------------- work ----------------

        public List<Hero> Workers(string buildingId, string professionId = null) =>
            State.Heroes.Where(h => h.Activity == HeroActivity.Working && h.Building == buildingId
                && (professionId == null || h.Profession == professionId)).ToList();

        public int WorkerSlots(string buildingId, string professionId) =>
            buildingId != null && Data.Buildings.TryGetValue(buildingId, out var b) ? WorkerSlotsAt(b, Level(buildingId), professionId) : 0;

        /// <summary>
        /// Each allowed profession gets the full "workers" count for itself: a level with workers =
        /// 2 and two professions holds two of each, since CanAssign counts only the hero's
        /// profession; a profession not allowed, or a missing level, gets 0.
        /// </summary>
        public int WorkerSlotsAt(BuildingDef building, int level, string professionId) =>
            building.AllProfessions.Contains(professionId) ? building.At(level)?.Effect("workers") ?? 0 : 0;

        public Result CanAssign(int heroId, string buildingId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("That hero is gone.");
            if (buildingId == null || !Data.Buildings.TryGetValue(buildingId, out var b)) return Result.Fail("No such building.");
            if (Level(buildingId) <= 0) return Result.Fail($"The {b.Name} is not built.");
            // The message lists every profession the building accepts, joined with "or".
            if (!b.AllProfessions.Contains(hero.Profession))
                return Result.Fail("Needs a " + string.Join(" or ", b.AllProfessions.Select(p => Data.Professions[p].Name)) + ".");
            if (hero.Activity == HeroActivity.Adventuring) return Result.Fail("Away on an expedition.");
            if (hero.Activity == HeroActivity.Infirmary || hero.Wounded) return Result.Fail("Wounded: needs healing first.");
            // A hero working in another building passes and is moved by Assign; only the same
            // building is refused.
            if (hero.Activity == HeroActivity.Working && hero.Building == buildingId) return Result.Fail("Already works here.");
            // Slots are compared within the hero's profession, matching WorkerSlotsAt.
            if (Workers(buildingId, hero.Profession).Count >= WorkerSlots(buildingId, hero.Profession))
                return Result.Fail("No free place. Upgrade for more.");
            return Result.Success;
        }

        /// <summary>Puts the hero to work here; a worker elsewhere moves.</summary>
        public Result Assign(int heroId, string buildingId)
        {
            var can = CanAssign(heroId, buildingId);
            if (!can.Ok) return can;
            var hero = FindHero(heroId);
            hero.Activity = HeroActivity.Working;
            hero.Building = buildingId;
            return Result.Success;
        }

        public Result Unassign(int heroId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("That hero is gone.");
            if (hero.Activity != HeroActivity.Working) return Result.Fail($"{hero.Name} is not working.");
            hero.Activity = HeroActivity.Idle;
            hero.Building = null;
            return Result.Success;
        }

        public double PerShift(Hero hero) => Power.ProductionRate(Data, State, hero);

        /// <summary>The item levels a crafter makes: the craft band's top, and as far below as the band is wide.</summary>
        public (int Lo, int Hi) CraftLevels(Hero hero)
        {
            int hi = CraftBand;
            // With a band of 15 and a width of 4 this gives (11, 15); with a band of 2 it gives
            // (1, 2), since the low end is at least 1.
            return (Math.Max(1, hi - Data.Rules.Village.CraftBandWidth), hi);
        }

        /// <summary>Null while the shop runs; else why its makers pause. The gathering side never stalls.</summary>
        public string ShopStallReason(string buildingId, bool gather = false) =>
            gather ? null : Makers(buildingId).Select(p => StallReason(p.Production)).FirstOrDefault(r => r != null);

        public float ShopTickProgress() =>
            Math.Clamp((float)(State.Now - State.LastShopTick) / TickSeconds, 0f, 1f);

        public long ShopTickSecondsLeft() => Math.Max(0, State.LastShopTick + TickSeconds - State.Now);

        /// <summary>The input the building's makers use up in a tick.</summary>
        public int CraftInputPerTick(string buildingId) =>
            Makers(buildingId).Where(p => p.Production.Input != null)
                .Sum(p => Batch(Workers(buildingId, p.Id)) * p.Production.InputPer);

        public int ExpectedTownEatThisTick() =>
            Data.Rules.Food == null ? 0 : (int)Math.Ceiling(State.Heroes.Count * Data.Rules.Food.PerHero);

        public float TaxProgress()
        {
            int every = Math.Max(1, Data.Rules.Village.TaxEveryTicks);
            // An example: taxes every 4 ticks, 6 ticks done and half a tick gone gives (6 % 4 +
            // 0.5) / 4 = 0.625.
            return Math.Clamp((State.ShopTicks % every + ShopTickProgress()) / every, 0f, 1f);
        }

        public int TaxPerCollection() => Power.Gold(Data, State, State.Heroes.Count * Data.Rules.Village.TaxPerHero);

        private int TickSeconds => Math.Max(1, Data.Rules.Village.ShopTickSeconds);

        private int Batch(List<Hero> workers) => (int)Math.Round(workers.Sum(PerShift), MidpointRounding.AwayFromZero);

        /// <summary>The building's professions that turn an input into pieces, with someone at work.</summary>
        private IEnumerable<ProfessionDef> Makers(string buildingId) =>
            buildingId != null && Data.Buildings.TryGetValue(buildingId, out var b)
                ? b.AllProfessions.Select(id => Data.Professions[id])
                    .Where(p => p.Category == ProfessionCategory.Working && Workers(buildingId, p.Id).Count > 0)
                : Enumerable.Empty<ProfessionDef>();

        private static bool MakesGear(ProductionDef p) => p.ItemTypes != null && p.ItemTypes.Count > 0;

        private string StallReason(ProductionDef p)
        {
            // A full storehouse stalls gear makers before the input is checked; makers of goods
            // ignore it.
            if (MakesGear(p) && StorageFull) return "Storehouse full: sell gear or upgrade it.";
            int have = Count(p.Input);
            // For example, an InputPer of 2 with 1 in stock stalls with "Need 2 … per piece (have
            // 1)".
            if (p.Input != null && have < p.InputPer)
                return $"Need {p.InputPer} {Item(p.Input)?.Name ?? p.Input} per piece (have {have}).";
            return null;
        }

        /// <summary>Whole pieces from the workers' output plus what was left over; the fraction is kept.</summary>
        private int Output(string key, List<Hero> workers)
        {
            double total = State.ShopCarry.GetValueOrDefault(key) + workers.Sum(PerShift);
            // The 1e-9 lets a sum that lands just under a whole number, such as 2.9999999999,
            // count as 3; Max keeps the carry from going slightly negative in that case.
            int whole = (int)Math.Floor(total + 1e-9);
            // An example: a carry of 0.4 plus a rate of 1.7 gives 2.1, so 2 pieces are made and
            // 0.1 is kept.
            State.ShopCarry[key] = Math.Max(0, total - whole);
            return whole;
        }

        partial void ShopTick()
        {
            var made = new Dictionary<string, int>();
            void Note(string name, int n) => made[name] = made.GetValueOrDefault(name) + n;
            // One entry for each building and profession pair with workers, with its workers
            // looked up once and used by both passes.
            var shops = Data.BuildingList.SelectMany(b => b.AllProfessions.Select(p => (b, p: Data.Professions[p])))
                .Select(x => (x.b, x.p, workers: Workers(x.b.Id, x.p.Id))).Where(x => x.workers.Count > 0).ToList();

            // Everything that yields an item first, so makers can use this tick's yield.
            foreach (var (b, p, workers) in shops.Where(x => x.p.Production.Item != null))
            {
                // The carry key is per building and profession, so the same profession in two
                // buildings keeps separate fractions.
                int n = Output(b.Id + "|" + p.Id, workers);
                Add(p.Production.Item, n);
                if (n > 0) Note(Item(p.Production.Item)?.Name ?? p.Production.Item, n);
            }

            var stalls = new Dictionary<string, string>();
            foreach (var (b, p, workers) in shops.Where(x => x.p.Category == ProfessionCategory.Working))
            {
                var prod = p.Production;
                // The "|craft" key keeps the maker's fraction apart from any yield fraction of the
                // same pair; the carry is updated even if the shop then stalls, while the whole
                // pieces of a stalled tick are dropped.
                int want = Output(b.Id + "|" + p.Id + "|craft", workers);
                string reason = StallReason(prod);
                if (reason != null)
                {
                    // Stalls are keyed by building, so when two makers in one building stall, the
                    // later reason is kept.
                    stalls[b.Id] = reason;
                    // The warning is raised only when the building was not stalled on the last
                    // tick; the map is replaced at the end of the pass.
                    if (!State.ShopStalls.ContainsKey(b.Id)) Raise(VillageEventKind.Warning, $"{b.Name} stalled: {reason}");
                    continue;
                }
                int pieces = want;
                // Capped by whole batches of input: wanting 5 with 7 in stock and an InputPer of 3
                // makes 2.
                if (prod.Input != null) pieces = Math.Min(pieces, Count(prod.Input) / Math.Max(1, prod.InputPer));
                // Gear is also capped by free storehouse places, and because the stall check
                // passed, this is above zero.
                if (MakesGear(prod)) pieces = Math.Min(pieces, StoreCapacity - GearStored);
                for (int i = 0; i < pieces; i++)
                {
                    if (prod.Input != null) Add(prod.Input, -prod.InputPer);
                    if (MakesGear(prod))
                    {
                        // The level range comes from the first worker; CraftLevels reads only the
                        // craft band, so every worker gives the same range.
                        var (lo, hi) = CraftLevels(workers[0]);
                        string type = Pick(prod.ItemTypes);
                        MakeGear(type, lo + Roll(hi - lo + 1));
                        Note(Data.ItemTypes[type].Name, 1);
                    }
                    else if (prod.Items?.Count > 0)
                    {
                        string item = Pick(prod.Items);
                        Add(item, 1);
                        Note(Item(item)?.Name ?? item, 1);
                    }
                }
            }
            // The last tick's stalls are replaced wholesale, so a building that recovers can warn
            // again the next time it stalls.
            State.ShopStalls = stalls;

            var parts = made.Select(kv => $"+{kv.Value} {kv.Key}").ToList();
            string food = Data.Rules.Food?.Item;
            int eat = ExpectedTownEatThisTick();
            if (food != null && eat > 0)
            {
                // The village eats what is stored, up to the need; the hungry warning fires only
                // on the tick the shortage starts, and State.Hungry clears once a tick is fully
                // fed.
                int ate = Math.Min(eat, Count(food));
                Add(food, -ate);
                parts.Add($"ate {ate} {Item(food)?.Name ?? food}");
                bool hungry = ate < eat;
                if (hungry && !State.Hungry) Raise(VillageEventKind.Warning, "The rations ran out: the village goes hungry.");
                State.Hungry = hungry;
            }

            int tax = 0;
            // Taxes fall on ticks where the counter is a multiple of TaxEveryTicks (at least 1);
            // the gold also rides on the news event.
            if (State.ShopTicks % Math.Max(1, Data.Rules.Village.TaxEveryTicks) == 0)
            {
                tax = TaxPerCollection();
                State.Gold += tax;
                parts.Add($"taxes +{tax} gold");
            }
            string text = parts.Count == 0 ? "The shops are quiet." : "Shops: " + string.Join(", ", parts) + ".";
            Raise(new VillageEvent { Kind = VillageEventKind.News, Text = text, Gold = tax });
        }

        // ---------------- the storehouse ----------------

        public GearShelf ShelfOf(string itemId) => Shelf(TypeOf(itemId));

        /// <summary>The tier a piece is sold by ("Sell all III"); 0 for what is not gear.</summary>
        public int GearTier(string itemId) => IsGear(itemId) ? Item(itemId)?.Tier ?? 0 : 0;

        /// <summary>Gold for the quantity, with the prestige bonus.</summary>
        public int SellPrice(string itemId, int quantity = 1) => Power.Gold(Data, State, RawPrice(itemId, quantity));

        /// <summary>Gear one piece at a time, goods in any quantity.</summary>
        public Result Sell(string itemId, int quantity)
        {
            var item = Item(itemId);
            // The checks run in order: unknown item or non-positive quantity, then stock, then the
            // rule that gear sells singly.
            if (item == null || quantity <= 0) return Result.Fail("Nothing to sell.");
            if (Count(itemId) < quantity) return Result.Fail($"Not enough {item.Name} to sell.");
            if (IsGear(itemId) && quantity != 1) return Result.Fail("Gear sells one at a time.");
            return SellAll(new List<string> { itemId }, quantity);
        }

        /// <summary>
        /// Counts distinct stored ids with a positive count, not the quantities they hold.
        /// </summary>
        public int CountOfType(string itemTypeId) => Stored(null).Count(id => TypeOf(id)?.Id == itemTypeId);

        public int SellAllPriceOfType(string itemTypeId) => PriceOf(SweepOfType(itemTypeId));

        public Result SellAllOfType(string itemTypeId) => SellAll(SweepOfType(itemTypeId));

        /// <summary>Worthless rarities count 0: they stay off the sell-all list, and every sell-all sweeps them up.</summary>
        public int CountOfRarity(string rarityId, GearShelf shelf) =>
            Worthless(rarityId) ? 0 : Stored(shelf).Count(id => Item(id)?.Rarity == rarityId);

        public int SellAllPriceOfRarity(string rarityId, GearShelf shelf) => PriceOf(Sweep(shelf, id => Item(id)?.Rarity == rarityId));

        public Result SellAllOfRarity(string rarityId, GearShelf shelf) => SellAll(Sweep(shelf, id => Item(id)?.Rarity == rarityId));

        public int SellAllPriceOfTier(int tier, GearShelf shelf) => PriceOf(Sweep(shelf, id => GearTier(id) == tier));

        public Result SellAllOfTier(int tier, GearShelf shelf) => SellAll(Sweep(shelf, id => GearTier(id) == tier));

        /// <summary>
        /// Unknown items are priced at 0.
        /// </summary>
        private int RawPrice(string itemId, int quantity) => (Item(itemId)?.Price ?? 0) * quantity;

        private bool Worthless(string rarityId) =>
            rarityId != null && Data.Rarities.TryGetValue(rarityId, out var r) && r.Worthless;

        /// <summary>Gear on the shelves (of one shelf, or all).</summary>
        private List<string> Stored(GearShelf? shelf) =>
            State.Inventory.Where(kv => kv.Value > 0 && IsGear(kv.Key) && (shelf == null || ShelfOf(kv.Key) == shelf))
                .Select(kv => kv.Key).ToList();

        /// <summary>The shelf's pieces that match, and its worthless ones.</summary>
        private List<string> Sweep(GearShelf shelf, Func<string, bool> match) =>
            Stored(shelf).Where(id => match(id) || Worthless(Item(id)?.Rarity)).ToList();

        private List<string> SweepOfType(string itemTypeId) =>
            Data.ItemTypes.TryGetValue(itemTypeId ?? "", out var t)
                ? Sweep(Shelf(t), id => TypeOf(id)?.Id == itemTypeId) : new List<string>();

        private static GearShelf Shelf(ItemTypeDef t) =>
            t?.Category == "tool" ? GearShelf.Tools : t?.IsJewelry == true ? GearShelf.Jewelry : GearShelf.Weapons;

        /// <summary>
        /// The prestige bonus is applied once to the summed raw price, the same way SellAll pays
        /// out, so the quoted price matches the gold received.
        /// </summary>
        private int PriceOf(List<string> ids) => Power.Gold(Data, State, ids.Sum(id => RawPrice(id, Count(id))));

        /// <summary>Sells the ids (all of each, or the quantity), for gold with the prestige bonus; sold gear is gone.</summary>
        private Result SellAll(List<string> ids, int quantity = 0)
        {
            if (ids.Count == 0) return Result.Fail("Nothing to sell.");
            int raw = 0;
            foreach (string id in ids)
            {
                // A quantity of 0 sells each id's whole stock; Sell passes its own quantity for a
                // single id.
                int n = quantity > 0 ? quantity : Count(id);
                raw += RawPrice(id, n);
                Add(id, -n);
                // Once a gear id's stock reaches 0, its record in State.Gear is dropped as well.
                if (IsGear(id) && Count(id) == 0) State.Gear.Remove(id);
            }
            State.Gold += Power.Gold(Data, State, raw);
            return Result.Success;
        }
    }
}
