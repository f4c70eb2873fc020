using StardewModdingAPI;
using StardewValley;
using System.Linq;

namespace AICompanionMod.Net
{
    /// <summary>
    /// The mail drop: items sent to a seat wait in a global inventory under
    /// its owner's id, and that owner collects them.
    /// </summary>
    internal static class Mailbox
    {
        /// <summary>
        /// Each owner id gets its own global inventory, so players never share a box.
        /// </summary>
        static string Id(long owner) => $"KOA.Mail.{owner}";

        /// <summary>
        /// Drops an item in a seat owner's box; fakes get none.
        /// </summary>
        public static bool Put(Companion c, StardewValley.Item item)
        {
            // False means nothing was stored and the caller still holds the item.
            if (item == null || Game1.player?.team == null || c.IsFake) return false;
            Game1.player.team.GetOrCreateGlobalInventory(Id(c.Owner)).Add(item);
            return true;
        }

        /// <summary>
        /// Checked every few ticks, not every tick.
        /// </summary>
        const int COLLECT_EVERY_TICKS = 15;
        /// <summary>
        /// Per screen, so each split-screen player counts their own ticks.
        /// </summary>
        static readonly StardewModdingAPI.Utilities.PerScreen<int> ticks = new();

        /// <summary>
        /// Takes what waits in this player's box into their inventory, or drops
        /// it at their feet when it does not fit.
        /// </summary>
        public static void Collect(IMonitor monitor)
        {
            // Collection runs on every fifteenth call: calls 1 to 14 return here.
            if (++ticks.Value < COLLECT_EVERY_TICKS) return;
            ticks.Value = 0;
            if (!Context.IsWorldReady || Game1.player?.team == null) return;
            var inv = Game1.player.team.GetOrCreateGlobalInventory(Id(Side.Me));
            if (inv.Count == 0) return;

            // Iterates over a copy because items are removed from the box inside the loop.
            foreach (var item in inv.ToList())
            {
                // The item leaves the box before it is handed out, so it is not delivered again
                // next time.
                inv.Remove(item);
                if (item == null) continue;
                if (Game1.player.couldInventoryAcceptThisItem(item))
                    Game1.player.addItemByMenuIfNecessary(item);
                else
                    Game1.createItemDebris(item, Game1.player.Position, -1);
            }
            // Clears leftover null slots so the empty-box check returns early later.
            inv.RemoveEmptySlots();
        }
    }
}
