using System.Linq;
using UnityEngine.UIElements;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    public class GameStartTests
    {
        [Fact]
        public void NewVillageIsNamedAndTheIntroReadsToItsLastPanel()
        {
            using var game = new GameScreen();
            game.Click("New Game");
            game.Type("Oakvale");
            game.Click("Begin");
            Assert.Equal("Oakvale", game.Village.State.Name);
            for (int i = 0; i < 3; i++)
                game.Click(game.Elements().First(e => e.ClassListContains("intro-band")));
            Assert.True(game.Shows("You are the mayor of Oakvale."), game.Text);
        }
    }
}
