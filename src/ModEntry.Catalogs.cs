/*
 * Hooks NPC gift receipt and tool use through Harmony, and holds the fixed tables and small
 * helpers that ModEntry's companion logic reads. GiftPatch calls ModEntry before a gift and raises
 * OnGiftReceived after it. ToolHitPatch turns some of the local player's tool hits on their
 * companion into AI requests. Messages from other players pass through SeatOf, which only finds a
 * companion on the world side, and then become AI requests, gift requests or panel toggles.
 * ScreenState keeps mutable data for each split screen behind a PerScreen wrapper.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Locations;
using StardewValley.Monsters;
using StardewValley.TerrainFeatures;
using StardewValley.Objects;
using StardewValley.GameData.Crops;
using StardewValley.Inventories;
using StardewValley.ItemTypeDefinitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using xTile.Dimensions;
using xTile.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using HarmonyLib;
using AICompanionMod.Net;

namespace AICompanionMod
{
    /// <summary>
    /// Harmony binds Prefix and Postfix by name around NPC.receiveGift, and each is wrapped in
    /// try/catch so an error in the mod is only printed and never escapes into the game's gift
    /// handling.
    /// </summary>
    [HarmonyPatch(typeof(StardewValley.NPC), nameof(StardewValley.NPC.receiveGift))]
    public static class GiftPatch
    {
        /// <summary>
        /// Subscribers get the receiving NPC and the item after the game has handled the gift; with
        /// no subscriber the null-conditional call does nothing.
        /// </summary>
        public static Action<StardewValley.NPC, StardewValley.Item> OnGiftReceived;
        
        public static void Prefix()
        {
            try { ModEntry.Instance?.TriggerGiftSafety(); }
            catch (Exception ex) { Console.WriteLine($"送礼前缀报错: {ex}"); }
        }
        /// <summary>
        /// Harmony fills __instance with the receiving NPC and fills o by matching the parameter
        /// name of receiveGift, so renaming o would stop the item from being passed in.
        /// </summary>
        public static void Postfix(StardewValley.NPC __instance, Item o)
        {
            try { OnGiftReceived?.Invoke(__instance, o); } 
            catch (Exception ex) { Console.WriteLine($"[严重错误] 礼物补丁报错: {ex}"); }
        }
    }

    [HarmonyPatch(typeof(StardewValley.Tool), nameof(StardewValley.Tool.DoFunction))]
    public static class ToolHitPatch
    {
        /// <summary>
        /// PerScreen gives each split-screen player a separate cooldown, starting at 0 seconds.
        /// </summary>
        private static readonly StardewModdingAPI.Utilities.PerScreen<double> lastHitTime = new(() => 0.0);

        /// <summary>
        /// Runs before the tool acts and never blocks it, since it returns void; it only decides
        /// whether to request an AI reaction.
        /// </summary>
        public static void Prefix(StardewValley.Tool __instance, GameLocation location, int x, int y, int power, Farmer who)
        {
            try
            {
                // Only the local screen's player counts, so remote farmers' swings replayed on
                // this machine are skipped.
                if (who != Game1.player) return;
                // Hits landed while the companion is doing a task are ignored; OnWorldEvent
                // repeats this check on the world side.
                if (ModEntry.Instance != null && ModEntry.Instance.IsMyCompanionWorking()) return;
                if (!(__instance is StardewValley.Tools.Axe || __instance is StardewValley.Tools.Pickaxe || 
                      __instance is StardewValley.Tools.Hoe || __instance is StardewValley.Tools.WateringCan || 
                      __instance is StardewValley.Tools.MeleeWeapon))
                    return;
                // Uses game time in seconds, so the 5-second cooldown is measured in game time.
                // Example: a hit at 100.0 s blocks every hit until 105.0 s.
                double now = Game1.currentGameTime.TotalGameTime.TotalSeconds;
                if (now - lastHitTime.Value < 5.0) return;

                // x and y are pixel positions; integer division by 64 turns them into tile
                // coordinates, e.g. pixel (200, 130) becomes tile (3, 2).
                Vector2 hitTile = new Vector2(x / 64, y / 64);
                string mineName = Party.Mine?.npc;
                // The companion is found by name among this location's characters; with no party
                // entry or no match, npc stays null and nothing happens.
                StardewValley.NPC npc = mineName == null ? null : location?.characters.FirstOrDefault(n => n.Name == mineName);
                if (npc != null)
                {
                    // A distance under 1.0 tile means the hit landed on the NPC's own tile or a
                    // fraction of a tile away.
                    if (Vector2.Distance(hitTile, npc.Tile) < 1.0f)
                    {
                        // The cooldown starts on every close hit, even when the roll below then
                        // skips the reaction.
                        lastHitTime.Value = now;
                        // Only about 20% of close hits go on to an AI request.
                        if (Game1.random.NextDouble() > 0.2) return;
                        string toolName = __instance.DisplayName;
                        string actionContext = "hit";
                        // The watering can is reported as "watered"; every other listed tool is
                        // reported as "hit".
                        if (__instance is StardewValley.Tools.WateringCan) actionContext = "watered";
                        ModEntry.Instance.Monitor.Log($"[手贱检测] 触发！你用 {toolName} 敲了 {npc.Name}！", LogLevel.Alert);
                        ModEntry.Instance.SafeRequestAI("player_hit_npc", toolName, $"ActionType: {actionContext}");
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine("[敲打检测失效] " + ex.Message); }
        }
    }

    public partial class ModEntry : Mod
    {
        private readonly Dictionary<string, Chest> backpackWrappers = new();

        /// <summary>
        /// Settles one fishing attempt. A roll against FISHING_BITE_CHANCE picks success or
        /// failure, the catch goes into the companion's inventory, and sound, emote and AI comment
        /// only happen once the cooldown has passed. The finally block always clears the fishing
        /// state, whatever happens.
        /// </summary>
        private void ResolveFishingTask(Companion c)
        {
            var npc = c.currentFisher;
            GameLocation loc = npc?.currentLocation;
            // If the fisher or their location is gone, the attempt is dropped with no catch, but
            // fishing state is still reset.
            if (loc == null) { ResetFishingState(c); return; }
            bool isSuccess = Game1.random.NextDouble() < FISHING_BITE_CHANCE;
            string caughtName = "trash";
            // 音效冷却：距上次播放不足间隔时不出声
            bool sfxGo = (System.DateTime.UtcNow - c.lastFishingSfxTime).TotalMinutes >= FISHING_MIN_SFX_INTERVAL_MINUTES;
            try
            {
                if (isSuccess)
                {
                    // The catch is drawn for the companion's owner, or the local player when Who
                    // is null.
                    StardewValley.Item catchItem = DrawFishAt(loc, c.fishingTargetTile, c.Who ?? Game1.player);
                    if (catchItem != null)
                    {
                        caughtName = catchItem.DisplayName;
                        AddItemToNPCInventory(c, catchItem);
                        if (sfxGo) { loc.playSound("fishSlap"); AICompanionMod.Net.Screen.Emote(c.NpcName, 32); }
                    }
                    else { caughtName = "Soggy Newspaper"; AddItemToNPCInventory(c, ItemRegistry.Create("(O)168", 1)); }
                }
                else if (sfxGo)
                {
                    loc.playSound("fishEscape");
                    AICompanionMod.Net.Screen.Emote(c.NpcName, 28);
                }
                // 冷却已过时有 30% 概率让 AI 评论钓鱼结果
                if (sfxGo && Game1.random.NextDouble() < 0.3)
                {
                    RequestFor(c, "fishing_result", caughtName, null, isSuccess);
                    c.lastFishingSfxTime = System.DateTime.UtcNow;
                }
                else if (sfxGo)
                {
                    c.lastFishingSfxTime = System.DateTime.UtcNow;
                }
            }
            catch (Exception ex) { Monitor.Log($"钓鱼结算出错: {ex}", LogLevel.Error); }
            finally { ResetFishingState(c); }
        }

        /// <summary>
        /// Clears the three fields that mark a fishing attempt in progress; ResolveFishingTask
        /// calls it on every exit path.
        /// </summary>
        private void ResetFishingState(Companion c)
        {
            c.isFishing = false;
            c.fishingTimer = 0;
            c.currentFisher = null;
        }

        // 找到该玩家对应的伙伴；仅在世界端有效
        private Companion SeatOf(long from, string what)
        {
            // Off the world side this returns null, so every OnWorld handler below does nothing
            // there.
            if (!Net.Side.World) return null;
            Companion c = Companions.Get(from);
            if (c == null)
                Monitor.Log($"[world] {what} from {Companions.OwnerNameOf(from)} ignored: no companion seated for her", LogLevel.Debug);
            return c;
        }

        internal void OnWorldEvent(long from, string type, string giftItem, string content, object extra)
        {
            Companion c = SeatOf(from, $"event '{type}'");
            if (c == null) return;
            // The world side drops hit reactions while the companion is working, matching the
            // check done on the hitting player's machine.
            if (type == "player_hit_npc" && c.isWorking) return;
            RequestFor(c, type, giftItem, content, extra);
        }
        internal void OnWorldGift(long from, string npcName, string giftName)
        {
            Companion c = SeatOf(from, "gift");
            if (c == null) return;
            // Gifts are only forwarded when they went to the sender's own companion; a gift to any
            // other NPC is logged as a warning and ignored.
            if (npcName != c.NpcName)
            {
                Monitor.Log($"[world] {Companions.OwnerNameOf(from)} reported a gift to {npcName}, who is not hers; ignored", LogLevel.Warn);
                return;
            }
            PostGiftRequest(c, npcName, giftName);
        }

        internal void OnWorldPanel(long from, string op)
        {
            Companion c = SeatOf(from, $"panel '{op}'");
            if (c == null) return;
            // pause, park and cheat flip a flag and fall through to PushState. The other ops
            // return early and push no state here.
            switch (op)
            {
                case "pause":
                    c.isPaused = !c.isPaused;
                    Monitor.Log($"[Panel] {c.NpcName} Pause: {c.isPaused}", LogLevel.Info);
                    break;
                case "park":
                    c.isParked = !c.isParked;
                    Monitor.Log($"[Panel] {c.NpcName} Park: {c.isParked}", LogLevel.Info);
                    break;
                case "cheat":
                    c.isCheatMode = !c.isCheatMode;
                    Monitor.Log($"[Panel] {c.NpcName} Cheat: {c.isCheatMode}", LogLevel.Info);
                    break;
                case "recall":
                    // 召回：出门途中则结束出门
                    if (c.isOuting) EndOuting(c, true, false, true);
                    return;
                case "escort":
                    StartEscort(c, NpcOf(c));
                    return;
                case "escort-no":
                    c.escortAsked = false;
                    return;
                default:
                    Monitor.Log($"[world] unknown panel op '{op}'", LogLevel.Warn);
                    return;
            }
            PushState(c);
        }

        internal void PushState(Companion c)
        {
            // Only the world side broadcasts companion state.
            if (!Net.Side.World) return;
            AICompanionMod.Net.Screen.State(c);
        }

        public ModEntry()
        {
            // The factory makes a new, empty ScreenState the first time each screen reads it.
            screenState = new PerScreen<ScreenState>(() => new ScreenState());
        }

        private readonly PerScreen<ScreenState> screenState;

        /// <summary>
        /// Starts true on every OS except Windows.
        /// </summary>
        private bool imeGuardOff = !System.OperatingSystem.IsWindows();
        private string lastInterimText = "";
        private float ttsVolume = 1.0f;
        /// <summary>
        /// Holds raw byte buffers in arrival order for first-in, first-out use.
        /// </summary>
        private readonly Queue<byte[]> ttsQueue = new Queue<byte[]>();

        // 地点连通表
        private static readonly Dictionary<string, string[]> TravelEdges = new(StringComparer.OrdinalIgnoreCase)
        {
            ["FarmHouse"] = new[] { "Farm" },
            ["Farm"] = new[] { "FarmHouse", "BusStop", "Forest", "Backwoods" },
            ["BusStop"] = new[] { "Farm", "Town" },
            ["Town"] = new[] { "BusStop", "Beach", "Mountain", "Forest", "SeedShop", "Blacksmith", "Hospital", "Saloon", "JojaMart", "CommunityCenter", "ArchaeologyHouse", "Sewer" },
            ["Beach"] = new[] { "Town", "FishShop" },
            ["FishShop"] = new[] { "Beach" },
            ["Forest"] = new[] { "Farm", "Town", "AnimalShop" },
            ["AnimalShop"] = new[] { "Forest" },
            ["Backwoods"] = new[] { "Farm", "Mountain" },
            ["Mountain"] = new[] { "Backwoods", "Town", "Railroad", "ScienceHouse", "AdventureGuild" },
            ["Railroad"] = new[] { "Mountain" },
            ["ScienceHouse"] = new[] { "Mountain" },
            ["AdventureGuild"] = new[] { "Mountain" },
            ["SeedShop"] = new[] { "Town" },
            ["Blacksmith"] = new[] { "Town" },
            ["Hospital"] = new[] { "Town" },
            ["Saloon"] = new[] { "Town" },
            ["JojaMart"] = new[] { "Town" },
            ["CommunityCenter"] = new[] { "Town" },
            ["ArchaeologyHouse"] = new[] { "Town" },
            ["Sewer"] = new[] { "Town" },
        };

        // 护送回家的下一站
        private static readonly Dictionary<string, string> EscortNextHop = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Mine"] = "Mountain",
            ["Mountain"] = "Town",
            ["Town"] = "BusStop",
            ["BusStop"] = "Farm",
            ["Farm"] = "FarmHouse",
            ["Forest"] = "Farm",
            ["Beach"] = "Town",
            ["Railroad"] = "Mountain",
            ["Backwoods"] = "Farm",
        };

        // 可钓鱼地点
        private static readonly string[] FishingSpots = { "beach", "mountain", "forest" };
        /// <summary>
        /// Compared with real UtcNow minutes, not game time.
        /// </summary>
        private const double FISHING_MIN_SFX_INTERVAL_MINUTES = 5;

        // 出门目的地：名称 → 地点与时间参数
        private static readonly Dictionary<string, (string locName, string display, int openTime, int closeTime)> OutingPlaces = new()
        {
            ["town"] = ("Town", "town", 600, 2600),
            ["beach"] = ("Beach", "beach", 600, 2600),
            ["mountain"] = ("Mountain", "mountain", 600, 2600),
            ["forest"] = ("Forest", "forest", 600, 2600),
            ["bus_stop"] = ("BusStop", "bus_stop", 600, 2600),
            ["railroad"] = ("Railroad", "railroad", 600, 2600),
            ["saloon"] = ("Saloon", "saloon", 1200, 2400),
            ["general_store"] = ("SeedShop", "general_store", 900, 1700),
            ["clinic"] = ("Hospital", "clinic", 900, 1500),
            ["museum"] = ("ArchaeologyHouse", "museum", 800, 1800),
            ["blacksmith"] = ("Blacksmith", "blacksmith", 900, 1600),
            ["carpenter"] = ("ScienceHouse", "carpenter", 900, 1700),
            ["ranch"] = ("AnimalShop", "ranch", 900, 1600),
            ["fish_shop"] = ("FishShop", "fish_shop", 900, 1700),
            ["community_center"] = ("CommunityCenter", "community_center", 900, 2200),
            ["joja_mart"] = ("JojaMart", "joja_mart", 900, 2300),
            ["adventure_guild"] = ("AdventureGuild", "adventure_guild", 1400, 2200),
            ["sewer"] = ("Sewer", "sewer", 600, 2600),
        };

        // 需要在世界里实际执行的动作
        private static readonly HashSet<string> PhysicalActions = new()
        {
            "follow", "heal", "water_crops", "harvest_crops", "feed_animals", "mine_rocks", "mine_help", "chop_trees",
            "pet_animals", "fish", "open_backpack", "return_gift", "escort_home", "kiss", "hug"
        };

        // 跑腿购物：店主 → 出门地点
        private static readonly Dictionary<string, string> ErrandShopToPlace = new()
        {
            ["pierre"] = "general_store", ["marnie"] = "ranch", ["clint"] = "blacksmith",
            ["willy"] = "fish_shop", ["robin"] = "carpenter", ["harvey"] = "clinic", ["krobus"] = "sewer"
        };

        // 购物目录：店主 → 出售物品
        private class ShopItem
        {
            /// <summary>
            /// Season is null for items sold all year. Otherwise it holds one season or a
            /// comma-joined list such as "summer,fall".
            /// </summary>
            public string Name, QualifiedId, Season;
            public int Price;
            /// <summary>
            /// Extra names by which a request can refer to this item; empty when the item has none.
            /// </summary>
            public string[] Aliases;
        }
        /// <summary>
        /// Keyed by lowercase shopkeeper name, the same keys as ErrandShopToPlace. Prices are whole
        /// numbers set here.
        /// </summary>
        private static readonly Dictionary<string, ShopItem[]> ShopCatalogs = new()
        {
            ["pierre"] = new[]
            {
                // 春
                SI("parsnip seeds","(O)472",20,"spring",new[]{"parsnip seed","parsnip"}),
                SI("bean starter","(O)473",60,"spring",new[]{"bean seeds","green bean","beans"}),
                SI("cauliflower seeds","(O)474",80,"spring",new[]{"cauliflower seed","cauliflower"}),
                SI("potato seeds","(O)475",50,"spring",new[]{"potato seed","potato"}),
                SI("garlic seeds","(O)476",40,"spring",new[]{"garlic seed","garlic"}),
                SI("kale seeds","(O)477",70,"spring",new[]{"kale seed","kale"}),
                SI("tulip bulb","(O)427",20,"spring",new[]{"tulip seeds","tulip"}),
                SI("jazz seeds","(O)429",30,"spring",new[]{"blue jazz seeds","blue jazz"}),
                // 夏
                SI("melon seeds","(O)479",80,"summer",new[]{"melon seed","melon"}),
                SI("tomato seeds","(O)480",50,"summer",new[]{"tomato seed","tomato"}),
                SI("blueberry seeds","(O)481",80,"summer",new[]{"blueberry seed","blueberry"}),
                SI("hot pepper seeds","(O)482",40,"summer",new[]{"pepper seeds","hot pepper","pepper"}),
                SI("radish seeds","(O)484",40,"summer",new[]{"radish seed","radish"}),
                SI("hops starter","(O)302",60,"summer",new[]{"hop starter","hops seeds","hop seeds","hops"}),
                SI("red cabbage seeds","(O)485",100,"summer",new[]{"red cabbage seed","red cabbage"}),
                SI("poppy seeds","(O)453",100,"summer",new[]{"poppy seed","poppy"}),
                SI("spangle seeds","(O)455",50,"summer",new[]{"summer spangle seeds","spangle"}),
                // 秋
                SI("eggplant seeds","(O)488",20,"fall",new[]{"eggplant seed","eggplant"}),
                SI("pumpkin seeds","(O)490",100,"fall",new[]{"pumpkin seed","pumpkin"}),
                SI("bok choy seeds","(O)491",50,"fall",new[]{"bok choy seed","bok choy"}),
                SI("yam seeds","(O)492",60,"fall",new[]{"yam seed","yam"}),
                SI("cranberry seeds","(O)493",240,"fall",new[]{"cranberry seed","cranberry"}),
                SI("artichoke seeds","(O)489",30,"fall",new[]{"artichoke seed","artichoke"}),
                SI("fairy seeds","(O)425",200,"fall",new[]{"fairy seed","fairy rose"}),
                SI("grape starter","(O)301",60,"fall",new[]{"grape seeds","grape"}),
                // 夏秋通季
                SI("wheat seeds","(O)483",10,"summer,fall",new[]{"wheat seed","wheat"}),
                SI("corn seeds","(O)487",150,"summer,fall",new[]{"corn seed","corn"}),
                SI("sunflower seeds","(O)431",200,"summer,fall",new[]{"sunflower seed","sunflower"}),
                // 加工材料/供应品
                SI("sugar","(O)245",100,null,Array.Empty<string>()),
                SI("wheat flour","(O)246",100,null,new[]{"flour"}),
                SI("oil","(O)247",200,null,new[]{"cooking oil"}),
                SI("vinegar","(O)419",200,null,Array.Empty<string>()),
                SI("rice","(O)423",200,null,Array.Empty<string>()),
                SI("basic fertilizer","(O)368",100,null,new[]{"fertilizer"}),
                SI("quality fertilizer","(O)369",150,null,Array.Empty<string>()),
                SI("speed-gro","(O)465",100,null,new[]{"speed gro","speedgro"}),
                SI("deluxe speed-gro","(O)466",150,null,new[]{"deluxe speedgro","fast grow"}),
                SI("basic retaining soil","(O)370",100,null,new[]{"retaining soil"}),
                SI("quality retaining soil","(O)371",150,null,Array.Empty<string>()),
                SI("grass starter","(O)297",100,null,new[]{"grass seed","grass"}),
            },
            ["marnie"] = new[]
            {
                SI("hay","(O)178",50,null,Array.Empty<string>()),
            },
            ["clint"] = new[]
            {
                SI("coal","(O)382",150,null,Array.Empty<string>()),
                SI("copper ore","(O)378",75,null,new[]{"copper"}),
                SI("iron ore","(O)380",150,null,new[]{"iron"}),
                SI("gold ore","(O)384",400,null,new[]{"gold"}),
            },
            ["willy"] = new[]
            {
                SI("bait","(O)685",5,null,new[]{"fishing bait"}),
                SI("crab pot","(O)710",1500,null,new[]{"crab trap"}),
            },
            ["robin"] = new[]
            {
                SI("wood","(O)388",10,null,new[]{"lumber"}),
                SI("stone","(O)390",20,null,new[]{"rock"}),
            },
            ["harvey"] = new[]
            {
                SI("energy tonic","(O)349",1000,null,new[]{"tonic","energy"}),
                SI("muscle remedy","(O)351",1000,null,new[]{"remedy","medicine"}),
            },
            ["krobus"] = new[]
            {
                SI("void egg","(O)305",5000,null,new[]{"void"}),
                SI("void essence","(O)769",100,null,Array.Empty<string>()),
                SI("solar essence","(O)768",80,null,new[]{"solar"}),
                SI("iridium sprinkler","(O)645",20000,null,new[]{"sprinkler"}),
                SI("omni geode","(O)749",300,null,new[]{"geode"}),
            }
        };

        // 采集目录：名称 → 物品与产量范围
        private class GatherResource
        {
            public string Key, QualifiedId, Display;
            /// <summary>
            /// Inclusive lower and upper bounds on how many items one gather gives, e.g. 5 and 20
            /// for copper ore.
            /// </summary>
            public int MinYield, MaxYield;
        }
        /// <summary>
        /// Each dictionary key is repeated in the entry's Key field, so the two must be kept equal
        /// when adding resources.
        /// </summary>
        private static readonly Dictionary<string, GatherResource> GatherCatalog = new()
        {
            ["copper_ore"] = GR("copper_ore", "(O)378", "Copper Ore", 5, 20),
            ["iron_ore"] = GR("iron_ore", "(O)380", "Iron Ore", 3, 15),
            ["gold_ore"] = GR("gold_ore", "(O)384", "Gold Ore", 2, 10),
            ["iridium_ore"] = GR("iridium_ore", "(O)386", "Iridium Ore", 1, 5),
            ["coal"] = GR("coal", "(O)382", "Coal", 3, 15),
            ["stone"] = GR("stone", "(O)390", "Stone", 20, 50),
        };

        // 浇水方向表：相邻格偏移 → 朝向
        private static readonly (Vector2 d, int dir)[] WaterDirTable = {
            (new Vector2(0, -1), 2),
            (new Vector2(-1, 0), 1),
            (new Vector2(0, 1), 0),
            (new Vector2(1, 0), 3),
        };
        // 锄头/镐/斧方向表：相邻格偏移 → 朝向
        private static readonly (Vector2 d, int dir)[] ToolDirTable = {
            (new Vector2(1, 0), 3),
            (new Vector2(0, -1), 2),
            (new Vector2(-1, 0), 1),
            (new Vector2(0, 1), 0),
        };

        // 可敲开的资源块
        private static readonly HashSet<int> MineableClumpIds = new()
        {
            672, 752, 754,
            756, 758, 622,
        };

        // 语音识别结果轮询
        private sealed class SttPoller {
            public ModEntry owner;
            public string pollUrl;

            /// <summary>
            /// Waits one second per loop, then fetches the poll URL only when the world is ready
            /// and screen 0's mirrored state is not paused. Failed requests and bad JSON are
            /// caught, and polling goes on in the next cycle.
            /// </summary>
            internal async Task PollAsync()
            {
                for (; ; )
                {
                    await Task.Delay(1000);
                    // Always reads the first screen's state, whichever screen is active.
                    ScreenState state = this.owner.screenState.GetValueForScreen(0);
                    bool paused = state.mirror?.paused ?? false;
                    if (Context.IsWorldReady && !paused)
                    {
                        try
                        {
                            HttpResponseMessage httpResponseMessage = await ModEntry.client.GetAsync(this.pollUrl);
                            if (httpResponseMessage.IsSuccessStatusCode)
                            {
                                string text = await httpResponseMessage.Content.ReadAsStringAsync();
                                SttTextResult sttTextResult = JsonConvert.DeserializeObject<SttTextResult>(text);
                                // A result counts only when hasText is set and the text is
                                // non-empty.
                                if (sttTextResult != null && sttTextResult.hasText && !string.IsNullOrEmpty(sttTextResult.text))
                                {
                                    this.owner.Monitor.Log("[STT] 识别结果: \"" + sttTextResult.text + "\"", LogLevel.Info);
                                    // The text is copied into a local before being captured by the
                                    // delegate passed to GameThread.Run.
                                    string spoken = sttTextResult.text;
                                    GameThread.Run(0, delegate { this.owner.SayAsPlayer(spoken); });
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        // 把地点里背包箱子的物品收回背包，并清除箱子标记
        private sealed class BackpackChestCollector
        {
            public Inventory backpack;
            public int moved;

            /// <summary>
            /// Moves every item from each chest carrying BACKPACK_KEY into the backpack, then
            /// empties the chest and removes its marker and Chests Anywhere name and category.
            /// Snapshots are taken of both the objects and the items so the loops never run over
            /// collections that change under them. Returns true in every case.
            /// </summary>
            internal bool CollectFrom(GameLocation location)
            {
                foreach (var pair in location.objects.Pairs.ToArray())
                {
                    if (pair.Value is Chest chest && chest.modData.ContainsKey(BACKPACK_KEY))
                    {
                        foreach (StardewValley.Item item in chest.Items.ToArray())
                        {
                            if (item != null)
                            {
                                backpack.Add(item);
                                // Counts items moved across all calls on this instance, not just
                                // the current location.
                                moved++;
                            }
                        }
                        chest.Items.Clear();
                        chest.modData.Remove(BACKPACK_KEY);
                        chest.modData.Remove("Pathoschild.ChestsAnywhere/Name");
                        chest.modData.Remove("Pathoschild.ChestsAnywhere/Category");
                    }
                }
                return true;
            }
        }
    }

    // 每屏独立的状态
    internal sealed class ScreenState
    {
        /// <summary>
        /// Last state received for this screen; SttPoller reads its paused flag.
        /// </summary>
        public AICompanionMod.Net.StateMsg mirror;
        public HashSet<string> TalkedNPCsToday = new();
        public StardewValley.Item lastReceivedGift;
        /// <summary>
        /// Maps a string key to a DateTime.
        /// </summary>
        public Dictionary<string, DateTime> thinking = new();

        // 赠物回赠状态
        public bool isProcessingGiftReturn;
        public int giftReturnIgnoreTimer;
        public bool isGiftingProcessing;
        public int giftIgnoreTimer;
        /// <summary>
        /// Set of names, empty at the start for each screen.
        /// </summary>
        public HashSet<string> sleepers = new();
        public int lastShippedCount;
        public int healCooldownTimer;
        public int recallCooldownTimer;

        // 每日计数与护送确认
        public int DailyTrashCount;
        public int DailyKissCount;
        public int DailyHugCount;
        public bool escortConfirmPending;
        public int escortConfirmDelay;
        public int escortConfirmTimeout;
        public string escortLightId;
    }
}
