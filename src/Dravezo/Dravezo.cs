namespace Solnevex.Dravezo
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using Solnevex.Dravezo.Interfaces;
    using Solnevex.Utilities;
    using SlimDX;
    using SlimDX.Windows;

    /// <summary>
    ///  A map
    /// </summary>
    [Serializable]
    public class Map
    {
        public Map()
        {
            this.Players = new Dictionary<ulong, Player>();
            this.Mobiles = new Dictionary<ulong, Mobile>();
            this.Items = new Dictionary<ulong, ItemRecord>();
        }
        
        /// <summary>
        /// Type
        /// </summary>
        public MapType Type { get; set; }

        /// <summary>
        /// Terrain
        /// </summary>
        public ITerrain Terrain { get; set; }

        /// <summary>
        /// Size
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Staircases
        /// </summary>
        private List<MapTransition> stairs = new List<MapTransition>();
        public IList<MapTransition> Stairs
        {
            get
            {
                return this.stairs;
            }
        }

        /// <summary>
        /// Where player starts on fresh entrance to this map
        /// </summary>
        public Vector3 PlayerSpawnPoint { get; set; }

        /// <summary>
        /// Players on this map
        /// </summary>
        public Dictionary<ulong, Player> Players { get; set; }

        /// <summary>
        /// Mobiles on this map
        /// </summary>
        public Dictionary<ulong, Mobile> Mobiles { get; set; }

        /// <summary>
        /// Items on this map
        /// </summary>
        public Dictionary<ulong, ItemRecord> Items { get; set; }
    }

    /// <summary>
    /// Wilderness terrain
    /// </summary>
    public class Wilderness : ITerrain
    {
        /// <summary>
        /// Height of landscape below which water is shown
        /// </summary>
        private const int WaterHeight = 30;

        /// <summary>
        /// Height of landscape from which rock is shown
        /// </summary>
        private const int RockHeight = 100;

        /// <summary>
        /// Height of landscape from which snow is shown
        /// </summary>
        private const int SnowHeight = 120;
        
        /// <summary>
        /// Map size
        /// </summary>
        private int size;

        /// <summary>
        /// Landscape store
        /// </summary>
        private MapTile[,] landscape;
        
        /// <summary>
        /// Mobiles within this terrain instance
        /// </summary>
        private List<Mobile> mobiles = new List<Mobile>();
        
        /// <summary>
        /// Random number generator
        /// </summary>
        private MersenneTwister random;

        public Wilderness(Map map, uint seed, int size)
        {
            if (size < 1)
            {
                throw new ArgumentOutOfRangeException("Minimum size of map is 1x1");
            }
            
            this.size = size;
            this.random = new MersenneTwister(seed);
            // Landscape is generated first so AddDungeons can test tiles for Blocked, then the
            // player is placed last so the spawn check sees the finished entrance walls and paths.
            // Reordering these calls would let entrances overwrite the spawn tile or be placed on
            // an unfilled array.
            this.InitialiseWilderness(map);
        }

        /// <summary>
        /// Map size
        /// </summary>
        public int Size
        {
            get
            {
                return this.size;
            }
        }
        
        /// <summary>
        /// Map
        /// </summary>
        public MapTile[,] Landscape
        {
            get 
            {
                return this.landscape;
            }
        }

        /// <summary>
        /// Mobiles
        /// </summary>
        public IList<Mobile> Mobiles
        {
            get
            {
                return this.mobiles;
            }
        }

        /// <summary>
        /// Setup wilderness for use
        /// </summary>
        /// <param name="map">
        /// The map.
        /// </param>
        private void InitialiseWilderness(Map map)
        {
            this.GenerateLandscape();
            this.AddDungeons(map);
            this.PlacePlayer(map);
        }

        /// <summary>
        /// Place player on a free tile, randomly
        /// </summary>
        /// <param name="map">
        /// The map.
        /// </param>
        private void PlacePlayer(Map map)
        {
            // Y is left at zero; only X and Z are randomised, so the spawn point always lies on
            // the ground plane.
            Vector3 playerPosition = default(Vector3);

            // Attempts are capped at Size * Size so a map with no free tiles still terminates; in
            // that case the last tried position is used even though it is blocked. For a 64 map
            // the cap is 4096 tries.
            int playerPlacementAttempts = 0;

            do
            {
                playerPosition.X = this.random.Next(this.Size);
                playerPosition.Z = this.random.Next(this.Size);

                ////check tile is passable
                playerPlacementAttempts++;
            }
            while (Game.IsTileBlocked(this, playerPosition) && playerPlacementAttempts < (this.Size * this.Size));
            
            map.PlayerSpawnPoint = playerPosition;
        }

        /// <summary>
        /// Generate a Dungeon in the wilderness
        /// </summary>
        /// <param name="map">The map the dungeon will be in</param>
        private void AddDungeons(Map map)
        {
            int placementAttempts = 0;
            // One entrance is wanted per unit of map size, so a 64 map aims for 64 entrances,
            // limited by the Size * Size attempt cap shared with failed picks.
            int featureCount = this.size;

            while (featureCount > 0 && placementAttempts < (this.size * this.size))
            {
                int x = random.Next(size);
                int z = random.Next(size);

                // Landscape is indexed [z, x], row first; keep this order in every access or tiles
                // will be read transposed on non-symmetric layouts.
                if ((landscape[z, x] & MapTile.Blocked) == 0)
                {
                    // A tile within two tiles of stairs is skipped, so two transitions never share
                    // one position and a new entrance's walls and path never cover earlier stairs.
                    bool nearStairs = false;
                    for (int dz = -2; dz <= 2; dz++)
                        for (int dx = -2; dx <= 2; dx++)
                            nearStairs |= Game.IsStairsDown(this, Game.Wrap(x + dx, this.size), Game.Wrap(z + dz, this.size));
                    if (!nearStairs)
                    {
                        // Direction 0 to 3 selects which side the path leaves from: 0 is +z, 1 is
                        // +x, 2 is -z, 3 is -x.
                        int direction = random.Next(4);
                        int type = random.Next(2);

                        switch (type)
                        {
                            case 0:
                                // The transition and the tile change must be added together; the
                                // stairs list and the StairsDown tile flag describe the same
                                // entrance and are expected to agree.
                                MapTransition stairsDown = new MapTransition
                                {
                                    Position = new Vector3(x, 0, z),
                                    Map = new MapKey(MapType.Dungeon, this.random.Next())
                                };

                                map.Stairs.Add(stairsDown);

                                this.PlaceDungeonEntrance(MapType.Dungeon, x, z, direction);
                                
                                break;

                            case 1:
                                MapTransition stairsCave = new MapTransition
                                {
                                    Position = new Vector3(x, 0, z),
                                    Map = new MapKey(MapType.Cave, this.random.Next())
                                };

                                map.Stairs.Add(stairsCave);

                                this.PlaceDungeonEntrance(MapType.Cave, x, z, direction);

                                break;
                        }
                        
                        // The count drops only when an entrance is placed, while attempts grow
                        // every loop, so failed picks still consume the attempt budget.
                        featureCount--;
                    }
                }
                
                placementAttempts++;
            }
        }

        /// <summary>
        /// Tunnel out entrance to a dungeon for player to walk to
        /// </summary>
        private void PlaceDungeonEntrance(MapType type, float x, float z, int direction)
        {
            // Every coordinate goes through Game.Wrap so entrances near an edge spill onto the
            // opposite side, matching the tiling height field. Clearing Blocked here makes the
            // stairs tile walkable even if it sat beside water.
            this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.StairsDown;

            if (type == MapType.Dungeon)
            {
                // A dungeon entrance is ringed by eight Blocked wall tiles; the chosen direction
                // then reopens one of them and lays a five-tile grass strip two tiles out so the
                // door connects to open ground.
                this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;
                this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;
                this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;

                this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;
                //middle tile
                this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;

                this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;
                this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;
                this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Blocked | MapTile.Outdoor | MapTile.Wall;

                switch (direction)
                {
                    case 0:
                        // Direction 0 reopens the wall at z + 1 and lays grass along row z + 2
                        // from x - 2 to x + 2.
                        this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.Grass;

                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        break;

                    case 1:
                        this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Outdoor | MapTile.Grass;

                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        break;

                    case 2:
                        this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.Grass;

                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x + 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        break;

                    case 3:
                        this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Outdoor | MapTile.Grass;

                        this.landscape[(int)Game.Wrap(z - 2, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        this.landscape[(int)Game.Wrap(z + 2, this.size), (int)Game.Wrap(x - 2, this.size)] = MapTile.Outdoor | MapTile.Grass;
                        break;
                }
            }
            else if (type == MapType.Cave)
            {
                switch (direction)
                {
                    case 0:
                        // A cave entrance has no walls; instead a straight grass path is cut
                        // outward until it meets a tile that is already plain Outdoor | Grass, or
                        // stairs, at the latest its own after wrapping around the map.
                        while (this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x, this.size)] != (MapTile.Outdoor | MapTile.Grass) && !Game.IsStairsDown(this, Game.Wrap(x, this.size), Game.Wrap(z + 1, this.size)))
                        {
                            this.landscape[(int)Game.Wrap(z + 1, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.Grass;
                            // Moving z lets the loop test the next tile outward; the parameters
                            // are local copies, so the caller's position is unchanged.
                            z++;
                        }
                        break;

                    case 1:
                        while (this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x + 1, this.size)] != (MapTile.Outdoor | MapTile.Grass) && !Game.IsStairsDown(this, Game.Wrap(x + 1, this.size), Game.Wrap(z, this.size)))
                        {
                            this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x + 1, this.size)] = MapTile.Outdoor | MapTile.Grass;
                            x++;
                        }

                        break;

                    case 2:
                        while (this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x, this.size)] != (MapTile.Outdoor | MapTile.Grass) && !Game.IsStairsDown(this, Game.Wrap(x, this.size), Game.Wrap(z - 1, this.size)))
                        {
                            this.landscape[(int)Game.Wrap(z - 1, this.size), (int)Game.Wrap(x, this.size)] = MapTile.Outdoor | MapTile.Grass;
                            z--;
                        }
                        break;

                    case 3:
                        while (this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x - 1, this.size)] != (MapTile.Outdoor | MapTile.Grass) && !Game.IsStairsDown(this, Game.Wrap(x - 1, this.size), Game.Wrap(z, this.size)))
                        {
                            this.landscape[(int)Game.Wrap(z, this.size), (int)Game.Wrap(x - 1, this.size)] = MapTile.Outdoor | MapTile.Grass;
                            x--;
                        }
                        break;
                }
            }
        }
        
        /// <summary>
        /// Generate a map of terrain
        /// </summary>
        private void GenerateLandscape()
        {
            int x, y;
            // Roughness scales with map size, so a 64 map uses 16. This is well above the 0 to 1
            // range named on Generate, giving strong displacement that Rectify then clamps.
            double roughness = this.size / 4.0;

            // The height field is one larger than the map in each direction, and only the first
            // size rows and columns are read below.
            double[,] landscape = this.Generate(this.size, this.size, roughness);

            this.landscape = new MapTile[this.size, this.size];

            for (y = 0; y < size; y++)
            {
                for (x = 0; x < size; x++)
                {
                    // Heights in 0 to 1 are scaled to 0 to 127, so a height of 0.5 gives 63.5,
                    // which is grass. Values below 30 become water, 100 up to 119.99 become rock,
                    // and 120 up to 127 become snow.
                    double height = landscape[y, x] * 127;

                    MapTile tile;
                    if (height < WaterHeight)
                    {
                        tile = MapTile.Blocked | MapTile.Outdoor | MapTile.Water;
                    }
                    else if (height >= RockHeight && height < SnowHeight)
                    {
                        tile = MapTile.Blocked | MapTile.Outdoor | MapTile.Rock;
                    }
                    else if (height >= SnowHeight)
                    {
                        tile = MapTile.Blocked | MapTile.Outdoor | MapTile.Snow;
                    }
                    else
                    {
                        tile = MapTile.Outdoor | MapTile.Grass;
                    }

                    this.landscape[y, x] = tile;
                }
            }
        }

        /// <summary>
        /// Generate a 2d height map of a given resolution using the diamond-square algorithm
        /// </summary>
        /// <param name="width">The width of the desired map</param>
        /// <param name="height">The height of the desired map</param>
        /// <param name="roughness">How rough the terrain is (0 to 1)</param>
        private double[,] Generate(int width, int height, double roughness)
        {
            double c1, c2, c3, c4;
            // Extra row and column give the recursion room to write x + 1 or y + 1 at the far edge
            // without going out of bounds.
            double[,] points = new double[width + 1, height + 1];
            
            //Parameters are heights for each corner of the array, make corners the same height for infinitely tiling array
            c1 = c2 = c3 = c4 = this.random.NextDouble();

            // Passing width + height as bigSize makes the first displacement scale roughly 1 ×
            // roughness, shrinking as the cells get smaller.
            this.DivideGrid(ref points, 0, 0, width, height, c1, c2, c3, c4, width + height, roughness);

            return points;
        }

        /// <summary>
        /// Divide the array to 
        /// Recursive process to build the terrain map
        /// </summary>
        /// <param name="points">Array to store the heights of all tiles</param>
        /// <param name="x">Starting point of the array on the X axis</param>
        /// <param name="y">Starting point of the array on the Y axis</param>
        /// <param name="width">Width of the current sub-array being processed</param>
        /// <param name="height">Height of the current sub-array being processed</param>
        /// <param name="c1">Top left corner height</param>
        /// <param name="c2">Top right corner height</param>
        /// <param name="c3">Bottom right corner height</param>
        /// <param name="c4">Bottom left corner height</param>
        /// <param name="bigSize">Largest dimension</param>
        /// <param name="roughness">Rough the terrain is</param>
        private void DivideGrid(ref double[,] points, double x, double y, double width, double height, double c1, double c2, double c3, double c4, double bigSize, double roughness)
        {
            double middle, edgeb, edged, edgec, edgea;
            // Flooring splits odd sizes unevenly. For a width of 5, the left part is 2 wide and
            // the right part is 3 wide, so the four sub-cells exactly cover the parent.
            double newWidth = Math.Floor(width / 2);
            double newHeight = Math.Floor(height / 2);

            // The recursion stops once both sides are at most 1. A width or height of 2 can still
            // reach the leaf through the other axis, which is why the leaf also fills the
            // neighbouring points.
            if (width > 1 || height > 1)
            {
                // Only the midpoint is displaced; the edge midpoints are plain averages, so
                // neighbouring cells share the same edge values and stay continuous.
                middle = ((c1 + c2 + c3 + c4) / 4) + Displace(newWidth + newHeight, bigSize, roughness); //Randomly displace the midpoint!
                edgea = (c1 + c2) / 2;
                edgeb = (c2 + c3) / 2;
                edgec = (c3 + c4) / 2;
                edged = (c4 + c1) / 2;

                //Ensure corners are within height constraints
                middle = this.Rectify(middle);
                // Clamping keeps every height in 0 to 1, which GenerateLandscape relies on when it
                // scales by 127.
                edgea = this.Rectify(edgea);
                edgeb = this.Rectify(edgeb);
                edgec = this.Rectify(edgec);
                edged = this.Rectify(edged);

                //Recursively repeat the process within these new boundaries until width and height are less than or equal to 1
                this.DivideGrid(ref points, x, y, newWidth, newHeight, c1, edgea, middle, edged, bigSize, roughness);
                this.DivideGrid(ref points, x + newWidth, y, width - newWidth, newHeight, edgea, c2, edgeb, middle, bigSize, roughness);
                this.DivideGrid(ref points, x + newWidth, y + newHeight, width - newWidth, height - newHeight, middle, edgeb, c3, edgec, bigSize, roughness);
                this.DivideGrid(ref points, x, y + newHeight, newWidth, height - newHeight, edged, middle, edgec, c4, bigSize, roughness);
            }
            else
            {
                double pointHeight = (c1 + c2 + c3 + c4) / 4;

                // Points are stored as [x, y], which is the transpose of how GenerateLandscape
                // reads them as [y, x]. The map is square, so only the orientation changes.
                points[(int)x, (int)y] = pointHeight;

                if (width == 2)
                {
                    points[(int)(x + 1), (int)y] = pointHeight;
                }

                if (height == 2)
                {
                    points[(int)x, (int)(y + 1)] = pointHeight;
                }

                if (width == 2 && height == 2)
                {
                    points[(int)(x + 1), (int)(y + 1)] = pointHeight;
                }
            }
        }

        /// <summary>
        /// Implementation of the displace function of the diamond-square algorithm
        /// </summary>
        private double Displace(double smallSize, double bigSize, double roughness)
        {
            // The spread shrinks in proportion to the cell size. A cell whose halves sum to 8 on a
            // 128 grid with roughness 16 gives a spread of ±0.5.
            double max = (smallSize / bigSize) * roughness;

            return (random.NextDouble() - 0.5) * max;
        }

        /// <summary>
        /// Ensure the value is within a height constraint
        /// </summary>
        /// <param name="value">Value to be rectified</param>
        /// <returns>Rectified value</returns>
        private double Rectify(double value)
        {
            if (value < 0)
            {
                value = 0;
            }
            else if (value > 1)
            {
                value = 1;
            }

            return value;
        }

        /// <summary>
        /// Generate a terrain feature at a location
        /// </summary>
        /// <param name="random">Random number generator</param>
        /// <param name="count">Number of tiles in feature</param>
        /// <param name="x">X location</param>
        /// <param name="y">Y location</param>
        /// <param name="type">Type of tile</param>
        private void GenerateFeature(System.Random random, float count, int x, int y, MapTile type)
        {
            while (count > 0)
            {
                // Only Empty tiles are filled, and count drops only on a fill, so the walk
                // continues until count tiles have been placed. If too few Empty tiles remain, it
                // never stops.
                if (landscape[y, x] == MapTile.Empty)
                {
                    landscape[y, x] = type;
                    count--;
                }

                this.UpdateCoordinates(random, ref x, ref y);
            }
        }

        /// <summary>
        /// Update coordinates for placing terrain feature tiles
        /// </summary>
        /// <param name="random">Random number generator</param>
        /// <param name="x">X Coorindate</param>
        /// <param name="y">Y Coordinate</param>
        private void UpdateCoordinates(System.Random random, ref int x, ref int y)
        {
            // Thirteen outcomes give a 1 in 13 chance to jump to a random tile and 3 in 13 for
            // each of the four steps. Each step wraps at the edges so the walk tiles with the map.
            switch (random.Next(13))
            {
                // Relocate to new place
                case 0:
                    x = random.Next(this.size);
                    y = random.Next(this.size);
                    break;

                // Walk in 4 possible directions
                case 1:
                case 2:
                case 3:
                    y = y + 1;
                    if (y >= this.size)
                    {
                        y = y - this.size;
                    }

                    break;
                case 4:
                case 5:
                case 6:
                    x = x + 1;
                    if (x >= this.size)
                    {
                        x = x - this.size;
                    }

                    break;
                case 7:
                case 8:
                case 9:
                    y = y - 1;
                    if (y < 0)
                    {
                        y = y + this.size;
                    }

                    break;
                case 10:
                case 11:
                case 12:
                    x = x - 1;
                    if (x < 0)
                    {
                        x = x + this.size;
                    }

                    break;

                default:
                    break;
            }
        }
    }
    
    /// <summary>
    /// Game state
    /// </summary>
    public enum GameState
    {
        /// <summary>
        /// Show the menu
        /// </summary>
        MainMenu,

        /// <summary>
        /// About to start a game
        /// </summary>
        CharacterCreation,

        /// <summary>
        /// In a game
        /// </summary>
        Playing
    }

    [Serializable]
    public struct InventoryRecord 
    {
        public int Quantity;
        public ItemType Item;
    }

    public enum ItemType : ulong 
    {
        Invalid = ulong.MaxValue
    }
    
    public enum MapTile : ushort
    {
        Empty,
        Grass,
        Rock,
        Snow,
        Water,
        Wall,
        Dungeon,
        StairsDown,
        StairsUp,
        TileCount,
        /// <summary>
        /// Type values must stay below 16384 so they never collide with the Outdoor and Blocked
        /// flag bits. Tests for exact equality with Outdoor | Grass also depend on no other flags
        /// being set.
        /// </summary>
        Mask = 16383,   // Lower 14 bits hold the tile type
        Outdoor = 16384,
        Blocked = 32768
    }

    public enum MapType
    {
        Wilderness,
        Dungeon,
        Cave
    }

    public enum MobileType 
    {
        Rat,
        Wolf,
        Bear,
        Spider,
        Snake
    }
}
