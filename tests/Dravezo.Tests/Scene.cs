/*
 * Sets up tests that drive the game through its real objects. Scene copies Assets into a new
 * temporary folder and points the working directory and console output there. It then builds the
 * form, renderer and game in a fixed order, and Dispose undoes these steps in reverse. Save writes
 * save.dat as a series of BinaryFormatter objects, with a block marker before each value, and
 * reads it back by the type of each object. World generates the wilderness map once and searches
 * it for tiles that suit a test. A typical test writes a Save, calls Continue, sends keys, then
 * reads the result through Saved or Output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using SlimDX.Windows;
using Solnevex.Dravezo;
using Solnevex.Dravezo.Interfaces;
using Solnevex.Utilities;
using Xunit;

// Every scene changes the working directory and standard output of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravezo.Tests
{
    /// <summary>
    /// The program as Program.Main joins it (RenderForm, Renderer(form, "Assets/Shaders"),
    /// Game(form, renderer, saveFolder), InitialiseScene), run in a folder of its own that holds a
    /// copy of Assets and the save folder. Standard output, where the interface prints the HUD, is
    /// kept in Output.
    /// </summary>
    sealed class Scene : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each Scene gets its own folder
        /// name.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dravezo-" + Guid.NewGuid().ToString("N"));
        public readonly string SaveFolder;
        public readonly RenderForm Form;
        public readonly Renderer Renderer;
        public readonly Game Game;
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// This is read when the field is initialised, before the constructor calls SetOut, so it
        /// still holds the real output for Dispose to restore.
        /// </summary>
        private readonly TextWriter standardOutput = Console.Out;

        public Scene(Action<string> changeAssets = null)
        {
            // The copy comes first so changeAssets can edit it before anything loads it, while the
            // assets under Bin stay unchanged.
            Copy(Path.Combine(Bin, "Assets"), Path.Combine(Folder, "Assets"));
            changeAssets?.Invoke(Path.Combine(Folder, "Assets"));
            SaveFolder = Directory.CreateDirectory(Path.Combine(Folder, "Saves")).FullName;
            // This must run before the Renderer is built, so that "Assets/Shaders" resolves inside
            // Folder rather than Bin.
            Directory.SetCurrentDirectory(Folder);
            // Output is redirected before the form, renderer and game exist, so text printed while
            // they are built is captured too.
            Console.SetOut(output);
            Form = new RenderForm("Dravezo 1.0.0");
            Renderer = new Renderer(Form, "Assets/Shaders");
            Game = new Game(Form, Renderer, SaveFolder);
            Renderer.InitialiseScene();
        }

        /// <summary>
        /// The text builds up over the whole scene and is never cleared, so a test sees everything
        /// printed since construction.
        /// </summary>
        public string Output { get { return output.ToString(); } }

        public void Key(Keys key)
        {
            Game.KeyDown(new KeyEventArgs(key));
        }

        /// <summary>
        /// Each character goes to KeyPress only, with no KeyDown, in the order given.
        /// </summary>
        public void Type(string text)
        {
            foreach (char c in text)
                Game.KeyPress(new KeyPressEventArgs(c));
        }

        /// <summary>Main menu: Tab Tab Return is Continue.</summary>
        public void Continue()
        {
            Key(Keys.Tab);
            Key(Keys.Tab);
            Key(Keys.Return);
        }

        /// <summary>Continue from the given save.</summary>
        public void Continue(Save save)
        {
            // The file must be in place before Continue is chosen. The Assert fails the test if
            // the game did not reach Playing.
            save.Write(SaveFolder);
            Continue();
            Assert.Equal(GameState.Playing, Game.GameState);
        }

        /// <summary>The game as Game.Save writes it.</summary>
        public Save Saved()
        {
            // The game was built with SaveFolder, and Read parses save.dat from that same folder.
            Game.Save();
            return Save.Read(SaveFolder);
        }

        public Camera Camera
        {
            // The camera is read through reflection from the private field "camera". If that field
            // is renamed, GetField returns null and this getter throws.
            get { return (Camera)typeof(Game).GetField("camera", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game); }
        }

        public void Dispose()
        {
            // Objects are disposed in reverse order of construction. The working directory goes
            // back to Bin before Folder is deleted, since the process cannot delete its own
            // current directory. An IOException leaves the folder behind in temp.
            Game.Dispose();
            Renderer.Dispose();
            Form.Dispose();
            Console.SetOut(standardOutput);
            Directory.SetCurrentDirectory(Bin);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// The copy is recursive. File.Copy does not overwrite, so the target must start empty,
        /// which the fresh Folder guarantees.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// save.dat block by block, in the order Game.Save writes it.
    /// </summary>
    sealed class Save
    {
        public static readonly MapKey Wilderness = new MapKey(MapType.Wilderness, 42);

        public uint Version = 1;
        public MersenneTwister Random = new MersenneTwister(7);
        public Player Player;
        /// <summary>
        /// The default time is noon on 1 January of year 1.
        /// </summary>
        public DateTime Time = new DateTime(1, 1, 1, 12, 0, 0);
        public List<Mobile> Mobiles = new List<Mobile>();
        public List<ItemRecord> Items = new List<ItemRecord>();

        public Save(Player player)
        {
            Player = player;
        }

        public static Player Hero(string name, Vector3 position, MapKey map)
        {
            return new Player(name, 0, position, map);
        }

        public static Player Hero(string name, Vector3 position)
        {
            return Hero(name, position, Wilderness);
        }

        public static object Block(int block)
        {
            // This converts the number into Game's private nested enum FileBlock, so each marker
            // is serialized with that enum type rather than as an int.
            return Enum.ToObject(typeof(Game).GetNestedType("FileBlock", BindingFlags.NonPublic), block);
        }

        public void Write(string folder)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            using (FileStream stream = File.Create(Path.Combine(folder, "save.dat")))
            {
                foreach (object value in new object[] { Block(0), Version, Block(1), Random, Block(2), Player, Block(3), Time, Block(4), (ulong)Mobiles.Count })
                    formatter.Serialize(stream, value);
                Mobiles.ForEach(mobile => formatter.Serialize(stream, mobile));
                formatter.Serialize(stream, Block(5));
                formatter.Serialize(stream, (ulong)Items.Count);
                Items.ForEach(item => formatter.Serialize(stream, item));
            }
        }

        public static Save Read(string folder)
        {
            Save save = new Save(null);
            BinaryFormatter formatter = new BinaryFormatter();
            using (FileStream stream = File.OpenRead(Path.Combine(folder, "save.dat")))
            {
                // Markers, version and counts are deserialized but dropped, so Version keeps its
                // default of 1. The last Player, random generator or time read wins, and Player
                // stays null if the file has none.
                while (stream.Position < stream.Length)
                {
                    object value = formatter.Deserialize(stream);
                    if (value is Player) save.Player = (Player)value;
                    else if (value is MersenneTwister) save.Random = (MersenneTwister)value;
                    else if (value is DateTime) save.Time = (DateTime)value;
                    else if (value is Mobile) save.Mobiles.Add((Mobile)value);
                    else if (value is ItemRecord) save.Items.Add((ItemRecord)value);
                }
            }
            return save;
        }

        public static Mobile Mobile(ulong identifier, MobileType type, Vector3 position, int health, int attack, int defence, bool inCombat)
        {
            // Health fills both Health and MaxHealth, and attack and defence fill both the base
            // and current values.
            return new Mobile
            {
                Identifier = identifier,
                Type = type,
                Position = position,
                InCombat = inCombat,
                GeneralStats = new GeneralStats { Health = health, MaxHealth = health },
                MeleeStats = new MeleeStats { BaseAttack = attack, Attack = attack, BaseDefence = defence, Defence = defence }
            };
        }

        public static ItemRecord Item(ulong identifier, int item, Vector3 position)
        {
            // The item number is cast to ItemType with no range check.
            return new ItemRecord { Identifier = identifier, Item = (ItemType)item, Position = position };
        }

        public static InventoryRecord Bag(int item, int quantity)
        {
            return new InventoryRecord { Item = (ItemType)item, Quantity = quantity };
        }
    }

    /// <summary>
    /// The maps the game builds, generated here the same way to find tiles for a scene.
    /// </summary>
    static class World
    {
        private static Map wilderness;

        public static Map Wilderness
        {
            // The map is generated on first use and then shared by every later test in the
            // process.
            get { return wilderness ?? (wilderness = Generate(MapType.Wilderness, 1025, 42)); }
        }

        public static Map Generate(MapType type, int size, uint seed)
        {
            Map map = new Map();
            // Generation takes the Save.Wilderness map key and a zero vector, whatever type and
            // seed are passed.
            Game.GenerateTerrain(map, type, size, seed, Save.Wilderness, new Vector3());
            return map;
        }

        /// <summary>Walkable, and neither stairs nor an entrance.</summary>
        public static bool Open(Map map, float x, float z)
        {
            ITerrain terrain = map.Terrain;
            // Coordinates pass through Game.Wrap with map.Size before the blocked and stairs
            // checks.
            x = Game.Wrap(x, map.Size);
            z = Game.Wrap(z, map.Size);
            return !Game.IsTileBlocked(terrain, x, z) && !Game.IsStairsDown(terrain, x, z) && !Game.IsStairsUp(terrain, x, z);
        }

        /// <summary>The first tile, row by row, that fits.</summary>
        public static Vector3 Find(Map map, Func<int, int, bool> fits)
        {
            // Tiles are scanned row by row, and the first fit is returned. For size 1025, z runs
            // from 2 to 1020 and x from 4 to 1020. If no tile fits, the method throws.
            for (int z = 2; z < map.Size - 4; z++)
                for (int x = 4; x < map.Size - 4; x++)
                    if (fits(x, z))
                        return new Vector3(x, 0, z);
            throw new InvalidOperationException("No such tile");
        }
    }
}
