using System.IO;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using HeroesHaveJobs.Game;
using HeroesHaveJobs.Game.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    public class UiVillageTests
    {
        /// <summary>The button with this text in the card, tile or row that holds the other text.</summary>
        private static Button ButtonIn(GameScreen game, string cls, string text, string button) =>
            GameScreen.Inside(game.Holding(cls, text)).OfType<Button>().First(b => b.text == button);

        /// <summary>The four heroes made known: Aldric the knight (a miner with no traits: one ore a tick), Brenna
        /// the mage, Cedric the ranger and Dara the barbarian.</summary>
        private static Hero[] Cast(GameScreen game)
        {
            var heroes = game.Village.State.Heroes;
            string[] names = { "Aldric", "Brenna", "Cedric", "Dara" };
            string[] classes = { "class.knight", "class.mage", "class.ranger", "class.barbarian" };
            // Assumes at least four heroes, which every founded village has.
            for (int i = 0; i < 4; i++) (heroes[i].Name, heroes[i].Class) = (names[i], classes[i]);
            heroes[0].Profession = "profession.miner";
            // With no traits the miner's yield is the plain rate the tests count on.
            heroes[0].Traits.Clear();
            // The array keeps this order. Its entries are the live heroes, so later changes show
            // through it.
            return heroes.ToArray();
        }

        /// <summary>A piece of gear in storage, of a rarity chosen so that its name tells it apart.</summary>
        private static string Piece(Village v, string type, int level, string rarity)
        {
            string id = v.MakeGear(type, level);
            // Rarity is set after making the piece so that two pieces of one type carry different
            // names and can be picked by name.
            v.State.Gear[id].Rarity = rarity;
            return id;
        }

        [Fact]
        public void TitleScreenOffersNewGameSettingsAndExit()
        {
            using var game = new GameScreen();
            // The screen text is passed as the failure message so a miss shows what was on screen.
            Assert.True(game.Shows("A village of working heroes"), game.Text);
            // No village saved yet: Load Game is there but does nothing.
            Assert.False(game.Button("Load Game").enabledSelf);
            Assert.False(game.Shows("Continue"));

            game.Click("New Game");
            Assert.True(game.Shows("Every dragon story starts"), game.Text);
            game.Click("Cancel");
            Assert.False(game.Shows("Every dragon story starts"), game.Text);
            Assert.Null(game.Village);

            game.Click("Settings");
            Assert.True(game.Shows("Heroes Have Jobs 1.0"), game.Text);
            // Outside a village there is no prestige nor The End.
            Assert.False(game.Shows("The End"));
            game.Click("Close");
            Assert.False(game.Shows("Heroes Have Jobs 1.0"), game.Text);

            Assert.True(EngineHost.Running);
            game.Click("Exit Game");
            Assert.False(EngineHost.Running);
        }

        [Fact]
        public void NewVillageIsNamedReadThroughAndEnteredWithTheGuide()
        {
            using var game = new GameScreen();
            game.Click("New Game");
            // An empty name stands for Hearthvale.
            game.Type("");   // a blank name stands for Hearthvale
            game.Click("Begin");
            Assert.Equal("Hearthvale", game.Village.State.Name);
            Assert.Equal(4, game.Village.State.Heroes.Count);
            // A tap on the band reads on; left alone, a panel moves on when its narration is done.
            Assert.True(game.Shows("Once, heroes were paid"), game.Text);
            game.Click(game.Elements().First(e => e.ClassListContains("intro-band")));
            Assert.True(game.Shows("It took the Obsidian Citadel"), game.Text);
            // Nine seconds are enough for this panel's narration to end, and the panel moves on
            // without a tap.
            game.Run(9f);
            Assert.True(game.Shows("They got jobs."), game.Text);
            game.Click(game.Elements().First(e => e.ClassListContains("intro-band")));
            Assert.True(game.Shows("You are the mayor of Hearthvale."), game.Text);
            game.Click(game.Elements().First(e => e.ClassListContains("intro-band")));
            // Two seconds let the last panel fade before the village is checked.
            game.Run(2f);
            Assert.False(game.Shows("Hearthvale."), game.Text);

            // The village in landscape, with the guide's plate over each place.
            Assert.True(game.Elements().OfType<TownScene>().Any());
            Assert.True(game.Shows("Your village. Tap a building to step inside."), game.Text);
            Assert.True(game.Shows("Forges weapons from ore"), game.Text);
            Assert.True(game.Shows("Town gate"), game.Text);
            game.Click("Let's begin");
            Assert.False(game.Shows("Tap a building to step inside"), game.Text);
            // The founding gold.
            Assert.True(game.Shows("300"), game.Text);

            // A second village skips its intro at the first panel and is met by the guide too.
            game.Click("...");
            game.Click("Return to title");
            Assert.True(game.Shows("Hearthvale  ·  1m played"), game.Text);
            game.Click("New Game");
            game.Type("Fernhill");
            game.Click("Begin");
            game.Click("Skip");
            game.Run(2f);
            Assert.Equal("Fernhill", game.Village.State.Name);
            Assert.True(game.Shows("Your village. Tap a building to step inside."), game.Text);
            // One save slot for each village founded.
            Assert.Equal(2, game.Session.Slots().Count);
        }

        [Fact]
        public void SavedVillagesAreContinuedLoadedAndDeleted()
        {
            using var game = new GameScreen();
            game.Found("Oakvale");
            game.Click("...");
            game.Click("Return to title");
            game.Found("Ashford");
            // Read while Ashford is open. After return to title it is no longer the current
            // village.
            string ashford = SaveStore.CurrentId;
            game.Click("...");
            game.Click("Return to title");

            // The last played is the one to continue.
            Assert.True(game.Shows("Ashford  ·  1m played  ·  last played today"), game.Text);
            game.Click("Load Game");
            Assert.True(game.Shows("Last played"), game.Text);
            game.Click(ButtonIn(game, "save-slot", "Oakvale", "Play"));
            Assert.Equal("Oakvale", game.Village.State.Name);
            Assert.False(game.Shows("Pick a village"), game.Text);
            game.Click("...");
            game.Click("Return to title");
            // Oakvale was played last after the Play above, so Continue now opens Oakvale.
            game.Click("Continue");
            Assert.Equal("Oakvale", game.Village.State.Name);
            game.Click("...");
            game.Click("Return to title");

            game.Click("Load Game");
            game.Click(ButtonIn(game, "save-slot", "Ashford", "Delete"));
            Assert.True(game.Shows("Delete this village for good?"), game.Text);
            game.Click("Keep");
            Assert.True(game.Shows("Ashford"), game.Text);
            game.Click(ButtonIn(game, "save-slot", "Ashford", "Delete"));
            game.Click("Delete");
            Assert.False(game.Shows("Ashford"), game.Text);
            Assert.True(game.Shows("Oakvale"), game.Text);
            // Deleting removes the save's directory on disk, not only the list entry.
            Assert.False(Directory.Exists(Path.Combine(SaveStore.SavesDir, ashford)));
            Assert.Single(game.Session.Slots());
        }

        [Fact]
        public void MusicAndSoundStayOffAfterARestart()
        {
            using var first = new GameScreen();
            first.Click("Settings");
            first.Click(ButtonIn(first, "settings-row", "Music", "Off"));
            first.Click(ButtonIn(first, "settings-row", "Sounds", "Off"));
            Assert.False(TownAudio.MusicOn);
            Assert.False(TownAudio.SoundOn);

            // Giving the same data directory lets the second screen read the settings the first
            // one stored. The audio flags are static, so they are checked right after start.
            using var again = new GameScreen(dataDir: first.DataDir);
            Assert.False(TownAudio.MusicOn);
            Assert.False(TownAudio.SoundOn);
            again.Click("Settings");
            foreach (var row in new[] { "Music", "Sounds" })
            {
                var off = ButtonIn(again, "settings-row", row, "Off");
                // The chosen side of each toggle is the button without "secondary".
                Assert.False(off.ClassListContains("secondary"), row);
            }
            again.Click(ButtonIn(again, "settings-row", "Music", "On"));
            Assert.True(TownAudio.MusicOn);
            // Music and sound switch apart from each other: turning music on leaves sound off.
            Assert.False(TownAudio.SoundOn);
        }

        [Fact]
        public void ReturnToTitleSavesAndClosesTheVillage()
        {
            using var game = new GameScreen();
            game.Found();
            game.Click("...");
            Assert.True(game.Shows("Oakvale  ·  1m played"), game.Text);
            game.Click("Resume");
            Assert.False(game.Shows("Return to title"), game.Text);
            // Set directly so the saved slot can show that Return to title wrote the current gold.
            game.Village.State.Gold = 1234;
            game.Click("...");
            game.Click("Return to title");
            Assert.Null(game.Village);
            Assert.True(game.Shows("A village of working heroes"), game.Text);
            Assert.False(game.Elements().OfType<TownScene>().Any());
            game.Click("Load Game");
            // N0 groups by the current culture, as the slot text does.
            Assert.True(game.Shows($"4 heroes  ·  {1234:N0} gold"), game.Text);
        }

        [Fact]
        public void TownBuildingsOpenFromThePictureAndTheListWithAnUpgradePaid()
        {
            using (var wide = new GameScreen())
            {
                wide.Found();
                // TapTown takes fractions of the town picture's width and height.
                wide.TapTown(0.30f, 0.69f);   // the forge
                Assert.True(wide.Shows("FORGE"), wide.Text);
                wide.Click("Leave");
                Assert.True(wide.Elements().OfType<TownScene>().Any());
                wide.TapTown(0.70f, 0.15f);   // the castle
                Assert.True(wide.Shows("Heroes 4/6"), wide.Text);
            }

            // A tall 450 × 800 screen shows the building list in place of the town picture.
            using var tall = new GameScreen(450, 800);
            tall.Found();
            Assert.False(tall.Elements().OfType<TownScene>().Any());
            Assert.True(tall.Shows("4/6 heroes   2/2 beds free   2 visitors"), tall.Text);
            Assert.True(tall.Shows("Lumber Mill"), tall.Text);
            tall.Click(tall.Holding("tile", "Mine"));
            Assert.True(tall.Shows("Level 1 of 5"), tall.Text);
            Assert.True(tall.Shows("Upgrade to level 2"), tall.Text);
            tall.Click("Upgrade");
            Assert.Equal(2, tall.Village.Level("building.mine"));
            // The founding gold of 300, less 150 for the upgrade, leaves 150.
            Assert.Equal(150, tall.Village.State.Gold);
            Assert.True(tall.Shows("Mine reached level 2."), tall.Text);
            Assert.True(tall.Shows("Level 2 of 5"), tall.Text);
            Assert.True(tall.Shows("150"), tall.Text);
        }

        [Fact]
        public void TownHallInfirmaryInnAndGraveyardShowTheirRooms()
        {
            using var game = new GameScreen();
            game.Found();
            var v = game.Village;

            game.TapTown(0.49f, 0.74f);   // the Inn: a traveler in each of its two places, the rest locked
            Assert.True(game.Shows("INN"), game.Text);
            var cells = game.Elements().Where(e => e.ClassListContains("inn-slot")).ToList();
            // One hire button in each of the two open places.
            Assert.Equal(2, cells.Count(c => GameScreen.Inside(c).OfType<Button>().Any(b => b.ClassListContains("inn-hire"))));
            Assert.True(game.Shows("Lv 2"), game.Text);
            var traveler = v.VisitorInSlot(0).Hero;
            EngineHost.PointerEnter(cells[0]);
            // Give the hover card a moment to appear.
            game.Run(0.1f);
            Assert.True(game.Shows(traveler.Name), game.Text);
            Assert.True(game.Shows("Moves on in 5m."), game.Text);
            EngineHost.PointerLeave(cells[0]);
            // One second past the five minutes the traveler was shown, so it has surely moved on
            // and both places stand empty.
            game.Later(301);
            Assert.DoesNotContain(v.State.Visitors, x => x.Hero == traveler);
            Assert.Equal(2, game.Elements().Count(e => e.ClassListContains("inn-slot") && e.ClassListContains("empty")));
            game.Click("Leave");

            game.TapTown(0.51f, 0.33f);   // the Town Hall: taxes of 5 a hero every six ticks
            Assert.True(game.Shows("TOWN HALL"), game.Text);
            // The leading space keeps the tax line from matching larger numbers that end in 20. 4
            // heroes × 5 = 20.
            Assert.True(game.Shows(" 20"), game.Text);
            int gold = v.State.Gold;
            // Ten seconds make a tick (one ore a tick shows as "~1 Ore / 10s"), so 60 seconds are
            // six ticks: one round of taxes, 4 heroes × 5 gold = 20.
            game.Later(60);
            Assert.Equal(gold + 20, v.State.Gold);
            game.Click("Town logs");
            Assert.Contains($"Gold\n · \n{gold + 20}", game.Text);
            game.Click("Close");
            game.Click("Leave");

            // Three home wounded for two beds: the third waits, then takes the bed the first two leave.
            foreach (var h in v.State.Heroes.Take(3)) h.Wounded = true;
            // One second is enough for the wounded to take the beds.
            game.Later(1);
            game.TapTown(0.11f, 0.67f);   // the Infirmary
            Assert.True(game.Shows("INFIRMARY"), game.Text);
            Assert.Equal(2, v.Sleepers.Count);
            Assert.True(game.Shows(v.Sleepers[0].Name), game.Text);
            Assert.True(game.Shows("Waiting for a bed"), game.Text);
            Assert.False(game.Shows("Free bed"), game.Text);
            // Two potions are short of the three a heal takes: the need shows as bad.
            Assert.Contains(game.Elements().OfType<Label>(), l => l.text == "3" && l.ClassListContains("potion-need") && l.ClassListContains("bad"));
            // One second past two minutes. The first two leave their beds, the third moves into
            // one, and one bed is left free.
            game.Later(121);
            Assert.Single(v.Sleepers);
            Assert.False(game.Shows("Waiting for a bed"), game.Text);
            Assert.True(game.Shows("Free bed"), game.Text);
            game.Click("Leave");

            game.TapTown(0.39f, 0.55f);   // the graveyard
            Assert.True(game.Shows("No one rests here yet."), game.Text);
            game.Click("Leave");
            // A hero fallen on an expedition two minutes ago.
            v.State.Fallen.Add(new FallenHero
            {
                Name = "Osric", Class = "class.knight", Place = "node.goblin_cave", DiedAt = v.State.Now - 120, Power = 40, PowerMult = 1,
            });
            game.TapTown(0.39f, 0.55f);
            Assert.True(game.Shows("The fallen (1)"), game.Text);
            Assert.True(game.Shows("Osric"), game.Text);
            Assert.True(game.Shows("Knight · Goblin Cave · 2m ago"), game.Text);
        }

        [Fact]
        public void AHeroAssignedFromTheNoticeBoardProducesAndIsTakenOff()
        {
            using var game = new GameScreen(450, 800);
            game.Found();
            var v = game.Village;
            var miner = Cast(game)[0];
            game.Click(game.Holding("tile", "Shops"));
            Assert.True(game.Shows("Shops (0 heroes working)"), game.Text);
            game.Click(game.Holding("worker-slot", "a Miner"));
            Assert.True(game.Shows("Work at the Mine"), game.Text);
            game.Click(game.Holding("hero-quick", miner.Name));
            Assert.Equal(HeroActivity.Working, miner.Activity);
            Assert.Equal("building.mine", miner.Building);
            Assert.True(game.Shows($"{miner.Name} works at the Mine."), game.Text);
            Assert.True(game.Shows("~1 Ore / 10s"), game.Text);

            int ore = v.Count("item.material.ore");
            // One tick yields one ore.
            game.Later(10);
            Assert.Equal(ore + 1, v.Count("item.material.ore"));

            game.Click(ButtonIn(game, "worker-slot", miner.Name, "Take off"));
            Assert.Equal(HeroActivity.Idle, miner.Activity);
            Assert.True(game.Shows($"{miner.Name} stopped working."), game.Text);
            Assert.True(game.Shows("Shops (0 heroes working)"), game.Text);
            // With the miner taken off, another tick adds no ore.
            game.Later(10);
            Assert.Equal(ore + 1, v.Count("item.material.ore"));
        }

        [Fact]
        public void CastleFiltersEquipsTheBestAndGrows()
        {
            using var game = new GameScreen();
            game.Found();
            var v = game.Village;
            var h = Cast(game);
            v.Assign(h[0].Id, "building.mine");
            string sword = Piece(v, "itemtype.sword", 5, "rarity.rare");
            string staff = Piece(v, "itemtype.staff", 5, "rarity.rare"), weak = Piece(v, "itemtype.staff", 1, "rarity.poor");
            game.TapTown(0.70f, 0.15f);
            Assert.True(game.Shows("Heroes 4/6"), game.Text);
            Assert.Equal(4, game.Elements().Count(e => e.ClassListContains("hero-card")));

            // Status, class and job: each pick rebuilds the roster, so the dropdowns are found afresh.
            int Shown(int dropdown, string choice)
            {
                // Dropdowns are picked by position: 0 is status, 1 is class, 2 is job. Each pick
                // rebuilds the roster, so the list is read afresh every time.
                game.Elements().OfType<DropdownField>().ElementAt(dropdown).value = choice;
                game.Run(0.1f);
                return game.Elements().Count(e => e.ClassListContains("hero-card"));
            }
            Assert.Equal(1, Shown(0, "Working (1)"));
            Assert.True(game.Shows("At the Mine"), game.Text);
            Assert.True(game.Shows("Aldric"), game.Text);
            Shown(0, "Idle (3)");
            Assert.Equal(1, Shown(1, "Mage (1)"));
            Assert.True(game.Shows("Brenna"), game.Text);
            // Aldric, the only knight, is working, so the Idle status filter leaves no card for
            // the Knight filter.
            Assert.Equal(0, Shown(1, "Knight (1)"));
            Assert.True(game.Shows("No heroes match these filters."), game.Text);
            Shown(0, "All (4)");
            Shown(1, "Any class");
            int miners = v.State.Heroes.Count(x => x.Profession == "profession.miner");
            // The miner count is read from the state, since Cast sets the job of the first hero
            // only and the others keep theirs.
            Assert.Equal(miners, Shown(2, $"Miner ({miners})"));
            Assert.Equal(4, Shown(2, "Any job"));

            // The best fitting weapon to each hero at home; the worker keeps working.
            game.Click("Equip best");
            // Aldric is working, so he gets a tool and no weapon. The sword stays in storage
            // because the only knight is at the Mine.
            Assert.Null(h[0].Weapon);
            // The mage gets the level 5 rare staff ahead of the level 1 poor one.
            Assert.Equal(staff, h[1].Weapon);
            Assert.Equal(1, v.Count(sword));
            Assert.Equal(0, v.Count(staff));
            Assert.Equal(1, v.Count(weak));
            Assert.True(game.Shows("Idle heroes took the best weapons; workers took the best tools."), game.Text);
            Assert.DoesNotContain(GameScreen.Inside(game.Holding("hero-card", "Brenna")).OfType<Label>(), l => l.text == "No gear");
            Assert.Contains(GameScreen.Inside(game.Holding("hero-card", "Aldric")).OfType<Label>(), l => l.text == "No gear");
            game.Click("Equip best");
            // A second pass finds nothing better in storage.
            Assert.True(game.Shows("Everyone already has the best gear in storage."), game.Text);

            game.Click(game.Holding("castle-upgrade", "+2 room"));
            // "+2 room" raises the cap from 6 to 8.
            Assert.Equal(8, v.PopulationCap);
            // The room upgrade also costs 150 of the founding 300, which leaves 150.
            Assert.Equal(150, v.State.Gold);
            Assert.True(game.Shows("Heroes 4/8"), game.Text);
            Assert.True(game.Shows("The Castle has room for 8 heroes."), game.Text);
        }

        [Fact]
        public void AWeaponIsEquippedFromStorageAndTakenOff()
        {
            using var game = new GameScreen();
            game.Found();
            var v = game.Village;
            var knight = Cast(game)[0];
            string strong = Piece(v, "itemtype.sword", 5, "rarity.rare"), weak = Piece(v, "itemtype.sword", 1, "rarity.poor");
            Piece(v, "itemtype.bow", 5, "rarity.rare");
            game.TapTown(0.70f, 0.15f);
            var card = game.Holding("hero-card", knight.Name);
            Assert.Contains(GameScreen.Inside(card).OfType<Label>(), l => l.text == "No gear");
            game.Click(GameScreen.Inside(card).First(e => e.ClassListContains("hero-gear-slot")));

            // Only the knight's swords are offered, the strongest first.
            Assert.True(game.Shows("Equip best · " + v.Item(strong).Name), game.Text);
            // Two cards for the two swords. The bow is of a type the knight cannot use.
            Assert.Equal(2, GameScreen.Inside(game.Elements().Last(e => e.ClassListContains("overlay"))).Count(e => e.ClassListContains("card")));
            game.Click(game.Holding("card", v.Item(weak).Name));
            // Equipping takes the piece out of storage.
            Assert.Equal(weak, knight.Weapon);
            Assert.Equal(0, v.Count(weak));
            // Choosing a piece closes the picker.
            Assert.False(game.Shows("Equip best · "), game.Text);
            card = game.Holding("hero-card", knight.Name);
            Assert.DoesNotContain(GameScreen.Inside(card).OfType<Label>(), l => l.text == "No gear");

            // Another piece takes its place: the one held goes back to storage.
            game.Click(GameScreen.Inside(card).First(e => e.ClassListContains("hero-gear-slot")));
            game.Click("Equip best · " + v.Item(strong).Name);
            Assert.Equal(strong, knight.Weapon);
            // The weak sword goes back to storage when the strong one replaces it.
            Assert.Equal(1, v.Count(weak));
            Assert.Equal(0, v.Count(strong));
        }
    }
}
