using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Netcode;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Characters;
using StardewValley.Buffs;
using StardewValley.Network;
using xTile.Dimensions;
using AICompanionMod.Net;


namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        private ModConfig Config;
        private const int AUTO_CHAT_INTERVAL = 6000;
        public static ModEntry Instance;
        private const int WORK_DELAY = 20;
        private const int WORK_DELAY_NORMAL = 60;
        private const float RUN_SPEED = 4f;
        private const float FOLLOW_STOP_DISTANCE = 160f;
        private const float FOLLOW_CHASE_DISTANCE = 320f;
        private const int HEAL_COOLDOWN_MAX = 300;
        private const double LOCATION_CHAT_COOLDOWN = 120.0;
        private const string BACKPACK_KEY = "MJ_Backpack_Storage";

        // Bed-sharing sleep state machine. 0 = up.
        private const float BED_WALK_SPEED = 6f;
        private const int BED_UP = 0;
        private const int BED_WALKING = 1;
        private const int BED_LYING = 2;
        // Ticks after waking up beside the owner during which the owner still
        // counts as in bed, so the bedsharing check never sees a transient "up".
        private const int BED_WAKE_HOLD_TICKS = 90;

        private const int MaxWaitingReplies = 3;

        // Collection magnetism resting. A companion who was turned down for
        // backpack space stops collecting anything until this expires.
        private const int MagnetRestTicks = 600; // 10 s
        private const string BACKPACK_GLOBAL_ID = "KOA.CompanionBackpack";
        private const double AWAITING_AI_TIMEOUT_SEC = 120.0;
        private string _serverDisplayName;
        private bool _configRooted;

        private const int ERRAND_MAX_RETRIES = 3;
        private const int ERRAND_SETTLE_TICKS = 15;
        private const int ERRAND_SHOPPING_TICKS = 180;
        private const int ERRAND_STUCK_LIMIT = 300;
        private const int ERRAND_WALK_SPEED = 3;

        private const int ESCORT_CEREMONY_TICKS = 70;
        private const int ESCORT_MAX_RETRIES = 3;
        private const int ESCORT_WARP_SETTLE_TICKS = 15;
        private const int ESCORT_RETRY_DELAY_TICKS = 30;
        private const int ESCORT_WALK_SPEED = 3;
        private const int ESCORT_HOME_GLOW_TICKS = 150;
        private const int ESCORT_PATH_LIMIT = 30000;
        private const int ESCORT_STUCK_LIMIT = 300;
        private const float ESCORT_LAG_DISTANCE = 6f;
        private const int ESCORT_CONFIRM_DELAY_TICKS = 90;
        private const int ESCORT_CONFIRM_TIMEOUT_TICKS = 7200;

        /// <summary>
        /// The Win32 IACE_DEFAULT flag for ImmAssociateContextEx, which restores the window's
        /// default input context.
        /// </summary>
        private const uint IACE_DEFAULT = 16u;
        private const int IME_FOCUS_SETTLE_TICKS = 2;
        private bool imeDetached;
        private bool imeAnnounced;
        private bool imeThreadWarned;
        private int imeFocusTicks;

        private const int FISHING_TRIP_HOURS = 2;

        private const int OUTING_LAST_DEPARTURE = 1900;
        private const int OUTING_CURFEW = 2100;
        private const int OUTING_DEFAULT_HOURS = 3;
        private const int OUTING_COOLDOWN = 100;
        private const float OUTING_WALK_SPEED = 2f;
        private const int OUTING_DEPART_TIMEOUT = 720;
        private const float OUTING_WALKIN_MAX_PX = 2560f;

        private bool isSttListening;
        private int sttInterimMessageCount;
        private bool sttPollingStarted;
        private SoundEffectInstance currentTtsAudio;
        private SoundEffect currentTtsSoundEffect;

        private const int TOOL_DIR_CYCLE = 5;
        private const int KISS_POSE_TIMEOUT = 180;
        private const double FISHING_BITE_CHANCE = 0.7;
        private const int FISHING_UNSEEN_CAST_MINUTES = 10;

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("imm32.dll", EntryPoint = "ImmGetContext")]
        private static extern nint ImmGetContext(nint hWnd);

        [DllImport("imm32.dll", EntryPoint = "ImmReleaseContext")]
        private static extern bool ImmReleaseContext(nint hWnd, nint hImc);

        [DllImport("imm32.dll", EntryPoint = "ImmAssociateContext")]
        private static extern nint ImmAssociateContext(nint hWnd, nint hImc);

        [DllImport("imm32.dll", EntryPoint = "ImmAssociateContextEx")]
        private static extern bool ImmAssociateContextEx(nint hWnd, nint hImc, uint flags);

        /// <summary>
        /// One wrapper chest per bag id is created and cached, and each points at the team's global
        /// inventory through GlobalInventoryId. Every menu for a bag therefore works on the same
        /// items.
        /// </summary>
        Chest GetCompanionBackpack(string bagId)
        {
            if (!backpackWrappers.TryGetValue(bagId, out var w))
            {
                w = new Chest(true, "130");
                w.GlobalInventoryId = bagId;
                w.SpecialChestType = Chest.SpecialChestTypes.BigChest;
                backpackWrappers[bagId] = w;
            }
            return w;
        }

        /// Older builds stored each companion's haul in a hidden chest. Fold
        /// anything still sitting there into the global inventory; the chests
        /// stay where they are as empty shells.
        private void MigrateLegacyBackpackChests()
        {
            // Only the side that owns the world migrates; other sides return here.
            if (!Side.World)
                return;

            var backpack = Game1.player.team.GetOrCreateGlobalInventory(BACKPACK_GLOBAL_ID);

            int moved = 0;
            Utility.ForEachLocation((GameLocation location) =>
            {
                foreach (var pair in location.objects.Pairs.ToArray())
                {
                    if (pair.Value is Chest chest && chest.modData.ContainsKey(BACKPACK_KEY))
                    {
                        foreach (var item in chest.Items.ToArray())
                        {
                            if (item == null)
                                continue;

                            // Add appends without merging stacks; RemoveEmptySlots runs afterwards
                            // below.
                            backpack.Add(item);
                            moved++;
                        }

                        chest.Items.Clear();
                        // Removing the tag means later runs skip this chest, so migration runs at
                        // most once per chest.
                        chest.modData.Remove(BACKPACK_KEY);
                        chest.modData.Remove("Pathoschild.ChestsAnywhere/Name");
                        chest.modData.Remove("Pathoschild.ChestsAnywhere/Category");
                    }
                }
                // Returning true keeps ForEachLocation going through every location.
                return true;
            }, includeInteriors: true, includeGenerated: false);

            // items in the farmer's own inventory may carry the old tag too; strip it
            foreach (var item in Game1.player.Items)
                item?.modData?.Remove(BACKPACK_KEY);

            // The log and chat notice appear only when something actually moved, so repeat runs
            // stay silent.
            if (moved > 0)
            {
                backpack.RemoveEmptySlots();
                Monitor.Log($"Migrated {moved} item(s) from legacy backpack chest(s) into the global inventory.", LogLevel.Info);
                Game1.chatBox?.addMessage(
                    I18n.Get("backpack.migrated", new { count = moved, key = Config.CompanionPanelKey }),
                    Color.Gold);
            }
        }

        internal void OpenBackpackFromPanel()
        {
            // An empty bag id means no companion of this player is present.
            var bag = S.mirror?.bag;
            if (string.IsNullOrEmpty(bag))
            {
                Game1.chatBox?.addMessage(I18n.Get("party.not-here"), Color.Gray);
                return;
            }

            Game1.playSound("openChest");
            ShowBackpackMenu(GetCompanionBackpack(bag));
        }

        /// Collection magnetism. Debris the companion may take is drawn toward her
        /// from within 500 px and picked up once it is close enough.
        private void UpdateNPCMagnetism(Companion c, NPC npc)
        {
            if (npc == null || npc.currentLocation == null) return;
            // Too full to carry another stack. Leave the ground alone until the
            // rest expires, and say nothing — the owner already knows.
            if (Game1.ticks < c.magnetRestUntil) return;

            var debrisList = npc.currentLocation.debris;
            // Walk backwards, because picked-up debris is removed from this list mid-loop.
            for (int i = debrisList.Count - 1; i >= 0; i--)
            {
                var d = debrisList[i];
                if (!IsHersToTake(c, npc, d)) continue;
                
                foreach (var chunk in d.Chunks)
                {
                    // Each tick, chunks within 500 px move 15 px toward her. A chunk 200 px away
                    // needs about 10 ticks to come inside the 50 px pickup range.
                    float dist = Vector2.Distance(chunk.position.Value, npc.Position);
                    if (dist < 500f)
                    {
                        Vector2 direction = npc.Position - chunk.position.Value;
                        direction.Normalize();
                        chunk.position.Value = chunk.position.Value + direction * 15f;

                        // dist was measured before this tick's move, so pickup happens one tick
                        // after the chunk is actually in range.
                        if (dist < 50f)
                        {
                            // debris may carry only an item id; create the item from it
                            var item = d.item;
                            if (item == null && d.itemId.Value != null)
                                item = ItemRegistry.Create(d.itemId.Value, d.Chunks.Count);
                            if (item != null)
                            {
                                AddItemToNPCInventory(c, item);
                                npc.currentLocation.playSound("coin");
                                // The whole debris is removed, so the loop stops here; its other
                                // chunks must not be read again.
                                debrisList.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// Debris the companion may take: not tied to another player, not dropped
        /// by anyone but her owner, and with no other farmer or companion in the
        /// same location closer to it.
        private static bool IsHersToTake(Companion c, NPC npc, Debris d)
        {
            // Empty debris is never taken, and Chunks[0] is read below.
            if (d.Chunks.Count == 0)
                return false;

            var owner = c.Who;

            // Debris tied to a player belongs to that player alone.
            if (d.player.Value is { } player && player != owner)
                return false;

            var droppedBy = d.DroppedByPlayerID.Value;
            // A DroppedByPlayerID of 0 means no player dropped it.
            if (droppedBy != 0 && droppedBy != c.Owner)
                return false;

            // Distance is judged from the first chunk only.
            var pos = d.Chunks[0].position.Value;
            var gap = Vector2.Distance(pos, npc.Position);

            // whoever else is nearer gets first claim
            foreach (Farmer f in Game1.getOnlineFarmers())
            {
                // The owner is left out, so she still pulls items in while the owner stands
                // nearer. Strict less-than means a tie keeps her claim.
                if (f != owner && f.currentLocation == npc.currentLocation
                    && Vector2.Distance(pos, f.Position) < gap)
                    return false;
            }

            foreach (var other in AICompanionMod.Net.Companions.All)
            {
                // Companions without a cached NPC are ignored.
                var seen = other._cachedTargetNPC;
                if (other != c && seen != null && seen.currentLocation == npc.currentLocation
                    && Vector2.Distance(pos, seen.Position) < gap)
                    return false;
            }

            return true;
        }

        void ShowBackpackMenu(Chest backpackChest)
        {
             // The chest is passed as the menu's context and source item, and a held item goes
             // back to the player when the menu closes.
             Game1.activeClickableMenu = new ItemGrabMenu(
                backpackChest.GetItemsForPlayer(), false, true,
                null, backpackChest.grabItemFromInventory,
                null, backpackChest.grabItemFromChest,
                false, true, true, true, true, 1, backpackChest,
                -1, backpackChest, ItemExitBehavior.ReturnToPlayer
            );
        }

        /// Puts the item into the companion's backpack. Anything worth mentioning
        /// is counted for a later notification; whatever does not fit is dropped
        /// at the owner's feet and collection rests for a while.
        void AddItemToNPCInventory(Companion c, Item item)
        {
            if (item is null)
                return;

            // addItem returns whatever did not fit; null means the whole stack went in.
            Item overflow = GetCompanionBackpack(c.BagId).addItem(item);
            if (overflow is null)
            {
                // Common items are stored but never counted for notifications.
                if (IsCommonResource(item))
                    return;

                string name = item.DisplayName;
                // Counts are keyed by DisplayName, so items sharing a display name share one
                // count. One copy is kept as the sample item.
                if (!c._notificationBufferCount.ContainsKey(name))
                {
                    c._notificationBufferCount[name] = 0;
                    c._notificationBufferItem[name] = item.getOne();
                }
                c._notificationBufferCount[name] += item.Stack;
                return;
            }

            if (overflow is not null)
            {
                Screen.SayTo(c, "backpack.full", new { name = c.DisplayName }, "Red");
                // Collection rests for MagnetRestTicks, which is 600 ticks.
                c.magnetRestUntil = Game1.ticks + MagnetRestTicks;

                // Tossed back at their feet for their owner to pick up.
                var owner = c.Who ?? Game1.player;
                Game1.createItemDebris(overflow, owner.Position, -1, owner.currentLocation);
            }
        }

        /// Items too common to comment on — everything a farmer trips over in a day.
        /// They still go to the backpack above; they are only left out of the
        /// notification counts, where one remark per stone would drown out
        /// everything interesting the companion picks up.
        bool IsCommonResource(Item item)
        {
            string[] commonItems = { "Stone", "Wood", "Fiber", "Sap", "Hay", "Coal", "Clay", "Hardwood", "Iron Ore", "Copper Ore" };
            // This matches the internal Name, not the display name, so it holds in any language.
            // Anything selling for under 50 counts as common too, so an item worth 49 is never
            // announced.
            return commonItems.Contains(item.Name) || item.salePrice() < 50;
        }

        // Shared bed: while the owner is in bed, the companion walks to a free spot
        // on it and lies down. Returns true while this is handling her.
        private bool UpdateSharedBed(Companion c, NPC npc, UpdateTickedEventArgs e)
        {
            Farmer who = c.Who;
            if (npc == null || who?.currentLocation == null)
            {
                LeaveBed(c, npc);
                return false;
            }

            // This has to run before the bed decision below, because ownerMovedToday feeds the
            // awake test.
            TrackOwnerMoved(c, who);

            if (c.bedHoldTicks > 0)
                c.bedHoldTicks--;

            // Any other activity takes priority over the bed.
            bool busy = c.isWorking || c.isOuting || c.isEscorting || c.isFishing || c.errandTravelActive;

            // still in bed at the end of yesterday: start the day lying beside
            // the owner
            if (c.wakeInBedPending)
            {
                c.wakeInBedPending = false;
                if (!busy && WakeInBed(c, npc, who))
                    return true;
            }

            // The bed hold keeps the owner counted as in bed for 90 ticks after WakeInBed. Without
            // it the first check after waking could find isInBed false and get her straight up
            // again.
            bool ownerInBed = who.isInBed.Value || c.bedHoldTicks > 0;
            // A companion still up only heads for the bed once the owner has left the tile they
            // woke on today. An owner who starts the day standing on the bed does not pull her
            // back into it.
            bool awake = c.bedState != BED_UP || c.ownerMovedToday;
            BedFurniture bed = null;
            if (!busy && ownerInBed && awake && npc.currentLocation == who.currentLocation)
                bed = BedFurniture.GetBedAtTile(who.currentLocation, who.TilePoint.X, who.TilePoint.Y);

            if (bed == null)
            {
                LeaveBed(c, npc);
                return false;
            }

            // Pick a free spot on the bed (again if the owner has moved onto hers),
            // walk there, then lie down.
            if (c.bedState == BED_UP || c.bedTile == who.TilePoint)
            {
                Point spot = FreeBedTile(bed, who);
                if (spot.X < 0)
                {
                    LeaveBed(c, npc);
                    return false;
                }

                // walking toward the bedside again: a seat left mid-nap is up
                // first, or the NPC would glide over still lying down
                if (c.bedState == BED_LYING)
                    npc.isSleeping.Value = false;

                c.bedTile = spot;
                // Tiles are 64 px, so tile (3, 4) becomes pixel (192, 256).
                c.bedSpotPx = new Vector2(spot.X * 64f, spot.Y * 64f);
                c.bedState = BED_WALKING;
                // no pathing of her own while she walks to the bed
                npc.controller = null;
                // end any extended pose before walking over
                if (c.kissExtPoseActive)
                {
                    c.kissExtPoseActive = false;
                    c.kissExtPoseSeg = null;
                }
                if (c.extPoseLocked)
                    ResetExtendedAnimation(c, npc);
            }

            if (c.bedState == BED_WALKING)
            {
                Vector2 toward = c.bedSpotPx - npc.Position;
                // Snap to the spot once it is within one 6 px step, so she never overshoots and
                // oscillates around it.
                if (toward.Length() <= BED_WALK_SPEED)
                {
                    npc.Position = c.bedSpotPx;
                    LieDown(c, npc, "lay down beside");
                    return true;
                }

                Vector2 step = Utility.getVelocityTowardPoint(npc.Position, c.bedSpotPx, BED_WALK_SPEED);
                npc.Position += step;
                // Facing codes are 0 up, 1 right, 2 down, 3 left, taken from whichever axis of the
                // step is larger.
                npc.FacingDirection = Math.Abs(step.X) > Math.Abs(step.Y)
                    ? (step.X > 0f ? 1 : 3)
                    : (step.Y > 0f ? 2 : 0);
                // restart the walk animation for the current facing
                if (npc.Sprite.CurrentAnimation != null)
                    npc.Sprite.StopAnimation();
                // Each facing's walk strip is 4 frames wide, so row * 4 is its first frame; each
                // frame lasts 100 ms.
                npc.Sprite.Animate(Game1.currentGameTime, GetSpriteRow(npc.FacingDirection) * 4, 4, 100f);
                return true;
            }

            // Lying down. Glued to the spot every tick, so nothing can ease the NPC
            // out — a reply, a wandering NPC bumping her, her own leftover pathing.
            npc.Position = c.bedSpotPx;
            npc.farmerPassesThrough = true;
            // Reset only when facing, animation or frame has drifted, so a resting sprite is not
            // restarted every tick.
            if (npc.FacingDirection != 2 || npc.Sprite.CurrentAnimation != null || npc.Sprite.currentFrame != 0)
            {
                npc.Sprite.StopAnimation();
                npc.faceDirection(2);
            }

            // 紧挨主人一侧时向主人靠拢 12px，并整体上移 4px
            int dx = c.bedTile.X - who.TilePoint.X;
            npc.drawOffset = new Vector2(Math.Abs(dx) == 1 ? -12f * dx : 0f, -4f);
            return true;
        }

        // ------------------------------------------------ positions on one bed

        /// Starts the day lying beside the owner on the bed the owner is in,
        /// warping over first if needed.
        private bool WakeInBed(Companion c, NPC npc, Farmer who)
        {
            BedFurniture bed = BedFurniture.GetBedAtTile(who.currentLocation, who.TilePoint.X, who.TilePoint.Y);
            if (bed == null)
                return false;

            Point free = FreeBedTile(bed, who);
            if (free.X < 0)
                return false;

            // warpCharacter takes tile coordinates and is only needed across locations.
            if (npc.currentLocation != who.currentLocation)
                Game1.warpCharacter(npc, who.currentLocation, new Vector2(free.X, free.Y));

            c.bedTile = free;
            c.bedSpotPx = new Vector2(free.X * 64f, free.Y * 64f);
            npc.Position = c.bedSpotPx;
            // keep counting the owner as in bed for a moment, so the bed check
            // does not get her straight up again
            c.bedHoldTicks = BED_WAKE_HOLD_TICKS;
            LieDown(c, npc, "woke up beside");
            return true;
        }

        /// Lays her down asleep on her spot, facing down, with farmers able to
        /// walk through her.
        private void LieDown(Companion c, NPC npc, string how)
        {
            c.bedState = BED_LYING;
            npc.controller = null;
            npc.Halt();                         // no residual velocity left to slide
            npc.faceDirection(2);
            npc.farmerPassesThrough = true;
            npc.isSleeping.Value = true;
            Monitor.Log($"[Bedtime] {c.NpcName} {how} {Companions.OwnerNameOf(c.Owner)} at {c.bedTile}", LogLevel.Info);
        }

        private void LeaveBed(Companion c, NPC npc)
        {
            // This is called every tick while she is not in bed, so it returns straight away when
            // there is nothing to undo.
            if (c.bedState == BED_UP)
                return;

            c.bedState = BED_UP;
            c.bedHoldTicks = 0;
            // Bed state is cleared even when there is no NPC to restore.
            if (npc == null)
                return;

            npc.isSleeping.Value = false;
            npc.farmerPassesThrough = false;
            npc.drawOffset = Vector2.Zero;
            npc.Sprite.StopAnimation();
        }

        /// A tile of her own on the second row of `bed`, rightmost first, that
        /// neither the owner nor any other farmer stands on; (-1, -1) if none.
        private static Point FreeBedTile(BedFurniture bed, Farmer who)
        {
            // Child beds never offer a spot.
            if (bed.bedType == BedFurniture.BedType.Child)
                return new Point(-1, -1);

            // Spots are on the bed's second row. A 3-wide bed at (10, 5) checks (12, 6), (11, 6)
            // and (10, 6), in that order.
            int y = (int)bed.TileLocation.Y + 1;
            int left = (int)bed.TileLocation.X;
            int right = left + bed.getTilesWide() - 1;

            for (int x = right; x >= left; x--)
            {
                Point p = new(x, y);
                // The owner's tile is skipped, and so is any tile another farmer in the same
                // location stands on.
                if (p == who.TilePoint)
                    continue;

                bool occupied = false;
                foreach (Farmer f in who.currentLocation.farmers)
                    if (f.TilePoint == p) { occupied = true; break; }

                if (!occupied)
                    return p;
            }

            return new Point(-1, -1);
        }

        private static void TrackOwnerMoved(Companion c, Farmer who)
        {
            if (!c.ownerWakeTileKnown)
            {
                c.ownerWakeTile = who.TilePoint;
                c.ownerWakeTileKnown = true;
                c.ownerMovedToday = false;
                return;
            }

            // Once set, this stays true until ResetBedtimeDaily clears it.
            if (!c.ownerMovedToday && who.TilePoint != c.ownerWakeTile)
                c.ownerMovedToday = true;
        }

        private void ResetBedtimeDaily(Companion c)
        {
            // Read before LeaveBed, which resets bedState to up.
            bool wasInBed = c.bedState != BED_UP;
            LeaveBed(c, NpcOf(c));

            // carried from yesterday: if she was in bed, she wakes up beside the owner
            c.wakeInBedPending = wasInBed;
            // Clearing this makes TrackOwnerMoved record a fresh wake tile on the first tick of
            // the new day.
            c.ownerWakeTileKnown = false;
            c.ownerMovedToday = false;
        }

        // ------------------------------------------- sleepers, the mirror side

        private void MirrorSleepers()
        {
            ScreenState s = S;
            GameLocation cur = Game1.currentLocation;
            if (cur is null)
                return;

            // companions asleep here let farmers walk through them; the flag is
            // cleared again once they are up
            for (int i = cur.characters.Count - 1; i >= 0; i--)
            {
                NPC npc = cur.characters[i];
                if (npc is null || !Party.IsCompanion(npc.Name))
                    continue;

                // The sleepers set records only the NPCs this side made passable, so only those
                // get the flag cleared when they wake.
                if (npc.isSleeping.Value)
                {
                    npc.farmerPassesThrough = true;
                    s.sleepers.Add(npc.Name);
                }
                else if (s.sleepers.Remove(npc.Name))
                    npc.farmerPassesThrough = false;
            }
        }

        /// Shows the companion as thinking while at least one AI request is
        /// pending; nested calls are counted, not duplicated.
        private void BeginAwaitingAI(Companion c)
        {
            // The post-increment makes only the 0 to 1 transition start the thinking display and
            // record the start time.
            if (c.awaitingAICount++ == 0)
            {
                c.awaitingAIStart = DateTime.Now;
                Screen.Thinking(c, true);
            }
        }

        private void EndAwaitingAI(Companion c)
        {
            // Extra End calls are ignored, so the count never goes below zero.
            if (c.awaitingAICount <= 0)
                return;
            if (--c.awaitingAICount == 0)
                Screen.Thinking(c, false);
        }

        private async Task SendCommandToServer(string endpoint)
        {
            try
            {
                // If ApiUrl has no "/api/chat" in it, Replace leaves it unchanged and the command
                // goes to the chat URL.
                string url = Config.ApiUrl.Replace("/api/chat", endpoint);
                if (Game1.player == null) return;
                var payload = new { playerName = Game1.player.Name, t = DateTime.Now.Ticks };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                
                var response = await client.PostAsync(url, content);
                if (!response.IsSuccessStatusCode) Monitor.Log($"指令 {endpoint} 服务器返回错误: {response.StatusCode}", LogLevel.Warn);
            }
            catch (Exception ex) { Monitor.Log($"发送指令 {endpoint} 失败: {ex.Message}", LogLevel.Error); }
        }

        internal void PostGiftRequest(Companion c, string npcName, string giftName)
        {
            try
            {
                var giftData = new {
                    type = "gift",
                    giftName = giftName,
                    npcName = npcName,
                    action = "Giving a gift",
                    environment = new { location = c.Here?.Name ?? "Unknown", weather = Game1.isSnowing ? "Snowing" : Game1.isLightning ? "Storming" : Game1.isRaining ? "Raining" : Game1.isDebrisWeather ? "Windy" : "Sunny", time = Game1.timeOfDay },
                    state = $"Health: {c.Who?.health}",
                    interruptState = "Close", // 搭载主动权状态
                    isIdleChat = false,       // 标记为非闲聊类并发指令
                    resourceStatus = GetFullResourceSummary(c)
                };
                var jGift = JObject.FromObject(giftData);
                // The returned mark is passed to Heard only for a non-empty, non-diagnostic reply.
                // Lines count as heard only once a real answer came back.
                int heardUpTo = AICompanionMod.Net.TableTalk.Stamp(c, jGift);
                string jsonPayload = jGift.ToString(Formatting.None);
                // Every failure path below ends the wait: non-2xx status, unparsable body, null
                // result and an exception.
                BeginAwaitingAI(c);
                AICompanionMod.Net.Brain.Post(c.Owner, "/api/chat", "POST", jsonPayload, (status, responseString) => {
                    if (status < 200 || status >= 300)
                    {
                        EndAwaitingAI(c);
                        return;
                    }
                    Monitor.Log($"礼物回复: {responseString}", LogLevel.Debug);
                    AIResponse parsedResult = null;
                    try
                    {
                        parsedResult = JsonConvert.DeserializeObject<AIResponse>(responseString);
                    }
                    catch (Exception parseEx)
                    {
                        Monitor.Log($"[通信] 礼物回复不是 JSON: {parseEx.Message}", LogLevel.Warn);
                    }
                    if (parsedResult == null) { EndAwaitingAI(c); return; }

                    if (!string.IsNullOrEmpty(parsedResult.text) && !parsedResult.diagnostic)
                        Net.TableTalk.Heard(c.Owner, heardUpTo);

                    TakeReply(c, parsedResult, "gift");
                }, 120);
            }
            catch (Exception ex) { EndAwaitingAI(c); Monitor.Log($"发送礼物数据失败: {ex.Message}", LogLevel.Error); }
        }

        private void OnChatCommand(string command, string[] args)
        {
            string text = string.Join(" ", args).Trim();
            if (string.IsNullOrEmpty(text))
                return;

            // Only the world-owning side handles the command.
            if (!Side.World)
            {
                Monitor.Log("[table] the /entity command only works on the host; type in the chat box instead", LogLevel.Info);
                return;
            }

            Game1.chatBox.addMessage(
                I18n.Get("chat.sent", new { target = Companions.Mine?.DisplayName ?? TargetDisplayName, message = text }),
                Color.Gray);
            // The command takes the same path as a line typed in the chat box, with the local
            // player as speaker.
            OnTableChat(Side.Me, text, whisper: false);
        }

        /// The host end of a chat line: a whisper goes to the whisper channel,
        /// anything else is spoken to the table.
        internal void OnTableChat(long speaker, string text, bool whisper)
        {
            if (!Side.World || string.IsNullOrWhiteSpace(text))
                return;

            text = text.Trim();
            if (whisper)
            {
                Net.TableTalk.Whisper(speaker, text);
                return;
            }

            Net.TableTalk.Person(speaker, Companions.OwnerNameOf(speaker), text);
        }

        internal void SendTableRound(Companion c, string userContent, TableTalk.Ask ask)
        {
            // A paused companion still takes rounds while others are at the table.
            if (c.isPaused && !TableTalk.HasOthers(c.Owner))
            {
                Monitor.Log($"[Table] {c.NpcName} is paused; round dropped", LogLevel.Debug);
                return;
            }

            RequestAIResponse(c, "chat", null, userContent, null, ask);
        }

        internal void SayAsPlayer(string text)
        {
            if (!Context.IsWorldReady || Game1.chatBox == null || string.IsNullOrWhiteSpace(text))
                return;

            LocalizedContentManager.LanguageCode lang = LocalizedContentManager.CurrentLanguageCode;
            // sendChatMessage reaches only the other players, so the line is also added to the
            // local chat box below.
            Game1.Multiplayer.sendChatMessage(lang, text, Multiplayer.AllPlayers);
            Game1.chatBox.receiveChatMessage(Game1.player.UniqueMultiplayerID, 0, lang, text);
        }
    }
}
