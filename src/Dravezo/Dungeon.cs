/*
 * Builds a square cave level from a seed: cells are filled at random, smoothed into caves, and
 * then stair tiles are carved in and registered on the given Map. All randomness comes from one
 * MersenneTwister seeded in the constructor, so the same seed and size give the same layout and
 * stairs as long as the order and number of random calls stay the same. The grid is read through
 * Landscape, indexed [z, x], and Mobiles starts empty.
 */
using System.Collections.Generic;
using Solnevex.Utilities;
using Solnevex.Dravezo.Interfaces;

namespace Solnevex.Dravezo
{
    public class Dungeon : ITerrain
    {
        private int size;
        private MapTile[,] landscape;
        private MersenneTwister random;

        private List<Mobile> mobiles = new List<Mobile>();

        public Dungeon(Map map, MapKey parent, Vector3 location, uint seed, int size)
        {
            random = new MersenneTwister(seed);
            this.size = size;
            landscape = new MapTile[this.size, this.size];
            for (int z = 0; z < this.size; z++)
            {
                for (int x = 0; x < this.size; x++)
                {
                    landscape[z, x] = MapTile.Dungeon;
                }
            }
            // GenerateMap must run before PlaceStairs, since stair placement tests tiles for
            // blocking and carves through the generated walls.
            GenerateMap();
            PlaceStairs(map, parent, location);
        }


        public int Size { get { return size; } }
        public MapTile[,] Landscape { get { return landscape; } }
        public IList<Mobile> Mobiles { get { return mobiles; } }

        /// <summary>
        /// Puts one up staircase on any random tile, records it on the map as a transition back to
        /// parent and uses it as the player spawn point, then adds zero to three down staircases,
        /// each leading to a new dungeon key with a fresh random seed.
        /// </summary>
        private void PlaceStairs(Map map, MapKey parent, Vector3 location)
        {
            int x = random.Next(size);
            int z = random.Next(size);
            int d = random.Next(4);
            Vector3 pos = new Vector3(x, 0, z);
            MapTransition mapTransition = new MapTransition()
            {
                Position = pos,
                Map = parent
            };
            map.Stairs.Add(mapTransition);
            AddStairsToTerrain(x, z, d, MapTile.StairsUp);
            map.PlayerSpawnPoint = pos;

            Vector3 downstairs = new Vector3();

            for (int i = random.Next(4); i > 0; i--)
            {
                downstairs.X = random.Next(size);
                downstairs.Z = random.Next(size);
                d = random.Next(4);
                // Rerolls the spot up to size*size times while it is blocked; if every try fails,
                // the stairs still go on the last blocked spot, because AddStairsToTerrain
                // overwrites that tile.
                for (int j = size * size; Game.IsTileBlocked(this, downstairs) && j > 0; j--)
                {
                    downstairs.X = random.Next(size);
                    downstairs.Z = random.Next(size);
                }
                MapKey childMap = new MapKey(MapType.Dungeon, random.Next());
                map.Stairs.Add(new MapTransition()
                {
                    Position = downstairs,
                    Map = childMap
                });
                AddStairsToTerrain(downstairs.X, downstairs.Z, d, MapTile.StairsDown);
            }
        }

        /// <summary>
        /// Writes the stair tile, then walks from it in the chosen direction (0 is +z, 1 is +x, 2
        /// is -z, 3 is -x), turning blocked tiles into floor until an open one is met. For example
        /// direction 1 from x=3 with x=4 and 5 blocked and x=6 open clears 4 and 5 and stops there.
        /// </summary>
        private void AddStairsToTerrain(float x, float z, int direction, MapTile type)
        {
            landscape[(int)z, (int)x] = type;
            switch (direction)
            {
                case 0: while (Game.IsTileBlocked(this, x, Game.Wrap(z + 1, size))) { landscape[(int)Game.Wrap(z + 1, size), (int)x] = MapTile.Dungeon; z++; } break;
                case 1: while (Game.IsTileBlocked(this, Game.Wrap(x + 1, size), z)) { landscape[(int)z, (int)Game.Wrap(x + 1, size)] = MapTile.Dungeon; x++; } break;
                case 2: while (Game.IsTileBlocked(this, x, Game.Wrap(z - 1, size))) { landscape[(int)Game.Wrap(z - 1, size), (int)x] = MapTile.Dungeon; z--; } break;
                case 3: while (Game.IsTileBlocked(this, Game.Wrap(x - 1, size), z)) { landscape[(int)z, (int)Game.Wrap(x - 1, size)] = MapTile.Dungeon; x--; } break;
            }
        }

        private void GenerateMap()
        {
            
            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                {
                    int r = random.Next(100);
                    if (r < 50)
                    {
                        landscape[z, x] = MapTile.Blocked | MapTile.Wall;
                    } else
                    {
                        landscape[z, x] = MapTile.Dungeon;
                    }
                }
            }
            // Three smoothing passes count blocked cells in the 3x3 block around each cell, the
            // cell included: more than five makes it a wall, fewer than four makes it floor, and
            // four or five leave it unchanged. Cells change in place, so later cells in a pass see
            // earlier results.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int z = 0; z < size; z++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        int count = 0;
                        if (Game.IsTileBlocked(this, Game.Wrap(x - 1, size), Game.Wrap(z - 1, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x - 1, size), Game.Wrap(z, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x - 1, size), Game.Wrap(z + 1, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x, size), Game.Wrap(z - 1, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x, size), Game.Wrap(z, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x, size), Game.Wrap(z + 1, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x + 1, size), Game.Wrap(z - 1, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x + 1, size), Game.Wrap(z, size))) { count++; }
                        if (Game.IsTileBlocked(this, Game.Wrap(x + 1, size), Game.Wrap(z + 1, size))) { count++; }
                        if (count > 5) {
                            landscape[z, x] = MapTile.Blocked | MapTile.Wall;
                        } else if (count < 4)
                        {
                            landscape[z, x] = MapTile.Dungeon;
                        }
                    }
                }
            }
        }

        

    }
}
