/*
 * Per-screen side of a companion, built in three parts. It tallies a farmer's items into keyword
 * categories, and it tracks that farmer's romance statuses so changes are queued and sent to the
 * server one at a time when the screen is free. It also draws incoming server messages here:
 * lines, localised notices, emotes, thinking markers, HUD item notices, voice, effects and state.
 * ScreenTick drives per-tick timers, thinking emotes, escort helpers and emergency care, all
 * sharing the ScreenState yielded by S, whose mirror holds the latest StateMsg. Speech-to-text
 * runs background HTTP loops and hands chat-box edits back to this screen through GameThread.Run.
 */
using HarmonyLib;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Audio;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using xTile.Dimensions;
using Rectangle = xTile.Dimensions.Rectangle;
using TextureRectangle = Microsoft.Xna.Framework.Rectangle;
using AICompanionMod.Net;

namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        /// <summary>
        /// Returns an anonymous object holding the farmer's gold and five category dictionaries,
        /// each mapping an item name to its summed stack. Sources are the backpack, every chest
        /// among the farm's objects, and the home's fridge plus chests among its objects. Items
        /// that match no keyword rule and are not valuable are left out entirely.
        /// </summary>
        private object GetFullResourceSummary(Companion c)
        {
            // A companion without a farmer of its own is summarised against the local player
            // instead.
            Farmer targetFarmer = c.Who ?? Game1.player;

            // All five category keys are always present in the result, even when a category stays
            // empty.
            var resources = new Dictionary<string, Dictionary<string, int>>()
            {
                { "Construction", new Dictionary<string, int>() },
                { "Mining", new Dictionary<string, int>() },
                { "Farming", new Dictionary<string, int>() },
                { "MonsterLoot", new Dictionary<string, int>() },
                { "Valuables", new Dictionary<string, int>() }
            };

            // 辅助方法：根据名称分类
            void TallyItem(Item item)
            {
                // Empty inventory and chest slots are null and are skipped here.
                if (item == null) return;
                string name = item.Name;
                int stack = item.Stack;
                // The base sale price is only consulted for the Valuables rule below.
                int val = item.salePrice(false);

                // Rules are tried in order and the first match wins, with case-sensitive substring
                // tests. "Iron Bar" lands in Mining because it contains "Bar", even if it sells
                // for over 500. "Hardwood" does not contain "Wood" and so skips Construction.
                if (name.Contains("Wood") || name.Contains("Stone") || name.Contains("Fiber") || name.Contains("Clay") || name.Contains("Coal") || name.Contains("Battery"))
                    AddToDict(resources["Construction"], name, stack);
                else if (name.Contains("Ore") || name.Contains("Bar") || name.Contains("Quartz"))
                    AddToDict(resources["Mining"], name, stack);
                else if (name.Contains("Hay") || name.Contains("Sap") || name.Contains("Fertilizer") || name.Contains("Seed"))
                    AddToDict(resources["Farming"], name, stack);
                else if (name.Contains("Essence") || name.Contains("Slime") || name.Contains("Wing") || name.Contains("Bone"))
                    AddToDict(resources["MonsterLoot"], name, stack);
                else if (val > 500 || name.Contains("Diamond") || name.Contains("Prismatic") || name.Contains("Pearl"))
                    AddToDict(resources["Valuables"], name, stack);
            }

            // 1. 扫描玩家背包
            foreach (var item in targetFarmer.Items) TallyItem(item);

            // 2. 扫描农场大箱子
            foreach (var kvp in Game1.getFarm().objects.Pairs)
                if (kvp.Value is Chest chest)
                    foreach (var item in chest.Items)
                        TallyItem(item);

            // 3. 扫描房屋冰箱和柜子
            FarmHouse home = Utility.getHomeOfFarmer(targetFarmer);
            // Without a home only the backpack and farm chests are counted.
            if (home != null)
            {
                // Fridge contents count toward the same totals as chests, so a name found in both
                // places is summed.
                foreach (var item in home.fridge.Value.Items) TallyItem(item);
                // Chests placed inside the house are scanned in addition to the farm's own chests.
                foreach (var kvp in home.objects.Pairs)
                    if (kvp.Value is Chest chest)
                        foreach (var item in chest.Items)
                            TallyItem(item);
            }

            // Gold is the farmer's money at the moment of the call; the category totals are not
            // converted to money.
            return new {
                gold = targetFarmer.Money,
                resources = resources
            };
        }

        /// <summary>
        /// Accumulates rather than overwrites. Stone stacks of 999, 999 and 50 found in three
        /// containers end as a single "Stone" entry of 2048.
        /// </summary>
        private void AddToDict(Dictionary<string, int> dict, string key, int value)
        {
            if (dict.ContainsKey(key)) dict[key] += value;
            else dict[key] = value;
        }

        // ---------- romance lifecycle signals (server → mod) ----------
        private static bool IsRomanceTrigger(string type)
        {
            // These four types are exactly the ones ScanRomanceChanges enqueues.
            return type == "npc_dating_start" || type == "npc_engaged"
                || type == "npc_married"     || type == "npc_divorced";
        }

        private static bool IsCompanionName(string name)
        {
            // Used to keep companion NPCs out of the romance scans and the romance context.
            return Companions.ByNpc(name) != null;
        }

        /// <summary>
        /// Falls back to the internal name when no character by that name can be found.
        /// </summary>
        private static string DisplayNameOf(string internalName)
        {
            NPC have = Game1.getCharacterFromName(internalName);
            return have?.displayName ?? internalName;
        }

        /// <summary>
        /// Returns null for a null friendship and for any status other than the four romantic ones.
        /// Roommate marriages get their own key, separate from Married.
        /// </summary>
        private static string StatusKeyOf(Friendship f)
        {
            if (f == null) return null;
            switch (f.Status)
            {
                case FriendshipStatus.Dating:   return "Dating";
                case FriendshipStatus.Engaged:  return "Engaged";
                case FriendshipStatus.Married:  return f.RoommateMarriage ? "Roommate" : "Married";
                case FriendshipStatus.Divorced: return "Divorced";
                default:                        return null;
            }
        }

        // Packs the pair's romantic state for the trigger's context field.
        private object BuildRomanceContext(Companion c)
        {
            // Any exception is logged and turned into null, so callers see the same null for a
            // failure as for having nothing to report.
            try
            {
                Farmer farmer = c.Who;
                if (!Context.IsWorldReady || farmer == null) return null;

                string statusKey = "single";
                string otherName = null;
                int? countdown   = null;
                int? daysMarried = null;
                var dating       = new List<string>();
                var divorced     = new List<string>();

                // Engaged or married entries overwrite statusKey and otherName, so if several
                // exist the last one enumerated wins.
                foreach (var kvp in farmer.friendshipData.Pairs)
                {
                    string npcName = kvp.Key;
                    Friendship f = kvp.Value;
                    if (f == null || IsCompanionName(npcName)) continue;   // skip the other companion
                    string key = StatusKeyOf(f);
                    if (key == null) continue;
                    switch (key)
                    {
                        case "Dating":   dating.Add(DisplayNameOf(npcName)); break;
                        case "Divorced": divorced.Add(DisplayNameOf(npcName)); break;
                        case "Engaged":
                            statusKey = "engaged";
                            otherName = DisplayNameOf(npcName);
                            // A failing property read leaves countdown null instead of dropping
                            // the whole snapshot.
                            try { countdown = f.CountdownToWedding; } catch { }
                            break;
                        default: // Married / Roommate
                            statusKey = (key == "Roommate") ? "roommate" : "married";
                            otherName = DisplayNameOf(npcName);
                            // Days married come from the farmer, not the spouse's entry, and stay
                            // null if the call throws.
                            try { daysMarried = farmer.GetDaysMarried(); } catch { }
                            break;
                    }
                }

                // "dating" is reported only when no engagement or marriage was found; dating names
                // are still listed alongside those states.
                if (statusKey == "single" && dating.Count > 0) statusKey = "dating";

                var children = new List<string>();
                try
                {
                    // Children are collected on a best-effort basis, and an exception here leaves
                    // the list as filled so far.
                    foreach (Child child in farmer.getChildren())
                        if (child != null) children.Add(child.displayName);
                }
                catch { }

                bool divorceTonight = false;
                try { divorceTonight = farmer.divorceTonight.Value; } catch { }

                // A plain single farmer with no dating, divorce or children yields null. Any
                // engaged, married or roommate status always produces an object.
                if (statusKey == "single" && dating.Count == 0 && divorced.Count == 0 && children.Count == 0)
                    return null;

                // Lists become arrays, and nullable ints remain null when unknown.
                return new
                {
                    status         = statusKey,
                    other          = otherName,
                    countdown      = countdown,
                    daysMarried    = daysMarried,
                    dating         = dating.ToArray(),
                    divorced       = divorced.ToArray(),
                    children       = children.ToArray(),
                    pendingDivorce = divorceTonight
                };
            }
            catch (Exception ex)
            {
                Monitor.Log($"[Romance] snapshot failed: {ex.Message}", LogLevel.Warn);
                return null;
            }
        }

        // Polling diff of the companion's farmer's relationships.
        private void ScanRomanceChanges(Companion c, bool firstScan = false)
        {
            // Diffs each NPC's status against c._romanceStatusCache and queues one event per real
            // transition. For example, a first scan records "Dating" without an event; a later
            // scan seeing "Engaged" stores it and enqueues npc_engaged with the NPC's display
            // name.
            try
            {
                Farmer farmer = c.Who;
                if (!Context.IsWorldReady || farmer == null) return;

                foreach (var kvp in farmer.friendshipData.Pairs)
                {
                    string npcName = kvp.Key;
                    Friendship f = kvp.Value;
                    if (f == null || IsCompanionName(npcName)) continue;
                    string key = StatusKeyOf(f);
                    // Losing romantic status clears the cache entry, so dating the same NPC again
                    // later counts as a new change.
                    if (key == null) { c._romanceStatusCache.Remove(npcName); continue; }
                    c._romanceStatusCache.TryGetValue(npcName, out string previous);
                    // Unchanged statuses produce nothing, so repeated polling is quiet.
                    if (previous == key) continue;
                    c._romanceStatusCache[npcName] = key;
                    if (firstScan || !c._romanceBaselineReady) continue;   // first sight of this pair is not an event
                    string type = null;
                    // Married and Roommate share one trigger type; the distinction survives only
                    // in the cache key.
                    if (key == "Dating") type = "npc_dating_start";
                    else if (key == "Engaged") type = "npc_engaged";
                    else if (key == "Married" || key == "Roommate") type = "npc_married";
                    else if (key == "Divorced") type = "npc_divorced";
                    if (type != null)
                        c._pendingRomanceEvents.Enqueue(new KeyValuePair<string, string>(type, DisplayNameOf(npcName)));
                }

                // Set only after a loop pass that did not throw. If the loop fails, the next scan
                // still only records statuses silently.
                c._romanceBaselineReady = true;
            }
            catch (Exception ex)
            {
                Monitor.Log($"[Romance] scan failed: {ex.Message}", LogLevel.Warn);
            }
        }

        /// <summary>
        /// Sends at most one queued event per call. When any gate below fails the event stays
        /// queued for a later call.
        /// </summary>
        private void DispatchPendingRomanceEvents(Companion c)
        {
            if (c._pendingRomanceEvents.Count == 0) return;
            // Only the owning player's screen waits for free control; other screens skip this
            // check.
            if (Side.IsOwner(c.Owner) && !Context.IsPlayerFree) return;   // a menu or prompt owns the screen
            if (HostScreenBusy(c)) return;
            // Festival locations are recognised by the name prefix "Festival".
            if (c.Who?.currentLocation?.Name.StartsWith("Festival") ?? false) return;
            if (c.pendingResponse != null || c.awaitingAICount > 0) return;   // one request in flight at a time

            // Events leave the queue in the order the scans found them.
            var ev = c._pendingRomanceEvents.Dequeue();
            RequestFor(c, ev.Key, null, null, ev.Value);
        }

        // ----- my companion on the picture this instance draws (see ScreenState) -----

        internal bool PanelPaused => S.mirror?.paused ?? false;
        /// <summary>
        /// Panel flags read from the mirrored state and default to false before any state has
        /// arrived.
        /// </summary>
        internal bool PanelParked => S.mirror?.parked ?? false;
        internal bool PanelCheat  => S.mirror?.cheat ?? false;
        /// <summary>
        /// Name falls back from the mirrored state to Party.Mine's name, then to TargetDisplayName.
        /// </summary>
        private string MyCompanionName => S.mirror?.name ?? Party.Mine?.name ?? TargetDisplayName;

        /// <summary>
        /// Finds the mirrored companion NPC only in the location this screen is viewing. Returns
        /// null when no state has arrived or the NPC is elsewhere.
        /// </summary>
        private NPC MyNpcHere()
        {
            string npc = S.mirror?.npc;
            if (string.IsNullOrEmpty(npc) || Game1.currentLocation == null) return null;
            return Game1.currentLocation.characters.FirstOrDefault(n => n.Name == npc);
        }

        // An NPC by name: in this location first, else wherever it stands.
        private static NPC FindHere(string npcName)
        {
            if (string.IsNullOrEmpty(npcName)) return null;
            // Looks in the viewed location first, then falls back to a world-wide lookup by name.
            return Game1.currentLocation?.characters.FirstOrDefault(n => n.Name == npcName)
                ?? Game1.getCharacterFromName(npcName);
        }

        /// <summary>
        /// Runs once per update tick for this screen.
        /// </summary>
        private void ScreenTick(UpdateTickedEventArgs e)
        {
            ScreenState s = S;
            // Gift flags work as countdowns in ticks: ReturnHeldGift sets 30, and the flag clears
            // once the counter reaches zero.
            if (s.isProcessingGiftReturn)
                if (--s.giftReturnIgnoreTimer <= 0) s.isProcessingGiftReturn = false;
            if (s.isGiftingProcessing)
                if (--s.giftIgnoreTimer <= 0) s.isGiftingProcessing = false;

            // Thinking markers are serviced every 10 ticks, not every tick.
            if (s.thinking.Count > 0 && e.IsMultipleOf(10))
            {
                // Iterates a copy because expired entries are removed from the dictionary inside
                // the loop.
                foreach (var pair in s.thinking.ToList())
                {
                    // A marker older than AWAITING_AI_TIMEOUT_SEC is dropped even if no "off"
                    // message ever arrived.
                    if ((DateTime.Now - pair.Value).TotalSeconds > AWAITING_AI_TIMEOUT_SEC) { s.thinking.Remove(pair.Key); continue; }
                    NPC npc = Game1.currentLocation?.characters.FirstOrDefault(n => n.Name == pair.Key);
                    // Re-emotes only when the NPC is not already emoting, so emote 40 repeats for
                    // as long as the marker lives and the NPC is in view.
                    if (npc != null && !npc.isEmoting) npc.doEmote(40, true);
                }
            }
            // Escort steps run before sleeper mirroring and emergency care on every tick.
            TickEscortConfirm();
            UpdateEscortLight();

            MirrorSleepers();
            TickEmergencyCare();
        }

        // Emergency care for the player when health or stamina runs low.
        private void TickEmergencyCare()
        {
            // The recall cooldown keeps counting down even while the heal cooldown is active and
            // returns early.
            ScreenState s = S;
            if (s.recallCooldownTimer > 0) s.recallCooldownTimer--;
            if (s.healCooldownTimer > 0) { s.healCooldownTimer--; return; }
            // No care is given before companion state exists, or during events and festivals.
            if (s.mirror == null || Game1.eventUp || Game1.CurrentEvent != null || Game1.isFestival()) return;

            Farmer player = Game1.player;
            float healthRatio = (float)player.health / player.maxHealth;
            // A dead player (health 0) is excluded. With maxHealth 100, health 39 gives 0.39 and
            // is critical, while health 40 is not.
            bool criticalHealth = player.health > 0 && healthRatio < 0.4f;
            // Low stamina means under 25 points or the exhausted flag, whatever the maximum is.
            bool lowStamina = player.stamina < 25f || player.exhausted.Value;
            if (!criticalHealth && !lowStamina) return;

            NPC companionNPC = MyNpcHere();
            // With the companion absent, only critical health or exhaustion asks the server for a
            // recall; low stamina alone does not.
            if (companionNPC == null)
            {
                // recall throttled by its own cooldown, not the care one
                if ((criticalHealth || player.exhausted.Value) && s.recallCooldownTimer <= 0)
                {
                    // 300 ticks must pass before another recall request, and the heal cooldown is
                    // left untouched.
                    s.recallCooldownTimer = 300;
                    World.Panel("recall");
                }
                return;
            }

            // Health takes precedence, and stamina is not restored in the same pass.
            if (criticalHealth)
            {
                Monitor.Log("[急救] 玩家血量危急! 已紧急治疗!", LogLevel.Alert);
                // Heals half of max health but at least 50. With max 150 and health 50, heal is 75
                // and health becomes 125; with max 80, the 50 is capped at 80.
                int heal = Math.Max(50, player.maxHealth / 2);
                player.health = Math.Min(player.maxHealth, player.health + heal);
                Game1.playSound("healSound");
                companionNPC.doEmote(20, true);
                player.startGlowing(Color.Red, false, 0.05f);
                SafeRequestAI("did_emergency_heal");
            }
            else
            {
                Monitor.Log("[急救] 监测到玩家快累死了! 已紧急投喂!", LogLevel.Alert);
                // Restores half of max stamina but at least 120. MaxStamina 270 gives 135, capped
                // at the maximum.
                float restore = Math.Max(120, player.MaxStamina / 2);
                player.stamina = Math.Min(player.MaxStamina, player.stamina + restore);
                if (player.exhausted.Value) player.exhausted.Value = false;
                Game1.playSound("gulp");
                companionNPC.doEmote(32, true);
                player.startGlowing(Color.Yellow, false, 0.05f);
                SafeRequestAI("did_emergency_stamina");
            }
            // Either branch starts the shared cooldown, which blocks both kinds of care until it
            // runs out.
            s.healCooldownTimer = HEAL_COOLDOWN_MAX;
        }

        // ----- server → this screen -----

        internal void OnLine(LineMsg m)
        {
            // Blank lines and lines arriving before the world is ready are dropped.
            if (m == null || !Context.IsWorldReady || string.IsNullOrWhiteSpace(m.text)) return;
            // Runs of two or more whitespace characters shrink to one space for the chat box only.
            // Bubbles and dialogue use the raw text.
            string display = System.Text.RegularExpressions.Regex.Replace(m.text, @"\s{2,}", " ");
            // Notes appear only in the chat box, in gray, with no bubble or dialogue.
            if (m.note)
            {
                Game1.chatBox?.addMessage($"{m.name}: {display}", Color.Gray);
                return;
            }
            Game1.chatBox?.addMessage($"{m.name}: {display}", Color.LightPink);

            NPC npc = FindHere(m.npc);
            if (npc == null) return;   // not in this location; the chat box still has it

            bool toMe = Side.IsOwner(m.owner);
            // A dialogue box opens only for the owner's own companion with no menu open and no
            // bubble flag. Every other case shows bubbles.
            if (m.bubble || !toMe || Game1.activeClickableMenu != null)
            {
                ShowBubblesSequentially(npc, m.text);
                return;
            }
            // Clearing first makes the new line the one drawn, not whatever dialogue was queued
            // before it.
            npc.CurrentDialogue.Clear();
            // A separate dialogue string is used when provided; otherwise the plain text is
            // reused.
            npc.CurrentDialogue.Push(new Dialogue(npc, null, string.IsNullOrEmpty(m.dialogue) ? m.text : m.dialogue));
            Game1.drawDialogue(npc);
        }

        internal void OnSay(SayMsg m)
        {
            if (m == null || !Context.IsWorldReady || string.IsNullOrEmpty(m.key)) return;
            // Chat boxes are per player, so the server cannot localise for every client.
            Game1.chatBox?.addMessage(I18n.Get(m.key, m.args), ColorNamed(m.color));
        }

        /// <summary>
        /// The emote is shown wherever FindHere locates the NPC, and a missing NPC is ignored.
        /// </summary>
        internal void OnEmote(EmoteMsg m)
        {
            if (m == null || !Context.IsWorldReady) return;
            NPC npc = FindHere(m.npc);
            npc?.doEmote(m.emote, true);
        }

        /// <summary>
        /// Does not wait for world readiness. The timestamp stored here is what ScreenTick ages
        /// out.
        /// </summary>
        internal void OnThinking(ThinkingMsg m)
        {
            if (m == null || string.IsNullOrEmpty(m.npc)) return;
            if (m.on) S.thinking[m.npc] = DateTime.Now;
            else S.thinking.Remove(m.npc);
        }

        /// <summary>
        /// Item notices are built locally so item names and icons use this client's data.
        /// </summary>
        internal void OnHud(HudMsg m)
        {
            if (m == null || !Context.IsWorldReady) return;
            Item held = null;
            // An item id unknown on this client is logged at Trace, and the message falls back to
            // the server's item name.
            try { if (!string.IsNullOrEmpty(m.itemId)) held = ItemRegistry.Create(m.itemId, 1); }
            catch (Exception ex) { Monitor.Log($"[screen] HUD item '{m.itemId}' unknown here: {ex.Message}", LogLevel.Trace); }
            string what = held?.DisplayName ?? m.itemName;
            // Counts above one use the plural key and show the number; a single item passes -1 so
            // no number is shown.
            string message = m.count > 1
                ? I18n.Get("hud.got-items", new { name = m.name, item = what, count = m.count })
                : I18n.Get("hud.got-item", new { name = m.name, item = what });
            Game1.addHUDMessage(new HUDMessage(message, 1) { messageSubject = held, number = m.count > 1 ? m.count : -1 });
        }

        /// <summary>
        /// A moments notice and audio may both arrive in one message and are handled independently.
        /// </summary>
        internal void OnVoice(VoiceMsg m)
        {
            if (m == null || !Context.IsWorldReady) return;
            if (!string.IsNullOrEmpty(m.momentsNotice))
            {
                // Only "posted" and "drafted" map to chat keys; any other value is logged as a
                // warning.
                string key = m.momentsNotice == "posted" ? "chat.moments-posted"
                           : m.momentsNotice == "drafted" ? "chat.moments-drafted" : null;
                if (key != null) Game1.chatBox?.addMessage(I18n.Get(key, new { name = m.name ?? MyCompanionName }), Color.LightYellow);
                else Monitor.Log($"[moments] unknown notice '{m.momentsNotice}'", LogLevel.Warn);
            }
            // Audio playback is not awaited; a failure is only logged from the continuation.
            if (!string.IsNullOrEmpty(m.audioUrl))
                DownloadAndPlayAudio(m.audioUrl).ContinueWith(t =>
                {
                    if (t.IsFaulted) Monitor.Log($"[TTS] Audio failed: {t.Exception?.InnerException?.Message}", LogLevel.Error);
                });
        }

        /// <summary>
        /// Each effect kind maps to one local action; unknown kinds are logged and otherwise
        /// ignored.
        /// </summary>
        internal void OnEffect(EffectMsg m)
        {
            if (m == null || !Context.IsWorldReady) return;
            switch (m.kind)
            {
                case "heal":
                    // A flat 200 health, capped at the maximum, unlike the proportional emergency
                    // heal.
                    Game1.player.health = Math.Min(Game1.player.maxHealth, Game1.player.health + 200);
                    Game1.playSound("healSound");
                    break;
                case "sound":
                    // The argument is passed as a cue name unchanged.
                    if (!string.IsNullOrEmpty(m.arg)) Game1.playSound(m.arg);
                    break;
                case "openBackpack":
                    OpenBackpackFromPanel();
                    break;
                case "returnGift":
                    ReturnHeldGift();
                    break;
                case "kiss":
                case "hug":
                    CompanionGesture(m.kind);
                    break;
                case "escortAsk":
                    QueueEscortConfirm();
                    break;
                case "escortCancel":
                    DropEscortConfirm(false);
                    break;
                case "escortWarp":
                    EscortWarpHome();
                    break;
                case "escortLight":
                    AttachEscortLight();
                    break;
                case "escortLightOff":
                    RemoveEscortLight();
                    break;
                default:
                    Monitor.Log($"[screen] unknown effect '{m.kind}'", LogLevel.Warn);
                    break;
            }
        }

        // Close enough → animation. Too far → a heart emote.
        private void CompanionGesture(string kind)
        {
            // Missing NPC, or more than 4 tiles apart, falls back to emote 20 when the NPC exists.
            NPC npc = MyNpcHere();
            Farmer player = Game1.player;
            if (npc == null || Vector2.Distance(npc.Tile, player.Tile) > 4f)
            {
                npc?.doEmote(20, true);
                return;
            }
            npc.faceGeneralDirection(player.getStandingPosition());
            player.faceGeneralDirection(npc.getStandingPosition());
            if (npc.FacingDirection == 0 || npc.FacingDirection == 2)
                npc.FacingDirection = npc.Position.X < player.Position.X ? 1 : 3;   // side view, not the back

            // Returns false when the gesture cannot be played, which triggers the emote fallback
            // below.
            bool played = kind == "hug"
                ? KissModCompat.TryCompanionHug(player, npc)
                : KissModCompat.TryCompanionKiss(player, npc);
            if (!played) npc.doEmote(20, true);     // Kiss Mod not installed, or its content not there
        }

        // Fresh state of my companion from the server.
        internal void OnState(StateMsg m)
        {
            // The mirror is replaced wholesale on every message, including when the NPC is
            // unchanged.
            if (m == null) return;
            string was = S.mirror?.npc;
            S.mirror = m;
            // Logging and romance setup happen only when the companion NPC changes to a non-empty
            // name.
            if (m.npc != was && !string.IsNullOrEmpty(m.npc))
            {
                Monitor.Log($"[screen] my companion here is {m.npc} ({m.name}), backpack {m.bag}", LogLevel.Debug);
                KissModCompat.EnsureRomanceState(m.npc);   // see KissModCompat.cs
            }
        }

        // Gives the last received gift back to the player.
        private void ReturnHeldGift()
        {
            // No gift held means nothing happens and no timer starts.
            ScreenState s = S;
            if (s.lastReceivedGift == null) return;
            // Starts the 30-tick ignore window that ScreenTick counts down.
            s.isProcessingGiftReturn = true;
            s.giftReturnIgnoreTimer = 30;
            try
            {
                int had = s.lastReceivedGift.Stack;
                string things = had > 1 ? $"{s.lastReceivedGift.DisplayName} x{had}" : s.lastReceivedGift.DisplayName;
                // A full inventory drops the gift as debris at the player's position instead.
                if (Game1.player.couldInventoryAcceptThisItem(s.lastReceivedGift))
                {
                    Game1.player.addItemByMenuIfNecessary(s.lastReceivedGift);
                    Game1.playSound("coin");
                    Game1.chatBox.addMessage(I18n.Get("chat.return-gift", new { name = MyCompanionName, item = things }), Color.LightYellow);
                }
                else
                {
                    Game1.chatBox.addMessage(I18n.Get("chat.return-gift-full", new { name = MyCompanionName }), Color.LightYellow);
                    Game1.createItemDebris(s.lastReceivedGift, Game1.player.Position, -1);
                }
                // Cleared only after a successful hand-back or drop; if an exception is thrown
                // first, the gift stays held.
                s.lastReceivedGift = null;
            }
            catch (Exception ex) { Monitor.Log($"还礼出错: {ex}", LogLevel.Error); }
        }

        // Panel buttons send a request to the server.
        internal void PanelRequest(string op) => World.Panel(op);

        /// <summary>
        /// Any unlisted or null name renders as white.
        /// </summary>
        private static Color ColorNamed(string name) => name switch
        {
            "LightYellow" => Color.LightYellow,
            "LightPink"   => Color.LightPink,
            "LightGreen"  => Color.LightGreen,
            "Gray"        => Color.Gray,
            "Yellow"      => Color.Yellow,
            "Gold"        => Color.Gold,
            "Pink"        => Color.Pink,
            "Red"         => Color.Red,
            "Orange"      => Color.Orange,
            _             => Color.White,
        };
        // ---------- 屏幕侧：常驻 STT 轮询 ----------
        // 后台线程持续轮询 /api/stt-text，任何新的 session 文字都注入 LLM。
        public void StartSttPolling()
        {
            // Later calls do nothing, so only one poller ever runs per mod instance.
            if (sttPollingStarted) return;
            sttPollingStarted = true;
            // The poll address is derived by stripping "/api/chat" from the configured URL and
            // appending "/api/stt-text".
            string baseUrl = Config.ApiUrl.Replace("/api/chat", "");
            string pollUrl = baseUrl + "/api/stt-text";
            Monitor.Log($"[STT] 启动常驻轮询: {pollUrl}", LogLevel.Info);

            // The poller runs on the thread pool and the task is not awaited.
            Task.Run(async () =>
            {
                await new SttPoller { owner = this, pollUrl = pollUrl }.PollAsync();
            });
        }

        // 删除最后 N 条聊天框消息（用于清除临时识别结果）
        private void RemoveLastChatMessages(int count)
        {
            // Reaches ChatBox's non-public "messages" list through reflection. Nothing is removed
            // when count is zero or negative, or when there is no chat box.
            if (count <= 0 || Game1.chatBox == null) return;

            try
            {
                var chatBoxType = Game1.chatBox.GetType();
                var messagesField = chatBoxType.GetField("messages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (messagesField == null)
                {
                    Monitor.Log("[STT] Could not find 'messages' field in ChatBox via reflection.", LogLevel.Warn);
                    return;
                }

                if (messagesField.GetValue(Game1.chatBox) is System.Collections.IList messages && messages.Count > 0)
                {
                    // Removes from the end and clamps to the list size, so asking for 3 with 2
                    // messages removes 2.
                    int toRemove = Math.Min(count, messages.Count);
                    for (int i = 0; i < toRemove; i++)
                    {
                        messages.RemoveAt(messages.Count - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitor.Log($"[STT] Failed to remove chat messages: {ex.Message}", LogLevel.Warn);
            }
        }

        // TAB 键切换监听状态（同时通知浏览器按钮高亮）
        private void ToggleSTTListening()
        {
            // Flips the shared flag that the interim loop below reads on each pass.
            isSttListening = !isSttListening;

            if (isSttListening)
            {
                // This banner line is later counted in the cleanup when listening stops.
                Game1.chatBox.addMessage("[MIC] Listening...", Color.LightGreen);
                lastInterimText = "";
                sttInterimMessageCount = 0;
                Monitor.Log("[STT] 开始监听 (通知浏览器)", LogLevel.Info);
            }
            else
            {
                Monitor.Log("[STT] 停止监听 (通知浏览器)", LogLevel.Info);
            }

            // 发 HTTP 请求通知浏览器开关
            int screen = Side.Screen;
            _ = Task.Run(async () =>
            {
                try
                {
                    string baseUrl = Config.ApiUrl.Replace("/api/chat", "");
                    string toggleUrl = baseUrl + "/api/stt-toggle";
                    // Sends a body such as {"listening": true}, with the boolean in lower case.
                    string toggleJson = $"{{\"listening\": {isSttListening.ToString().ToLower()}}}";
                    var toggleContent = new StringContent(toggleJson, Encoding.UTF8, "application/json");
                    await client.PostAsync(toggleUrl, toggleContent);

                    if (isSttListening)
                    {
                        // 开始监听: 持续轮询 interim 结果并显示在聊天框
                        string interimUrl = baseUrl + "/api/stt-interim";
                        // Polls every 500 ms until a later toggle clears the flag; errors in a
                        // single poll are swallowed and polling continues.
                        while (isSttListening)
                        {
                            await Task.Delay(500);
                            if (!isSttListening) break;
                            try
                            {
                                var resp = await client.GetAsync(interimUrl);
                                if (resp.IsSuccessStatusCode)
                                {
                                    var iJson = await resp.Content.ReadAsStringAsync();
                                    var interim = Newtonsoft.Json.JsonConvert.DeserializeObject<SttInterimResult>(iJson);
                                    // Only new, non-empty interim text triggers a chat update.
                                    if (interim != null && !string.IsNullOrEmpty(interim.text) && interim.text != lastInterimText)
                                    {
                                        lastInterimText = interim.text;
                                        // 删除旧的 interim 行(如果有)，添加新的 (在游戏线程上改聊天框)
                                        GameThread.Run(screen, () =>
                                        {
                                            // Replaces the previous interim line by removing the
                                            // last chat message, so at most one interim line stays
                                            // shown.
                                            if (sttInterimMessageCount > 0)
                                                RemoveLastChatMessages(1);
                                            Game1.chatBox.addMessage(interim.text ?? "", Color.Yellow);
                                            sttInterimMessageCount = 1;
                                        });
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // 停止监听: 擦除所有 interim 临时消息(final 由浏览器 POST /api/stt 发送)
                        GameThread.Run(screen, () =>
                        {
                            int totalInterimCount = sttInterimMessageCount + 1; // +1 for "[MIC] Listening..."
                            RemoveLastChatMessages(totalInterimCount);
                            // The reset lets the next listening session start with no interim line
                            // recorded.
                            sttInterimMessageCount = 0;
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failure to send the toggle is logged. In that case the interim loop never
                    // starts, even though the flag is on.
                    Monitor.Log($"[STT] 信号发送失败: {ex.Message}", LogLevel.Error);
                }
            });
        }
    }
}
