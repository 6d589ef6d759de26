/*
 * Plays the game through its screen as a player would, tapping spots on the town picture and
 * clicking labelled buttons, then checks both the Village state and the text shown. Each test
 * opens a fresh town through Enter, sets up state directly on the Village where the screen would
 * be slow, and moves time with Run, Later or SyncTime. The helpers find elements by class or by
 * the text they hold, and Party readies idle heroes with a power multiplier. The audio helpers
 * read private fields of the TownAudio object by reflection, so they depend on those field names
 * and types. The hero art test writes a small PNG, points the class art at it, and restores both
 * the paths and the file in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using HeroesHaveJobs.Core.Town;
using HeroesHaveJobs.Game;
using HeroesHaveJobs.Game.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace HeroesHaveJobs.Tests
{
    /// <summary>Heroes bound, sold, hired, healed and sent out, their returns and the end, the autosave, the
    /// town's sound and motion and the heroes' colours: each through the screen as a player meets it.</summary>
    public class UiAdventureTests
    {
        private const string Cave = "node.goblin_cave", Wood = "node.wolf_wood", Lair = "node.dragon_lair";

        // Where a place sits on the 1280x720 town picture, as fractions of it.
        private static readonly Vector2 CastleSpot = new(0.71f, 0.155f), GateSpot = new(0.787f, 0.32f),
            StoreSpot = new(0.92f, 0.44f), HallSpot = new(0.51f, 0.33f), GraveSpot = new(0.39f, 0.55f),
            InfirmarySpot = new(0.11f, 0.67f), InnSpot = new(0.49f, 0.74f), MineSpot = new(0.10f, 0.40f);

        // ---------------- helpers ----------------

        /// <summary>A new village named, its intro skipped and its guide closed: the town on screen.</summary>
        private static GameScreen Enter()
        {
            var game = new GameScreen();
            game.Found();
            // The village's clock a shop tick ahead of the wall clock: no tick lands in the middle of a test.
            game.Village.SyncTime(game.Village.State.LastShopTick + game.Village.Data.Rules.Village.ShopTickSeconds);
            // A short frame runs after the sync, before Enter returns the screen to the test.
            game.Run(0.1f);
            return game;
        }

        /// <summary>
        /// Takes the last element in Elements order that carries the class, and throws if there is
        /// none.
        /// </summary>
        private static VisualElement Classed(GameScreen game, string cls) => game.Elements().Last(e => e.ClassListContains(cls));

        /// <summary>
        /// Takes up to PartySize idle heroes; the tests use 1e5 for a party that wins and 0.01 for
        /// one that falls.
        /// </summary>
        private static List<int> Party(Village v, double mult)
        {
            var party = v.IdleHeroes().Take(v.Data.Rules.Expedition.PartySize).ToList();
            foreach (var h in party) h.PowerMult = mult;
            return party.Select(h => h.Id).ToList();
        }

        /// <summary>
        /// Matches by position: the i-th map-node element is taken as the i-th entry of Map.Nodes,
        /// so this relies on the screen drawing nodes in data order.
        /// </summary>
        private static void MapNode(GameScreen game, string id) =>
            game.Click(game.Elements().Where(e => e.ClassListContains("map-node")).ElementAt(game.Session.Data.Map.Nodes.FindIndex(n => n.Id == id)));

        private static void ShowAllHeroes(GameScreen game)
        {
            // Every dropdown is set to its first choice, which the callers rely on to list every
            // hero; ToList copies the elements before any value changes.
            foreach (var dd in game.Elements().OfType<DropdownField>().ToList()) dd.value = dd.choices[0];
            game.Run(0.1f);
        }

        // ---------------- 11. binding ----------------

        [Fact]
        public void A_ring_is_bound_to_a_hero_for_gold_then_broken()
        {
            using var game = Enter();
            var v = game.Village;
            var h = v.State.Heroes[0];
            h.Name = "Testhero"; // hero names may repeat: this one is told apart on screen
            // The ring's name and bind cost are read before binding, because binding takes the
            // ring out of storage.
            string ring = v.MakeGear("itemtype.ring", 2), name = v.Item(ring).Name;
            int gold = v.State.Gold, cost = v.BindCost(ring);

            game.TapTown(CastleSpot.x, CastleSpot.y);
            ShowAllHeroes(game);
            // The hero's card is found by the name set above, then its bind button inside it.
            game.Click(game.Holding("hero-card", h.Name).Q<Button>(className: "hero-bind"));
            Assert.True(game.Shows("Rings (1)"), game.Text);
            game.Click(game.Holding("card", name));
            game.Click("Bind");

            // Binding moves the ring into Bound, charges BindCost and leaves none in storage.
            Assert.Equal(new[] { ring }, h.Bound);
            Assert.Equal(gold - cost, v.State.Gold);
            Assert.Equal(0, v.Count(ring));
            Assert.True(game.Shows($"{h.Name} bound the {name.ToLowerInvariant()}."), game.Text);
            Assert.True(game.Shows("No rings in storage."), game.Text);

            // The bound ring is found through its slot's tooltip, which starts with the item name.
            game.Click(game.Elements().Last(e => e.ClassListContains("bind-slot") && e.tooltip?.StartsWith(name) == true));
            game.Click("Break");
            // Breaking removes the ring from Bound and from State.Gear altogether.
            Assert.Empty(h.Bound);
            Assert.False(v.State.Gear.ContainsKey(ring));
            Assert.True(game.Shows("is broken."), game.Text);
            game.Click("Close");
            // After the break the card's button reads 0 bound again.
            Assert.Equal("Bind 0/3", game.Holding("hero-card", h.Name).Q<Button>(className: "hero-bind").text);
        }

        // ---------------- 12. storehouse ----------------

        [Fact]
        public void The_storehouse_sells_a_piece_all_of_a_rarity_and_goods_by_ten()
        {
            using var game = Enter();
            var v = game.Village;
            string weapon = v.Data.Classes["class.knight"].WeaponType, ore = "item.material.ore";
            // Three weapons of the knight's type: one set to rare and two to uncommon, plus 25 ore
            // for the materials tab.
            var pieces = Enumerable.Range(0, 3).Select(_ => v.MakeGear(weapon, 1)).ToList();
            v.State.Gear[pieces[0]].Rarity = "rarity.rare";
            v.State.Gear[pieces[1]].Rarity = v.State.Gear[pieces[2]].Rarity = "rarity.uncommon";
            v.State.Inventory[ore] = 25;

            game.TapTown(StoreSpot.x, StoreSpot.y);
            Assert.True(game.Shows("STOREHOUSE"), game.Text);
            int gold = v.State.Gold, price = v.SellPrice(pieces[0]);
            // The tile is picked by its tooltip, the item name followed by the rarity on the next
            // line.
            game.Click(game.Elements().Last(e => e.ClassListContains("store-tile") && e.tooltip?.StartsWith(v.Item(pieces[0]).Name + "\nRare") == true));
            game.Click("Sell");
            Assert.Equal(gold + price, v.State.Gold);
            Assert.Equal(0, v.Count(pieces[0]));

            gold = v.State.Gold;
            price = v.SellAllPriceOfRarity("rarity.uncommon", GearShelf.Weapons);
            // The sell-all price is the sum of the two uncommon pieces' prices.
            Assert.Equal(v.SellPrice(pieces[1]) + v.SellPrice(pieces[2]), price);
            game.Click($"Uncommon {price}g");
            Assert.Equal(gold + price, v.State.Gold);
            // With the rare piece sold first and both uncommon pieces sold now, no gear is left in
            // the inventory.
            Assert.DoesNotContain(v.State.Inventory.Keys, v.IsGear);
            Assert.True(game.Shows("Sold all uncommon."), game.Text);
            Assert.True(game.Shows("No weapons on the shelves."), game.Text);

            game.Click("Materials");
            gold = v.State.Gold;
            // The ore tile's tooltip gives the name and the count, here 25.
            game.Click(game.Elements().Last(e => e.ClassListContains("store-tile") && e.tooltip == "Ore\n×25"));
            // Selling ten leaves 15 of the 25, paid at SellPrice for ten.
            game.Click("Sell 10");
            Assert.Equal(15, v.Count(ore));
            Assert.Equal(gold + v.SellPrice(ore, 10), v.State.Gold);
            Assert.True(game.Shows("Sell all"), game.Text);
        }

        // ---------------- 13. inn ----------------

        [Fact]
        public void A_traveler_at_the_inn_is_recruited()
        {
            using var game = Enter();
            var v = game.Village;
            var traveler = v.VisitorInSlot(0).Hero;
            // Gold is set to 1000 so the hire can be paid; the expected gold is worked out from
            // that figure.
            int gold = v.State.Gold = 1000, cost = v.RecruitCost(traveler), heroes = v.State.Heroes.Count;

            game.TapTown(InnSpot.x, InnSpot.y);
            Assert.True(game.Shows("INN"), game.Text);
            // The first hire button, which the test takes to belong to slot 0's traveller.
            game.Click(game.Elements().OfType<Button>().First(b => b.ClassListContains("inn-hire")));

            // The traveller object itself joins the village, so FindHero returns the same
            // instance.
            Assert.Same(traveler, v.FindHero(traveler.Id));
            Assert.Equal(heroes + 1, v.State.Heroes.Count);
            Assert.Equal(gold - cost, v.State.Gold);
            Assert.Null(v.VisitorInSlot(0));
            Assert.True(game.Shows(traveler.Name + " joined the village."), game.Text);
            // The head count is shown over PopulationCap.
            Assert.True(game.Shows($"{heroes + 1}/{v.PopulationCap}"), game.Text);
        }

        // ---------------- 14. infirmary ----------------

        [Fact]
        public void A_wounded_hero_in_the_infirmary_is_healed_with_potions()
        {
            using var game = Enter();
            var v = game.Village;
            var h = v.State.Heroes[0];
            h.Wounded = true;
            // One second of Later is what moves the wounded hero into the infirmary.
            game.Later(1);
            Assert.Equal(HeroActivity.Infirmary, h.Activity);
            string potion = v.Data.Rules.Expedition.Potion.Item;
            // One potion more than a heal needs, so exactly one is left afterwards.
            v.State.Inventory[potion] = v.PotionsPerHeal + 1;

            game.TapTown(InfirmarySpot.x, InfirmarySpot.y);
            Assert.True(game.Shows("INFIRMARY"), game.Text);
            game.Click(game.Holding("inn-bed-row", h.Name).Q<Button>(className: "potion-btn"));

            Assert.Equal(HeroActivity.Idle, h.Activity);
            Assert.False(h.Wounded);
            Assert.Equal(1, v.Count(potion));
            // The healed hero's bed is free again.
            Assert.Equal(v.Beds, v.FreeBeds);
            Assert.True(game.Shows($"{h.Name} drinks {v.PotionsPerHeal} healing potions and is back on their feet."), game.Text);
            // The hero's name no longer appears inside a bed row.
            Assert.DoesNotContain(game.Elements().OfType<TextElement>(), t => t.text == h.Name && t.parent?.parent?.ClassListContains("inn-bed-row") == true);
        }

        // ---------------- 15. world map and expedition ----------------

        [Fact]
        public void A_party_of_three_is_sent_from_the_map_with_a_brew_and_marches_on_it()
        {
            using var game = Enter();
            var v = game.Village;
            string brew = "item.brew.swift";
            v.State.Inventory[brew] = 1;
            int food = v.Count(v.Data.Rules.Food.Item), gold = v.State.Gold;

            game.TapTown(GateSpot.x, GateSpot.y);
            MapNode(game, Cave);
            Assert.True(game.Shows("Goblin Cave"), game.Text);
            game.Click("Plan an expedition");
            Assert.True(game.Shows("Expedition: Goblin Cave"), game.Text);
            // After two picks the Pick 3 button is still disabled; the third pick fills the party.
            for (int i = 0; i < 2; i++) game.Click(Classed(game, "expedition-hero-row"));
            Assert.False(game.Button("Pick 3").enabledSelf);
            game.Click(Classed(game, "expedition-hero-row"));
            Assert.True(game.Shows("Party 3/3"), game.Text);
            // Choosing the brew shows its effect on the panel before sending.
            game.Click(Classed(game, "expedition-potion"));
            Assert.True(game.Shows("30% shorter trip"), game.Text);
            game.Click("Send party");

            var run = Assert.Single(v.State.ExpeditionRuns);
            // The run records the node, the brew and a party of three.
            Assert.Equal((Cave, brew, 3), (run.Node, run.Potion, run.Party.Count));
            Assert.All(run.Party, m => Assert.Equal(HeroActivity.Adventuring, v.FindHero(m.Hero).Activity));
            Assert.Equal(0, v.Count(brew));
            // Food and gold are charged when the party is sent, at the ExpeditionCost for Normal
            // with three heroes.
            var (f, g) = v.ExpeditionCost(Cave, ExpeditionDifficulty.Normal, 3);
            Assert.Equal((food - f, gold - g), (v.Count(v.Data.Rules.Food.Item), v.State.Gold));
            Assert.True(game.Shows("The party is away."), game.Text);
            Assert.False(game.Shows("Expedition: Goblin Cave"));

            var marker = Classed(game, "party-marker");
            Assert.StartsWith("Goblin Cave · Normal · Marching out", marker.tooltip);
            // The marker's left position is read before and after ten seconds; a change shows it
            // moving along its route.
            var before = marker.style.left.value.value;
            game.Later(10);
            Assert.True(Classed(game, "party-marker").style.left.value.value != before);
        }

        // ---------------- 16. the return ----------------

        [Fact]
        public void Reports_open_on_return_the_fallen_lie_in_the_graveyard_and_a_party_is_recalled()
        {
            using var game = Enter();
            var v = game.Village;
            // Five hundred rations so food never blocks the three expeditions started below.
            v.State.Inventory[v.Data.Rules.Food.Item] = 500;

            // A recall from the party's card on the map.
            Assert.True(v.StartExpedition(Party(v, 1e5), Wood, ExpeditionDifficulty.Normal, null).Ok);
            game.TapTown(GateSpot.x, GateSpot.y);
            game.Later(5);
            game.Click(Classed(game, "party-marker"));
            Assert.True(game.Shows("Normal · Marching out"), game.Text);
            game.Click("Recall");
            var recalled = v.State.ExpeditionRuns[0];
            Assert.True(recalled.Recalled);
            Assert.True(game.Shows("They turn for home."), game.Text);
            Assert.True(game.Shows("Already heading home."), game.Text);
            int gold = v.State.Gold;
            // Advancing by the run's remaining time brings the recalled party home.
            game.Later(recalled.CompletesAt - v.State.Now);
            Assert.True(game.Shows("Expedition report"), game.Text);
            // A recalled party brings nothing home.
            Assert.False(game.Shows("Brought home"));
            game.Click("Close");
            Assert.Empty(v.State.ExpeditionRuns);

            // A won fight: the report opens on its own with the loot.
            game.Later(v.Data.Rules.Expedition.CooldownSeconds);
            Assert.True(v.StartExpedition(Party(v, 1e5), Wood, ExpeditionDifficulty.Nightmare, null).Ok);
            var run = v.State.ExpeditionRuns[0];
            // SyncTime finishes the run without drawing a frame, so the report appears only after
            // Run.
            v.SyncTime(run.CompletesAt);
            Assert.False(game.Shows("Expedition report"));
            game.Run(0.1f);
            var back = v.State.Log.Last(e => e.Kind == VillageEventKind.Return);
            Assert.True(game.Shows("Expedition report") && game.Shows(back.Text) && game.Shows("Brought home"), game.Text);
            // The report shows the gold and each looted item by name.
            Assert.True(game.Shows($" {back.Gold}") && back.Items.All(s => game.Shows(" " + v.Item(s.Item).Name)), game.Text);
            Assert.NotEmpty(back.Items);
            Assert.Equal(3, game.Elements().Count(e => e.ClassListContains("report-hero") && e.ClassListContains("alive")));
            game.Click("Close");
            Assert.Empty(v.State.ExpeditionRuns);

            // A hopeless party: no one returns, and the graveyard keeps their names.
            var doomed = Party(v, 0.01);
            var names = doomed.Select(id => v.FindHero(id).Name).ToList();
            Assert.True(v.StartExpedition(doomed, Cave, ExpeditionDifficulty.Normal, null).Ok);
            game.Later(v.State.ExpeditionRuns[0].CompletesAt - v.State.Now);
            Assert.True(game.Shows("No one returned"), game.Text);
            Assert.Equal(3, game.Elements().Count(e => e.ClassListContains("report-hero") && e.ClassListContains("dead")));
            game.Click("Close");
            MapNode(game, v.Data.Map.StartNode);
            game.TapTown(GraveSpot.x, GraveSpot.y);
            Assert.True(game.Shows($"The fallen ({names.Count})"), game.Text);
            Assert.All(names, n => Assert.Contains(game.Elements().OfType<TextElement>(), t => t.text == n));
            // Every fallen hero records the cave as the place they fell.
            Assert.All(v.State.Fallen, f => Assert.Equal(Cave, f.Place));
        }

        // ---------------- 17. town logs ----------------

        [Fact]
        public void The_town_logs_show_the_village_its_battles_advice_and_production()
        {
            using var game = Enter();
            var v = game.Village;
            Assert.True(v.StartExpedition(Party(v, 1), Cave, ExpeditionDifficulty.Normal, null).Ok);
            // Three rations trigger the low-rations advice that quotes the count.
            v.State.Inventory[v.Data.Rules.Food.Item] = 3;
            string departed = v.State.Log.Last(e => e.Kind == VillageEventKind.Departure).Text;

            game.TapTown(HallSpot.x, HallSpot.y);
            game.Click("Town logs");
            Assert.True(game.Shows("Recorded trips") && game.Shows("1 / 0"), game.Text);
            // The first tab shows trip counts but not the departure, which is kept for the Battles
            // tab.
            Assert.False(game.Shows("Departed"));
            game.Click("Battles");
            Assert.True(game.Shows("Departed") && game.Shows(departed), game.Text);
            game.Click("Town");
            Assert.True(game.Shows("Rations are low") && game.Shows("Only 3 left."), game.Text);
            game.Click("Production");
            // The Production tab shows the countdown from ShopTickSecondsLeft and the mine's
            // level.
            Assert.True(game.Shows($"Next batch in {v.ShopTickSecondsLeft()}s") && game.Shows("Mine  Lv 1"), game.Text);
            Assert.False(game.Shows("Departed") || game.Shows("Recorded trips"));
        }

        // ---------------- 18. the end ----------------

        [Fact]
        public void The_final_boss_slain_opens_the_ending_and_the_end_begins_a_new_tale_with_prestige()
        {
            using var game = Enter();
            var v = game.Village;
            v.State.Inventory[v.Data.Rules.Food.Item] = 1000;
            var party = Party(v, 1e5);
            // Routes.Find lists the sites from the start node to the lair in order; one strong
            // party clears each in turn, syncing to its end before starting the next.
            foreach (string site in Routes.Find(v.Data, v.Data.Map.StartNode, Lair))
            {
                Assert.True(v.StartExpedition(party, site, ExpeditionDifficulty.Normal, null).Ok, site);
                v.SyncTime(v.State.ExpeditionRuns.Last().CompletesAt);
            }
            Assert.True(v.State.Finished);
            game.Run(0.2f);
            Assert.True(game.Shows("THE LONG NIGHT ENDS") && game.Shows("Dawn returns to Oakvale."), game.Text);
            // The ending screen opens instead of the last report.
            Assert.False(game.Shows("Expedition report"));
            // NextPrestige is read now, while the finished village is still at hand, since the new
            // village must match it.
            var next = v.NextPrestige();

            game.Click("Return to Title");
            Assert.Null(game.Village);
            game.Click("Continue");
            game.Click("...");
            game.Click("Settings");
            game.Click("The End: begin a new tale");
            Assert.True(game.Shows($"Prestige: +{v.PrestigeGain} points"), game.Text);
            game.Click("Begin a new tale");
            game.Click("Begin anew");

            var heir = game.Village;
            Assert.NotSame(v, heir);
            // The new village keeps the name, is not finished, and carries the predicted prestige
            // with one run.
            Assert.Equal(("Oakvale", false, next.Level, next.Xp, 1), (heir.State.Name, heir.State.Finished, heir.State.Prestige.Level, heir.State.Prestige.Xp, heir.State.Prestige.Runs));
            Assert.True(game.Shows($"A new village rises. Prestige level {next.Level}."), game.Text);
            Assert.Equal(2, game.Session.Slots().Count);
            game.Click("...");
            game.Click("Settings");
            Assert.True(game.Shows($"Prestige level {next.Level} after 1 tale"), game.Text);
            Assert.False(game.Shows("The End: begin a new tale"));
        }

        // ---------------- 19. autosave ----------------

        [Fact]
        public void A_change_is_autosaved_after_twenty_seconds_keeping_the_last_good_copy()
        {
            using var game = Enter();
            var v = game.Village;
            // Enter has already written this file, so its gold matches the village's.
            string file = SaveStore.PathFor(SaveStore.CurrentId);
            string saved = File.ReadAllText(file);
            Assert.Equal(v.State.Gold, SaveGame.Peek(saved).Gold);

            game.TapTown(StoreSpot.x, StoreSpot.y);
            game.Click("Materials");
            game.Click(game.Elements().Last(e => e.ClassListContains("store-tile") && e.tooltip?.StartsWith("Ore") == true));
            // Selling all the ore changes gold, so the state now differs from the file.
            game.Click("Sell all");
            int gold = v.State.Gold;
            Assert.NotEqual(SaveGame.Peek(saved).Gold, gold);

            // Fifteen seconds in, the file is still the old text.
            game.Run(15);
            Assert.Equal(saved, File.ReadAllText(file));
            game.Run(5);
            // By twenty seconds the file holds the new gold and the previous text has moved to the
            // .bak copy.
            Assert.Equal(gold, SaveGame.Peek(File.ReadAllText(file)).Gold);
            Assert.Equal(saved, File.ReadAllText(file + ".bak"));
        }

        // ---------------- 20. town life ----------------

        /// <summary>A member of the town's audio host.</summary>
        private static T Audio<T>(string field) => (T)typeof(TownAudio).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(UnityEngine.Object.FindAnyObjectByType<TownAudio>());

        /// <summary>
        /// The voices field holds a list and the other fields arrays, so each is read as its own
        /// type.
        /// </summary>
        private static AudioSource[] Sources(string field) =>
            field == "voices" ? Audio<List<AudioSource>>(field).ToArray() : Audio<AudioSource[]>(field);

        /// <summary>
        /// Only sources playing above a quarter volume count, so a quiet or fading source does not
        /// count as playing.
        /// </summary>
        private static bool Playing(string field, string clip) =>
            Sources(field).Any(s => s.isPlaying && s.volume > 0.25f && s.clip?.name == clip);

        /// <summary>The frames an effect sprite shows over a second and a half of frames.</summary>
        private static HashSet<string> Frames(GameScreen game, string prefix)
        {
            var seen = new HashSet<string>();
            // Each frame adds every element whose background texture name starts with the prefix;
            // the set keeps no order and no repeats.
            for (int i = 0; i < 30; i++)
            {
                game.Run(0.05f);
                foreach (var e in game.Elements())
                    if (e.style.backgroundImage.value.texture?.name is string n && n.StartsWith(prefix)) seen.Add(n);
            }
            return seen;
        }

        [Fact]
        public void The_town_plays_its_sounds_and_its_effects_step_their_frames()
        {
            using var game = Enter();
            var v = game.Village;
            var miner = v.State.Heroes[0];
            miner.Profession = "profession.miner";
            Assert.True(v.Assign(miner.Id, "building.mine").Ok);

            game.Run(2);
            Assert.True(Playing("music", "town_music") && Playing("ambience", "town_ambience"));
            // With a miner at work, the dust effect steps through exactly two frames.
            Assert.Equal(new[] { "town_fx_dust_0", "town_fx_dust_1" }, Frames(game, "town_fx_dust").OrderBy(n => n));

            game.TapTown(MineSpot.x, MineSpot.y);
            Assert.True(game.Shows("MINE"), game.Text);
            // The placeholder clip is a quarter second long: the voice has played it through by now.
            Assert.Contains(Sources("voices"), s => s.clip?.name == "town_mine" && s.volume > 0.25f);
            game.Click("Leave");

            game.TapTown(GateSpot.x, GateSpot.y);
            Assert.Equal(new[] { "world_fx_glow_0", "world_fx_glow_1" }, Frames(game, "world_fx_glow").OrderBy(n => n));

            game.Click("...");
            game.Click("Return to title");
            Assert.True(game.Shows("Continue"), game.Text);
            Assert.InRange(Sources("music").Max(s => s.volume), 0.01f, 0.34f); // fading, not cut
            game.Run(2);
            // Two seconds later the fade has reached silence, the voices have stopped and the
            // title piece is loaded.
            Assert.All(Sources("music").Concat(Sources("ambience")), s => Assert.Equal(0f, s.volume));
            Assert.DoesNotContain(Sources("voices"), s => s.isPlaying);
            Assert.Equal("title_epic", Audio<AudioSource>("piece").clip.name);
        }

        // ---------------- 21. hero art ----------------

        [Fact]
        public void A_heros_sheet_is_recoloured_through_the_palettes_of_its_appearance()
        {
            using var game = Enter();
            var v = game.Village;
            var h = v.State.Heroes[0];
            h.Name = "Testhero"; // hero names may repeat: this one is told apart on screen
            var art = v.Data.Classes[h.Class].Art;
            var (sprite, portrait) = (art.Sprite, art.Portrait);
            // A folder under Resources; the art paths set below are relative to it.
            string dir = Path.Combine(Application.dataPath, "Resources", "test-only");
            Directory.CreateDirectory(dir);
            // A GUID in the name keeps each run's sheet file separate.
            string sheet = Path.Combine(dir, "hero-sheet-" + Guid.NewGuid().ToString("N"));
            // Four source colours laid out as a 2x2 sheet.
            var source = new[] { "#F1C27D", "#6B4423", "#1B2D66", "#FF00FF" }.Select(ArtLibrary.Parse).ToArray();
            File.WriteAllBytes(sheet + ".png", Png(2, 2, source));
            try
            {
                // Sprite and portrait both point at the test sheet, and the original paths are put
                // back in finally.
                art.Sprite = art.Portrait = "test-only/" + Path.GetFileName(sheet);
                h.Appearance = new Dictionary<string, string>
                    { ["skin"] = "palette.skin.dark", ["hair"] = "palette.hair.red", ["cloth"] = "palette.cloth.green" };
                // The colours after the chosen skin, hair and cloth palettes; the fourth is the
                // same in both lists, so it passes through unchanged.
                var expected = new[] { "#8D5524", "#B5421F", "#1A4A50", "#FF00FF" }.Select(ArtLibrary.Parse).ToArray();
                // Checked on the recoloured texture itself and then on the picture shown on the
                // hero card.
                Assert.Equal(expected, ArtLibrary.Hero(v.Data, h).GetPixels32());

                game.TapTown(CastleSpot.x, CastleSpot.y);
                ShowAllHeroes(game);
                var shown = (Texture2D)game.Holding("hero-card", h.Name).Q<Image>().image;
                Assert.Equal(expected, shown.GetPixels32());
            }
            finally
            {
                (art.Sprite, art.Portrait) = (sprite, portrait);
                // Only the PNG is deleted; the folder stays.
                File.Delete(sheet + ".png");
            }
        }

        /// <summary>A small RGBA PNG of the pixels (bottom row first, as Unity keeps them).</summary>
        private static byte[] Png(int w, int h, Color32[] pixels)
        {
            var raw = new MemoryStream();
            // Rows are written top first, reversing the bottom-first order, and each row starts
            // with filter byte 0, meaning no filtering.
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                // Each pixel is written as four bytes: r, g, b, a.
                for (int x = 0; x < w; x++) { var c = pixels[y * w + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
            var packed = new MemoryStream();
            // The image data is zlib compressed; leaveOpen keeps packed usable after disposing z
            // flushes the data.
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            // The fixed eight-byte signature every PNG file opens with.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // Writes a 32-bit value high byte first, the byte order PNG uses for lengths and CRCs.
            void Int(uint n) => png.Write(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n });
            void Chunk(string type, byte[] data)
            {
                Int((uint)data.Length);
                // The CRC covers the chunk type and data but not the length.
                var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(body);
                // Bitwise CRC-32 with the reflected polynomial, starting from all ones and
                // inverted when written.
                uint crc = 0xFFFFFFFF;
                foreach (byte b in body)
                {
                    crc ^= b;
                    for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
                Int(~crc);
            }
            // Width and height are written as 32-bit values with only the low byte set, so both
            // must be under 256; then bit depth 8, colour type 6 (RGBA), default compression and
            // filter, and no interlace.
            Chunk("IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, 8, 6, 0, 0, 0 });
            Chunk("IDAT", packed.ToArray());
            // An empty IEND chunk ends the file.
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }
    }
}
