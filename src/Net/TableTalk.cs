using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;

namespace AICompanionMod.Net
{
    /// <summary>
    /// The shared table on the world: every public line gets its number and is
    /// kept for a while, and <see cref="TableRules"/> decides who answers it.
    /// </summary>
    internal static class TableTalk
    {
        private static IMonitor monitor;

        public static void Init(IMonitor log) => monitor = log;

        /// <summary>What a companion is asked at the table, carried along with her request.</summary>
        public sealed class Ask
        {
            public int Chain;
            public bool Private;
            public TableRules.Call Speaker;
            public List<TableRules.Call> Calls;
            public HashSet<int> Skip;
        }

        private sealed class Line
        {
            public int N;
            public long Her;      // the companion's owner who said it; Nobody for a player's line
            public string Name;
            public string Text;
        }

        /// <summary>How many recent lines the table keeps.</summary>
        private const int KeepLines = 20;

        private static readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Numbers only grow until Reset, so the values in heard stay comparable across trimming.
        /// </summary>
        private static int lastLine;

        /// <summary>The newest line each seat has heard.</summary>
        private static readonly Dictionary<long, int> heard = new Dictionary<long, int>();

        private static readonly TableRules rules = new TableRules(new Table());

        // ---------------------------------------------------------------- seats

        /// <summary>She hears the table from the line she sits down at.</summary>
        public static void Seat(long owner) => heard[owner] = lastLine;

        public static void Forget(long owner)
        {
            // Her held rounds go too, so nothing is sent for a seat that has left.
            rules.Drop(owner);
            heard.Remove(owner);
        }

        public static void Reset()
        {
            rules.Reset();
            lines.Clear();
            heard.Clear();
            lastLine = 0;
        }

        public static bool HasOthers(long owner) => Companions.All.Any(x => x.Owner != owner);

        // ---------------------------------------------------------------- lines

        private static int Keep(long her, string name, string text)
        {
            // Numbering starts at 1. Only the newest 20 are kept, so a seat that falls behind
            // loses older lines unheard.
            lines.Add(new Line { N = ++lastLine, Her = her, Name = name, Text = text });
            if (lines.Count > KeepLines) lines.RemoveAt(0);
            return lastLine;
        }

        /// <summary>A player's public line.</summary>
        public static void Person(long speaker, string name, string text)
        {
            // A player's line is kept under Nobody, so no companion filters it out as her own.
            rules.Person(Keep(TableRules.Nobody, name, text), speaker, name, text);
        }

        /// <summary>A whisper: neither numbered nor kept.</summary>
        public static void Whisper(long speaker, string text) => rules.Whisper(speaker, text);

        /// <summary>A companion's public line, once it is shown.</summary>
        public static void Said(long owner, string name, string text, int chain)
        {
            rules.Companion(Keep(owner, name, text), chain, owner, name, Companions.OwnerNameOf(owner), text);
        }

        /// <summary>How long she takes saying it, bubble by bubble.</summary>
        public static TimeSpan SayingTime(string text)
        {
            int ms = 0;
            // Each sentence shows as one bubble per 30 characters: "Hello there. How are you?" is
            // 2700 + 2700 = 5400 ms. A 40-character sentence is 6800 for the first 30, then "..."
            // plus 10 is 2800, making 9600 ms.
            foreach (var s in (text ?? "").Split(new[] { '.', '!', '?', '。', '！', '？' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = s.Trim();
                for (; t.Length > 30; t = "..." + t.Substring(30))
                    ms += Math.Max(2500, 33 * 200) + 200;
                if (t.Length > 0) ms += Math.Max(2500, t.Length * 200) + 200;
            }
            return TimeSpan.FromMilliseconds(ms);
        }

        /// <summary>
        /// Put the table into a /api/chat body: the lines she has not heard, who
        /// called her and the other calls. Returns the newest line it covers.
        /// </summary>
        public static int Stamp(Companion c, JObject body, Ask table = null)
        {
            // With no record, upTo is 0 and every kept line is fresh.
            heard.TryGetValue(c.Owner, out int upTo);
            var fresh = new List<Line>();
            foreach (var l in lines)
            {
                if (l.N <= upTo) continue;
                // Her own lines and the skipped ones still count as covered, so they are not
                // offered again.
                upTo = l.N;
                if (l.Her != c.Owner && table?.Skip?.Contains(l.N) != true) fresh.Add(l);
            }
            body["table"] = JObject.FromObject(new
            {
                lines = fresh.Select(l => new { n = l.N, name = l.Name, text = l.Text }),
                calledBy = table?.Speaker?.Name,
                calls = (table?.Calls ?? new List<TableRules.Call>()).Select(x => $"{x.Name}: {x.Text}"),
                whisper = table?.Private ?? false,
            });
            // Stamp changes nothing in heard; the caller records this with Heard.
            return upTo;
        }

        public static void Heard(long owner, int upTo)
        {
            // Only moves forward, so a reply arriving out of order cannot roll a seat back.
            if (!heard.TryGetValue(owner, out int h) || upTo > h) heard[owner] = upTo;
        }

        /// <summary>Send the held rounds of those now free; drop those of seats that are gone.</summary>
        public static void Tick()
        {
            if (!rules.HasPending) return;
            foreach (long key in rules.PendingKeys())
            {
                // A companion that is gone has her rounds dropped rather than sent.
                if (Companions.Get(key) == null) rules.Drop(key);
                else if (!Busy(key)) rules.Flush(key);
            }
        }

        /// <summary>Her answer is still unsent: waiting for the brain, a reply not yet shown, or still speaking.</summary>
        private static bool Busy(long key)
        {
            var c = Companions.Get(key);
            return c != null && (c.awaitingAICount > 0 || c.pendingResponse != null || DateTime.Now < c.speakingUntil);
        }

        // ---------------------------------------------------------------- the rule's view

        private sealed class Table : TableRules.ISeat
        {
            /// <summary>The speaker's own seat first, so her partner's answer goes out first.</summary>
            public void Each(long speaker, Action<long, string> fn)
            {
                // false sorts before true, so the speaker's own seat comes first, and the rest
                // keep their order.
                foreach (var c in Companions.All.OrderBy(x => x.Owner != speaker))
                    fn(c.Owner, c.DisplayName);
            }

            public List<string> Others(long key)
            {
                var names = new List<string>();
                foreach (var c in Companions.All)
                    if (c.Owner != key) { names.Add(c.DisplayName); names.Add(Companions.OwnerNameOf(c.Owner)); }
                return names;
            }

            public bool Busy(long key) => TableTalk.Busy(key);

            public bool Quiet(long key) => Companions.Get(key)?.isPaused == true;

            public double Now() => DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond;

            public void Send(long key, TableRules.Round round)
            {
                var c = Companions.Get(key);
                // The seat left between holding the round and sending it, so the round is dropped.
                if (c == null) return;
                var r = TableRules.RequestOf(round);
                ModEntry.Instance.SendTableRound(c, r.UserContent, new Ask
                {
                    Chain = round.Chain, Private = r.Private, Speaker = r.Speaker, Calls = r.Calls, Skip = r.Skip,
                });
            }

            public void Log(string msg) => monitor?.Log("[table] " + msg, LogLevel.Trace);
        }
    }
}
