using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StardewModdingAPI;

namespace AICompanionMod.Net
{
    /// <summary>
    /// Routes bridge requests from the world screen to the player whose KOA
    /// serves them. Every request carries an id, a deadline and exactly one
    /// callback.
    /// </summary>
    internal static class Brain
    {
        private const int MAX_BODY_BYTES = 60000;
        private static IMonitor monitor;
        private static IMultiplayerHelper net;
        private static string modId;
        private static int nextId;

        private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        private const int GRACE_SECONDS = 10;   // slack over the request's own timeout
        private static DateTime nextSweep = DateTime.MinValue;

        private class Pending
        {
            public int id;
            public long owner;                  // whose request the callback belongs to
            public long carrier;                // the client actually performing it
            public string path;
            public DateTime sent, deadline;
            public Action<int, string> cb;
        }

        public static void Init(IModHelper helper, IMonitor log, IManifest manifest)
        {
            monitor = log;
            net = helper.Multiplayer;
            modId = manifest.UniqueID;
        }

        /// <summary>Called on world close: fail what is in flight, forget the parties.</summary>
        public static void Reset()
        {
            foreach (Pending p in pending.Values.ToList()) Finish(p, -1, "world closed");
            pending.Clear();
            Companions.Reset();
        }

        public static void OnHello(long from, HelloMsg h)
        {
            if (!World("Hello") || h == null) return;
            Companions.OnHello(from, h);
            if (!h.koaAlive) FailAllOf(from, "koa went offline");   // their request is sitting on a KOA that is closed
        }

        /// <summary>
        /// A player left: fail every request they own or carry and forget
        /// their companion.
        /// </summary>
        public static void Forget(long owner)
        {
            if (!Side.World) return;
            FailAllOf(owner, "owner left");
            Companions.Leave(owner);
        }

        public static void Post(long owner, string path, string method, string body, Action<int, string> cb, int timeoutSec = 120)
        {
            int screen;   // captured before any hop: game logic must run on this screen, not the caller's
            if (cb == null) cb = delegate { };
            if (!World(method + " " + path)) { cb(-1, "not the world"); return; }
            if (body == null) body = "";
            int bytes = Encoding.UTF8.GetByteCount(body);
            if (bytes > MAX_BODY_BYTES)
            {
                monitor.Log($"[brain] {method} {path} dropped: body is {bytes} bytes, over {MAX_BODY_BYTES}", LogLevel.Warn);
                cb(-1, "body too large");
                return;
            }

            Companion who = Companions.Get(owner);
            long carrier = who != null ? who.Carrier : owner;
            Pending p = new Pending
            {
                id = ++nextId,
                owner = owner,
                carrier = carrier,
                path = path,
                sent = DateTime.Now,
                deadline = DateTime.Now.AddSeconds(timeoutSec + GRACE_SECONDS),
                cb = cb
            };

            string label = who != null && who.IsFake ? " for " + who.FriendName : "";   // a fake NPC's traffic is run by its CARRIER
            monitor.Log($"[brain] -> {method} {path} {Kb(bytes)} (#{p.id} to {Companions.OwnerNameOf(carrier)}{label})", LogLevel.Debug);

            if (Side.IsOwner(carrier))
            {
                pending[p.id] = p;
                screen = Side.Screen;   // this owner's KOA belongs here
                BrainClient.Execute(path, method, body, (status, text) =>
                {
                    // back to the game thread of the screen that sent it
                    GameThread.Run(screen, () => { if (pending.Remove(p.id)) Finish(p, status, text); });
                });
                return;
            }

            // a remote carrier needs its owner's KOA alive
            if (!Companions.KoaAlive(owner))
            {
                monitor.Log($"[brain] #{p.id} dropped: {Companions.OwnerNameOf(carrier)} has no KOA alive", LogLevel.Warn);
                cb(-1, "koa offline");
                return;
            }
            pending[p.id] = p;
            net.SendMessage(new ThinkMsg { reqId = p.id, method = method, path = path, timeoutSec = timeoutSec, body = body },
                            "koa:think", new[] { modId }, new long[] { carrier });
        }

        public static void OnThought(long from, ThoughtMsg t)
        {
            if (!World("Thought") || t == null) return;
            if (!pending.TryGetValue(t.reqId, out Pending p)) { monitor.Log($"[brain] Thought #{t.reqId} from {Companions.OwnerNameOf(from)} has no request waiting", LogLevel.Warn); return; }   // already timed out and failed
            if (p.carrier != from)
            {
                // answers are only taken from the client that was asked
                monitor.Log($"[brain] Thought #{t.reqId} came from {Companions.OwnerNameOf(from)}, not the player it was sent to ({Companions.OwnerNameOf(p.carrier)}); dropped", LogLevel.Warn);
                return;
            }
            pending.Remove(t.reqId);
            Finish(p, t.status, t.body ?? "");
        }

        public static void Tick()
        {
            if (pending.Count == 0 || DateTime.Now < nextSweep) return;
            nextSweep = DateTime.Now.AddSeconds(1);
            foreach (Pending p in pending.Values.Where(x => DateTime.Now > x.deadline).ToList())
            {
                pending.Remove(p.id);
                Finish(p, -1, "timeout");
            }
        }

        /// <summary>Exactly-once: whoever removes the entry from the table calls.</summary>
        private static void Finish(Pending p, int status, string text)
        {
            double secs = (DateTime.Now - p.sent).TotalSeconds;
            string size = Kb(Encoding.UTF8.GetByteCount(text ?? ""));
            if (status >= 200 && status < 300)
                monitor.Log($"[brain] <- {status} {p.path} {size}, {secs:F1}s (#{p.id})", LogLevel.Debug);
            else
                monitor.Log($"[brain] <- {status} {p.path} after {secs:F1}s (#{p.id}): {Head(text)}", LogLevel.Warn);
            try { p.cb(status, text ?? ""); }
            catch (Exception ex) { monitor.Log($"[brain] callback for #{p.id} failed: {ex}", LogLevel.Error); }
        }

        private static void FailAllOf(long owner, string why)
        {
            foreach (Pending p in pending.Values.Where(x => x.owner == owner || x.carrier == owner).ToList())
            {
                pending.Remove(p.id);
                Finish(p, -1, why);
            }
        }

        private static bool World(string what)
        {
            if (Side.World) return true;
            monitor.Log("[brain] " + what + " on a screen that is not the world; ignored", LogLevel.Warn);
            return false;
        }

        private static string Kb(int bytes) { return (bytes / 1024.0).ToString("F1") + " KB"; }
        private static string Head(string s)
        {
            if (string.IsNullOrEmpty(s)) return "(empty)";
            return s.Length > 120 ? s.Substring(0, 120) + "..." : s;
        }
    }
}
