/*
 * Reads a folder of JSON files into one GameData object. DirectoryDataSource yields each file's
 * text in ordinal path order, and Load populates a single GameData with each text in turn. Lists
 * named in the files reach private write-only setters, which append them to id-keyed dictionaries
 * and, for buildings and professions, to ordered lists as well. So one kind of definition may be
 * spread over several files. The map node lookup is built only after every file has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>A folder of game data: every <c>*.json</c> file in it, read in name order.</summary>
    public sealed class DirectoryDataSource
    {
        public string Folder { get; }

        public DirectoryDataSource(string folder) { Folder = folder; }

        /// <summary>
        /// The ordinal comparer fixes the order regardless of culture or of the order the file
        /// system returns. Files are read lazily, as the caller enumerates.
        /// </summary>
        public IEnumerable<string> Texts() =>
            Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllText);
    }

    /// <summary>
    /// All the game's definitions. Each data file holds some of its members; the lists in the files
    /// are joined into dictionaries keyed by id, in the files' order (which is the display order).
    /// </summary>
    public sealed class GameData
    {
        public RulesDef Rules { get; set; }
        public EconomyDef Economy { get; set; }
        public MapDef Map { get; set; }
        public Dictionary<string, string> PaletteKeys { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, PaletteDef> Palettes { get; set; } = new Dictionary<string, PaletteDef>();

        /// <summary>
        /// JsonIgnore keeps these members from being read from the files as they stand. They are
        /// filled only through the private setters below.
        /// </summary>
        [JsonIgnore] public List<BuildingDef> BuildingList { get; private set; } = new List<BuildingDef>();
        [JsonIgnore] public Dictionary<string, BuildingDef> Buildings { get; private set; } = new Dictionary<string, BuildingDef>();
        [JsonIgnore] public List<ProfessionDef> ProfessionList { get; private set; } = new List<ProfessionDef>();
        [JsonIgnore] public Dictionary<string, ProfessionDef> Professions { get; private set; } = new Dictionary<string, ProfessionDef>();
        [JsonIgnore] public Dictionary<string, ClassDef> Classes { get; private set; } = new Dictionary<string, ClassDef>();
        [JsonIgnore] public Dictionary<string, ItemDef> Items { get; private set; } = new Dictionary<string, ItemDef>();
        [JsonIgnore] public Dictionary<string, ItemTypeDef> ItemTypes { get; private set; } = new Dictionary<string, ItemTypeDef>();
        [JsonIgnore] public Dictionary<string, RarityDef> Rarities { get; private set; } = new Dictionary<string, RarityDef>();
        [JsonIgnore] public Dictionary<string, TraitDef> Traits { get; private set; } = new Dictionary<string, TraitDef>();
        [JsonIgnore] public Dictionary<string, DungeonDef> Dungeons { get; private set; } = new Dictionary<string, DungeonDef>();
        [JsonIgnore] public Dictionary<string, DungeonConditionDef> Conditions { get; private set; } = new Dictionary<string, DungeonConditionDef>();
        [JsonIgnore] public Dictionary<string, MapNodeDef> Nodes { get; private set; } = new Dictionary<string, MapNodeDef>();

        /// <summary>
        /// Json.NET calls this setter once for each file that has a "buildings" list.
        /// </summary>
        [JsonProperty("buildings")]
        private List<BuildingDef> BuildingsIn
        {
            set
            {
                // Level numbers come from position and overwrite any number in the file, so
                // Levels[i] is level i + 1, as BuildingDef.At expects.
                foreach (var b in value)
                    for (int i = 0; i < b.Levels.Count; i++) b.Levels[i].Level = i + 1;
                BuildingList.AddRange(value);
                // Passing the existing dictionary makes each file's buildings add to the earlier
                // ones instead of replacing them.
                Buildings = ById(value, b => b.Id, Buildings);
            }
        }

        [JsonProperty("professions")]
        private List<ProfessionDef> ProfessionsIn { set { ProfessionList.AddRange(value); Professions = ById(value, p => p.Id, Professions); } }
        [JsonProperty("classes")] private List<ClassDef> ClassesIn { set => Classes = ById(value, c => c.Id, Classes); }
        [JsonProperty("items")] private List<ItemDef> ItemsIn { set => Items = ById(value, i => i.Id, Items); }
        [JsonProperty("itemTypes")] private List<ItemTypeDef> ItemTypesIn { set => ItemTypes = ById(value, t => t.Id, ItemTypes); }
        [JsonProperty("rarities")] private List<RarityDef> RaritiesIn { set => Rarities = ById(value, r => r.Id, Rarities); }
        [JsonProperty("traits")] private List<TraitDef> TraitsIn { set => Traits = ById(value, t => t.Id, Traits); }
        [JsonProperty("dungeons")] private List<DungeonDef> DungeonsIn { set => Dungeons = ById(value, d => d.Id, Dungeons); }
        [JsonProperty("conditions")] private List<DungeonConditionDef> ConditionsIn { set => Conditions = ById(value, c => c.Id, Conditions); }

        /// <summary>
        /// Adds to the given map, or to a new one, and returns it. A duplicate id, within one file
        /// or across files, makes Dictionary.Add throw, so Load fails. A null id throws too.
        /// </summary>
        private static Dictionary<string, T> ById<T>(List<T> list, Func<T, string> id, Dictionary<string, T> map = null)
        {
            map ??= new Dictionary<string, T>();
            foreach (var x in list) map.Add(id(x), x);
            return map;
        }

        public static GameData Load(DirectoryDataSource source)
        {
            var data = new GameData();
            // Every text populates the same object, so the lists in later files add to what
            // earlier files gave.
            foreach (string text in source.Texts()) JsonConvert.PopulateObject(text, data);
            // Built once every file is read, into a new dictionary. With no map, Nodes stays
            // empty, and Routes.Find then returns null for every pair of nodes.
            if (data.Map != null) data.Nodes = ById(data.Map.Nodes, n => n.Id);
            return data;
        }
    }
}
