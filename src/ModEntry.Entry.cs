/*
 * Sets up the mod when the game loads it and runs two per-companion state machines. Entry applies
 * Harmony patches, reads config, hooks the gift callback, initialises the networking helpers, and
 * subscribes game events and console commands. OnModMessage then routes each koa:* message,
 * accepting screen-side ones only from the host. Errand travel is started by StartErrandTravel and
 * advanced by UpdateErrandTravel, which plans one leg at a time, warps across, shops, walks back
 * and falls back to warps when stuck. Escorting home goes ask, ceremony, warp request,
 * HandleEscortWarp landing, glow countdown, then EndEscort, all held in Companion fields.
 */
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.GameData;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Pathfinding;
using HarmonyLib;
using AICompanionMod.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;

namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        public override void Entry(IModHelper helper)
        {

            // Instance is set first, before the Harmony patches are applied and before any handler
            // below is subscribed.
            Instance = this;
            // Translations are initialised here because the console command registrations further
            // down call I18n.Get for their descriptions.
            I18n.Init(helper.Translation);
            var harmony = new Harmony(this.ModManifest.UniqueID);
            // PatchAll applies every Harmony patch class found in this assembly, under this mod's
            // unique ID.
            harmony.PatchAll();
            // The lambdas passed to the Init calls below read the Config property when they run,
            // so a later replacement of Config (GMCM reset or a server push) is seen without
            // re-initialising anything.
            Config = helper.ReadConfig<ModConfig>();
            GiftPatch.OnGiftReceived = delegate(NPC npc, Item giftItem)
            {
                // Gifts to NPCs that are not in this player's party are ignored entirely,
                // including the World report.
                if (!Party.IsMine(npc.Name))
                {
                    return;
                }

                ScreenState s = S;
                // Repeated stackable gifts are merged: when the new item can stack with the stored
                // one only the count rises, so giving a second identical item makes Stack 2
                // instead of replacing the record.
                if (s.lastReceivedGift != null && s.lastReceivedGift.canStackWith(giftItem))
                {
                    s.lastReceivedGift.Stack++;
                }
                else
                {
                    // Otherwise a single-item copy replaces the record, so the stored stack starts
                    // at one whatever stack the player was holding.
                    s.lastReceivedGift = giftItem.getOne();
                }

                // World receives only the NPC name and the item's display name, not the item
                // itself.
                World.Gift(npc.Name, giftItem.DisplayName);
            };

            // ---- client networking layer ----
            Companions.Init(Monitor, () => Config.TargetNPCName, () => TargetDisplayName);
            Party.Init(Monitor);
            TableTalk.Init(Monitor);
            Looks.Init(helper, Monitor, () => Config.TargetNPCName);

            Brain.Init(helper, Monitor, ModManifest);
            // ApplyCompanionConfig is handed to BrainClient as its callback, so a companion config
            // pushed from the server ends up rewriting the local config file.
            BrainClient.Init(helper, Monitor, ModManifest,
                () => Config.ApiUrl, () => Config.TargetNPCName, ApplyCompanionConfig);
            Net.Screen.Init(helper, Monitor, ModManifest);
            World.Init(helper, ModManifest);
            PeerCheck.Init(helper, Monitor, ModManifest);

            helper.Events.Multiplayer.ModMessageReceived += OnModMessage;
            helper.Events.Multiplayer.PeerDisconnected += delegate(object _, PeerDisconnectedEventArgs e)
            {
                // When a peer leaves, Brain drops what it holds for that player ID.
                Brain.Forget(e.Peer.PlayerID);
            };

            helper.Events.GameLoop.ReturnedToTitle += delegate(object _, ReturnedToTitleEventArgs e)
            {
                // A screen other than screen 0 resets only its own client-side pieces and replaces
                // its own ScreenState slot with a fresh object.
                if (Side.Screen != 0)
                {
                    // Instance only: the brain is shared and may still be serving other connected screens.
                    BrainClient.ResetScreen();
                    Party.Clear();
                    Looks.ResetScreen();
                    screenState.Value = new ScreenState();
                    return;
                }
                // All per-player screen state is over, for every screen.
                Brain.Reset();
                // Unlike the branch above, this path uses the full BrainClient.Reset rather than
                // ResetScreen, and ResetAllScreens clears the ScreenState of every screen.
                BrainClient.Reset();
                Party.Clear();
                Looks.ResetScreen();
                screenState.ResetAllScreens();
            };

            helper.Events.GameLoop.GameLaunched += delegate (object _, GameLaunchedEventArgs e)
            {
                // These run at GameLaunched because SMAPI only makes other mods' APIs available
                // after all mods have loaded.
                KissModCompat.Initialize(Monitor);
                RegisterGMCM(helper);              // per-client settings menu
            };

            helper.Events.Input.ButtonPressed += this.OnButtonPressed;
            helper.Events.GameLoop.UpdateTicked += this.OnUpdateTicked;
            helper.ConsoleCommands.Add("entity", I18n.Get("cmd.chat"), this.OnChatCommand);
            helper.Events.GameLoop.DayStarted += this.OnDayStarted;
            helper.Events.GameLoop.DayEnding += this.OnDayEnding;
            helper.Events.GameLoop.TimeChanged += this.OnTimeChanged;
            helper.Events.GameLoop.Saving += this.OnSaving;
            helper.Events.GameLoop.Saved += this.OnGameSaved;
            helper.Events.GameLoop.SaveLoaded += this.OnSaveLoaded;
            helper.Events.Player.InventoryChanged += this.OnInventoryChanged;

            helper.ConsoleCommands.Add("koa_passive", I18n.Get("cmd.passive"), this.DebugPassiveCommand);
            helper.ConsoleCommands.Add("koa_goout", I18n.Get("cmd.goout"), this.DebugGoOutCommand);
            helper.ConsoleCommands.Add("koa_return", I18n.Get("cmd.return"), this.DebugReturnCommand);
            helper.ConsoleCommands.Add("koa_errand", I18n.Get("cmd.errand"), this.DebugErrandCommand);
            helper.ConsoleCommands.Add("koa_gather", I18n.Get("cmd.gather"), this.DebugGatherCommand);
            helper.ConsoleCommands.Add("koa_party", I18n.Get("cmd.party"), this.PartyCommand);
            // STT polling starts last, after config and every subsystem have been initialised.
            StartSttPolling();
        }

        /// <summary>Apply a companion config pushed by the server locally.</summary>
        private void ApplyCompanionConfig(CompanionConfig cfg)
        {
            // A null push is ignored and nothing is changed.
            if (cfg == null) { return; }
            // Only a non-empty name that differs from the current one is written, so a repeated
            // push with the same name does not rewrite the config file.
            if (!string.IsNullOrEmpty(cfg.charName) && cfg.charName != Config.TargetNPCName)
            {
                Config.TargetNPCName = cfg.charName;
                Helper.WriteConfig(Config);
            }
            // An empty danceLine is stored as "auto", so clearing the preference on the server
            // resets it instead of storing an empty string.
            string dl = string.IsNullOrEmpty(cfg.danceLine) ? "auto" : cfg.danceLine;
            if (dl != Config.FlowerDanceLine) { Config.FlowerDanceLine = dl; Helper.WriteConfig(Config); }
            // An empty displayName keeps whatever server display name was set before.
            if (!string.IsNullOrEmpty(cfg.displayName)) { _serverDisplayName = cfg.displayName; }
            // The info log is written only for the first config applied to this object.
            if (!_configRooted)
            {
                _configRooted = true;
                Monitor.Log("KOA 大树已扎根", LogLevel.Info);
            }
        }

        /// <summary>Flower Dance per-NPC line preference (from the KOA server companion config push).</summary>
        public string DanceLineFor(string npcName)
        {
            // Only the configured companion has a preference; an empty or different name gets an
            // empty string, and the target falls back to "auto" when the stored line is null.
            if (string.IsNullOrEmpty(npcName) || npcName != Config.TargetNPCName) { return ""; }
            return Config.FlowerDanceLine ?? "auto";
        }

        private void OnModMessage(object sender, ModMessageReceivedEventArgs e)
        {
            // Messages from other mods, and from players PeerCheck flags as mismatched, are
            // dropped before any payload is read.
            if (e.FromModID != this.ModManifest.UniqueID)
            {
                return;
            }
            if (PeerCheck.Mismatched(e.FromPlayerID))
            {
                return;
            }

            // Brain-side types are accepted from any peer; screen-side types must pass FromHost;
            // panel, gift and event are forwarded with the sender's ID and no host check.
            switch (e.Type)
            {
                // ---- Brain-side interface ----
                case "koa:hello":
                    Brain.OnHello(e.FromPlayerID, e.ReadAs<HelloMsg>());
                    break;
                case "koa:think":
                    // koa:think goes to BrainClient, while the other two brain-side types go to
                    // Brain.
                    BrainClient.OnThink(e.FromPlayerID, e.ReadAs<ThinkMsg>());
                    break;
                case "koa:thought":
                    Brain.OnThought(e.FromPlayerID, e.ReadAs<ThoughtMsg>());
                    break;

                // ---- Client-side interface ----
                case "koa:line":
                    if (FromHost(e))
                    {
                        OnLine(e.ReadAs<LineMsg>());
                    }
                    break;
                case "koa:say":
                    if (FromHost(e))
                    {
                        OnSay(e.ReadAs<SayMsg>());
                    }
                    break;
                case "koa:voice":
                    if (FromHost(e))
                    {
                        OnVoice(e.ReadAs<VoiceMsg>());
                    }
                    break;
                case "koa:effect":
                    if (FromHost(e))
                    {
                        OnEffect(e.ReadAs<EffectMsg>());
                    }
                    break;
                case "koa:emote":
                    if (FromHost(e))
                    {
                        OnEmote(e.ReadAs<EmoteMsg>());
                    }
                    break;
                case "koa:state":
                    if (FromHost(e))
                    {
                        OnState(e.ReadAs<StateMsg>());
                    }
                    break;
                case "koa:roster":
                    if (FromHost(e))
                    {
                        Party.Apply(e.ReadAs<RosterMsg>());
                    }
                    break;
                case "koa:thinking":
                    if (FromHost(e))
                    {
                        OnThinking(e.ReadAs<ThinkingMsg>());
                    }
                    break;
                case "koa:hud":
                    if (FromHost(e))
                    {
                        OnHud(e.ReadAs<HudMsg>());
                    }
                    break;
                case "koa:panel":
                    // If ReadAs yields null, a null op is passed on rather than the message being
                    // dropped.
                    OnWorldPanel(e.FromPlayerID, e.ReadAs<PanelMsg>()?.op);
                    break;
                case "koa:gift":
                    GiftMsg g = e.ReadAs<GiftMsg>();
                    // As with panel, a null payload still reaches OnWorldGift, with null npc and
                    // item.
                    OnWorldGift(e.FromPlayerID, g?.npc, g?.item);
                    break;
                case "koa:event":
                    EventMsg ev = e.ReadAs<EventMsg>();
                    // A null event payload is dropped here, unlike panel and gift.
                    if (ev != null)
                    {
                        OnWorldEvent(e.FromPlayerID, ev.type, ev.giftItem, ev.content, World.ReadExtra(ev));
                    }
                    break;
                default:
                    // Unknown types are only logged; nothing else happens.
                    this.Monitor.Log($"[brain] unknown message '{e.Type}' from {e.FromPlayerID}", LogLevel.Warn);
                    break;
            }
        }

        /// <summary>Screen-side koa:* messages are only taken from the HOST; anything else is logged and
        /// dropped.</summary>
        private bool FromHost(ModMessageReceivedEventArgs e)
        {
            // The check is a plain player ID comparison against Side.Host; a match returns true
            // without logging.
            if (e.FromPlayerID == Side.Host) { return true; }
            Monitor.Log($"[screen] '{e.Type}' from {e.FromPlayerID}, who is not the host; dropped", LogLevel.Warn);
            return false;
        }

        /// <summary>Per-client settings menu (GMCM is client-local, so it hangs off every ModEntry alike).</summary>
        private void RegisterGMCM(IModHelper helper)
        {
            // GetApi returns null when Generic Mod Config Menu is not installed, and then no menu
            // is registered.
            IGenericModConfigMenuApi api = helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (api == null) { return; }

            // The reset callback swaps in a default ModConfig and the save callback writes Config;
            // the getters and setters below refer to the Config property, so they act on the new
            // object after a reset.
            api.Register(ModManifest, () => { Config = new ModConfig(); }, () => { helper.WriteConfig(Config); }, false);
            api.AddSectionTitle(ModManifest, () => I18n.Get("gmcm.section.keybinds"));
            api.AddKeybind(ModManifest, () => Config.CompanionPanelKey, val => { Config.CompanionPanelKey = val; },
                () => I18n.Get("gmcm.key.panel"), () => I18n.Get("gmcm.key.panel.tooltip"));
            api.AddKeybind(ModManifest, () => Config.PushToTalkKey, val => { Config.PushToTalkKey = val; },
                () => I18n.Get("gmcm.key.ptt"), () => I18n.Get("gmcm.key.ptt.tooltip"));
            api.AddSectionTitle(ModManifest, () => I18n.Get("gmcm.section.input"));
            api.AddBoolOption(ModManifest, () => Config.AutoImeSwitch, val => { Config.AutoImeSwitch = val; },
                () => I18n.Get("gmcm.ime"), () => I18n.Get("gmcm.ime.tooltip"));
        }

        /// <summary>BFS for the route from one location to another over TravelEdges.</summary>
        private static List<string> FindTravelRoute(string from, string to)
        {
            // A null end on either side yields null, meaning no route.
            if (from == null || to == null) { return null; }
            // The same location, compared case-insensitively, gives an empty route: nothing to
            // walk, but a success that differs from null.
            if (from.Equals(to, StringComparison.OrdinalIgnoreCase)) { return new List<string>(); }
            // Both ends must be keys of TravelEdges; an unknown location gives null so the caller
            // falls back to its instant warp.
            if (!TravelEdges.ContainsKey(from) || !TravelEdges.ContainsKey(to)) { return null; }

            // prev records each visited location's predecessor and doubles as the visited set; the
            // start maps to null, which marks where the backtrack stops.
            Dictionary<string, string> prev = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                { { from, null } };
            Queue<string> queue = new Queue<string>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                string cur = queue.Dequeue();
                // Breadth-first order dequeues locations by hop count, so the first time the
                // destination comes out the route has the fewest hops.
                if (cur.Equals(to, StringComparison.OrdinalIgnoreCase))
                {
                    List<string> route = new List<string>();
                    // Following prev back from the destination collects every node except the
                    // start; with edges Farm to BusStop to Town, from Farm to Town gives [Town,
                    // BusStop], reversed to [BusStop, Town].
                    for (string n = cur; prev[n] != null; n = prev[n]) { route.Add(n); }
                    route.Reverse();
                    return route; // locations after the start (destination included)
                }
                foreach (string next in TravelEdges[cur])
                {
                    // Locations already in prev are skipped, so each is enqueued at most once and
                    // cycles in the graph end the search.
                    if (!prev.ContainsKey(next))
                    {
                        prev[next] = cur;
                        queue.Enqueue(next);
                    }
                }
            }
            // The queue ran dry without reaching the destination, so it is unreachable over
            // TravelEdges.
            return null;
        }

        /// <summary>Called from Outing. Multi-hop errands travel by walking; returns false for the
        /// existing instant warp (unknown locations).</summary>
        private bool StartErrandTravel(Companion c, NPC npc, string destLoc)
        {
            // A null NPC or location gives a null start, which makes FindTravelRoute return null,
            // so npc is known non-null when its Position is read below.
            string start = npc?.currentLocation?.Name;
            // An empty route still returns true: the next update finds the goal already reached
            // and starts shopping without walking.
            if (FindTravelRoute(start, destLoc) == null) { return false; }

            // Every travel counter and flag is cleared so leftovers from an earlier errand cannot
            // carry into this one.
            c.errandTravelActive = true;
            c.errandTravelPhase = 0;
            c.errandDestLocation = destLoc;
            c.errandStartLocation = start;
            c.errandPendingWarp = null;
            c.errandLegInFlight = false;
            c.errandLegArrived = false;
            c.errandSettleTicks = 0;
            c.errandShoppingTicks = 0;
            c.errandPathRetries = 0;
            c.errandStuckTicks = 0;
            c.errandLastPos = npc.Position;
            return true;
        }

        /// <summary>One tick of errand travel (phases 0=toward destination, 1=shopping, 2=walking home).</summary>
        private void UpdateErrandTravel(Companion c, NPC npc)
        {
            if (!c.errandTravelActive || npc == null) { return; }
            // The walking speed is forced on every call while travel is active; ResetErrandTravel
            // puts it back to 2.
            npc.speed = ERRAND_WALK_SPEED;

            // Settle ticks pause everything, including the controller update, after a warp or a
            // failed path attempt.
            if (c.errandSettleTicks > 0)
            {
                c.errandSettleTicks--;
                return;
            }

            // Keep whatever controller is active updated.
            if (npc.controller != null)
            {
                // When update reports the controller finished, it is cleared so the checks below
                // see no active path.
                if (npc.controller.update(Game1.currentGameTime))
                {
                    npc.controller = null;
                }
            }

            if (c.errandTravelPhase == 1)
            {
                // With errandShoppingTicks set to N, the N-th call in this phase reaches zero; the
                // errand runs once if not yet completed, then the NPC heads home.
                if (--c.errandShoppingTicks <= 0)
                {
                    if (c.errandTask != null && !c.errandTask.completed)
                    {
                        ExecuteErrand(c, c.errandTask);
                    }
                    c.errandTravelPhase = 2;
                    c.errandLegInFlight = false;
                    npc.controller = null;
                }
                return;
            }

            // Phase 2 ends as soon as the NPC is in c.Here, however it got there.
            if (c.errandTravelPhase == 2 && npc.currentLocation == c.Here)
            {
                FinishErrandTravel(c, npc);
                return;
            }

            // The path callback only sets this flag; the warp itself happens here on the following
            // call.
            if (c.errandLegArrived)
            {
                c.errandLegArrived = false;
                TakePendingWarp(c, npc);
                return;
            }

            // No leg is in progress, so the next one is planned.
            if (!c.errandLegInFlight)
            {
                BeginTravelLeg(c, npc);
                return;
            }

            // Still walking the current leg: handle paths that could not be built and genuinely blocked/stuck routes.
            if (npc.controller == null)
            {
                // The controller vanished before the arrival flag was set; the leg is replanned,
                // and retries are shared with BeginTravelLeg's no-path count, resetting only on a
                // warp or skip.
                c.errandLegInFlight = false;
                if (++c.errandPathRetries >= ERRAND_MAX_RETRIES) { SkipLegByWarp(c, npc); }
                return;
            }

            // Moving less than one pixel since the last sample counts as a stuck call; any
            // movement resets the counter and sample point, so only ERRAND_STUCK_LIMIT consecutive
            // still calls trigger the skip.
            if (Vector2.DistanceSquared(npc.Position, c.errandLastPos) < 1f)
            {
                if (++c.errandStuckTicks >= ERRAND_STUCK_LIMIT) { SkipLegByWarp(c, npc); }
            }
            else
            {
                c.errandStuckTicks = 0;
                c.errandLastPos = npc.Position;
            }
        }

        /// <summary>Starts walking toward the next leg's exit (or, for the last leg, directly toward the final goal).</summary>
        private void BeginTravelLeg(Companion c, NPC npc)
        {
            GameLocation curLoc = npc.currentLocation;
            if (curLoc == null) { AbortErrandTravel(c, npc); return; }
            string curName = curLoc.Name;
            // Phase 2 aims at GetReturnGoal; phases 0 and 1 aim at the errand destination.
            string goal = c.errandTravelPhase == 2 ? GetReturnGoal(c) : c.errandDestLocation;

            // Already at the goal: hand off at once without building a path.
            if (curName.Equals(goal, StringComparison.OrdinalIgnoreCase))
            {
                OnTravelGoalReached(c, npc);
                return;
            }

            List<string> route = FindTravelRoute(curName, goal);
            // route[0] is the adjacent location to head for; a null route, meaning no link in
            // TravelEdges, aborts travel.
            if (route == null || route.Count == 0) { AbortErrandTravel(c, npc); return; }
            string nextName = route[0];

            Point target;
            int endFacing;
            // A warp in the current location leading to nextName is preferred; the walk target and
            // final facing come from GetInwardTarget and GetEdgeFacing for that warp.
            Warp wToNext = FindBestWarpTo(curLoc, nextName, npc.Tile); // physical exit (map edge or building door)
            if (wToNext != null)
            {
                target = GetInwardTarget(wToNext, curLoc);
                endFacing = GetEdgeFacing(wToNext, curLoc);
                // A new Warp carrying the found warp's destination is kept for TakePendingWarp,
                // which uses its TargetName, TargetX and TargetY.
                c.errandPendingWarp = new Warp(wToNext.X, wToNext.Y, nextName, wToNext.TargetX, wToNext.TargetY, false);
            }
            else
            {
                // Physical warps are frequently one-way: walk toward where the next location's warp back to
                // this one lands, and cross from there.
                GameLocation nextLoc = Game1.getLocationFromName(nextName);
                // The reverse lookup searches the next location for a warp leading back to this
                // one.
                Warp reverse = nextLoc != null ? FindBestWarpTo(nextLoc, curName, npc.Tile) : null;
                if (reverse == null) { AbortErrandTravel(c, npc); return; }
                // For a reverse warp at (10,20) landing at (5,6), the NPC walks to (5,6) here and
                // is then sent to (10,19) in the next location, one row above the reverse warp's
                // own tile.
                target = new Point(reverse.TargetX, reverse.TargetY);
                endFacing = 0;
                c.errandPendingWarp = new Warp(reverse.TargetX, reverse.TargetY, nextName, reverse.X, reverse.Y - 1, false);
            }

            // The arrival callback only raises a flag, so the warp runs later inside
            // UpdateErrandTravel.
            npc.controller = new PathFindController(npc, curLoc, target, endFacing, delegate (Character ch, GameLocation l)
            {
                c.errandLegArrived = true;
            });
            // An empty path counts a retry: below the limit the NPC waits ERRAND_SETTLE_TICKS and
            // tries again; at the limit the leg is skipped by warp.
            if (npc.controller.pathToEndPoint == null || npc.controller.pathToEndPoint.Count == 0)
            {
                npc.controller = null;
                Monitor.Log($"[Errand] no path on {curName} toward {nextName} ({++c.errandPathRetries}/{ERRAND_MAX_RETRIES})", LogLevel.Warn);
                if (c.errandPathRetries >= ERRAND_MAX_RETRIES) { SkipLegByWarp(c, npc); return; }
                c.errandSettleTicks = ERRAND_SETTLE_TICKS;
                return;
            }
            // Leg flags and the stuck sample are reset only once a usable path exists.
            c.errandLegInFlight = true;
            c.errandLegArrived = false;
            c.errandStuckTicks = 0;
            c.errandLastPos = npc.Position;
            Monitor.Log($"[Errand] leg {curName} -> {nextName}: target=({target.X},{target.Y}) steps={npc.controller.pathToEndPoint.Count}", LogLevel.Debug);
        }

        /// <summary>Performs the warp once the walking leg reaches its exit point (or when a path builds to a
        /// destination that is itself the warp tile).</summary>
        private void TakePendingWarp(Companion c, NPC npc)
        {
            // The pending warp is consumed and the controller dropped before crossing, so a second
            // call cannot repeat the same crossing.
            Warp w = c.errandPendingWarp;
            c.errandPendingWarp = null;
            c.errandLegInFlight = false;
            npc.controller = null;
            // With no pending warp, the leg is replanned from where the NPC stands.
            if (w == null) { BeginTravelLeg(c, npc); return; }

            Game1.warpCharacter(npc, w.TargetName, new Vector2(w.TargetX, w.TargetY));
            // A successful crossing resets retries, adds a settle pause, and records villagers
            // seen in the new location.
            c.errandPathRetries = 0;
            c.errandSettleTicks = ERRAND_SETTLE_TICKS;
            SampleTravelNpcs(c, npc.currentLocation);
            Monitor.Log($"[Errand] crossed into {w.TargetName} at ({w.TargetX},{w.TargetY})", LogLevel.Debug);

            // Entering the destination in phase 0 starts shopping and entering c.Here in phase 2
            // ends travel; any other crossing leaves errandLegInFlight false so the next update
            // plans the next leg.
            if (c.errandTravelPhase == 0 && w.TargetName.Equals(c.errandDestLocation, StringComparison.OrdinalIgnoreCase))
            {
                BeginShopping(c, npc);
            }
            else if (c.errandTravelPhase == 2 && npc.currentLocation == c.Here)
            {
                FinishErrandTravel(c, npc);
            }
        }

        /// <summary>Travel goal reached while walking (walked directly to the destination without an intermediate
        /// location).</summary>
        private void OnTravelGoalReached(Companion c, NPC npc)
        {
            // Only BeginTravelLeg calls this, and it is not reached in phase 1, so anything other
            // than phase 0 means the way home is done.
            if (c.errandTravelPhase == 0) { BeginShopping(c, npc); }
            else { FinishErrandTravel(c, npc); }
        }

        /// <summary>Starts the shopping simulation (loitering) at the destination.</summary>
        private void BeginShopping(Companion c, NPC npc)
        {
            c.errandTravelPhase = 1;
            c.errandShoppingTicks = ERRAND_SHOPPING_TICKS;
            c.errandLegInFlight = false;
            // The first villager other than the companion is treated as the merchant; for one at
            // tile (12,8) the NPC walks to (12,10) and faces up. With no villager or no path it
            // simply stays where it landed.
            NPC merchant = npc.currentLocation?.characters?.FirstOrDefault(n => n != npc && n.IsVillager);
            if (merchant != null)
            {
                Point interactPoint = new Point((int)merchant.Tile.X, (int)merchant.Tile.Y + 2);
                npc.controller = new PathFindController(npc, npc.currentLocation, interactPoint, 0);
                if (npc.controller.pathToEndPoint == null || npc.controller.pathToEndPoint.Count == 0)
                {
                    npc.controller = null;
                }
            }
        }

        /// <summary>Return goal for phase 2: fallback to the home location (Farm) if the current location is unknown.</summary>
        private string GetReturnGoal(Companion c)
        {
            string cur = c.Here?.Name;
            // When the fallback "Farm" is used, arrival is detected by the name match in
            // BeginTravelLeg, which calls OnTravelGoalReached and finishes travel.
            if (cur == null || !TravelEdges.ContainsKey(cur)) { return "Farm"; }
            return cur;
        }

        /// <summary>Completes travel: arrival announcement via the existing EndOuting path.</summary>
        private void FinishErrandTravel(Companion c, NPC npc)
        {
            // Travel is reset before EndOuting runs, so the NPC's controller is already cleared
            // and its speed restored.
            ResetErrandTravel(c, npc);
            if (npc != null && c.Who != null && npc.currentLocation == c.Here)
            {
                npc.faceGeneralDirection(c.Who.Position, 0);
            }
            // The outing is closed through the same EndOuting call that instant-warp trips use.
            EndOuting(c, false, true, false);
        }

        /// <summary>Emergency fallback for a stuck leg: take the pending warp, or abort travel.</summary>
        private void SkipLegByWarp(Companion c, NPC npc)
        {
            Monitor.Log("[Errand] leg stuck, skipping ahead by warp", LogLevel.Warn);
            // Counters are cleared first; with a pending warp the NPC crosses, otherwise travel is
            // abandoned.
            c.errandStuckTicks = 0;
            c.errandPathRetries = 0;
            if (c.errandPendingWarp != null) { TakePendingWarp(c, npc); }
            else { AbortErrandTravel(c, npc); }
        }

        /// <summary>Graceful fallback when travel is impossible (null landing, missing path): undo travel state and
        /// resume the existing instant-warp outing or end it.</summary>
        private void AbortErrandTravel(Companion c, NPC npc)
        {
            Monitor.Log("[Errand] travel aborted, falling back to warp trip", LogLevel.Info);
            // The phase is read before ResetErrandTravel zeroes it: phases 0 and 1 fall back to
            // the instant-warp trip, while phase 2 ends the outing.
            bool warpFallback = c.errandTravelPhase <= 1;
            ResetErrandTravel(c, npc);
            if (warpFallback)
            {
                // timeOfDay uses HHMM form, so +100 is one hour: at 1430 the outing ends at 1530,
                // capped at OUTING_CURFEW.
                c.outingEndTime = Math.Min(Game1.timeOfDay + 100, OUTING_CURFEW);
                CompleteDeparture(c, npc);
            }
            else
            {
                EndOuting(c, true, true, false);
            }
        }

        /// <summary>Resets all errand-travel fields (npc can be null).</summary>
        private void ResetErrandTravel(Companion c, NPC npc)
        {
            c.errandTravelActive = false;
            c.errandTravelPhase = 0;
            c.errandDestLocation = null;
            c.errandStartLocation = null;
            c.errandPendingWarp = null;
            c.errandLegInFlight = false;
            c.errandLegArrived = false;
            c.errandSettleTicks = 0;
            c.errandShoppingTicks = 0;
            c.errandPathRetries = 0;
            c.errandStuckTicks = 0;
            // npc may be null here; only the Companion fields are reset in that case.
            if (npc != null)
            {
                npc.controller = null;
                npc.speed = 2;
            }
        }

        /// <summary>Samples the names of villagers newly seen at a location into the errand exploration list.</summary>
        private void SampleTravelNpcs(Companion c, GameLocation loc)
        {
            if (loc == null) { return; }
            foreach (NPC n in loc.characters)
            {
                // Only villagers that are not companions are recorded, by display name.
                if (n != null && Companions.ByNpc(n.Name) == null && n.IsVillager)
                {
                    c.outingSeenNpcs.Add(n.displayName);
                }
            }
        }

        private static bool IsAtHome(Companion c)
        {
            Farmer f = c.Who;
            // At home means the farmer's current location is the same object as the farmhouse from
            // getHomeOfFarmer; a null farmer or location counts as not at home.
            return f?.currentLocation != null && f.currentLocation == Utility.getHomeOfFarmer(f);
        }

        /// <summary>Proactive offer to walk home: asks once and waits for an answer.
        /// Suppressed while an escort is running or an ask is open.</summary>
        private void RequestEscortConfirm(Companion c, NPC npc)
        {
            if (npc == null || c.Here == null || IsAtHome(c)) { return; }
            if (c.isEscorting || c.escortAsked) { return; }
            // escortAsked is set before the effect is sent, so further calls while the ask is open
            // do nothing.
            c.escortAsked = true;
            Net.Screen.Effect(c, "escortAsk", null);
        }

        private void CancelEscortConfirm(Companion c)
        {
            // The cancel effect is sent only when an ask was open, which lets EndEscort call this
            // unconditionally.
            if (!c.escortAsked) { return; }
            c.escortAsked = false;
            Net.Screen.Effect(c, "escortCancel", null);
        }

        /// <summary>Starts a walk home: the companion glows through a short ceremony, after which the
        /// escort warp is requested.</summary>
        private void StartEscort(Companion c, NPC npc)
        {
            // The open ask is cleared even when the escort does not start because the farmer is
            // already home or the NPC is missing.
            c.escortAsked = false;
            if (npc == null || IsAtHome(c)) { return; }
            // Escorting takes over from following and working, and every escort stage counter
            // starts from zero except the ceremony.
            c.isEscorting = true;
            c.isFollowing = false;
            c.isWorking = false;
            c.workTimer = 0;
            c.escortWarpPending = false;
            c.escortEndCountdown = 0;
            c.escortCeremonyTicks = ESCORT_CEREMONY_TICKS;
            npc.startGlowing(new Color(255, 200, 100), false, 0.02f);
            Net.Screen.Effect(c, "escortLight", null);
            Monitor.Log($"[Escort] ceremony started in {c.Here?.Name} for {Companions.OwnerNameOf(c.Owner)}", LogLevel.Debug);
        }

        private void UpdateEscort(Companion c, NPC npc)
        {
            if (npc == null || !c.isEscorting) { return; }

            // Waiting for the escort warp to land (HandleEscortWarp).
            if (c.escortWarpPending) { return; }

            // Stages are checked in order: waiting for the warp, the post-landing countdown, then
            // the ceremony, so at most one stage advances per call.
            if (c.escortEndCountdown > 0)
            {
                if (--c.escortEndCountdown <= 0) { EndEscort(c, npc); }
                return;
            }

            if (c.escortCeremonyTicks > 0)
            {
                // With ESCORT_CEREMONY_TICKS set to N, the N-th call requests the warp;
                // UpdateEscort then idles until HandleEscortWarp clears escortWarpPending.
                if (--c.escortCeremonyTicks <= 0)
                {
                    c.escortWarpPending = true;
                    Net.Screen.Effect(c, "escortWarp", null);
                }
            }
        }

        /// <summary>The escort warp has landed: bring the companion next to the farmer in the arrived location.</summary>
        private void HandleEscortWarp(Companion c, GameLocation arrived)
        {
            // The pending flag is cleared first, so it is released on the failure path too.
            c.escortWarpPending = false;
            NPC npc = GetEscortCompanion(c);
            Farmer f = c.Who;
            if (npc == null || f == null)
            {
                Monitor.Log("[Escort] companion reference lost on warp, ending escort", LogLevel.Warn);
                EndEscort(c, null);
                return;
            }

            // The companion is moved only when it is not already in the arrived location, landing
            // one tile to the right of the farmer.
            if (npc.currentLocation != arrived)
            {
                Game1.warpCharacter(npc, arrived, new Vector2(f.Tile.X + 1, f.Tile.Y));
            }
            Net.Screen.Effect(c, "escortLight", null);
            // When this countdown reaches zero, UpdateEscort calls EndEscort.
            c.escortEndCountdown = ESCORT_HOME_GLOW_TICKS;
        }

        private void EndEscort(Companion c, NPC npc)
        {
            // EndEscort may run when no escort is active; the light-off effect is then skipped,
            // but following is still switched back on.
            bool wasEscorting = c.isEscorting;
            c.isEscorting = false;
            c.escortWaitingAtExit = false;
            c.escortStartDelay = 0;
            c.escortPlayerLagging = false;
            c.escortWarpPending = false;
            c.escortEndCountdown = 0;
            c.escortCeremonyTicks = 0;
            c.escortStuckTicks = 0;
            CancelEscortConfirm(c);
            c.isFollowing = true;
            if (wasEscorting) { Net.Screen.Effect(c, "escortLightOff", null); }
            if (npc != null)
            {
                npc.controller = null;
                npc.stopGlowing();
                npc.speed = 2;
            }
        }

        /// <summary>Rare error-path failsafe: no proper route home was possible, so warp straight home.</summary>
        private void FallbackWarpHome(Companion c, NPC npc)
        {
            Monitor.Log("[Escort] falling back to instant warp home", LogLevel.Info);
            Farmer f = c.Who;
            if (f == null)
            {
                EndEscort(c, npc);
                return;
            }
            // The companion is placed one tile to the right of the farmhouse entry point, and
            // EndEscort runs whether or not it could be warped.
            FarmHouse home = Utility.getHomeOfFarmer(f);
            Point spot = home.getEntryLocation();
            Net.Screen.Effect(c, "escortWarp", null);
            if (npc != null) { Game1.warpCharacter(npc, home, new Vector2(spot.X + 1, spot.Y)); }
            EndEscort(c, npc);
        }
    }
}
