/*
 * Checks how the companion reacts to the player and how her reply actions are read. Full games
 * scripted through Play.Lines are checked in the host log for her remarks, sounds, emotes and the
 * final show line; in-process tests reach ModEntry's private classifiers and item picker through
 * Private. RomanceRuleTests sets Game1 and so runs in the collection that stays alone.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using StardewValley;
using StardewValley.GameData.Objects;
using Xunit;

namespace AICompanionMod.Tests
{
    public class ReactionTests
    {
        // Job 7. The save has perfection in its mail (her remark on it comes 15 s after the morning starts);
        // seed 22 makes the three rolls on the way come up: a valuable find (40%), a warp (30%), a tool hit (20%).
        [Fact]
        public void WhatThePlayerDoesReachesHerAndSheRemarksOnIt()
        {
            // Copies the host's world file with perfection mail added, leaving the file itself
            // unchanged.
            JObject save = JObject.Parse(File.ReadAllText(Path.Combine(Play.Root, "stubs", "Host", "world.json")));
            save["player"]["mail"] = new JArray("Farm_Eternal");
            string world = Path.Combine(Path.GetTempPath(), $"koa-world-{Guid.NewGuid():N}.json");
            File.WriteAllText(world, save.ToString());
            // The script ends by setting the clock late, going down the mine and sleeping, which
            // the good night, mine warning and second morning checks depend on.
            var (game, _) = Play.Lines(@"wait 2.5
                click 400 500
                trash (O)74
                wait 0.8
                click 400 500
                craft (O)645
                wait 0.8
                key Escape
                find (O)74
                wait 0.8
                click 400 500
                ship (O)74
                wait 0.8
                click 400 500
                find (F)1226
                wait 0.2
                place (F)1226
                wait 0.8
                click 400 500
                gift Abigail (O)458
                warp Town
                wait 1.5
                click 400 500
                talk Lewis
                wait 0.8
                click 400 500
                hit Axe koa
                wait 0.8
                click 400 500
                time 2200
                wait 1.6
                click 400 500
                time 2500
                wait 0.8
                click 400 500
                warp UndergroundMine1
                time 2510
                wait 0.8
                click 400 500
                sleep
                wait 3
                click 400 500
                wait 3.5", $"--seed 22 --uptime 200 --world \"{world}\"");
            // Removed before the asserts so a failure still cleans up.
            File.Delete(world);

            foreach (string noticed in new[] { "item trashed (Prismatic Shard)", "player crafted (Iridium Sprinkler)", "item obtained (Prismatic Shard)",
                "item shipped (Prismatic Shard)", "placed furniture (Oak Chair)", "npc dating start - Abigail", "location change. \"Moved from FarmHouse to Town\"",
                "talk to other. \"She is talking to Lewis.\"", "player hit npc (Axe)", "urgent return", "perfection achieved" })
                Assert.Contains("[chat] Koa: I noticed: " + noticed, game);
            Assert.Contains("[chat] Koa: Good night, sleep well.", game);
            Assert.Contains("[chat] Koa: It's getting late down here in the mine (warning 1).", game);
            Assert.Equal(2, Regex.Matches(game, @"\[chat\] Koa: Good morning!").Count);   // the first morning and the one after sleep
        }

        // Job 8: one action a reply; the next line waits until she has said hers (and her morning greeting, 2 s in).
        [Fact]
        public void ActionsInHerRepliesAreCarriedOut()
        {
            // hp 50 before !heal, so the final 100/100 shows the heal was carried out.
            var (game, _) = Play.Lines("wait 0.2\nchat !stay\nwait 4.7\nchat !follow\nwait 2.8\nhp 50\nchat !heal\nwait 2.8\nchat !happy\nwait 2.8\nchat !kiss\nwait 3.5\nshow");
            int stay = game.IndexOf("[chat] Koa stays here."), follow = game.IndexOf("[chat] Koa is following you.");
            // Indexes check order, not just presence; the whole log is the failure message.
            Assert.True(stay > 0 && follow > stay, game);
            Assert.True(game.IndexOf("[sound] healSound") > game.IndexOf("[chat] Farmer: !heal"), game);
            Assert.True(game.IndexOf("[emote] Koa: 32") > game.IndexOf("[chat] Farmer: !happy"), game);
            // The last heart emote must follow the kiss chat, so an earlier one does not count.
            Assert.True(game.LastIndexOf("[emote] Koa: 20") > game.IndexOf("[chat] Farmer: !kiss"), game);   // no kiss mod: her heart
            Assert.Matches(@"\[show\] player Farmer .* hp 100/100", game);
            Assert.Matches(@"\[show\] companion koa .* isFollowing", game);
        }

        // Job 15: away on an outing she is recalled, then heals; after the care cooldown she feeds the tired player.
        [Fact]
        public void LowHealthRecallsAndHealsLowStaminaIsFed()
        {
            // She is sent out, the player warps to the Farm and health falls to 10; stamina drops
            // to 5 only after the heal and a wait.
            var (game, _) = Play.Lines("wait 0.5\nkoa_goout beach\nwarp Farm\nwait 0.5\nhp 10\nwait 5.5\nstamina 5\nwait 1\nshow");
            // The outing-ended line must come before the heal's own log line.
            int recalled = game.IndexOf("[Outing] ended"), healed = game.IndexOf("[急救] 玩家血量危急");
            Assert.True(recalled > 0 && healed > recalled, game);
            Assert.Contains("[chat] Koa: I noticed: did emergency heal.", game);
            Assert.Contains("[sound] gulp", game);
            Assert.Contains("[chat] Koa: I noticed: did emergency stamina.", game);
            // 10 hp plus the heal gives 60; stamina 5 ends at 140 after she feeds the player.
            Assert.Contains("hp 60/100 stamina 140", game);
        }

        // a workbench opens the crafting page alone, not the game menu
        [Fact]
        public void CraftingAtAWorkbenchIsNoticed()
        {
            // The bench argument crafts from a workbench.
            var (game, _) = Play.Lines("wait 2.5\nclick 400 500\ncraft (O)645 bench\nwait 1");
            Assert.Contains("[chat] Koa: I noticed: player crafted (Iridium Sprinkler)", game);
        }

        // How a reply's action is read: which ones are physical (end an outing) and which send her off (end parking).
        [Theory]
        [InlineData("errand:buy:pierre:parsnip:3", true, true)]
        [InlineData("errand:gather:wood", true, true)]
        [InlineData("give_gift:fish", true, true)]
        [InlineData("kiss", true, true)]
        [InlineData("go_out:beach", false, true)]
        [InlineData("hang_out:abigail", false, true)]
        [InlineData("stay", false, false)]
        [InlineData("happy", false, false)]
        public void ReplyActionKinds(string action, bool physical, bool sendsOff)
        {
            // In these rows every physical action also sends her off, while go_out and hang_out
            // send her off without being physical, and stay and happy do neither.
            Assert.Equal(physical, Private("IsPhysicalAction", null, action));
            Assert.Equal(sendsOff, Private("SendsHerOff", null, action));
        }

        // give_gift:<kind>: the kind picks an item from the item data (cheap items and stones never), else a fixed one.
        [Fact]
        public void GiftKindPicksAnItem()
        {
            // A 30g fish, a 5g fish the picker must pass over as cheap, and a gem; entries set
            // elsewhere in the static object data may also be present.
            Game1.objectData["145"] = new ObjectData { Name = "Sunfish", Price = 30, Category = -4, Type = "Fish" };
            Game1.objectData["8145"] = new ObjectData { Name = "Tiny Fish", Price = 5, Category = -4, Type = "Fish" };
            Game1.objectData["72"] = new ObjectData { Name = "Diamond", Price = 750, Category = -2, Type = "Minerals" };
            var mod = new ModEntry();
            Item Pick(string kind) => (Item)Private("FindItemByKeyword", mod, kind);

            Assert.Equal(-4, Game1.objectData[Pick("fish").ItemId].Category);
            // Even padded and upper-case, the kind never yields the 5g fish.
            Assert.NotEqual("8145", Pick(" FISH ").ItemId);
            Assert.Equal(-2, Game1.objectData[Pick("gem").ItemId].Category);
            // A kind naming an item gives that item with its (O)-qualified id.
            Assert.Equal("(O)72", Pick("diamond").QualifiedItemId);
            // feather and an unknown kind both come out as fixed items not set up here.
            Assert.Equal("(O)444", Pick("feather").QualifiedItemId);
            Assert.Equal("(O)421", Pick("no such thing").QualifiedItemId);
        }

        /// <summary>
        /// Finds a non-public ModEntry method, static or instance; on is null for statics.
        /// </summary>
        private static object Private(string method, object on, params object[] args)
            => typeof(ModEntry).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(on, args);
    }

    /// <summary>
    /// Sets Game1 and Context.IsWorldReady, both process-wide, so it runs in the collection that
    /// stays alone.
    /// </summary>
    [Collection("Game1 alone")]
    public class RomanceRuleTests
    {
        // dating, back to friends, dating again: the second start is news too
        [Fact]
        public void DatingAgainAfterABreakUpIsNoticed()
        {
            Game1.Screens.Clear();
            Game1.MasterPlayer = new Farmer("Farmer", 7);
            Game1.Screens.Add(new StardewValley.ScreenState { Id = 0, player = Game1.MasterPlayer });
            Game1.ScreenId = 0;
            StardewModdingAPI.Context.IsWorldReady = true;
            var c = new Companion(7, "koa", true, 7, null);
            var f = new Friendship { Status = FriendshipStatus.Dating };
            Game1.MasterPlayer.friendshipData["Abigail"] = f;
            // Each scan uses a fresh ModEntry, so what one scan remembers for the next must be
            // held on the companion or in static state.
            void Scan(bool first) => typeof(ModEntry).GetMethod("ScanRomanceChanges", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ModEntry(), new object[] { c, first });

            Scan(true);
            f.Status = FriendshipStatus.Friendly;
            Scan(false);
            f.Status = FriendshipStatus.Dating;
            Scan(false);
            // After dating, friends and dating again, exactly one pending entry remains, keyed
            // npc_dating_start.
            Assert.Equal("npc_dating_start", Assert.Single(c._pendingRomanceEvents).Key);
        }
    }
}
