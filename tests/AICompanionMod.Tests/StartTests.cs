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
            foreach (string command in new[] { "entity", "koa_passive", "koa_goout", "koa_return", "koa_errand", "koa_gather", "koa_party" })
                Assert.Contains($"[SMAPI] command {command}", game);
        }

        [Fact]
        public void BrainLinkAppliesTheCompanionConfigAndSaysHello()
        {
            var (game, brain) = Play.Lines("wait 3", brainArgs: "--name Mira --line girls");
            Assert.Contains("GET /api/companion-config", brain);
            Assert.Contains("[brain] Hello from Farmer", game);
            Assert.Contains("[chat] Mira: Good morning!", game);
        }

        [Fact]
        public void TalkIsAnsweredWithVoiceMomentsAndADiagnosticForTheOwner()
        {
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
            var (game, brain) = Play.Lines("wait 2\nsleep\nwait 3");
            Assert.Contains("POST /api/save-day", brain);
            Assert.Contains("[day] day 2 of spring begins", game);
            Assert.Contains("type=morning_greeting", brain.Substring(brain.IndexOf("POST /api/save-day")));
        }
    }
}
