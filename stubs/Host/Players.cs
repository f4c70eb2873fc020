// A second player: joins as another screen of this process (stand-in for the game's multiplayer, not its code).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace Host
{
    public partial class Session
    {
        /// <summary>Screens whose player has no copy of the mod: SMAPI raises nothing there.</summary>
        private static readonly HashSet<long> withoutMod = new();

        private class PeerMod : IMultiplayerPeerMod
        {
            public string ID { get; init; }
            public ISemanticVersion Version { get; init; }
        }

        private class Peer : IMultiplayerPeer
        {
            public long PlayerID { get; init; }
            public bool IsHost => false;
            public bool IsSplitScreen => false;
            public bool HasSmapi => true;
            public PeerMod Mod;
            public IMultiplayerPeerMod GetMod(string id) => Mod != null && Mod.ID == id ? Mod : null;
        }

        private static Peer PeerOf(Farmer f, string modVersion, IManifest ours) => new()
        {
            PlayerID = f.UniqueMultiplayerID,
            Mod = modVersion == "none" ? null : new PeerMod { ID = ours.UniqueID, Version = new SemanticVersion(modVersion ?? ours.Version.ToString()) }
        };

        private static readonly Dictionary<long, string> versions = new();

        /// <summary>A screen keeps its number while it is open, as the game's split-screen instances do.</summary>
        private static int nextScreen = 1;

        private void Join(string name, string modVersion)
        {
            Farmer host = Game1.MasterPlayer;
            var f = WorldFile.NewFarmer(name, host.currentLocation, host.TilePoint + new Point(2, 0));
            var screen = new ScreenState { Id = nextScreen++, player = f };
            Game1.Screens.Add(screen);
            versions[f.UniqueMultiplayerID] = modVersion;
            if (modVersion == "none") withoutMod.Add(f.UniqueMultiplayerID);
            Game1.Blocked = (a, b) => withoutMod.Contains(a) || withoutMod.Contains(b);
            Game1.Print($"[multiplayer] {name} joined" + (modVersion == null ? "" : $" (mod {modVersion})"));
            OnScreen(0, () => ModEvents.Instance.Multiplayer.OnPeerConnected.Raise(new PeerConnectedEventArgs { Peer = PeerOf(f, modVersion, Mod.ModManifest) }));
            if (modVersion == "none") return;
            OnScreen(screen.Id, () =>
            {
                ModEvents.Instance.GameLoop.OnSaveLoaded.Raise(new SaveLoadedEventArgs());
                ModEvents.Instance.GameLoop.OnDayStarted.Raise(new DayStartedEventArgs());
            });
        }

        private void Leave(string name)
        {
            ScreenState screen = Game1.Screens.First(s => s.Id == ScreenOf(name));
            Farmer f = screen.player;
            Game1.Print($"[multiplayer] {name} left");
            // As SMAPI does: the event comes while the game still has the player, then the game lets them go.
            OnScreen(0, () => ModEvents.Instance.Multiplayer.OnPeerDisconnected.Raise(new PeerDisconnectedEventArgs { Peer = PeerOf(f, versions[f.UniqueMultiplayerID], Mod.ModManifest) }));
            f.currentLocation?.farmers.Remove(f);
            Game1.Screens.Remove(screen);
        }

        private static int ScreenOf(string name)
            => Game1.Screens.Find(s => string.Equals(s.player?.Name, name, StringComparison.OrdinalIgnoreCase))?.Id
                ?? throw new ArgumentException($"no player named {name}");

        /// <summary>Runs a piece of the game on each screen that has the mod, in turn, as split-screen does.</summary>
        public static void OnEachScreen(Action action)
        {
            int back = Game1.ScreenId;
            foreach (ScreenState s in Game1.Screens.ToArray())
            {
                if (s.player != null && withoutMod.Contains(s.player.UniqueMultiplayerID)) continue;
                Game1.ScreenId = s.Id;
                action();
            }
            Game1.ScreenId = Game1.Screens.Any(s => s.Id == back) ? back : 0;
        }

        /// <summary>Each screen's roster, as the mod keeps it for that screen.</summary>
        private void ShowRosters()
        {
            var seats = Mod.GetType().Assembly.GetType("AICompanionMod.Net.Party")?.GetProperty("Seats");
            if (seats != null)
                OnEachScreen(() => Console.WriteLine($"[show] roster on {Game1.player.Name}'s screen: "
                    + string.Join(", ", ((System.Collections.IEnumerable)seats.GetValue(null)).Cast<object>().Select(e => $"{Field(e, "npc")} ({Field(e, "ownerName")})"))));
        }
    }
}
