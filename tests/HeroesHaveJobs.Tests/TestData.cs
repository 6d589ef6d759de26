/*
 * Loads the shipped game data once from the test output's data folder and makes villages from it
 * at a fixed start clock, with seed 7 unless told otherwise.
 */
using System;
using System.IO;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Tests
{
    /// <summary>The shipped game data, and new villages made from it.</summary>
    public static class TestData
    {
        public const long Start = 1_800_000_000;

        public static readonly GameData Data =
            GameData.Load(new DirectoryDataSource(Path.Combine(AppContext.BaseDirectory, "Assets", "StreamingAssets", "data")));

        public static Village NewVillage(ulong seed = 7, PrestigeState prestige = null) =>
            Village.NewGame(Data, seed, Start, prestige, "Testvale");
    }
}
