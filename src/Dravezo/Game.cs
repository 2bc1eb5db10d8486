/*
 * Runs a single-player tile game session. It owns the cached maps, the player, one shared random
 * generator, item and mobile templates read from text files, and the game clock, and it forwards
 * window input to an embedded HTML interface. Button callbacks from that interface drive startup:
 * "continue" and "create_character" call StartGame, which loads assets, restores or generates the
 * game and builds the camera before GameState becomes Playing. After that, Update advances one
 * time step, RenderGame draws one frame, and MovePlayer, Activate, Drop and Equip change the
 * player and the current map. Save and Load write and read tagged BinaryFormatter blocks, and
 * GetMap and GenerateDungeon create maps lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Awesomium.Core;
using Solnevex.Dravezo.Interfaces;
using Solnevex.Utilities;
using SlimDX;

namespace Solnevex.Dravezo {

    public class Game : IDisposable {

        /// <summary>
        /// Each save section is preceded by one of these values as a serialised tag. Load switches
        /// on the tag to choose a reader. Tags it has no case for, such as Version after the header
        /// or Map, are skipped by reading forward to the next tag. The tag is serialised as its
        /// numeric value, so reordering members changes what the tags in existing saves mean.
        /// </summary>
        private enum FileBlock : uint {
            Version,
            Random,
            Player,
            Time,
            Mobiles,
            Items,
            Map
        }

        /// <summary>
        /// KeyDown and KeyUp call this Win32 function with type 0 to turn a virtual key code into a
        /// scan code, which they pass to the web view as the native key code.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint code, uint type);

        /// <summary>
        /// Activate refuses to open a new slot once the inventory list holds this many records.
        /// Stack quantities do not count towards the limit.
        /// </summary>
        public const int PlayerInventorySize = 10;
        /// <summary>
        /// The largest quantity one stackable inventory record reaches through Activate. Picking up
        /// the same item when every matching stack is full opens a new slot instead.
        /// </summary>
        public const int InventoryStackSize = 100;

        private const int MapXOffset = 0;
        private const int MapYOffset = 88;

        // The size of the map.
        private const int WildernessSize = 1025;
        /// <summary>
        /// Dungeon and cave maps use this side length and the wilderness uses WildernessSize. The
        /// value becomes map.Size, which Wrap uses as the modulus, so tile coordinates run from 0
        /// to size - 1.
        /// </summary>
        private const int DungeonSize = 65;

        private const ulong PlayerIdentifier = uint.MaxValue - 1;

        // Sprite stack layer for rendering the player.
        private const int SpritePlayerLayer = 1;

        // Sprite stack layer for rendering mobiles.
        private const int SpriteMobilesLayer = 2;

        // Sprite stack layer for rendering loot.
        private const int SpriteLootLayer = 3;

        // Sprite stack layer for rendering the map.
        private const int SpriteMapLayer = 4;

        // The save file name.
        private const string SaveFileName = "save.dat";

        /// <summary>
        /// Created at the end of StartGame. MovePlayer shifts it by the same delta as the player so
        /// it keeps its offset. Until StartGame has run it is null, so MovePlayer and RenderGame
        /// need StartGame first.
        /// </summary>
        private Camera camera;

        /// <summary>
        /// Set by CreateHero, Load or NewGame. RenderGame, Update and the input handlers
        /// dereference it without a null check.
        /// </summary>
        private Player player;

        private IRenderer renderer;

        /// <summary>
        /// Caches every generated map by type and seed. Update runs AI on all of them, while only
        /// the map named by player.Map is rendered and saved.
        /// </summary>
        private Dictionary<MapKey, Map> maps = new Dictionary<MapKey, Map>();

        // IDs for land tiles.
        private ulong[] landSprites;

        /// <summary>
        /// NewGame sets the clock to noon and Update advances it by 20 seconds. RenderGame derives
        /// the ambient light from its time of day.
        /// </summary>
        private DateTime time;

        // Number of time intervals since the player's health was last regenerated.
        private int healDelay;

        /// <summary>
        /// Counts Update calls. At 300 the game saves and the counter resets.
        /// </summary>
        private int saveDelay;

        // Rendering statistic.
        private long frames;

        // Time at which rendering started, in ticks.
        private long startTime;

        /// <summary>
        /// Disposing the game sets this to null. That is why the input and render paths test it
        /// before use.
        /// </summary>
        private UserInterface userInterface;
        private Form window;
        private ulong terrainVertexShader;
        private ulong terrainPixelShader;
        /// <summary>
        /// The folder where save.dat is written and read. The interface also receives it.
        /// </summary>
        private string saveGameFolder;
        /// <summary>
        /// One sprite shared by every ground item.
        /// </summary>
        private ulong itemSprite;
        /// <summary>
        /// The single generator for spawning, AI, combat, loot and level-ups. NewGame replaces it,
        /// and so does the Random block on Load, so a restored game continues the saved sequence.
        /// </summary>
        private MersenneTwister random;
        private Dictionary<ItemType, ItemTemplate> itemTemplates = new Dictionary<ItemType,ItemTemplate>();
        private Dictionary<MobileType, MobileTemplate> mobileTemplates = new Dictionary<MobileType,MobileTemplate>();
        /// <summary>
        /// Both id counters are shared by all maps. DropItem and SpawnMobile only skip ids already
        /// present in the target map.
        /// </summary>
        private ulong nextMobileId;
        private ulong nextItemId;
        /// <summary>
        /// Holds at most four formatted messages, oldest first. UpdateUserInterface shows them
        /// every frame.
        /// </summary>
        private List<string> messageBuffer = new List<string>();

        /// <summary>
        /// The game starts in MainMenu with mainmenu.html loaded. No map or player exists until an
        /// interface button leads to StartGame.
        /// </summary>
        public Game(Form window, IRenderer renderer, string saveFolderPath) {
            this.window = window;
            this.renderer = renderer;
            this.saveGameFolder = saveFolderPath;
            this.GameState = GameState.MainMenu;
            userInterface = new UserInterface(window, @"Assets/UserInterface", "mainmenu.html", saveFolderPath);
            userInterface.ButtonClick += new JSCallback(OnUserInterfaceButtonClick);
        }

        public GameState GameState { get; set; }

        /// <summary>
        /// The message is a composite format string, so literal braces must be doubled. Messages
        /// may carry HTML markup, since the log joins them with &lt;br /&gt; for the page. Once a
        /// fifth message arrives, the oldest is dropped.
        /// </summary>
        public void DisplayMessage(string message, params object[] args) {
            messageBuffer.Add(string.Format(message, args));
            if(messageBuffer.Count > 4) {
                messageBuffer.RemoveAt(0);
            }
        }

        /// <summary>
        /// Moves an entity on the specified map, relative to its orgin.
        /// </summary>
        /// <param name="map">The map to use for determining entity mobility.</param>
        /// <param name="origin">The current origin of the entity to move.</param>
        /// <param name="x">The amount to move in world units along the X axis.</param>
        /// <param name="z">The amount to move in world units along the Z axis.</param>
        /// <returns>ulong.MaxValue - 2 for player collision, ulong.MaxValue - 1 when blocked by a wall, ulong.MaxValue - 3 for stairs down, ulong.MaxValue - 4 for stairs up, ulong.MaxValue for any other move, otherwise the identifier of the mobile collided with.</returns>
        public ulong Move(Map map, ref Vector3 origin, int x, int z) {
            // When the entity already stands on a blocked tile, the offset is applied without
            // testing the destination and a plain move is reported. This means an entity placed on
            // a blocked tile is never stuck.
            if(IsTileBlocked(map.Terrain, origin)) {
                origin.X += x;
                origin.Z += z;
                origin = Wrap(origin, map.Size);
                return ulong.MaxValue;
            }
            // The destination is wrapped with Y forced to 0. For example, origin X 1024 plus 1 on
            // a 1025 map wraps to X 0. The collision tests below compare all three coordinates
            // exactly, so an entity with a non-zero Y never matches.
            Vector3 destination = Wrap(new Vector3(origin.X + x, 0, origin.Z + z), map.Size);
            if(!IsTileBlocked(map.Terrain, destination)) {
                // The player is tested before any mobile. A zero offset makes the destination
                // equal the origin, so the player moving by (0, 0) reports a collision with
                // itself.
                if(player != null && destination.X == player.Position.X && destination.Y == player.Position.Y && destination.Z == player.Position.Z) {
                    return ulong.MaxValue - 2;
                }

                // The first mobile found at the destination wins, in dictionary order. On any
                // collision, origin is left unchanged.
                foreach(Mobile mobile in map.Mobiles.Values) {
                    if(destination.X == mobile.Position.X && destination.Y == mobile.Position.Y && destination.Z == mobile.Position.Z) {
                        return mobile.Identifier;
                    }
                }

                // Origin is only replaced once the destination is known to be free of the player
                // and mobiles. The stairs tests then read the new tile.
                origin = destination;
                if(IsStairsDown(map.Terrain, origin.X, origin.Z)) {
                    return ulong.MaxValue - 3;
                } else if(IsStairsUp(map.Terrain, origin.X, origin.Z)) {
                    return ulong.MaxValue - 4;
                } else {
                    return ulong.MaxValue;
                }
            } else {
                // RunAI relies on this exact code to decide whether to try the other axis.
                return ulong.MaxValue - 1;
            }
        }

        /// <summary>
        /// Draws an empty scene whose only content is the interface bitmap, or nothing when the
        /// interface is gone.
        /// </summary>
        public void RenderMenu() {

            if(renderer != null) {
                renderer.BeginScene();
                if(userInterface != null) {
                    renderer.EndScene(userInterface.Bitmap);
                } else {
                    renderer.EndScene(null);
                }
            }
        }

        /// <summary>
        /// The periodic save runs before regeneration and AI, so the file holds the state left by
        /// the previous step. Save writes nothing unless GameState is Playing, but the "Game
        /// saved." message is added regardless.
        /// </summary>
        public void Update() {

            saveDelay++;
            if(saveDelay >= 300) {
                // Save periodically.
                Save();
                DisplayMessage("Game saved.");
                saveDelay = 0;
            }

            // Regenerate the players health.
            RegeneratePlayerHealth();

            // Update all mobile AI.
            UpdateMobiles();

            // Advance the game time by 20 seconds.
            time = time.AddSeconds(20);
        }

        /// <summary>
        /// A frame has four stages in order: a geometry pass into the deferred targets, a flush, a
        /// light pass into the accumulation targets, and the interface bitmap handed to EndScene.
        /// It needs the player, maps[player.Map] and the camera, so StartGame must have run.
        /// </summary>
        public void RenderGame() {

            if(renderer != null) {

                // The start time is taken on the first drawn frame, so the FPS figure is an
                // average since then.
                if(startTime == 0) {
                    startTime = DateTime.Now.Ticks;
                }
                ++frames;

                renderer.BeginScene();

                // Calculate ambient lighting.
                double dayInSeconds = 12 * 60 * 60;
                Vector4 ambientLight;

                Map map = maps[player.Map];
                if(IsOutdoor(map.Terrain, player.Position.X, player.Position.Z)) {
                    // With dayInSeconds set to twelve hours, light rises linearly from 0 at
                    // midnight to 1 at noon and falls back to 0 at the next midnight. At 06:00,
                    // 21600 / 43200 gives 0.5. At 18:00, (86400 - 64800) / 43200 also gives 0.5.
                    if(time.TimeOfDay.TotalSeconds < dayInSeconds) {
                        float dayRampUp = (float)(1.0 / dayInSeconds * time.TimeOfDay.TotalSeconds);
                        ambientLight = new Vector4(dayRampUp, dayRampUp, dayRampUp, 1.0f);
                    } else {
                        float dayRampDown = (float)(1.0 / dayInSeconds * ((2 * dayInSeconds) - time.TimeOfDay.TotalSeconds));
                        ambientLight = new Vector4(dayRampDown, dayRampDown, dayRampDown, 1.0f);
                    }
                } else {
                    // Indoors the ambient term is zero, so only the point light from RenderLights
                    // shows the scene.
                    ambientLight = new Vector4(0, 0, 0);
                }

                // The geometry is drawn and flushed before RenderLights switches to the
                // accumulation targets. The ambient value is handed to the renderer after the
                // light pass.
                RenderGeometry(map);
                renderer.Flush();
                RenderLights(ambientLight);
                renderer.Ambient = ambientLight;

                if(userInterface != null) {
                    // The page's JavaScript state is refreshed every frame, just before its bitmap
                    // is passed to EndScene.
                    UpdateUserInterface();
                    renderer.EndScene(userInterface.Bitmap);
                } else {
                    renderer.EndScene(null);
                }
            }

        }

        #region IDisposable Members

        /// <summary>
        /// Runs the managed cleanup, then tells the runtime that no finaliser needs to run for this
        /// instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Cleanup happens only when called from Dispose. Setting userInterface to null makes later
        /// input and render calls skip the interface, and the mobile templates are cleared.
        /// </summary>
        protected virtual void Dispose(bool managed) {
            if ( managed ) {
                if( userInterface != null ) {
                    userInterface.Dispose();
                    userInterface = null;
                }
                ReleaseMobileAssets();
            }
        }

        #endregion

        #region Private Methods

        private void SetRenderingMatrices(int width, int height, Vector3 playerPosition) {
            renderer.WorldMatrix = Matrix.Identity;
            renderer.ViewMatrix = camera.ViewMatrix;
            // The projection uses a 60-degree field of view, near plane 1 and far plane 1024.
            // Casting width to float avoids integer division, so 1280 x 720 gives an aspect ratio
            // of about 1.78 rather than 1.
            renderer.ProjectionMatrix = Matrix.PerspectiveFovLH(Maths.DegreesToRadians(60), (float)width / height, 1, 1024);
        }

        /// <summary>
        /// Terrain is limited to a radius around the player, while loot and mobiles are drawn for
        /// the whole map. The buffer is cleared and the matrices set before anything is drawn.
        /// </summary>
        private void RenderGeometry(Map map) {
            renderer.SetDeferredRenderTargets();
            renderer.ClearGeometryBuffer();

            SetRenderingMatrices(window.ClientSize.Width, window.ClientSize.Height, new Vector3(player.Position.X, 0, player.Position.Z));

            // These are the player's coordinates divided into blocks of 32 tiles, truncated
            // towards zero.
            int originX = (int)player.Position.X / 32;
            int originZ = (int)player.Position.Z / 32;
            // Render the map.
            RenderMap(map, player.Position);

            // Render the loot.
            RenderLoot(map, originX, originZ);

            // Render the mobiles.
            RenderMobiles(map, originX, originZ);

            // Render the player.
            renderer.RenderCube(player.Position.X, 1, player.Position.Z, player.Sprite);
        }

        private void RenderLights(Vector4 ambientLight) {
            renderer.SetAccumulationRenderTargets();
            // One warm point light sits two units above the player and 0.6 units towards negative
            // Z, so it follows the player every frame.
            Vector3 origin = new Vector3(player.Position.X-0, player.Position.Y + 2, player.Position.Z - 0.6f);
            renderer.PointLight(origin, new Vector3(0.75f, 0.65f, 0.5f), 4);
        }

        /// <summary>
        /// Pushes the player's state into JavaScript functions on the page by name, so the page
        /// must define SetDateTime, SetName and the other functions called here. Equipped and
        /// carried items are looked up in itemTemplates, so an item type without a template throws
        /// KeyNotFoundException.
        /// </summary>
        private void UpdateUserInterface() {
            if(userInterface != null) {
                // Get the state of the player.
                userInterface.WebView.CallJavascriptFunction("", "SetDateTime", new JSValue(time.ToString()));
                userInterface.WebView.CallJavascriptFunction("", "SetName", new JSValue(player.Name));
                userInterface.WebView.CallJavascriptFunction("", "SetHealth", new JSValue(player.GeneralStats.Health), new JSValue(player.GeneralStats.MaxHealth));
                userInterface.WebView.CallJavascriptFunction("", "SetAttack", new JSValue(player.MeleeStats.BaseAttack), new JSValue(player.MeleeStats.Attack));
                userInterface.WebView.CallJavascriptFunction("", "SetDefence", new JSValue(player.MeleeStats.BaseDefence), new JSValue(player.MeleeStats.Defence));
                string weaponName;
                if(player.Weapon != ItemType.Invalid) {
                    weaponName = itemTemplates[player.Weapon].Name;
                } else {
                    weaponName = "Empty";
                }
                string armourName;
                if(player.Armour != ItemType.Invalid) {
                    armourName = itemTemplates[player.Armour].Name;
                } else {
                    armourName = "Empty";
                }
                userInterface.WebView.CallJavascriptFunction("", "SetEquipment", new JSValue(weaponName), new JSValue(armourName));
                // One display string per inventory record. Stackable items show their quantity,
                // for example a record with quantity 12 shows its name followed by " (x12)".
                JSValue[] inventory = new JSValue[player.Inventory.Count];
                for(int i = 0; i < player.Inventory.Count; ++i) {
                    ItemTemplate template = itemTemplates[player.Inventory[i].Item];
                    string name = template.Name;
                    if(template.IsStackable) {
                        name += string.Format(" (x{0})", player.Inventory[i].Quantity);
                    }
                    inventory[i] = new JSValue(name);
                }
                userInterface.WebView.CallJavascriptFunction("", "SetInventory", new JSValue(inventory));

                // Compute the FPS.
                TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - startTime);
                // The rate is frames divided by elapsed seconds. For example, 600 frames in 10
                // seconds shows "60.00 16.667ms", where the second figure is 1000 / fps.
                double fps = frames / elapsed.TotalSeconds;
                string fpsText = string.Format("{0:0.00} {1:0.000}ms", fps, 1000 / fps);
                userInterface.WebView.CallJavascriptFunction("", "SetFPS", new JSValue(fpsText));

                // Update the status bar.
                Map map = maps[player.Map];
                // Only the first item found on the player's tile is named, even when several lie
                // there.
                ItemRecord item = GetGroundItem(map, player.Position);
                if(item != null) {
                    ItemTemplate template = itemTemplates[item.Item];
                    userInterface.WebView.CallJavascriptFunction("", "SetGroundItem", new JSValue(template.Name));
                } else {
                    userInterface.WebView.CallJavascriptFunction("", "SetGroundItem", new JSValue(string.Empty));
                }

                // Update the log.
                string messages = string.Empty;
                // Joins the buffer oldest first with HTML line breaks. DisplayMessage keeps at
                // most four entries, so the bound of four never cuts anything off.
                for(int i = 0; i < 4 && i < messageBuffer.Count; ++i) {
                    messages += messageBuffer[i] + "<br />";
                }
                userInterface.WebView.CallJavascriptFunction("", "SetMessages", new JSValue(messages));
            }
        }

        /// <summary>
        /// Draws a 65 x 65 block of cells centred on the player. Each cube is drawn at its
        /// unwrapped position while its tile is read from the wrapped one, so the world appears
        /// continuous across the map edge. For example, a player at X 2 on a 1025 map draws the
        /// cell at x offset -5 at X -3, using tile 1022.
        /// </summary>
        private void RenderMap(Map map, Vector3 playerPosition) {
            Vector3 cellPosition = new Vector3();
            Vector3 wrappedCellPosition = new Vector3();

            // Render the cells around the player.
            int renderRadius = 32;
            
            for(int z = -renderRadius; z <= renderRadius; z++) {
                for(int x = -renderRadius; x <= renderRadius; x++) {

                    cellPosition.X = playerPosition.X + x;
                    cellPosition.Z = playerPosition.Z + z;

                    // Wrap the cell position to ensure it is within the bounds
                    // of the map.
                    wrappedCellPosition = Wrap(cellPosition, map.Size);

                    // Landscape is indexed as [Z, X]. The mask strips flag bits to leave the tile
                    // kind. Rock and wall are raised to height 1, snow to 2, and every other kind
                    // stays at 0.
                    MapTile tile = map.Terrain.Landscape[(int)wrappedCellPosition.Z, (int)wrappedCellPosition.X] & MapTile.Mask;
                    float height = 0;
                    if(tile == MapTile.Rock || tile == MapTile.Wall) {
                        height = 1;
                    } else if(tile == MapTile.Snow) {
                        height = 2;
                    }

                    // The masked tile value indexes landSprites directly, so every masked value
                    // must be below MapTile.TileCount.
                    renderer.RenderCube(cellPosition.X, height, cellPosition.Z, landSprites[(ushort)tile]);
                }
            }
        }

        /// <summary>
        /// Generates a new game of the specified map type.
        /// </summary>
        /// <param name="seed">The seed.</param>
        /// <param name="map">The map.</param>
        private void NewGame(uint seed, Map map) {

            // Reseeding here makes terrain-independent randomness such as spawns, AI and combat
            // repeat for the same seed. The clock starts at noon on day 1.
            random = new MersenneTwister(seed);
            
            time = new DateTime(1, 1, 1, 12, 0, 0);

            // Mobiles are spawned before the hero exists, so their positions do not consider the
            // player's spawn point.
            SpawnMobiles(map);
            CreateNewHero("Hero", map.PlayerSpawnPoint, map.Terrain);
        }

        /// <summary>
        /// A linear scan over all ground items using exact float equality on all three coordinates.
        /// It returns the first match in dictionary order, or null when nothing is there.
        /// </summary>
        private ItemRecord GetGroundItem(Map map, Vector3 position) {
            foreach(ItemRecord itemRecord in map.Items.Values) {
                if(itemRecord.Position.X == position.X && itemRecord.Position.Y == position.Y && itemRecord.Position.Z == position.Z) {
                    return itemRecord;
                }
            }
            return null;
        }

        /// <summary>
        /// The position comes from the caller, but the player's map key is always the wilderness
        /// with seed 42.
        /// </summary>
        private void CreateNewHero(string name, Vector3 position, ITerrain map) {

            ulong spritePlayer = renderer.CreateSprite(@"Assets/Textures/player.png", true);

            player = new Player(name, spritePlayer, position, new MapKey(MapType.Wilderness, 42));
        }

        /// <summary>
        /// Fetching the map first generates it when needed, so its spawn point exists. The
        /// "create_character" command calls this before StartGame, and StartGame keeps this player
        /// in place of a loaded or newly created one.
        /// </summary>
        private void CreateHero(string name) {
            MapKey mapKey = new MapKey(MapType.Wilderness, 42);
            Map map = GetMap(mapKey);

            ulong spritePlayer = renderer.CreateSprite(@"Assets/Textures/player.png", true);

            player = new Player(name, spritePlayer, map.PlayerSpawnPoint, mapKey);
        }

        /// <summary>
        /// Every 60 Update calls, the player gains 1 health if below maximum. The counter resets
        /// even at full health, so healing cannot be saved up.
        /// </summary>
        private void RegeneratePlayerHealth() {
            ++healDelay;
            if(healDelay >= 60) {
                if(player.GeneralStats.Health < player.GeneralStats.MaxHealth) {
                    const int hp = 1;
                    player.GeneralStats.Health += hp;
                    DisplayMessage("You regenerate {0} health.", hp);
                }
                healDelay = 0;
            }
        }

        /// <summary>
        /// The first argument is the command, compared in lower case. "create_character" also needs
        /// the hero name as a second argument and does nothing without it.
        /// </summary>
        private void OnUserInterfaceButtonClick(object sender, JSCallbackEventArgs e) {
            if(e.Arguments.Length > 0) {
                string command = e.Arguments[0].ToString().ToLowerInvariant();
                switch(command) {
                    case "quit":
                        Application.Exit();
                        break;
                    case "new_hero":
                        userInterface.SetPage("newchar.html");
                        userInterface.WebView.Focus();
                        break;
                    case "continue":
                        userInterface.SetPage("ui.html");
                        // The page is switched before StartGame, and GameState becomes Playing
                        // only after StartGame returns. If StartGame throws, the state stays as it
                        // was and Save keeps refusing to write.
                        StartGame();
                        this.GameState = GameState.Playing;
                        break;
                    case "create_character":
                        if(e.Arguments.Length > 1) {
                            CreateHero(e.Arguments[1].ToString());
                            userInterface.SetPage("ui.html");
                            StartGame();
                            this.GameState = GameState.Playing;
                        }
                        break;
                    default:
                        // An unknown command shows a message box and is also logged in red.
                        MessageBox.Show(command);
                        DisplayMessage("<font color=\"#ff0000\">Unhandled UI command '{0}'</font>", command);
                        break;
                }
            }
        }

        /// <summary>
        /// The order of asset loading matters. Mobile templates must exist before LoadLootTables
        /// indexes them, and item templates must exist before Load, because LoadPlayer may read
        /// them. Terrain sprites fill landSprites, which RenderMap uses.
        /// </summary>
        private void StartGame() {

            LoadTerrainAssets("Assets");
            LoadMobileAssets("Assets");
            LoadItemAssets("Assets");
            LoadLootTables("Assets");

            Map map;
            // A player made by CreateHero is kept and replaces whatever Load or NewGame produced.
            // A new character therefore takes the place of the saved player, while the saved
            // clock, mobiles and items remain.
            Player extantPlayer = null;
            if(player != null) {
                extantPlayer = player;
            }
            // Load returns false when the file is missing, the header does not match, or a
            // SerializationException is thrown. In that case the wilderness map with seed 42 is
            // fetched and a new game is set up on it.
            if(Load(saveGameFolder) == false) {
                map = GetMap(new MapKey(MapType.Wilderness, 42));
                NewGame(42, map);
                if(extantPlayer != null) {
                    player = extantPlayer;
                }
            } else {
                map = GetMap(player.Map);
                if(extantPlayer != null) {
                    player = extantPlayer;
                }
            }

            // Restore the player's sprite and move the player off blocked tiles.
            if(player.GeneralStats.Health >= 0) {
                const string playerPath = @"Assets/Textures/player.png";
                player.Sprite = renderer.CreateSprite(playerPath, true);
                // Jitters the player by -1, 0 or +1 on each axis (random.Next(3) yields 0 to 2)
                // until it lands on a free tile. The loop repeats until it finds one.
                while(IsTileBlocked(maps[player.Map].Terrain, player.Position)) {
                    player.Position = new Vector3(player.Position.X + random.Next(3) - 1, 0, player.Position.Z + random.Next(3) - 1);
                }
            } else {
                CreateNewHero("Hero", map.PlayerSpawnPoint, map.Terrain);
            }

            // Compute mobile data.
            foreach(Mobile mobile in map.Mobiles.Values) {
                MobileTemplate template;
                if(mobileTemplates.TryGetValue(mobile.Type, out template)) {
                    mobile.Sprite = template.Sprite;
                } else {
                    mobile.Sprite = mobileTemplates[MobileType.Rat].Sprite;
                }
            }

            // Create an initial camera.
            camera = new Camera(player.Position.X, player.Position.Y + 6, player.Position.Z - 6,
                                player.Position.X, player.Position.Y, player.Position.Z);
        }

        /// <summary>
        /// Each side rolls uniformly from 0 to its base stat, and ties go to the attacker. With
        /// BaseAttack 3 against BaseDefence 1, the player rolls 0 to 3 and the mobile 0 to 1. The
        /// rolls read only the base stats, not the equipment-adjusted Attack and Defence.
        /// </summary>
        private void Attack(Player player, Mobile mobile) {

            int playerRoll = random.Next(this.player.MeleeStats.BaseAttack + 1);
            int mobileRoll = random.Next(mobile.MeleeStats.BaseDefence + 1);
            if(playerRoll >= mobileRoll) {
                DisplayMessage("You hit {0}", mobile.Type);

                // Marking the mobile as in combat switches RunAI from wandering to chasing and
                // attacking.
                mobile.InCombat = true;
                --mobile.GeneralStats.Health;

                // A mobile dies only when health goes below zero. One with 2 health therefore
                // falls on the third hit.
                if(mobile.GeneralStats.Health < 0) {
                    Map map = maps[player.Map];
                    Kill(map, mobile);
                }
            } else {
                DisplayMessage("You miss {0}", mobile.Type);
            }
        }

        /// <summary>
        /// The same roll rule with the roles reversed. A hit costs the player 1 health, and health
        /// below zero ends the game through Kill(Player).
        /// </summary>
        private void Attack(Mobile mobile, Player player) {
            int mobileRoll = random.Next(mobile.MeleeStats.BaseAttack + 1);
            int playerRoll = random.Next(this.player.MeleeStats.BaseDefence + 1);
            if(mobileRoll >= playerRoll) {
                DisplayMessage("<font color=\"#ff0000\">{0} hits you!</font>", mobile.Type);
                --this.player.GeneralStats.Health;
                if(this.player.GeneralStats.Health < 0) {
                    Kill(player);
                }
            } else {
                DisplayMessage("{0} misses you!", mobile.Type);
            }
        }

        /// <summary>
        /// Mobile against mobile uses the same rolls as the other overloads but posts no messages.
        /// </summary>
        private void Attack(Map map, Mobile attacker, Mobile defender) {

            int attackRoll = random.Next(attacker.MeleeStats.BaseAttack + 1);
            int defenceRoll = random.Next(defender.MeleeStats.BaseDefence + 1);

            if(attackRoll >= defenceRoll) {
                --defender.GeneralStats.Health;

                if(defender.GeneralStats.Health < 0) {

                    Kill(map, defender);

                }
            }
        }

        /// <summary>
        /// Removes the mobile, rolls its loot at the spot where it fell, gives the player a chance
        /// to improve a stat, and then spawns 0 to 3 new random mobiles on the same map.
        /// </summary>
        private void Kill(Map map, Mobile mobile) {
            
            DisplayMessage("<font color=\"#0000ff\">The {0} falls to the ground in a pool of blood.</font>", mobile.Type);
            map.Mobiles.Remove(mobile.Identifier);
            
            // If this mobile had a loot table, roll dice to see if
            // we have hit.
            GenerateLoot(mobile.Type, map, mobile.Position);

            LevelUp();

            // Spawn some more mobiles.
            for ( int i = 0, count = random.Next(4); i < count; ++i )
                SpawnMobile(map);
        }

        /// <summary>
        /// Drops everything onto the current map and calms every mobile on it, then shows the
        /// message and exits the application.
        /// </summary>
        private void Kill(Player player) {
            
            // Drop all items.
            DropPlayerItems();

            // Stop all mobiles from beating a dead body.
            Map map = maps[player.Map];
            foreach(Mobile mobile in map.Mobiles.Values) {
                mobile.InCombat = false;
            }

            // The first open form owns the message box.
            MessageBox.Show(Application.OpenForms[0], "Your hero was killed! Better luck next time.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Application.Exit();
        }

        /// <summary>
        /// Equipment is dropped first, then the inventory is emptied by repeated Drop(0) calls. A
        /// stack of five uses five calls and leaves five separate ground items.
        /// </summary>
        private void DropPlayerItems() {
            Map map = maps[player.Map];
            if(player.Armour != ItemType.Invalid) {
                DropItem(map, player.Position, player.Armour);
            }
            if(player.Weapon != ItemType.Invalid) {
                DropItem(map, player.Position, player.Weapon);
            }

            while(player.Inventory.Count > 0) {
                Drop(0);
            }
        }

        /// <summary>
        /// Each loot record is rolled independently. Next(100) yields 0 to 99, so Chance acts as a
        /// percentage: 25 succeeds for 25 of 100 values and 100 or more always succeeds. Records
        /// whose item has no template are skipped.
        /// </summary>
        private void GenerateLoot(MobileType mobileType, Map map, Vector3 position) {
            MobileTemplate template;
            if(mobileTemplates.TryGetValue(mobileType, out template)) {
                foreach(LootRecord record in template.Loot) {
                    const int maximum = 100;
                    if(random.Next(maximum) < record.Chance) {
                        if(itemTemplates.ContainsKey(record.Item)) {
                            DropItem(map, position, record.Item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Level up a random statistic.
        /// </summary>
        private void LevelUp() {
            const int maximum = 100;
            switch(random.Next(3)) {
                case 0:
                    if(random.Next(maximum) > player.MeleeStats.BaseAttack) {
                        ++player.MeleeStats.BaseAttack;
                        ++player.MeleeStats.Attack;
                        DisplayMessage("<font color=\"#ffff00\">Your Attack has improved!</font>");
                    }
                    break;
                case 1:
                    if(random.Next(maximum) > player.MeleeStats.BaseDefence) {
                        ++player.MeleeStats.BaseDefence;
                        ++player.MeleeStats.Defence;
                        DisplayMessage("<font color=\"#ffff00\">Your Defence has improved!</font>");                    
                    }
                    break;
                case 2:
                    if(random.Next(maximum) > player.GeneralStats.MaxHealth) {
                        ++player.GeneralStats.MaxHealth;
                        ++player.GeneralStats.Health;
                        DisplayMessage("<font color=\"#ffff00\">Your Health has improved!</font>");                        
                    }
                    break;
            }
        }

        #endregion

        #region IO Methods

        /// <summary>
        /// Forwards the typed character as a Char event. The remaining three slots of the text
        /// buffer stay zero.
        /// </summary>
        public void KeyPress(KeyPressEventArgs e) {
            WebKeyboardEvent webKeyboardEvent = new WebKeyboardEvent();
            webKeyboardEvent.Type = WebKeyType.Char;
            webKeyboardEvent.Text = new ushort[4];
            webKeyboardEvent.Text[0] = e.KeyChar;
            userInterface.WebView.InjectKeyboardEvent(webKeyboardEvent);
        }

        public void KeyDown(KeyEventArgs e) {
            // Forward the keyboard event to the user interface.
            if(userInterface != null) {
                WebKeyboardEvent webKeyboardEvent = new WebKeyboardEvent();
                webKeyboardEvent.Type = WebKeyType.KeyDown;
                // KeyCode excludes modifier flags, and modifiers are always sent as None.
                webKeyboardEvent.VirtualKeyCode = e.KeyCode;
                webKeyboardEvent.NativeKeyCode = (int)MapVirtualKey((uint)webKeyboardEvent.VirtualKeyCode, 0);
                webKeyboardEvent.IsSystemKey = false;
                webKeyboardEvent.Modifiers = WebKeyModifiers.None;
                userInterface.WebView.InjectKeyboardEvent(webKeyboardEvent);
            }
        }

        public void KeyUp(KeyEventArgs e) {
            // Forward the keyboard event to the user interface.
            if(userInterface != null) {
                WebKeyboardEvent webKeyboardEvent = new WebKeyboardEvent();
                webKeyboardEvent.Type = WebKeyType.KeyUp;
                webKeyboardEvent.VirtualKeyCode = e.KeyCode;
                webKeyboardEvent.NativeKeyCode = (int)MapVirtualKey((uint)webKeyboardEvent.VirtualKeyCode, 0);
                webKeyboardEvent.IsSystemKey = false;
                webKeyboardEvent.Modifiers = WebKeyModifiers.None;
                userInterface.WebView.InjectKeyboardEvent(webKeyboardEvent);
            }
        }

        /// <summary>
        /// Only the left, middle and right buttons are forwarded, and any other button is ignored.
        /// MouseUp maps buttons the same way.
        /// </summary>
        public void MouseDown(MouseEventArgs e) {
            if(userInterface != null) {
                if(e.Button == MouseButtons.Left) {
                    userInterface.WebView.InjectMouseDown(MouseButton.Left);
                } else if(e.Button == MouseButtons.Middle) {
                    userInterface.WebView.InjectMouseDown(MouseButton.Middle);
                } else if(e.Button == MouseButtons.Right) {
                    userInterface.WebView.InjectMouseDown(MouseButton.Right);
                }
            }
        }

        public void MouseUp(MouseEventArgs e) {
            if(userInterface != null) {
                if(e.Button == MouseButtons.Left) {
                    userInterface.WebView.InjectMouseUp(MouseButton.Left);
                } else if(e.Button == MouseButtons.Middle) {
                    userInterface.WebView.InjectMouseUp(MouseButton.Middle);
                } else if(e.Button == MouseButtons.Right) {
                    userInterface.WebView.InjectMouseUp(MouseButton.Right);
                }
            }
        }

        public void MouseMove(MouseEventArgs e) {
            if(userInterface != null) {
                // The window's mouse coordinates are passed through unchanged.
                userInterface.WebView.InjectMouseMove(e.X, e.Y);
            }
        }

        /// <summary>
        /// Picks up the first item on the player's tile. A stackable item merges into the first
        /// matching stack below InventoryStackSize. Otherwise it takes a new slot if fewer than
        /// PlayerInventorySize records are held.
        /// </summary>
        public void Activate() {
            Map map = maps[player.Map];
            ItemRecord itemRecord = GetGroundItem(map, player.Position);
            if(itemRecord != null) {
                if(itemTemplates[itemRecord.Item].IsStackable == true) {
                    for(int i = 0; i < player.Inventory.Count; ++i) {
                        if(itemRecord.Item == player.Inventory[i].Item && player.Inventory[i].Quantity < InventoryStackSize) {
                            if(map.Items.Remove(itemRecord.Identifier) == true) {
                                InventoryRecord record = player.Inventory[i];
                                ++record.Quantity;
                                player.Inventory[i] = record;
                            }
                            // Returns after the first matching stack whether or not the removal
                            // succeeded, so one call never adds more than one unit.
                            return;
                        }
                    }
                }

                if(player.Inventory.Count < PlayerInventorySize) {
                    map.Items.Remove(itemRecord.Identifier);
                    player.Inventory.Add(new InventoryRecord { Item = itemRecord.Item, Quantity = 1 });
                } else {
                    DisplayMessage("Your bags are full!");
                }
            }
        }

        /// <summary>
        /// Slots at or past the end are ignored. A stackable record with more than one unit loses
        /// one unit, and any other record is removed. Either way, one item is placed on the
        /// player's tile.
        /// </summary>
        public void Drop(int slot) {
            if(player.Inventory.Count > 0 && slot < player.Inventory.Count) {
                ItemType item = player.Inventory[slot].Item;
                ItemTemplate template = itemTemplates[item];
                if(template.IsStackable == true && player.Inventory[slot].Quantity > 1) {
                    InventoryRecord record = player.Inventory[slot];
                    --record.Quantity;
                    player.Inventory[slot] = record;
                } else {
                    player.Inventory.RemoveAt(slot);
                }

                Map map = maps[player.Map];
                DropItem(map, player.Position, item);
                DisplayMessage("Dropped {0}", template.Name);
            }
        }

        /// <summary>
        /// Starts from the shared counter and skips ids already used on this map. The counter then
        /// moves past the id just taken. Several items may share one tile.
        /// </summary>
        public void DropItem(Map map, Vector3 position, ItemType itemType) {
            while(map.Items.ContainsKey(nextItemId)) {
                ++nextItemId;
            }
            ItemRecord item = new ItemRecord {
                Identifier = nextItemId,
                Item = itemType,
                Position = position
            };
            map.Items.Add(nextItemId, item);
            ++nextItemId;
        }

        /// <summary>
        /// The chosen item leaves the inventory, and any item in the same slot type returns to it.
        /// Attack and Defence change by template differences while the base stats stay untouched.
        /// For example, swapping armour with Defence +2 for armour with +5 gives a net +3.
        /// </summary>
        public void Equip(int slot) {
            if(player.Inventory.Count > 0 && slot < player.Inventory.Count) {
                ItemType item = player.Inventory[slot].Item;
                ItemTemplate template = itemTemplates[item];
                if(template.IsArmour == true || template.IsWeapon == true) {
                    player.Inventory.RemoveAt(slot);
                    if(template.IsArmour == true) {
                        if(player.Armour != ItemType.Invalid) {
                            ItemType itemToUnequip = player.Armour;
                            ItemTemplate templateToLoad = new ItemTemplate(itemTemplates[itemToUnequip]);

                            // Unequip and add to inventory.
                            player.MeleeStats.Attack -= templateToLoad.Attack;
                            player.MeleeStats.Defence -= templateToLoad.Defence;
                            player.Inventory.Add(new InventoryRecord { Item = itemToUnequip, Quantity = 1 });
                        }
                        player.Armour = item;
                        player.MeleeStats.Attack += template.Attack;
                        player.MeleeStats.Defence += template.Defence;
                        DisplayMessage("Equipped {0}", template.Name);
                    } else if(template.IsWeapon == true) {
                        if(player.Weapon != ItemType.Invalid) {
                            ItemType itemToUnequip = player.Weapon;
                            ItemTemplate templateToLoad = new ItemTemplate(itemTemplates[itemToUnequip]);

                            // Unequip and add to inventory.
                            player.MeleeStats.Attack -= templateToLoad.Attack;
                            player.MeleeStats.Defence -= templateToLoad.Defence;
                            player.Inventory.Add(new InventoryRecord { Item = itemToUnequip, Quantity = 1 });
                        }
                        player.Weapon = item;
                        player.MeleeStats.Attack += template.Attack;
                        player.MeleeStats.Defence += template.Defence;
                        DisplayMessage("Equipped {0}", template.Name);
                    }
                } else {
                    DisplayMessage("You cannot equip {0}", template.Name);
                }
            }
        }

        /// <summary>
        /// The camera is shifted by the actual displacement, which is zero when the move is blocked
        /// or collides. Results from ulong.MaxValue - 4 upwards are status codes. Only the stairs
        /// codes do anything; wall, free move and player collision fall through the switch. Any
        /// smaller value is a mobile id and starts an attack.
        /// </summary>
        public void MovePlayer(int x, int z) {
            Map map = maps[player.Map];
            Vector3 destination = player.Position;
            ulong id = Move(map, ref destination, x, z);

            camera.Move(destination.X - player.Position.X, destination.Y - player.Position.Y, destination.Z - player.Position.Z);

            player.Position = destination;

            if(id >= ulong.MaxValue - 4) {
                switch(id) {
                    case ulong.MaxValue - 3:
                    case ulong.MaxValue - 4: {
                            // Stairs act only where map.Stairs holds a transition at exactly the
                            // player's position. Otherwise nothing happens.
                            MapTransition transition = GetDungeon(map, player.Position);
                            if(transition != null) {
                                // The target map is generated on the first visit. Its parent key
                                // is the map on top of MapLayers, or the wilderness with seed 42
                                // when the stack is empty.
                                if(maps.ContainsKey(transition.Map) == false) {
                                    // Get the last map in the stack.
                                    if(player.MapLayers.Count > 0) {
                                        MapTransition last = player.MapLayers.Peek();
                                        GenerateDungeon(last.Map, transition);
                                    } else {
                                        GenerateDungeon(new MapKey(MapType.Wilderness, 42), transition);
                                    }
                                }

                                map = maps[transition.Map];
                                // A map is populated when the player arrives and it has no
                                // mobiles, including its first visit.
                                if(map.Mobiles.Count == 0) {
                                    SpawnMobiles(map);
                                }

                                // Going down pushes the current map and position so that going up
                                // can return there. The camera moves by the same delta as the
                                // player to keep its offset.
                                if(id == ulong.MaxValue - 3) {
                                    MapTransition layer = new MapTransition();
                                    layer.Position = player.Position;
                                    layer.Map = player.Map;
                                    player.MapLayers.Push(layer);
                                    Vector3 delta = map.PlayerSpawnPoint - player.Position;
                                    camera.Move(delta);
                                    player.Map = transition.Map;
                                    player.Position = new Vector3(map.PlayerSpawnPoint);
                                } else if(player.MapLayers.Count > 0) {
                                    MapTransition layer = player.MapLayers.Pop();
                                    if(maps.ContainsKey(layer.Map) == false) {
                                        // Get the last map in the stack.
                                        if(player.MapLayers.Count > 0) {
                                            MapTransition last = player.MapLayers.Peek();
                                            GenerateDungeon(last.Map, layer);
                                        } else {
                                            GenerateDungeon(new MapKey(MapType.Wilderness, 42), layer);
                                        }
                                    }

                                    Vector3 delta = layer.Position - player.Position;
                                    camera.Move(delta);
                                    player.Position = layer.Position;
                                    player.Map = layer.Map;
                                }
                            }
                        }
                        break;
                }
            } else {
                // The id came from this map's own mobiles, so the lookup finds the mobile that
                // blocked the move.
                Mobile mobile = map.Mobiles[id];
                Attack(player, mobile);
            }
        }
            
        #endregion

        #region Load/Save

        /// <summary>
        /// Writes only while Playing. File.Create replaces any existing save. The blocks are
        /// written in the order version, random, player, time, mobiles, items. Only the current
        /// map's mobiles and items are stored; its terrain is regenerated from the map key by
        /// GetMap.
        /// </summary>
        public void Save() {
            if(this.GameState == Dravezo.GameState.Playing) {
                string path = Path.Combine(saveGameFolder, SaveFileName);
                using(FileStream stream = File.Create(path)) {
                    BinaryFormatter formatter = new BinaryFormatter();
                    Map map = maps[player.Map];
                    SaveFileHeader(stream, formatter);
                    SaveRandomNumberGenerator(stream, formatter);
                    SavePlayer(stream, formatter);
                    SaveTime(stream, formatter);
                    SaveMobiles(map, stream, formatter);
                    SaveItems(stream, formatter, map);
                }
            }
        }

        /// <summary>
        /// Returns false for a missing file, a bad header or a SerializationException. Other
        /// exceptions, such as invalid casts, propagate. State read before a failure, such as the
        /// generator or the player, stays replaced. The mobiles and items blocks fetch the map by
        /// player.Map, so the player block must come before them, as Save writes it.
        /// </summary>
        public bool Load(string savePath) {
            string path = Path.Combine(savePath, SaveFileName);
            if ( !File.Exists(path) ) {
                Console.WriteLine("Unable to open save file {0}.", path);
                return false;
            }
            Console.WriteLine("Loading from save file {0}.", path);
            using(FileStream stream = File.OpenRead(path)) {
                try {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The binder lets only the save's own types be created.
                    formatter.Binder = new FileManager.PlayerBinder();
                    if(LoadFileHeader(stream, formatter) == false) {
                        return false;
                    }
                    FileBlock block;
                    object obj = null;
                    bool deserialised = false;
                    // Each pass reads a tag and dispatches on it. When the skipping branch has
                    // already consumed the next tag, it is held in obj and used on the following
                    // pass instead of reading again.
                    while(stream.Position < stream.Length) {
                        if(deserialised == false) {
                            block = (FileBlock)formatter.Deserialize(stream);
                        } else {
                            block = (FileBlock)obj;
                            deserialised = false;
                        }
                        switch(block) {
                            case FileBlock.Random:
                                random = LoadRandomNumberGenerator(stream, formatter);
                                break;
                            case FileBlock.Player:
                                player = LoadPlayer(stream, formatter);
                                break;
                            case FileBlock.Time:
                                time = LoadTime(stream, formatter);
                                break;
                            case FileBlock.Mobiles:
                                Map map = GetMap(player.Map);
                                LoadMobiles(stream, formatter, map);
                                break;
                            case FileBlock.Items:
                                Map map2 = GetMap(player.Map);
                                LoadItems(stream, formatter, map2);
                                break;
                            default:
                                // Force a resync with the stream by reading to the start of a deserialised block.
                                obj = formatter.Deserialize(stream);
                                // Payload objects are discarded until a tag appears. If the stream
                                // ends first, the outer loop ends.
                                while(stream.Position < stream.Length && obj is FileBlock == false) {
                                    obj = formatter.Deserialize(stream);
                                }
                                if(obj is FileBlock) {
                                    deserialised = true;
                                }
                                break;
                        }
                    }
                } catch(SerializationException se) {
                    Console.WriteLine(se.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets a map for the specified key.
        /// </summary>
        /// <param name="key">The key for which to retrieve a map.</param>
        /// <returns>The found map, otherwise a new map generated from the given key.</returns>
        private Map GetMap(MapKey key) {
            Map map;
            if(maps.TryGetValue(key, out map) == false) {
                // Create a new map.
                map = new Map();
                switch(key.Type) {
                    case MapType.Wilderness:
                        GenerateTerrain(map, key.Type, WildernessSize, key.Seed, new MapKey(MapType.Wilderness, 42), new Vector3());
                        break;
                    case MapType.Dungeon:
                    case MapType.Cave:
                        GenerateTerrain(map, key.Type, DungeonSize, key.Seed, new MapKey(MapType.Wilderness, 42), new Vector3());
                        break;
                }
                maps.Add(key, map);
            } else {
                map = maps[key];
            }
            return map;
        }

        /// <summary>
        /// The header is the Version tag followed by the uint 1. LoadFileHeader rejects anything
        /// else, so changing the number here makes existing saves fail to load unless the check
        /// changes too.
        /// </summary>
        private void SaveFileHeader(FileStream stream, BinaryFormatter formatter) {
            formatter.Serialize(stream, FileBlock.Version);
            formatter.Serialize(stream, 1u);
        }

        private bool LoadFileHeader(FileStream stream, BinaryFormatter formatter) {
            FileBlock block = (FileBlock)formatter.Deserialize(stream);
            if(block != FileBlock.Version) {
                return false;
            }
            uint version = (uint)formatter.Deserialize(stream);
            if(version != 1) {
                return false;
            }
            return true;
        }

        private void SaveRandomNumberGenerator(FileStream stream, BinaryFormatter formatter) {
            formatter.Serialize(stream, FileBlock.Random);
            formatter.Serialize(stream, random);
        }

        private MersenneTwister LoadRandomNumberGenerator(FileStream stream, BinaryFormatter formatter) {
            return (MersenneTwister)formatter.Deserialize(stream);
        }

        private void SavePlayer(FileStream stream, BinaryFormatter formatter) {
            formatter.Serialize(stream, FileBlock.Player);
            formatter.Serialize(stream, player);
        }

        /// <summary>
        /// Upgrades older saves. A null inventory becomes empty, and a MaxHealth of 0 becomes 4
        /// health out of 4. A zero base stat is rebuilt by subtracting equipped template bonuses.
        /// For example, Attack 7 with a weapon giving +3 and no armour yields BaseAttack 4. A real
        /// base of 0 is also recomputed, and item templates must already be loaded.
        /// </summary>
        private Player LoadPlayer(FileStream stream, BinaryFormatter formatter) {
            Player player = (Player)formatter.Deserialize(stream);
            if(player.Inventory == null) {
                // Applies to older saves.
                player.Inventory = new List<InventoryRecord>();
            }
            if(player.GeneralStats.MaxHealth == 0) {
                // This player was saved with an outdated save file.
                player.GeneralStats.Health = player.GeneralStats.MaxHealth = 4;
            }
            if(player.MeleeStats.BaseAttack == 0) {
                // Saved object with an older save format.
                player.MeleeStats.BaseAttack = player.MeleeStats.Attack;
                if(player.Armour != ItemType.Invalid) {
                    ItemTemplate template = itemTemplates[player.Armour];
                    player.MeleeStats.BaseAttack -= template.Attack;
                }
                if(player.Weapon != ItemType.Invalid) {
                    ItemTemplate template = itemTemplates[player.Weapon];
                    player.MeleeStats.BaseAttack -= template.Attack;
                }
            }
            if(player.MeleeStats.BaseDefence == 0) {
                // Saved object with an older save format.
                player.MeleeStats.BaseDefence = player.MeleeStats.Defence;
                if(player.Armour != ItemType.Invalid) {
                    ItemTemplate template = itemTemplates[player.Armour];
                    player.MeleeStats.BaseDefence -= template.Defence;
                }
                if(player.Weapon != ItemType.Invalid) {
                    ItemTemplate template = itemTemplates[player.Weapon];
                    player.MeleeStats.BaseDefence -= template.Defence;
                }
            }
            return player;
        }

        private void SaveTime(FileStream stream, BinaryFormatter formatter) {
            formatter.Serialize(stream, FileBlock.Time);
            formatter.Serialize(stream, time);
        }

        private DateTime LoadTime(FileStream stream, BinaryFormatter formatter) {
            return (DateTime)formatter.Deserialize(stream);
        }

        /// <summary>
        /// The count is written as a ulong before the mobiles so that LoadMobiles knows how many
        /// objects to read.
        /// </summary>
        private void SaveMobiles(Map map, FileStream stream, BinaryFormatter formatter) {
            formatter.Serialize(stream, FileBlock.Mobiles);
            formatter.Serialize(stream, (ulong)map.Mobiles.Count);
            foreach(Mobile mobile in map.Mobiles.Values) {
                formatter.Serialize(stream, mobile);
            }
        }

        private void LoadMobiles(FileStream stream, BinaryFormatter formatter, Map map) {
            if(map == null) {
                throw new ArgumentNullException("map");
            }
            ulong count = (ulong)formatter.Deserialize(stream);
            // The freshly generated mobiles of the map are discarded, so the saved set replaces
            // them completely.
            map.Mobiles.Clear();
            for(ulong i = 0; i < count; ++i) {
                Mobile mobile = (Mobile)formatter.Deserialize(stream);
                // A mobile type with no template throws KeyNotFoundException here.
                mobile.Sprite = mobileTemplates[mobile.Type].Sprite;
                map.Mobiles.Add(mobile.Identifier, mobile);
            }
        }

        private void SaveItems(FileStream stream, BinaryFormatter formatter, Map map) {
            formatter.Serialize(stream, FileBlock.Items);
            formatter.Serialize(stream, (ulong)map.Items.Values.Count);
            foreach(ItemRecord item in map.Items.Values) {
                formatter.Serialize(stream, item);
            }
        }

        /// <summary>
        /// Existing items are not cleared. Add throws on an identifier already present, and that
        /// ArgumentException is not caught by Load.
        /// </summary>
        private void LoadItems(FileStream stream, BinaryFormatter formatter, Map map) {
            ulong count = (ulong)formatter.Deserialize(stream);
            for(ulong i = 0; i < count; ++i) {
                ItemRecord item = (ItemRecord)formatter.Deserialize(stream);
                map.Items.Add(item.Identifier, item);
            }
        }

        #endregion

        #region Game Asset Functions

        /// <summary>
        /// One sprite per tile kind, indexed by MapTile value, in an array sized by TileCount.
        /// Kinds without a file here keep sprite id 0.
        /// </summary>
        private void LoadTerrainAssets(string folder) {

            string textureFolder = Path.Combine(folder, @"Textures/Terrain");
            landSprites = new ulong[(int)MapTile.TileCount];
            landSprites[(int)MapTile.Empty] = renderer.CreateSprite(Path.Combine(textureFolder, "empty.png"), true);
            landSprites[(int)MapTile.Grass] = renderer.CreateSprite(Path.Combine(textureFolder, "grass.png"), true);
            landSprites[(int)MapTile.Rock] = renderer.CreateSprite(Path.Combine(textureFolder, "rock.png"), true);
            landSprites[(int)MapTile.Snow] = renderer.CreateSprite(Path.Combine(textureFolder, "snow.png"), true);
            landSprites[(int)MapTile.Wall] = renderer.CreateSprite(Path.Combine(textureFolder, "wall.png"), true);
            landSprites[(int)MapTile.Water] = renderer.CreateSprite(Path.Combine(textureFolder, "water.png"), true);
            landSprites[(int)MapTile.StairsDown] = renderer.CreateSprite(Path.Combine(textureFolder, "stairsdown.png"), true);
            landSprites[(int)MapTile.StairsUp] = renderer.CreateSprite(Path.Combine(textureFolder, "stairsup.png"), true);
            landSprites[(int)MapTile.Dungeon] = renderer.CreateSprite(Path.Combine(textureFolder, "dungeon.png"), true);

            // Load and build shaders.
            string shaderFile = Path.Combine(folder, @"Shaders/terrain.fx");
            // Both shaders come from terrain.fx, using the VShader and PShader entry points, and
            // the vertex shader takes the TerrainVertex layout.
            terrainVertexShader = renderer.LoadVertexShader(shaderFile, typeof(TerrainVertex), "VShader");
            terrainPixelShader = renderer.LoadPixelShader(shaderFile, "PShader");
        }

        /// <summary>
        /// Each items.dat line reads "id:name:isWeapon:isArmour:attack:defence:isStackable", and
        /// lines starting with '#' are skipped. An empty line makes item[0] throw, a malformed
        /// field makes Parse throw, and a repeated id makes Add throw.
        /// </summary>
        private void LoadItemAssets(string folder) {
            itemSprite = renderer.CreateSprite(Path.Combine(folder, @"Textures/loot.png"), true);

            string itemDataPath = Path.Combine(folder, "items.dat");
            if(File.Exists(itemDataPath) == true) {
                Console.WriteLine("Loading weapon data.");
                string[] items = File.ReadAllLines(itemDataPath);
                foreach(string item in items) {
                    if(item[0] != '#') {
                        string[] tokens = item.Split(':');

                        // Read in the data.
                        ItemType archetype = (ItemType)ulong.Parse(tokens[0]);
                        string name = tokens[1];
                        bool isWeapon = bool.Parse(tokens[2]);
                        bool isArmour = bool.Parse(tokens[3]);
                        int attack = int.Parse(tokens[4]);
                        int defence = int.Parse(tokens[5]);
                        bool isStackable = bool.Parse(tokens[6]);

                        ItemTemplate template = new ItemTemplate {
                            Name = name,
                            IsWeapon = isWeapon,
                            IsArmour = isArmour,
                            Attack = attack,
                            Defence = defence,
                            IsStackable = isStackable
                        };
                        itemTemplates.Add(archetype, template);
                    }
                }
            }
        }

        /// <summary>
        /// Each loot.dat line is a mobile id followed by item and chance pairs, where the chance is
        /// a byte from 0 to 255. Records are appended to that mobile's template, so the template
        /// must already exist. An odd number of pair tokens makes tokens[i + 1] go out of range.
        /// </summary>
        private void LoadLootTables(string folder) {
            string loottablePath = Path.Combine(folder, "loot.dat");
            if(File.Exists(loottablePath) == true) {
                Console.WriteLine("Loading loot tables.");
                string[] lootTables = File.ReadAllLines(loottablePath);
                foreach(string lootTable in lootTables) {
                    if(lootTable[0] != '#') {
                        string[] tokens = lootTable.Split(':');
                        MobileType mobile = (MobileType)ulong.Parse(tokens[0]);
                        for(int i = 1; i < tokens.Length; i += 2) {
                            LootRecord record = new LootRecord {
                                Item = (ItemType)ulong.Parse(tokens[i]),
                                Chance = byte.Parse(tokens[i + 1])
                            };
                            mobileTemplates[mobile].Loot.Add(record);
                        }
                    }
                }
            }
        }

        #endregion

        #region Map Generation

        /// <summary>
        /// Records the size, then builds terrain for the type. The wilderness generator does not
        /// take the parent or the location. A type with no case leaves Terrain unset.
        /// </summary>
        public static void GenerateTerrain(Map map, MapType type, int size, uint seed, MapKey parent, Vector3 location) {
            map.Size = size;

            // Generate the terrain.
            switch(type) {
                case MapType.Wilderness:
                    map.Terrain = new Wilderness(map, seed, size);
                    break;
                case MapType.Dungeon:
                case MapType.Cave:
                    map.Terrain = new Dungeon(map, parent, location, seed, size);
                    break;
            }
        }

        public static bool IsOutdoor(ITerrain terrain, Vector3 position) {
            // Truncates the float coordinates and indexes [Z, X], so the position must already be
            // wrapped into the map. The tile counts as outdoor when all bits of MapTile.Outdoor
            // are set.
            if((terrain.Landscape[(int)position.Z, (int)position.X] & MapTile.Outdoor) == MapTile.Outdoor) {
                return true;
            }
            return false;
        }

        public static bool IsOutdoor(ITerrain terrain, float x, float z) {
            if((terrain.Landscape[(int)z, (int)x] & MapTile.Outdoor) == MapTile.Outdoor) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The parameter named y is used as the row index, so callers pass the Z coordinate.
        /// IsStairsUp works the same way.
        /// </summary>
        public static bool IsStairsDown(ITerrain terrain, float x, float y) {
            return (terrain.Landscape[(int)y, (int)x] & MapTile.Mask) == MapTile.StairsDown;
        }

        public static bool IsStairsUp(ITerrain terrain, float x, float y) {
            return (terrain.Landscape[(int)y, (int)x] & MapTile.Mask) == MapTile.StairsUp;
        }

        #region Wrap Functions

        /// <summary>
        /// Folds the value into the range 0 to size by repeated addition or subtraction. For
        /// example, -3 with size 1025 gives 1022, and 2051 gives 1. Size must be positive; this
        /// overload does not check, unlike the Vector3 overload.
        /// </summary>
        public static float Wrap(float value, int size) {
            while(value < 0) {
                value += size;
            }
            while(value >= size) {
                value -= size;
            }
            return value;
        }

        /// <summary>
        /// Wraps X and Z and leaves Y untouched. Each loop runs once for every whole size the
        /// coordinate lies outside the range.
        /// </summary>
        public static Vector3 Wrap(Vector3 position, int size) {
            if(size <= 0) {
                throw new ArgumentOutOfRangeException("size", "Size must be greater than zero.");
            }
            while(position.X < 0) {
                position.X += size;
            }
            while(position.X >= size) {
                position.X -= size;
            }
            while(position.Z < 0) {
                position.Z += size;
            }
            while(position.Z >= size) {
                position.Z -= size;
            }
            return position;
        }

        #endregion

        #region Collision Tests

        public static bool IsTileBlocked(ITerrain terrain, Vector3 position) {
            // Blocked means every bit of MapTile.Blocked is set on the tile. Coordinates are
            // truncated and indexed [Z, X], as in IsOutdoor.
            if((terrain.Landscape[(int)position.Z, (int)position.X] & MapTile.Blocked) == MapTile.Blocked) {
                return true;
            }
            return false;
        }

        public static bool IsTileBlocked(ITerrain terrain, float x, float z) {
            if((terrain.Landscape[(int)z, (int)x] & MapTile.Blocked) == MapTile.Blocked) {
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Creates a map of the specified type.
        /// </summary>
        /// <param name="type">The type of map to create.</param>
        /// <param name="size">The size of the map in world units.</param>
        /// <param name="seed">The seed to use when generating the map.</param>
        /// <param name="parent">Reference to the map containing this map, in this case the map connected to via stairs.</param>
        /// <param name="location">The location to place the stairs down.</param>
        public bool CreateMap(MapType type, int size, uint seed, MapKey parent, Vector3 location) {
            // The map is local and is not added to maps, so the only result the caller sees is
            // true.
            Map map = new Map();
            GenerateTerrain(map, type, size, seed, parent, location);
            return true;
        }

        /// <summary>
        /// Returns the first transition in map.Stairs at exactly this position, comparing all three
        /// coordinates, or null when none matches.
        /// </summary>
        public static MapTransition GetDungeon(Map map, Vector3 position) {
            for(int i = 0; i < map.Stairs.Count; ++i) {
                if(map.Stairs[i].Position.X == position.X && map.Stairs[i].Position.Y == position.Y && map.Stairs[i].Position.Z == position.Z) {
                    return map.Stairs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The size is chosen by the target map's type. The map is added under transition.Map, and
        /// Add throws if that key already exists, so callers test ContainsKey first.
        /// </summary>
        private void GenerateDungeon(MapKey parent, MapTransition transition) {
            Map map = new Map();
            if(transition.Map.Type == MapType.Wilderness) {
                GenerateTerrain(map, transition.Map.Type, WildernessSize, transition.Map.Seed, parent, transition.Position);
            } else {
                GenerateTerrain(map, transition.Map.Type, DungeonSize, transition.Map.Seed, parent, transition.Position);
            }
            maps.Add(transition.Map, map);
        }

        #endregion

        #region AI

        public void SpawnMobile(Map map) { // choose a random archetype
            // Next(5) picks one of the five listed types with equal odds. Each type is placed at a
            // fresh unblocked position.
            switch(random.Next(5)) {
                case 0:
                    SpawnMobile(map, MobileType.Rat, PositionMobile(map));
                    break;
                case 1:
                    SpawnMobile(map, MobileType.Wolf, PositionMobile(map));
                    break;
                case 2:
                    SpawnMobile(map, MobileType.Bear, PositionMobile(map));
                    break;
                case 3:
                    SpawnMobile(map, MobileType.Spider, PositionMobile(map));
                    break;
                case 4:
                    SpawnMobile(map, MobileType.Snake, PositionMobile(map));
                    break;
            }
        }

        /// <summary>
        /// A type without a template is ignored. The stats are copied per mobile so damage never
        /// changes the template. The id is the first free value at or after the shared counter on
        /// this map.
        /// </summary>
        public void SpawnMobile(Map map, MobileType type, Vector3 position) {
            MobileTemplate template;
            if(mobileTemplates.TryGetValue(type, out template)) {
                Mobile mobile = new Mobile {
                    Type = type,
                    Position = position,
                    Sprite = template.Sprite,
                    InCombat = false,
                    GeneralStats = new GeneralStats(template.GeneralStats),
                    MeleeStats = new MeleeStats(template.MeleeStats)
                };
                while(map.Mobiles.ContainsKey(nextMobileId)) {
                    ++nextMobileId;
                }
                mobile.Identifier = nextMobileId;
                map.Mobiles.Add(mobile.Identifier, mobile);
            }
        }

        private void SpawnMobiles(Map map) {
            // Integer arithmetic, evaluated left to right. A 65 map gives 4225 / 1024 = 4, then
            // times 2 is 8 mobiles. A 1025 map gives 1050625 / 1024 = 1026, then times 2 is 2052.
            int amountToSpawn = map.Size * map.Size / 1024 * 2;
            for(int i = 0; i < amountToSpawn; ++i) {
                SpawnMobile(map);
            }
        }

        /// <summary>
        /// Tries random tiles up to size * size times. If all tries land on blocked tiles, it
        /// returns the last one anyway.
        /// </summary>
        private Vector3 PositionMobile(Map map) {
            Vector3 position = new Vector3();
            int j = 0;

            // Find a position that is not blocked.
            do {
                position.X = random.Next(map.Size);
                position.Z = random.Next(map.Size);
                ++j;
            } while(IsTileBlocked(map.Terrain, position) && j < map.Size * map.Size);

            return position;
        }

        /// <summary>
        /// Runs AI on every cached map, not just the player's map, so creatures elsewhere keep
        /// wandering.
        /// </summary>
        private void UpdateMobiles() {
            foreach(Map map in maps.Values) {
                foreach(Mobile mobile in map.Mobiles.Values) {
                    RunAI(map, mobile);
                }
            }
        }

        private void RunAI(Map map, Mobile mobile) {
            // The distance points from the player to the mobile, so stepping towards the player
            // means moving by the negated sign. A mobile at (10, 5) with the player at (7, 6) has
            // distance (3, -1) and steps -1 on X.
            Vector3 distance = mobile.Position - player.Position;
            Vector3 position = mobile.Position;
            if(mobile.InCombat == false || map != maps[player.Map]) {
                // Run AI that does nothing but move around a bit; a mobile on another map than the
                // player's cannot reach him.
                switch(random.Next(5)) {
                    case 0:
                        Move(map, ref position, 0, 1);
                        break;
                    case 1:
                        Move(map, ref position, 1, 0);
                        break;
                    case 2:
                        Move(map, ref position, 0, -1);
                        break;
                    case 3:
                        Move(map, ref position, -1, 0);
                        break;
                }
            } else {
                // Run attack AI.
                if(distance.X >= -1 && distance.X <= 1 && distance.Z >= -1 && distance.Z <= 1) {
                    // Within normal attack range.
                    Attack(mobile, player);
                } else {
                    // Calculate move direction. Only a move blocked by a wall tries the other axis.
                    int movementX = -Math.Sign(distance.X);
                    int movementZ = -Math.Sign(distance.Z);
                    // The mobile moves along the axis with the larger gap. It tries the other axis
                    // only when the first move hits a wall, and breaks ties at random.
                    if(Math.Abs(distance.X) > Math.Abs(distance.Z)) {
                        if(Move(map, ref position, movementX, 0) == ulong.MaxValue - 1) {
                            Move(map, ref position, 0, movementZ);
                        }
                    } else if(Math.Abs(distance.X) < Math.Abs(distance.Z)) {
                        if(Move(map, ref position, 0, movementZ) == ulong.MaxValue - 1) {
                            Move(map, ref position, movementX, 0);
                        }
                    } else {
                        if(random.Next(2) == 0) {
                            if(Move(map, ref position, movementX, 0) == ulong.MaxValue - 1) {
                                Move(map, ref position, 0, movementZ);
                            }
                        } else {
                            if(Move(map, ref position, 0, movementZ) == ulong.MaxValue - 1) {
                                Move(map, ref position, movementX, 0);
                            }
                        }
                    }
                }
            }
            // The position is written back even when every move left it unchanged.
            mobile.Position = position;
        }

        #endregion

        #region Render Functions

        private void RenderLoot(Map map, int originX, int originZ) {
            foreach(ItemRecord item in map.Items.Values) {
                renderer.RenderCube(item.Position.X, 1, item.Position.Z, itemSprite);
            }
        }

        private void RenderMobiles(Map map, int originX, int originZ) {
            foreach(Mobile mobile in map.Mobiles.Values) {
                renderer.RenderCube(mobile.Position.X, 1, mobile.Position.Z, mobile.Sprite);
            }
        }

        /// <summary>
        /// Converts a tile coordinate to pixels within a 32-tile window of 16-pixel cells. For
        /// example, 37 gives 37 % 32 = 5, then 80. C# % keeps the sign, so negative input gives a
        /// negative result. ToScreenY adds the fixed vertical offset.
        /// </summary>
        private int ToScreenX(int x) {
            return (x % 32) * 16;
        }

        private int ToScreenY(int y) {
            return MapYOffset + ((y % 32) * 16);
        }

        #endregion

        #region Mobile Asset Loading

        /// <summary>
        /// Each mobiles.dat line reads "id:name:spritePath:hp:atk:def", with the sprite path
        /// relative to the asset folder and '#' lines skipped. Health and MaxHealth both start at
        /// hp. Only the base melee stats are set. A repeated id makes Add throw.
        /// </summary>
        private void LoadMobileAssets(string folder) {
            string mobileDataPath = Path.Combine(folder, "mobiles.dat");
            if(File.Exists(mobileDataPath) == true) {
                Console.WriteLine("Loading mobile data.");
                string[] mobiles = File.ReadAllLines(mobileDataPath);
                foreach(string mobile in mobiles) {

                    // Skip comment lines
                    if ( mobile[0] == '#' )
                        continue;

                    string[] tokens = mobile.Split( ':' );

                    // Read in the data.
                    MobileType archetype = (MobileType)int.Parse( tokens[0] );
                    string name = tokens[1];
                    string sprite = Path.Combine( folder, tokens[2] );
                    int hp = int.Parse(tokens[3]);
                    int atk = int.Parse(tokens[4]);
                    int def = int.Parse(tokens[5]);

                    // Load data about this mobile in to the world.
                    ulong spriteId = renderer.CreateSprite(sprite, true);
                    MobileTemplate template = new MobileTemplate {
                        Name = name,
                        Sprite = spriteId,
                        GeneralStats = new GeneralStats {
                            Health = hp,
                            MaxHealth = hp
                        },
                        MeleeStats = new MeleeStats {
                            BaseAttack = atk,
                            BaseDefence = def
                        }
                    };
                    mobileTemplates.Add(archetype, template);
                }
            } else {
                Console.WriteLine("WARNING: Unable to load mobile data.");
            }
        }

        /// <summary>
        /// After this, LoadMobiles, SpawnMobile and StartGame no longer find any template.
        /// </summary>
        private void ReleaseMobileAssets() {
            mobileTemplates.Clear();
        }

        #endregion

    }

}
