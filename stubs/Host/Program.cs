// The start: a stand-in for SMAPI and the game's executable (not SMAPI's or the game's code).
// It loads the mod by its manifest, loads the world, runs the game loop at 60 ticks a second and takes typed lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// SMAPI loads every mod in its Mods folder; this loads the one mod whose folder --mod
        /// names (by default the project's debug build), after the others given with --with.
        /// </summary>
        public static int Main(string[] args)
        {
            string mod = "src/bin/Debug/net6.0", content = null, world = Path.Combine(AppContext.BaseDirectory, "world.json");
            var with = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--mod": mod = args[++i]; break;
                    case "--content": content = args[++i]; break;
                    case "--world": world = args[++i]; break;
                    case "--with": with.Add(args[++i]); break;
                    case "--seed": Game1.random = new Random(int.Parse(args[++i])); break;          // the save's random seed
                    case "--uptime": Game1.currentGameTime = new GameTime(TimeSpan.FromSeconds(double.Parse(args[++i])), TimeSpan.Zero); break;   // seconds the game ran before the save loaded
                }
            }

            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.Add("quit"); }) { IsBackground = true }.Start();

            using var session = new Session();
            session.Start(mod, content, world, with);
            session.Run(lines);
            return 0;
        }
    }

    /// <summary>The graphics device the game's textures and fonts need (a window under Xvfb).</summary>
    public class Window : Game
    {
        public readonly GraphicsDeviceManager Graphics;
        public Window() { Graphics = new GraphicsDeviceManager(this); }
    }

    /// <summary>One run of the game with the mod loaded.</summary>
    public partial class Session : IDisposable
    {
        public const int TicksPerSecond = 60, TicksPerTenMinutes = 7 * TicksPerSecond;
        private Window window;
        private readonly StardewModdingAPI.Monitor log = new("SMAPI");
        public Mod Mod;
        private bool quit;
        private int waitTicks;

        public void Start(string modDir, string contentDir, string worldFile, List<string> with)
        {
            window = new Window();
            window.RunOneFrame();
            Game1.graphics = window.Graphics;
            Game1.smallFont = Game1.dialogueFont = Font(window.GraphicsDevice);
            Game1.mouseCursors = Game1.fadeToBlackRect = new Texture2D(window.GraphicsDevice, 1, 1);
            LocalizedContentManager.RootDirectory = contentDir;
            foreach (string other in with) OtherMods.Load(other);

            modDir = Path.GetFullPath(modDir);
            var manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(modDir, "manifest.json")));
            Assembly assembly = Assembly.LoadFrom(Path.Combine(modDir, manifest.EntryDll));
            // SMAPI fails to load a DLL with more than one Mod subclass; this takes the first
            // non-abstract one the assembly lists.
            Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
            Mod = (Mod)Activator.CreateInstance(type);
            Mod.ModManifest = manifest;
            Mod.Monitor = new StardewModdingAPI.Monitor(manifest.Name);
            Mod.Helper = new ModHelper(modDir, manifest.UniqueID);
            log.Log($"Loaded {manifest.Name} {manifest.VersionText} by {manifest.UniqueID} from {modDir}", LogLevel.Info);
            Mod.Entry(Mod.Helper);
            log.Log($"Harmony patched {HarmonyLib.Harmony.GetAllPatchedMethods().Count()} methods: "
                + string.Join(", ", HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)), LogLevel.Debug);
            ModEvents.Instance.GameLoop.OnGameLaunched.Raise(new GameLaunchedEventArgs());

            WorldFile.Load(worldFile);
            Context.IsWorldReady = true;
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnSaveLoaded.Raise(new SaveLoadedEventArgs()));
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnDayStarted.Raise(new DayStartedEventArgs()));
            log.Log("Type 'help' for the lines the host takes.", LogLevel.Info);
        }

        /// <summary>A plain 8x16 font for the printable ASCII range; other characters measure as '?'.</summary>
        private static SpriteFont Font(GraphicsDevice device)
        {
            var chars = Enumerable.Range(32, 95).Select(c => (char)c).ToList();
            var glyphs = chars.Select((_, i) => new Rectangle(i * 8, 0, 8, 16)).ToList();
            var crops = chars.Select(_ => new Rectangle(0, 0, 8, 16)).ToList();
            var kerning = chars.Select(_ => new Vector3(0, 8, 0)).ToList();
            return new SpriteFont(new Texture2D(device, chars.Count * 8, 16), glyphs, crops, chars, 18, 0, kerning, '?');
        }

        public void Run(BlockingCollection<string> lines)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long done = 0;
            while (!quit)
            {
                while (waitTicks == 0 && !quit && lines.TryTake(out string line)) Do(line);
                Tick();
                if (waitTicks > 0) waitTicks--;
                done++;
                long ahead = done * 1000 / TicksPerSecond - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
        }

        public void Tick()
        {
            Game1.ticks++;
            var step = TimeSpan.FromSeconds(1.0 / TicksPerSecond);
            Game1.currentGameTime = new GameTime(Game1.currentGameTime.TotalGameTime + step, step);
            // Only the clock moves here. At 2600 the game makes players pass out and ends the day,
            // but this keeps counting until a 'sleep' line ends it.
            if (Game1.ticks % TicksPerTenMinutes == 0) SetTime(Game1.timeOfDay % 100 >= 50 ? Game1.timeOfDay + 50 : Game1.timeOfDay + 10);
            WorldFile.Update(Game1.currentGameTime);
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnUpdateTicked.Raise(new UpdateTickedEventArgs { Ticks = (uint)Game1.ticks }));
        }

        public static void SetTime(int time)
        {
            Game1.timeOfDay = time;
            OnEachScreen(() => ModEvents.Instance.GameLoop.OnTimeChanged.Raise(new TimeChangedEventArgs { NewTime = time }));
        }

        public void Dispose() => window?.Dispose();
    }
}
