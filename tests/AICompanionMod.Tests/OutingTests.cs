/*
 * Covers outings, shop errands, gather errands and the escort home at two levels: whole games
 * through Play.Lines, checked against the host and brain logs, and in-process calls by reflection
 * into ModEntry's private route, errand and summary methods. The in-process class writes Game1
 * state and so sits in the collection that runs alone. World seeds object data, a master player
 * with 100g, the time and the season, and returns a fresh mod and companion; Bag reads the shared
 * backpack that purchases land in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using StardewValley;
using StardewValley.GameData.Objects;
using Xunit;

namespace AICompanionMod.Tests
{
    /// <summary>Outings, errands and the walk home (jobs 10, 11 and 12).</summary>
    public class OutingTests
    {
        [Fact]
        public void SheGoesOutAndTheBrainHearsWhereSheWas()
        {
            // Two outings in one game, one begun by a chat action and one by command; each ended
            // outing sends the brain an outing_return with place, times and the villagers she saw.
            var (game, brain) = Play.Lines("warp Farm\nchat !go_out:beach\nwait 2\nshow\ntime 1000\nwait 1\ntime 1100\nkoa_goout Abigail\nwait 1\nkoa_return\nwait 2");
            Assert.Contains("[chat] Koa heads out: the beach.", game);
            Assert.Contains("[show] companion koa of Farmer at Beach", game);
            Assert.Contains("[warp] koa -> Farm (15,12)", game);   // back in through the door beside her owner
            Assert.Contains("type=outing_return", brain);
            Assert.Contains("I'm back from my outing. the beach (Beach), 6:00~10:00, villagers around: Elliott", brain);
            Assert.Contains("[chat] Koa heads out: visiting Abigail.", game);
            Assert.Contains("I'm back from my outing. visiting Abigail (Town), 11:00~11:00, villagers around: Lewis, Abigail", brain);
        }

        // a fishing trip or a gathering refused down in the mine leaves her rest after the outing as it was
        [Fact]
        public void ARefusedTripKeepsHerRestAfterAnOuting()
        {
            // The underground fishing chat and gather command are both refused; neither may reset
            // the rest that follows the first outing, so the last go-out is still turned down.
            var (game, _) = Play.Lines("warp Farm\nkoa_goout beach\nwait 1\nkoa_return\nwait 3\nwarp UndergroundMine1\nchat !fish\nwait 3\nkoa_gather coal 4\nwarp Farm\nkoa_goout beach");
            Assert.Equal(2, Regex.Matches(game, @"\[chat\] Koa can't leave from down here underground\.").Count);
            Assert.Contains("[chat] Koa just got back; she wants to rest a little before going out again.", game);
        }

        [Fact]
        public void SheWalksToTheShopAndBackWithTheSeeds()
        {
            // At 9:00 the shop is open; a gather errand follows the shopping so the last show
            // lists both hauls.
            var (game, brain) = Play.Lines("warp Town\ntime 900\nchat !errand:buy:pierre:parsnip:3\nwait 6\nshow\nkoa_gather coal 4\nwait 3.5\nkoa_return\nwait 1\nshow");
            Assert.Contains("[Errand] leg Town -> SeedShop", game);
            Assert.Contains("[warp] koa -> SeedShop (7,10)", game);
            Assert.Contains("[Errand] leg SeedShop -> Town", game);
            Assert.Contains("[chat] Koa is back from shopping; she spent 60g.", game);
            Assert.Contains("money 940g", game);
            Assert.Contains("bought: Parsnip Seeds x3, spent 60g", brain);
            Assert.Contains("[chat] Koa is back with Coal x4.", game);
            Assert.Contains("[show] backpack KOA.CompanionBackpack: Wood x12, Parsnip x2, Parsnip Seeds x3, Coal x4", game);
        }

        [Fact]
        public void SheWalksHerOwnerHomeWithHerLight()
        {
            // The offer comes after a click; answer 0 takes the first choice, and both warp to the
            // FarmHouse with the light moving with her.
            var (game, _) = Play.Lines("warp Town\nchat !escort_home\nwait 2.6\nclick 600 500\nwait 0.5\nanswer 0\nwait 4\nshow");
            Assert.Contains("[question] Koa offers to walk you home. Go home now?", game);
            Assert.Contains("[light] KOA_Escort_koa shines at (1,25)", game);
            Assert.Contains("[warp] Farmer -> FarmHouse (5,8)\n[warp] koa -> FarmHouse (6,8)", game);
            Assert.Contains("[light] KOA_Escort_koa shines at (6,8)", game);
            Assert.Matches(@"\[show\] player Farmer \(\d+\) at FarmHouse \(5,8\)", game);
        }
    }

    /// <summary>Game1 is one per process: tests that set it run alone, after the parallel ones.</summary>
    [CollectionDefinition("Game1 alone", DisableParallelization = true)]
    public class Game1Alone { }

    /// <summary>The rules errands and outings rest on, in-process.</summary>
    [Collection("Game1 alone")]
    public class ErrandRuleTests
    {
        /// <summary>
        /// Invokes a private ModEntry method by name, static or instance; on is null for statics.
        /// </summary>
        static object Call(object on, string name, params object[] args)
            => typeof(ModEntry).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(on, args);

        /// <summary>The host's player with 100g at that time of day, the mod and her companion.</summary>
        static (ModEntry mod, Companion c) World(int time, string season = "spring")
        {
            // Only these two entries are set here, and they do not fix the cost: two bales of Hay
            // at price 0 still cost 100g.
            Game1.objectData["472"] = new ObjectData { Name = "Parsnip Seeds", Price = 10, Category = -74, Type = "Seeds" };
            Game1.objectData["178"] = new ObjectData { Name = "Hay", Price = 0, Category = 0, Type = "Basic" };
            Game1.Screens.Clear();
            Game1.MasterPlayer = new Farmer("Farmer", 7) { Money = 100 };
            Game1.Screens.Add(new StardewValley.ScreenState { Id = 0, player = Game1.MasterPlayer });
            Game1.ScreenId = 0;
            Game1.timeOfDay = time;
            Game1.currentSeason = season;
            return (new ModEntry { Monitor = new StardewModdingAPI.Monitor("RenvedorMod") }, new Companion(7, "koa", true, 7, null));
        }

        /// <summary>
        /// Renders the shared KOA.CompanionBackpack as name xN, skipping empty slots; an empty
        /// string when nothing was added.
        /// </summary>
        static string Bag() => string.Join(", ", Game1.MasterPlayer.team.GetOrCreateGlobalInventory("KOA.CompanionBackpack").Where(i => i != null).Select(i => $"{i.DisplayName} x{i.Stack}"));

        [Fact]
        public void RoutesGoOverTheTravelEdges()
        {
            // The route leaves out the start and ends at the target: Farm to SeedShop goes
            // BusStop, Town, SeedShop.
            List<string> Route(string from, string to) => (List<string>)Call(null, "FindTravelRoute", from, to);
            Assert.Equal(new[] { "BusStop", "Town", "SeedShop" }, Route("Farm", "SeedShop"));
            // Names match without regard to case: animalshop reaches AnimalShop.
            Assert.Equal(new[] { "Beach", "Town", "Forest", "AnimalShop" }, Route("FishShop", "animalshop"));
            // An empty list means she is already there; null below means no route over the edges.
            Assert.Empty(Route("Town", "town"));
            Assert.Null(Route("Farm", "UndergroundMine1"));   // off the edges: she goes by warp
        }

        /// <summary>
        /// Each row: shop, asked name, quantity, time, expected failReason, the name left in the
        /// task and gold spent. On success the asked name becomes the catalog's; on failure it
        /// stays as asked and nothing is spent. Parsnip seeds cost 20g each and beans 60g, so two
        /// beans at 120g exceed the 100g.
        /// </summary>
        [Theory]
        [InlineData("pierre", "Parsnips", 3, 1000, null, "Parsnip Seeds", 60)]     // a plural of an alias
        [InlineData("marnie", "hay bale", 2, 1000, null, "Hay", 100)]             // the catalog's name inside the asked one; all her gold
        [InlineData("pierre", "beans", 2, 1000, "not_enough_gold", "beans", 0)]   // 120g
        [InlineData("pierre", "corn", 1, 1000, "wrong_season", "corn", 0)]
        [InlineData("pierre", "parsnip", 1, 850, "closed", "parsnip", 0)]         // Pierre opens at nine
        [InlineData("pierre", "parsnip", 1, 1700, "closed", "parsnip", 0)]        // and closes at five
        [InlineData("pierre", "anchovies", 1, 1000, "item_not_found", "anchovies", 0)]
        [InlineData("gus", "beer", 1, 1000, "item_not_found", "beer", 0)]         // no catalog for that shop
        public void AnErrandBuysWhatTheShopSellsWhenOpenInSeasonAndPaidFor(string shop, string item, int qty, int time, string fail, string name, int spent)
        {
            var (mod, c) = World(time);
            var task = new ErrandTask { shopKey = shop, itemNames = new[] { item }, quantities = new[] { qty } };
            Call(mod, "ExecuteErrand", c, task);
            // completed is set on failure too; failReason tells the outcomes apart.
            Assert.True(task.completed);
            Assert.Equal(fail, task.failReason);
            Assert.Equal(name, task.itemNames[0]);
            Assert.Equal(spent, task.totalCost);
            Assert.Equal(100 - spent, Game1.MasterPlayer.Money);
            Assert.Equal(spent > 0 ? $"{name} x{qty}" : "", Bag());
        }

        [Fact]
        public void SummariesTellTheBrainWhereSheWasAndHowItWent()
        {
            // At 14:20; a null end in the calls below falls back to this time.
            var (mod, c) = World(1420);
            c.outingPlaceDisplay = "the beach";
            c.outingLocationName = "Beach";
            c.outingStartTime = 1300;
            // 1300 and 1500 print as 13:00~15:00; with no villagers seen it says nobody in
            // particular.
            Assert.Equal("the beach (Beach), 13:00~15:00, villagers around: nobody in particular", Call(mod, "BuildOutingSummary", c, 1500));
            c.outingFishingStay = true;
            c.outingSeenNpcs.Add("Elliott");
            // A fishing stay puts its own phrase first, and the null end makes the span
            // 13:00~14:20.
            Assert.Equal("stayed behind when she walked off, the beach (Beach), 13:00~14:20, villagers around: Elliott", Call(mod, "BuildOutingSummary", c, null));

            c.outingPlaceDisplay = "Pierre's";
            var task = new ErrandTask { shopKey = "pierre", itemNames = new[] { "corn" }, quantities = new[] { 2 } };
            string head = "errand to Pierre's (pierre), 13:00~14:20";
            // Not completed yet: the errand reads as cut short with nothing bought.
            Assert.Equal(head + " — the errand was cut short on the way; nothing was bought; villagers seen on the way: Elliott", Call(mod, "BuildErrandSummary", c, task));
            task.completed = true;
            // Each failReason has its own phrase; with none it lists the asked items and
            // totalCost, still 0 since no purchase ran.
            foreach (var (fail, says) in new[] { ("closed", " — shop was closed when you arrived"), ("item_not_found", " — could not find: corn x2"),
                ("not_enough_gold", " — she does not have enough gold for: corn x2"), ("wrong_season", " — items not in season: corn x2"), ((string)null, ", bought: corn x2, spent 0g") })
            {
                task.failReason = fail;
                Assert.StartsWith(head + says + ";", (string)Call(mod, "BuildErrandSummary", c, task));
            }
            // The end 2100 sets the span; displayName and actualQty make the gathered list.
            Assert.Equal("gather errand to the mines, 13:00~21:00, gathered: Coal x7; villagers seen on the way: Elliott",
                Call(mod, "BuildGatherSummary", c, new GatherTask { displayName = "Coal", actualQty = 7 }, 2100));
        }

        // the day ends while she is out: an errand is done by morning; a plain outing leaves nothing to tell
        [Fact]
        public void AnErrandStillOutAtNightIsSettledForTheMorning()
        {
            // A plain outing has no errandTask, so settling it leaves no summary.
            var (mod, c) = World(1420);
            c.isOuting = true;
            c.outingPlaceDisplay = "Pierre's";
            c.outingStartTime = 1300;
            Call(mod, "SettleOutingOvernight", c);
            Assert.Null(c.overnightOutingSummary);

            c.errandTask = new ErrandTask { shopKey = "pierre", itemNames = new[] { "parsnip" }, quantities = new[] { 3 } };
            // With an errand the purchase is made now: at 14:20 Pierre is open, 100g covers the
            // 60g, and the seeds go into the backpack.
            Call(mod, "SettleOutingOvernight", c);
            Assert.Equal("outing.errand-return-overnight", c.overnightOutingNotice);
            // The span ends at the settling time, and the summary says where the items went.
            Assert.Equal("errand to Pierre's (pierre), 13:00~14:20, bought: Parsnip Seeds x3, spent 60g (all in your backpack)", c.overnightOutingSummary);
            Assert.Equal("Parsnip Seeds x3", Bag());
        }
    }
}
