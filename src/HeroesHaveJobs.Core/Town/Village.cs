using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>
    /// The village and its rules. Everything it keeps is in <see cref="State"/>; every number comes from
    /// <see cref="Data"/>; every random number from the seed it was founded with. The rules live in the
    /// partial files beside this one: shops and storage, heroes, expeditions.
    /// </summary>
    public sealed partial class Village
    {
        private const int LogLength = 300;

        public GameData Data { get; }
        public VillageState State { get; }
        public event Action<VillageEvent> EventRaised;

        internal Village(GameData data, VillageState state)
        {
            Data = data;
            State = state;
        }

        public static Village NewGame(GameData data, ulong seed, long now, PrestigeState prestige, string name)
        {
            var rules = data.Rules.Village;
            var state = new VillageState
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Hearthvale" : name, Gold = rules.StartGold, Now = now, CreatedAt = now, LastShopTick = now, Rng = seed,
                Prestige = prestige ?? new PrestigeState(),
                Buildings = new Dictionary<string, int>(rules.StartBuildings),
                Inventory = new Dictionary<string, int>(rules.StartItems),
            };
            var village = new Village(data, state);
            for (int i = 0; i < rules.StartHeroes; i++) state.Heroes.Add(village.MakeHero());
            village.Founded();
            return village;
        }

        /// <summary>Advances all that happens on the wall clock, in order, from the last synced second to
        /// <paramref name="now"/>; called again with the same second it does nothing.</summary>
        public void SyncTime(long now)
        {
            int tick = Math.Max(1, Data.Rules.Village.ShopTickSeconds);
            while (State.Now < now)
            {
                long nextTick = State.LastShopTick + tick;
                State.Now = Math.Min(now, nextTick);
                SyncInfirmary();
                SyncVisitors();
                SyncExpeditions();
                if (State.Now < nextTick) continue;
                State.LastShopTick = nextTick;
                State.ShopTicks++;
                ShopTick();
            }
        }

        partial void Founded();
        partial void SyncInfirmary();
        partial void SyncVisitors();
        partial void SyncExpeditions();
        partial void ShopTick();
        /// <summary>A wounded hero home from an expedition: to an infirmary bed, or to wait for one.</summary>
        partial void Wound(Hero hero);

        internal VillageEvent Raise(VillageEvent e)
        {
            e.Time = State.Now;
            State.Log.Add(e);
            if (State.Log.Count > LogLength)
            {
                // The routine News goes first, so the log keeps what the player reads back.
                int news = State.Log.FindIndex(x => x.Kind == VillageEventKind.News);
                State.Log.RemoveAt(news < 0 ? 0 : news);
            }
            EventRaised?.Invoke(e);
            return e;
        }

        internal VillageEvent Raise(VillageEventKind kind, string text) =>
            Raise(new VillageEvent { Kind = kind, Text = text });

        // ---------------- randomness and ids ----------------

        /// <summary>A number in [0, 1) from the village's own random sequence (splitmix64).</summary>
        internal double Roll()
        {
            ulong z = State.Rng += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 11) * (1.0 / (1UL << 53));
        }

        internal int Roll(int count) => Math.Min(count - 1, (int)(Roll() * count));

        internal T Pick<T>(IList<T> list) => list.Count == 0 ? default : list[Roll(list.Count)];

        internal int NewId() => ++State.NextId;

        // ---------------- heroes ----------------

        public Hero FindHero(int heroId) => State.Heroes.FirstOrDefault(h => h.Id == heroId);

        /// <summary>A new hero rolled from the data: class, a profession some building employs, traits, power
        /// and an appearance for every palette section.</summary>
        internal Hero MakeHero()
        {
            var power = Data.Rules.Power;
            var professions = Data.BuildingList.SelectMany(b => b.AllProfessions).Distinct().ToList();
            var hero = new Hero
            {
                Id = NewId(),
                Name = Pick(Data.Rules.Village.HeroNames) ?? "Hero",
                Class = Pick(Data.Classes.Keys.ToList()),
                Profession = Pick(professions),
                PowerMult = Math.Round(power.HeroMultMin + Roll() * (power.HeroMultMax - power.HeroMultMin), 2),
            };
            var traits = Data.Traits.Keys.ToList();
            for (int n = Roll(3); n > 0 && traits.Count > 0; n--)
            {
                var trait = Pick(traits);
                traits.Remove(trait);
                hero.Traits.Add(trait);
            }
            foreach (string section in Data.PaletteKeys.Keys)
            {
                var options = Data.Palettes.Where(p => p.Value.Section == section).Select(p => p.Key).ToList();
                if (options.Count > 0) hero.Appearance[section] = Pick(options);
            }
            return hero;
        }

        // ---------------- buildings ----------------

        public int Level(string buildingId) =>
            buildingId != null && State.Buildings.TryGetValue(buildingId, out int level) ? level : 0;

        /// <summary>A building's effect at its current level; 0 when not built.</summary>
        internal int Effect(string buildingId, string key) =>
            Data.Buildings.TryGetValue(buildingId, out var b) ? b.At(Level(buildingId))?.Effect(key) ?? 0 : 0;

        // ---------------- items and the storehouse ----------------

        public int Count(string itemId) =>
            itemId != null && State.Inventory.TryGetValue(itemId, out int n) ? n : 0;

        internal void Add(string itemId, int quantity)
        {
            int n = Count(itemId) + quantity;
            if (n > 0) State.Inventory[itemId] = n;
            else State.Inventory.Remove(itemId);
        }

        /// <summary>The def as the village knows it: the data's items, and each piece of gear made or looted.</summary>
        public ItemDef Item(string itemId)
        {
            if (itemId == null) return null;
            if (Data.Items.TryGetValue(itemId, out var item)) return item;
            if (!State.Gear.TryGetValue(itemId, out var g)) return null;
            var type = Data.ItemTypes[g.Type];
            var rarity = Data.Rarities.TryGetValue(g.Rarity ?? "", out var r) ? r : null;
            return new ItemDef
            {
                Id = itemId,
                Name = rarity == null ? type.Name : $"{rarity.Name} {type.Name}",
                Icon = type.Icon,
                Description = type.Category switch
                {
                    "tool" => "A tool: its bearer works faster.",
                    "ring" => "A ring: bound to a hero, it adds power.",
                    "amulet" => "An amulet: bound to a hero, it speeds their work.",
                    _ => "A weapon: its bearer fights harder.",
                },
                Category = ItemCategory.Equipment,
                Rarity = g.Rarity,
                ItemLevel = g.ItemLevel,
                Tier = (g.ItemLevel - 1) / Math.Max(1, Data.Rules.Village.CraftBandPerLevel) + 1,
                Price = (int)Math.Round(type.Price * g.ItemLevel * (rarity?.Mult ?? 1)),
            };
        }

        public ItemTypeDef TypeOf(string itemId) =>
            itemId != null && State.Gear.TryGetValue(itemId, out var g) && Data.ItemTypes.TryGetValue(g.Type, out var t) ? t : null;

        /// <summary>Weapons, tools and jewelry, priced and sold one by one; known by their id even when gone.</summary>
        public bool IsGear(string itemId) => itemId != null && itemId.StartsWith(GearPrefix, StringComparison.Ordinal);

        public bool IsJewelry(string itemId) => TypeOf(itemId)?.IsJewelry == true;

        internal const string GearPrefix = "gear.";

        public int StoreCapacity => Effect("building.storehouse", "storeCapacity");

        public int GearStored => State.Inventory.Where(kv => IsGear(kv.Key)).Sum(kv => kv.Value);

        public bool StorageFull => GearStored >= StoreCapacity;

        /// <summary>Rolls a new piece of the type at the level and puts it in storage. <paramref name="rarer"/>
        /// above 0 tilts the rarity roll towards the rarer ones.</summary>
        internal string MakeGear(string typeId, int level, double rarer = 0)
        {
            var type = Data.ItemTypes[typeId];
            var rarities = Data.Rarities.Values.OrderBy(r => r.Order).ToList();
            var weights = rarities.Select(r => r.Weight * Math.Pow(1 + rarer, r.Order)).ToList();
            double roll = Roll() * weights.Sum();
            var rarity = rarities.Last();
            for (int i = 0; i < rarities.Count; i++)
            {
                if (roll < weights[i]) { rarity = rarities[i]; break; }
                roll -= weights[i];
            }
            string id = GearPrefix + NewId();
            State.Gear[id] = new GearInstance
            {
                Type = typeId, Rarity = rarity.Id, ItemLevel = Math.Max(1, level),
                Power = Math.Round(type.Power * Math.Max(1, level) * rarity.Mult, 3),
            };
            Add(id, 1);
            return id;
        }
    }
}
