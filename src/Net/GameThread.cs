using StardewModdingAPI;
using System;
using System.Collections.Concurrent;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Everything the sim thread must do to the game - move an NPC, whisper to the
    /// player, change a stat - goes through here and runs at the top of the game
    /// loop, once.
    /// </summary>
    internal static class GameThread
    {
        // One queue per game screen.
        static readonly ConcurrentDictionary<int, ConcurrentQueue<Action>> queues =
            new ConcurrentDictionary<int, ConcurrentQueue<Action>>();

        /// <summary>This screen's queue.</summary>
        public static void Run(Action action) => Run(Side.Screen, action);

        /// <summary>
        /// Queues are created on first use, so any screen number is accepted; a null action is
        /// dropped.
        /// </summary>
        public static void Run(int screen, Action action)
        {
            if (action == null) return;
            queues.GetOrAdd(screen, _ => new ConcurrentQueue<Action>()).Enqueue(action);
        }

        /// <summary>
        /// Runs this screen's queue. Screens whose queue nobody drains keep what
        /// is put in them.
        /// </summary>
        public static void Drain(IMonitor monitor)
        {
            if (!queues.TryGetValue(Side.Screen, out var q)) return;
            // Actions queued by a running action join the same queue and run in this same drain.
            while (q.TryDequeue(out var a))
            {
                // A throwing action is logged and the rest still run.
                try { a(); }
                catch (Exception ex) { monitor.Log($"[game-thread] {ex}", LogLevel.Error); }
            }
        }
    }
}
