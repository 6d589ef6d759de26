using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("HeroesHaveJobs.Tests")]
