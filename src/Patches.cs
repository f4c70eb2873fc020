/*
 * Hooks game methods with Harmony so the companion layer can gate and watch what the local player
 * does. Prefixes on the NPC gift and talk entry points ask Net.Party whether the NPC is a stranger
 * to refuse or the player's own companion, whose gift counters get cleared. Postfixes on chat,
 * garbage cans, talking to other NPCs, emotes and item trashing turn each event into a short
 * English context string for ModEntry.Instance.SafeRequestAI or OnTableChat, using per-day state
 * held in ModEntry.Instance.S. A last postfix rewrites the dance-row gender from the party's
 * danceLine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using AICompanionMod.Net;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Characters;
using StardewValley.GameData.Characters;
using StardewValley.Menus;
using StardewValley.Network;
using xTile.Dimensions;
using XSObjects = StardewValley.Objects;

namespace AICompanionMod
{
    // ---------------------------------------------------------------
    // Unlimited gift for the companion NPC
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(StardewValley.NPC), "tryToReceiveActiveObject")]
    public static class UnlimitedGiftPatch
    {
        /// <summary>
        /// Runs before the game decides whether the NPC accepts the held item; the probe flag is
        /// passed on inverted as RefuseStranger's third argument.
        /// </summary>
        public static bool Prefix(StardewValley.NPC __instance, Farmer who, bool probe, ref bool __result)
        {
            try
            {
                // 看门式门禁：陌生人的送礼一律拒绝
                if (who == Game1.player && Net.Party.RefuseStranger(__instance, "give a gift to", !probe))
                {
                    // Setting __result and returning false skips the original method, so the game
                    // sees the gift as not accepted.
                    __result = false;
                    return false;
                }

                // 玩家自己的 NPC：屏蔽次数限制
                if (Net.Party.IsMine(__instance.Name)
                    && who.friendshipData.TryGetValue(__instance.Name, out var friendship))
                {
                    // Zeroing both counters before the original runs means its daily and weekly
                    // gift limit checks see no gifts given yet, for the NPC Party.IsMine reports
                    // as the player's own.
                    friendship.GiftsToday = 0;
                    friendship.GiftsThisWeek = 0;
                }
            }
            catch (Exception ex)
            {
                // 不拦截原版逻辑，防止崩溃
                System.Console.WriteLine($"[无限送礼] 出错: {ex}");
            }

            // Reached on every path but the refusal, including after an exception, so the original
            // gift logic still runs.
            return true; // 继续执行原版逻辑
        }
    }

    // 看门式门禁：陌生人的门（对话一律切断），优先级 800
    [HarmonyPatch(typeof(StardewValley.NPC), "checkAction")]
    [HarmonyPatch(new[] { typeof(Farmer), typeof(GameLocation) })]
    [HarmonyPriority(800)]
    public static class StrangerDoorPatch
    {
        // Harmony priority 800 places this prefix ahead of normal-priority prefixes on the same
        // checkAction overload.
        public static bool Prefix(StardewValley.NPC __instance, Farmer who, ref bool __result)
        {
            try
            {
                // Other farmers' clicks and NPCs RefuseStranger lets through fall through to the
                // original checkAction.
                if (who != Game1.player || !Net.Party.RefuseStranger(__instance, "talk to", true))
                    return true;
                // Reporting true tells the caller the click was handled, while returning false
                // keeps the original from opening any dialogue.
                __result = true;
                return false;
            }
            catch (Exception ex) { System.Console.WriteLine($"[陌生人的门] 出错: {ex}"); return true; }
        }
    }

    // ---------------------------------------------------------------
    // Catch party-line chat for the AI party layer
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(ChatBox), nameof(ChatBox.receiveChatMessage), new[] { typeof(long), typeof(int), typeof(LocalizedContentManager.LanguageCode), typeof(string) })]
    public static class ChatReceivePatch
    {
        // Harmony binds these parameters by name to receiveChatMessage's own arguments, so
        // renaming them breaks the binding.
        public static void Postfix(long sourceFarmer, int chatKind, string message)
        {
            // chat messages can arrive before the mod instance is bound,
            // which otherwise NREs on ModEntry.Instance.Monitor
            if (ModEntry.Instance == null || !Context.IsWorldReady || !Side.World)
                return;   // screens other than the world don't take part in chat

            switch (chatKind)
            {
                case 0:   // public chat
                case 3:   // whispered text message
                    // Blank lines and anything starting with "/" are ignored, so chat commands
                    // never reach the party layer.
                    if (string.IsNullOrWhiteSpace(message) || message.StartsWith("/"))
                        return;

                    ModEntry.Instance.Monitor.Log($"[聊天捕获] {sourceFarmer}: {message.Length} chars{(chatKind == 3 ? ", whispered" : "")}", LogLevel.Debug);

                    // The whisper flag is derived from chatKind, so kind 0 arrives as public and
                    // kind 3 as whispered.
                    ModEntry.Instance.OnTableChat(sourceFarmer, message, chatKind == 3);
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(StardewValley.GameLocation), nameof(StardewValley.GameLocation.performAction),
        new[] { typeof(string), typeof(StardewValley.Farmer), typeof(Location) })]
    public static class TrashCanPatch
    {
        // Only actions that succeeded and were done by this screen's own player count.
        public static void Postfix(string fullActionString, Farmer who, GameLocation __instance, bool __result)
        {
            // 只有动作成功后才执行后续逻辑
            if (!__result || who != Game1.player) return;

            if (fullActionString != null && fullActionString.Contains("Garbage"))
            {
                var s = ModEntry.Instance.S;
                // The daily counter rises on every successful garbage action, before the check
                // below for whether the companion is present.
                s.DailyTrashCount++;
                int trashCount = s.DailyTrashCount;

                // Party.Mine being null or naming no NPC ends the handler through the null lookup
                // below.
                string trashMine = Party.Mine?.npc;
                NPC trashNpc = trashMine == null ? null : __instance.characters.FirstOrDefault(n => n.Name == trashMine);
                if (trashNpc != null)
                {
                    // Her queued dialogue is cleared whenever she stands in this location, whether
                    // or not a comment follows.
                    if (trashNpc.CurrentDialogue.Count > 0) trashNpc.CurrentDialogue.Clear();
                }
                else return;                                                // 当前地点没有她——不触发，不写台词

                // First rummage of the day always comments, then every multiple of 8, otherwise a
                // 10% roll; counts 1, 8 and 16 always fire, count 5 fires about one time in ten.
                bool shouldComment = false;
                if (trashCount == 1) shouldComment = true;
                else if (trashCount % 8 == 0) shouldComment = true;
                else if (Game1.random.NextDouble() < 0.10) shouldComment = true;

                if (shouldComment)
                {
                   string contextMsg = $"She just rummaged through a trash can. (This is the {trashCount}th time she've done this today!)";
                   ModEntry.Instance.SafeRequestAI("rummage_trash", null, contextMsg);
                }
            }
        }
    }
    
    // ---------------------------------------------------------------
// 偷窥行为检测：玩家对话 NPC 时的提示
// ---------------------------------------------------------------
[HarmonyPatch(typeof(StardewValley.NPC), nameof(StardewValley.NPC.checkAction),
    new[] { typeof(StardewValley.Farmer), typeof(StardewValley.GameLocation) })]
public static class TalkToOtherPatch
{
    public static void Postfix(StardewValley.NPC __instance, StardewValley.Farmer who, 
                               StardewValley.GameLocation l, bool __result)
    {
        // A false __result means the original did not take the interaction, so nothing was said.
        if (!__result || who != StardewValley.Game1.player) return;
        if (Net.Party.IsCompanion(__instance.Name)) return; // 跟自己人对话不算偷窥
        if (__instance is StardewValley.Characters.Horse || __instance is StardewValley.Characters.Pet) return; // 马/宠物不算偷窥对象

        var npcName = __instance.Name;
        var talked = ModEntry.Instance.S.TalkedNPCsToday;
        // TalkedNPCsToday keeps this to one AI request per NPC per day; adding the name before the
        // request stops repeat clicks from firing again.
        if (talked.Contains(npcName)) return; // 今日已经提示过了，不重复触发

        talked.Add(npcName);

        ModEntry.Instance.Monitor.Log($"[偷窥] 玩家在和 {__instance.displayName} 说话 (今日首次)。", LogLevel.Alert);
       
        string context = $"She is talking to {__instance.displayName}.";
        ModEntry.Instance.SafeRequestAI("talk_to_other", null, context);
    }
}
    
    [HarmonyPatch(typeof(Character), nameof(Character.doEmote), 
    new[] { typeof(int), typeof(bool), typeof(bool) })]
public static class PlayerEmotePatch
{
    // 原版签名: public void doEmote(int whichEmote, bool playSound, bool nextEventCommand)
    public static void Postfix(Character __instance, int whichEmote)
    {
        // 1. 是不是玩家自己做的？
        if (__instance != Game1.player) return;
       
       // 2. 过滤掉过场事件
       if (Game1.eventUp || Game1.CurrentEvent != null) return;
       
       // 3. 过滤掉 NPC 对话框 (DialogueBox) 打开时的表情
       if (Game1.activeClickableMenu is StardewValley.Menus.DialogueBox) return;

       // 4. 过滤掉节日
       if (Game1.isFestival()) return;
        
        // 简单的日志，用于调试
        ModEntry.Instance.Monitor.Log($"[观察] 玩家做了个表情: {whichEmote}", LogLevel.Alert);

        // 解析表情文字 (映射 ID 到易读文本)
        string emoteText = "an emotion";
        // IDs missing from this table reach the AI as "Emote ID n" rather than the generic
        // default.
        switch (whichEmote)
        {
            case 20: emoteText = "Love/Heart"; break;
            case 32: emoteText = "Happy/Music Note"; break;
            case 28: emoteText = "Sad/Crying"; break;
            case 12: emoteText = "Angry/Grumpy"; break;
            case 8:  emoteText = "Questioning/Confused"; break;
            case 40: emoteText = "Surprised"; break;
            case 16: emoteText = "Exclamation"; break;
            case 56: emoteText = "Music Note"; break;
            case 52: emoteText = "Cash/Money"; break;
            default: emoteText = $"Emote ID {whichEmote}"; break;
        }

    // The emote text is the whole context; no item name is passed.
    ModEntry.Instance.SafeRequestAI("player_emote", null, emoteText);
    }
}

[HarmonyPatch(typeof(StardewValley.Utility), nameof(StardewValley.Utility.trashItem))]
public static class RealTrashPatch
{
    public static void Postfix(StardewValley.Item item)
    {
        try
        {
            // 【防护 1】基本空值拦截
            if (item == null) return;
            if (StardewValley.Game1.player == null) return;

            // 【防护 2】过滤掉赠礼过程中处理的物品
            if (ModEntry.Instance.S.isGiftingProcessing)
            {
                // Items discarded while a gift is being processed produce no comment.
                return; 
            }

            int count = item.Stack;
            // The stack's total sale value decides the trigger: 120g x 5 = 600 fires, 100g x 5 =
            // 500 does not, since the test is strictly greater than 500.
            int totalValue = item.salePrice(false) * count;

            // 只有价值高的才触发
            if (totalValue > 500)
            {
                string trashedMsg = $"She just manually threw away {item.DisplayName} (x{count}) into the trash can. total value lost: {totalValue}g.";
                ModEntry.Instance.Monitor.Log($"[观察] 玩家扔了: {item.DisplayName}, 价值: {totalValue}", LogLevel.Alert);

                // The item's display name goes in the second argument, unlike the other hooks that
                // pass null.
                ModEntry.Instance.SafeRequestAI("item_trashed", item.DisplayName, trashedMsg);
            }
        }
        catch (Exception ex)
        {
            // Any failure is swallowed here so the trash action itself is never interrupted.
            Console.WriteLine($"检测报错: {ex}");
        }
    }
}
    
    // =========================================================================
    // 专门拦截男女队伍的分拣逻辑
    // =========================================================================
[HarmonyPatch(typeof(StardewValley.Network.NetDancePartner), nameof(StardewValley.Network.NetDancePartner.GetGender))]
public static class DanceLinePatch
{
    /// <summary>
    /// Changing __result moves the dance partner into the row of the forced gender without touching
    /// the NPC's real gender data.
    /// </summary>
    public static void Postfix(StardewValley.Network.NetDancePartner __instance, ref StardewValley.Gender __result)
    {
        try
        {
            // Partners that resolve to no villager keep the game's own gender.
            var npc = __instance.TryGetVillager();
            if (npc == null) return;

            // A danceLine announced through the party wins; only when it is empty is the locally
            // read line used.
            string line = AICompanionMod.Net.Party.ByNpc(npc.Name)?.danceLine; // 伙伴以 Hello 携带为准，不依赖本机是否已读到该伙伴的配置
            if (string.IsNullOrEmpty(line))
                line = ModEntry.Instance?.DanceLineFor(npc.Name); // 非伙伴 NPC：沿用早先 probe 读到的队伍

            Gender forced;
            // Only the exact values "girls" and "guys" override; any other or missing value leaves
            // the game's result as it was.
            if (line == "girls") forced = Gender.Female;
            else if (line == "guys") forced = Gender.Male;
            else return;

            __result = forced;
            ModEntry.Instance?.Monitor.Log($"[dance] {npc.Name} takes the {(forced == Gender.Female ? "girls'" : "guys'")} row", LogLevel.Debug);
        }
        catch (Exception ex)
        {
            // On failure the original gender result stands.
            ModEntry.Instance?.Monitor.Log("[dance] row patch failed: " + ex.Message, LogLevel.Warn);
        }
    }
}
}
