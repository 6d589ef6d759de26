using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>Everything a village keeps: what <see cref="SaveGame"/> writes.</summary>
    public sealed partial class VillageState
    {
        public string Name { get; set; }
        public int Gold { get; set; }
        public int Reputation { get; set; }
        public List<Hero> Heroes { get; set; } = new List<Hero>();
        public List<FallenHero> Fallen { get; set; } = new List<FallenHero>();
        public List<Visitor> Visitors { get; set; } = new List<Visitor>();
        /// <summary>Building id to level; 0 or missing is not built.</summary>
        public Dictionary<string, int> Buildings { get; set; } = new Dictionary<string, int>();
        /// <summary>Item id to count. A piece of gear is an id of its own, with its data in <see cref="Gear"/>.</summary>
        public Dictionary<string, int> Inventory { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, GearInstance> Gear { get; set; } = new Dictionary<string, GearInstance>();
        /// <summary>Dungeons whose boss is slain.</summary>
        public HashSet<string> Cleared { get; set; } = new HashSet<string>();
        public List<ExpeditionRun> ExpeditionRuns { get; set; } = new List<ExpeditionRun>();
        public int Expeditions { get; set; }
        public List<VillageEvent> Log { get; set; } = new List<VillageEvent>();
        public long Now { get; set; }
        public long CreatedAt { get; set; }
        public long LastShopTick { get; set; }
        public int ShopTicks { get; set; }
        public double PlayedSeconds { get; set; }
        public PrestigeState Prestige { get; set; } = new PrestigeState();
        public bool Finished { get; set; }
        public int FinishedAfter { get; set; }
        /// <summary>The random numbers' state, from the seed the village was founded with.</summary>
        public ulong Rng { get; set; }
        public int NextId { get; set; }
    }

    public enum HeroActivity { Idle, Working, Adventuring, Infirmary }

    public sealed class Hero
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Class { get; set; }
        public string Profession { get; set; }
        public HeroActivity Activity { get; set; }
        /// <summary>The building a worker works at, else null.</summary>
        public string Building { get; set; }
        /// <summary>Wall-clock second an infirmary sleeper is healed; 0 = none.</summary>
        public long HealedAt { get; set; }
        public bool Wounded { get; set; }
        public List<string> Bound { get; set; } = new List<string>();
        public string Tool { get; set; }
        public string Weapon { get; set; }
        public List<string> Traits { get; set; } = new List<string>();
        public double PowerMult { get; set; } = 1;
        /// <summary>Palette section to the palette it is drawn with.</summary>
        public Dictionary<string, string> Appearance { get; set; } = new Dictionary<string, string>();
    }

    public sealed class FallenHero
    {
        public string Name { get; set; }
        public string Class { get; set; }
        public string Profession { get; set; }
        /// <summary>The map node where they fell.</summary>
        public string Place { get; set; }
        public long DiedAt { get; set; }
        public double Power { get; set; }
        public double PowerMult { get; set; }
    }

    /// <summary>A traveler at the Inn.</summary>
    public sealed class Visitor
    {
        public int Slot { get; set; }
        public Hero Hero { get; set; }
    }

    /// <summary>A made or looted piece's rolled data.</summary>
    public sealed class GearInstance
    {
        public string Type { get; set; }
        public string Rarity { get; set; }
        public int ItemLevel { get; set; }
        /// <summary>Combat power (weapons, rings) or work bonus (tools, amulets).</summary>
        public double Power { get; set; }
    }

    public enum GearShelf { Weapons, Tools, Jewelry }

    public sealed class PrestigeState
    {
        public int Level { get; set; }
        public int Runs { get; set; }
        public int Xp { get; set; }
    }

    public enum VillageEventKind { News, Warning, Departure, Return, Death, Rescue, Upgrade, Visitor, GameOver }

    /// <summary>Something the player should see; kept in the village log.</summary>
    public sealed class VillageEvent
    {
        public VillageEventKind Kind { get; set; }
        public string Text { get; set; }
        public long Time { get; set; }
        public int Gold { get; set; }
        public int Reputation { get; set; }
        public List<ItemStack> Items { get; set; }
        /// <summary>The map node of an expedition's event.</summary>
        public string Definition { get; set; }
        public List<int> Heroes { get; set; }
    }

    public enum ExpeditionDifficulty { Normal, Hard, Nightmare }

    public enum ExpeditionPhase { MarchingOut, Fighting, Returning }

    public sealed class ExpeditionRun
    {
        public int Id { get; set; }
        public string Node { get; set; }
        public ExpeditionDifficulty Difficulty { get; set; }
        public long StartedAt { get; set; }
        public long CompletesAt { get; set; }
        public bool Recalled { get; set; }
        public double PartyPower { get; set; }
        public double SitePower { get; set; }
        public List<ExpeditionMember> Party { get; set; } = new List<ExpeditionMember>();
        /// <summary>Null while the run is under way.</summary>
        public ExpeditionReport Report { get; set; }
        public string Potion { get; set; }
        public List<string> Conditions { get; set; } = new List<string>();
    }

    public sealed class ExpeditionMember
    {
        public int Hero { get; set; }
        public string Name { get; set; }
        public string Class { get; set; }
        public bool Dead { get; set; }
        public bool Wounded { get; set; }
        public bool Fled { get; set; }
    }

    public sealed class ExpeditionReport
    {
        public string Narrative { get; set; }
    }

    /// <summary>A site's condition as it applies to a party, with the value it had.</summary>
    public sealed class ConditionEffect
    {
        public DungeonConditionDef Condition { get; set; }
        public double Value { get; set; }
    }
}
