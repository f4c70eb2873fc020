using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AICompanionMod.Net
{
    /// <summary>
    /// The decision of who at the table gets to speak after somebody does:
    /// a player's own companion unless the line is plainly for someone else,
    /// and the others only when named.
    /// </summary>
    /// <remarks>
    /// A pure decision: the table itself is reached only through <see cref="ISeat"/>,
    /// so every piece of the rule can be tested without the game.
    /// </remarks>
    public sealed class TableRules
    {
        /// <summary>
        /// Whether the text names her: as a whole word when the name is one,
        /// by plain containment otherwise.
        /// </summary>
        public static bool Mentions(string text, string name)
        {
            // Empty text or a blank name never matches.
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(name))
                return false;

            // Matching ignores case, and spaces around the name are trimmed off.
            string hay = text.ToLowerInvariant();
            string needle = name.Trim().ToLowerInvariant();

            // A name of word characters must stand on word boundaries; any other
            // name is looked for as it is.
            if (System.Text.RegularExpressions.Regex.IsMatch(needle, @"^[a-z0-9_]+$"))
                return System.Text.RegularExpressions.Regex.IsMatch(
                    hay, @"(?<![a-z0-9_])" + System.Text.RegularExpressions.Regex.Escape(needle) + @"(?![a-z0-9_])");

            // A name with spaces or other characters is found by plain containment, so "Mary Ann"
            // also matches inside "Mary Anne". A plain name does not: "abi" does not match in
            // "abigail".
            return hay.Contains(needle);
        }

        /// <summary>
        /// One line's reaction: what one companion is told about it.
        /// </summary>
        public sealed class Call
        {
            public readonly string Name;
            public readonly string Kind;      // "friend" or "friend_companion"
            public readonly string Owner;         // whose companion said it; null for a player's line
            public readonly string Text;
            public Call(string name, string kind, string owner, string text)
            {
                Name = name; Kind = kind; Owner = owner; Text = text;
            }
        }

        /// <summary>
        /// What a companion is asked for when her turn comes: her own lines
        /// together, or the first call she heard with the rest alongside.
        /// </summary>
        public sealed class Request
        {
            public string UserContent;      // what she is answering to
            public Call Speaker;            // the call she answers, when she has no own lines
            public List<Call> Calls;        // the others who heard it, kept together
            public HashSet<int> Skip;       // the lines her context must not carry again
            public bool Private;            // a whisper
        }

        /// <summary>
        /// One companion's not-yet-sent turn at speaking: what she has heard since
        /// she last said anything, where the conversation stood, and the lines her
        /// answer draws its context from.
        /// </summary>
        public sealed class Round
        {
            /// <summary>
            /// This is the highest chain offered into the round, raised as later lines merge in.
            /// </summary>
            public int Chain;
            public bool Private;
            public readonly List<string> Own = new List<string>();
            public readonly List<Call> Calls = new List<Call>();
            public readonly List<int> Seqs = new List<int>();
            internal Round(int chain) { Chain = chain; }
        }

        /// <summary>
        /// The table the decisions are made about.
        /// </summary>
        public interface ISeat
        {
            /// <summary>Every seat, with her name; <paramref name="speaker"/> says who is talking.</summary>
            void Each(long speaker, Action<long, string> fn);
            /// <summary>The names of the others one seat knows of.</summary>
            List<string> Others(long key);
            /// <summary>Whether her answer is still unsent, which is when a call is held instead of sent.</summary>
            bool Busy(long key);
            /// <summary>Whether she is keeping quiet at calls from others.</summary>
            bool Quiet(long key);
            /// <summary>
            /// In seconds; it is compared against FollowOnSeconds.
            /// </summary>
            double Now();
            /// <summary>Send this seat her round to answer.</summary>
            void Send(long key, Round round);
            /// <summary>A line saying why a call was or was not made, for making the table traceable.</summary>
            void Log(string msg);
        }

        private readonly ISeat seat;

        public TableRules(ISeat seat) { this.seat = seat; }

        // ---------------------------------------------------------

        /// <summary>How many conversations of woken chains are remembered.</summary>
        private const int KeepChains = 64;

        /// <summary>Names shorter than this, in UTF-8 bytes, are not looked for.</summary>
        private const int CallMinBytes = 3;

        /// <summary>
        /// How long a line that went to someone else keeps her from taking an
        /// unnamed line of her partner's.
        /// </summary>
        private const double FollowOnSeconds = 30;

        /// <summary>A speaker who holds no seat.</summary>
        public const long Nobody = -1;

        /// <summary>Forget every chain, held round and note.</summary>
        public void Reset()
        {
            spoke.Clear();
            pending.Clear();
            last.Clear();
            whisperChain = 0;
        }

        /// <summary>Who has been woken in each recent chain.</summary>
        private readonly Dictionary<int, HashSet<long>> spoke = new Dictionary<int, HashSet<long>>();

        /// <summary>
        /// Chains more than 64 below the current one are forgotten. At chain 100, everything below
        /// 36 is dropped. The negative whisper chains go too, once a chain reaches 64.
        /// </summary>
        private void Prune(int chain)
        {
            var drop = new List<int>();
            foreach (int c in spoke.Keys) if (c < chain - KeepChains) drop.Add(c);
            foreach (int c in drop) spoke.Remove(c);
        }

        private bool Woken(int chain, long key)
        {
            return spoke.TryGetValue(chain, out HashSet<long> set) && set.Contains(key);
        }

        private void MarkWoken(int chain, long key)
        {
            if (!spoke.TryGetValue(chain, out HashSet<long> set))
                spoke[chain] = set = new HashSet<long>();
            set.Add(key);
        }

        /// <summary>
        /// Each seat holds at most one round, and later lines merge into it until it is flushed.
        /// </summary>
        private readonly Dictionary<long, Round> pending = new Dictionary<long, Round>();

        public bool HasPending => pending.Count > 0;

        /// <summary>Every seat that has anything held over, for a pass that walks them.</summary>
        public List<long> PendingKeys() => new List<long>(pending.Keys);

        /// <summary>
        /// The round is thrown away unsent.
        /// </summary>
        public void Drop(long key) { pending.Remove(key); }

        /// <summary>Whether the text names any of these, by a name long enough to count.</summary>
        private static bool MentionsAny(string text, List<string> names)
        {
            // Names under 3 UTF-8 bytes are skipped: "Al" never counts, "Ann" does.
            foreach (string o in names)
                if (Encoding.UTF8.GetByteCount(o ?? "") >= CallMinBytes && Mentions(text, o))
                    return true;
            return false;
        }

        /// <summary>
        /// Whether she lets calls from others pass: she is keeping quiet, and
        /// there are others she could be talking to.
        /// </summary>
        private static bool Hushed(ISeat seat, long key)
        {
            // Being quiet only matters when she has others to talk to. A quiet companion with no
            // others still answers.
            return seat.Quiet(key) && seat.Others(key).Count > 0;
        }

        /// <summary>
        /// For each seat, this records whether the latest line was for her and when it came.
        /// </summary>
        private readonly Dictionary<long, (bool, double)> last = new Dictionary<long, (bool, double)>();

        private void Note(long key, bool her)
        {
            last[key] = (her, seat.Now());
        }

        private bool FollowsOthers(long key)
        {
            // For example, if she was last passed over at Now 100, a line at 125 still follows
            // others, but one at 131 does not.
            return last.TryGetValue(key, out var v) && !v.Item1
                && seat.Now() - v.Item2 <= FollowOnSeconds
                && seat.Others(key).Count > 0;
        }

        private void Offer(long key, int chain, int seq, string ownText, Call call,
                           bool isPrivate = false)
        {
            // She is marked before the busy check, so a round that is held still counts as woken
            // in this chain.
            MarkWoken(chain, key);

            // A negative whisper chain never lowers the chain of a public round already held.
            if (!pending.TryGetValue(key, out Round r)) pending[key] = r = new Round(chain);
            else if (chain > r.Chain) r.Chain = chain;

            if (ownText != null) r.Own.Add(ownText);
            else r.Calls.Add(call);

            // Once any line in a round is private, the whole round stays private.
            if (isPrivate) r.Private = true;
            // Whispers pass seq 0, so they add nothing to the lines the context must skip.
            if (seq > 0) r.Seqs.Add(seq);

            // While she is busy the round is held, and later lines merge into it until something
            // flushes it.
            if (seat.Busy(key))
            {
                seat.Log($"wake {key} waits, busy: {r.Own.Count} own, {r.Calls.Count} calls");
                return;
            }

            Flush(key);
        }

        /// <summary>
        /// A player's line: his own companion answers unless it is plainly for
        /// someone else, and the others answer when named. Returns whether his
        /// own companion let it pass.
        /// </summary>
        public bool Person(int seq, long speaker, string name, string text)
        {
            // A player's line opens a chain numbered by its own seq.
            int chain = seq;
            Prune(chain);
            bool passed = false;

            seat.Each(speaker, (key, herName) =>
            {
                bool mentioned = Mentions(text, herName);

                // A player's own companion shares the player's key.
                if (key == speaker)
                {
                    string pass = null;

                    // Being named always makes her answer, even when she is quiet or following
                    // others.
                    if (!mentioned)
                    {
                        if (MentionsAny(text, seat.Others(key)))
                        {
                            pass = "her partner named someone else";
                            // Passing her by starts the window in which her partner's unnamed
                            // lines go past her.
                            Note(key, false);
                        }
                        else if (Hushed(seat, key)) pass = "quiet, and her partner did not say her name";
                        else if (FollowsOthers(key))
                        {
                            pass = "her partner is answering someone else";
                            Note(key, false);
                        }
                    }

                    if (pass == null)
                    {
                        // She answers, named or not.
                        Note(key, true);
                        Offer(key, chain, seq, text, null);
                        return;
                    }

                    passed = true;
                    seat.Log($"wake {key} lets it pass: {pass}");
                    return;
                }

                // Every other seat notes whether this line was for her, which moves her follow-on
                // window.
                Note(key, mentioned);

                if (mentioned && Hushed(seat, key))
                {
                    // Heard, deliberately: she overhears her name and says nothing.
                    seat.Log($"wake {key} stays quiet: someone else said her name");
                    return;
                }

                // Other seats only answer when named, and a player's call has no owner.
                if (mentioned) Offer(key, chain, seq, null, new Call(name, "friend", null, text));
            });

            return passed;
        }

        /// <summary>
        /// Whisper chains count down from zero, apart from the public chains,
        /// which are line numbers.
        /// </summary>
        private int whisperChain = 0;

        /// <summary>
        /// Someone whispering to their own companion: only she hears it.
        /// Returns whether there was anyone to whisper to.
        /// </summary>
        public bool Whisper(long speaker, string text)
        {
            bool found = false;
            seat.Each(speaker, (key, herName) => { if (key == speaker) found = true; });
            if (!found)
            {
                // No one to land on, so no chain is spent on it.
                seat.Log($"wake: a whisper from {speaker} and no companion of theirs here");
                return false;
            }

            // The counter is decremented before use, so the first whisper chain is -1 and none is
            // 0. In Companion, a line answering any chain at or below 0 starts a chain of its own.
            whisperChain--;
            Note(speaker, true);
            Offer(speaker, whisperChain, 0, text, null, isPrivate: true);
            return true;
        }

        /// <summary>
        /// A companion's line, in the chain it answers or, when it answers none,
        /// in a chain of its own. Returns the chain.
        /// </summary>
        public int Companion(int seq, int chain, long owner, string name, string ownerName, string text)
        {
            // A line that answers no public chain opens its own chain, numbered by its seq.
            bool ownMoment = chain <= 0;

            if (ownMoment)
            {
                chain = seq;
                Prune(chain);
            }

            int c = chain;
            // The speaker counts as woken, so a later line in this chain that names her does not
            // wake her again.
            MarkWoken(c, owner);

            // Passing Nobody means no seat is treated as the player speaking.
            seat.Each(-1, (key, herName) =>
            {
                if (key == owner)
                {
                    // She has just spoken, so her partner's next unnamed line is not treated as a
                    // follow-on.
                    Note(key, true);
                    return;
                }

                bool mentioned = Mentions(text, herName);
                Note(key, mentioned);
                // Each seat answers at most once per chain. Without this, two companions naming
                // each other would keep waking each other.
                if (!mentioned || Woken(c, key)) return;

                // Named in a line that answers nothing, she only hears it.
                if (ownMoment) { seat.Log($"wake {key} hears it: a companion spoke up on her own"); return; }
                if (Hushed(seat, key))
                {
                    // Heard, deliberately: she overhears her name and says nothing.
                    seat.Log($"wake {key} stays quiet: another companion said her name");
                    return;
                }

                Offer(key, c, seq, null, new Call(name, "friend_companion", ownerName, text));
            });

            return c;
        }

        // ---------------------------------------------------------

        public bool Flush(long key)
        {
            // The round leaves pending whether it is sent or dropped.
            if (!pending.Remove(key, out Round r)) return false;

            // Only calls from others, and she is keeping quiet: nothing to answer.
            if (r.Own.Count == 0 && Hushed(seat, key))
            {
                // The dropped calls are lost and not held for later.
                seat.Log($"wake {key} drops {r.Calls.Count} calls: quiet");
                return false;
            }

            // Several lines said while she was busy are one turn at speaking, said once.
            if (r.Seqs.Count > 1)
                seat.Log($"wake {key} sends {r.Seqs.Count} lines as one: {r.Own.Count} own, {r.Calls.Count} calls");

            seat.Send(key, r);
            return true;
        }

        /// <summary>What to ask of a round: the own lines as one turn at saying them, or what was heard out.</summary>
        public static Request RequestOf(Round r)
        {
            // Every line gathered into the round is skipped in her context, because the request
            // already carries it.
            var request = new Request { Skip = new HashSet<int>(r.Seqs), Private = r.Private };
            int first = 0;

            if (r.Own.Count > 0)
            {
                // Her own lines go as one turn, one per line, with every call riding alongside.
                request.UserContent = string.Join("\n", r.Own);
            }
            else
            {
                // With no own lines, the first call becomes the one answered and the rest ride
                // alongside.
                request.Speaker = r.Calls[0];
                request.UserContent = request.Speaker.Text;
                first = 1;
            }

            // Calls stays null when nothing is left. For example, three calls with no own lines
            // leave two alongside.
            if (r.Calls.Count > first)
                request.Calls = r.Calls.GetRange(first, r.Calls.Count - first);

            return request;
        }
    }
}
