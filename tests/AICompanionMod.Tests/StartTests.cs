/*
 * Drives the mod through Play.Lines, which runs a newline-separated script of game commands and
 * returns two transcripts: what the game printed and what the brain server received. The tests
 * check both transcripts with substring asserts. StartTests covers loading, the brain link, talk
 * and the save at the end of the day. BrainClientRules calls Net.BrainClient directly and reads
 * back the status it reports for each path and method pair.
 */
using Xunit;

namespace AICompanionMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModLoadsFromItsManifestPatchesAndRegisters()
        {
            var (game, brain) = Play.Lines("wait 2\nhelp");
            Assert.Contains("Loaded RenvedorMod 1.0.0 by RENVEDOR.Mod", game);
            Assert.Contains("Harmony patched 9 methods", game);
            Assert.Contains("[party] seated the host's own companion 'koa'", game);
            Assert.Contains("POST /api/load-day", brain);
            // Each console command the mod registers must appear in the game log, and a missing
            // one fails under its own name.
            foreach (string command in new[] { "entity", "koa_passive", "koa_goout", "koa_return", "koa_errand", "koa_gather", "koa_party" })
                Assert.Contains($"[SMAPI] command {command}", game);
        }

        [Fact]
        public void BrainLinkAppliesTheCompanionConfigAndSaysHello()
        {
            // brainArgs configure the brain server; the name set here comes back through
            // companion-config, so the greeting is signed Mira rather than Koa.
            var (game, brain) = Play.Lines("wait 5", brainArgs: "--name Mira --line girls");
            Assert.Contains("GET /api/companion-config", brain);
            Assert.Contains("[brain] Hello from Farmer", game);
            Assert.Contains("[chat] Mira: Good morning!", game);
        }

        [Fact]
        public void TalkIsAnsweredWithVoiceMomentsAndADiagnosticForTheOwner()
        {
            // The tags after the text reach the brain unchanged, as the customContent assert
            // shows, and pick the kind of reply: a new moment after !posted, a diagnostic after
            // !diagnostic.
            var (game, brain) = Play.Lines("wait 3\nentity hi there !posted\nwait 7\nentity check !diagnostic\nwait 4");
            Assert.Contains("customContent='hi there !posted'", brain);
            Assert.Contains("[chat] Koa: You said \"hi there\".", game);
            Assert.Contains("[TTS] Downloaded", game);
            Assert.Contains("[chat] Koa posted a new moment.", game);
            Assert.Contains("[chat] Koa: Diagnostic for Koa", game);
            Assert.Contains("shown to Farmer only", game);
        }

        [Fact]
        public void TheDayIsSavedToTheBrainAndTheMorningGreets()
        {
            var (game, brain) = Play.Lines("wait 2\nsleep\nwait 4");
            Assert.Contains("POST /api/save-day", brain);
            Assert.Contains("[day] day 2 of spring begins", game);
            // Searching only from the save-day request onward means the morning greeting counts
            // only if it reaches the brain after the save; a missing save-day makes IndexOf give
            // -1 and Substring throw, which fails the test too.
            Assert.Contains("type=morning_greeting", brain.Substring(brain.IndexOf("POST /api/save-day")));
        }
    }

    /// <summary>The bridge a guest's screen runs for the host: only the brain's own routes, only for the host.</summary>
    public class BrainClientRules
    {
        static int Status(string path, string method)
        {
            // The helper gets a temp folder as its directory, so the client has somewhere to work
            // outside the game.
            var helper = new StardewModdingAPI.ModHelper(System.IO.Path.GetTempPath(), "RENVEDOR.Mod");
            var manifest = new StardewModdingAPI.Manifest { Name = "RenvedorMod", UniqueID = "RENVEDOR.Mod", VersionText = "1.0.0" };
            // The brain is set to port 9 on localhost, so an allowed route finds no live brain
            // behind it.
            Net.BrainClient.Init(helper, new StardewModdingAPI.Monitor("RenvedorMod"), manifest, () => "http://localhost:9/api/chat", () => "koa", _ => { });
            var done = new System.Threading.Tasks.TaskCompletionSource<int>();
            // TrySetResult rather than SetResult, so a second callback does not throw.
            Net.BrainClient.Execute(path, method, "{}", (status, _) => done.TrySetResult(status));
            // A callback that does not come within ten seconds yields 0, which no InlineData row
            // expects, so a hang fails the test.
            return done.Task.Wait(10_000) ? done.Task.Result : 0;
        }

        [Theory]
        [InlineData("/api/save-day", "POST", 403)]      // not a bridge route
        [InlineData("/health", "POST", 403)]            // a GET route asked with POST
        [InlineData("/api/chat?x=1", "POST", 403)]      // no query strings
        [InlineData("/api/../health", "GET", 403)]      // no climbing
        [InlineData("/api/chat", "POST", -1)]           // allowed, and a dead brain is a failure, not an answer
        [InlineData("/health", null, 403)]              // no method is POST
        public void OnlyTheBrainsOwnRoutesAreCarried(string path, string method, int status)
            => Assert.Equal(status, Status(path, method));
    }
}
