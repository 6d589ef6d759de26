using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>
    /// A hero's strength: combat from class, weapon, bound rings and traits, times the hero's power
    /// multiplier; work from the base rate, tool, bound amulets and traits, and the prestige bonus.
    /// Read live, so a piece added to <see cref="Hero.Bound"/> for a moment shows at once.
    /// </summary>
    public static class Power
    {
        // Hero power multipliers by band, to the rarity each shows in.
        private static readonly (double From, string Rarity)[] Bands =
        {
            (1.3, "rarity.epic"), (1.15, "rarity.rare"), (1.0, "rarity.uncommon"), (0.9, "rarity.common"), (0, "rarity.poor"),
        };

        public static double CombatPower(GameData d, VillageState s, Hero h)
        {
            double gear = ItemCombatPower(d, s, h.Weapon) + h.Bound.Sum(id => ItemCombatPower(d, s, id));
            double basePower = d.Classes.TryGetValue(h.Class, out var cls) ? cls.Power : 0;
            double traits = Traits(d, h).Sum(t => t.Combat * (t.Classes.Contains(h.Class) ? 2 : 1));
            return (basePower + gear) * (h.PowerMult > 0 ? h.PowerMult : 1) * Math.Max(0, 1 + traits);
        }

        public static double PartyCombatPower(GameData d, VillageState s, List<Hero> party) =>
            party.Sum(h => CombatPower(d, s, h));

        /// <summary>A weapon's or ring's power; 0 for anything else.</summary>
        public static double ItemCombatPower(GameData d, VillageState s, string itemId) =>
            Piece(d, s, itemId, c => c != "tool" && c != "amulet");

        /// <summary>A tool's work bonus, as a fraction; 0 for anything else.</summary>
        public static double ToolWorkBonus(GameData d, VillageState s, string itemId) =>
            Piece(d, s, itemId, c => c == "tool");

        /// <summary>An amulet's work bonus, as a fraction; 0 for anything else.</summary>
        public static double AmuletWorkBonus(GameData d, VillageState s, string itemId) =>
            Piece(d, s, itemId, c => c == "amulet");

        /// <summary>Items a hero makes per shop tick.</summary>
        public static double ProductionRate(GameData d, VillageState s, Hero h)
        {
            double bonus = ToolWorkBonus(d, s, h.Tool) + h.Bound.Sum(id => AmuletWorkBonus(d, s, id))
                + Traits(d, h).Sum(t => t.Work);
            double prestige = d.Rules.Prestige.PerLevel.Production * (s.Prestige?.Level ?? 0);
            return d.Rules.Power.BaseProductionRate * Math.Max(0, 1 + bonus) * (1 + prestige);
        }

        /// <summary>Gold income with the prestige bonus.</summary>
        internal static int Gold(GameData d, VillageState s, int gold) =>
            (int)Math.Round(gold * (1 + d.Rules.Prestige.PerLevel.Gold * (s.Prestige?.Level ?? 0)));

        public static string PowerMultRarityId(double powerMult) => Bands.First(b => powerMult >= b.From).Rarity;

        /// <summary>"good", "bad" or "mixed": how the trait sits with this class.</summary>
        public static string EffectiveSign(TraitDef def, string classId)
        {
            double combat = def.Combat * (def.Classes.Contains(classId) ? 2 : 1);
            if (combat >= 0 && def.Work >= 0) return "good";
            if (combat <= 0 && def.Work <= 0) return "bad";
            return "mixed";
        }

        public static string TraitTooltip(TraitDef def)
        {
            var parts = new List<string>();
            if (def.Combat != 0) parts.Add($"{def.Combat * 100:+0;-0}% combat power");
            if (def.Work != 0) parts.Add($"{def.Work * 100:+0;-0}% work");
            string line = parts.Count == 0 ? "No effect." : string.Join(", ", parts) + ".";
            if (def.Classes.Count > 0 && def.Combat != 0)
                line += " Twice that in combat for " + string.Join(", ", def.Classes.Select(c => c.Replace("class.", ""))) + "s.";
            return line;
        }

        private static IEnumerable<TraitDef> Traits(GameData d, Hero h) =>
            (h.Traits ?? new List<string>()).Where(d.Traits.ContainsKey).Select(t => d.Traits[t]);

        private static double Piece(GameData d, VillageState s, string itemId, Func<string, bool> category) =>
            itemId != null && s.Gear.TryGetValue(itemId, out var g) && d.ItemTypes.TryGetValue(g.Type, out var t)
                && category(t.Category) ? g.Power : 0;
    }
}
