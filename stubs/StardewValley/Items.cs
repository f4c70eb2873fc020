// Stand-in for Stardew Valley 1.6's items (Item, Object, tools, chests, furniture, item data, crops, debris):
// only what RenvedorMod calls. Object data comes from Game1.objectData, crop data from Game1.cropData (the host fills both).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.Crops;
using StardewValley.Inventories;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace StardewValley
{
    public abstract class Item
    {
        public string ItemId, Name, displayName;
        public int Stack = 1, Quality, Category;
        public Dictionary<string, string> modData = new();

        public abstract string TypeDefinitionId { get; }
        public string QualifiedItemId => TypeDefinitionId + ItemId;
        public virtual string DisplayName => displayName ?? Name;
        public virtual int maximumStackSize() => 1;
        public virtual int salePrice(bool ignoreProfitMargins = false) => 0;
        public virtual bool canBeGivenAsGift() => false;

        public virtual bool canStackWith(Item other)
            => other != null && other.QualifiedItemId == QualifiedItemId && other.Name == Name && other.Quality == Quality
               && maximumStackSize() > 1 && other.maximumStackSize() > 1;

        /// <summary>Takes what fits of <paramref name="otherStack"/> onto this stack; returns how many are left over.</summary>
        public int addToStack(Item otherStack)
        {
            int moved = Math.Max(0, Math.Min(otherStack.Stack, maximumStackSize() - Stack));
            Stack += moved;
            return otherStack.Stack - moved;
        }

        public virtual Item getOne()
        {
            var one = (Item)MemberwiseClone();
            one.Stack = 1;
            one.modData = new(modData);
            return one;
        }
    }

    public class Object : Item
    {
        public const int flowersCategory = -80;
        public NetBool bigCraftable = new();
        public int Price, Edibility = -300, MinutesUntilReady;
        public string Type;
        public Vector2 TileLocation;

        public Object() { }

        public Object(string itemId, int initialStack = 1, int quality = 0)
        {
            ItemId = itemId;
            Stack = initialStack;
            Quality = quality;
            if (!Game1.objectData.TryGetValue(itemId, out var d)) return;
            (Name, displayName, Price, Category, Type, Edibility) = (d.Name, d.DisplayName, d.Price, d.Category, d.Type, d.Edibility);
        }

        public override string TypeDefinitionId => bigCraftable.Value ? "(BC)" : "(O)";
        public override int maximumStackSize() => 999;
        public override int salePrice(bool ignoreProfitMargins = false) => (int)(Price * (1 + Quality * 0.25f));
        public override bool canBeGivenAsGift() => !bigCraftable.Value && this is not Furniture;

        /// <summary>A pickaxe or axe hit: litter (stones, twigs) loses health and breaks into a drop at its tile.</summary>
        public virtual bool performToolAction(Tool t)
        {
            GameLocation at = new[] { t.lastUser?.currentLocation }.Concat(Game1.locations)
                .FirstOrDefault(l => l != null && l.objects.Values.Contains(this));
            if (at == null || Type != "Litter" || t is not (Pickaxe or Axe)) return false;
            if ((MinutesUntilReady -= t.UpgradeLevel + 1) > 0) return false;
            Vector2 tile = at.objects.First(p => p.Value == this).Key;
            at.objects.Remove(tile);
            at.playSound(t is Axe ? "axchop" : "stoneCrack");
            Game1.createItemDebris(ItemRegistry.Create(t is Axe ? "(O)388" : "(O)390"), tile * 64f, -1, at);
            return true;
        }
    }

    public abstract class Tool : Item
    {
        public int UpgradeLevel, swingTicker;
        public Farmer lastUser;

        protected Tool(string itemId)
        {
            ItemId = itemId;
            Name = Regex.Replace(itemId, "(?<=[a-z])(?=[A-Z])", " ");
        }

        public override string TypeDefinitionId => "(T)";

        /// <summary>The tool used at pixel (x, y): the tool's work on that tile.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
        {
            lastUser = who;
            swingTicker++;
            Use(location, new Vector2(x / 64, y / 64));
        }

        protected abstract void Use(GameLocation location, Vector2 tile);
    }

    public static class ItemRegistry
    {
        /// <summary>An item from a qualified id such as "(O)390" (unqualified ids are objects).</summary>
        public static Item Create(string itemId, int amount = 1, int quality = 0, bool allowNullResult = false)
        {
            int cut = itemId.StartsWith("(") ? itemId.IndexOf(')') + 1 : 0;
            string type = cut > 0 ? itemId[..cut] : "(O)", id = itemId[cut..];
            Item item = type switch
            {
                "(O)" when Game1.objectData.ContainsKey(id) => new Object(id, amount, quality),
                "(T)" when id.EndsWith("Pickaxe") => new Pickaxe(id),
                "(T)" when id.EndsWith("Axe") => new Axe(id),
                "(T)" when id.EndsWith("Hoe") => new Hoe(id),
                "(T)" when id.EndsWith("WateringCan") => new WateringCan(id),
                "(W)" => new MeleeWeapon(id),
                "(F)" when Game1.content.Load<Dictionary<string, string>>("Data/Furniture").TryGetValue(id, out string name)
                    => new Furniture(id, Vector2.Zero) { Name = name, Category = -24 },
                _ => null
            };
            return item ?? (allowNullResult ? null : new Object { ItemId = id, Name = "Error Item", Stack = amount });
        }

        public static T Create<T>(string itemId, int amount = 1) where T : Item
            => Create(itemId, amount) as T;
    }

    public class Chunk
    {
        public NetField<Vector2> position = new();
        public Chunk(Vector2 position) { this.position.Value = position; }
    }

    /// <summary>An item lying on the ground (its chunks' positions in pixels).</summary>
    public class Debris
    {
        public List<Chunk> Chunks = new();
        public Item item;
        public NetString itemId = new();
        public NetRef<Farmer> player = new();
        public NetField<long> DroppedByPlayerID = new();

        public Debris(Item item, Vector2 debrisOrigin)
        {
            this.item = item;
            itemId.Value = item?.QualifiedItemId;
            Chunks.Add(new Chunk(debrisOrigin));
        }
    }

    /// <summary>A crop on a HoeDirt: grows one day per watered day through phaseDays; the last phase is grown.</summary>
    public class Crop
    {
        public List<int> phaseDays = new();
        public NetInt currentPhase = new(), dayOfCurrentPhase = new();
        public NetBool fullyGrown = new(), dead = new();
        public NetString netSeedIndex = new(), indexOfHarvest = new();
        public Vector2 drawPosition;

        public Crop(string seedId, int tileX, int tileY, GameLocation location)
        {
            netSeedIndex.Value = seedId;
            CropData d = GetData();
            if (d != null) { phaseDays.AddRange(d.DaysInPhase); indexOfHarvest.Value = d.HarvestItemId; }
            phaseDays.Add(99999);
            updateDrawMath(new Vector2(tileX, tileY));
        }

        public CropData GetData() => Game1.cropData.TryGetValue(netSeedIndex.Value ?? "", out var d) ? d : null;

        public void updateDrawMath(Vector2 tileLocation) => drawPosition = tileLocation * 64f;

        public void newDay(int state)
        {
            if (state != 1 || dead.Value) return;
            if (fullyGrown.Value) { dayOfCurrentPhase.Value = Math.Max(0, dayOfCurrentPhase.Value - 1); return; }
            if (currentPhase.Value >= phaseDays.Count - 1) return;
            if (++dayOfCurrentPhase.Value >= phaseDays[currentPhase.Value]) { currentPhase.Value++; dayOfCurrentPhase.Value = 0; }
        }
    }
}

namespace StardewValley.Tools
{
    public class Axe : Tool
    {
        public Axe(string itemId = "Axe") : base(itemId) { }

        protected override void Use(GameLocation location, Vector2 tile)
        {
            location.playSound("axchop");
            if (location.objects.TryGetValue(tile, out Object o)) o.performToolAction(this);
            else if (location.terrainFeatures.TryGetValue(tile, out var tf) && tf is Tree tree && tree.growthStage.Value >= 5)
            {
                location.terrainFeatures.Remove(tile);
                Game1.createItemDebris(ItemRegistry.Create("(O)388", 12), tile * 64f, -1, location);
            }
        }
    }

    public class Pickaxe : Tool
    {
        public Pickaxe(string itemId = "Pickaxe") : base(itemId) { }

        protected override void Use(GameLocation location, Vector2 tile)
        {
            location.playSound("hammer");
            if (location.objects.TryGetValue(tile, out Object o)) o.performToolAction(this);
        }
    }

    public class Hoe : Tool
    {
        public Hoe(string itemId = "Hoe") : base(itemId) { }

        protected override void Use(GameLocation location, Vector2 tile)
        {
            location.playSound("hoeHit");
            if (!location.objects.ContainsKey(tile) && !location.terrainFeatures.ContainsKey(tile))
                location.terrainFeatures[tile] = new HoeDirt();
        }
    }

    public class WateringCan : Tool
    {
        public WateringCan(string itemId = "WateringCan") : base(itemId) { }

        protected override void Use(GameLocation location, Vector2 tile)
        {
            location.playSound("wateringCan");
            if (location.terrainFeatures.TryGetValue(tile, out var tf) && tf is HoeDirt dirt) dirt.state.Value = 1;
        }
    }

    public class MeleeWeapon : Tool
    {
        public MeleeWeapon(string itemId = "Sword") : base(itemId) { }
        public override string TypeDefinitionId => "(W)";
        protected override void Use(GameLocation location, Vector2 tile) => location.playSound("swordswipe");
    }
}

namespace StardewValley.Objects
{
    public class Chest : StardewValley.Object
    {
        public enum SpecialChestTypes { None, BigChest }
        public SpecialChestTypes SpecialChestType;
        /// <summary>When set, the chest shows the team's global inventory of that id.</summary>
        public string GlobalInventoryId;
        private readonly Inventory items = new();

        /// <summary>
        /// The playerChest argument is ignored in this stub, unlike the game's Chest, which keeps
        /// it as the chest's playerChest setting.
        /// </summary>
        public Chest(bool playerChest, string itemId = "130")
        {
            ItemId = itemId;
            Name = "Chest";
            bigCraftable.Value = true;
        }

        public Inventory Items => GlobalInventoryId != null ? Game1.player.team.GetOrCreateGlobalInventory(GlobalInventoryId) : items;
        public Inventory GetItemsForPlayer() => Items;
        public int GetActualCapacity() => SpecialChestType == SpecialChestTypes.BigChest ? 70 : 36;

        /// <summary>Stacks the item onto what is there, else puts it in a free slot; returns what did not fit.</summary>
        public Item addItem(Item item)
        {
            Inventory inv = Items;
            foreach (Item i in inv)
                if (i != null && i != item && i.canStackWith(item) && (item.Stack = i.addToStack(item)) <= 0) return null;
            int slot = inv.IndexOf(null);
            if (slot >= 0) inv[slot] = item;
            else if (inv.Count < GetActualCapacity()) inv.Add(item);
            else return item;
            return null;
        }

        public void grabItemFromChest(Item item, Farmer who)
        {
            if (!who.couldInventoryAcceptThisItem(item)) return;
            Items.Remove(item);
            who.addItemByMenuIfNecessary(item);
        }

        public void grabItemFromInventory(Item item, Farmer who)
        {
            int slot = who.Items.IndexOf(item);
            Item left = addItem(item);
            if (slot >= 0) who.Items[slot] = left;
        }
    }

    public class Furniture : StardewValley.Object
    {
        public int tilesWide = 1, tilesHigh = 1;
        public Furniture(string itemId, Vector2 tile) { ItemId = itemId; TileLocation = tile; }
        public override string TypeDefinitionId => "(F)";
        public int getTilesWide() => tilesWide;
    }

    public class BedFurniture : Furniture
    {
        public enum BedType { Any = -1, Single, Double, Child }
        public BedType bedType;

        public BedFurniture(string itemId, Vector2 tile, BedType bedType, int tilesWide, int tilesHigh) : base(itemId, tile)
            => (this.bedType, this.tilesWide, this.tilesHigh) = (bedType, tilesWide, tilesHigh);

        public static BedFurniture GetBedAtTile(GameLocation location, int x, int y)
            => location?.furniture.OfType<BedFurniture>().FirstOrDefault(b =>
                new Rectangle((int)b.TileLocation.X, (int)b.TileLocation.Y, b.tilesWide, b.tilesHigh).Contains(x, y));
    }

    public class Wallpaper : StardewValley.Object { public override string TypeDefinitionId => "(WP)"; }
    public class Hat : Item { public override string TypeDefinitionId => "(H)"; }
    public class Ring : Item { public override string TypeDefinitionId => "(O)"; }
    public class Boots : Item { public override string TypeDefinitionId => "(B)"; }
    public class Clothing : Item { public override string TypeDefinitionId => "(S)"; }
}

namespace StardewValley.Inventories
{
    /// <summary>A list of item slots (null = empty slot).</summary>
    public class Inventory : List<Item>
    {
        public bool HasAny() => this.Any(i => i != null);
        public void RemoveEmptySlots() => RemoveAll(i => i == null);
    }
}

namespace StardewValley.ItemTypeDefinitions { internal class ItemTypeDefinitionsNamespace { } }

namespace StardewValley.GameData.Machines { internal class MachinesNamespace { } }

namespace StardewValley.GameData.Objects
{
    public class ObjectData
    {
        public string Name, DisplayName, Type;
        public int Price, Category, Edibility = -300;
    }
}

namespace StardewValley.GameData.Crops
{
    public class CropData
    {
        public List<int> DaysInPhase = new();
        public int RegrowDays = -1, HarvestMinStack = 1, HarvestMaxStack = 1;
        public float HarvestMaxIncreasePerFarmingLevel;
        public string HarvestItemId;
    }
}

namespace StardewValley.GameData.Characters
{
    public enum NpcAge { Adult, Teen, Child }
    public enum CalendarBehavior { AlwaysShown, HiddenUntilMet, HiddenAlways }
    public enum SocialTabBehavior { UnknownUntilMet, AlwaysShown, HiddenUntilMet, HiddenAlways }
    public enum EndSlideShowBehavior { Hidden, MainGroup, TrailingGroup }

    public class CharacterData
    {
        public string DisplayName, HomeRegion, CanVisitIsland, ItemDeliveryQuests, WinterStarParticipant;
        public Gender Gender = Gender.Undefined;
        public NpcAge Age;
        public bool CanBeRomanced, IntroductionsQuest, PerfectionScore, SpawnIfMissing, KissSpriteFacingRight;
        public bool? FlowerDanceCanDance, CanCommentOnPurchasedShopItems;
        public CalendarBehavior Calendar;
        public SocialTabBehavior SocialTab;
        public EndSlideShowBehavior EndSlideShow;
        public int KissSpriteIndex;
    }
}
