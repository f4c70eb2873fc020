// The save the host loads: plain data (world.json) turned into the stand-in game's locations, people and items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.GameData.Characters;
using StardewValley.GameData.Crops;
using StardewValley.GameData.Objects;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace Host
{
    public static class WorldFile
    {
        private static readonly Dictionary<GameLocation, Point> arrivals = new();
        private static readonly Dictionary<Farmer, List<Item>> seen = new();
        private static long nextId = 1;

        static Point P(JToken t) => new((int)t[0], (int)t[1]);

        public static void Load(string file)
        {
            JObject w = JObject.Parse(File.ReadAllText(file));
            foreach (var o in (JObject)w["objects"]) Game1.objectData[o.Key] = o.Value.ToObject<ObjectData>();
            foreach (var c in (JObject)w["crops"]) Game1.cropData[c.Key] = c.Value.ToObject<CropData>();
            var people = w["characters"].ToObject<Dictionary<string, CharacterData>>();
            LocalizedContentManager.Builtin["Data/Characters"] = () => new Dictionary<string, CharacterData>(people);
            var tastes = w["giftTastes"].ToObject<Dictionary<string, string>>();
            LocalizedContentManager.Builtin["Data/NPCGiftTastes"] = () => new Dictionary<string, string>(tastes);
            var furniture = w["furniture"]?.ToObject<Dictionary<string, string>>() ?? new();
            LocalizedContentManager.Builtin["Data/Furniture"] = () => new Dictionary<string, string>(furniture);
            foreach (var d in (JObject)w["dialogue"] ?? new JObject())
            {
                var lines = d.Value.ToObject<Dictionary<string, string>>();
                LocalizedContentManager.Builtin["Characters/Dialogue/" + d.Key] = () => new Dictionary<string, string>(lines);
            }

            foreach (JToken l in w["locations"]) Game1.locations.Add(Location(l));
            foreach (JToken k in w["links"])
            {
                GameLocation a = Game1.getLocationFromName((string)k[0]), b = Game1.getLocationFromName((string)k[3]);
                var pa = new Point((int)k[1], (int)k[2]);
                var pb = new Point((int)k[4], (int)k[5]);
                // The game reads each warp's arrival tile from the map; here Inward works it out
                // from the far end's warp tile, so (10,14) on the bottom edge of a 20x15 map gives
                // (10,13).
                a.warps.Add(new Warp(pa.X, pa.Y, b.Name, Inward(b, pb).X, Inward(b, pb).Y, false));
                b.warps.Add(new Warp(pb.X, pb.Y, a.Name, Inward(a, pa).X, Inward(a, pa).Y, false));
                arrivals.TryAdd(b, Inward(b, pb));
                arrivals.TryAdd(a, Inward(a, pa));
            }

            JToken p = w["player"];
            Farmer host = NewFarmer((string)p["name"], Game1.getLocationFromName((string)p["location"]), P(p["tile"]), new FarmerTeam());
            host.Money = (int)p["money"];
            foreach (var f in (JObject)p["friends"] ?? new JObject()) host.friendshipData[f.Key] = new Friendship((int)f.Value);
            foreach (JToken m in p["mail"] ?? new JArray()) host.mailReceived.Add((string)m);
            Game1.MasterPlayer = host;
            Game1.Screens.Add(new ScreenState { Id = 0, player = host });
        }

        /// <summary>The tile beside a warp that a traveller arrives on (below a door inside the map).</summary>
        static Point Inward(GameLocation l, Point warp)
        {
            int w = l.Map.Layers[0].LayerWidth, h = l.Map.Layers[0].LayerHeight;
            var p = new Point(Math.Clamp(warp.X, 1, w - 2), Math.Clamp(warp.Y, 1, h - 2));
            return p == warp ? new Point(p.X, p.Y + 1) : p;
        }

        public static Point Arrival(GameLocation l)
            => l is FarmHouse house ? house.getEntryLocation() : arrivals.TryGetValue(l, out Point p) ? p : new Point(l.Map.Layers[0].LayerWidth / 2, l.Map.Layers[0].LayerHeight / 2);

        static GameLocation Location(JToken l)
        {
            string name = (string)l["name"];
            int w = (int)l["size"][0], h = (int)l["size"][1];
            GameLocation loc = (string)l["type"] switch
            {
                "Farm" => new Farm(name, w, h),
                "FarmHouse" => new FarmHouse(name, w, h) { entry = P(l["entry"]) },
                "AnimalHouse" => new AnimalHouse(name, w, h),
                "MineShaft" => new MineShaft((int)l["level"], w, h),
                "Indoors" => new DecoratableLocation(name, w, h),
                _ => new GameLocation(name, w, h)
            };
            foreach (JToken r in l["walls"] ?? new JArray()) Each(r, (x, y) => loc.Block(x, y));
            foreach (JToken r in l["water"] ?? new JArray()) Each(r, (x, y) => loc.SetWater(x, y));
            foreach (JToken t in l["troughs"] ?? new JArray()) loc.setTileProperty((int)t[0], (int)t[1], "Back", "Trough", "T");
            foreach (JToken t in l["garbage"] ?? new JArray()) loc.setTileProperty((int)t[0], (int)t[1], "Buildings", "Action", "Garbage " + name);
            loc.fish.AddRange(l["fish"]?.ToObject<string[]>() ?? Array.Empty<string>());
            if (l["bed"] is JToken bed)
                loc.furniture.Add(new BedFurniture("2048", new Vector2((int)bed[0], (int)bed[1]), BedFurniture.BedType.Double, 3, 2) { Name = "Bed" });
            foreach (JToken c in l["crops"] ?? new JArray())
            {
                Point t = P(c["tile"]);
                var crop = new Crop((string)c["seed"], t.X, t.Y, loc);
                crop.currentPhase.Value = Math.Min((int?)c["phase"] ?? 0, crop.phaseDays.Count - 1);
                crop.fullyGrown.Value = crop.currentPhase.Value >= crop.phaseDays.Count - 1;
                loc.terrainFeatures[t.ToVector2()] = new HoeDirt((bool?)c["watered"] == true ? HoeDirt.watered : HoeDirt.dry, crop) { fertilizer = { Value = (string)c["fertilizer"] } };
            }
            foreach (JToken t in l["trees"] ?? new JArray()) loc.terrainFeatures[P(t).ToVector2()] = new Tree("1", 5);
            foreach (JToken o in l["objects"] ?? new JArray())
            {
                var obj = (StardewValley.Object)ItemRegistry.Create((string)o["id"]);
                obj.TileLocation = P(o["tile"]).ToVector2();
                loc.objects[obj.TileLocation] = obj;
            }
            foreach (JToken c in l["chests"] ?? new JArray())
            {
                var chest = new Chest(true) { TileLocation = P(c["tile"]).ToVector2() };
                foreach (JToken i in c["items"]) chest.Items.Add(ItemRegistry.Create((string)i[0], (int)i[1]));
                foreach (var m in (JObject)c["modData"] ?? new JObject()) chest.modData[m.Key] = (string)m.Value;
                loc.objects[chest.TileLocation] = chest;
            }
            foreach (JToken a in l["animals"] ?? new JArray())
            {
                var animal = new FarmAnimal { Name = (string)a["name"], sound = (string)a["sound"], Position = P(a["tile"]).ToVector2() * 64f, currentLocation = loc };
                loc.animals[nextId++] = animal;
            }
            foreach (JToken n in l["npcs"] ?? new JArray())
            {
                string who = (string)n["name"];
                loc.addCharacter(new NPC(new AnimatedSprite("Characters/" + who, 0, 16, 32), P(n["tile"]).ToVector2() * 64f, name, 2, who));
            }
            return loc;
        }

        static void Each(JToken r, Action<int, int> a)
        {
            for (int x = (int)r[0]; x < (int)r[0] + (int)r[2]; x++)
                for (int y = (int)r[1]; y < (int)r[1] + (int)r[3]; y++) a(x, y);
        }

        public static Farmer NewFarmer(string name, GameLocation at, Point tile, FarmerTeam team = null)
        {
            // Ids here are nextId times 1000003, and the same counter also numbers animals; the
            // game gives each farmer a random id.
            var f = new Farmer(name, nextId++ * 1000003L, team ?? Game1.MasterPlayer.team) { currentLocation = at, Position = tile.ToVector2() * 64f };
            at.farmers.Add(f);
            return f;
        }

        /// <summary>One tick of the world: people move, a player on a warp tile goes through it, SMAPI sees inventory changes.</summary>
        public static void Update(GameTime time)
        {
            foreach (GameLocation l in Game1.locations.ToArray()) l.updateEvenIfFarmerIsntHere(time);
            Session.OnEachScreen(() =>
            {
                Farmer f = Game1.player;
                f.update(time, f.currentLocation);
                Warp warp = f.currentLocation?.warps.FirstOrDefault(w => w.X == f.TilePoint.X && w.Y == f.TilePoint.Y);
                if (warp != null) Game1.warpFarmer(warp.TargetName, warp.TargetX, warp.TargetY, false);
                List<Item> now = f.Items.Where(i => i != null).Select(i => { var c = i.getOne(); c.Stack = i.Stack; return c; }).ToList();
                if (seen.TryGetValue(f, out List<Item> before))
                {
                    // SMAPI lists stack changes apart, under QuantityChanged. Here a grown stack
                    // is in Added as a copy with its new size, and a shrunk one is in Removed with
                    // its old size.
                    var added = now.Where(i => before.FirstOrDefault(b => b.QualifiedItemId == i.QualifiedItemId) is not Item b || b.Stack < i.Stack).ToList();
                    var removed = before.Where(b => now.FirstOrDefault(i => i.QualifiedItemId == b.QualifiedItemId) is not Item i || i.Stack < b.Stack).ToList();
                    if (added.Count + removed.Count > 0)
                        ModEvents.Instance.Player.OnInventoryChanged.Raise(new InventoryChangedEventArgs { Added = added, Removed = removed });
                }
                seen[f] = now;
            });
        }

        /// <summary>The night: the shipping bin is sold, the world grows, everyone wakes at home at six (the host in his bed).</summary>
        public static void NewDay()
        {
            Farm farm = Game1.getFarm();
            int earned = farm.getShippingBin(Game1.MasterPlayer).Sum(i => i.salePrice() * i.Stack);
            farm.getShippingBin(Game1.MasterPlayer).Clear();
            Game1.MasterPlayer.Money += earned;
            // After day 28 the day goes back to 1 but the season and year stay; the game moves on
            // to the next season then.
            if (++Game1.dayOfMonth > 28) Game1.dayOfMonth = 1;
            Game1.timeOfDay = 600;
            foreach (GameLocation l in Game1.locations) l.DayUpdate(Game1.dayOfMonth);
            FarmHouse home = Utility.getHomeOfFarmer(Game1.MasterPlayer);
            foreach (Farmer f in Game1.getAllFarmers())
            {
                f.resetFriendshipsForNewDay();
                f.isInBed.Value = false;
                f.health = f.maxHealth;
                // Stamina always refills here; the game gives back less to a player who went to
                // bed late or passed out.
                f.stamina = f.MaxStamina;
                // Only the host is moved home. Farmhands wake where they were, while in the game
                // each wakes in their own cabin.
                if (f == Game1.MasterPlayer)
                {
                    f.currentLocation?.farmers.Remove(f);
                    home.farmers.Add(f);
                    f.currentLocation = home;
                    f.Position = (home.furniture.OfType<BedFurniture>().FirstOrDefault()?.TileLocation + new Vector2(1, 1) ?? home.getEntryLocation().ToVector2()) * 64f;   // wakes in his bed
                }
            }
            Game1.Print($"[day] day {Game1.dayOfMonth} of {Game1.currentSeason} begins" + (earned > 0 ? $"; the shipping bin earned {earned}g" : ""));
        }
    }
}
