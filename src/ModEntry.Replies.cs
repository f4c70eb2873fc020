/*
 * Turns a companion event into a chat request and turns each reply into speech, emotes and state
 * changes for that companion. RequestFor or SafeRequestAI starts a request. RequestAIResponse
 * snapshots the game and companion state as JSON, posts it, and passes a good reply to TakeReply.
 * TakeReply parks replies on the companion as one pending reply plus a bounded queue, and
 * NextReply moves the next queued reply up once the pending slot is cleared. ProcessAIResponse
 * then shows the text and voice, runs the reply's action and plays an emote for mood actions.
 * Between the call to BeginAwaitingAI and a reply, the failure paths each call EndAwaitingAI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics; 
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewModdingAPI.Utilities;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AICompanionMod.Net;

namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        /// <summary>
        /// Builds one request for companion c and sends it without waiting; the reply arrives later
        /// through the callback. type picks which context field gets extraData, and table, when
        /// given, carries chain and privacy data that is copied onto the reply.
        /// </summary>
        private void RequestAIResponse(Companion c, string type, string giftItem, string customContent = null, object extraData = null, AICompanionMod.Net.TableTalk.Ask table = null)
        {
            try
            {
                Farmer farmer = c.Who;
                GameLocation location = farmer?.currentLocation;
                // A partner with no current location (null farmer or not in a location) yields no
                // request and no awaiting state.
                if (location == null)
                {
                    Monitor.Log(string.Format("[通信] {0} for {1} skipped: her partner is not in the world", type, c.NpcName), LogLevel.Debug);
                    return;
                }
                string name = c.NpcName;
                NPC targetNPC = NpcOf(c);
                string distanceDescription = "Unknown";
                // Distance is measured only when the NPC shares the farmer's location: under 200
                // units of Position is "Close", otherwise "Visible"; any other case stays
                // "Unknown".
                if (targetNPC != null && targetNPC.currentLocation == location)
                {
                    distanceDescription = Vector2.Distance(targetNPC.Position, farmer.Position) < 200f ? "Close" : "Visible";
                }

                // The checks run in order, so the first flag that is set wins: snow beats
                // lightning, and a storm that also sets the rain flag still reads "Storming"
                // because lightning is tested before rain.
                string weatherString = "Sunny";
                if (Game1.isSnowing) weatherString = "Snowing";
                else if (Game1.isLightning) weatherString = "Storming";
                else if (Game1.isRaining) weatherString = "Raining";
                else if (Game1.isDebrisWeather) weatherString = "Windy";

                // Day 1 gives index 1, "Monday"; day 7 gives index 0, "Sunday"; day 28 gives index
                // 0 again, so each month starts on Monday.
                string[] weekdays = new string[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
                string dayOfWeek = weekdays[Game1.dayOfMonth % 7];
                // isWatering is true only on the farm or in a greenhouse, with the NPC present,
                // when some dry tilled tile with a crop lies within 15 tiles of her; isWorking
                // here is read from the location name alone.
                var stateSnapshot = new
                {
                    location = location.Name ?? "Unknown",
                    weather = weatherString,
                    timeOfDay = Game1.timeOfDay,
                    season = Game1.currentSeason,
                    dayOfMonth = Game1.dayOfMonth,
                    year = Game1.year,
                    dayOfWeek = dayOfWeek,
                    isWatering = (location.IsFarm || location.Name.Contains("Greenhouse")) && targetNPC != null && location.terrainFeatures.Pairs.Any(p => p.Value is StardewValley.TerrainFeatures.HoeDirt hd && hd.state.Value == StardewValley.TerrainFeatures.HoeDirt.dry && hd.crop != null && Vector2.Distance(p.Key, targetNPC.Tile) < 15f),
                    isWorking = location.Name.Contains("Barn") || location.Name.Contains("Coop")
                };
                // Each context field is filled only for its own type and is null otherwise, so the
                // server can tell which event it is answering. fishFreshStart takes any bool
                // extraData whatever the type, and lateNightMinutes needs an int for
                // "late_night_mine" and is 0 otherwise.
                var eventData = new
                {
                    movementState = farmer.isMoving() ? "Moving" : "Standing",
                    playerActivity = c.isWorking ? c.currentWorkType : "Idle",
                    workTypeContext = (type == "work_done") ? (extraData as string) : null,
                    state = stateSnapshot,
                    distance = distanceDescription,
                    npcName = name,
                    eventType = "Ping",
                    playerStatus = $"HP:{farmer.health} EN:{farmer.stamina}",
                    isFollowing = c.isFollowing,
                    isParked = c.isParked,
                    isWorking = c.isWorking,
                    isOuting = c.isOuting,
                    outingReturnContext = (type == "outing_return") ? (extraData as string) : null,
                    morningGreetingContext = (type == "morning_greeting") ? (extraData as string) : null,
                    errandReturnContext = (type == "errand_return") ? (extraData as string) : null,
                    errandBusy = (c.errandTask != null && !c.errandTask.completed),
                    errandLabel = (c.errandTask != null) ? $"buying {string.Join(", ", c.errandTask.itemNames.Select((n, i) => $"{n} x{c.errandTask.quantities[i]}"))} at {c.errandTask.shopKey}'s shop" : null,
                    gatherBusy = (c.gatherTask != null),
                    gatherLabel = (c.gatherTask != null) ? ("gathering " + c.gatherTask.displayName + " at the mines") : null,
                    gatherReturnContext = (type == "gather_return") ? (extraData as string) : null,
                    type = type,
                    romanceContext = BuildRomanceContext(c),
                    romanceTrigger = IsRomanceTrigger(type) ? extraData as string : null,
                    giftItem = giftItem ?? "",
                    customContent = customContent,
                    fullResourceSummary = GetFullResourceSummary(c),
                    fishFreshStart = extraData is bool b ? b : false,
                    lateNightMinutes = (type == "late_night_mine" && extraData is int mins) ? mins : 0,
                    seasonErrandDone = (type == "season_errand_suggest") ? extraData as string : null,
                };
                // TableTalk.Stamp adds table-conversation data to the JSON and returns a mark that
                // is reported back through Heard only when a real reply comes in.
                JObject jsonResult = JObject.FromObject(eventData);
                int heardUpTo = AICompanionMod.Net.TableTalk.Stamp(c, jsonResult, table);
                string reqBody = jsonResult.ToString(Newtonsoft.Json.Formatting.None);
                // Set after the body is built and before the post, so that each later failure path
                // below can undo it with EndAwaitingAI.
                BeginAwaitingAI(c);

                AICompanionMod.Net.Brain.Post(c.Owner, "/api/chat", "POST", reqBody, delegate (int status, string responseString)
                {
                    // A non-2xx status ends the awaiting state and drops the request; nothing is
                    // queued.
                    if (status < 200 || status >= 300)
                    {
                        EndAwaitingAI(c);
                        Monitor.Log($"[通信错误] 服务器回应状态码: {status}", LogLevel.Error);
                        return;
                    }
                    // A body that is not valid JSON leaves data null and is only logged, then
                    // handled like an empty reply just below.
                    AIResponse data = null;
                    try { data = JsonConvert.DeserializeObject<AIResponse>(responseString); }
                    catch (Exception je) { Monitor.Log("[通信] 回复不是 JSON: " + je.Message, LogLevel.Warn); }
                    Monitor.Log("[通信] audioUrl=" + (data?.audioUrl ?? "(null)"), LogLevel.Info);
                    if (data == null)
                    {
                        EndAwaitingAI(c);
                        return;
                    }
                    // Only a reply with text that is not diagnostic counts as having heard the
                    // table up to heardUpTo; empty or diagnostic replies leave that mark where it
                    // was.
                    if (!string.IsNullOrEmpty(data.text) && !data.diagnostic)
                        AICompanionMod.Net.TableTalk.Heard(c.Owner, heardUpTo);
                    // Without a table the reply gets chain 0 and is public.
                    data.TableChain = table?.Chain ?? 0;
                    data.TablePrivate = table?.Private ?? false;
                    // type travels with the reply as its trigger, which ProcessAIResponse later
                    // reads as pendingResponseTrigger.
                    TakeReply(c, data, type);
                }, 120);
            }
            catch (Exception e)
            {
                // Any exception while building or sending clears the awaiting state, so the
                // companion does not stay stuck waiting.
                EndAwaitingAI(c);
                Monitor.Log("[异常崩溃] RequestAIResponse 发生错误: " + e.Message + "\n" + e.StackTrace, LogLevel.Error);
            }
        }

        /// <summary>
        /// The first reply fills the empty pending slot at once; later ones queue behind it in
        /// arrival order. When MaxWaitingReplies are already queued, the oldest is dropped before
        /// the new one is added, and EndAwaitingAI runs once for the dropped reply. With a limit of
        /// 3 and three queued, a fourth reply removes the first and the queue still holds 3.
        /// </summary>
        private void TakeReply(Companion c, AIResponse reply, string trigger)
        {
            if (c.pendingResponse == null)
            {
                c.pendingResponse = reply;
                c.pendingResponseTrigger = trigger;
                return;
            }
            if (c.waitingReplies.Count >= MaxWaitingReplies)
            {
                var stale = c.waitingReplies.Dequeue();
                Monitor.Log($"[通信] {c.NpcName}: {MaxWaitingReplies} replies already waiting; the oldest ({stale.Item2}) is dropped", LogLevel.Warn);
                EndAwaitingAI(c);
            }
            c.waitingReplies.Enqueue((reply, trigger));
        }

        /// <summary>
        /// Does nothing while a reply is still pending, so the consumer has to clear
        /// pendingResponse before calling this to get the next queued reply.
        /// </summary>
        private static void NextReply(Companion c)
        {
            if (c.pendingResponse != null || c.waitingReplies.Count == 0)
                return;
            var next = c.waitingReplies.Dequeue();
            c.pendingResponse = next.Item1;
            c.pendingResponseTrigger = next.Item2;
        }

        /// <summary>
        /// Null or paused companions are skipped quietly. The request itself runs through
        /// GameThread.Run, and exceptions there are logged with the event type.
        /// </summary>
        private void RequestFor(Companion c, string type, string giftItem = null, string customContent = null, object extraData = null)
        {
            if (c == null || c.isPaused)
                return;
            // A fake friend's companion never sends requests of its own.
            if (c.IsFake)
            {
                Monitor.Log($"[party] {c.NpcName} ({c.FriendName}'s) stays quiet on '{type}': a fake friend's companion only answers her friend", LogLevel.Trace);
                return;
            }
            GameThread.Run(delegate
            {
                try { RequestAIResponse(c, type, giftItem, customContent, extraData); }
                catch (Exception e) { Monitor.Log("[AI请求异常] " + type + ": " + e.Message, LogLevel.Error); }
            });
        }
        /// <summary>
        /// Public entry point that hands the event to World.Event instead of calling RequestFor
        /// directly.
        /// </summary>
        public void SafeRequestAI(string type, string giftItem = null, string customContent = null, object extraData = null) => World.Event(type, giftItem, customContent, extraData);

        /// <summary>
        /// Applies one reply to the world. It drops the reply silently at day change, during the
        /// shipping or save menu, from 2600 on, with no player location, at a festival, or while
        /// HostScreenBusy is true. Any exception is logged, and a partly applied reply stays partly
        /// applied.
        /// </summary>
        private void ProcessAIResponse(Companion c, AIResponse data)
        {
            try
            {
                if (Game1.newDay) return; 
                if (Game1.activeClickableMenu is ShippingMenu || Game1.activeClickableMenu is SaveGameMenu) return; 
                if (Game1.timeOfDay >= 2600) return; 
                
                Farmer farmer = c.Who;
                GameLocation playerLoc = farmer?.currentLocation;
                if (playerLoc == null) return;

                if (playerLoc.Name.StartsWith("Festival") || HostScreenBusy(c)) return;

                string name = c.NpcName;
                // If no NPC can be obtained, the reply is dropped after an error log, before any
                // text or action runs.
                NPC npc = EnsureNPCExists(c);

                if (npc == null)
                {
                    Monitor.Log("[严重错误] 无法复活 '" + name + "'，请检查 CP 包贴图路径是否为 Characters/" + name, LogLevel.Error);
                    return;
                }

                // replyContent keeps mood tokens and only trims them away from the ends, while
                // fullText removes them. For example "Hi $h there$51" gives fullText "Hi  there".
                // Text that is only tokens becomes null.
                string replyContent = string.IsNullOrEmpty(data.text) ? null : data.text.Trim();
                // 从原始回复中去除表情符号（如$51, $h等）
                string fullText = string.IsNullOrEmpty(data.text) ? null :
                    Regex.Replace(data.text, @"\$\d{1,2}|\$(?:neutral|h|s|u|l|a)", "", RegexOptions.IgnoreCase).Trim();

                // 如果去除表情后为空，直接设为 null
                if (string.IsNullOrWhiteSpace(fullText)) fullText = null;

                // A diagnostic reply goes only to the owner's screen as a note; its action is
                // ignored and no table line is recorded.
                if (data.diagnostic)
                {
                    // her companion couldn't answer: note goes to her owner only; the table hears nothing
                    if (fullText != null) AICompanionMod.Net.Screen.Note(c, fullText);
                    Monitor.Log($"[通信] RENVEDOR reported a problem for {c.NpcName}; shown to {Companions.OwnerNameOf(c.Owner)} only", LogLevel.Warn);
                    return;
                }

                Monitor.Log("[成功] " + name + " 说: " + (fullText ?? "(empty)"), LogLevel.Info);

                // Pulls her to the player's tile when she is in another location, unless an outing
                // or parking is meant to keep her away.
                if (!c.isOuting && !c.isParked && npc.currentLocation != playerLoc)
                {
                    Game1.warpCharacter(npc, playerLoc, farmer.Tile);
                }

                // A missing action counts as "face_player" for urgency, but the action block below
                // still checks the raw data.action and does nothing when it is empty.
                string action = (data.action?.ToLower().Trim() ?? "face_player");
                // Urgent actions are bubbles, fishing results, anything containing "work_" or
                // "trash", kisses and hugs; the flag is passed to Screen.Line with the text.
                bool isUrgent = action.Contains("bubble") || action == "fishing_wait" || action == "fishing_success" || action == "fishing_fail" || action.Contains("work_") || action.Contains("trash") || action == "rummage_trash" || action == "kiss" || action == "hug";

                // 只有当存在真正的文字回复时，才触发抬头显示和语音
                if (fullText != null)
                {
                    // Text and voice run only when cleaned text exists. A reply with no text but a
                    // moments notice still plays that notice, with no audio.
                    AICompanionMod.Net.Screen.Line(c, fullText, replyContent, isUrgent, data.TablePrivate);
                    AICompanionMod.Net.Screen.Voice(c, data.audioUrl, data.momentsNotice, data.diagnostic);
                    // speakingUntil is set from the cleaned text length through
                    // TableTalk.SayingTime.
                    c.speakingUntil = DateTime.Now + AICompanionMod.Net.TableTalk.SayingTime(fullText);

                    // Private lines are shown but not added to the table conversation.
                    if (!data.TablePrivate) AICompanionMod.Net.TableTalk.Said(c.Owner, c.DisplayName, fullText, data.TableChain);
                }
                else if (!string.IsNullOrEmpty(data.momentsNotice))
                {
                    AICompanionMod.Net.Screen.Voice(c, null, data.momentsNotice, data.diagnostic);
                }
                

                // 处理动作逻辑
                if (!string.IsNullOrEmpty(data.action))
                {
                    // Travel encounters: no physical actions while the errand path runs
                    if (c.errandTravelActive && IsPhysicalAction(action) && c.pendingResponseTrigger == "outing_encounter")
                    {
                        // During errand travel, a physical action from an outing encounter is
                        // turned into "face_player", so the checks below see the new value.
                        Monitor.Log($"[Errand] encounter action '{action}' ignored while traveling", LogLevel.Debug);
                        action = "face_player";
                    }
                    // Parked: an action that sends her off ends the parking
                    if (c.isParked && SendsHerOff(action))
                    {
                        // Parking ends before the action runs, and PushState sends the new flags
                        // out.
                        c.isParked = false;
                        Monitor.Log($"[Panel] {c.NpcName} sent off ({action}), no longer parked", LogLevel.Info);
                        PushState(c);
                    }
                    // During an outing, kiss and hug convert to a smile
                    if (c.isOuting)
                    {
                        // The swap happens before the branch chain, so during an outing a kiss or
                        // hug never reaches the kiss/hug branch and instead shows the "love" emote
                        // in the switch at the end.
                        if (action == "kiss" || action == "hug") action = "love";
                    }

                    // A physical action ends the outing first; the last argument is false only
                    // when the action is "follow".
                    if (c.isOuting && IsPhysicalAction(action))
                        EndOuting(c, true, false, action != "follow");

                    // Escort home is one explicit action; everything else resets any escort it left unfinished
                    if (action != "escort_home")
                    {
                        // Any action other than "escort_home" ends an active escort, or else
                        // cancels a pending escort confirmation.
                        if (c.isEscorting) EndEscort(c, npc);
                        else CancelEscortConfirm(c);
                    }

                    if (action == "follow")
                    {
                        // Following stops work and resets the work timer, then PushState sends the
                        // change out.
                        c.isFollowing = true; c.isWorking = false; c.workTimer = 0;
                        PushState(c);
                        AICompanionMod.Net.Screen.SayAbout(c, "chat.follow", new { name = c.DisplayName }, "LightYellow");
                    }
                    else if (action == "heal")
                    {
                        AICompanionMod.Net.Screen.Effect(c, "heal", null);
                        AICompanionMod.Net.Screen.Emote(name, 20);
                    }
                    else if (action == "water_crops")
                    {
                        // The crop check looks at the whole location with no distance limit,
                        // unlike isWatering in the request, so she may start watering crops far
                        // away; with none found she only emotes and says she is done.
                        bool hasCrops = false;
                        if (playerLoc.IsFarm || playerLoc.Name.Contains("Greenhouse"))
                        {
                            hasCrops = playerLoc.terrainFeatures.Values.Any(delegate (StardewValley.TerrainFeatures.TerrainFeature t)
                            {
                                StardewValley.TerrainFeatures.HoeDirt hd = t as StardewValley.TerrainFeatures.HoeDirt;
                                return hd != null && hd.state.Value == StardewValley.TerrainFeatures.HoeDirt.dry && hd.crop != null;
                            });
                        }
                        if (hasCrops)
                        {
                            c.isWorking = true; c.currentWorkType = "water"; c.toolDirCounter = 0;
                            // Work branches set isWorking, the work type and WORK_DELAY for the
                            // timer. Harvest and pet do not reset toolDirCounter, and harvest
                            // starts without checking for crops.
                            c.workTimer = WORK_DELAY;
                            AICompanionMod.Net.Screen.Say("chat.water-start", new { name = c.DisplayName }, "LightYellow");
                        }
                        else
                        {
                            AICompanionMod.Net.Screen.Emote(name, 20);
                            AICompanionMod.Net.Screen.Say("chat.water-done", new { name = c.DisplayName }, "Gray");
                        }
                    }
                    else if (action == "harvest_crops")
                    {
                        c.isWorking = true; c.currentWorkType = "harvest";
                        c.workTimer = WORK_DELAY;
                        AICompanionMod.Net.Screen.Say("chat.harvest-start", new { name = c.DisplayName }, "LightYellow");
                    }
                    else if (action == "feed_animals")
                    {
                        PerformFeeding(c, npc);
                    }
                    else if (action == "mine_rocks" || action == "mine_help")
                    {
                        c.isWorking = true; c.currentWorkType = "mine"; c.toolDirCounter = 0;
                        c.workTimer = WORK_DELAY;
                        AICompanionMod.Net.Screen.Say("chat.mine-start", new { name = c.DisplayName }, "LightYellow");
                    }
                    else if (action == "chop_trees")
                    {
                        c.isWorking = true; c.currentWorkType = "chop"; c.toolDirCounter = 0;
                        c.workTimer = WORK_DELAY;
                        AICompanionMod.Net.Screen.Say("chat.chop-start", new { name = c.DisplayName }, "LightYellow");
                    }
                    else if (action == "pet_animals")
                    {
                        c.isWorking = true; c.currentWorkType = "pet";
                        c.workTimer = WORK_DELAY;
                        AICompanionMod.Net.Screen.Say("chat.pet-start", new { name = c.DisplayName }, "LightYellow");
                    }
                    else if (action == "fish")
                    {
                        // A location with no water tiles starts a fishing trip for
                        // data.outingHours; otherwise she fishes where she stands.
                        if (playerLoc.waterTiles == null) // 不是水域场景 → 外出钓鱼
                        {
                            StartFishingTrip(c, npc, data.outingHours);
                        }
                        else // 水域场景 → 在原地钓鱼
                        {
                            c.isWorking = true; c.currentWorkType = "fish";
                            c.workTimer = WORK_DELAY;
                            AICompanionMod.Net.Screen.Say("chat.fish-start", new { name = c.DisplayName }, "LightYellow");
                        }
                    }
                    else if (action == "stop_follow" || action == "stay")
                    {
                        c.isFollowing = false; c.isWorking = false;
                        PushState(c);
                        AICompanionMod.Net.Screen.Say("chat.stop", new { name = c.DisplayName }, "LightYellow");
                    }
                    else if (action == "open_backpack")
                    {
                        // Picks the empty or non-empty line by what the bag holds for the player;
                        // the open effect runs in both cases.
                        Chest bag = GetCompanionBackpack(c.BagId);
                        if (!bag.GetItemsForPlayer().HasAny())
                        {
                            AICompanionMod.Net.Screen.SayTo(c, "chat.backpack-empty", new { name = c.DisplayName }, "LightYellow");
                        }
                        else AICompanionMod.Net.Screen.SayTo(c, "chat.backpack-show", new { name = c.DisplayName }, "LightYellow");
                        AICompanionMod.Net.Screen.Effect(c, "openBackpack", null);
                    }
                    else if (action == "return_gift")
                    {
                        AICompanionMod.Net.Screen.Effect(c, "returnGift", null);
                    }
                    else if (action.StartsWith("give_gift"))
                    {
                        // "give_gift:fish" picks a random fish; with no colon the keyword is
                        // "surprise", which falls to the fixed fallback unless some object name
                        // contains it. Only the part after the first colon is used.
                        string itemKeyword = "surprise";
                        if (action.Contains(":"))
                        {
                            string[] split = action.Split(':');
                            if (split.Length > 1) itemKeyword = split[1];
                        }
                        // FindItemByKeyword always returns a created item, so Mailbox.Put decides
                        // alone whether the gift is sent.
                        Item filteredItem = FindItemByKeyword(itemKeyword);
                        
                        // ★ 飞送信箱逻辑 ★
                        if (AICompanionMod.Net.Mailbox.Put(c, filteredItem))
                        {
                            // Effects and the gift line run only when the mailbox accepted the
                            // item; otherwise the gift is only logged.
                            AICompanionMod.Net.Screen.Effect(c, "sound", "reward");
                            AICompanionMod.Net.Screen.Emote(name, 20);
                            AICompanionMod.Net.Screen.SayAbout(c, "chat.give-gift", new { name = c.DisplayName, item = filteredItem.DisplayName }, "LightYellow");
                        }
                        else Monitor.Log($"[送礼] {c.NpcName} wanted to give {((filteredItem != null) ? filteredItem.DisplayName : null)}, but {Companions.OwnerNameOf(c.Owner)} has no screen to receive it", LogLevel.Debug);
                    }
                    else if (action == "escort_home")
                    {
                        // Escort home asks for confirmation first instead of leaving at once.
                        RequestEscortConfirm(c, npc);
                    }
                    else if (action.StartsWith("errand:buy:"))
                    {
                        // "errand:buy:<shop>:<item>:<quantity>"
                        string[] parts = action.Split(new[] { ':' }, 5);
                        // Because the action was lowercased, shop and item keys arrive in lower
                        // case. With a limit of 5, a quantity with extra colons stays in parts[4].
                        // A missing or unparsable quantity, or one below 1, becomes 1:
                        // "errand:buy:shop:egg:abc" buys one egg.
                        if (parts.Length >= 4)
                        {
                            string shopKey = parts[2].Trim();
                            string itemName = parts[3].Trim();
                            int quantity = 1;
                            if (parts.Length >= 5) int.TryParse(parts[4].Trim(), out quantity);
                            if (quantity < 1) quantity = 1;
                            StartErrand(c, new ErrandTask { shopKey = shopKey, itemNames = new[] { itemName }, quantities = new[] { quantity } });
                        }
                    }
                    else if (action.StartsWith("errand:gather:"))
                    {
                        // "errand:gather:<resource>" or "errand:gather:<resource>:<count>"
                        string[] parts = action.Split(new[] { ':' }, 4);
                        if (parts.Length >= 3)
                        {
                            // The key is matched against GatherCatalog in lower case; an unknown
                            // key starts nothing and logs nothing. A missing or unparsable count
                            // passes 0 as requestedQty.
                            string resKey = parts[2].Trim().ToLower();
                            int reqQty = 0;
                            if (parts.Length >= 4) int.TryParse(parts[3].Trim(), out reqQty);
                            if (GatherCatalog.TryGetValue(resKey, out GatherResource res))
                                StartGatherErrand(c, new GatherTask { resourceKey = resKey, requestedQty = reqQty, displayName = res.Display });
                        }
                    }
                    else if (action == "kiss" || action == "hug")
                    {
                        // Only reached outside outings, since kiss and hug were turned into "love"
                        // during one.
                        AICompanionMod.Net.Screen.Effect(c, action, null);
                    }
                    else if (action.StartsWith("go_out") || action.StartsWith("hang_out"))
                    {
                        // Both prefixes go to HandleOutingAction, which gets the whole action
                        // string and data.outingHours.
                        HandleOutingAction(c, npc, action, data.outingHours);
                    }
                    // 表情符号
                    switch (action)
                    {
                        // This switch runs after whichever branch above ran, so only the plain
                        // mood actions, including "love" from a converted kiss or hug, play an
                        // emote.
                        case "love":
                            AICompanionMod.Net.Screen.Emote(name, 20);
                            break;
                        case "happy":
                            AICompanionMod.Net.Screen.Emote(name, 32);
                            break;
                        case "sad":
                            AICompanionMod.Net.Screen.Emote(name, 28);
                            break;
                        case "angry":
                            AICompanionMod.Net.Screen.Emote(name, 12);
                            break;
                        case "question":
                            AICompanionMod.Net.Screen.Emote(name, 8);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Monitor.Log("[异常] 处理回复时出错: " + ex.Message, LogLevel.Error);
            }
        }
        /// <summary>
        /// Counts a gesture for the current screen and tells the companion about it at some counts
        /// only. Any kind other than "hug" counts as a kiss.
        /// </summary>
        public void ReportAffectionGesture(string kind)
        {
            ScreenState s = S;
            // The counter is incremented before it is tested, so the first gesture of the day
            // gives n = 1.
            int n = (kind == "hug") ? ++s.DailyHugCount : ++s.DailyKissCount;
            
            // Report the count occasionally (always on first, or every 10th time)
            bool shouldReport = (n == 1 || n % 10 == 0);
            // Reports at n = 1, 10, 20 and so on; the 11th hug sends nothing.
            if (!shouldReport) return;

            string type = (kind == "hug") ? "player_hug" : "player_kiss";
            string kindVerb = (kind == "hug") ? "hug" : "kiss";
            // The first report uses a separate wording; later ones add "th" to n, for example "the
            // 10th today".
            string content = (n == 1)
                ? $"She just gave you an in-game {kindVerb}. (This is an in-game gesture, a cute interaction within the game world.)"
                : $"She just gave you another in-game {kindVerb} — the {n}th today! (This is a game gesture, a cute interaction within the game world.)";
            SafeRequestAI(type, null, content);
        }
        
        
        // 逐句在头顶显示对话气泡
        private async void ShowBubblesSequentially(NPC npc, string fullText)
        {
            // The sentence marks are removed by the split, so the chunks carry no end punctuation.
            List<string> chunks = new List<string>();
            string[] splitByPunctuation = fullText.Split(new[] { '.', '!', '?', '。', '！', '？' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var s in splitByPunctuation)
            {
                var cleanS = s.Trim();
                // 防止单句超过 30 字符截断，自动拆分
                while (cleanS.Length > 30)
                {
                    // Long sentences are cut into 30-character pieces. A 70-character sentence
                    // gives 30 chars plus "...", then 30 chars that start with the added "..."
                    // plus "...", then "..." with the last 13 chars, 16 in all.
                    chunks.Add(cleanS.Substring(0, 30) + "...");
                    cleanS = "..." + cleanS.Substring(30);
                }
                if (!string.IsNullOrEmpty(cleanS))
                {
                    chunks.Add(cleanS);
                }
            }

            foreach (var chunk in chunks)
            {
                // Stops the sequence once the NPC is gone or is not in the local player's current
                // location.
                if (npc == null || npc.currentLocation != Game1.currentLocation)
                    break;

                // Each chunk stays at least 2.5 s, or 200 ms per character; a 16-character chunk
                // stays 3.2 s, and the next one waits an extra 200 ms.
                int duration = Math.Max(2500, chunk.Length * 200);
                npc.showTextAboveHead(chunk, null, 2, duration, 0);
                await Task.Delay(duration + 200);
            }
        }
        
        
        
        // ========================================================
        // 搜索物品字典
        // ========================================================
        private Item FindItemByKeyword(string keyword)
        {
            // Three keywords map to fixed items, and "breakfast" picks one of six IDs at random.
            // Every other keyword is matched against the object data.
            keyword = keyword.ToLower().Trim();
            
            if (keyword == "feather") return ItemRegistry.Create("(O)444", 1, 0, false);
            if (keyword == "meat") return ItemRegistry.Create("(O)227", 1, 0, false); 
            if (keyword == "breakfast") {
                string[] breakfastIds = { "211", "195", "210", "201", "395", "223" }; 
                string id = breakfastIds[Game1.random.Next(breakfastIds.Length)];
                return ItemRegistry.Create("(O)" + id, 1, 0, false);
            }

            // Objects priced under 15, and names equal to "Stone" or containing "Error" or "Weed",
            // are never picked. An item matches when its lowercased name contains the keyword, or
            // when it falls in the group named by gem, fish, fruit, food or flower.
            List<string> matchedItemIds = new List<string>();
            foreach (var kvp in Game1.objectData)
            {
                string id = kvp.Key;
                var data = kvp.Value;
                if (data.Price < 15 || data.Name == "Stone" || data.Name.Contains("Error") || data.Name.Contains("Weed")) continue;

                string itemName = data.Name.ToLower();
                string itemType = (data.Type ?? "").ToLower();
                int catId = data.Category;

                bool isMatch = false;
                // The name test is a substring test, so "fish" also matches every object whose
                // name contains "fish".
                if (itemName.Contains(keyword)) isMatch = true;
                if (keyword == "gem" && (catId == -2 || catId == -12 || itemType.Contains("mineral"))) isMatch = true;
                if (keyword == "fish" && (catId == -4 || itemType.Contains("fish"))) isMatch = true;
                if (keyword == "fruit" && catId == -79) isMatch = true;
                if (keyword == "food" && (catId == -7 || itemType.Contains("cooking"))) isMatch = true;
                if (keyword == "flower" && catId == StardewValley.Object.flowersCategory) isMatch = true;

                if (isMatch) matchedItemIds.Add(id);
            }

            // One match is picked at random, each with equal chance.
            if (matchedItemIds.Count > 0)
            {
                string chosenId = matchedItemIds[Game1.random.Next(matchedItemIds.Count)];
                return ItemRegistry.Create("(O)" + chosenId, 1, 0, false);
            }

            // With no match at all, a single fixed item is returned, never null.
            return ItemRegistry.Create("(O)421", 1, 0, false); 
        }
        
        /// <summary>
        /// Shares the HttpClient held by BrainClient.
        /// </summary>
        private static HttpClient client => BrainClient.Http;


        /// <summary>
        /// Per-screen state, used here for the daily hug and kiss counters.
        /// </summary>
        internal ScreenState S => screenState.Value;

        /// <summary>
        /// The name the server sent wins; otherwise it is the configured NPC's display name, or the
        /// raw configured name if no such character is found.
        /// </summary>
        private string TargetDisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_serverDisplayName))
                    return _serverDisplayName;   // ★ 优先使用服务器说的名字
                NPC npc = Game1.getCharacterFromName(Config.TargetNPCName);
                return (npc?.displayName ?? Config.TargetNPCName);
            }
        }
    }
}
