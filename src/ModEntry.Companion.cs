/*
 * Moves a companion NPC around her owner and sends her off on trips. It reacts to the owner's map
 * changes, steps her after him on each update, and finds, rebuilds or de-duplicates her NPC
 * object. It also starts outings, fishing stays, gathering runs and shop errands. Every trip
 * starter follows one pattern: guard checks that refuse with a gray message, then one block that
 * sets the Companion's outing fields together, then either a walk to the nearest warp
 * (outingDeparting) or CompleteDeparture at once. Lookups try the name first and the Companion's
 * _cachedTargetNPC second. Errand and gather results are written into the task object rather than
 * returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.TerrainFeatures;
using System.Threading;
using AICompanionMod.Net;
using StardewModdingAPI.Events;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Menus;
using System.Threading.Tasks;
using Object = StardewValley.Object;
using StardewValley.Objects;
using StardewValley.Delegates;
using StardewValley.Locations;
using StardewValley.GameData.Crops;
namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        /// <summary>
        /// Handles a warp in priority order: escort first, then fishing stay or resume, then an
        /// active outing. Only when none of these claims the warp is a spoken location comment
        /// considered.
        /// </summary>
        private void OnOwnerWarped(Companion c, GameLocation oldLocation, GameLocation newLocation)
        {
            if (c.isEscorting)
            {
                // Escort handling owns the warp completely, so none of the fishing or chat logic
                // below runs for an escorting companion.
                HandleEscortWarp(c, newLocation);
                return;
            }

            // The || short-circuits, so TryResumeFishing runs only when TryStayFishing declined.
            // Either one returning true consumes the warp.
            if (TryStayFishing(c, newLocation) || TryResumeFishing(c, newLocation))
                return;

            if (c.isOuting)
                return;

            // She remarks on the move only if she is actively following (not parked) or is already
            // on the new map herself.
            bool shouldOnlookWarp =
                (c.isFollowing && !c.isParked) ||
                NpcOf(c)?.currentLocation == newLocation;

            if (!shouldOnlookWarp)
                return;

            double now = Game1.currentGameTime.TotalGameTime.TotalSeconds;
            // Game-time seconds since her last location remark must reach LOCATION_CHAT_COOLDOWN,
            // or the warp passes silently.
            if (now - c.lastLocationChatTime < LOCATION_CHAT_COOLDOWN)
                return;

            // Mine floors change constantly, so a floor-to-floor warp must first win a 5% roll. It
            // then still faces the 30% roll below, giving 0.05 × 0.30 = 1.5% overall.
            if (newLocation.Name.Contains("UndergroundMine") &&
                oldLocation.Name.Contains("UndergroundMine") &&
                Game1.random.NextDouble() > 0.05)
            {
                return;
            }

            if (Game1.random.NextDouble() > 0.30)
                return;

            // The timestamp is set when the remark is chosen, not when it fires. A second warp
            // inside the one-second delay therefore cannot queue another request.
            c.lastLocationChatTime = now;
            string moveInfo = "Moved from " + oldLocation.Name + " to " + newLocation.Name;

            // Owner and screen id are captured now because the continuation runs one second later
            // off the game thread. GameThread.Run is handed the screen to run the callback under.
            long owner = c.Owner;
            int screenId = AICompanionMod.Net.Side.Screen;
            Task.Delay(1000).ContinueWith(_ =>
            {
                AICompanionMod.Net.GameThread.Run(screenId, () =>
                {
                    // The companion is looked up again by owner inside the callback instead of
                    // reusing c. The request is skipped if none is registered by then.
                    var live = AICompanionMod.Net.Companions.Get(owner);
                    if (live is not null)
                        RequestFor(live, "location_change", null, moveInfo);
                });
            });
        }

        /// <summary>
        /// Batches "picked up" notices. Each call increments _notificationTimer, and only the 31st
        /// call (timer 31 &gt; 30) flushes. The timer resets even when nothing is buffered, so the
        /// next flush is again 31 calls away.
        /// </summary>
        private void FlushPickupNotice(Companion c)
        {
            // Flush the "picked up xN" buffer in batches (not while a bubble is still playing)
            c._notificationTimer++;
            if (c._notificationTimer <= 30) return;
            c._notificationTimer = 0;

            if (c._notificationBufferCount.Count == 0) return;

            foreach (var kvp in c._notificationBufferCount)
            {
                // The item buffer is read with the count buffer's key, so both dictionaries must
                // be filled together or this indexer throws. A null stored item gives a null
                // itemId.
                Item item = c._notificationBufferItem[kvp.Key];
                Screen.Hud(c, new HudMsg
                {
                    name = c.DisplayName, itemId = item?.QualifiedItemId,
                    itemName = kvp.Key, count = kvp.Value
                });
            }

            // Both buffers are cleared together so their keys stay in step for the next batch.
            c._notificationBufferCount.Clear();
            c._notificationBufferItem.Clear();
        }

        // The manual follow AI — fast catch-up beyond the chase distance, gap-scaled pace
        // within the stop distance; once she stops she faces the player if he looks her way,
        // otherwise she takes on his facing.
        private void UpdateFollowing(Companion c, NPC targetNPC, UpdateTickedEventArgs e)
        {
            // Runs on each update while following. It works in three distance zones around the
            // owner, and lastFollowPlayerPos carries his position between calls.
            Farmer targetFarmer = c.Who;

            if (targetNPC == null || targetFarmer?.currentLocation == null)
                return;
            // On different maps she is warped onto his tile. The stored position is re-synced so
            // the next call's movement delta does not include the map jump.
            if (targetNPC.currentLocation != targetFarmer.currentLocation)
            {
                Game1.warpCharacter(targetNPC, targetFarmer.currentLocation, targetFarmer.Tile);
                c.lastFollowPlayerPos = targetFarmer.Position;
                return;
            }

            float distance = Vector2.Distance(targetNPC.Position, targetFarmer.Position);
            // The player's movement since the last call. Movements of 1 pixel or less (squared
            // length ≤ 1) count as standing still.
            Vector2 playerMove = targetFarmer.Position - c.lastFollowPlayerPos;
            c.lastFollowPlayerPos = targetFarmer.Position;
            bool playerApproaching = false;
            if (playerMove.LengthSquared() > 1f)
            {
                Vector2 toPlayerDir = targetNPC.Position - targetFarmer.Position;
                // Approaching means his movement points toward her. For example, with her 100 px
                // to his right and him stepping (+4, 0), the dot product is 400 > 0, so she holds
                // still instead of walking into him.
                playerApproaching = Vector2.Dot(playerMove, toPlayerDir) > 0;
            }

            // Beyond FOLLOW_CHASE_DISTANCE she runs at RUN_SPEED regardless of what the player is
            // doing.
            if (distance > FOLLOW_CHASE_DISTANCE)
            {
                // The pathfinding controller is cleared because the position is set by hand here
                // and a controller would move her too.
                targetNPC.controller = null;
                Vector2 catchUpVel = Utility.getVelocityTowardPoint(targetNPC.Position, targetFarmer.Position, RUN_SPEED);
                targetNPC.Position += catchUpVel;
                // Facing follows the dominant axis of the velocity. Equal X and Y magnitudes fall
                // to the vertical branch.
                if (Math.Abs(catchUpVel.X) > Math.Abs(catchUpVel.Y))
                    targetNPC.FacingDirection = catchUpVel.X > 0 ? 1 : 3;
                else
                    targetNPC.FacingDirection = catchUpVel.Y > 0 ? 2 : 0;

                if (targetNPC.Sprite.CurrentAnimation != null)
                    targetNPC.Sprite.StopAnimation();
                // leaving — if the request expression/pose is still running, release it first
                if (c.kissExtPoseActive)
                {
                    c.kissExtPoseActive = false;
                    c.kissExtPoseSeg = null;
                    ResetExtendedAnimation(c, targetNPC);
                }
                // The walk frames start at row × 4 because each sheet row holds four frames.
                // Facing right gives row 1, so frames 4–7 at 100 ms each.
                int catchAnimRow = GetSpriteRow(targetNPC.FacingDirection) * 4;
                targetNPC.Sprite.Animate(Game1.currentGameTime, catchAnimRow, 4, 100); // walk
            }
            else if (distance > FOLLOW_STOP_DISTANCE && !playerApproaching)
            {
                // This zone needs the gap between the stop and chase distances and a player who is
                // not walking toward her.
                targetNPC.controller = null;
                // Closing speed scaled to the gap, with a floor so she never stops walking.
                float followPull = (distance - FOLLOW_STOP_DISTANCE) / FOLLOW_STOP_DISTANCE;
                // For example, a gap of 1.5 × FOLLOW_STOP_DISTANCE gives a pull of 0.5, so she
                // moves at half RUN_SPEED. Just past the stop distance the product nears zero and
                // the floor of 1 px per call takes over.
                float followSpeed = Math.Max(1f, RUN_SPEED * followPull);
                Vector2 velocity = Utility.getVelocityTowardPoint(targetNPC.Position, targetFarmer.Position, followSpeed);
                targetNPC.Position += velocity;
                if (Math.Abs(velocity.X) > Math.Abs(velocity.Y))
                    targetNPC.FacingDirection = velocity.X > 0 ? 1 : 3;
                else
                    targetNPC.FacingDirection = velocity.Y > 0 ? 2 : 0;

                if (targetNPC.Sprite.CurrentAnimation != null)
                    targetNPC.Sprite.StopAnimation();
                int pullAnimRow = GetSpriteRow(targetNPC.FacingDirection) * 4;
                targetNPC.Sprite.Animate(Game1.currentGameTime, pullAnimRow, 4, 100);
            }
            else
            {
                // In the standing zone the animation is stopped on every call, but facing is only
                // recomputed on ticks that are multiples of 15.
                targetNPC.Sprite.StopAnimation();

                // facing is sticky — steer-zone flickers from grid-locked movement must not thrash the sprite
                if (e.IsMultipleOf(15))
                {
                    Vector2 myPos = targetFarmer.Position;
                    Vector2 npcPos = targetNPC.Position;
                    int myFacing = targetFarmer.FacingDirection;
                    bool facingHer = false;

                    // She counts as "looked at" when she is on the side he faces and within 64 px
                    // (one tile) of his line of sight. For example, if he faces right (1) and she
                    // is ahead of him and 30 px lower, he is looking at her.
                    switch (myFacing)
                    {
                        case 0:
                            if (npcPos.Y < myPos.Y && Math.Abs(npcPos.X - myPos.X) < 64) facingHer = true;
                            break;
                        case 1:
                            if (npcPos.X > myPos.X && Math.Abs(npcPos.Y - myPos.Y) < 64) facingHer = true;
                            break;
                        case 2:
                            if (npcPos.Y > myPos.Y && Math.Abs(npcPos.X - myPos.X) < 64) facingHer = true;
                            break;
                        case 3:
                            if (npcPos.X < myPos.X && Math.Abs(npcPos.Y - myPos.Y) < 64) facingHer = true;
                            break;
                    }
                    if (facingHer)
                        targetNPC.facePlayer(targetFarmer);
                    else
                        targetNPC.FacingDirection = myFacing; // otherwise mirror the player's facing
                }
            }
        }

        // Standard RPG sprite sheets: row 0 = front, 1 = side, 2 = back, 3 = other side.
        // Facing enum: 0 = up , 1 = right, 2 = down, 3 = left — so front is 2, back is 0.
        private int GetSpriteRow(int facing)
        {
            // Translates a facing direction into the sheet row used by UpdateFollowing's frame
            // math.
            switch (facing)
            {
                case 0: return 2; // Up (back)
                case 1: return 1; // Right (side)
                case 2: return 0; // Down (front)
                case 3: return 3; // Left (other side)
                // Any facing outside 0–3 falls back to the front row.
                default: return 0;
            }
        }

        /// <summary>
        /// A read-only lookup: unlike RefreshNpc and EnsureNPCExists, it never writes
        /// _cachedTargetNPC.
        /// </summary>
        private NPC NpcOf(Companion c)
        {
            // direct lookup by name
            NPC result = Game1.getCharacterFromName(c.NpcName, mustBeVillager: true, includeEventActors: false);
            if (result != null) return result;

            // If the cache points to an NPC that is still placed somewhere, trust it;
            // if the cache has been cleared, do NOT scan placed NPCs — the rescue path
            // (EnsureNPCExists) must see "gone" (null) and spawn a fresh companion.
            if (c._cachedTargetNPC?.currentLocation != null)
                return c._cachedTargetNPC;

            return null;
        }

        /// <summary>
        /// A throttled lookup. While a cached NPC exists it is returned for 29 calls; on the 30th
        /// (or whenever the cache is null) the name lookup runs again and the timer resets.
        /// </summary>
        private NPC RefreshNpc(Companion c)
        {
            c._npcCacheTimer++;
            if (c._npcCacheTimer < 30 && c._cachedTargetNPC != null)
                return c._cachedTargetNPC;

            NPC n = Game1.getCharacterFromName(c.NpcName, mustBeVillager: true, includeEventActors: false);
            // A found NPC replaces the cache. A failed lookup clears it only when the cached NPC
            // is no longer placed, so a placed cached NPC survives a missed name lookup.
            if (n != null || c._cachedTargetNPC?.currentLocation == null)
                c._cachedTargetNPC = n;
            c._npcCacheTimer = 0;
            return c._cachedTargetNPC;
        }

        // NPC mortality protocol: if the NPC object disappeared (killed by a mob / fell),
        // re-materialize it at the player's side so she respawns and resumes seamlessly.
        private NPC EnsureNPCExists(Companion c)
        {
            // Tries progressively wider searches before rebuilding: name lookup, then the placed
            // cache, then the registry's FindEverywhere.
            NPC target = Game1.getCharacterFromName(c.NpcName, mustBeVillager: true, includeEventActors: false);
            if (target != null) return target;

            // The cache is trusted only if it is still placed and still carries the companion's
            // name.
            if (c._cachedTargetNPC?.currentLocation != null && c._cachedTargetNPC.Name == c.NpcName)
                return c._cachedTargetNPC;

            // An NPC found anywhere by the registry becomes the new cache, so later cheap lookups
            // hit it.
            NPC existing = AICompanionMod.Net.Companions.FindEverywhere(c.NpcName);
            if (existing != null)
            {
                c._cachedTargetNPC = existing;
                return existing;
            }

            Monitor.Log($"[救援协议] {c.NpcName} 找不到了！正在尝试召回...", LogLevel.Warn);

            // Companions not owned by the host are respawned through the companion registry.
            if (!c.IsHostOwn)
            {
                // Spawned is cleared before Companions.Spawn, which returns the NPC (or null) as
                // this method's result.
                c.Spawned = false;
                return AICompanionMod.Net.Companions.Spawn(c);
            }

            Farmer player = c.Who;
            // The host-side rebuild needs the owner on a map, because the NPC is created at his
            // position.
            if (player?.currentLocation == null) return null;

            try
            {
                // The sprite and portrait are loaded from the companion's name under Characters
                // and Portraits. A missing asset or constructor failure lands in the catch below
                // and yields null.
                var sprite = new AnimatedSprite("Characters\\" + c.NpcName);
                var portrait = Game1.content.Load<Texture2D>("Portraits\\" + c.NpcName);
                // The new NPC is placed at the player's pixel position, facing 2 (down), with the
                // player's map as its default location.
                var rescue = new NPC(sprite, player.Position, player.currentLocation.Name, 2, c.NpcName, false, portrait);
                player.currentLocation.addCharacter(rescue);
                Monitor.Log($"[救援成功] {c.NpcName} 已重生在玩家身边！", LogLevel.Info);
                c._cachedTargetNPC = rescue;
                EnforceSingleCompanion(c); // rescue just added a copy; sweep again
                return rescue;
            }
            catch (Exception ex)
            {
                Monitor.Log($"[救援失败] 无法重建 {c.NpcName}: {ex.Message}", LogLevel.Error);
                return null;
            }
        }

        // save corruption / escort desync can leave two copies of one NPC in the world;
        // keep one (cached → on the player → first found), remove the rest.
        private void EnforceSingleCompanion(Companion c)
        {
            string name = c.NpcName;
            // With no copies the cache is left as it was. With exactly one, that copy is adopted
            // as the cache.
            var copies = AICompanionMod.Net.Companions.FindAll(name);
            if (copies.Count == 0) return;
            if (copies.Count == 1)
            {
                c._cachedTargetNPC = copies[0];
                return;
            }

            // The keeper preference is: the current cache, then a copy on the companion's own map,
            // then the first copy the registry listed.
            NPC keeper = copies.FirstOrDefault(n => n == c._cachedTargetNPC)
                      ?? copies.FirstOrDefault(n => n.currentLocation == c.Here)
                      ?? copies[0];

            foreach (var n in copies)
            {
                if (n != keeper)
                {
                    // Each non-keeper is removed from its location's character list. One with no
                    // location is only logged.
                    n.currentLocation?.characters.Remove(n);
                    Monitor.Log($"[Companion] removed duplicate '{name}' in {n.currentLocation?.Name ?? "unknown"}", LogLevel.Warn);
                }
            }
            c._cachedTargetNPC = keeper;
        }

        private static bool IsFishingStay(Companion c)
        {
            // True only for a fishing outing that began by staying behind at the water (set in
            // TryStayFishing).
            return c.isOuting && c.outingFishingStay;
        }

        /// <summary>
        /// Action strings are matched by prefix, so parameterised forms such as "errand:..."
        /// qualify.
        /// </summary>
        private static bool IsPhysicalAction(string act)
        {
            // gifts and errands are also physical
            return PhysicalActions.Contains(act) || act.StartsWith("give_gift") || act.StartsWith("errand:");
        }

        // Case-insensitive villager lookup by internal name OR displayed name —
        // the AI is told to use internal names, but models keep writing the display name.
        private static NPC FindVillager(string name)
        {
            // The exact lookup runs first. The scan below is the case-insensitive fallback over
            // internal and display names.
            NPC n = Game1.getCharacterFromName(name, mustBeVillager: true, includeEventActors: false);
            if (n != null) return n;
            NPC found = null;
            Utility.ForEachVillager(candidate =>
            {
                if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.displayName, name, StringComparison.OrdinalIgnoreCase))
                {
                    found = candidate;
                    // Returning false tells ForEachVillager to stop, so the first match wins.
                    return false;
                }
                return true;
            });
            return found;
        }

        private static bool SendsHerOff(string act)
        {
            // Everything physical, plus outings and hang-outs, takes her away from the player.
            return IsPhysicalAction(act) || act.StartsWith("go_out") || act.StartsWith("hang_out");
        }

        // --- Catalog helpers ---

        private static ShopItem SI(string name, string id, int price, string season, params string[] aliases)
            => new ShopItem { Name = name, QualifiedId = id, Price = price, Season = season, Aliases = aliases };

        /// <summary>
        /// MinYield and MaxYield form the inclusive range that ExecuteGather rolls when no quantity
        /// was requested.
        /// </summary>
        private static GatherResource GR(string key, string id, string display, int min, int max)
            => new GatherResource { Key = key, QualifiedId = id, Display = display, MinYield = min, MaxYield = max };

        // --- Item resolution ---

        private static ShopItem ResolveItemName(string shopKey, string rawName)
        {
            // An unknown shop key resolves nothing, which ExecuteErrand reports as item_not_found.
            if (!ShopCatalogs.TryGetValue(shopKey, out var items)) return null;

            var lower = rawName.Trim().ToLower();
            // Input is trimmed and lowercased, and a trailing s is dropped when longer than two
            // characters. " Parsnip Seeds" tries both "parsnip seeds" and "parsnip seed". Catalog
            // names and aliases are compared as stored, so they must be lowercase to match.
            var singular = lower.Length > 2 && lower.EndsWith("s") ? lower[..^1] : lower;

            // exact name match
            foreach (var i in items)
                if (i.Name == lower || i.Name == singular) return i;

            // alias match
            foreach (var i in items)
                if (i.Aliases != null)
                    foreach (var a in i.Aliases)
                        if (a == lower || a == singular) return i;

            // substring fallback
            foreach (var i in items)
                if (i.Name.Contains(lower) || lower.Contains(i.Name)) return i;
            // The four passes run in order: exact, alias, substring on the raw form, substring on
            // the singular form. Within a pass the first catalog entry wins, so catalog order
            // decides ambiguous substrings.
            foreach (var i in items)
                if (i.Name.Contains(singular) || singular.Contains(i.Name)) return i;

            return null;
        }

        // --- Immediate (counter) execution ---

        private void ExecuteErrand(Companion c, ErrandTask task)
        {
            // Buys everything immediately and reports through the task: completed, failReason,
            // totalCost, and itemNames rewritten to display names.
            if (task == null || task.completed) return;
            // Shop is closed: nothing is bought
            if (ErrandShopToPlace.TryGetValue(task.shopKey, out string placeKey) &&
                OutingPlaces.TryGetValue(placeKey, out var shopPlace) &&
                (Game1.timeOfDay < shopPlace.openTime || Game1.timeOfDay >= shopPlace.closeTime))
            {
                task.completed = true;
                task.failReason = "closed";
                return;
            }

            // Items are bought in list order. A failure mid-list stops there, leaving earlier
            // items paid for, in inventory and counted in totalCost.
            for (int i = 0; i < task.itemNames.Length; i++)
            {
                var si = ResolveItemName(task.shopKey, task.itemNames[i]);
                if (si == null)
                {
                    task.failReason = "item_not_found";
                    task.completed = true;
                    return;
                }

                if (si.Season != null)
                {
                    // Season is a comma list such as "spring,summer", checked against the current
                    // season. A null Season means any season.
                    var seasons = si.Season.Split(',');
                    if (!seasons.Contains(Game1.currentSeason))
                    {
                        task.failReason = "wrong_season";
                        task.completed = true;
                        return;
                    }
                }

                int qty = task.quantities[i];
                // For example, a price of 20 and a quantity of 5 costs 100. The whole line must be
                // affordable, or nothing of that line is bought.
                int cost = si.Price * qty;

                if (c.Who == null || c.Who.Money < cost)
                {
                    task.failReason = "not_enough_gold";
                    task.completed = true;
                    return;
                }

                c.Who.Money -= cost;
                task.totalCost += cost;

                Item newItem = ItemRegistry.Create(si.QualifiedId, qty);
                if (newItem == null)
                {
                    // If the item cannot be created, the money and totalCost are restored before
                    // failing.
                    c.Who.Money += cost;
                    task.totalCost -= cost;
                    task.failReason = "item_not_found";
                    task.completed = true;
                    return;
                }

                AddItemToNPCInventory(c, newItem);

                // replace input names with actual display names for the confirmation handoff
                task.itemNames[i] = newItem.DisplayName;
            }

            // Reaching here means every line was bought.
            task.completed = true;
        }

        private void ExecuteGather(Companion c, GatherTask task)
        {
            if (task == null || !GatherCatalog.TryGetValue(task.resourceKey, out var res)) return;

            // A requested quantity is capped at MaxYield. A requested quantity of zero or less
            // rolls min..max inclusive, because Random.Next's upper bound is exclusive. With min 3
            // and max 8, a request of 12 yields 8.
            int qty = task.requestedQty > 0
                ? Math.Min(task.requestedQty, res.MaxYield)
                : Game1.random.Next(res.MinYield, res.MaxYield + 1);

            Item item = ItemRegistry.Create(res.QualifiedId, qty);
            // If the item cannot be created, the task is left without actualQty or displayName.
            if (item == null) return;

            AddItemToNPCInventory(c, item);
            task.actualQty = qty;
            task.displayName = item.DisplayName;
        }

        private void HandleOutingAction(Companion c, NPC npc, string act, double? hours)
        {
            // Starts a general outing; every refusal below leaves all companion state untouched.
            if (c.isOuting || npc == null) return;

            if (Game1.timeOfDay >= OUTING_LAST_DEPARTURE)
            {
                Screen.SayTo(c, "outing.too-late", new { name = c.DisplayName }, "Gray");
                return;
            }
            if (Game1.timeOfDay < c.outingCooldownUntil)
            {
                Screen.SayTo(c, "outing.just-back", new { name = c.DisplayName }, "Gray");
                return;
            }
            if (c.Here is MineShaft || c.Here is VolcanoDungeon)
            {
                Screen.SayTo(c, "outing.underground", new { name = c.DisplayName }, "Gray");
                return;
            }

            // The argument is the text after the first colon: "go_out: Beach" gives "Beach".
            // Without a colon it is empty, so hang_out returns silently and go_out reports an
            // unknown place.
            string trimmed = act.Contains(':') ? act.Split(':', 2)[1].Trim() : "";

            string targetLocName;
            string placeDisplay;
            Vector2 destTile;

            if (act.StartsWith("hang_out"))
            {
                // Hang out with another villager, wherever they are right now
                if (string.IsNullOrEmpty(trimmed)) return;
                NPC target = FindVillager(trimmed);
                // She will not hang out with herself or with a villager who is not on any map.
                if (target == null || target.Name == npc.Name || target.currentLocation == null)
                {
                    Screen.SayTo(c, "outing.target-missing", new { name = c.DisplayName, target = trimmed }, "Gray");
                    return;
                }
                targetLocName = target.currentLocation.Name;
                placeDisplay = I18n.Get("outing.visit", new { target = target.displayName });
                // The destination is a clear tile near where the villager is now; their later
                // moves are not followed.
                destTile = FindClearTileNear(target.currentLocation, target.Tile);
            }
            else
            {
                // Place keys are looked up lowercased.
                if (!OutingPlaces.TryGetValue(trimmed.ToLower(), out var place))
                {
                    Screen.SayTo(c, "outing.unknown-place", new { name = c.DisplayName, place = trimmed }, "Gray");
                    return;
                }
                string placeName = I18n.Get("outing.place." + place.display, null);
                if (Game1.timeOfDay < place.openTime || Game1.timeOfDay >= place.closeTime)
                {
                    Screen.SayTo(c, "outing.closed", new { name = c.DisplayName, place = placeName }, "Gray");
                    return;
                }
                var gl = Game1.getLocationFromName(place.locName);
                if (gl == null || !TryFindClearTile(gl, out destTile))
                {
                    Screen.SayTo(c, "outing.no-room", new { name = c.DisplayName, place = placeName }, "Gray");
                    return;
                }
                targetLocName = place.locName;
                placeDisplay = placeName;
            }

            c.isWorking = false;
            c.isFollowing = false;
            c.isOuting = true;
            c.outingPlaceDisplay = placeDisplay;
            c.outingLocationName = targetLocName;
            c.outingStartTime = Game1.timeOfDay;
            // Hours are clamped to 1–6 and added as hundreds in HHMM time. For example, 1330 plus
            // 3 hours gives 1630, then capped at OUTING_CURFEW.
            int stayHours = (int)Math.Clamp(hours ?? OUTING_DEFAULT_HOURS, 1, 6);
            c.outingEndTime = Math.Min(Game1.timeOfDay + stayHours * 100,
                                       OUTING_CURFEW);
            c.outingEncounterFired = false;
            c.outingSeenNpcs.Clear();
            c.outingDestTile = destTile;

            // If NPC is on the companion's map, walk to the nearest warp first;
            // otherwise depart right away.
            if (npc.currentLocation == c.Here &&
                TryNearestWarpPx(npc.currentLocation, npc.Position, out Vector2 exitPx))
            {
                c.outingDeparting = true;
                c.outingDepartTargetPx = exitPx;
                c.outingDepartTimeout = OUTING_DEPART_TIMEOUT;
            }
            else
            {
                CompleteDeparture(c, npc);
            }

            Screen.Say("outing.depart", new { name = c.DisplayName, place = placeDisplay }, "LightYellow");

            Monitor.Log($"[Outing] departing to {targetLocName} until {c.outingEndTime}", LogLevel.Info);
        }

        private void StartFishingTrip(Companion c, NPC npc, double? hours)
        {
            if (c.isOuting || npc == null) return;

            // a dedicated fishing trip skips the post-outing cooldown
            int cooldownUntil = c.outingCooldownUntil;
            c.outingCooldownUntil = 0;

            // Picks one fishing spot at random as a go_out target and defaults the length to
            // FISHING_TRIP_HOURS.
            string spot = FishingSpots[Game1.random.Next(FishingSpots.Length)];
            HandleOutingAction(c, npc, "go_out:" + spot, hours ?? FISHING_TRIP_HOURS);
            if (c.isOuting)
            {
                // The trip flags and the display text are set only after HandleOutingAction has
                // actually started the outing.
                c.outingFishingTrip = true;
                c.outingPlaceDisplay = I18n.Get("outing.fishing-trip", new { place = I18n.Get("outing.place." + OutingPlaces[spot].display, null) });
            }
            else c.outingCooldownUntil = cooldownUntil;
        }

        // When the player leaves while she is fishing, she stays behind at that water
        // as a fishing outing instead of following.
        private bool TryStayFishing(Companion c, GameLocation playerDest)
        {
            // Applies only while she is doing fishing work and not already out.
            if (!c.isWorking || c.currentWorkType != "fish" || c.isOuting)
                return false;

            // The active fisher NPC is preferred over a fresh lookup.
            NPC npc = c.currentFisher ?? NpcOf(c);
            var spot = npc?.currentLocation;
            // If she is fishing on the player's destination map, nothing happens and the normal
            // follow logic continues.
            if (spot == null || spot == playerDest)
                return false;

            // Fishing state is reset before deciding, so either branch below ends the current
            // fishing work.
            ResetFishingState(c);

            bool canStay = Game1.timeOfDay < OUTING_CURFEW &&
                           !(spot is MineShaft) && !(spot is VolcanoDungeon);

            int way = 2;
            // way starts at 2 and is overwritten by TryTakeFishingSpot with the direction toward
            // the water.
            if (!canStay || !TryTakeFishingSpot(npc, spot, out var tile, out way))
            {
                FinishWork(c, npc);
                // Returns true even when she cannot stay: the work is finished and the warp is
                // still consumed, so she does not warp-follow either.
                return true;
            }

            string spotName = FishingSpotName(spot);

            c.isWorking = false;
            c.isFollowing = false;
            c.isOuting = true;
            c.outingDeparting = false;
            c.outingFishingTrip = true;
            c.outingFishingStay = true;
            c.outingPlaceDisplay = I18n.Get("outing.fishing-trip", new { place = spotName });
            c.outingLocationName = spot.Name;
            c.outingStartTime = Game1.timeOfDay;
            // A stay lasts two game hours, capped at curfew.
            c.outingEndTime = Math.Min(Game1.timeOfDay + 200, OUTING_CURFEW);
            c.outingEncounterFired = false;
            c.outingSeenNpcs.Clear();
            npc.faceDirection(way); // facing the water
            TrySetExtendedPose(c, npc, "fish"); // fishing pose
            // She is turned to face the water and posed before nearby NPCs are sampled and the
            // stay is announced.
            SampleOutingNpcs(c);
            Screen.Say("outing.fish-stay", new { name = c.DisplayName, place = spotName }, "LightYellow");
            Monitor.Log($"[Outing] stays fishing at {spot.Name} until {c.outingEndTime}", LogLevel.Info);
            return true;
        }

        // The player came back to that water while she was still out alone fishing
        private bool TryResumeFishing(Companion c, GameLocation playerDest)
        {
            if (!IsFishingStay(c))
                return false;

            NPC npc = NpcOf(c);
            // Resumes only when the player arrives on the very map where she stayed.
            if (npc?.currentLocation != playerDest)
                return false;

            // Catch since outingStartTime is landed first. A null result skips the haul message.
            string haul = LandUnseenCatch(c, npc, c.outingStartTime, null);
            if (haul != null)
                Screen.Say("outing.fish-haul", new { name = c.DisplayName, fish = haul }, "LightYellow");

            c.isOuting = false;
            c.outingFishingTrip = false;
            c.outingFishingStay = false;
            // She returns to fishing work on the normal work delay instead of following.
            c.isWorking = true;
            c.currentWorkType = "fish";
            c.workTimer = WORK_DELAY_NORMAL;
            Monitor.Log("[Outing] player is back, fishing resumes", LogLevel.Info);
            return true;
        }

        // Display name of a fishing spot: the outing place's name when it is one, else the map's own.
        private static string FishingSpotName(GameLocation spot)
        {
            // The first outing place whose map name matches supplies the translated name.
            foreach (var p in OutingPlaces.Values)
                if (p.locName == spot.Name) return I18n.Get("outing.place." + p.display, null);
            return spot.DisplayName;
        }

        private void StartGatherErrand(Companion c, GatherTask task)
        {
            // Gathering always targets the "mountain" outing place. A missing place or no clear
            // tile there returns without any message.
            if (c.isOuting || task == null) return;

            NPC npc = NpcOf(c);
            if (npc == null) return;

            if (Game1.timeOfDay >= OUTING_LAST_DEPARTURE)
            {
                Screen.SayTo(c, "outing.too-late", new { name = c.DisplayName }, "Gray");
                return;
            }
            if (c.Here is MineShaft || c.Here is VolcanoDungeon)
            {
                Screen.SayTo(c, "outing.underground", new { name = c.DisplayName }, "Gray");
                return;
            }

            if (!OutingPlaces.TryGetValue("mountain", out var place)) return;
            var gl = Game1.getLocationFromName(place.locName);
            if (gl == null || !TryFindClearTile(gl, out var destTile)) return;

            // skip the post-outing cooldown
            c.outingCooldownUntil = 0;
            c.gatherTask = task;
            c.isWorking = false;
            c.isFollowing = false;
            c.isOuting = true;
            // The display text uses the mines place key while the travel target is the mountain
            // map.
            c.outingPlaceDisplay = I18n.Get("outing.place.mines", null);
            c.outingLocationName = place.locName;
            c.outingStartTime = Game1.timeOfDay;
            // Gathering trips last two game hours, capped at curfew.
            c.outingEndTime = Math.Min(Game1.timeOfDay + 200, OUTING_CURFEW);
            c.outingEncounterFired = false;
            c.outingSeenNpcs.Clear();
            c.outingDestTile = destTile;

            // Same departure rule as HandleOutingAction: walk to the nearest warp when on the
            // companion's map, otherwise leave immediately.
            if (npc.currentLocation == c.Here && TryNearestWarpPx(npc.currentLocation, npc.Position, out Vector2 exitPx))
            {
                c.outingDeparting = true;
                c.outingDepartTargetPx = exitPx;
                c.outingDepartTimeout = OUTING_DEPART_TIMEOUT;
            }
            else
            {
                CompleteDeparture(c, npc);
            }

            Screen.Say("outing.gather-depart", new { name = c.DisplayName, what = task.displayName }, "LightYellow");

            Monitor.Log($"[Gather] departing to Mountain for {task.resourceKey} x{task.requestedQty}", LogLevel.Info);
        }

        // AI-assigned shopping run to a shop — same departure/routing/return
        // system as a normal outing, with the purchase made on arrival.
        private void StartErrand(Companion c, ErrandTask task)
        {
            if (c.isOuting || task == null) return;

            // A shop with no mapped place, or a place not in OutingPlaces, is dropped without a
            // message.
            if (!ErrandShopToPlace.TryGetValue(task.shopKey, out var placeKey)) return;
            if (!OutingPlaces.TryGetValue(placeKey, out var place)) return;
            NPC npc = NpcOf(c);
            if (npc == null) return;

            if (Game1.timeOfDay >= OUTING_LAST_DEPARTURE)
            {
                Screen.SayTo(c, "outing.too-late", new { name = c.DisplayName }, "Gray");
                return;
            }
            if (c.Here is MineShaft || c.Here is VolcanoDungeon)
            {
                Screen.SayTo(c, "outing.underground", new { name = c.DisplayName }, "Gray");
                return;
            }

            string placeName = I18n.Get("outing.place." + place.display, null);
            if (Game1.timeOfDay < place.openTime || Game1.timeOfDay >= place.closeTime)
            {
                Screen.SayTo(c, "outing.closed", new { name = c.DisplayName, place = placeName }, "Gray");
                return;
            }

            var gl = Game1.getLocationFromName(place.locName);
            if (gl == null || !TryFindClearTile(gl, out var destTile))
            {
                Screen.SayTo(c, "outing.no-room", new { name = c.DisplayName, place = placeName }, "Gray");
                return;
            }

            // skip the post-outing cooldown
            c.outingCooldownUntil = 0;
            c.errandTask = task;
            c.isWorking = false;
            c.isFollowing = false;
            c.isOuting = true;
            c.outingPlaceDisplay = placeName;
            c.outingLocationName = place.locName;
            c.outingStartTime = Game1.timeOfDay;
            // The default errand length is one game hour. The branches below may shorten or extend
            // it.
            c.outingEndTime = Math.Min(Game1.timeOfDay + 100, OUTING_CURFEW);
            c.outingEncounterFired = false;
            c.outingSeenNpcs.Clear();
            c.outingDestTile = destTile;

            // Builds "name xN" pairs by index, so quantities must be at least as long as
            // itemNames.
            string itemList = string.Join(", ", task.itemNames.Select((n, i) => $"{n} x{task.quantities[i]}"));

            // Already standing in the shop's own map → she buys right where she stands.
            if (npc.currentLocation?.Name == place.locName)
            {
                // Already in the shop's map, she buys immediately and the outing ends ten game
                // minutes later.
                c.outingEndTime = Math.Min(Game1.timeOfDay + 10, OUTING_CURFEW);
                ExecuteErrand(c, task);
                Screen.SayAbout(c, "outing.errand-on-spot", new { name = c.DisplayName, place = placeName, items = itemList },
                    "LightYellow");
                Monitor.Log($"[Errand] buying on the spot at {place.locName}: {itemList}", LogLevel.Info);
                return;
            }

            // A shop she can walk to is reached by walking; the trip lasts until curfew.
            if (StartErrandTravel(c, npc, place.locName))
            {
                // When StartErrandTravel begins a walk, the end time is pushed to curfew so
                // arrival, not the clock, ends the trip.
                c.outingEndTime = OUTING_CURFEW;
                Screen.Say("outing.errand-depart", new { name = c.DisplayName, place = placeName, items = itemList }, "LightYellow");
                Monitor.Log($"[Errand] walking to {place.locName} for {itemList}", LogLevel.Info);
                return;
            }

            // Otherwise she departs through the nearest warp or leaves at once, like a regular
            // outing.
            if (npc.currentLocation == c.Here &&
                TryNearestWarpPx(npc.currentLocation, npc.Position, out Vector2 exitPx))
            {
                c.outingDeparting = true;
                c.outingDepartTargetPx = exitPx;
                c.outingDepartTimeout = OUTING_DEPART_TIMEOUT;
            }
            else
            {
                CompleteDeparture(c, npc);
            }

            Screen.Say("outing.errand-depart", new { name = c.DisplayName, place = placeName, items = itemList }, "LightYellow");

            Monitor.Log($"[Errand] departing to {place.locName} for {itemList}", LogLevel.Info);
        }
    }
}
