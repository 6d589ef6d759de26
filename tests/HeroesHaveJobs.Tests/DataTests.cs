using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Loaded once and shared by every test here, so no test may change it.
        /// </summary>
        private static readonly GameData D = TestData.Data;

        [Fact]
        public void ShippedDataHasWhatTheUiNames()
        {
            string[] spots =
            {
                "alchemy_lab", "lumber_mill", "herb_garden", "town_hall", "graveyard", "gem_quarry", "farmstead",
                "mine", "inn", "forge", "visitors_hall", "carpenter", "jewelers", "castle", "storehouse",
            };
            // The data keys buildings with a "building." prefix, while the UI names only the bare
            // spot.
            foreach (string b in spots) Assert.True(D.Buildings.ContainsKey("building." + b), b);
            // A duplicate id would leave the map smaller than the list, so equal counts mean every
            // building id is unique.
            Assert.Equal(D.Buildings.Count, D.BuildingList.Count);
            Assert.NotNull(D.Classes["class.knight"].Art.Portrait);
            Assert.NotNull(D.Professions["profession.blacksmith"].Icon);
            Assert.NotNull(D.Items["item.material.ore"].Icon);
            Assert.Equal("currency.gold", D.Economy.Currencies[0].Id);
            Assert.Equal(NodeType.Village, D.Nodes[D.Map.StartNode].Type);
            // Exactly one dungeon may be marked final.
            Assert.Single(D.Dungeons.Values, d => d.Final);
            // The town hall's first level must cost no reputation.
            Assert.Equal(0, D.Buildings["building.town_hall"].At(1).Cost.Reputation);
        }

        [Fact]
        public void ListsOfOneKindInSeveralFilesAreJoinedInFileOrder()
        {
            // A fresh temporary folder, so that only these two files are read.
            string dir = Directory.CreateTempSubdirectory("hhj-data-").FullName;
            File.WriteAllText(Path.Combine(dir, "a.json"), "{\"items\": [{\"id\": \"item.a\"}], \"buildings\": [{\"id\": \"building.a\"}]}");
            File.WriteAllText(Path.Combine(dir, "b.json"), "{\"items\": [{\"id\": \"item.b\"}], \"buildings\": [{\"id\": \"building.b\"}]}");
            var data = GameData.Load(new DirectoryDataSource(dir));
            // Deleted before the asserts run, since the loaded data no longer needs the files.
            Directory.Delete(dir, true);
            // Items appear in file order (a before b), and within a file in list order.
            Assert.Equal(new[] { "item.a", "item.b" }, data.Items.Keys);
            Assert.Equal(new[] { "building.a", "building.b" }, data.BuildingList.Select(b => b.Id));
            // The map and the list must hold the same buildings in the same order.
            Assert.Equal(data.BuildingList, data.Buildings.Values);
        }

        [Fact]
        public void EveryIdTheDataNamesIsDefined()
        {
            var missing = new List<string>();
            // A null id counts as missing, so an unset reference fails the test rather than being
            // skipped; every miss is collected so one run lists them all.
            void Has<T>(Dictionary<string, T> map, string id, string where)
            {
                if (id == null || !map.ContainsKey(id)) missing.Add($"{where}: {id}");
            }

            foreach (var b in D.BuildingList)
            {
                Assert.NotEmpty(b.Levels);
                foreach (string p in b.AllProfessions) Has(D.Professions, p, b.Id);
                foreach (var r in b.Levels.SelectMany(l => l.Requires)) Has(D.Buildings, r.Building, b.Id);
                // A level may have no cost, and a cost may have no item list.
                foreach (var s in b.Levels.SelectMany(l => l.Cost?.Items ?? new List<ItemStack>())) Has(D.Items, s.Item, b.Id);
            }
            foreach (var p in D.Professions.Values)
            {
                var x = p.Production;
                // Gatherers name the item they yield; every other profession names the item it
                // takes in.
                if (p.Category == ProfessionCategory.Gather) Has(D.Items, x.Item, p.Id);
                else Has(D.Items, x.Input, p.Id);
                foreach (string t in x.ItemTypes ?? new List<string>()) Has(D.ItemTypes, t, p.Id);
                foreach (string i in x.Items ?? new List<string>()) Has(D.Items, i, p.Id);
            }
            foreach (var c in D.Classes.Values) Has(D.ItemTypes, c.WeaponType, c.Id);
            // Only tool types name a profession.
            foreach (var t in D.ItemTypes.Values.Where(t => t.Category == "tool")) Has(D.Professions, t.Profession, t.Id);
            foreach (var t in D.Traits.Values) foreach (string c in t.Classes) Has(D.Classes, c, t.Id);
            foreach (var e in D.Map.Edges) { Has(D.Nodes, e.From, "edge"); Has(D.Nodes, e.To, "edge"); }
            // Villages have no dungeon, so only the other nodes are checked.
            foreach (var n in D.Map.Nodes.Where(n => n.Type != NodeType.Village)) Has(D.Dungeons, n.Dungeon, n.Id);
            foreach (var d in D.Dungeons.Values)
            {
                foreach (string c in d.Conditions) Has(D.Conditions, c, d.Id);
                foreach (string r in d.Requires) Has(D.Dungeons, r, d.Id);
            }
            foreach (var c in D.Conditions.Values) foreach (string k in c.Classes) Has(D.Classes, k, c.Id);
            foreach (var kv in D.PaletteKeys) Has(D.Palettes, kv.Value, kv.Key);
            // Each palette must have at least as many colours as the palette its section's key
            // names.
            foreach (var p in D.Palettes.Values)
                Assert.True(p.Colors.Count >= D.Palettes[D.PaletteKeys[p.Section]].Colors.Count, p.Section);
            var rules = D.Rules;
            foreach (string b in rules.Village.StartBuildings.Keys) Has(D.Buildings, b, "startBuildings");
            foreach (string i in rules.Village.StartItems.Keys) Has(D.Items, i, "startItems");
            Has(D.Items, rules.Food.Item, "food");
            Has(D.Items, rules.Expedition.Potion.Item, "potion");
            var art = D.BuildingList.Select(b => b.Sprite)
                .Concat(D.Classes.Values.SelectMany(c => new[] { c.Art.Sprite, c.Art.Portrait, c.Art.Icon }))
                .Concat(D.Professions.Values.Select(p => p.Icon)).Concat(D.Items.Values.Select(i => i.Icon))
                .Concat(D.ItemTypes.Values.Select(t => t.Icon)).Concat(D.Economy.Currencies.Select(c => c.Icon))
                .Concat(D.Map.Nodes.Select(n => n.Sprite));
            // Art paths are relative to Assets/Resources under the test output folder and carry no
            // extension.
            foreach (string a in art)
                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", a + ".png"))) missing.Add("art: " + a);
            // One assert at the end, so the failure message lists every missing id and picture.
            Assert.Empty(missing);
        }
    }
}
