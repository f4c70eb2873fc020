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
        public void EntityIsAnsweredInChatAndDialogue()
        {
            var (game, brain) = Play.Lines("wait 2\nentity hi there\nwait 4");
            Assert.Contains("[chat] Koa: You said \"hi there\".", game);
            Assert.Contains("hi there", brain);
        }
    }
}
