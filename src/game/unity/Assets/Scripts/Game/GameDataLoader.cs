using System.Diagnostics;
using System.IO;
using HeroesHaveJobs.Core.Data;
using UnityEngine;

namespace HeroesHaveJobs.Game
{
    /// <summary>
    /// Loads the game data from the data folder in StreamingAssets
    /// (filled by Heroes Have Jobs &gt; Sync Data in the editor) once, and caches it.
    /// </summary>
    public static class GameDataLoader
    {
        /// <summary>
        /// Null until the first read of Data. Reload only clears it, and the disk is read again on
        /// next access.
        /// </summary>
        private static GameData cached;

        public static string DataPath => Path.Combine(Application.streamingAssetsPath, "data");

        public static GameData Data => cached ?? (cached = Load());

        public static void Reload() => cached = null;

        private static GameData Load()
        {
            // rules.json is the marker that the editor sync has run. Failing here gives that
            // instruction instead of a later parse error.
            if (!File.Exists(Path.Combine(DataPath, "rules.json")))
                throw new FileNotFoundException(
                    "Game data missing from StreamingAssets. Run Heroes Have Jobs > Sync Data in the editor.",
                    DataPath);

            var watch = Stopwatch.StartNew();
            var data = GameData.Load(new DirectoryDataSource(DataPath));
            UnityEngine.Debug.Log($"Game data loaded in {watch.ElapsedMilliseconds} ms: "
                + $"{data.Classes.Count} classes, {data.Items.Count} items, {data.Dungeons.Count} sites");
            return data;
        }
    }
}
