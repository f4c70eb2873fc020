// Stand-in for Stardew Valley 1.6's Game1, Utility, the content manager, chat multiplayer and the Net field types:
// only what RenvedorMod calls. Each split screen keeps its own player, menu, chat box and lights; the host switches
// Game1.ScreenId before it runs a screen's turn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley.GameData.Characters;
using StardewValley.GameData.Objects;
using StardewValley.Locations;
using StardewValley.Menus;

namespace StardewValley
{
    /// <summary>One split screen: its player and what that player sees.</summary>
    public class ScreenState
    {
        public int Id;
        public Farmer player;
        public IClickableMenu activeClickableMenu;
        public ChatBox chatBox = new ChatBox();
        public Dictionary<string, LightSource> lights = new();
        public KeyboardDispatcher keyboard = new();
    }

    public class KeyboardDispatcher { public object Subscriber; }

    public class Game1
    {
        public const int up = 0, right = 1, down = 2, left = 3;

        public static readonly List<ScreenState> Screens = new();
        public static int ScreenId;
        public static ScreenState Screen => Screens.Find(s => s.Id == ScreenId);

        public static Farmer player { get => Screen?.player; set => Screen.player = value; }
        public static Farmer MasterPlayer;
        public static GameLocation currentLocation { get => player?.currentLocation; set => player.currentLocation = value; }
        public static ChatBox chatBox => Screen?.chatBox;
        public static IClickableMenu activeClickableMenu
        {
            get => Screen?.activeClickableMenu;
            set => Screen.activeClickableMenu = value;
        }
        public static bool dialogueUp => activeClickableMenu is DialogueBox;
        public static Dictionary<string, LightSource> currentLightSources => Screen?.lights;
        public static KeyboardDispatcher keyboardDispatcher => Screen?.keyboard;

        public static readonly List<GameLocation> locations = new();
        public static int timeOfDay = 600, dayOfMonth = 1, year = 1, ticks;
        public static string currentSeason = "spring";
        public static bool newDay, eventUp, isRaining, isSnowing, isLightning, isDebrisWeather;
        public static object CurrentEvent, currentMinigame;
        public static Random random = new();
        public static GameTime currentGameTime = new();
        public static LocalizedContentManager content = new();
        public static Dictionary<string, ObjectData> objectData = new();
        public static Dictionary<string, GameData.Crops.CropData> cropData = new();
        public static Dictionary<string, CharacterData> characterData => content.Load<Dictionary<string, CharacterData>>("Data/Characters");
        public static GraphicsDeviceManager graphics;
        public static SpriteFont smallFont, dialogueFont;
        public static Texture2D mouseCursors, fadeToBlackRect;
        public static Color textColor = new(34, 17, 34);
        public static xTile.Dimensions.Rectangle viewport = new() { Width = 1280, Height = 720 }, uiViewport = new() { Width = 1280, Height = 720 };
        public static Multiplayer Multiplayer = new();

        /// <summary>What the player sees, one line at a time.</summary>
        public static void Print(string line)
            => Console.WriteLine(Screens.Count > 1 && player != null ? $"<{player.Name}> {line}" : line);

        public static Farmer GetPlayer(long id, bool onlyOnline = false)
            => getAllFarmers().FirstOrDefault(f => f.UniqueMultiplayerID == id);

        public static List<Farmer> getAllFarmers()
        {
            var all = Screens.Select(s => s.player).Where(p => p != null).ToList();
            if (MasterPlayer != null && !all.Contains(MasterPlayer)) all.Insert(0, MasterPlayer);
            return all;
        }

        /// <summary>
        /// In this stub this is the same list as getAllFarmers, while the game leaves offline
        /// farmhands out of getOnlineFarmers.
        /// </summary>
        public static List<Farmer> getOnlineFarmers() => getAllFarmers();

        public static GameLocation getLocationFromName(string name)
            => locations.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

        public static Farm getFarm() => (Farm)getLocationFromName("Farm");

        /// <summary>
        /// includeEventActors is ignored here; in the game, a true value also searches the actors
        /// of the current event.
        /// </summary>
        public static NPC getCharacterFromName(string name, bool mustBeVillager = true, bool includeEventActors = false)
        {
            foreach (GameLocation l in locations)
                foreach (NPC n in l.characters)
                    if (n.Name == name && (!mustBeVillager || n.IsVillager)) return n;
            return null;
        }

        /// <summary>
        /// This stub always returns false, unlike the game, which returns true on a festival day.
        /// </summary>
        public static bool isFestival() => false;

        public static void warpCharacter(NPC character, string targetLocationName, Vector2 position)
            => warpCharacter(character, getLocationFromName(targetLocationName), position);

        public static void warpCharacter(NPC character, GameLocation targetLocation, Vector2 position)
        {
            if (targetLocation == null) return;
            character.currentLocation?.characters.Remove(character);
            if (!targetLocation.characters.Contains(character)) targetLocation.characters.Add(character);
            character.currentLocation = targetLocation;
            character.Position = position * 64f;
            Print($"[warp] {character.Name} -> {targetLocation.Name} ({(int)position.X},{(int)position.Y})");
        }

        /// <summary>
        /// This stub moves the player at once, while the game's warpFarmer fades the screen and
        /// makes the move afterwards through a location request.
        /// </summary>
        public static void warpFarmer(string locationName, int tileX, int tileY, bool flip)
        {
            GameLocation to = getLocationFromName(locationName);
            if (to == null) return;
            Farmer who = player;
            GameLocation from = who.currentLocation;
            from?.farmers.Remove(who);
            if (!to.farmers.Contains(who)) to.farmers.Add(who);
            who.currentLocation = to;
            who.Position = new Vector2(tileX, tileY) * 64f;
            Print($"[warp] {who.Name} -> {to.Name} ({tileX},{tileY})");
        }

        public static void playSound(string cueName) => Print($"[sound] {cueName}");

        public static void addHUDMessage(HUDMessage message) => Print($"[hud] {message.message}" + (message.number > 0 ? $" x{message.number}" : ""));

        public static void drawDialogue(NPC speaker)
        {
            if (speaker.CurrentDialogue.Count > 0) activeClickableMenu = new DialogueBox(speaker.CurrentDialogue.Pop());
        }

        public static Debris createItemDebris(Item item, Vector2 pixelOrigin, int direction, GameLocation location = null)
        {
            location ??= currentLocation;
            var d = new Debris(item, pixelOrigin);
            location.debris.Add(d);
            Print($"[debris] {item.DisplayName} x{item.Stack}{(item.Quality > 0 ? $" quality {item.Quality}" : "")} at {location.Name} ({(int)pixelOrigin.X / 64},{(int)pixelOrigin.Y / 64})");
            return d;
        }

        public static void createRadialDebris(GameLocation location, int debrisType, int xTile, int yTile, int numberOfChunks, bool resource)
            => Print($"[debris] {numberOfChunks} chunks of kind {debrisType} fly at {location.Name} ({xTile},{yTile})");

        /// <summary>SMAPI's multiplayer: a mod message is delivered to the screens whose players it names.</summary>
        public static void SendModMessage(long from, string modId, string type, string json, long[] toPlayers)
        {
            int back = ScreenId;
            foreach (ScreenState s in Screens.ToArray())
            {
                if (s.player == null || s.player.UniqueMultiplayerID == from) continue;
                if (toPlayers != null && !toPlayers.Contains(s.player.UniqueMultiplayerID)) continue;
                if (Blocked != null && Blocked(from, s.player.UniqueMultiplayerID)) continue;
                ScreenId = s.Id;
                Print($"[message] {type} from {GetPlayer(from)?.Name ?? from.ToString()}");
                ModEvents.Instance.Multiplayer.OnModMessageReceived.Raise(new ModMessageReceivedEventArgs { FromPlayerID = from, FromModID = modId, Type = type, Json = json });
            }
            ScreenId = back;
        }

        /// <summary>Set by the host: whether messages between two players do not arrive (a peer without the mod).</summary>
        public static Func<long, long, bool> Blocked;
    }

    public class Utility
    {
        /// <summary>
        /// This stub ignores who and returns the first FarmHouse, unlike the game, which gives a
        /// farmhand their own cabin.
        /// </summary>
        public static FarmHouse getHomeOfFarmer(Farmer who)
            => Game1.locations.OfType<FarmHouse>().FirstOrDefault();

        public static Vector2 getVelocityTowardPoint(Vector2 startingPoint, Vector2 endingPoint, float speed)
        {
            Vector2 d = endingPoint - startingPoint;
            if (d == Vector2.Zero) return Vector2.Zero;
            d.Normalize();
            return d * speed;
        }

        /// <summary>
        /// Neither flag is read here, so every location in Game1.locations is visited, while the
        /// game uses them to leave out building interiors or generated locations such as mine
        /// levels.
        /// </summary>
        public static void ForEachLocation(Func<GameLocation, bool> action, bool includeInteriors = true, bool includeGenerated = false)
        {
            foreach (GameLocation l in Game1.locations.ToArray())
                if (!action(l)) return;
        }

        public static void ForEachVillager(Func<NPC, bool> action)
        {
            foreach (GameLocation l in Game1.locations.ToArray())
                foreach (NPC n in l.characters.ToArray())
                    if (n.IsVillager && !action(n)) return;
        }

        /// <summary>
        /// This stub measures distance from the player's position, not against the viewport as the
        /// game does.
        /// </summary>
        public static bool isOnScreen(Vector2 positionNonTile, int acceptableDistanceFromScreen)
            => Game1.player != null && Vector2.Distance(positionNonTile, Game1.player.Position) < 640 + acceptableDistanceFromScreen;

        public static int CalculateMinutesBetweenTimes(int startTime, int endTime)
            => (endTime / 100 * 60 + endTime % 100) - (startTime / 100 * 60 + startTime % 100);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool trashItem(Item item)
        {
            Game1.Print($"[trash] {item.DisplayName} x{item.Stack}");
            return true;
        }

        /// <summary>Draws text; the stand-in also records it for the host's "show".</summary>
        public static void drawTextWithShadow(SpriteBatch b, string text, SpriteFont font, Vector2 position, Color color)
            => IClickableMenu.DrawText(text, position);
    }

    public class LocalizedContentManager
    {
        public enum LanguageCode { en, ja, ru, zh, pt, es, de, th, fr, ko, it, tr, hu, mod }
        public static LanguageCode CurrentLanguageCode = LanguageCode.en;

        /// <summary>The game's content folder (given to the host); null when there is none.</summary>
        public static string RootDirectory;
        private readonly Dictionary<string, object> cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The game's own data assets, made by the host from its world (the unpacked game is not here).</summary>
        public static readonly Dictionary<string, Func<object>> Builtin = new(StringComparer.OrdinalIgnoreCase);

        public bool Invalidate(string assetName) => cache.Remove(assetName.Replace('\\', '/'));

        /// <summary>Mods' loads and edits first, then the game folder, then a blank sheet for characters and portraits.</summary>
        public T Load<T>(string assetName)
        {
            string name = assetName.Replace('\\', '/');
            if (cache.TryGetValue(name, out object have)) return (T)have;
            var e = new AssetRequestedEventArgs(name);
            ModEvents.Instance.Content.OnAssetRequested.Raise(e);
            object data = e.Loads.Count > 0 ? e.Loads.OrderByDescending(l => l.priority).First().load() : FromFolder(name, typeof(T));
            var asset = new AssetData { Data = data };
            foreach (var edit in e.Edits.OrderBy(x => x.priority)) edit.edit(asset);
            cache[name] = asset.Data;
            return (T)asset.Data;
        }

        private static object FromFolder(string name, Type type)
        {
            string file = RootDirectory == null ? null : Path.Combine(RootDirectory, name);
            if (type == typeof(Texture2D))
            {
                if (file != null && File.Exists(file + ".png")) return Texture2D.FromFile(Game1.graphics.GraphicsDevice, file + ".png");
                if (name.StartsWith("Characters/") || name.StartsWith("Portraits/"))
                    return new Texture2D(Game1.graphics.GraphicsDevice, 64, 128);
            }
            else if (file != null && File.Exists(file + ".json"))
                return JsonConvert.DeserializeObject(File.ReadAllText(file + ".json"), type);
            else if (Builtin.TryGetValue(name, out var make)) return make();
            throw new ContentLoadException($"Error loading \"{name}\". File not found.");
        }
    }

    public class ContentLoadException : Exception { public ContentLoadException(string message) : base(message) { } }

    public class Multiplayer
    {
        public const byte AllPlayers = 0;

        /// <summary>A chat line goes to every other screen's chat box (the sender's own box takes it locally).</summary>
        public void sendChatMessage(LocalizedContentManager.LanguageCode language, string message, long recipientID)
        {
            long from = Game1.player.UniqueMultiplayerID;
            int back = Game1.ScreenId;
            foreach (ScreenState s in Game1.Screens.Where(s => s.Id != back).ToArray())
            {
                Game1.ScreenId = s.Id;
                s.chatBox.receiveChatMessage(from, 0, language, message);
            }
            Game1.ScreenId = back;
        }
    }
}

namespace StardewValley.Network
{
    public class NetDancePartner
    {
        public Character Value;
        public NPC TryGetVillager() => Value as NPC;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual Gender GetGender() => Value is NPC n ? n.Gender : Value is Farmer f ? f.Gender : Gender.Undefined;
    }
}

namespace Netcode
{
    /// <summary>The game's synced fields, here plain values.</summary>
    public class NetField<T>
    {
        public T Value;
        public NetField() { }
        public NetField(T value) { Value = value; }
        public override string ToString() => Value?.ToString();
    }

    public class NetString : NetField<string> { }
    public class NetInt : NetField<int> { }
    public class NetBool : NetField<bool> { }
    public class NetRef<T> : NetField<T> where T : class { public NetRef() { } public NetRef(T v) : base(v) { } }

    public class NetStringDictionary<TValue, TField> : NetDictionary<string, TValue> { }

    public class NetDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public IEnumerable<KeyValuePair<TKey, TValue>> Pairs => this;
    }
}
namespace StardewValley.Audio { internal class AudioNamespace { } }
namespace StardewValley.Delegates { internal class DelegatesNamespace { } }
namespace StardewValley.Extensions { internal class ExtensionsNamespace { } }
namespace StardewValley.Buffs { internal class BuffsNamespace { } }
