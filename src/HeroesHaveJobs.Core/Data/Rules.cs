using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>The numbers of the village's rules (rules.json).</summary>
    public sealed class RulesDef
    {
        public FoodRules Food { get; set; }
        public VillageRules Village { get; set; }
        public ExpeditionRules Expedition { get; set; }
        public PowerRules Power { get; set; }
        public ReputationRules Reputation { get; set; }
        public PrestigeRules Prestige { get; set; }
    }

    public sealed class FoodRules
    {
        /// <summary>The ration item.</summary>
        public string Item { get; set; }
        /// <summary>Rations each hero eats per shop tick.</summary>
        public double PerHero { get; set; }
    }

    public sealed class VillageRules
    {
        public int ShopTickSeconds { get; set; }
        public int TaxEveryTicks { get; set; }
        /// <summary>Gold each hero pays per tax collection.</summary>
        public int TaxPerHero { get; set; }
        public int StartGold { get; set; }
        public int StartHeroes { get; set; }
        /// <summary>The names new heroes are given.</summary>
        public List<string> HeroNames { get; set; } = new List<string>();
        /// <summary>Building id to its level in a new village; the rest start at 0.</summary>
        public Dictionary<string, int> StartBuildings { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> StartItems { get; set; } = new Dictionary<string, int>();
        /// <summary>Gear levels the shops reach per Town Hall level.</summary>
        public int CraftBandPerLevel { get; set; }
        /// <summary>How many item levels below the band's top a maker may make.</summary>
        public int CraftBandWidth { get; set; }
        public int VisitorStaySeconds { get; set; }
        /// <summary>How long an empty place at the Inn waits for a new traveler.</summary>
        public int VisitorArriveSeconds { get; set; }
        public int RecruitCost { get; set; }
        public double RecruitCostPerPower { get; set; }
        public int MaxBound { get; set; }
        public int BindCost { get; set; }
        public int BindCostPerLevel { get; set; }
    }

    public sealed class ExpeditionRules
    {
        public int PartySize { get; set; }
        public PotionRules Potion { get; set; }
        /// <summary>How long a wounded hero sleeps in an infirmary bed.</summary>
        public int HealSeconds { get; set; }
        public int FoodPerHero { get; set; }
        public int GoldPerHero { get; set; }
        /// <summary>Trip length at a level-1 site, and what each further site level adds.</summary>
        public int BaseSeconds { get; set; }
        public int SecondsPerLevel { get; set; }
        /// <summary>The part of a trip spent fighting at the site; the rest is the march out and back.</summary>
        public double FightShare { get; set; }
        public int CooldownSeconds { get; set; }
        /// <summary>Gold brought home per point of site power.</summary>
        public double GoldPerPower { get; set; }
        public double WoundChance { get; set; }
        public double DeathChance { get; set; }
        /// <summary>A site's luck on the day: it fights at its power times a roll between 1 − spread and 1.</summary>
        public double FightSpread { get; set; }
        /// <summary>Keyed by difficulty name: Normal, Hard, Nightmare.</summary>
        public Dictionary<string, DifficultyRules> Difficulty { get; set; } = new Dictionary<string, DifficultyRules>();
    }

    public sealed class PotionRules
    {
        /// <summary>The healing potion item.</summary>
        public string Item { get; set; }
        /// <summary>Potions a heal takes at Infirmary level 1; each further level takes one fewer, at least one.</summary>
        public int PerHeal { get; set; }
    }

    public sealed class DifficultyRules
    {
        public double Power { get; set; } = 1;
        public double Duration { get; set; } = 1;
        public double Reward { get; set; } = 1;
        /// <summary>Item levels the loot gains over the site's level.</summary>
        public int LootLevels { get; set; }
        public double GearChance { get; set; }
    }

    public sealed class PowerRules
    {
        public double BaseProductionRate { get; set; }
        /// <summary>The range a new hero's power multiplier is rolled in.</summary>
        public double HeroMultMin { get; set; }
        public double HeroMultMax { get; set; }
    }

    public sealed class ReputationRules
    {
        public double PerDungeonPower { get; set; }
    }

    public sealed class PrestigeRules
    {
        public PrestigeBonuses PerLevel { get; set; }
        /// <summary>Points needed for each level after the first; past the list is the highest level.</summary>
        public List<int> Levels { get; set; } = new List<int>();
        public int PointsPerExpedition { get; set; }
        public int PointsPerHero { get; set; }
        public int PointsPerBossSlain { get; set; }
        public int PointsPerBuildingLevel { get; set; }
    }

    /// <summary>What one prestige level adds, as fractions.</summary>
    public sealed class PrestigeBonuses
    {
        public double Gold { get; set; }
        public double Production { get; set; }
    }
}
