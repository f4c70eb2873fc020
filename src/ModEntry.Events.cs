using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Tools;
using SObject = StardewValley.Object;
using StardewValley.Menus;
using xTile.Dimensions;
using System.Xml.Serialization;
using StardewValley.Inventories;
using StardewValley.Extensions;
using StardewValley.GameData;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Pathfinding;

namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        /// <summary>
        /// Clears every escort flag and counter on the companion and cancels any pending confirm
        /// prompt. OnDayStarted calls it for each companion, so no escort carries over into a new
        /// day.
        /// </summary>
        private void ResetEscortDaily(Companion c)
        {
            // The old state is read before it is cleared, so the light-off effect goes out only
            // for a companion that really was escorting.
            bool wasOut = c.isEscorting;
            c.isEscorting = false;
            c.escortWaitingAtExit = false;
            c.escortStartDelay = 0;
            c.escortPlayerLagging = false;
            c.escortWarpPending = false;
            c.escortEndCountdown = 0;
            c.escortCeremonyTicks = 0;
            CancelEscortConfirm(c);
            if (wasOut)
                Net.Screen.Effect(c, "escortLightOff");
        }

        /// <summary>
        /// Arms the confirm prompt with a start delay and an overall timeout. A second call while a
        /// prompt is already pending returns early and does not restart either counter.
        /// </summary>
        private void QueueEscortConfirm()
        {
            var s = S;
            if (s.escortConfirmPending) return;
            s.escortConfirmPending = true;
            s.escortConfirmDelay = ESCORT_CONFIRM_DELAY_TICKS;
            s.escortConfirmTimeout = ESCORT_CONFIRM_TIMEOUT_TICKS;
        }

        /// <summary>
        /// Clears the pending prompt and both counters. The "escort-no" panel message is sent only
        /// when a prompt was actually pending and the caller asks for it, so repeated drops
        /// announce nothing extra.
        /// </summary>
        private void DropEscortConfirm(bool tellWorld)
        {
            var s = S;
            bool wasPending = s.escortConfirmPending;
            s.escortConfirmPending = false;
            s.escortConfirmDelay = 0;
            s.escortConfirmTimeout = 0;
            if (wasPending && tellWorld) Net.World.Panel("escort-no");
        }

        private static bool ScreenAtHome()
            => Game1.currentLocation != null && Game1.currentLocation == Utility.getHomeOfFarmer(Game1.player);

        /// <summary>
        /// Runs the pending prompt one tick at a time. It first cancels the prompt if the player is
        /// home or the companion is not here. Then it spends one tick of timeout, then one tick of
        /// delay. The timeout keeps counting during the delay and while menus block the prompt, so
        /// the delay only eats into the same window.
        /// </summary>
        private void TickEscortConfirm()
        {
            var s = S;
            if (!s.escortConfirmPending) return;
            if (ScreenAtHome() || MyNpcHere() == null)
            {
                DropEscortConfirm(tellWorld: true);
                return;
            }
            // A prefix decrement: a timeout of 1 expires on the first tick that reaches this
            // check.
            if (--s.escortConfirmTimeout <= 0)
            {
                Monitor.Log("[Escort] confirm prompt timed out, dropping", LogLevel.Debug);
                DropEscortConfirm(tellWorld: true);
                return;
            }
            if (s.escortConfirmDelay > 0) { s.escortConfirmDelay--; return; }

            // The prompt waits, without being dropped, while any menu, dialogue, event, minigame,
            // day change or festival is up, until the timeout runs out.
            if (Game1.activeClickableMenu != null || Game1.dialogueUp || Game1.eventUp
                || Game1.currentMinigame != null || Game1.newDay || Game1.isFestival())
                return;

            // The prompt is cleared silently before it is shown, so the next tick does not show it
            // again. The answer callback sends the outcome itself.
            DropEscortConfirm(tellWorld: false);
            ShowEscortConfirm();
        }

        /// <summary>
        /// Asks the local player to confirm the escort. Only the "KOA_Escort_Yes" key counts as
        /// consent. Any other answer key sends "escort-no" and prints a declined notice in chat.
        /// </summary>
        private void ShowEscortConfirm()
        {
            string name = MyCompanionName;
            Response[] options = new Response[]
            {
                new Response("KOA_Escort_Yes", I18n.Get("escort.confirm-yes")),
                new Response("KOA_Escort_No", I18n.Get("escort.confirm-no")),
            };
            Game1.currentLocation.createQuestionDialogue(
                I18n.Get("escort.confirm", new { name }),
                options,
                delegate(Farmer who, string answer)
                {
                    if (answer == "KOA_Escort_Yes")
                        Net.World.Panel("escort");
                    else
                    {
                        Net.World.Panel("escort-no");
                        Game1.chatBox.addMessage(I18n.Get("escort.declined", new { name }), Color.LightPink);
                    }
                }
            );
        }

        /// <summary>
        /// Warps the local player to the entry tile of their own farmhouse.
        /// </summary>
        private void EscortWarpHome()
        {
            FarmHouse home = Utility.getHomeOfFarmer(Game1.player);
            Point entry = home.getEntryLocation();
            Game1.warpFarmer(home.NameOrUniqueName, entry.X, entry.Y, false);
        }

        /// <summary>
        /// Makes the companion glow and places a lantern light at its position. Any earlier escort
        /// light is removed first, so only one id is ever tracked in S.escortLightId.
        /// </summary>
        private void AttachEscortLight()
        {
            NPC npc = MyNpcHere();
            if (npc == null) return;

            RemoveEscortLight();

            npc.startGlowing(new Color(255, 200, 100), border: false, 0.02f);

            // The id is built from the NPC name, so it is stable for the same companion.
            // UpdateEscortLight and RemoveEscortLight look the light up by this id.
            string id = "KOA_Escort_" + npc.Name;
            var lightSource = new LightSource(id, LightSource.lantern, npc.Position, 5f, Color.Black);
            Game1.currentLightSources[id] = lightSource;
            S.escortLightId = id;
        }

        /// <summary>
        /// Moves the light to the NPC's current position. It does nothing if no id is stored or the
        /// light is no longer in Game1.currentLightSources.
        /// </summary>
        private void UpdateEscortLight()
        {
            var id = S.escortLightId;
            if (id == null || !Game1.currentLightSources.TryGetValue(id, out var ls)) return;
            NPC npc = MyNpcHere();
            if (npc != null) ls.position.Value = npc.Position;
        }

        /// <summary>
        /// Removes the tracked light and stops the glow. When no id is stored, the glow is left
        /// untouched.
        /// </summary>
        private void RemoveEscortLight()
        {
            var id = S.escortLightId;
            if (id == null) return;
            Game1.currentLightSources.Remove(id);
            S.escortLightId = null;
            MyNpcHere()?.stopGlowing();
        }

        /// <summary>
        /// Prefers the cached NPC, but only while it is placed in a location and still carries the
        /// companion's NPC name. Otherwise it resolves the NPC through NpcOf.
        /// </summary>
        private NPC GetEscortCompanion(Companion c)
        {
            NPC candidate = c._cachedTargetNPC;
            if (candidate?.currentLocation != null && candidate.Name == c.NpcName)
                return candidate;
            return NpcOf(c);
        }

        /// <summary>
        /// Returns the warp leading to targetLoc that is nearest to fromTile, using squared
        /// distance. On a tie the first warp in the list is kept. Example: from (10,5), warps at
        /// (0,5) with distance² 100 and at (10,20) with distance² 225 give the first one. It
        /// returns null when no warp matches.
        /// </summary>
        private static Warp? FindBestWarpTo(GameLocation location, string targetLoc, Vector2 fromTile)
        {
            if (location?.warps == null) return null;
            Warp? best = null;
            float bestDist = float.MaxValue;
            foreach (Warp w in location.warps)
            {
                // Map names are compared without regard to case.
                if (!string.Equals(w.TargetName, targetLoc, StringComparison.OrdinalIgnoreCase))
                    continue;
                float dist = Vector2.DistanceSquared(new Vector2(w.X, w.Y), fromTile);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = w;
                }
            }
            return best;
        }

        /// <summary>
        /// Pulls a warp tile at least two tiles inside the map edges. Example on a 40×30 map: a
        /// warp at (39,0) becomes (37,2), because x ≥ 38 maps to 37 and y ≤ 1 maps to 2.
        /// </summary>
        private static Point GetInwardTarget(Warp w, GameLocation loc)
        {
            int width = loc.Map.Layers[0].LayerWidth;
            int height = loc.Map.Layers[0].LayerHeight;
            int x = w.X;
            int y = w.Y;
            if (y <= 1) y = 2;
            else if (y >= height - 2) y = height - 3;
            if (x <= 1) x = 2;
            else if (x >= width - 2) x = width - 3;
            return new Point(x, y);
        }

        /// <summary>
        /// Picks the facing for arrival from the edge the warp sits on. Top is tested first, then
        /// bottom, left and right, so a corner warp at (0,0) gives up. A warp away from every edge
        /// defaults to down.
        /// </summary>
        private static int GetEdgeFacing(Warp w, GameLocation loc)
        {
            int locWidth = loc.Map.Layers[0].LayerWidth;
            int locHeight = loc.Map.Layers[0].LayerHeight;

            if (w.Y <= 1) return StardewValley.Game1.up;
            if (w.Y >= locHeight - 2) return StardewValley.Game1.down;
            if (w.X <= 1) return StardewValley.Game1.left;
            if (w.X >= locWidth - 2) return StardewValley.Game1.right;
            return StardewValley.Game1.down;
        }

        /// <summary>
        /// Starts one hop of the escort: the NPC walks to the warp that leads to the next map in
        /// EscortNextHop. Arriving sets escortWaitingAtExit through the controller callback.
        /// Reaching the map named "FarmHouse" ends the escort. A missing location, an unrouted map
        /// or a missing warp falls back to FallbackWarpHome.
        /// </summary>
        private void BeginEscortLeg(Companion c, NPC npc)
        {
            if (npc?.currentLocation == null)
            {
                Monitor.Log("[Escort] npc.currentLocation is null, falling back", LogLevel.Warn);
                FallbackWarpHome(c, npc!);
                return;
            }

            // These flags belong to the previous hop, so they are cleared before a new path can
            // set them again.
            c.escortWaitingAtExit = false;
            c.escortPlayerLagging = false;
            string mapName = npc.currentLocation.Name;
            Monitor.Log($"[Escort] BeginEscortLeg: map={mapName} npcTile={npc.Tile}", LogLevel.Debug);

            if (mapName == "FarmHouse")
            {
                EndEscort(c, npc);
                return;
            }

            if (!EscortNextHop.TryGetValue(mapName, out string? nextMap))
            {
                Monitor.Log($"[Escort] map '{mapName}' not in route table, falling back", LogLevel.Warn);
                FallbackWarpHome(c, npc);
                return;
            }

            Warp? targetWarp = FindBestWarpTo(npc.currentLocation, nextMap, npc.Tile);
            if (targetWarp == null)
            {
                Monitor.Log($"[Escort] no warp from {mapName} to {nextMap}, falling back", LogLevel.Warn);
                FallbackWarpHome(c, npc);
                return;
            }

            int facingOnArrival = GetEdgeFacing(targetWarp, npc.currentLocation);
            var startPt = new Point((int)npc.Tile.X, (int)npc.Tile.Y);

            // Tries up to three goal tiles, starting at the warp and stepping inward. The first
            // goal that yields a path is kept and the method returns.
            foreach (Point target in GetInwardTargets(targetWarp, npc.currentLocation))
            {
                npc.controller = new PathFindController(
                    npc,
                    npc.currentLocation,
                    target,
                    facingOnArrival,
                    (ch, loc) => { c.escortWaitingAtExit = true; },
                    ESCORT_PATH_LIMIT
                );

                // When PathFindController finds no route, the schedule pathfinder is tried from
                // the NPC's tile. Its path is accepted only if every tile is dry and passable;
                // otherwise the next goal is tried.
                if ((npc.controller.pathToEndPoint == null || npc.controller.pathToEndPoint.Count == 0))
                {
                    var exitPath = PathFindController.findPathForNPCSchedules(
                        startPt, target, npc.currentLocation, ESCORT_PATH_LIMIT, npc);
                    if (exitPath == null || exitPath.Count == 0 || !IsPathWalkable(exitPath, npc.currentLocation))
                        continue;
                    npc.controller.pathToEndPoint = exitPath;
                }

                Monitor.Log($"[Escort] warp at ({targetWarp.X},{targetWarp.Y}), " +
                            $"target=({target.X},{target.Y}), " +
                            $"path={npc.controller.pathToEndPoint.Count} steps", LogLevel.Debug);
                // A successful hop resets the retry count and the position and tick counters held
                // for stuck checks.
                c.escortPathRetries = 0;
                c.escortLastPos = npc.Position;
                c.escortStuckTicks = 0;
                return;
            }

            // Every goal failed, so the controller is cleared and the retry counter grows.
            // escortStartDelay is set to the retry delay. Once ESCORT_MAX_RETRIES failures
            // accumulate, the companion is warped home instead.
            npc.controller = null;
            c.escortPathRetries++;
            c.escortStartDelay = ESCORT_RETRY_DELAY_TICKS;
            Monitor.Log($"[Escort] pathfinding failed ({c.escortPathRetries}/{ESCORT_MAX_RETRIES})", LogLevel.Warn);
            if (c.escortPathRetries >= ESCORT_MAX_RETRIES)
                FallbackWarpHome(c, npc);
        }

        /// <summary>
        /// Rejects a path if any tile is water or not passable.
        /// </summary>
        private static bool IsPathWalkable(System.Collections.Generic.IEnumerable<Point> path, GameLocation loc)
        {
            foreach (Point p in path)
            {
                if (loc.isWaterTile(p.X, p.Y)) return false;
                if (!loc.isTilePassable(new Location(p.X, p.Y), Game1.viewport)) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds up to three goal tiles, from the warp tile inward. A warp on row 0 or the last
        /// row steps vertically. Otherwise a warp on column 0 or the last column steps
        /// horizontally. Example: height 30 and a warp at (12,30) clamp to (12,29) and give
        /// (12,29), (12,28), (12,27). A warp away from the edges gives the same point three times,
        /// which the duplicate check reduces to one.
        /// </summary>
        private static System.Collections.Generic.List<Point> GetInwardTargets(Warp w, GameLocation loc)
        {
            int width = loc.Map.Layers[0].LayerWidth;
            int height = loc.Map.Layers[0].LayerHeight;
            int baseX = Math.Clamp(w.X, 0, width - 1);
            int baseY = Math.Clamp(w.Y, 0, height - 1);

            int inwardDx = 0, inwardDy = 0;
            if (w.Y <= 0) inwardDy = 1;
            else if (w.Y >= height - 1) inwardDy = -1;
            else if (w.X <= 0) inwardDx = 1;
            else if (w.X >= width - 1) inwardDx = -1;

            var targets = new System.Collections.Generic.List<Point>();
            for (int step = 0; step < 3; step++)
            {
                Point p = new Point(
                    Math.Clamp(baseX + inwardDx * step, 0, width - 1),
                    Math.Clamp(baseY + inwardDy * step, 0, height - 1)
                );
                if (!targets.Contains(p))
                    targets.Add(p);
            }
            return targets;
        }

        /// <summary>
        /// Tells the server that the day was saved.
        /// </summary>
        private void OnGameSaved(object? sender, SavedEventArgs e) => SendCommandToServer("/api/save-day");

        /// <summary>
        /// On the world side, guest companions are packed up before the save is written.
        /// </summary>
        private void OnSaving(object? sender, SavingEventArgs e)
        {
            if (Net.Side.World) Net.Companions.PackUpGuests();
        }

        /// <summary>
        /// Sends load-day and loads the sprite registry on every side. Once the world is ready, it
        /// records the shipping-bin baseline. Only the world side then migrates chests, seats the
        /// host's companion and rebuilds the romance baseline.
        /// </summary>
        private void OnSaveLoaded(object? sender, SaveLoadedEventArgs e)
        {
            SendCommandToServer("/api/load-day");
            SpriteExtRegistry.Load(Helper, Monitor);
            if (!Context.IsWorldReady) return;
            var shippingBin = Game1.getFarm().getShippingBin(Game1.player);
            S.lastShippedCount = shippingBin.Count;
            if (!Net.Side.World) return;
            MigrateLegacyBackpackChests();
            Companion primary = Net.Companions.SeatHost();
            EnforceSingleCompanion(primary);
            // The romance cache and pending events are cleared and the ready flag is reset, so the
            // firstScan pass records a new baseline.
            primary._romanceStatusCache.Clear();
            primary._romanceBaselineReady = false;
            primary._pendingRomanceEvents.Clear();
            ScanRomanceChanges(primary, firstScan: true);
        }

        /// <summary>
        /// World side only: each companion's outing is settled for the night, then guests are
        /// packed up.
        /// </summary>
        private void OnDayEnding(object? sender, DayEndingEventArgs e)
        {
            if (!Net.Side.World) return;
            foreach (Companion c in Net.Companions.All)
                SettleOutingOvernight(c);
            Net.Companions.PackUpGuests();
        }

        private void OnDayStarted(object? sender, DayStartedEventArgs e)
        {
            // Per-screen daily counters are reset, and the shipping-bin count becomes the new
            // baseline.
            var s = S;
            s.DailyTrashCount = 0;
            s.DailyKissCount = 0;
            s.DailyHugCount = 0;
            s.TalkedNPCsToday.Clear();
            if (Context.IsWorldReady)
            {
                var shippingBin = Game1.getFarm().getShippingBin(Game1.player);
                s.lastShippedCount = shippingBin.Count;
            }
            if (s.mirror != null) KissModCompat.EnsureRomanceState(s.mirror.npc);

            // The perfection celebration fires at most once per save. The modData key is written
            // before the request is scheduled, so later days skip it.
            if (Game1.player.mailReceived.Contains("Farm_Eternal")
                && !Game1.player.modData.ContainsKey("KOA_PerfectionCelebrated"))
            {
                Game1.player.modData["KOA_PerfectionCelebrated"] = "true";
                int seat = Net.Side.Screen;
                // The seat is captured now. After the 15-second delay, the work is handed to
                // Net.GameThread for that seat; OnUpdateTicked drains that queue each tick.
                Task.Delay(15000).ContinueWith(_ => Net.GameThread.Run(seat, () =>
                    SafeRequestAI("perfection_achieved", null)));
            }

            if (!Net.Side.World) return;

            // The remaining reset is world-side only: guests are reseated with a broadcast, then
            // each companion's daily state is cleared.
            Net.Companions.SeatGuestsAgain(broadcast: true);
            foreach (Companion c in Net.Companions.All)
            {
                c.hasTriggeredUrgentReturn = false;
                c.lateNightWarningStage = 0;
                ResetEscortDaily(c);
                ResetOutingDaily(c);
                ResetBedtimeDaily(c);
                EnforceSingleCompanion(c);
                ScanRomanceChanges(c, firstScan: false);
                c.hasSaidGoodnight = false;
                // The overnight outing is taken before the greeting is scheduled and passed into
                // the morning greeting.
                string? overnightOuting = TakeOvernightOuting(c);

                // Only the owner id is captured. The companion is looked up again after two
                // seconds, so a companion that is gone by then gets no greeting.
                long owner = c.Owner;
                int seat = Net.Side.Screen;
                Task.Delay(2000).ContinueWith(_ => Net.GameThread.Run(seat, () =>
                {
                    Companion? mine = Net.Companions.Get(owner);
                    if (mine != null) RequestFor(mine, "morning_greeting", null, null, overnightOuting);
                }));
            }
        }

        private void OnTimeChanged(object? sender, TimeChangedEventArgs e)
        {
            if (!Net.Side.World) return;
            foreach (Companion c in Net.Companions.All)
                CompanionTimeChanged(c, e);
        }

        /// <summary>
        /// Game times are hhmm values that run past 2400 after midnight, so 2500 is 1 AM. An outing
        /// ends at its end time or at OUTING_CURFEW. The goodnight line is said once between 2200
        /// and 2500, and only when the NPC is in the companion's location.
        /// </summary>
        private void CompanionTimeChanged(Companion c, TimeChangedEventArgs e)
        {
            ScanRomanceChanges(c, firstScan: false);

            if (c.isOuting)
            {
                if (e.NewTime >= c.outingEndTime || e.NewTime >= OUTING_CURFEW)
                {
                    EndOuting(c, true, true, false);
                }
            }

            GameLocation? loc = c.Here;
            if (loc == null) return;

            if (e.NewTime >= 2200 && e.NewTime < 2500 && !c.hasSaidGoodnight)
            {
                NPC? npc = NpcOf(c);
                if (npc != null && npc.currentLocation == loc)
                {
                    c.hasSaidGoodnight = true;
                    RequestFor(c, "night_greeting");
                }
            }

            // Mine warnings advance by at most one stage per time change because of the else-if
            // chain, and they wait while a reply is pending. Example: first reaching a mine at
            // 2440 with stage 0 gives stage 1 at 2440 and stage 2 at 2450. Stage 3 follows at
            // 2530.
            if (loc is MineShaft && c.pendingResponse == null)
            {
                int stage = c.lateNightWarningStage;
                if (stage < 1 && e.NewTime >= 2300) { c.lateNightWarningStage = 1; RequestFor(c, "late_night_mine", null, null, 1); }
                else if (stage < 2 && e.NewTime >= 2430) { c.lateNightWarningStage = 2; RequestFor(c, "late_night_mine", null, null, 2); }
                else if (stage < 3 && e.NewTime >= 2530) { c.lateNightWarningStage = 3; RequestFor(c, "late_night_mine", null, null, 3); }
            }

            // The urgent-return request fires once per day, from 2500 on, unless the companion's
            // location is a FarmHouse. OnDayStarted clears the flag.
            if (e.NewTime >= 2500 && !c.hasTriggeredUrgentReturn && !(loc is FarmHouse))
            {
                c.hasTriggeredUrgentReturn = true;
                RequestFor(c, "urgent_return");
            }
        }

        private void OnButtonPressed(object? sender, ButtonPressedEventArgs e)
        {
            if (!Context.IsWorldReady) return;
            if (e.Button == Config.PushToTalkKey)
            {
                ToggleSTTListening();
            }
            else if (e.Button == Config.CompanionPanelKey)
            {
                // The panel key toggles the panel: it closes the panel if open. Otherwise it opens
                // the panel, but only while the player is free.
                if (Game1.activeClickableMenu is CompanionPanel)
                    Game1.activeClickableMenu.exitThisMenu();
                else if (Context.IsPlayerFree)
                    Game1.activeClickableMenu = new CompanionPanel(this);
            }
            else if (e.Button == SButton.MouseRight || e.Button == SButton.ControllerA)
            {
                if (Game1.player.CurrentItem != null)
                    Game1.player.CurrentItem.canBeGivenAsGift();
            }
        }

        /// <summary>
        /// Marks a gift as being processed and sets a 60-tick ignore timer, one second at 60
        /// updates per second.
        /// </summary>
        public void TriggerGiftSafety()
        {
            S.isGiftingProcessing = true;
            S.giftIgnoreTimer = 60;
        }

        /// <summary>
        /// Runs on screen 0 each tick. It detaches the Windows IME context from the game window
        /// while auto-switching is on, no text box holds the keyboard, and the game is
        /// single-screen and loaded. It reattaches the default context when any of those stops
        /// holding. It acts only while the foreground window belongs to this thread. Any exception
        /// turns the guard off for the session.
        /// </summary>
        private void UpdateImeGuard()
        {
            if (imeGuardOff) return;
            try
            {
                bool needGuard = !Config.AutoImeSwitch
                    || !Context.IsWorldReady
                    || Context.IsSplitScreen
                    || Game1.keyboardDispatcher?.Subscriber != null;
                // The guard is needed and the context is already attached, so there is nothing to
                // change.
                if (needGuard && !imeDetached) return;

                IntPtr window = GetForegroundWindow();
                uint tid = window == IntPtr.Zero ? 0 : GetWindowThreadProcessId(window, out uint _);
                if (tid != GetCurrentThreadId())
                {
                    // Losing focus restarts the settle count, so changes wait
                    // IME_FOCUS_SETTLE_TICKS ticks after focus returns.
                    imeFocusTicks = 0;
                    // The warning is logged once, and only when the foreground window is in this
                    // process but on another thread.
                    if (tid != 0 && GetWindowThreadProcessId(window, out uint wpid) != 0 && wpid == Environment.ProcessId && !imeThreadWarned)
                    {
                        imeThreadWarned = true;
                        Monitor.Log("[IME] the game window belongs to another thread; the guard cannot reach it", LogLevel.Warn);
                    }
                    return;
                }
                if (imeFocusTicks < IME_FOCUS_SETTLE_TICKS) { imeFocusTicks++; return; }

                if (needGuard)
                {
                    // IACE_DEFAULT gives the window back its default input context.
                    ImmAssociateContextEx(window, IntPtr.Zero, IACE_DEFAULT);
                    imeDetached = false;
                    return;
                }

                // The context is detached only if the window has one. The handle from
                // ImmGetContext is released before the window is detached.
                IntPtr immContext = ImmGetContext(window);
                if (immContext == IntPtr.Zero) return;
                ImmReleaseContext(window, immContext);
                ImmAssociateContext(window, IntPtr.Zero);
                imeDetached = true;
                if (!imeAnnounced) { imeAnnounced = true; Monitor.Log("[IME] guard active", LogLevel.Info); }
            }
            catch (Exception ex)
            {
                imeGuardOff = true;
                Monitor.Log("[IME] guard off, imm32 is not usable: " + ex.Message, LogLevel.Warn);
            }
        }

        private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
        {
            // Calls are ordered by side. The IME guard runs only on screen 0. The game-thread
            // queue and both brain clients tick even before the world is ready. Per-screen work
            // follows, and only the world side moves companion bodies.
            if (Net.Side.Screen == 0)
                UpdateImeGuard();
            Net.GameThread.Drain(Monitor);
            Net.BrainClient.Tick();
            Net.Brain.Tick();
            if (!Context.IsWorldReady) return;
            Net.PeerCheck.Tick();
            TryPlayPendingAudio();
            Net.Mailbox.Collect(Monitor);
            ScreenTick(e);
            Net.Looks.Tick();
            if (!Net.Side.World) return;
            // Guests are reseated every 120 ticks, about two seconds, without a broadcast.
            if (e.IsMultipleOf(120))
                Net.Companions.SeatGuestsAgain(broadcast: false);

            Net.TableTalk.Tick();

            foreach (Companion c in Net.Companions.All)
                BodyTick(c, e);
        }

        /// <summary>
        /// True only on the owner's screen while an event or festival is running.
        /// </summary>
        private static bool HostScreenBusy(Companion c)
            => Net.Side.IsOwner(c.Owner)
               && (Game1.CurrentEvent != null || Game1.eventUp || Game1.isFestival());

        /// <summary>
        /// Updates one spawned companion for one tick. Owner warps are detected by comparing
        /// locations; the first tick only records a location. Fishing ends the tick early. Festival
        /// maps and a busy host screen skip replies and movement. A shared bed, when handled,
        /// replaces work, following and parking.
        /// </summary>
        private void BodyTick(Companion c, UpdateTickedEventArgs e)
        {
            if (!c.Spawned) return;
            Farmer? owner = c.Who;
            // A missing owner makes loc null, which the next check catches.
            GameLocation loc = owner?.currentLocation!;
            if (loc == null) return;
            if (loc != c.lastOwnerLocation)
            {
                GameLocation? previous = c.lastOwnerLocation;
                c.lastOwnerLocation = loc;
                if (previous != null) OnOwnerWarped(c, previous, loc);
            }
            // A wait for the AI that lasts longer than AWAITING_AI_TIMEOUT_SEC is abandoned and
            // the thinking indicator is cleared.
            if (c.awaitingAICount > 0 && (DateTime.Now - c.awaitingAIStart).TotalSeconds > AWAITING_AI_TIMEOUT_SEC)
            {
                c.awaitingAICount = 0;
                AICompanionMod.Net.Screen.Thinking(c, false);
            }
            if (e.IsMultipleOf(60))
                DispatchPendingRomanceEvents(c);
            FlushPickupNotice(c);

            // While fishing, the timer counts down once per tick and resolves the task at zero.
            // The early return skips following, escort and outing updates.
            if (c.isFishing)
            {
                        c.fishingTimer--;
                        if (c.fishingTimer <= 0) ResolveFishingTask(c);
                        else if (c.currentFisher != null)
                        {
                            if (c.currentFisher.FacingDirection != c.fishingFacing)
                                c.currentFisher.faceDirection(c.fishingFacing);
                            TrySetExtendedPose(c, c.currentFisher, "fish");
                        }
                return;
            }

            NPC? npc = RefreshNpc(c);

            if (npc != null && npc.currentLocation == loc)
                UpdateNPCMagnetism(c, npc);

            if (Net.Side.IsOwner(c.Owner) && npc != null
                && npc.currentLocation == loc
                && npc.Sprite?.CurrentAnimation != null)
            {
                KissModCompat.OnExternalAnimationDetected(npc);
                if (!c.kissExtPoseActive)
                    TryApplyKissExtPose(c, npc);
            }

            if (loc.Name.StartsWith("Festival")) return;

            if (HostScreenBusy(c)) return;

            // The reply is taken and its field cleared before processing, so one reply is handled
            // once. NextReply runs even when the reply has neither text nor action.
            if (c.pendingResponse != null)
            {
                AIResponse response = c.pendingResponse;
                c.pendingResponse = null;
                EndAwaitingAI(c);
                bool hasText = !string.IsNullOrWhiteSpace(response.text);
                bool hasAction = !string.IsNullOrWhiteSpace(response.action);
                if (hasText || hasAction)
                    ProcessAIResponse(c, response);
                NextReply(c);
            }

            if (c.extPoseLocked && !c.isFishing && !c.isWorking && !c.kissExtPoseActive && !IsFishingStay(c))
            {
                ResetExtendedAnimation(c, c._cachedTargetNPC!);
            }

            if (c.kissExtPoseActive && npc != null)
            {
                TickKissExtPose(c, npc);
            }

            if (!UpdateSharedBed(c, npc, e))
            {
                if (c.isWorking)
                {
                    if (c.extPoseLocked) TickExtendedAnimation(c, npc);
                    c.workTimer++;
                    // Cheat mode uses WORK_DELAY; otherwise WORK_DELAY_NORMAL sets how many ticks
                    // pass between work steps.
                    int workDelay = c.isCheatMode ? WORK_DELAY : WORK_DELAY_NORMAL;
                    if (c.workTimer > workDelay)
                    {
                        c.workTimer = 0;
                        ContinueWorking(c);
                    }
                }
                else if (c.isFollowing && !c.isParked)
                    UpdateFollowing(c, npc, e);
                else if (c.isParked && npc != null)
                {
                    // A texture at least 320 pixels tall plays frames 36 to 39 at 600 ms each.
                    // Shorter sprites instead turn to a random side with a 30% chance every 600
                    // ticks.
                    if (npc.Sprite?.Texture != null && npc.Sprite.Texture.Height >= 320)
                        npc.Sprite.Animate(Game1.currentGameTime, 36, 4, 600f);
                    else if (e.IsMultipleOf(600) && Game1.random.NextDouble() < 0.3)
                        npc.faceDirection(Game1.random.Next(4));
                }
            }

            if (c.isEscorting)
                UpdateEscort(c, npc);

            if (c.isOuting)
            {
                if (c.errandTravelActive)
                    UpdateErrandTravel(c, npc);
                // While departing, only the departure runs this tick.
                if (c.outingDeparting)
                {
                    UpdateOutingDeparture(c, npc);
                    return;
                }
                if (npc != null)
                {
                    // The encounter request fires once per outing and is checked every 30 ticks.
                    // It needs no pending reply and the NPC in view in the owner's location.
                    // During errand travel it also needs the NPC to have left the errand's start
                    // location.
                    if (!c.outingEncounterFired && e.IsMultipleOf(30)
                        && c.pendingResponse == null
                        && npc.currentLocation == loc && InPartnersView(c, npc)
                        && (!c.errandTravelActive || npc.currentLocation?.Name != c.errandStartLocation))
                    {
                        c.outingEncounterFired = true;
                        RequestFor(c, "outing_encounter");
                    }

                    if (!c.errandTravelActive)
                    {
                        bool doesIdleLoop = !c.outingFishingStay && npc.Sprite?.Texture != null
                            && npc.Sprite.Texture.Height >= 320;
                        if (doesIdleLoop)
                            npc.Sprite.Animate(Game1.currentGameTime, 36, 4, 300f);

                        // Every 600 ticks there is a 40% chance of a random emote from the list. A
                        // sprite without the idle loop also turns to a random side, unless it is
                        // on a fishing stay.
                        if (e.IsMultipleOf(600) && Game1.random.NextDouble() < 0.4)
                        {
                            int[] emotes = { 32, 20, 56 };
                            Net.Screen.Emote(c.NpcName, emotes[Game1.random.Next(emotes.Length)]);
                            if (!doesIdleLoop && !c.outingFishingStay)
                                npc.faceDirection(Game1.random.Next(4));
                        }

                        // Every 1200 ticks nearby NPCs are sampled, and the rest of the tick is
                        // skipped.
                        if (e.IsMultipleOf(1200))
                        {
                            SampleOutingNpcs(c);
                            return;
                        }
                    }
                }
            }
            else
            {
                // Outside an outing, each tick past AUTO_CHAT_INTERVAL restarts the timer. There
                // is a 15% chance of a passive observation when no reply is pending.
                c.autoChatTimer++;
                if (c.autoChatTimer > AUTO_CHAT_INTERVAL)
                {
                    c.autoChatTimer = 0;
                    if (Game1.random.NextDouble() < 0.15 && c.pendingResponse == null)
                        RequestFor(c, "passive_observation");
                }
            }
        }

        /// <summary>
        /// On the owner's screen, the NPC must be on screen with a -64 pixel buffer passed to
        /// Utility.isOnScreen. Elsewhere it must be within 768 pixels of the owner's farmer, which
        /// is 12 tiles of 64 pixels.
        /// </summary>
        private static bool InPartnersView(Companion c, NPC npc)
        {
            if (Net.Side.IsOwner(c.Owner))
                return Utility.isOnScreen(npc.Position, -64);
            Farmer? who = c.Who;
            return who != null && Vector2.Distance(npc.Position, who.Position) < 768f;
        }
    }
}
