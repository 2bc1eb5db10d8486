/*
 * Checks the rules the game tests rest on, each in isolation: Game.Move on a hand-built 3 x 3 map,
 * and Save's fallback and mending on load. It also covers the Camera view matrix,
 * MersenneTwister's output, the determinism and tile content of the World generators, and the
 * Renderer's caching of shaders and sprites by path. Most tests take their Game or Renderer from a
 * Scene; the move test uses only the Game, with its own Map and a Tiles terrain.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Solnevex.Dravezo;
using Solnevex.Dravezo.Interfaces;
using Solnevex.Utilities;
using Xunit;

namespace Dravezo.Tests
{
    /// <summary>
    /// The rules the jobs rest on: moves, saves, the generators and the renderer's caches.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The smallest terrain Move needs: a bare tile array, indexed [z, x].
        /// </summary>
        private sealed class Tiles : ITerrain
        {
            public MapTile[,] Landscape { get; set; }
        }

        [Fact]
        public void MoveReportsBlockedTilesMobilesAndStairsAndWrapsAtTheEdges()
        {
            MapTile[,] tiles = new MapTile[3, 3];                      // [z, x]
            tiles[0, 1] = MapTile.Blocked | MapTile.Wall;
            tiles[1, 0] = MapTile.StairsDown;
            tiles[1, 2] = MapTile.StairsUp;
            Map map = new Map { Size = 3, Terrain = new Tiles { Landscape = tiles } };
            map.Mobiles.Add(7, Save.Mobile(7, MobileType.Rat, new Vector3(2, 0, 2), 1, 1, 1, false));
            using (Scene scene = new Scene())
            {
                Game game = scene.Game;
                Vector3 origin = new Vector3(0, 0, 0);
                // From (0,0), moving east hits the wall at [0,1] and returns ulong.MaxValue - 1
                // with origin unchanged; north lands on StairsDown at [1,0] with MaxValue - 3;
                // west from x 0 wraps to x 2, onto StairsUp at [1,2], with MaxValue - 4; north to
                // (2,2) meets rat 7, whose identifier comes back with no move; south to the plain
                // tile (2,0) gives ulong.MaxValue.
                Assert.Equal(ulong.MaxValue - 1, game.Move(map, ref origin, 1, 0));
                Assert.Equal(new Vector3(0, 0, 0), origin);
                Assert.Equal(ulong.MaxValue - 3, game.Move(map, ref origin, 0, 1));
                Assert.Equal(new Vector3(0, 0, 1), origin);
                Assert.Equal(ulong.MaxValue - 4, game.Move(map, ref origin, -1, 0));
                Assert.Equal(new Vector3(2, 0, 1), origin);
                Assert.Equal(7UL, game.Move(map, ref origin, 0, 1));
                Assert.Equal(new Vector3(2, 0, 1), origin);
                Assert.Equal(ulong.MaxValue, game.Move(map, ref origin, 0, -1));
                Assert.Equal(new Vector3(2, 0, 0), origin);

                // Whatever stands on a blocked tile may always leave it.
                origin = new Vector3(1, 0, 0);
                // Starting on the wall at (1,0), moving south wraps Z from -1 to 2, onto a plain
                // tile.
                Assert.Equal(ulong.MaxValue, game.Move(map, ref origin, 0, -1));
                Assert.Equal(new Vector3(1, 0, 2), origin);
            }
        }

        [Fact]
        public void LoadFallsBackToANewGameForAForeignOrNewerSaveAndMendsAnOlderPlayer()
        {
            Vector3 here = World.Wilderness.PlayerSpawnPoint;
            using (Scene scene = new Scene())
            {
                // Text that is not a serialized save makes Continue start the default Hero.
                File.WriteAllText(Path.Combine(scene.SaveFolder, "save.dat"), "not a save");
                scene.Continue();
                Assert.Equal("Hero", scene.Saved().Player.Name);
            }
            using (Scene scene = new Scene())
            {
                // A save with Version 2 is dropped the same way.
                scene.Continue(new Save(Save.Hero("Max", here)) { Version = 2 });
                Assert.Equal("Hero", scene.Saved().Player.Name);
            }
            // A block this version does not read is skipped up to the next block, but a type that
            // no save holds is not created at all.
            foreach (object map in new object[] { "a map", new Version(1, 0) })
                using (Scene scene = new Scene())
                {
                    // A hero with MaxHealth 0 and BaseAttack 0, which the loader is expected to
                    // mend to 4 and 1.
                    Player old = Save.Hero("Ned", here);
                    old.GeneralStats.MaxHealth = 0;
                    old.MeleeStats.BaseAttack = 0;
                    old.MeleeStats.Attack = 3;
                    old.Weapon = (ItemType)1;
                    Save save = new Save(old);
                    save.Write(scene.SaveFolder);
                    byte[] rest = File.ReadAllBytes(Path.Combine(scene.SaveFolder, "save.dat"));
                    using (FileStream stream = File.Create(Path.Combine(scene.SaveFolder, "save.dat")))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        // Rebuilds the file: Block(0) and 1u take the place of the written save's
                        // first two objects, which are read past below, then Block(6) and the
                        // extra object go in before the rest of the written save is copied
                        // unchanged.
                        formatter.Serialize(stream, Save.Block(0));
                        formatter.Serialize(stream, 1u);
                        formatter.Serialize(stream, Save.Block(6));
                        formatter.Serialize(stream, map);
                        using (MemoryStream original = new MemoryStream(rest))
                        {
                            formatter.Deserialize(original);
                            formatter.Deserialize(original);
                            original.CopyTo(stream);
                        }
                    }
                    scene.Continue();
                    Player loaded = scene.Saved().Player;
                    if (map is Version)
                    {
                        Assert.Equal("Hero", loaded.Name);
                        continue;
                    }
                    Assert.Equal("Ned", loaded.Name);
                    Assert.Equal(4, loaded.GeneralStats.MaxHealth);
                    Assert.Equal(1, loaded.MeleeStats.BaseAttack);
                }
        }

        [Fact]
        public void TheCameraKeepsYUpForAnyViewThatIsNotStraightUpOrDown()
        {
            foreach (Camera camera in new[] { new Camera(0, 0, 0, 1, 0, 0), new Camera(0, 0, 0, 0, 1, 1) })
            {
                Assert.Equal(0, camera.ViewMatrix.M21, 5);
                Assert.True(camera.ViewMatrix.M22 > 0);
            }
        }

        [Fact]
        public void MersenneTwisterGivesTheReferenceSequence()
        {
            // 5489 is the well-known default seed of MT19937, and the first three outputs are that
            // generator's values.
            MersenneTwister random = new MersenneTwister(5489);
            Assert.Equal(new uint[] { 3499211612, 581869302, 3890346734 }, new[] { random.Next(), random.Next(), random.Next() });
            // Next(10) is expected to be the fourth raw output modulo 10: 3586334585 % 10 = 5.
            Assert.Equal(3586334585 % 10, (uint)random.Next(10));
            double value = random.NextDouble();
            // NextDouble is the fifth raw output divided by 2^32, which keeps it within [0, 1).
            Assert.Equal(545404204 / 4294967296.0, value, 9);
        }

        [Fact]
        public void WorldsAreTheSameForTheSameSeed()
        {
            Map world = World.Wilderness;
            // Regenerating with size 1025 and seed 42 must rebuild the wilderness tile for tile,
            // with the same spawn and stairs.
            Map again = World.Generate(MapType.Wilderness, 1025, 42);
            Assert.Equal(world.Terrain.Landscape.Cast<MapTile>(), again.Terrain.Landscape.Cast<MapTile>());
            Assert.Equal(world.PlayerSpawnPoint, again.PlayerSpawnPoint);
            Assert.Equal(world.Stairs.Select(s => s.Position), again.Stairs.Select(s => s.Position));
            // The bits under Mask give the tile kind, and the wilderness may hold only these six
            // kinds.
            MapTile[] kinds = world.Terrain.Landscape.Cast<MapTile>().Select(tile => tile & MapTile.Mask).Distinct().ToArray();
            Assert.Subset(kinds.ToHashSet(), new[] { MapTile.Water, MapTile.Grass, MapTile.Rock, MapTile.Snow, MapTile.Wall, MapTile.StairsDown }.ToHashSet());
            Assert.Contains(world.Stairs, s => s.Map.Type == MapType.Cave);
            Vector3[] entrances = world.Stairs.Select(s => s.Position).ToArray();
            Assert.All(entrances, e => Assert.True(Game.IsStairsDown(world.Terrain, e.X, e.Z)));
            // Every StairsDown tile in the whole 1025 x 1025 map must be an entrance listed in
            // Stairs, just as each entrance must be StairsDown.
            for (int z = 0; z < 1025; z++)
                for (int x = 0; x < 1025; x++)
                    if (Game.IsStairsDown(world.Terrain, x, z))
                        Assert.Contains(new Vector3(x, 0, z), entrances);
            Assert.False(Game.IsTileBlocked(world.Terrain, world.PlayerSpawnPoint));

            foreach (MapType type in new[] { MapType.Dungeon, MapType.Cave })
            {
                Map cave = World.Generate(type, 65, 1234);
                Assert.Equal(cave.Terrain.Landscape.Cast<MapTile>(), World.Generate(type, 65, 1234).Terrain.Landscape.Cast<MapTile>());
                Assert.NotEqual(cave.Terrain.Landscape.Cast<MapTile>(), World.Generate(type, 65, 1235).Terrain.Landscape.Cast<MapTile>());
                int walls = cave.Terrain.Landscape.Cast<MapTile>().Count(tile => tile == (MapTile.Blocked | MapTile.Wall));
                // Walls must cover between 422 and 3802 of the 4225 tiles, that is from a tenth to
                // nine tenths.
                Assert.InRange(walls, 65 * 65 / 10, 65 * 65 * 9 / 10);
                // Stairs[0] is the way up: it leads to the wilderness and sits on the spawn point,
                // which is a StairsUp tile.
                MapTransition up = cave.Stairs[0];
                Assert.Equal(Save.Wilderness, up.Map);
                Assert.Equal(cave.PlayerSpawnPoint, up.Position);
                Assert.True(Game.IsStairsUp(cave.Terrain, up.Position.X, up.Position.Z));
            }
        }

        [Fact]
        public void RendererLoadsEachShaderAndSpriteOnceAndSetsShadersAllOrNothing()
        {
            using (Scene scene = new Scene())
            {
                Renderer renderer = scene.Renderer;
                ulong terrain = renderer.LoadVertexShader("Assets/Shaders/terrain.fx", typeof(TerrainVertex), "VShader");
                // Shaders are cached by file, so loading terrain.fx again with another vertex type
                // and entry point returns the first id.
                Assert.Equal(terrain, renderer.LoadVertexShader("Assets/Shaders/terrain.fx", typeof(TextureVertex), "Other"));
                ulong colour = renderer.LoadVertexShader("Assets/Shaders/colour.fx", typeof(ColourVertex), "VShader");
                Assert.NotEqual(terrain, colour);
                ulong pixel = renderer.LoadPixelShader("Assets/Shaders/terrain.fx", "PShader");
                Assert.Equal(pixel, renderer.LoadPixelShader("Assets/Shaders/terrain.fx", "PShader"));
                Assert.Throws<FileNotFoundException>(() => renderer.LoadPixelShader("Assets/Shaders/none.fx", "PShader"));

                Assert.True(renderer.SetShaders(terrain, pixel));
                var shader = renderer.VertexShader;
                // An unknown pixel shader id makes SetShaders fail and leaves the vertex shader as
                // it was, so the pair is set together or not at all.
                Assert.False(renderer.SetShaders(colour, ulong.MaxValue - 1));
                Assert.Same(shader, renderer.VertexShader);

                ulong grass = renderer.CreateSprite("Assets/Textures/Terrain/grass.png", true);
                // Sprites are keyed by path alone, so a different flag on a later call does not
                // make a new sprite.
                Assert.Equal(grass, renderer.CreateSprite("Assets/Textures/Terrain/grass.png", false));
                Assert.NotEqual(grass, renderer.CreateSprite("Assets/Textures/Terrain/rock.png", true));
                Assert.Equal(new Vector2(16, 16), renderer.GetSpriteSize(grass));
                // A missing texture still gets an id, with size 0 x 0, and asking for it again
                // returns that same id.
                ulong missing = renderer.CreateSprite("Assets/Textures/missing.png", true);
                Assert.Equal(new Vector2(0, 0), renderer.GetSpriteSize(missing));
                Assert.Equal(missing, renderer.CreateSprite("Assets/Textures/missing.png", true));

                renderer.BeginScene();
                renderer.RenderCube(1, 0, 1, grass);
                renderer.RenderCube(2, 0, 1, missing);
                renderer.RenderSprite(grass, 0, 0, 0);
                renderer.RenderSky(100);
                renderer.Flush();
                renderer.SetAccumulationRenderTargets();
                renderer.DirectionalLight(new Vector3(0, 10, 0), new Vector3(1, 1, 1));
                // A directional light from (0, 10, 0) is stored as the unit direction pointing
                // down, with w 0.
                Assert.Equal(new Vector4(0, -1, 0, 0), renderer.LightPosition);
                // EndScene takes a buffer with 4 bytes for each pixel of the 800 x 600 window,
                // 1,920,000 bytes.
                Assert.True(renderer.EndScene(new byte[800 * 600 * 4]));

                // Each vertex is read from slot 0 at its field's offset, the colour as a colour.
                Assert.Equal(new[] { 12, 24 }, TerrainVertex.Elements.Skip(1).Take(2).Select(e => e.AlignedByteOffset));
                // The second and third elements sit 12 bytes apart, at offsets 12 and 24.
                Assert.Equal(new[] { 0, 0, 0, 1 }, TerrainVertex.Elements.Select(e => e.Slot));
                Assert.Equal(new[] { "POSITION", "COLOR" }, ColourVertex.Elements.Select(e => e.SemanticName));
            }
        }
    }
}
