using System;
using StardewModdingAPI;
using StardewValley;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Who this machine is, in the terms SMAPI and the game give.
    /// </summary>
    internal static class Side
    {
        /// <summary>
        /// True only on the host, which owns the world.
        /// </summary>
        public static bool World =>
            Context.IsMainPlayer;

        /// <summary>One player, one machine: nothing to send, nothing to wait for.</summary>
        public static bool Single =>
            !Context.IsWorldReady || Game1.getOnlineFarmers().Count <= 1;

        /// <summary>This screen's player.</summary>
        public static long Me =>
            Game1.player?.UniqueMultiplayerID ?? 0L;

        /// <summary>The host's player, or our own when there is none.</summary>
        public static long Host =>
            Game1.MasterPlayer?.UniqueMultiplayerID ?? Me;

        /// <summary>Whether this player is the one on this screen.</summary>
        public static bool IsOwner(long id) =>
            Game1.player != null && Game1.player.UniqueMultiplayerID == id;

        /// <summary>A random name for this copy of the mod, new each run.</summary>
        public static readonly string Process = System.Guid.NewGuid().ToString("N");

        /// <summary>SMAPI's split-screen number for this screen.</summary>
        public static int Screen => Context.ScreenId;
    }
}
