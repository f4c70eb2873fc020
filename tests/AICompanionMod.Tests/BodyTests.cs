using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AICompanionMod.Tests
{
    /// <summary>Her body, her panel and backpack, her mailbox (jobs 13, 14 and 6's mailbox part).</summary>
    public class BodyTests
    {
        [Fact]
        public void SheFollowsPicksUpWarpsAndSharesTheBed()
        {
            var (game, _) = Play.Lines("wait 1\nmove 1 3\nwait 1.5\nshow\n" + string.Concat(Enumerable.Repeat("find 390 999\n", 36))
                + "chat !give_gift:diamond\nwait 5.5\nshow\nwarp Farm\nwait 0.5\nbed\nwait 1\nsleep\nwait 0.5");
            Assert.Matches(@"\[show\] companion koa of Farmer at FarmHouse \(3,5\) isFollowing", game);
            Assert.Contains("[debris] Diamond x1 at FarmHouse (1,3)", game);
            Assert.Contains("[hud] Koa picked up Diamond", game);
            Assert.Matches(@"\[show\] backpack KOA.CompanionBackpack: .*Diamond x1", game);
            Assert.Contains("[warp] koa -> Farm (15,13)", game);
            Assert.Contains("[Bedtime] koa lay down beside Farmer at {X:10 Y:3}", game);
            Assert.Contains("[Bedtime] koa woke up beside Farmer at {X:10 Y:3}", game);
        }

        [Fact]
        public void PanelParksHerAndOpensHerBackpack()
        {
            var (game, _) = Play.Lines("wait 3\nclick 100 450\nkey F7\nclick 760 320\nclick 760 424\nshow\nclick 640 487\nmove 1 3\nwait 1\n"
                + "key F7\nclick 760 372\nshow\nkey Escape\nchat !open_backpack\nwait 4\nshow");
            Assert.Contains("text \"Parked\"", game);
            Assert.Contains("text \"Power mode\"", game);
            Assert.Contains("[menu] CompanionPanel closed", game);
            Assert.Matches(@"\[show\]   text ""Wood x12"" at .*\n.*text ""Parsnip x2""", game);
            Assert.Contains("[chat] Koa opens her backpack for you.", game);
            Assert.Equal(2, Regex.Matches(game, @"\[menu\] items: Wood x12, Parsnip x2").Count);
            Assert.Matches(@"\[show\] companion koa of Farmer at FarmHouse \(6,8\) isFollowing isParked isCheatMode", game);
        }

        // The gift first; the lines wait until her thanks and her morning greeting are said, so neither is held into another reply.
        [Fact]
        public void HerGiftComesByMailAndHersGoesBack()
        {
            var (game, _) = Play.Lines("gift koa 24\nwait 6\nchat !give_gift:fish\nwait 3\nchat !return_gift\nwait 2.5\nshow");
            string fish = Regex.Match(game, @"\[chat\] Koa sent you ([\w ]+)\. Check your mailbox!").Groups[1].Value;
            Assert.Contains("[chat] Koa gives you back Parsnip.", game);
            Assert.Contains($"inventory: {fish} x1, Parsnip x1", game);
        }

        [Fact]
        public void AFullBackpackTossesThePickupAtHerOwnersFeetAndRests()
        {
            JObject world = JObject.Parse(File.ReadAllText(Path.Combine(Play.Root, "stubs/Host/world.json")));
            world.SelectToken("$.locations[?(@.name=='Farm')].chests[0]")["items"] = JArray.FromObject(Enumerable.Repeat(new object[] { "(O)388", 999 }, 70));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, world.ToString());
            var (game, _) = Play.Lines("warp Farm 11 13\nchat !harvest_crops\nwait 4\nshow", $"--world \"{file}\"");
            File.Delete(file);
            Assert.Single(Regex.Matches(game, @"\[chat\] Koa's backpack is full! \(Red\)"));
            Assert.Contains("[debris] Parsnip x1 at Farm (11,13)", game);
            Assert.DoesNotMatch(@"\[show\] backpack .*Parsnip", game);
        }

        [Fact]
        public void WhenHerNpcIsGoneSheIsRescuedBesideHerOwner()
        {
            JObject world = JObject.Parse(File.ReadAllText(Path.Combine(Play.Root, "stubs/Host/world.json")));
            world.SelectToken("$.locations[?(@.name=='FarmHouse')]")["npcs"] = new JArray();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, world.ToString());
            var (game, _) = Play.Lines("wait 3\nshow", $"--world \"{file}\"");
            File.Delete(file);
            Assert.Contains("[救援成功] koa", game);
            Assert.Contains("[show] companion koa of Farmer at FarmHouse (4,8)", game);
        }
    }
}
