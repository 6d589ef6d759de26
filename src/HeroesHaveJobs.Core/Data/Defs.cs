using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>Shops have workers; the Healer is the infirmary, the ArenaMaster the Inn's visitors;
    /// Civic is the rest (town hall, castle, storehouse).</summary>
    public enum BuildingCategory { Civic, Shop, Healer, ArenaMaster, Graveyard }

    /// <summary>Gather yields one item; Working turns an input into items of its types or potions.</summary>
    public enum ProfessionCategory { Gather, Working }

    public enum ItemCategory { Resource, Material, Potion, Equipment }

    public enum NodeType { Village, Dungeon, Lair }

    public sealed class BuildingDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Sprite { get; set; }
        public BuildingCategory Category { get; set; }
        /// <summary>The professions that work here; the first is the building's own.</summary>
        public List<string> AllProfessions { get; set; } = new List<string>();
        public string Profession => AllProfessions.Count > 0 ? AllProfessions[0] : null;
        public List<BuildingLevel> Levels { get; set; } = new List<BuildingLevel>();
        public int MaxLevel => Levels.Count;
        public BuildingLevel At(int level) => level >= 1 && level <= Levels.Count ? Levels[level - 1] : null;
    }

    public sealed class BuildingLevel
    {
        public int Level { get; set; }
        public Cost Cost { get; set; }
        public List<Requirement> Requires { get; set; } = new List<Requirement>();
        /// <summary>Absolute values at this level: workers, populationCap, innBeds, visitorSlots, storeCapacity.</summary>
        public Dictionary<string, int> Effects { get; set; } = new Dictionary<string, int>();
        public int Effect(string key) => Effects != null && Effects.TryGetValue(key, out int v) ? v : 0;
    }

    public sealed class Requirement
    {
        public string Building { get; set; }
        public int Level { get; set; }
    }

    public sealed class Cost
    {
        public int Gold { get; set; }
        public int Reputation { get; set; }
        public List<ItemStack> Items { get; set; } = new List<ItemStack>();
    }

    /// <summary>Some of an item: a cost, or loot. Label and Icon name what is not an item (gold, sold gear).</summary>
    public sealed class ItemStack
    {
        public string Item { get; set; }
        public int Quantity { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
    }

    public sealed class ClassDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public double Power { get; set; }
        public ClassArt Art { get; set; } = new ClassArt();
    }

    public sealed class ClassArt
    {
        public string Sprite { get; set; }
        public string Portrait { get; set; }
        public string Icon { get; set; }
    }

    public sealed class ProfessionDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public ProfessionCategory Category { get; set; }
        public ProductionDef Production { get; set; } = new ProductionDef();
    }

    public sealed class ProductionDef
    {
        /// <summary>The one item a gatherer yields.</summary>
        public string Item { get; set; }
        /// <summary>The item a maker uses up, <see cref="InputPer"/> for each piece.</summary>
        public string Input { get; set; }
        public int InputPer { get; set; } = 1;
        public List<string> ItemTypes { get; set; }
        /// <summary>Potions and brews a maker makes.</summary>
        public List<string> Items { get; set; }
    }

    public sealed class ItemDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
        public ItemCategory Category { get; set; }
        public string Rarity { get; set; }
        public int ItemLevel { get; set; }
        public int Tier { get; set; }
        /// <summary>Gold for one when sold.</summary>
        public int Price { get; set; }
        /// <summary>An expedition brew's effect, or null.</summary>
        public BrewRules Brew { get; set; }
    }

    public sealed class BrewRules
    {
        /// <summary>power, ward, fortune or swift.</summary>
        public string Effect { get; set; }
        /// <summary>power: the fraction added to party power; swift: the trip's length multiplier; fortune: how much
        /// rarer the loot rolls.</summary>
        public double Value { get; set; }
    }

    public sealed class ItemTypeDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>tool, ring, amulet; anything else is a weapon.</summary>
        public string Category { get; set; }
        public bool IsJewelry => Category == "ring" || Category == "amulet";
        /// <summary>The profession a tool is for.</summary>
        public string Profession { get; set; }
        public string Icon { get; set; }
        /// <summary>Per item level: combat power for weapons and rings, work bonus (a fraction) for tools and amulets.</summary>
        public double Power { get; set; }
        /// <summary>Gold per item level when sold.</summary>
        public double Price { get; set; }
    }

    public sealed class RarityDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public int Order { get; set; }
        /// <summary>How often a made or looted piece rolls this rarity.</summary>
        public double Weight { get; set; }
        /// <summary>Multiplies a piece's power and price.</summary>
        public double Mult { get; set; } = 1;
        /// <summary>Swept up by every sell-all.</summary>
        public bool Worthless { get; set; }
    }

    public sealed class TraitDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Fractions added to combat power and to work.</summary>
        public double Combat { get; set; }
        public double Work { get; set; }
        /// <summary>Classes whose combat the trait helps twice as much (or hurts twice as much).</summary>
        public List<string> Classes { get; set; } = new List<string>();
    }

    public sealed class PaletteDef
    {
        /// <summary>The section of <see cref="GameData.PaletteKeys"/> this palette colours.</summary>
        public string Section { get; set; }
        public List<string> Colors { get; set; } = new List<string>();
    }

    public sealed class EconomyDef
    {
        public List<CurrencyDef> Currencies { get; set; } = new List<CurrencyDef>();
    }

    public sealed class CurrencyDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
    }

    public sealed class MapDef
    {
        public string StartNode { get; set; }
        public List<MapNodeDef> Nodes { get; set; } = new List<MapNodeDef>();
        public List<MapEdgeDef> Edges { get; set; } = new List<MapEdgeDef>();
    }

    public sealed class MapNodeDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Sprite { get; set; }
        public NodeType Type { get; set; }
        public string Region { get; set; }
        public string Dungeon { get; set; }
        public int? Level { get; set; }
        /// <summary>In percent of the map.</summary>
        public MapPosition Position { get; set; }
    }

    public struct MapPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class MapEdgeDef
    {
        public string From { get; set; }
        public string To { get; set; }
        /// <summary>The painted road's points between the two nodes, or null for a straight line.</summary>
        public List<MapPosition> Path { get; set; }
    }

    public sealed class DungeonDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
        /// <summary>The site's power at Normal difficulty.</summary>
        public double Power { get; set; }
        /// <summary>A boss guards it: slaying it clears the site.</summary>
        public bool Boss { get; set; }
        /// <summary>The final dragon's lair: its boss slain ends the game.</summary>
        public bool Final { get; set; }
        public List<string> Conditions { get; set; } = new List<string>();
        /// <summary>Dungeons whose bosses must be slain first.</summary>
        public List<string> Requires { get; set; } = new List<string>();
        /// <summary>Its place in the chain that leads to the final lair, or null.</summary>
        public ChainStep Chain { get; set; }
    }

    public sealed class ChainStep
    {
        public int Step { get; set; }
        /// <summary>Only Normal difficulty until the step is cleared.</summary>
        public bool NormalOnly { get; set; }
    }

    public sealed class DungeonConditionDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The classes it touches.</summary>
        public List<string> Classes { get; set; } = new List<string>();
        public bool IsBonus { get; set; }
        /// <summary>A bonus: the fraction of party power each hero of the classes adds. A penalty (negative): the
        /// fraction the party loses when none of its heroes is of the classes.</summary>
        public double Value { get; set; }
    }
}
