/*
 * Converts a village to JSON text and back with Newtonsoft.Json. Write serializes only the
 * Village's State. Read turns the text into a VillageState and wraps it in a new Village with the
 * game data. Peek reads just the Header fields from the same text.
 */
using System.Collections.Generic;
using System.IO;
using HeroesHaveJobs.Core.Data;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>A village as JSON text: the whole <see cref="VillageState"/>.</summary>
    public static class SaveGame
    {
        /// <summary>What the Load list shows of a save.</summary>
        public sealed class Header
        {
            public string Name { get; set; }
            public double PlayedSeconds { get; set; }
            public List<object> Heroes { get; set; }
            public int Gold { get; set; }
        }

        public static Header Peek(string text) => JsonConvert.DeserializeObject<Header>(text);

        /// <summary>
        /// Text holding the JSON literal null deserializes to null, which is turned into an
        /// InvalidDataException rather than a Village without state.
        /// </summary>
        public static Village Read(GameData data, string text) =>
            new Village(data, JsonConvert.DeserializeObject<VillageState>(text) ?? throw new InvalidDataException("The save is empty."));

        public static string Write(Village village) => JsonConvert.SerializeObject(village.State);
    }
}
