// Stand-in for Stardew Valley 1.6's locations, terrain features and xTile maps: only what RenvedorMod calls.
// The host builds the world: new GameLocation/Farm/FarmHouse/AnimalHouse/MineShaft(...), SetWater, Block,
// setTileProperty, warps, objects, terrainFeatures, furniture, animals, addCharacter, fish;
// then adds it to Game1.locations. Per tick: updateEvenIfFarmerIsntHere; at a new day: DayUpdate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using xTile;
using xTile.Tiles;

namespace StardewValley
{
    [Flags]
    public enum CollisionMask { None = 0, Buildings = 1, Characters = 2, Farmers = 4, Furniture = 8, Objects = 16, TerrainFeatures = 32, All = 63 }

    public class GameLocation
    {
        public delegate void afterQuestionBehavior(Farmer who, string whichAnswer);

        public string Name, uniqueName, DisplayName;
        public bool IsFarm, IsOutdoors = true;
        public Map Map;
        public bool[,] waterTiles;
        public List<Warp> warps = new();
        public List<NPC> characters = new();
        public List<Farmer> farmers = new();
        public List<Debris> debris = new();
        public List<Furniture> furniture = new();
        public List<ResourceClump> resourceClumps = new();
        public NetDictionary<Vector2, Object> objects = new();
        public NetDictionary<Vector2, TerrainFeature> terrainFeatures = new();
        public Dictionary<long, FarmAnimal> animals = new();
        /// <summary>Item ids getFish draws from (host data); none gives trash.</summary>
        public List<string> fish = new();
        private readonly HashSet<string> garbageChecked = new();

        public GameLocation(string name, int width, int height) { Name = DisplayName = name; Map = new Map(width, height); }

        public string NameOrUniqueName => uniqueName ?? Name;

        public void SetWater(int x, int y) => (waterTiles ??= new bool[Map.Layers[0].LayerWidth, Map.Layers[0].LayerHeight])[x, y] = true;
        public void Block(int x, int y) => Map.GetLayer("Buildings").Tiles[x, y] = new Tile();

        public void setTileProperty(int tileX, int tileY, string layerName, string propertyName, string propertyValue)
            => (Map.GetLayer(layerName).Tiles[tileX, tileY] ??= new Tile()).Properties[propertyName] = propertyValue;

        public string doesTileHaveProperty(int xTile, int yTile, string propertyName, string layerName)
            => isTileOnMap(xTile, yTile) && Map.GetLayer(layerName)?.Tiles[xTile, yTile] is Tile t && t.Properties.TryGetValue(propertyName, out string v) ? v : null;

        public bool isTileOnMap(int x, int y) => x >= 0 && y >= 0 && x < Map.Layers[0].LayerWidth && y < Map.Layers[0].LayerHeight;
        public bool isTileOnMap(Vector2 position) => isTileOnMap((int)position.X, (int)position.Y);
        public bool isWaterTile(int xTile, int yTile) => waterTiles != null && isTileOnMap(xTile, yTile) && waterTiles[xTile, yTile];

        private bool isBuilding(int x, int y) => Map.GetLayer("Buildings").Tiles[x, y] is Tile t && !t.Properties.ContainsKey("Passable");

        /// <summary>On the map, no wall, and nothing standing there that blocks walking (objects, trees, clumps).</summary>
        public bool isTilePassable(xTile.Dimensions.Location tileLocation, xTile.Dimensions.Rectangle viewport)
        {
            int x = tileLocation.X, y = tileLocation.Y;
            var tile = new Vector2(x, y);
            return isTileOnMap(x, y) && !isBuilding(x, y) && !objects.ContainsKey(tile)
                && !(terrainFeatures.TryGetValue(tile, out var tf) && !tf.isPassable()) && !resourceClumps.Any(r => r.occupiesTile(x, y));
        }

        public bool CanItemBePlacedHere(Vector2 tile, bool itemIsPassable = false, CollisionMask collisionMask = CollisionMask.All,
            CollisionMask ignorePassables = ~CollisionMask.Objects, bool useFarmerTile = false, bool ignorePassablesExactly = false)
        {
            int x = (int)tile.X, y = (int)tile.Y;
            if (!isTileOnMap(x, y) || isWaterTile(x, y)) return false;
            bool Blocks(CollisionMask kind, bool passable) => collisionMask.HasFlag(kind) && !(passable && ignorePassables.HasFlag(kind));
            var p = new Point(x, y);
            return !(isBuilding(x, y) && Blocks(CollisionMask.Buildings, false)
                || objects.ContainsKey(tile) && Blocks(CollisionMask.Objects, false)
                || terrainFeatures.TryGetValue(tile, out var tf) && Blocks(CollisionMask.TerrainFeatures, tf.isPassable())
                || resourceClumps.Any(r => r.occupiesTile(x, y)) && Blocks(CollisionMask.TerrainFeatures, false)
                || furniture.Any(f => new Rectangle((int)f.TileLocation.X, (int)f.TileLocation.Y, f.tilesWide, f.tilesHigh).Contains(p)) && Blocks(CollisionMask.Furniture, false)
                || characters.Any(c => c.TilePoint == p) && Blocks(CollisionMask.Characters, false)
                || farmers.Any(f => f.TilePoint == p) && Blocks(CollisionMask.Farmers, false));
        }

        public Vector2 getRandomTile() => new(Game1.random.Next(Map.Layers[0].LayerWidth), Game1.random.Next(Map.Layers[0].LayerHeight));

        public void addCharacter(NPC character)
        {
            characters.Add(character);
            character.currentLocation = this;
        }

        /// <summary>
        /// This stub only prints the cue name and the location's name, and ignores the position;
        /// the game's playSound plays the sound for players in that location.
        /// </summary>
        public void playSound(string audioName, Vector2? position = null) => Game1.Print($"[sound] {audioName} ({Name})");

        /// <summary>Opens a question box; the host's `answer n` runs afterDialogueBehavior with the chosen key.</summary>
        public void createQuestionDialogue(string question, Response[] answerChoices, afterQuestionBehavior afterDialogueBehavior)
            => Game1.activeClickableMenu = new DialogueBox(question, answerChoices, (who, key) => afterDialogueBehavior(who, key));

        /// <summary>A tile action; "Garbage &lt;can&gt;": each can may be rummaged once a day and sometimes holds trash.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool performAction(string fullActionString, Farmer who, xTile.Dimensions.Location tileLocation)
        {
            string[] args = fullActionString?.Split(' ') ?? Array.Empty<string>();
            // Every action other than "Garbage" returns false in this stub, unlike the game, whose
            // performAction handles many tile actions.
            if (args.Length == 0 || args[0] != "Garbage") return false;
            string can = args.Length > 1 ? args[1] : $"{tileLocation.X},{tileLocation.Y}";
            playSound("trashcan");
            if (!garbageChecked.Add(can) || Game1.random.NextDouble() < 0.5) { Game1.Print($"[garbage] {who.Name} finds nothing in {can}"); return true; }
            Item found = ItemRegistry.Create("(O)168");
            Game1.Print($"[garbage] {who.Name} finds {found.DisplayName} in {can}");
            who.addItemByMenuIfNecessary(found);
            return true;
        }

        /// <summary>
        /// Every argument is ignored in this stub: the item is drawn uniformly from the host-filled
        /// fish list. The game's getFish instead picks from the location's fish data, weighted by
        /// conditions such as bait, water depth and the farmer.
        /// </summary>
        public Item getFish(float millisecondsAfterNibble, string bait, int waterDepth, Farmer who, double baitPotency, Vector2 bobberTile)
            => ItemRegistry.Create(fish.Count > 0 ? fish[Game1.random.Next(fish.Count)] : "(O)168");

        /// <summary>Moves the characters here one tick (their walks, emotes, animations).</summary>
        public virtual void updateEvenIfFarmerIsntHere(GameTime time)
        {
            foreach (NPC n in characters.ToArray())
                if (n.currentLocation == this) n.update(time, this);
        }

        /// <summary>Overnight: soil dries after its crop grows, pets and cans reset.</summary>
        public virtual void DayUpdate(int dayOfMonth)
        {
            garbageChecked.Clear();
            foreach (TerrainFeature tf in terrainFeatures.Values) tf.dayUpdate();
            foreach (FarmAnimal a in animals.Values) a.wasPet.Value = false;
        }
    }

    public class Farm : GameLocation
    {
        public List<Item> shippingBin = new();
        public Farm(string name, int width, int height) : base(name, width, height) { IsFarm = true; }
        public IList<Item> getShippingBin(Farmer who) => shippingBin;
    }

    public class AnimalHouse : GameLocation
    {
        public AnimalHouse(string name, int width, int height) : base(name, width, height) { IsOutdoors = false; }

        /// <summary>Each animal eats one hay from a trough overnight.</summary>
        public override void DayUpdate(int dayOfMonth)
        {
            base.DayUpdate(dayOfMonth);
            foreach (var hay in objects.Where(p => p.Value.ItemId == "178" && doesTileHaveProperty((int)p.Key.X, (int)p.Key.Y, "Trough", "Back") != null).Take(animals.Count).ToList())
                objects.Remove(hay.Key);
        }
    }

    public class Warp
    {
        public int X, Y, TargetX, TargetY;
        public string TargetName;
        public bool flipFarmer;
        public Warp(int x, int y, string targetName, int targetX, int targetY, bool flipFarmer)
            => (X, Y, TargetName, TargetX, TargetY, this.flipFarmer) = (x, y, targetName, targetX, targetY, flipFarmer);
    }

    public class LightSource
    {
        public const int lantern = 1;
        public string Id;
        public int textureIndex;
        public NetField<Vector2> position = new();
        public float radius;
        public Color color;

        public LightSource(string id, int textureIndex, Vector2 position, float radius, Color color)
        {
            (Id, this.textureIndex, this.position.Value, this.radius, this.color) = (id, textureIndex, position, radius, color);
            // This stub prints a log line whenever a light is built. The position is divided by 64
            // there only to show the tile in the message.
            Game1.Print($"[light] {id} shines at ({(int)position.X / 64},{(int)position.Y / 64}), radius {radius}");
        }
    }
}

namespace StardewValley.Locations
{
    public class DecoratableLocation : GameLocation
    {
        public DecoratableLocation(string name, int width, int height) : base(name, width, height) { IsOutdoors = false; }
    }

    public class FarmHouse : DecoratableLocation
    {
        public Point entry;
        public NetRef<Chest> fridge = new(new Chest(true));
        public FarmHouse(string name, int width, int height) : base(name, width, height) { }
        public Point getEntryLocation() => entry;
    }

    public class MineShaft : GameLocation
    {
        public int mineLevel;
        public MineShaft(int level, int width, int height) : base("UndergroundMine" + level, width, height) { mineLevel = level; IsOutdoors = false; }

        /// <summary>A broken stone may leave coal behind, more often deeper down.</summary>
        public void checkStoneForItems(string stoneId, int x, int y, Farmer who)
        {
            if (Game1.random.NextDouble() < 0.05 + mineLevel / 1000.0)
                Game1.createItemDebris(ItemRegistry.Create("(O)382"), new Vector2(x, y) * 64f, -1, this);
        }
    }

    public class VolcanoDungeon : GameLocation
    {
        public VolcanoDungeon(int level, int width, int height) : base("VolcanoDungeon" + level, width, height) { IsOutdoors = false; }
    }
}

namespace StardewValley.TerrainFeatures
{
    public abstract class TerrainFeature
    {
        public virtual bool isPassable() => true;
        public virtual void dayUpdate() { }
    }

    public class HoeDirt : TerrainFeature
    {
        public const int dry = 0, watered = 1;
        public NetInt state = new();
        public NetString fertilizer = new();
        public Crop crop;

        public HoeDirt(int startingState = dry, Crop crop = null) { state.Value = startingState; this.crop = crop; }

        public bool readyForHarvest() => crop != null && !crop.dead.Value && crop.currentPhase.Value >= crop.phaseDays.Count - 1
            && (!crop.fullyGrown.Value || crop.dayOfCurrentPhase.Value <= 0);

        public override void dayUpdate()
        {
            crop?.newDay(state.Value);
            state.Value = dry;
        }
    }

    public class Tree : TerrainFeature
    {
        public NetString treeType = new();
        public NetInt growthStage = new();
        public NetBool tapped = new();
        public Tree(string id, int growthStage) { treeType.Value = id; this.growthStage.Value = growthStage; }
        public override bool isPassable() => growthStage.Value < 1;
    }

    /// <summary>A boulder, stump or log covering width x height tiles from Tile; breaks into its drop.</summary>
    public class ResourceClump : TerrainFeature
    {
        public NetInt parentSheetIndex = new();
        public int width, height;
        public float health = 10f;
        public Vector2 Tile;
        public string drop = "(O)390";

        public bool occupiesTile(int x, int y) => x >= Tile.X && x < Tile.X + width && y >= Tile.Y && y < Tile.Y + height;
        public override bool isPassable() => false;

        public bool performToolAction(Tool t, int damage, Vector2 tileLocation)
        {
            if (t is not (Pickaxe or Axe) || (health -= damage + t.UpgradeLevel) > 0) return false;
            GameLocation at = Game1.locations.FirstOrDefault(l => l.resourceClumps.Contains(this));
            at?.playSound(t is Axe ? "stumpCrack" : "boulderBreak");
            Game1.createItemDebris(ItemRegistry.Create(drop, 10), Tile * 64f, -1, at);
            return true;
        }
    }
}

namespace xTile
{
    public class Map
    {
        public List<xTile.Layers.Layer> Layers = new();
        public Map(int width, int height)
        {
            foreach (string id in new[] { "Back", "Buildings", "Front" }) Layers.Add(new xTile.Layers.Layer(id, width, height));
        }
        public xTile.Layers.Layer GetLayer(string layerId) => Layers.FirstOrDefault(l => l.Id == layerId);
    }
}

namespace xTile.Dimensions
{
    public struct Location { public int X, Y; public Location(int x, int y) { X = x; Y = y; } }
    public struct Rectangle { public int Width, Height; }
}

namespace xTile.Layers
{
    public class Layer
    {
        public string Id;
        public int LayerWidth, LayerHeight;
        public xTile.Tiles.Tile[,] Tiles;
        public Layer(string id, int width, int height) { Id = id; LayerWidth = width; LayerHeight = height; Tiles = new xTile.Tiles.Tile[width, height]; }
    }
}

namespace xTile.Tiles
{
    public class Tile { public Dictionary<string, string> Properties = new(); }
}
