// The other mods RenvedorMod talks to, loaded with --with (stand-ins in stubs/, not those mods' code).
using System;
using StardewValley;

namespace Host
{
    public static class OtherMods
    {
        public static void Load(string name, string modDir) => throw new NotSupportedException($"--with {name}");

        /// <summary>The player kisses an NPC: through a kiss mod when one is loaded, else the game's own kiss.</summary>
        public static void Kiss(Farmer who, NPC npc) => npc.checkAction(who, who.currentLocation);

        public static void Menu(string[] args) => Console.WriteLine("Generic Mod Config Menu is not loaded (--with gmcm).");
    }
}
