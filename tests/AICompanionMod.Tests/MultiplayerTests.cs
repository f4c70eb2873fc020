/*
 * Tests a second player's companion two ways: full games through Play.Lines where guests join,
 * chat, gift and leave, and in-process calls into Brain, Companions and Party on a two-screen
 * Game1. The in-process tests share static state: TwoScreens rebuilds the screens and re-inits
 * each module, and a handler the static constructor adds records every koa:think received, so a
 * test can answer with that request's reqId. A guest's companion is named koa_ plus her look id,
 * or plus her owner's id in hex when she has none.
 */
using System.Collections.Generic;
using System.IO;
using AICompanionMod.Net;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using Xunit;

namespace AICompanionMod.Tests
{
    /// <summary>Multiplayer: a second player's companion at the host's table (issue 7, job 17).</summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// 0x3d090c is 4000012, the guest's id in the show line, padded to sixteen hex digits.
        /// </summary>
        const string SamsKoa = "koa_00000000003d090c";   // "koa_" and Sam's player id in hex: she has no look id

        [Fact]
        public void AGuestsCompanionSitsAnswersHerOwnerOnlyAndComesAndGoesWithTheDay()
        {
            // One session: the guest chats, the host tries to talk to and gift her companion, two
            // more players join with an older version and with none, and the day rolls over before
            // the guest leaves.
            var (game, brain) = Play.Lines("wait 3\njoin Sam\nwait 1\nas Sam chat hi\nwait 1.5\nshow\ntalk " + SamsKoa + "\nwait 0.1\ngift " + SamsKoa
                + " 24\njoin Max 0.9\njoin Ola none\nwait 1\nsleep\nwait 0.5\nleave Sam\nshow");
            Assert.Contains("[party] " + SamsKoa + " (Koa) is here for Sam at FarmHouse", game);
            Assert.Contains("[show] player Sam (4000012) at FarmHouse (6,8)", game);
            Assert.Contains("[show] companion " + SamsKoa + " of Sam at FarmHouse (7,8)", game);
            Assert.Contains($"[show] roster on Farmer's screen: koa (Farmer), {SamsKoa} (Sam)", game);
            Assert.Contains($"[show] roster on Sam's screen: koa (Farmer), {SamsKoa} (Sam)", game);
            // The chat crosses screens: the host asks the guest's side to think, then gets the
            // thought back, in that order.
            Assert.Matches(@"<Sam> \[message\] koa:think from Farmer(.|\n)*<Farmer> \[message\] koa:thought from Sam", game);
            Assert.Contains("type=chat characterName=" + SamsKoa + " customContent='hi'", brain);
            Assert.Contains("<Sam> [dialogue] Koa: You said \"hi\".", game);
            Assert.Contains("Farmer tried to talk to " + SamsKoa + ", who is Sam's; refused", game);
            Assert.Contains("Farmer tried to give a gift to " + SamsKoa + ", who is Sam's; refused", game);
            Assert.Contains("<Farmer> [chat] Koa is Sam's companion; only Sam can do that. (Wheat)", game);
            Assert.Contains("<Farmer> [chat] Max has RenvedorMod 0.9, but you have 1.0.0; update so you both run the same version.", game);
            Assert.Contains("<Farmer> [message] koa:hello from Max", game);
            // The mismatched player's hello arrives as a message but is not taken, so no Hello
            // line is logged for it.
            Assert.DoesNotContain("Hello from Max", game);
            Assert.Contains("<Farmer> [chat] Ola doesn't have RenvedorMod, so they have no companion.", game);
            // Only the host's companion is written with the FarmHouse, and the guest's is seated
            // again once the new day begins.
            Assert.Matches(@"\[save\] writing FarmHouse with koa\r?\n(.|\n)*day 2 of spring begins(.|\n)*" + SamsKoa + @" \(Koa\) is here for Sam", game);
            Assert.Contains("[party] Sam (4000012) left; " + SamsKoa + " goes too", game);
            Assert.Matches(@"\[show\] roster on Max's screen: koa \(Farmer\)\r?\n\[show\] backpack", game);
        }

        [Fact]
        public void AGuestsCompanionIsDrawnFromHerLookPack()
        {
            // --look gives the guest's brain a look id, so her companion is named by it and drawn
            // from the friends folder of the same id.
            var (game, _) = Play.Lines("wait 2\njoin Sam\nwait 2\nshow", brainArgs: "--look abcdef0123", prepare: mod =>
            {
                string look = Directory.CreateDirectory(Path.Combine(mod, "..", "[CP] Koa", "assets", "friends", "abcdef0123")).FullName;
                File.WriteAllBytes(Path.Combine(look, "character.png"), CompatTests.Png(64, 192));
            });
            Assert.Contains("[show] companion koa of Farmer at FarmHouse (6,8)", game);
            // 64x192 is the size Png wrote, so the sheet came from the look pack.
            Assert.Matches(@"\[show\] companion koa_abcdef0123 of Sam .* texture 64x192", game);
        }

        // ------------------------------------------------------------ the rules it rests on, in-process

        const long Host = 1000, Guest = 2000;
        static readonly List<ThinkMsg> carried = new();

        static MultiplayerTests()
        {
            ModEvents.Instance.Multiplayer.ModMessageReceived += (_, e) => { if (e.Type == "koa:think") carried.Add(e.ReadAs<ThinkMsg>()); };
        }

        /// <summary>A world with the host's screen and a guest's, nobody seated yet.</summary>
        static void TwoScreens()
        {
            // Game1 and the modules are static, so every test rebuilds both screens and re-inits
            // them instead of inheriting the last test's state.
            Game1.Screens.Clear();
            Game1.MasterPlayer = new Farmer("Farmer", Host);
            Game1.Screens.Add(new StardewValley.ScreenState { Id = 0, player = Game1.MasterPlayer });
            Game1.Screens.Add(new StardewValley.ScreenState { Id = 1, player = new Farmer("Sam", Guest) });
            Game1.ScreenId = 0;
            var helper = new ModHelper(Path.GetTempPath(), "RENVEDOR.Mod");
            var manifest = new Manifest { Name = "RenvedorMod", UniqueID = "RENVEDOR.Mod", VersionText = "1.0.0" };
            var log = new StardewModdingAPI.Monitor("RenvedorMod");
            Companions.Init(log, () => "koa", () => "Koa");
            Party.Init(log);
            TableTalk.Init(log);
            Brain.Init(helper, log, manifest);
            Net.Screen.Init(helper, log, manifest);
            Brain.Reset();
            carried.Clear();
        }

        /// <summary>
        /// Builds a guest's hello; process defaults to this process's Side.Process, which counts as
        /// the same machine.
        /// </summary>
        static HelloMsg Hello(string look, bool alive = true, string process = null)
            => new() { koaAlive = alive, name = "Sam", companion = "Koa", appearanceId = look, process = process ?? Side.Process };

        [Fact]
        public void TheSameKoaOnAnotherMachineIsTurnedAwayButASplitScreenGuestSits()
        {
            TwoScreens();
            // The host's companion with this look is seated first; the same look from another
            // process is refused, and from this process, as a split-screen guest, it is seated.
            Brain.OnHello(Host, Hello("abcdef0123", process: Side.Process));
            Brain.OnHello(Guest, Hello("abcdef0123", process: "another machine"));
            Assert.Null(Companions.Get(Guest));
            Brain.OnHello(Guest, Hello("abcdef0123"));
            Assert.Equal("koa_abcdef0123", Companions.Get(Guest)?.NpcName);
        }

        [Fact]
        public void AChangedLookIsANewCompanionOnEveryRoster()
        {
            TwoScreens();
            // The host has no look id; the guest's look changes, so the old name must leave the
            // party and the new one belong to the guest.
            Brain.OnHello(Host, Hello(""));
            Brain.OnHello(Guest, Hello("0123456789"));
            Brain.OnHello(Guest, Hello("aaaaaaaaaa"));
            Assert.Equal("koa_aaaaaaaaaa", Companions.Get(Guest).NpcName);
            Assert.Null(Party.ByNpc("koa_0123456789"));
            Assert.Equal(Guest, Party.ByNpc("koa_aaaaaaaaaa")?.owner);
        }

        [Fact]
        public void ADeadKoaIsNotSeatedAndFailsWhatWaitsOnHer()
        {
            TwoScreens();
            Brain.OnHello(Guest, Hello("", alive: false));
            Assert.Null(Companions.Get(Guest));
            Brain.OnHello(Guest, Hello(""));
            var said = new List<string>();
            // This request is still waiting when she goes offline, so it fails with went offline;
            // the one posted after fails at once with offline.
            Brain.Post(Guest, "/api/chat", "POST", "{}", (status, text) => said.Add($"{status} {text}"));
            Brain.OnHello(Guest, Hello("", alive: false));
            Brain.Post(Guest, "/api/chat", "POST", "{}", (status, text) => said.Add($"{status} {text}"));
            Assert.Equal(new[] { "-1 koa went offline", "-1 koa offline" }, said);
        }

        [Fact]
        public void ARequestEndsOnceWhenItsCarrierLeavesOrItTimesOutAndALateAnswerIsDropped()
        {
            TwoScreens();
            Brain.OnHello(Guest, Hello(""));
            var said = new List<string>();
            // A timeout of -11 seconds has already passed, so the first Tick ends it; the late
            // answer to carried[0] must not call back again.
            Brain.Post(Guest, "/api/chat", "POST", "{}", (status, text) => said.Add($"{status} {text}"), timeoutSec: -11);
            Brain.Tick();
            Brain.OnThought(Guest, new ThoughtMsg { reqId = carried[0].reqId, status = 200, body = "late" });
            Brain.Post(Guest, "/api/chat", "POST", "{}", (status, text) => said.Add($"{status} {text}"));
            // Forget fails the second request with owner left and unseats her companion; its late
            // thought is dropped too.
            Brain.Forget(Guest);
            Brain.OnThought(Guest, new ThoughtMsg { reqId = carried[1].reqId, status = 200, body = "late" });
            Assert.Equal(new[] { "-1 timeout", "-1 owner left" }, said);
            Assert.Null(Companions.Get(Guest));
        }
    }
}
