/*
 * Checks the rules that decide which seated companion answers a line at a shared table. The first
 * three tests run whole scripts through Play.Lines and read the game and brain transcripts. The
 * rest drive TableRules directly against Seats, a hand-set ISeat whose seats, busy and quiet sets
 * and clock the test changes between steps. Rounds TableRules finishes go to Seats.Send, so Took
 * reads which seats were sent rounds, in order. Lines for a busy seat stay pending until Flush
 * sends them as one round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AICompanionMod.Net;
using Xunit;

namespace AICompanionMod.Tests
{
    public class TableTests
    {
        // ------------------------------------------------------------ through the host

        [Fact]
        public void NamedLineGetsHerAnswerOthersGoToKoaHeldAsOneTurn()
        {
            // her morning greeting is sent at 2 s and answered 1.5 s later: the lines come while she waits for it
            var (game, brain) = Play.Lines("koa_party fake Ann Bea\nwait 3\nentity and sunny\nentity and warm\nchat hey Bea\nkoa_party says Ann hi Koa\nwait 6.5",
                                           brainArgs: "--delay 1500");
            Assert.Contains("[chat] Bea: You said \"hey Bea\". Farmer called me.", game);
            // The line that names Bea never reaches the brain as a turn for Koa, so only the one
            // named answers it.
            Assert.DoesNotContain("characterName=koa customContent='hey Bea'", brain);
            // held, then sent as one turn when she is free, with Ann's call alongside
            Assert.Matches(@"characterName=koa customContent='and sunny\nand warm' .*calls=\[Ann: hi Koa\]", brain);
        }

        [Fact]
        public void WhisperIsAnsweredByHerAloneToHerOwnerOnly()
        {
            // Bob joins so that a second screen exists; the whisper's answer must show on Farmer's
            // screen and not on Bob's.
            var (game, brain) = Play.Lines("join Bob\nkoa_party fake Ann Bea\nwait 0.5\nwhisper hi Bea\nwait 1\nkoa_party says Ann hello Bea\nwait 2");
            Assert.Contains("<Farmer> [chat] Koa: (whispering) You said \"hi Bea\".", game);
            Assert.DoesNotContain("<Bob> [chat] Koa: (whispering)", game);
            // Single proves the whisper reached the brain exactly once, marked whisper=true.
            Assert.Single(Regex.Matches(brain, "customContent='hi Bea'.*whisper=true"));
            // First throws if Bea never answered Ann's later line, so that answer is itself
            // required.
            string later = game.Split('\n').First(l => l.Contains("[chat] Bea: You said \"hello Bea\"."));
            Assert.DoesNotContain("hi Bea", later);   // neither the whisper nor Koa's answer to it is among the lines Bea hears
        }

        [Fact]
        public void FakeOwnersWithOneLookEachGetAnNpcOfTheirOwn()
        {
            var (game, _) = Play.Lines("koa_party fake Ann Bea 0123456789\nkoa_party fake Bob Cy 0123456789\nkoa_party fake Dan Di 0123456789\nwait 1\nshow");
            // All three fake owners pass the same look; the first gets it bare after koa_, and
            // each later one gets a four-digit count after it, starting at 0002, while the host's
            // own koa keeps its plain id.
            Assert.Contains("roster on Farmer's screen: koa (Farmer), koa_0123456789 (Ann), koa_0123456789_0002 (Bob), koa_0123456789_0003 (Dan)", game);
        }

        // ------------------------------------------------------------ the rule

        /// <summary>Koa (seat 1, Farmer's) and Bea (seat 2, Ann's).</summary>
        private sealed class Seats : TableRules.ISeat
        {
            /// <summary>
            /// Seat keys map to (companion, owner) names; a test removes a seat to leave her alone
            /// at the table.
            /// </summary>
            public readonly Dictionary<long, (string her, string owner)> At = new() { [1] = ("Koa", "Farmer"), [2] = ("Bea", "Ann") };
            /// <summary>
            /// The test fills these by hand; a busy seat has its lines held, and a quiet seat
            /// answers only lines that carry her name.
            /// </summary>
            public readonly HashSet<long> BusyOnes = new(), QuietOnes = new();
            /// <summary>
            /// Now() reads this, so a test moves time by adding seconds.
            /// </summary>
            public double Clock;
            public readonly List<(long key, TableRules.Round round)> Sent = new();
            /// <summary>
            /// Sorting on Key != speaker puts the speaker's own seat first, since false sorts
            /// before true; ToList fixes the order before fn runs.
            /// </summary>
            public void Each(long speaker, Action<long, string> fn) { foreach (var s in At.OrderBy(s => s.Key != speaker).ToList()) fn(s.Key, s.Value.her); }
            /// <summary>
            /// Gives the names at every other seat, companions and owners alike; for example,
            /// Others(1) is Bea, Ann.
            /// </summary>
            public List<string> Others(long key) => At.Where(s => s.Key != key).SelectMany(s => new[] { s.Value.her, s.Value.owner }).ToList();
            public bool Busy(long key) => BusyOnes.Contains(key);
            public bool Quiet(long key) => QuietOnes.Contains(key);
            public double Now() => Clock;
            public void Send(long key, TableRules.Round round) => Sent.Add((key, round));
            public void Log(string msg) { }
            /// <summary>
            /// Returns the keys of every round sent since the last call, comma-joined in send
            /// order, then clears Sent; an empty string means nothing was sent.
            /// </summary>
            public string Took() { string s = string.Join(",", Sent.Select(x => x.key)); Sent.Clear(); return s; }
        }

        [Fact]
        public void SheAnswersHerPartnerUnlessHeNamesSomeoneElseAndOthersWhenNamed()
        {
            var t = new Seats();
            var rules = new TableRules(t);
            // Person returns false when the speaker's own companion takes the line, and true when
            // it goes elsewhere or to nobody, as the asserts below show case by case.
            Assert.False(rules.Person(1, 1, "Farmer", "nice day"));
            Assert.Equal("nice day", Assert.Single(t.Sent).round.Own.Single());
            Assert.Equal("1", t.Took());

            Assert.True(rules.Person(2, 1, "Farmer", "hey Bea!"));                 // passed to Bea
            var call = Assert.Single(t.Sent).round.Calls.Single();
            // A player's call has kind friend and no owner; a companion's call has kind
            // friend_companion and her owner, as the last test shows.
            Assert.Equal(("Farmer", "friend", (string)null), (call.Name, call.Kind, call.Owner));
            Assert.Equal("2", t.Took());

            Assert.True(rules.Person(3, 2, "Ann", "hi Koa"));                      // Ann's line for Koa
            Assert.Equal("1", t.Took());
            Assert.True(rules.Person(4, 1, "Farmer", "ask Ann"));                  // her owner's name: nobody answers
            Assert.Equal("", t.Took());
            Assert.False(rules.Person(5, 1, "Farmer", "Koa, tell Bea hi"));        // both named: both answer, his own first
            Assert.Equal("1,2", t.Took());
            Assert.False(rules.Person(6, 1, "Farmer", "Beatrice is nice"));        // a name counts as a whole word
            Assert.Equal("1", t.Took());
        }

        [Fact]
        public void HushedSheAnswersOnlyHerNameFromHerPartner()
        {
            var t = new Seats();
            var rules = new TableRules(t);
            t.BusyOnes.Add(1);
            rules.Person(1, 2, "Ann", "hi Koa");                                    // held while she is busy
            t.QuietOnes.Add(1);
            t.BusyOnes.Clear();
            Assert.False(rules.Flush(1));                                           // a held call dropped: she went quiet
            Assert.True(rules.Person(2, 1, "Farmer", "nice day"));
            rules.Person(3, 2, "Ann", "hi Koa");                                   // overheard, not answered
            Assert.Equal("", t.Took());
            rules.Person(4, 1, "Farmer", "nice day, Koa");
            Assert.Equal("1", t.Took());
            t.At.Remove(2);                                                         // alone, quiet means nothing
            rules.Person(5, 1, "Farmer", "nice day");
            Assert.Equal("1", t.Took());
        }

        [Fact]
        public void AfterHerPartnerTurnsToSomeoneElseSheFollowsForHalfAMinute()
        {
            var t = new Seats();
            var rules = new TableRules(t);
            rules.Person(1, 1, "Farmer", "hey Bea");
            // Within the half minute his unnamed lines return true and send nothing: the only
            // round Took finds is the one from "hey Bea".
            Assert.True(rules.Person(2, 1, "Farmer", "and you?"));
            rules.Companion(3, 2, 2, "Bea", "Ann", "fine, thanks");               // Bea's answer does not bring her back
            Assert.True(rules.Person(4, 1, "Farmer", "good"));
            Assert.Equal("2", t.Took());
            // 31 seconds takes the clock past the half minute, so his next unnamed line goes to
            // Koa again.
            t.Clock += 31;
            Assert.False(rules.Person(5, 1, "Farmer", "well"));
            rules.Person(6, 1, "Farmer", "hey Bea");
            rules.Person(7, 2, "Ann", "Koa?");                                     // named by another: back to her
            Assert.False(rules.Person(8, 1, "Farmer", "well"));
            // In order: "well" to Koa, "hey Bea" to Bea, Ann's "Koa?" to Koa, then "well" to Koa
            // without waiting out another half minute.
            Assert.Equal("1,2,1,1", t.Took());
        }

        [Fact]
        public void LinesHeldWhileSheIsBusyGoAsOneTurn()
        {
            var t = new Seats();
            var rules = new TableRules(t);
            t.BusyOnes.Add(1);
            rules.Person(1, 1, "Farmer", "one");
            rules.Person(2, 1, "Farmer", "two");
            rules.Person(3, 2, "Ann", "hi Koa");
            Assert.Empty(t.Sent);
            // Three held lines for one seat list that seat once.
            Assert.Equal(new long[] { 1 }, rules.PendingKeys());
            t.BusyOnes.Clear();
            Assert.True(rules.Flush(1));
            Assert.False(rules.HasPending);
            var round = Assert.Single(t.Sent).round;
            // The round takes the last chain held, 3, and Skip lists all three chains folded into
            // it.
            Assert.Equal(3, round.Chain);
            var r = TableRules.RequestOf(round);
            Assert.Equal("one\ntwo", r.UserContent);
            // Speaker is null because her own owner's lines are the content; Ann's call rides
            // along in Calls.
            Assert.Null(r.Speaker);
            Assert.Equal("Ann", r.Calls.Single().Name);
            Assert.Equal(new[] { 1, 2, 3 }, r.Skip.OrderBy(x => x));

            t.Sent.Clear();
            t.BusyOnes.Add(1);
            rules.Person(4, 2, "Ann", "Koa?");
            rules.Person(5, 2, "Ann", "Koa!");
            t.BusyOnes.Clear();
            rules.Flush(1);
            r = TableRules.RequestOf(t.Sent.Single().round);                        // only calls: she answers the first
            Assert.Equal(("Koa?", "Ann", "Koa!"), (r.UserContent, r.Speaker.Name, r.Calls.Single().Text));

            t.BusyOnes.Add(1);
            rules.Person(6, 1, "Farmer", "gone");
            // Drop discards what is pending for the seat, so the Flush after it has nothing to
            // send.
            rules.Drop(1);
            Assert.False(rules.Flush(1));
        }

        [Fact]
        public void WhispersAndCompanionLinesKeepTheirOwnChains()
        {
            var t = new Seats();
            var rules = new TableRules(t);
            Assert.False(rules.Whisper(3, "anyone?"));                             // no seat of his: no chain spent
            Assert.True(rules.Whisper(1, "hi Bea"));
            Assert.True(rules.Whisper(1, "again"));
            // Whispers count chains down from -1, one per whisper, apart from the positive chains
            // of spoken lines.
            Assert.Equal(new[] { (1L, -1, true), (1L, -2, true) }, t.Sent.Select(s => (s.key, s.round.Chain, s.round.Private)));
            Assert.True(TableRules.RequestOf(t.Sent[0].round).Private);
            // Skip is empty because a whisper folds in no other chains.
            Assert.Empty(TableRules.RequestOf(t.Sent[0].round).Skip);
            t.Sent.Clear();
            rules.Reset();
            rules.Whisper(1, "hi");
            Assert.Equal(-1, t.Sent.Single().round.Chain);                          // chains start over
            t.Sent.Clear();

            // With 0 as the second value the line keeps its own chain 4, which is returned; with 7
            // it joins chain 7 and returns that.
            Assert.Equal(4, rules.Companion(4, 0, 1, "Koa", "Farmer", "Bea looks happy"));   // her own moment: heard, not answered
            Assert.Equal("", t.Took());
            Assert.Equal(7, rules.Companion(5, 7, 1, "Koa", "Farmer", "Bea, look"));
            var call = Assert.Single(t.Sent).round.Calls.Single();
            // A call from a companion names her owner.
            Assert.Equal(("Koa", "friend_companion", "Farmer"), (call.Name, call.Kind, call.Owner));
            t.Sent.Clear();
            rules.Companion(6, 7, 2, "Bea", "Ann", "yes Koa");                      // Koa already spoke in chain 7
            Assert.Equal("", t.Took());
        }
    }
}
