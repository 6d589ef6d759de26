using System;
using System.IO;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Tests
{
    /// <summary>The shipped game data.</summary>
    public static class TestData
    {
        public static readonly GameData Data =
            GameData.Load(new DirectoryDataSource(Path.Combine(AppContext.BaseDirectory, "Assets", "StreamingAssets", "data")));
    }
}
