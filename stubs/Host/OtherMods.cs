// The other mods RenvedorMod talks to, loaded with --with (stand-ins in stubs/, not those mods' code).
// The host's build copies their assemblies beside Host.dll; each is loaded only when asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StardewModdingAPI;
using StardewValley;

namespace Host
{
    public static class OtherMods
    {
        private static readonly Dictionary<string, string> Assemblies = new() { ["gmcm"] = "GenericModConfigMenu", ["hnk"] = "HugsAndKisses", ["lok"] = "LotsOfKisses" };
        private static readonly Dictionary<string, Assembly> loaded = new();

        public static void Load(string name)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Assemblies[name] + ".dll"));
            loaded[name] = assembly;
            if (name == "gmcm") ModHelper.Apis["spacechase0.GenericModConfigMenu"] = Activator.CreateInstance(assembly.GetType("GenericModConfigMenu.Api"));
            new StardewModdingAPI.Monitor("SMAPI").Log($"Loaded {assembly.GetName().Name} (stand-in)", LogLevel.Info);
        }

        private static object Call(string name, string type, string method, params object[] args)
            => loaded[name].GetType(type).GetMethod(method).Invoke(null, args);

        /// <summary>The player kisses an NPC: through a kiss mod when one is loaded, else the game's own kiss.</summary>
        public static void Kiss(Farmer who, NPC npc)
        {
            if (loaded.ContainsKey("hnk")) Call("hnk", "HugsAndKisses.Kissing", "PlayerNPCKiss", who, npc);
            else if (!loaded.ContainsKey("lok") || !(bool)Call("lok", "LotsOfKisses.ModEntry", "TryKiss", who, npc)) npc.checkAction(who, who.currentLocation);
        }

        /// <summary>The settings menu: `gmcm` prints every option, `gmcm <option> <value>` sets one and saves.</summary>
        public static void Menu(string[] args)
        {
            if (!ModHelper.Apis.TryGetValue("spacechase0.GenericModConfigMenu", out object api)) { Console.WriteLine("Generic Mod Config Menu is not loaded (--with gmcm)."); return; }
            dynamic menu = api;
            if (args.Length < 2)
                foreach (string line in menu.Show()) Console.WriteLine("[gmcm] " + line);
            else
                Console.WriteLine("[gmcm] " + menu.Set(string.Join(' ', args[..^1]), args[^1]));
        }
    }
}
