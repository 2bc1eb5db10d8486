/*
 * Drives the game's jobs through Scene, which holds a Game with its Renderer, Camera, save folder
 * and printed Output. Each test builds a Save first, usually placing the hero with World.Find on a
 * tile that meets the test's needs, then hands it to Continue. It then drives Key, Type,
 * MovePlayer, Activate, Equip, Drop or Update and reads the state back with Saved as plain
 * records. Messages and HUD calls reach scene.Output only after RenderGame, so every text check
 * follows a render.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Solnevex.Dravezo;
using Xunit;

namespace Dravezo.Tests
{
    /// <summary>
    /// The jobs of the game, one scene each, driven as Program drives the game.
    /// </summary>
    public class GameTests
    {
        /// <summary>
        /// Item type numbers, used as plain ints for Save.Bag and Save.Item and cast to ItemType
        /// where they are compared with read-back records; the printed names in the tests below,
        /// such as Gold Coin and Leather Armour, match them.
        /// </summary>
        private const int Dagger = 0, Sword = 1, Leather = 2, Gold = 4;

        [Fact]
        public void NewHeroTypedOnNewcharStartsAtTheWildernessSpawn()
        {
            using (Scene scene = new Scene())
            {
                // Tab then Return leaves the first screen for the main menu, which is checked
                // before any name is typed.
                scene.Key(Keys.Tab);
                scene.Key(Keys.Return);
                Assert.Equal(GameState.MainMenu, scene.Game.GameState);
                scene.Key(Keys.Tab);
                scene.Type("Anx");
                // Backspace takes back the x, so the name ends as Ann; the save must hold the
                // edited text, not every key pressed.
                scene.Key(Keys.Back);
                scene.Type("n");
                scene.Key(Keys.Tab);
                scene.Key(Keys.Return);

                Assert.Equal(GameState.Playing, scene.Game.GameState);
                Save saved = scene.Saved();
                Assert.Equal("Ann", saved.Player.Name);
                Assert.Equal(Save.Wilderness, saved.Player.Map);
                Assert.Equal(World.Wilderness.PlayerSpawnPoint, saved.Player.Position);
            }
        }

        [Fact]
        public void ContinueLoadsTheSave()
        {
            using (Scene scene = new Scene())
            {
                // Any open wilderness tile will do, because the wolf three tiles east and the
                // sword on the hero's own tile only have to come back unchanged.
                Vector3 here = World.Find(World.Wilderness, (x, z) => World.Open(World.Wilderness, x, z));
                Save save = new Save(Save.Hero("Bea", here)) { Time = new DateTime(1, 1, 3, 8, 0, 0), Random = new Solnevex.Utilities.MersenneTwister(99) };
                save.Mobiles.Add(Save.Mobile(5, MobileType.Wolf, new Vector3(here.X + 3, 0, here.Z), 3, 2, 1, false));
                save.Items.Add(Save.Item(9, Sword, here));
                scene.Continue(save);

                Save saved = scene.Saved();
                Assert.Equal("Bea", saved.Player.Name);
                Assert.Equal(here, saved.Player.Position);
                Assert.Equal(save.Time, saved.Time);
                // A fresh generator with seed 99 gives the value the loaded one should give next,
                // so loading and reading back must draw no number from the save's generator.
                Assert.Equal(new Solnevex.Utilities.MersenneTwister(99).Next(), saved.Random.Next());
                Assert.Equal(MobileType.Wolf, saved.Mobiles.Single().Type);
                Assert.Equal(9UL, saved.Items.Single().Identifier);
            }
        }

        [Fact]
        public void ContinueWithoutASaveOrWithADeadHeroStartsANewHero()
        {
            using (Scene scene = new Scene())
            {
                // With no save in the folder, the game starts a default hero named Hero at the
                // spawn and puts mobiles on the map.
                scene.Continue();
                Save saved = scene.Saved();
                Assert.Equal("Hero", saved.Player.Name);
                Assert.Equal(World.Wilderness.PlayerSpawnPoint, saved.Player.Position);
                Assert.NotEmpty(saved.Mobiles);
            }
            using (Scene scene = new Scene())
            {
                Player dead = Save.Hero("Cid", World.Wilderness.PlayerSpawnPoint);
                // Health below zero marks the hero as dead, so Continue discards him and starts a
                // fresh Hero with health 4.
                dead.GeneralStats.Health = -1;
                scene.Continue(new Save(dead));
                Save saved = scene.Saved();
                Assert.Equal("Hero", saved.Player.Name);
                Assert.Equal(4, saved.Player.GeneralStats.Health);
            }
        }

        [Fact]
        public void MovingStepsOneTileStopsAtBlockedTilesAndTakesTheCamera()
        {
            Map world = World.Wilderness;
            // The tile must be open, with a blocked tile to the east and open tiles to the north
            // and north-west, so D is refused and W, A, S end one tile west of the start on the
            // same row.
            Vector3 here = World.Find(world, (x, z) => World.Open(world, x, z) && Game.IsTileBlocked(world.Terrain, x + 1, z) && World.Open(world, x, z + 1) && World.Open(world, x - 1, z + 1));
            using (Scene scene = new Scene())
            {
                scene.Continue(new Save(Save.Hero("Dov", here)));
                Vector3 camera = scene.Camera.Position;

                scene.Game.MovePlayer(1, 0);   // D into a blocked tile
                Assert.Equal(here, scene.Saved().Player.Position);
                scene.Game.MovePlayer(0, 1);   // W
                scene.Game.MovePlayer(-1, 0);  // A
                Assert.Equal(new Vector3(here.X - 1, 0, here.Z + 1), scene.Saved().Player.Position);
                scene.Game.MovePlayer(0, -1);  // S
                Assert.Equal(new Vector3(here.X - 1, 0, here.Z), scene.Saved().Player.Position);
                // Only the net move counts: the hero ends one tile west on the starting row, so
                // the camera shifts by -1 in X and keeps its Y and Z.
                Assert.Equal(new Vector3(camera.X - 1, camera.Y, camera.Z), scene.Camera.Position);
            }
        }

        [Fact]
        public void FightingKillsDropsLootAndMobilesInCombatChaseAndHit()
        {
            Map world = World.Wilderness;
            // Range(-4, 6) checks x-4 through x+1, which are the tiles the wolf walks over, the
            // hero's tile and the rat's tile.
            Vector3 here = World.Find(world, (x, z) => Enumerable.Range(-4, 6).All(i => World.Open(world, x + i, z)));
            using (Scene scene = new Scene(assets => File.WriteAllText(Path.Combine(assets, "loot.dat"), "# every rat drops gold\n0:4:100\n")))
            {
                Player hero = Save.Hero("Eve", here);
                // Fifty health lets the hero take the wolf's hits without dying within the test.
                hero.GeneralStats.Health = hero.GeneralStats.MaxHealth = 50;
                Save save = new Save(hero);
                save.Mobiles.Add(Save.Mobile(1, MobileType.Rat, new Vector3(here.X + 1, 0, here.Z), 0, 0, 0, false));
                save.Mobiles.Add(Save.Mobile(2, MobileType.Wolf, new Vector3(here.X - 4, 0, here.Z), 9, 100, 9, true));
                scene.Continue(save);

                // Moving into the rat's tile attacks the rat instead of moving, so the hero stays
                // put, the rat is gone and its gold lies where it stood.
                scene.Game.MovePlayer(1, 0);
                Save saved = scene.Saved();
                Assert.Equal(here, saved.Player.Position);
                Assert.DoesNotContain(saved.Mobiles, mobile => mobile.Position.Equals(new Vector3(here.X + 1, 0, here.Z)));
                ItemRecord loot = saved.Items.Single();
                Assert.Equal((ItemType)Gold, loot.Item);
                Assert.Equal(new Vector3(here.X + 1, 0, here.Z), loot.Position);
                scene.Game.RenderGame();
                Assert.Contains("You hit Rat", scene.Output);
                Assert.Contains("The Rat falls to the ground", scene.Output);

                // The wolf, in combat four tiles west, closes one tile per Update, so after two
                // Updates it is at x-2.
                scene.Game.Update();
                scene.Game.Update();
                Assert.Equal(here.X - 2, scene.Saved().Mobiles.Single(mobile => mobile.Identifier == 2).Position.X);
                // Four more Updates bring the wolf only to x-1, next to the hero, where it stops
                // and hits; the health range expects at least 2 of the 50 points to be lost.
                for (int i = 0; i < 4; i++)
                    scene.Game.Update();
                Assert.Equal(here.X - 1, scene.Saved().Mobiles.Single(mobile => mobile.Identifier == 2).Position.X);
                Assert.InRange(scene.Saved().Player.GeneralStats.Health, 0, 48);
            }
        }

        [Fact]
        public void StairsLeadIntoTheDungeonOfTheirSeedAndBackUp()
        {
            Map world = World.Wilderness;
            // Picks stairs into a dungeon that have an open tile south of them, so the hero can
            // start there one step away.
            MapTransition stairs = world.Stairs.First(s => s.Map.Type == MapType.Dungeon && World.Open(world, s.Position.X, s.Position.Z + 1));
            Vector3 beside = new Vector3(stairs.Position.X, 0, stairs.Position.Z + 1);
            Map dungeon = new Map();
            // Generating a 65-tile dungeon with the stairs' seed and entry point builds the map
            // the game should enter, so its spawn tells where the hero must land.
            Game.GenerateTerrain(dungeon, MapType.Dungeon, 65, stairs.Map.Seed, Save.Wilderness, stairs.Position);
            Vector3 up = dungeon.PlayerSpawnPoint;
            // A wolf in combat in the wilderness, on the tiles beside where the hero will stand below.
            Vector3 above = World.Find(world, (x, z) => Math.Abs(x - up.X) <= 1 && Math.Abs(z - up.Z) <= 1 && World.Open(world, x, z));
            using (Scene scene = new Scene())
            {
                Save save = new Save(Save.Hero("Fay", beside));
                // The wolf stands at wilderness coordinates next to the dungeon spawn, so the
                // health check after Update shows that it does not reach the hero below.
                save.Mobiles.Add(Save.Mobile(1, MobileType.Wolf, above, 9, 100, 9, true));
                scene.Continue(save);

                // Stepping north onto the stairs takes the hero down, and the Update after it
                // gives every mobile a turn.
                scene.Game.MovePlayer(0, -1);
                scene.Game.Update();
                Save saved = scene.Saved();
                Assert.Equal(stairs.Map, saved.Player.Map);
                Assert.Equal(up, saved.Player.Position);
                Assert.Equal(4, saved.Player.GeneralStats.Health);
                Assert.True(Game.IsStairsUp(dungeon.Terrain, up.X, up.Z));
                scene.Game.RenderGame();
                // The dungeon has no ambient light at all.
                Assert.Equal(new Vector4(0, 0, 0, 0), scene.Renderer.Ambient);

                int[][] steps = { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } };
                // Picks a neighbour of the spawn that is open and holds no mobile, comparing
                // wrapped coordinates for the 65-tile map; stepping off and back onto the up
                // stairs must return the hero to the wilderness.
                int[] step = steps.First(s => World.Open(dungeon, up.X + s[0], up.Z + s[1]) && !saved.Mobiles.Any(m => m.Position.X == Game.Wrap(up.X + s[0], 65) && m.Position.Z == Game.Wrap(up.Z + s[1], 65)));
                scene.Game.MovePlayer(step[0], step[1]);
                scene.Game.MovePlayer(-step[0], -step[1]);
                saved = scene.Saved();
                Assert.Equal(Save.Wilderness, saved.Player.Map);
                // The hero comes back on the stairs tile itself, not on the tile he started from.
                Assert.Equal(stairs.Position, saved.Player.Position);
            }
        }

        [Fact]
        public void PickingUpStacksToAHundredAndStopsAtFullBags()
        {
            Vector3 here = World.Find(World.Wilderness, (x, z) => World.Open(World.Wilderness, x, z));
            using (Scene scene = new Scene())
            {
                Player hero = Save.Hero("Gus", here);
                // A stack of 99 gold leaves room for just one more coin.
                hero.Inventory.Add(Save.Bag(Gold, 99));
                Save save = new Save(hero);
                // Items 0 and 1 are gold and item 2 is a dagger, all on the hero's tile; each
                // Activate picks up one of them.
                for (ulong i = 0; i < 3; i++)
                    save.Items.Add(Save.Item(i, i < 2 ? Gold : Dagger, here));
                scene.Continue(save);

                scene.Game.Activate();
                scene.Game.Activate();
                scene.Game.Activate();
                Save saved = scene.Saved();
                // The first coin tops the stack up to 100, the second starts a new stack of 1, and
                // the dagger takes a third slot.
                Assert.Equal(new[] { Save.Bag(Gold, 100), Save.Bag(Gold, 1), Save.Bag(Dagger, 1) }, saved.Player.Inventory);
                Assert.Empty(saved.Items);
            }
            using (Scene scene = new Scene())
            {
                Player hero = Save.Hero("Hal", here);
                // Ten bags of one sword each count as full, so the inventory stays at 10 and the
                // dagger stays on the ground.
                hero.Inventory.AddRange(Enumerable.Repeat(Save.Bag(Sword, 1), 10));
                Save save = new Save(hero);
                save.Items.Add(Save.Item(3, Dagger, here));
                scene.Continue(save);

                scene.Game.Activate();
                Save saved = scene.Saved();
                Assert.Equal(10, saved.Player.Inventory.Count);
                Assert.Equal((ItemType)Dagger, saved.Items.Single().Item);
                scene.Game.RenderGame();
                Assert.Contains("Your bags are full!", scene.Output);
            }
        }

        [Fact]
        public void EquippingSwapsTheWornItemAndItsStats()
        {
            using (Scene scene = new Scene())
            {
                Player hero = Save.Hero("Ida", World.Wilderness.PlayerSpawnPoint);
                hero.Inventory.AddRange(new[] { Save.Bag(Dagger, 1), Save.Bag(Sword, 1), Save.Bag(Leather, 1), Save.Bag(Gold, 3) });
                scene.Continue(new Save(hero));

                // Slot 0 is used every time because equipping takes the item out of its slot and
                // the slots behind it move up.
                scene.Game.Equip(0);   // Dagger
                scene.Game.Equip(0);   // Sword, the Dagger back in the bag
                scene.Game.Equip(0);   // Leather Armour
                scene.Game.Equip(0);   // Gold Coin
                Player saved = scene.Saved().Player;
                Assert.Equal((ItemType)Sword, saved.Weapon);
                Assert.Equal((ItemType)Leather, saved.Armour);
                // Stats follow what is worn: the sword gives Attack 3 over a BaseAttack of 1, and
                // the leather armour gives Defence 2.
                Assert.Equal(3, saved.MeleeStats.Attack);
                Assert.Equal(2, saved.MeleeStats.Defence);
                Assert.Equal(1, saved.MeleeStats.BaseAttack);
                // The dagger given back by the swap goes to the end of the bags, behind the gold
                // that could not be equipped.
                Assert.Equal(new[] { Save.Bag(Gold, 3), Save.Bag(Dagger, 1) }, saved.Inventory);
                scene.Game.RenderGame();
                Assert.Contains("You cannot equip Gold Coin", scene.Output);
                // The HUD's equipment call names the worn items by their display names.
                Assert.Contains("SetEquipment(Sword, Leather Armour)", scene.Output);
            }
        }

        [Fact]
        public void DroppingLaysOneItemOfTheSlotOnTheHerosTile()
        {
            Vector3 here = World.Wilderness.PlayerSpawnPoint;
            using (Scene scene = new Scene())
            {
                Player hero = Save.Hero("Jon", here);
                hero.Inventory.AddRange(new[] { Save.Bag(Gold, 5), Save.Bag(Dagger, 1) });
                scene.Continue(new Save(hero));

                // Drop takes one item from a slot, so five gold becomes four; the dagger's slot
                // empties and disappears, so the third call finds no slot 1 and changes nothing.
                scene.Game.Drop(0);
                scene.Game.Drop(1);
                scene.Game.Drop(1);    // an empty slot
                Save saved = scene.Saved();
                Assert.Equal(new[] { Save.Bag(Gold, 4) }, saved.Player.Inventory);
                // Sorting by type number keeps the check from depending on the order in which the
                // items were laid down.
                Assert.Equal(new[] { Dagger, Gold }, saved.Items.Select(item => (int)item.Item).OrderBy(item => item));
                Assert.All(saved.Items, item => Assert.Equal(here, item.Position));
                scene.Game.RenderGame();
                Assert.Contains("Dropped Dagger", scene.Output);
            }
        }

        [Fact]
        public void EachTickPassesTwentySecondsHealsEverySixtyAndSavesEveryThreeHundred()
        {
            using (Scene scene = new Scene())
            {
                Player hero = Save.Hero("Kim", World.Wilderness.PlayerSpawnPoint);
                hero.GeneralStats.Health = 1;
                Save save = new Save(hero);
                scene.Continue(save);
                // Any save left by Continue is deleted, so the file checks below tell whether a
                // tick wrote one.
                File.Delete(Path.Combine(scene.SaveFolder, "save.dat"));

                // Sixty ticks of twenty seconds make 1200 seconds; that brings one heal, from 1 to
                // 2, and no save yet.
                for (int i = 0; i < 60; i++)
                    scene.Game.Update();
                Assert.False(File.Exists(Path.Combine(scene.SaveFolder, "save.dat")));
                Save saved = scene.Saved();
                Assert.Equal(2, saved.Player.GeneralStats.Health);
                Assert.Equal(save.Time.AddSeconds(60 * 20), saved.Time);

                File.Delete(Path.Combine(scene.SaveFolder, "save.dat"));
                // Ticks 61 to 300 bring the count to three hundred, the point at which the game
                // saves.
                for (int i = 60; i < 300; i++)
                    scene.Game.Update();
                saved = Save.Read(scene.SaveFolder);
                // The written save holds the clock after 299 steps of twenty seconds, 5980 seconds
                // on, and its health stops at 4, the maximum SetHealth(4, 4) shows for a new hero.
                Assert.Equal(save.Time.AddSeconds(299 * 20), saved.Time);
                Assert.Equal(4, saved.Player.GeneralStats.Health);
                scene.Game.RenderGame();
                Assert.Contains("Game saved.", scene.Output);
            }
        }

        [Fact]
        public void EachFrameSendsTheHudAndLightsTheHeroByTheClock()
        {
            Vector3 here = World.Wilderness.PlayerSpawnPoint;
            using (Scene scene = new Scene())
            {
                Player hero = Save.Hero("Lea", here);
                hero.Inventory.Add(Save.Bag(Gold, 7));
                // At eighteen o'clock the scene should get the half-grey ambient and the warm hero
                // light checked below.
                Save save = new Save(hero) { Time = new DateTime(1, 1, 1, 18, 0, 0) };
                save.Items.Add(Save.Item(1, Dagger, here));
                scene.Continue(save);
                scene.Game.DisplayMessage("one");
                scene.Game.DisplayMessage("two");

                scene.Game.RenderGame();
                string hud = scene.Output;
                // Messages are joined with <br /> in the order they were sent, and the dagger on
                // the hero's tile shows as the ground item.
                foreach (string call in new[] { "SetDateTime(" + save.Time + ")", "SetName(Lea)", "SetHealth(4, 4)", "SetAttack(1, 1)", "SetDefence(1, 1)", "SetEquipment(Empty, Empty)", "SetInventory([Gold Coin (x7)])", "SetFPS(", "SetGroundItem(Dagger)", "SetMessages(one<br />two<br />)" })
                    Assert.Contains(call, hud);
                Assert.Equal(new Vector4(0.5f, 0.5f, 0.5f, 1), scene.Renderer.Ambient);
                // The hero's light sits 2 above his tile and 0.6 toward lower Z, with w 0, at
                // range 4.
                Assert.Equal(new Vector4(here.X, 2, here.Z - 0.6f, 0), scene.Renderer.LightPosition);
                Assert.Equal(new Vector3(0.75f, 0.65f, 0.5f), scene.Renderer.LightColour);
                Assert.Equal(4, scene.Renderer.LightRange);
            }
        }
    }
}
