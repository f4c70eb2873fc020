using System.Text.RegularExpressions;
using Xunit;

namespace AICompanionMod.Tests
{
    /// <summary>Her farm work (job 9).</summary>
    public class WorkTests
    {
        [Fact]
        public void SheWatersTheDryCropsOneByOneAndSaysWhenDone()
        {
            var (game, brain) = Play.Lines("warp Farm\nchat !water_crops\nwait 9.5");
            Assert.Contains("[chat] Koa starts watering the crops.", game);
            Assert.Equal(7, Regex.Matches(game, @"\[warp\] koa -> Farm .*\n\[sound\] wateringCan \(Farm\)").Count);
            Assert.Contains("type=work_done characterName=koa", brain);
            Assert.Contains("[chat] Koa: I'm done with the water work.", game);
        }

        // power mode (the panel's cheat) reaps every ripe crop within two tiles in one go
        [Fact]
        public void InPowerModeSheHarvestsABlockAtOnce()
        {
            var (game, _) = Play.Lines("warp Farm\nkey F7\nclick 720 420\nkey Escape\nchat !harvest_crops\nwait 2.5\nshow");
            Assert.Contains("[Panel] koa Cheat: True", game);
            Assert.Single(Regex.Matches(game, @"\[sound\] harvest \(Farm\)"));
            Assert.Equal(3, Regex.Matches(game, @"\[debris\] Parsnip x\d at Farm \(1[0-2],12\)").Count);
            Assert.Matches(@"\[show\] backpack KOA.CompanionBackpack: .*Parsnip x5", game);
        }
    }
}
