/*
 * Checks that what a player does on the host's screen reaches the brain as an event with a type
 * and a characterName, and that her answer comes back in chat. Those actions are gifts, trash,
 * emotes, panel clicks and voice. Most tests run a Play.Lines script and read both transcripts.
 * ReadExtra is called directly on a hand-built EventMsg.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AICompanionMod.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AICompanionMod.Tests
{
    /// <summary>What a player does on the host's screen reaches her companion through World (issue 4).</summary>
    public class WorldTests
    {
        [Fact]
        public void GiftsToHerOwnCompanionAreUnlimitedAndAnswered()
        {
            // Two gifts of item 24 on one day: both must be accepted without the already-given
            // refusal, and each must reach the brain.
            var (game, brain) = Play.Lines("wait 1\ngift koa 24\nwait 3\ngift koa 24\nwait 3");
            Assert.Equal(2, Regex.Matches(game, @"\[gift\] Farmer gives Parsnip to Koa").Count);
            Assert.DoesNotContain("You've already given", game);
            Assert.Equal(2, Regex.Matches(brain, "type=gift characterName=koa .*gift=Parsnip").Count);
            Assert.Contains("[chat] Koa: Thank you for the Parsnip!", game);
        }

        [Fact]
        public void RummagingATrashCanBesideHerIsRemarkedOn()
        {
            // She has to be beside the can, so the player warps to Farm tile (12,14) first.
            var (game, brain) = Play.Lines("wait 1\nwarp Farm 12 14\nwait 1\ngarbage\nwait 3");
            Assert.Contains("[sound] trashcan (Farm)", game);
            Assert.Contains("type=rummage_trash characterName=koa", brain);
            Assert.Contains("[chat] Koa: I noticed: rummage trash.", game);
        }

        [Fact]
        public void AnEmoteIsNoticed()
        {
            // Three emote ids each reach the brain as an emote name in customContent.
            var (game, brain) = Play.Lines("emote 12\nwait 3\nkey Escape\nemote 56\nwait 3\nkey Escape\nemote 16\nwait 3");
            Assert.Contains("type=player_emote characterName=koa customContent='Angry/Grumpy'", brain);
            Assert.Contains("customContent='Music Note'", brain);
            Assert.Contains("customContent='Exclamation'", brain);
            Assert.Contains("[chat] Koa: I noticed: player emote. \"Angry/Grumpy\"", game);
        }

        [Fact]
        public void ASecondPlayersGiftAndEmoteReachHisOwnCompanionOnTheHost()
        {
            const string SamsKoa = "koa_00000000003d090c";
            // "as Sam" runs a command as that player; the gift is aimed at his companion's id as
            // the host holds it.
            var (_, brain) = Play.Lines("wait 3\njoin Sam\nwait 2\nas Sam emote 12\nwait 3\nas Sam gift " + SamsKoa + " 24\nwait 3");
            Assert.Contains($"type=player_emote characterName={SamsKoa} customContent='Angry/Grumpy'", brain);
            Assert.Matches($"type=gift characterName={SamsKoa} .*gift=Parsnip", brain);
        }

        [Fact]
        public void APanelButtonActsOnHer()
        {
            // F7 opens the panel and the click at (720,260) toggles Pause; the button then reads
            // Resume.
            var (game, _) = Play.Lines("wait 1\nkey F7\nclick 720 260\nwait 1\nshow");
            Assert.Contains("[menu] CompanionPanel opened", game);
            Assert.Contains("[Panel] koa Pause: True", game);
            Assert.Matches(@"\[show\] companion koa of Farmer .* isPaused", game);
            Assert.Contains("text \"Resume\"", game);
        }

        [Fact]
        public void LegacyBackpackChestIsFoldedIntoHerBackpack()
        {
            var (game, _) = Play.Lines("wait 1\nshow");
            // No command runs the migration: it has already folded two items in by the first show.
            Assert.Contains("Migrated 2 item(s) from legacy backpack chest(s)", game);
            Assert.Contains("[show] backpack KOA.CompanionBackpack: Wood x12, Parsnip x2", game);
        }

        [Fact]
        public void HeardTextIsSaidAsThePlayerAndVKeyShowsInterimText()
        {
            // --stt sets the final text the brain returns and --interim the partial one; the first
            // V starts listening and the second stops it.
            var (game, brain) = Play.Lines("wait 3\nkey V\nwait 1.5\nkey V\nwait 1", brainArgs: "--stt \"hello there\" --interim \"hel\"");
            // Single proves the heard text is said once as the player, in White.
            Assert.Single(Regex.Matches(game, @"\[chat\] Farmer: hello there \(White\)"));
            Assert.Contains("[chat] Koa: You said \"hello there\".", game);
            Assert.Contains("[chat] [MIC] Listening... (LightGreen)", game);
            Assert.Contains("[chat] hel (Yellow)", game);
            Assert.Contains("listening = True", brain);
            Assert.Contains("listening = False", brain);
        }

        [Fact]
        public void ReadExtraGivesBackTheKindSent()
        {
            // extraKind names the type extra is parsed to, bool, int or string; with no kind the
            // result is null.
            Assert.Equal(true, World.ReadExtra(new EventMsg { extraKind = "bool", extra = "True" }));
            Assert.Equal(3, World.ReadExtra(new EventMsg { extraKind = "int", extra = "3" }));
            Assert.Equal("beach", World.ReadExtra(new EventMsg { extraKind = "string", extra = "beach" }));
            Assert.Null(World.ReadExtra(new EventMsg()));
        }

        [Fact]
        public void MailboxDeliversToTheInventoryOrDropsWhenFull()
        {
            // Takes 35 object ids from the world file, leaving out 444 and 227, and finds each one
            // to fill the owner's inventory.
            var ids = JObject.Parse(File.ReadAllText(Path.Combine(Play.Root, "stubs/Host/world.json")))["objects"]
                .Cast<JProperty>().Select(p => p.Name).Where(id => id != "444" && id != "227").Take(35);
            var (game, _) = Play.Lines("entity here !give_gift:feather\nwait 4\nshow\n"
                + string.Concat(ids.Select(id => $"find {id}\n")) + "entity more !give_gift:meat\nwait 4");
            // The first gift, sent before the finds, lands in the inventory; the second, sent
            // after them, finds no room and drops as Sashimi debris.
            Assert.Contains("[chat] Koa sent you Duck Feather. Check your mailbox!", game);
            Assert.Matches(@"\[show\] player Farmer .*inventory: Duck Feather", game);
            Assert.Contains("[debris] Sashimi x1 at", game);
        }
    }
}
