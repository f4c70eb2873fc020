/*
 * Scripts farm jobs for the companion through Play.Lines and checks the game and brain
 * transcripts. Two tests first copy the world file and change objects, crops or fertilizer with
 * JSON path queries. They then write the result to a temp file and pass it with --world, so the
 * job meets a layout made for the assertion.
 */
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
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
            // Seven warps, each followed at once by a watering-can sound, count the dry crops she
            // waters one at a time.
            Assert.Equal(7, Regex.Matches(game, @"\[warp\] koa -> Farm .*\n\[sound\] wateringCan \(Farm\)").Count);
            Assert.Contains("type=work_done characterName=koa", brain);
            Assert.Contains("[chat] Koa: I'm done with the water work.", game);
        }

        // power mode (the panel's cheat) reaps every ripe crop within two tiles in one go
        [Fact]
        public void InPowerModeSheHarvestsABlockAtOnce()
        {
            // F7 opens the panel, the click at (720,420) sets Cheat, as the Panel line shows, and
            // Escape closes the panel before the chat order.
            var (game, _) = Play.Lines("warp Farm\nkey F7\nclick 720 420\nkey Escape\nchat !harvest_crops\nwait 2.5\nshow");
            Assert.Contains("[Panel] koa Cheat: True", game);
            // One harvest sound alongside three parsnip drops on row 12, x 10 to 12, shows the
            // block came up in one go.
            Assert.Single(Regex.Matches(game, @"\[sound\] harvest \(Farm\)"));
            Assert.Equal(3, Regex.Matches(game, @"\[debris\] Parsnip x\d at Farm \(1[0-2],12\)").Count);
            Assert.Matches(@"\[show\] backpack KOA.CompanionBackpack: .*Parsnip x5", game);
        }

        // a stone fence the player built beside the rocks is not a rock; fertilizer, not speed-gro, sets a crop's quality
        [Fact]
        public void SheBreaksOnlyRocksAndFertilizerGivesQuality()
        {
            JObject world = JObject.Parse(File.ReadAllText(Path.Combine(Play.Root, "stubs/Host/world.json")));
            // Object 323 is redefined as a crafted Stone Fence and placed at (24,8), beside the
            // rocks at x 25 to 27.
            world["objects"]["323"] = JObject.FromObject(new { Name = "Stone Fence", Price = 1, Category = -8, Type = "Crafting" });
            JToken farm = world.SelectToken("$.locations[?(@.name=='Farm')]");
            ((JArray)farm["objects"]).Add(JObject.FromObject(new { tile = new[] { 24, 8 }, id = "(O)323" }));
            // Of the two neighbouring crops, the one at (10,12) is expected to come out at quality
            // 2 and the one at (11,12) with no quality.
            farm.SelectToken("crops[?(@.tile[0]==10 && @.tile[1]==12)]")["fertilizer"] = "(O)369";
            farm.SelectToken("crops[?(@.tile[0]==11 && @.tile[1]==12)]")["fertilizer"] = "(O)465";
            string file = Path.GetTempFileName();
            File.WriteAllText(file, world.ToString());
            var (game, _) = Play.Lines("warp Farm 23 8\nchat !mine_rocks\nwait 8\nchat !harvest_crops\nwait 7", $"--world \"{file}\"");
            File.Delete(file);
            // Three rocks are broken, each throwing six chunks within x 25 to 27 and y 8 to 9, and
            // nothing flies from the fence tile.
            Assert.Equal(3, Regex.Matches(game, @"\[debris\] 6 chunks of kind 14 fly at Farm \(2[5-7],[89]\)").Count);
            Assert.DoesNotContain("fly at Farm (24,8)", game);
            Assert.Contains("[debris] Parsnip x1 quality 2 at Farm (10,12)", game);
            Assert.Contains("[debris] Parsnip x1 at Farm (11,12)", game);
        }

        // a node that outlasts her hits gives its own geode or gem
        [Fact]
        public void ANodeGivesItsOwnGeodeOrGem()
        {
            JObject world = JObject.Parse(File.ReadAllText(Path.Combine(Play.Root, "stubs/Host/world.json")));
            world["objects"]["75"] = JObject.FromObject(new { Name = "Geode Stone", Price = 0, Category = -999, Type = "Basic" });
            world["objects"]["6"] = JObject.FromObject(new { Name = "Jade Node", Price = 0, Category = -999, Type = "Basic" });
            // The Farm's objects are replaced by just these two nodes, next to her start at
            // (23,8).
            world.SelectToken("$.locations[?(@.name=='Farm')]")["objects"] = JArray.FromObject(new[] { new { tile = new[] { 25, 8 }, id = "(O)75" }, new { tile = new[] { 26, 8 }, id = "(O)6" } });
            string file = Path.GetTempFileName();
            File.WriteAllText(file, world.ToString());
            var (game, _) = Play.Lines("warp Farm 23 8\nchat !mine_rocks\nwait 5\nshow", $"--world \"{file}\"");
            File.Delete(file);
            // The backpack already holds Wood x12 and Parsnip x2 from the migrated chest, so the
            // node items follow them.
            Assert.Contains("[show] backpack KOA.CompanionBackpack: Wood x12, Parsnip x2, Geode x1, Jade x1", game);
        }
    }
}
