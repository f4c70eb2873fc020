/*
 * Runs the companion's outings: walking her off screen, warping her to the destination, bringing
 * her back, and turning each trip into a short text summary for the AI. A departure is stepped by
 * UpdateOutingDeparture until CompleteDeparture warps her and runs any errand or gather task;
 * EndOuting later builds the summaries, clears the outing fields on the shared Companion, warps
 * her back and sends one return request. If the day ends mid-trip, SettleOutingOvernight keeps a
 * summary and notice that TakeOvernightOuting hands out once, and ResetOutingDaily clears the
 * rest. The file also holds host-only console commands for testing outings and fake multiplayer
 * friends, and an inventory handler that asks the AI to react to crafting, shipping, rare finds
 * and placed decorations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;

namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        // ---------------------------------------------------------------------
        // Outing summaries  (what the companion tells the AI when she is back)
        // ---------------------------------------------------------------------

        private string BuildErrandSummary(Companion c, ErrandTask task)
        {
            // Pairs each item name with the quantity at the same index, so names ["Parsnip Seeds"]
            // and quantities [5] give "Parsnip Seeds x5"; quantities needs an entry for every name
            // or the indexer throws.
            string items = string.Join(", ", task.itemNames.Select((n, i) => $"{n} x{task.quantities[i]}"));
            // The span runs from the recorded start to the current clock, both in the game's HHMM
            // form, e.g. 900 and 1330 give "9:00~13:30".
            string span = FormatGameTime(c.outingStartTime) + "~" + FormatGameTime(Game1.timeOfDay);
            string head = $"errand to {c.outingPlaceDisplay} ({task.shopKey}), {span}";
            string summary;
            // A task never marked completed skips the failReason switch entirely, so its summary
            // always reports that nothing was bought.
            if (!task.completed)
            {
                summary = head + " — the errand was cut short on the way; nothing was bought";
            }
            else
            {
                // Only these four failReason strings are treated as failures; null or any other
                // value falls to the default branch and is reported as a purchase with its total
                // cost.
                switch (task.failReason)
                {
                    case "closed":
                        summary = head + " — shop was closed when you arrived";
                        break;
                    case "item_not_found":
                        summary = head + " — could not find: " + items;
                        break;
                    case "not_enough_gold":
                        summary = head + " — she does not have enough gold for: " + items;
                        break;
                    case "wrong_season":
                        summary = head + " — items not in season: " + items;
                        break;
                    default:
                        summary = $"{head}, bought: {items}, spent {task.totalCost}g";
                        break;
                }
            }
            // Villagers collected at arrival by SampleOutingNpcs are appended to every kind of
            // errand summary, whatever the outcome.
            if (c.outingSeenNpcs.Count > 0)
                summary += "; villagers seen on the way: " + string.Join(", ", c.outingSeenNpcs);
            return summary;
        }

        /// <summary>
        /// endTime is null for a live return, so the span ends at the current clock; the overnight
        /// path passes outingEndTime because the clock has already moved on.
        /// </summary>
        private string BuildGatherSummary(Companion c, GatherTask task, int? endTime = null)
        {
            string span = FormatGameTime(c.outingStartTime) + "~" + FormatGameTime(endTime ?? Game1.timeOfDay);
            string summary = $"gather errand to the mines, {span}, gathered: {task.displayName} x{task.actualQty}";
            if (c.outingSeenNpcs.Count > 0)
                summary += "; villagers seen on the way: " + string.Join(", ", c.outingSeenNpcs);
            return summary;
        }

        // ---------------------------------------------------------------------
        // Departure: walk off the screen, then appear at the destination.
        // ---------------------------------------------------------------------

        private void CompleteDeparture(Companion c, NPC npc)
        {
            // The departing flag is cleared first so the per-tick departure walk stops driving her
            // even when there is no NPC to warp.
            c.outingDeparting = false;
            if (npc == null) return;
            npc.Sprite.StopAnimation();
            // She is warped to the stored destination tile and turned to face down (direction 2);
            // villagers are sampled only after the warp, at the destination.
            Game1.warpCharacter(npc, c.outingLocationName, c.outingDestTile);
            npc.faceDirection(2);
            SampleOutingNpcs(c);
            // The errand or gather runs at arrival, so its result is already stored on the task by
            // the time EndOuting summarises it; a completed errand is not run again.
            if (c.errandTask != null && !c.errandTask.completed)
                ExecuteErrand(c, c.errandTask);
            if (c.gatherTask != null)
                ExecuteGather(c, c.gatherTask);
        }

        private void UpdateOutingDeparture(Companion c, NPC npc)
        {
            // Without an NPC there is nothing to walk, so the departure is dropped without warping
            // or running any task.
            if (npc == null) { c.outingDeparting = false; return; }
            // If she has already left the player's location by some other means, the walk is
            // skipped and she is sent straight to the destination.
            if (npc.currentLocation != c.Here) { CompleteDeparture(c, npc); return; }

            // The timeout counts down once per call, so a walk that gets stuck still ends in a
            // warp when it reaches zero.
            c.outingDepartTimeout--;
            float left = Vector2.Distance(npc.Position, c.outingDepartTargetPx);
            // 48 pixels is less than one 64-pixel tile, so she counts as arrived once she is
            // within that distance of the exit point.
            if (left < 48f || c.outingDepartTimeout <= 0) { CompleteDeparture(c, npc); return; }

            // Clearing the controller stops any path the game was following from moving her
            // against this manual step.
            npc.controller = null;
            Vector2 step = Utility.getVelocityTowardPoint(npc.Position, c.outingDepartTargetPx, OUTING_WALK_SPEED);
            npc.Position += step;
            // Facing follows the larger velocity component: a step of (3, -1) faces right (1), and
            // (-1, -3) faces up (0).
            if (Math.Abs(step.X) > Math.Abs(step.Y))
                npc.FacingDirection = step.X > 0f ? 1 : 3;
            else
                npc.FacingDirection = step.Y > 0f ? 2 : 0;
            // Animates the four frames of the sprite row for that facing at 130 ms each, so she
            // visibly walks while her position is moved by hand.
            npc.Sprite.Animate(Game1.currentGameTime, GetSpriteRow(npc.FacingDirection) * 4, 4, 130f);
        }

        // Pixel position of the warp closest to originPx; false if the location has none.
        private static bool TryNearestWarpPx(GameLocation loc, Vector2 originPx, out Vector2 exitPx)
        {
            exitPx = Vector2.Zero;
            float best = float.MaxValue;
            foreach (Warp warp in loc.warps)
            {
                // Warp coordinates are tiles; multiplying by 64 gives the pixel position used for
                // comparison with originPx.
                Vector2 px = new Vector2(warp.X * 64f, warp.Y * 64f);
                // Squared distance keeps the same ordering as true distance without a square root.
                float dist = Vector2.DistanceSquared(originPx, px);
                if (dist < best)
                {
                    best = dist;
                    exitPx = px;
                }
            }
            // best stays at float.MaxValue only when the location has no warps at all, which is
            // the false case.
            return best < float.MaxValue;
        }

        // ---------------------------------------------------------------------
        // Coming back
        // ---------------------------------------------------------------------

        private void EndOuting(Companion c, bool warpToPlayer, bool report, bool instant = false)
        {
            // Calling this outside an outing does nothing, so it can be called freely from several
            // paths.
            if (!c.isOuting) return;
            // While she is still walking off no task has run yet, so the trip is simply cancelled:
            // no summary, report, cooldown or warp.
            if (c.outingDeparting)
            {
                // Still walking off: just call the trip off.
                c.outingDeparting = false;
                c.isOuting = false;
                c.outingFishingTrip = false;
                c.outingFishingStay = false;
                c.errandTask = null;
                c.gatherTask = null;
                c.isFollowing = true;
                return;
            }
            // Travel state is reset before the summaries are built.
            if (c.errandTravelActive)
                ResetErrandTravel(c, NpcOf(c));

            // Summaries are built before the fields below are cleared, because they read the tasks
            // and outingFishingStay; building them afterwards would lose that information.
            string summary = BuildOutingSummary(c);
            bool fishing = c.outingFishingTrip;
            ErrandTask errand = c.errandTask;
            GatherTask gather = c.gatherTask;
            string errandSummary = errand != null ? BuildErrandSummary(c, errand) : null;
            string gatherSummary = gather != null ? BuildGatherSummary(c, gather) : null;

            c.isOuting = false;
            c.outingFishingTrip = false;
            c.outingFishingStay = false;
            c.errandTask = null;
            c.gatherTask = null;
            // The cooldown is stored as a clock value in the game's HHMM form, to be compared
            // against later times of day.
            c.outingCooldownUntil = Game1.timeOfDay + OUTING_COOLDOWN;

            NPC npc = NpcOf(c);
            // Fishing catches are landed now with no end time; the overnight path passes
            // outingEndTime instead.
            string caught = fishing ? LandUnseenCatch(c, npc, c.outingStartTime, null) : null;
            Farmer who = c.Who;
            GameLocation here = c.Here;
            // She is only moved when she is elsewhere; if she already shares the player's location
            // she stays where she is.
            if (npc != null && who != null && here != null && warpToPlayer && npc.currentLocation != here)
            {
                // Near a door she walks in through it; otherwise she appears beside the player.
                if (!instant && TryNearestWarpPx(here, who.Position, out Vector2 exitPx)
                    && Vector2.Distance(exitPx, who.Position) < OUTING_WALKIN_MAX_PX)
                {
                    xTile.Layers.Layer layer = here.Map.Layers[0];
                    // The warp tile is clamped into the first map layer's bounds, so a warp at or
                    // past the map edge still gives an on-map tile to warp her to.
                    int tx = Math.Max(0, Math.Min((int)(exitPx.X / 64f), layer.LayerWidth - 1));
                    int ty = Math.Max(0, Math.Min((int)(exitPx.Y / 64f), layer.LayerHeight - 1));
                    Game1.warpCharacter(npc, here, new Vector2(tx, ty));
                }
                else
                {
                    // Used when instant is set, when the location has no warps, or when the
                    // nearest door is at least OUTING_WALKIN_MAX_PX away from the player.
                    Game1.warpCharacter(npc, here, who.Tile);
                }
            }
            c.isFollowing = true;
            c.isWorking = false;

            if (fishing)
            {
                if (caught != null)
                {
                    summary += " — caught: " + caught + " (all in your backpack)";
                    Net.Screen.Effect(c, "sound", "coin");
                    Net.Screen.Say("outing.fish-haul", new { name = c.DisplayName, fish = caught }, "LightYellow");
                }
                else
                {
                    summary += " — nothing was biting today";
                }
            }
            // The errand return line is shown only for a completed purchase that cost something;
            // failed or free errands stay silent on screen.
            if (errand != null && errand.completed && errand.failReason == null && errand.totalCost > 0)
            {
                Net.Screen.Say("outing.errand-return", new { name = c.DisplayName, gold = errand.totalCost }, "LightYellow");
                Net.Screen.Effect(c, "sound", "coin");
            }
            if (gather != null && gather.actualQty > 0)
            {
                Net.Screen.Say("outing.gather-return",
                    new { name = c.DisplayName, item = gather.displayName, count = gather.actualQty }, "LightYellow");
                Net.Screen.Effect(c, "sound", "coin");
            }

            // The log prefers the gather summary, then the errand summary, then the general outing
            // summary, the same order used for the request below.
            Monitor.Log("[Outing] ended — " + (gatherSummary ?? errandSummary ?? summary), LogLevel.Info);
            // With report off, the on-screen messages and state changes above still happen; only
            // the AI request is skipped.
            if (!report) return;
            if (gatherSummary != null)
                RequestFor(c, "gather_return", null, null, gatherSummary);
            else if (errandSummary != null)
                RequestFor(c, "errand_return", null, null, errandSummary);
            else
                RequestFor(c, "outing_return", null, null, summary);
        }

        // The day ended while she was still out: settle the trip and keep a
        // summary and a notice for the morning.
        private void SettleOutingOvernight(Companion c)
        {
            // Earlier overnight results are cleared first so a day without a settled outing leaves
            // nothing for TakeOvernightOuting to show.
            c.overnightOutingSummary = null;
            c.overnightOutingNotice = null;
            c.overnightOutingNoticeArgs = null;
            // If ResetOutingDaily has already run, isOuting is false and nothing is settled; a
            // trip still departing is likewise dropped with no summary.
            if (!c.isOuting || c.outingDeparting) return;

            string name = c.DisplayName;
            if (c.outingFishingTrip)
            {
                NPC npc = NpcOf(c);
                int end = c.outingEndTime;
                // Uses outingEndTime as the end of the fishing window rather than the current
                // clock, which is already past the day's end.
                string caught = LandUnseenCatch(c, npc, c.outingStartTime, end);
                if (caught != null)
                    Notice(c, "outing.fish-haul-overnight", new { name = name, fish = caught });
                c.overnightOutingSummary = BuildOutingSummary(c, end)
                    + (caught != null ? ". Caught: " + caught + " (all in your backpack)" : ". Nothing was biting");
            }
            else if (c.gatherTask != null)
            {
                GatherTask gather = c.gatherTask;
                // A gather that brought back nothing returns here, leaving no notice, no summary
                // and no log line.
                if (gather.actualQty <= 0) return;
                Notice(c, "outing.gather-return-overnight",
                    new { name = name, item = gather.displayName, count = gather.actualQty });
                c.overnightOutingSummary = BuildGatherSummary(c, gather, c.outingEndTime) + " (all in your backpack)";
            }
            else if (c.errandTask != null)
            {
                ErrandTask task = c.errandTask;
                // An errand she never reached is run now, so the purchase still happens before the
                // day rolls over.
                if (!task.completed)
                    ExecuteErrand(c, task);
                // Counts as bought only with no failure reason and a nonzero cost, matching the
                // condition EndOuting uses for its return message.
                bool bought = task.failReason == null && task.totalCost > 0;
                string items = string.Join(", ", task.itemNames.Select((n, i) => $"{n} x{task.quantities[i]}"));
                if (bought)
                    Notice(c, "outing.errand-return-overnight", new { name = name, items = items, gold = task.totalCost });
                else
                    Notice(c, "outing.errand-none-overnight", new { name = name });
                c.overnightOutingSummary = BuildErrandSummary(c, task) + (bought ? " (all in your backpack)" : "");
            }
            else
            {
                return;
            }
            // The outing flags themselves are left for ResetOutingDaily to clear; this method only
            // records results.
            Monitor.Log("[Outing] settled overnight: " + c.overnightOutingSummary, LogLevel.Info);
        }

        /// <summary>
        /// Only one notice is kept per companion; a later call overwrites both the key and its
        /// arguments.
        /// </summary>
        private static void Notice(Companion c, string key, object args)
        {
            c.overnightOutingNotice = key;
            c.overnightOutingNoticeArgs = args;
        }

        // Shows the overnight notice once and hands back the summary.
        private string TakeOvernightOuting(Companion c)
        {
            // Fields are read and then cleared, so a second call returns null and shows no notice;
            // the message is shown once.
            string summary = c.overnightOutingSummary;
            string notice = c.overnightOutingNotice;
            object noticeArgs = c.overnightOutingNoticeArgs;
            c.overnightOutingSummary = null;
            c.overnightOutingNotice = null;
            c.overnightOutingNoticeArgs = null;
            if (notice != null)
                Net.Screen.Say(notice, noticeArgs, "LightYellow");
            return summary;
        }

        private void ResetOutingDaily(Companion c)
        {
            // isFollowing is set only for a companion that was out, so one left waiting elsewhere
            // is not forced to follow.
            if (c.isOuting) c.isFollowing = true;
            c.isOuting = false;
            c.outingDeparting = false;
            c.outingFishingTrip = false;
            c.outingFishingStay = false;
            c.errandTask = null;
            c.gatherTask = null;
            c.outingEncounterFired = false;
            // A zero cooldown lets a new outing start at any time on the new day.
            c.outingCooldownUntil = 0;
            c.outingSeenNpcs.Clear();
            // Travel state is reset every day, unlike EndOuting, which resets it only while travel
            // is active.
            ResetErrandTravel(c, NpcOf(c));
        }

        // Remember the villagers (not companions) at the outing spot.
        private void SampleOutingNpcs(Companion c)
        {
            // Sampling is skipped when no outing is active, and when the destination name does not
            // resolve to a location.
            if (!c.isOuting) return;
            GameLocation loc = Game1.getLocationFromName(c.outingLocationName);
            if (loc == null) return;
            foreach (NPC npc in loc.characters)
            {
                // Other companions are excluded by looking up the NPC's name in the companion
                // registry; only NPCs the game marks as villagers are kept, by display name.
                if (npc != null && Net.Companions.ByNpc(npc.Name) == null && npc.IsVillager)
                    c.outingSeenNpcs.Add(npc.displayName);
            }
        }

        private string BuildOutingSummary(Companion c, int? endTime = null)
        {
            // An empty list becomes "nobody in particular" so the summary always names who was
            // around.
            string seen = c.outingSeenNpcs.Count > 0 ? string.Join(", ", c.outingSeenNpcs) : "nobody in particular";
            // outingFishingStay adds a prefix saying she stayed behind, which is why EndOuting
            // builds this summary before clearing that flag.
            string stayed = c.outingFishingStay ? "stayed behind when she walked off, " : "";
            return $"{stayed}{c.outingPlaceDisplay} ({c.outingLocationName}), "
                + $"{FormatGameTime(c.outingStartTime)}~{FormatGameTime(endTime ?? Game1.timeOfDay)}, "
                + $"villagers around: {seen}";
        }

        // 1330 -> "13:30"
        private static string FormatGameTime(int t)
        {
            // Minutes are zero-padded to two digits, so 605 gives "6:05"; times past midnight keep
            // counting, so 2600 gives "26:00".
            return $"{t / 100}:{t % 100:D2}";
        }

        private static bool IsTileClear(GameLocation loc, Vector2 tile)
        {
            // A tile counts as clear only if it is on the map and passes the game's item-placement
            // test with the collision masks given here.
            return loc.isTileOnMap(tile)
                && loc.CanItemBePlacedHere(tile, false, CollisionMask.All, ~CollisionMask.Objects, false, false);
        }

        private static bool TryFindClearTile(GameLocation loc, out Vector2 tile)
        {
            // Up to 50 random tiles are tried; if none is clear the method reports false and
            // returns Vector2.Zero.
            for (int tries = 0; tries < 50; tries++)
            {
                Vector2 candidate = loc.getRandomTile();
                if (IsTileClear(loc, candidate))
                {
                    tile = candidate;
                    return true;
                }
            }
            tile = Vector2.Zero;
            return false;
        }

        // =====================================================================
        // DEBUG COMMANDS  (console commands; press ~ in-game)
        // =====================================================================

        // Player's own companion, or null. Only the host resolves commands,
        // and only a companion he owns — his own.
        private Companion DebugCompanion()
        {
            // Commands are ignored with no message before a save is loaded; non-host players get a
            // log line explaining why.
            if (!Context.IsWorldReady) return null;
            if (!Net.Side.World) { Monitor.Log("[debug] koa_* test commands only work on the host", LogLevel.Info); return null; }
            return Net.Companions.Mine;
        }

        private void DebugPassiveCommand(string command, string[] args)
        {
            Companion c = DebugCompanion();
            if (c == null) return;
            // Sends a passive observation request with no extra context, then echoes a
            // confirmation in chat.
            RequestFor(c, "passive_observation", null, null, null);
            Game1.chatBox.addMessage(I18n.Get("debug.passive", null), Color.Gray);
        }

        // <place> [duration]
        private void DebugGoOutCommand(string command, string[] args)
        {
            Companion c = DebugCompanion();
            if (c == null) return;
            // With no argument the place defaults to "town".
            string place = args != null && args.Length > 0 ? args[0] : "town";
            NPC npc = NpcOf(c);
            // The lowercased name decides whether this is a known outing place (go_out) or a free
            // hang-out, but the action keeps the name as typed.
            string action = OutingPlaces.ContainsKey(place.ToLower()) ? "go_out:" + place : "hang_out:" + place;
            // The optional second argument is the duration; a missing or unparsable value gives
            // null.
            double? duration = args != null && args.Length > 1 && double.TryParse(args[1], out double parsed)
                ? parsed
                : null;
            HandleOutingAction(c, npc, action, duration);
            // HandleOutingAction gives no direct result here, so a companion still not outing
            // afterwards is taken as failure.
            if (!c.isOuting)
                Game1.chatBox.addMessage(I18n.Get("debug.outing-failed", null), Color.Gray);
        }

        private void DebugReturnCommand(string command, string[] args)
        {
            Companion c = DebugCompanion();
            if (c == null) return;
            if (!c.isOuting)
            {
                Game1.chatBox.addMessage(I18n.Get("debug.not-outside", null), Color.Gray);
                return;
            }
            // Ends like a normal return: warped back to the player, with the AI report sent, and
            // walking in through a nearby door allowed.
            EndOuting(c, true, true, false);
        }

        // <shop> <item name...> [quantity]
        private void DebugErrandCommand(string command, string[] args)
        {
            // A shop and at least one item word are required; shorter input is ignored silently.
            if (args == null || args.Length < 2) return;
            Companion c = DebugCompanion();
            if (c == null) return;
            string shop = args[0].ToLower();
            int qty = 1;
            string item;
            // A trailing number counts as the quantity only with three or more arguments:
            // ["pierre", "Parsnip", "Seeds", "5"] gives item "Parsnip Seeds" x5, while ["pierre",
            // "5"] gives item "5" x1.
            if (args.Length >= 3 && int.TryParse(args[args.Length - 1], out int parsed))
            {
                qty = parsed;
                item = string.Join(" ", args, 1, args.Length - 2);
            }
            else
            {
                item = string.Join(" ", args, 1, args.Length - 1);
            }
            ErrandTask task = new ErrandTask
            {
                shopKey = shop,
                itemNames = new[] { item },
                quantities = new[] { qty },
            };
            // Failure is judged afterwards by whether the companion is now on an outing.
            StartErrand(c, task);
            if (!c.isOuting)
                Game1.chatBox.addMessage(I18n.Get("debug.errand-failed", null), Color.Gray);
        }

        // <resource> [quantity]
        private void DebugGatherCommand(string command, string[] args)
        {
            if (args == null || args.Length < 1) return;
            Companion c = DebugCompanion();
            if (c == null) return;
            string key = args[0].ToLower();
            // qty stays 0 without a second argument, and TryParse also leaves 0 when the text is
            // not a number.
            int qty = 0;
            if (args.Length >= 2)
                int.TryParse(args[1], out qty);
            // Unknown keys list the catalog's keys in chat and start nothing.
            if (!GatherCatalog.TryGetValue(key, out GatherResource resource))
            {
                string known = string.Join(", ", GatherCatalog.Keys);
                Game1.chatBox.addMessage(I18n.Get("debug.unknown-resource", new { resource = key, known = known }), Color.Gray);
                return;
            }
            StartGatherErrand(c, new GatherTask { resourceKey = key, requestedQty = qty, displayName = resource.Display });
            if (!c.isOuting)
                Game1.chatBox.addMessage(I18n.Get("debug.gather-failed", null), Color.Gray);
        }

        // Nearest clear tile in rings of up to 3 tiles around anchor; anchor itself if none.
        private static Vector2 FindClearTileNear(GameLocation loc, Vector2 anchor)
        {
            // Checks square rings of growing size around the anchor, so nearer tiles are tried
            // first.
            for (int ring = 1; ring <= 3; ring++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        // Only the ring's border is checked (8, 16 and 24 tiles for rings 1 to 3),
                        // because inner tiles belong to earlier rings.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        Vector2 tile = new Vector2(anchor.X + dx, anchor.Y + dy);
                        if (IsTileClear(loc, tile))
                            return tile;
                    }
                }
            }
            // The anchor is returned unchecked, so it may itself be blocked.
            return anchor;
        }

        // ---------------------------------------------------------------------
        // koa_party  (fake friends at the table, for testing multiplayer)
        // ---------------------------------------------------------------------

        private void PartyCommand(string command, string[] args)
        {
            // Fake friends are managed only by the host in a loaded save.
            if (!Context.IsWorldReady || !Net.Side.World)
            {
                Monitor.Log("[party] koa_party only works on the host, in a loaded save", LogLevel.Info);
                return;
            }
            // No argument means "list"; the subcommand is lowercased, but the friend and companion
            // names after it are used as typed.
            string sub = args.Length != 0 ? args[0].ToLowerInvariant() : "list";
            switch (sub)
            {
                case "fake":
                    if (args.Length < 3)
                    {
                        Monitor.Log("[party] usage: koa_party fake <friend> <companion> [look]", LogLevel.Info);
                        return;
                    }
                    // A null result from AddFake is read as the friend already being present.
                    if (Net.Companions.AddFake(args[1], args[2], args.Length > 3 ? args[3] : null) == null)
                        Monitor.Log("[party] " + args[1] + " is already at the table", LogLevel.Info);
                    return;
                case "leaves":
                case "remove":
                    // leaves and remove share the same lookup; RemoveFake is told which of the two
                    // was used.
                    Companion fake = PickFake(args);
                    if (fake != null)
                        Net.Companions.RemoveFake(fake, sub == "leaves");
                    return;
                case "says":
                    Says(args);
                    return;
                case "list":
                    foreach (Companion c in Net.Companions.All)
                    {
                        // Fake entries show the friend's name and the owner of the carrier they
                        // come through; real entries show their owner.
                        string who = c.IsFake
                            ? c.FriendName + " (fake, through " + Net.Companions.OwnerNameOf(c.Carrier) + ")"
                            : Net.Companions.OwnerNameOf(c.Owner);
                        Monitor.Log($"[party] {who}: {c.NpcName} '{c.DisplayName}' look={c.Look} "
                            + $"koa={(Net.Companions.KoaAlive(c.Owner) ? "alive" : "dead")} here={(c.Spawned ? "yes" : "no")}",
                            LogLevel.Info);
                    }
                    return;
                default:
                    Monitor.Log("[party] usage: koa_party fake <friend> <companion> [look] | leaves [friend] | remove [friend] | says [friend] <words> | list", LogLevel.Info);
                    return;
            }
        }

        // says [friend] <words>; the friend may be left out when only one is at the table.
        private void Says(string[] args)
        {
            List<Companion> fakes = Net.Companions.Fakes;
            Companion fake = null;
            int wordsFrom = 1;
            // args[1] is looked up as a friend only when there are words after it; with only one
            // fake present, an unmatched first word stays part of the speech.
            if (args.Length > 2)
                fake = Net.Companions.FakeOf(args[1]);
            if (fake != null)
                wordsFrom = 2;
            else if (fakes.Count == 1)
                fake = fakes[0];
            if (fake == null)
            {
                Monitor.Log(fakes.Count == 0
                    ? "[party] no fake friend at the table; koa_party fake <friend> <companion> first"
                    : "[party] say which one first: koa_party says <" + string.Join(" | ", fakes.Select(f => f.FriendName)) + "> <words>",
                    LogLevel.Info);
                return;
            }
            // Words are joined from wordsFrom on; an empty or blank result prints the usage
            // instead.
            string words = string.Join(" ", args.Skip(wordsFrom)).Trim();
            if (words.Length == 0)
            {
                Monitor.Log("[party] usage: koa_party says [friend] <words>", LogLevel.Info);
                return;
            }
            // The line is shown on screen and also passed to table talk under the fake's owner, as
            // if that person had spoken it.
            Net.Screen.Say("party.says", new { friend = fake.FriendName, words = words }, "White");
            Net.TableTalk.Person(fake.Owner, fake.FriendName, words);
        }

        private Companion PickFake(string[] args)
        {
            // An explicit name is looked up and returned even when it matches nothing, logged, so
            // a wrong name never falls back to the only fake.
            if (args.Length > 1)
            {
                Companion named = Net.Companions.FakeOf(args[1]);
                if (named == null)
                    Monitor.Log("[party] no fake friend called " + args[1], LogLevel.Info);
                return named;
            }
            List<Companion> fakes = Net.Companions.Fakes;
            // With no name given, a lone fake is picked; with zero or several, the choices are
            // logged and null returned.
            if (fakes.Count == 1)
                return fakes[0];
            Monitor.Log(fakes.Count == 0
                ? "[party] no fake friend at the table"
                : "[party] say which one: " + string.Join(", ", fakes.Select(f => f.FriendName)),
                LogLevel.Info);
            return null;
        }

        // ---------------------------------------------------------------------
        // Inventory reactions: crafting, shipping, rare finds, placed furniture
        // ---------------------------------------------------------------------

        private void OnInventoryChanged(object sender, InventoryChangedEventArgs e)
        {
            // Changes made while a gift is being returned are ignored, as are changes before the
            // world is ready.
            if (S.isProcessingGiftReturn) return;
            if (!Context.IsWorldReady) return;

            IClickableMenu menu = Game1.activeClickableMenu;
            // Any open menu other than the game menu or crafting page stops all reactions; with no
            // menu open the handler continues.
            if (menu != null && !(menu is GameMenu) && !(menu is CraftingPage)) return;

            // Crafting is detected from the menu: the crafting tab of the game menu, or a
            // standalone crafting page.
            bool crafting = (menu is GameMenu gameMenu && gameMenu.currentTab == GameMenu.craftingTab)
                || menu is CraftingPage;
            if (crafting && e.Added.Any())
            {
                foreach (Item item in e.Added)
                {
                    if (item == null) continue;
                    bool notable = item.salePrice(false) > 200 || item.Name.Contains("Bomb") || item.Name.Contains("Ring");
                    // Notable crafts always qualify; others have a 30% chance; the first
                    // qualifying item sends one request and the whole handler returns.
                    if (notable || Game1.random.NextDouble() < 0.3)
                    {
                        SafeRequestAI("player_crafted", item.DisplayName, $"I just crafted {item.DisplayName} (x{item.Stack}).", null);
                        return;
                    }
                }
            }

            // The bin count is compared with the last seen count to detect a newly shipped item,
            // taken as the last one in the bin.
            var bin = Game1.getFarm().getShippingBin(Game1.player);
            int binCount = bin.Count;
            if (binCount > S.lastShippedCount)
            {
                Item shipped = bin.Last();
                if (shipped != null)
                {
                    // Price times stack is computed as long so a large stack cannot overflow int.
                    long value = (long)shipped.salePrice(false) * shipped.Stack;
                    string text = $"I just shipped {shipped.DisplayName} (x{shipped.Stack}). Estimated Value: {value}g.";
                    // Only shipments worth over 500g, or with "Shard" in the name, are reported;
                    // the count is updated either way.
                    if (value > 500L || shipped.Name.Contains("Shard"))
                        SafeRequestAI("item_shipped", shipped.DisplayName, text, null);
                }
                S.lastShippedCount = binCount;
                return;
            }
            // When the bin shrinks, the stored count is lowered so the next addition is detected
            // correctly.
            if (binCount < S.lastShippedCount)
                S.lastShippedCount = binCount;

            foreach (Item item in e.Added)
            {
                if (item == null) continue;
                bool valuable = item.salePrice(false) > 1000 || item.Name.Contains("Prismatic") || item.Name.Contains("Diamond");
                // Each valuable item gets its own 40% roll, so one event can send several
                // requests.
                if (valuable && Game1.random.NextDouble() < 0.4)
                    SafeRequestAI("item_obtained", item.DisplayName, "I just found a " + item.DisplayName + "!", null);
            }

            foreach (Item item in e.Removed)
            {
                if (item == null) continue;
                // seeds, fertilizer, bait and explosives are used up, not placed
                int category = item.Category;
                if (category == -74 || category == -19 || category == -21
                    || item.Name.Contains("Bomb") || item.Name.Contains("Explosive")) continue;

                // An item removed from the inventory because it was just worn is not a placement,
                // so worn rings, boots, hats and clothing are skipped.
                bool equipped = false;
                Farmer player = Game1.player;
                if (item is Ring && (player.leftRing.Value == item || player.rightRing.Value == item))
                    equipped = true;
                else if (item is Boots && player.boots.Value == item)
                    equipped = true;
                else if (item is Hat && player.hat.Value == item)
                    equipped = true;
                else if (item is Clothing && (player.shirtItem.Value == item || player.pantsItem.Value == item))
                    equipped = true;
                else if (item.Category == -999)
                {
                    try
                    {
                        // For items in category -999, the player's trinket list is read by
                        // reflection; if that fails, the exception is swallowed and the item
                        // counts as not equipped.
                        object trinkets = Helper.Reflection.GetField<object>(player, "trinketItems", true).GetValue();
                        if (trinkets is IEnumerable list)
                        {
                            foreach (object trinket in list)
                            {
                                if (trinket == item)
                                {
                                    equipped = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (equipped) continue;

                bool menuOpen = Game1.activeClickableMenu != null;
                bool decoration = item is Furniture || item is Wallpaper
                    || (item is StardewValley.Object obj && obj.bigCraftable.Value);
                // Only furniture, wallpaper or big craftables removed with no menu open, in a
                // decoratable location or one whose name contains "House", count as placed
                // decorations.
                if (decoration && !menuOpen
                    && (Game1.currentLocation is DecoratableLocation || Game1.currentLocation.Name.Contains("House")))
                {
                    SafeRequestAI("placed_furniture", item.DisplayName,
                        "I just placed a decoration furniture " + item.DisplayName + " in our house.", null);
                }
            }
        }
    }
}
