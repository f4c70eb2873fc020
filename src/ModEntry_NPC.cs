/*
 * Turns server text-to-speech replies into a queue of audio clips that play one at a time on the
 * game thread. It also runs one step of a companion's work on each call, switches the NPC sprite
 * to extended sprite-sheet segments for work, feeding and kiss poses, and fills animal-house
 * troughs. Audio bytes move from DownloadAndPlayAudio, which runs on an async continuation,
 * through the locked ttsQueue to TryPlayPendingAudio. Work runs through ContinueWorking, which
 * calls one DoOne*Task per step and calls FinishWork once the task returns false. The animation
 * helpers share the extAnim*, kissExtPose* and extPoseLocked fields on Companion, which are set by
 * the Try* methods, advanced by the Tick* methods and cleared by ResetExtendedAnimation.
 */
using AICompanionMod.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Audio;
using StardewValley.Delegates;
using StardewValley.GameData.Machines;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace AICompanionMod
{
    public partial class ModEntry : Mod
    {
        /// <summary>
        /// Only downloads and enqueues the clip and does not play it. Returns true once the bytes
        /// are queued, and false for an empty path, an empty body or any exception.
        /// </summary>
        private async Task<bool> DownloadAndPlayAudio(string audioUrlPath)
        {
            if (string.IsNullOrEmpty(audioUrlPath)) return false;

            // 1. 下载并入队（快速）
            try
            {
                // Every "/api/chat" in the configured URL is removed to get the server root, and
                // audioUrlPath is appended as it is, so the path must carry its own leading slash.
                string baseUrl = Config.ApiUrl.Replace("/api/chat", "");
                string fullAudioUrl = baseUrl + audioUrlPath;
                Monitor.Log($"[TTS] Downloading: {fullAudioUrl}", LogLevel.Info);

                // GetByteArrayAsync throws on a non-success HTTP status, and the catch below logs
                // that and returns false.
                byte[] audioBytes = await client.GetByteArrayAsync(fullAudioUrl);
                if (audioBytes == null || audioBytes.Length == 0)
                {
                    Monitor.Log("[TTS] Empty audio data", LogLevel.Warn);
                    return false;
                }

                // The logged depth is the count before this clip is added.
                Monitor.Log($"[TTS] Downloaded ({audioBytes.Length / 1024.0:F1} KB), queue depth: {ttsQueue.Count}", LogLevel.Info);

                // The lock is needed because this continuation may run off the game thread while
                // TryPlayPendingAudio dequeues on it, and both lock the same queue object.
                lock (ttsQueue) { ttsQueue.Enqueue(audioBytes); }
                return true;
            }
            catch (Exception ex)
            {
                Monitor.Log($"[TTS] Download failed: {ex.Message}", LogLevel.Error);
                return false;
            }
            // 播放由游戏主线程通过 TryPlayPendingAudio() 驱动
        }


        /// <summary>游戏主线程调用：当前音频播完后才拿下一段。</summary>
        private void TryPlayPendingAudio()
        {
            // An instance that is still playing blocks the next clip, so clips never overlap and
            // stay in order. A paused or stopped instance counts as finished and is disposed
            // below.
            if (currentTtsAudio != null && currentTtsAudio.State == SoundState.Playing) return;
            // Releases the finished instance and its SoundEffect before the next load, so at most
            // one pair is held at a time.
            DisposeCurrent();
            byte[] bytes;
            // With an empty queue the method returns and nothing plays until the next call finds a
            // clip.
            lock (ttsQueue) { if (ttsQueue.Count == 0) return; bytes = ttsQueue.Dequeue(); }
            try
            {
                // The bytes must be in a format SoundEffect.FromStream can decode. Otherwise the
                // catch logs the error and the clip is dropped for good.
                var ms = new System.IO.MemoryStream(bytes);
                currentTtsSoundEffect = SoundEffect.FromStream(ms);
                currentTtsAudio = currentTtsSoundEffect.CreateInstance();
                // The volume is read only when the clip starts.
                currentTtsAudio.Volume = ttsVolume;
                currentTtsAudio.Play();
            }
            catch (Exception ex)
            {
                Monitor.Log($"[TTS] Playback error: {ex.Message}", LogLevel.Error);
                // Clears the fields left by the failed load, so the next call goes on to the next
                // queued clip.
                DisposeCurrent();
            }
        }

        // 停止当前音频播放（用于键盘区域等需要即时静音的地方）
        private void StopCurrentTtsAudio()

        {
            // Unlike DisposeCurrent, this stops a playing instance before disposing it. The queue
            // is left untouched, so the next TryPlayPendingAudio call starts the next queued clip.
            try
            {
                if (this.currentTtsAudio != null)
                {
                    // 关键：先停止，再释放，防止 "SoundEffectInstance.Play(): Object already disposed"
                    if (this.currentTtsAudio.State == SoundState.Playing)
                        this.currentTtsAudio.Stop();

                    this.currentTtsAudio.Dispose();
                    this.currentTtsAudio = null;
                }
                if (this.currentTtsSoundEffect != null)
                {
                    this.currentTtsSoundEffect.Dispose();
                    this.currentTtsSoundEffect = null;
                }
            }
            catch
            {
                // 忽略任何异常
            }
        }

        /// <summary>
        /// Disposes the instance before the SoundEffect it was created from, then nulls both.
        /// Exceptions are ignored so cleanup never breaks the caller.
        /// </summary>
        private void DisposeCurrent()
        {
            try
            {
                if (currentTtsAudio != null) { currentTtsAudio.Dispose(); currentTtsAudio = null; }
                if (currentTtsSoundEffect != null) { currentTtsSoundEffect.Dispose(); currentTtsSoundEffect = null; }
            }
            catch { }
        }



        /// <summary>
        /// An unrecognised currentWorkType leaves stillWorking false, so the work ends on the first
        /// step.
        /// </summary>
        private void ContinueWorking(Companion c)
        {
            NPC npc = NpcOf(c);
            // With no NPC or location the step is skipped without calling FinishWork, so isWorking
            // keeps its value.
            if (npc == null || c.Here == null) return;
            bool stillWorking = false;
            if (c.currentWorkType == "water")         stillWorking = DoOneWateringTask(c, npc);
            else if (c.currentWorkType == "harvest")  stillWorking = DoOneHarvestTask(c, npc);
            else if (c.currentWorkType == "mine")     stillWorking = DoOneMiningTask(c, npc);
            else if (c.currentWorkType == "chop")     stillWorking = DoOneChoppingTask(c, npc);
            else if (c.currentWorkType == "pet")      stillWorking = DoOnePettingTask(c, npc);
            else if (c.currentWorkType == "fish")     stillWorking = DoOneFishingTask(c, npc);
            if (!stillWorking) FinishWork(c, npc);
        }

        /// <summary>
        /// The work type is read before any flag changes so it can be sent with "work_done". The
        /// companion then switches back to following and shows emote 32.
        /// </summary>
        private void FinishWork(Companion c, NPC npc)
        {
            string type = c.currentWorkType;
            c.isWorking = false;
            c.isFollowing = true;
            ResetExtendedAnimation(c, npc);
            npc.Sprite.StopAnimation();
            RequestFor(c, "work_done", null, null, type);
            Screen.Emote(c.NpcName, 32);
        }

        /// <summary>
        /// Returns false off the world side or when the local player has no companion.
        /// </summary>
        internal bool IsMyCompanionWorking()
        {
            if (!Net.Side.World) return false;
            var c = Net.Companions.Mine;
            return c?.isWorking ?? false;
        }

        // ==================== 工作 NPC 动画 ====================
        // 角色方面 = 本机玩家加载的 BrainClient 外观 mod（SP 或各自 MP 客户端）
        // 或已在线角色标记为宿主自己
        private static bool WearsOwnLook(Companion c) =>
            c.IsHostOwn || (!string.IsNullOrEmpty(c.Look) && c.Look == AICompanionMod.Net.BrainClient.AppearanceId);

        /// <summary>
        /// Fallback to the built-in frame animation. Sheets under 320 pixels tall are left alone.
        /// </summary>
        private static void TryAnimateWork(NPC npc, int startFrame, int numFrames, float interval)
        {
            // Only animate if the sprite sheet is tall enough
            if (npc.Sprite?.Texture == null || npc.Sprite.Texture.Height < 320) return;
            npc.Sprite.Animate(Game1.currentGameTime, startFrame, numFrames, interval);
        }

        /// <summary>
        /// Maps the game's facing values 0 to 3 to the direction names used by SpriteExtRegistry,
        /// and any other value counts as "down".
        /// </summary>
        private static string FacingToDir(int facing) => facing switch { 0 => "up", 1 => "right", 2 => "down", 3 => "left", _ => "down" };

        // 扩展格子比原版 16×32，需补偿脚-中心偏移（与原版 Animate 给的偏移一致）
        private static Vector2 ExtDrawOffset(NPC npc, int frameW, int frameH, bool flip)
        {
            // Offsets are in frame pixels times 4. For a 32-wide frame, left-facing or flipped
            // gives ox = -(32-16)*4 = -64, up or down gives (16-32)*2 = -32, and right gives 0.
            // Frames 16 wide or narrower get no horizontal shift.
            float ox;
            if (frameW <= 16)
                ox = 0f;
            else if (npc.FacingDirection == 3 || flip)            // 朝左（flip 时帧本身朝左）
                ox = -(frameW - 16) * 4f;
            else if (npc.FacingDirection == 1)                     // 朝右
                ox = 0f;
            else                                                   // 朝上/下：画布幅 = SourceRect 宽
                ox = (16 - frameW) * 2f;
            // For a 48-tall frame that isn't facing down, oy = (32-48)*4 = -64, which moves the
            // taller frame up. Down-facing frames get 0.
            float oy = npc.FacingDirection == 2 ? 0f : (32 - frameH) * 4f; // down 行脚在底
            return new Vector2(ox, oy);
        }

        // 工作全程：有扩展格子且为本机角色 → 无限帧表演 + 锁住站位
        // true = 已接管渲染（调用方不再走原版 Animate）；false = 无格子，调用方回退原版动画
        private bool TryAnimateExtended(Companion c, NPC npc, string action, float interval)
        {
            // Returns false, so the caller falls back to TryAnimateWork, unless the companion
            // wears the local look, the registry is ready and a segment exists.
            if (!WearsOwnLook(c) || !SpriteExtRegistry.IsReady || npc.Sprite?.Texture == null) return false;
            string dir = FacingToDir(npc.FacingDirection);
            var seg = SpriteExtRegistry.Get(action, dir, npc.Sprite.Texture);
            bool flip = false;
            // When there is no left segment the right one is drawn mirrored, and flip is true only
            // if that right segment exists.
            if (seg == null && dir == "left")
            {
                seg = SpriteExtRegistry.Get(action, "right", npc.Sprite.Texture);
                flip = seg != null;
            }
            // Mining and chopping stand in for each other, using the same left-from-right
            // mirroring.
            if (seg == null && (action == "mine" || action == "chop"))  // 镐/斧 或 斧/镐 互补
            {
                string other = action == "mine" ? "chop" : "mine";
                seg = SpriteExtRegistry.Get(other, dir, npc.Sprite.Texture);
                if (seg == null && dir == "left") { seg = SpriteExtRegistry.Get(other, "right", npc.Sprite.Texture); flip = seg != null; }
            }
            if (seg == null) return false;
            // 工作循环独占 ignoreSourceRectUpdates，防止引擎 UpdateSourceRect 抢回去
            npc.Sprite.StopAnimation();
            // This flag stays set until ResetExtendedAnimation, so the SourceRect chosen here
            // isn't replaced by the sprite's own updates.
            npc.Sprite.ignoreSourceRectUpdates = true;
            npc.Breather = false;                  // 关原版站姿起伏，否则叠加会"向上移动"
            c.extPoseLocked = true;
            string key = action + ":" + dir;        // 含朝向：转身即换格子/行，回退保持相位连续
            // When the same action and direction are requested again, the frame and timer are
            // kept, so calling this on every work step doesn't restart the loop. Going from
            // "water:left" to "water:up" restarts at frame 0.
            if (c.extAnimAction != key) { c.extAnimAction = key; c.extAnimFrame = 0; c.extAnimTimer = 0f; }
            c.extAnimSeg = seg; c.extAnimInterval = interval; c.extAnimFlip = flip;
            // Draws the current frame at once, so the pose shows on this tick rather than after
            // the first interval.
            RenderExtFrame(c, npc);
            return true;
        }

        // 每游戏帧推进
        private void TickExtendedAnimation(Companion c, NPC npc)
        {
            // Does nothing unless TryAnimateExtended has stored a segment and the pose is locked.
            if (!c.extPoseLocked || c.extAnimSeg == null || npc?.Sprite == null) return;
            // Subtracting the interval instead of zeroing keeps the leftover time. With a 50 ms
            // interval, 48 + 16 = 64 advances one frame and leaves 14. At most one frame advances
            // per tick.
            c.extAnimTimer += (float)Game1.currentGameTime.ElapsedGameTime.TotalMilliseconds;
            if (c.extAnimTimer >= c.extAnimInterval)
            {
                c.extAnimTimer -= c.extAnimInterval;
                // Wraps modulo FrameCount, so the loop runs until ResetExtendedAnimation clears
                // it.
                c.extAnimFrame = (c.extAnimFrame + 1) % c.extAnimSeg.FrameCount;
                RenderExtFrame(c, npc);
            }
        }

        private void RenderExtFrame(Companion c, NPC npc)
        {
            var seg = c.extAnimSeg;
            // Frames are laid out row by row from seg.Y. With 4 per row, frame 5 is column 1, row
            // 1, at x = FrameWidth and y = seg.Y + FrameHeight.
            int col = c.extAnimFrame % seg.FramesPerRow;
            int row = c.extAnimFrame / seg.FramesPerRow;
            npc.Sprite.SourceRect = new Rectangle(col * seg.FrameWidth, seg.Y + row * seg.FrameHeight, seg.FrameWidth, seg.FrameHeight);
            npc.flip = c.extAnimFlip;
            npc.drawOffset = ExtDrawOffset(npc, seg.FrameWidth, seg.FrameHeight, c.extAnimFlip);
        }

        // 扩展格子条单帧定姿（喂食）：有 action 且为本机角色才生效
        private bool TrySetExtendedPose(Companion c, NPC npc, string action)
        {
            // Holds the segment's first frame only, with no mine/chop substitution and no timer.
            // The pose stays until ResetExtendedAnimation.
            if (!WearsOwnLook(c) || !SpriteExtRegistry.IsReady || npc.Sprite?.Texture == null) return false;
            string dir = FacingToDir(npc.FacingDirection);
            var seg = SpriteExtRegistry.Get(action, dir, npc.Sprite.Texture);
            bool flip = false;
            if (seg == null && dir == "left")
            {
                seg = SpriteExtRegistry.Get(action, "right", npc.Sprite.Texture);
                flip = seg != null;
            }
            if (seg == null) return false;
            npc.Sprite.StopAnimation();
            npc.Sprite.ignoreSourceRectUpdates = true;
            npc.Breather = false;
            c.extPoseLocked = true;
            npc.Sprite.SourceRect = new Rectangle(0, seg.Y, seg.FrameWidth, seg.FrameHeight);
            npc.flip = flip;
            npc.drawOffset = ExtDrawOffset(npc, seg.FrameWidth, seg.FrameHeight, flip);
            return true;
        }

        // 工作/喂食结束：释放扩展格子渲染，落回原版 SourceRect 管线
        private void ResetExtendedAnimation(Companion c, NPC npc)
        {
            // Clearing the key and frame makes the next TryAnimateExtended start at frame 0. The
            // kiss fields are not cleared here; TickKissExtPose clears them itself.
            c.extAnimAction = "";
            c.extAnimFrame = 0;
            c.extAnimTimer = 0f;
            c.extAnimSeg = null;
            c.extPoseLocked = false;
            if (npc != null)
            {
                if (npc.Sprite != null)
                {
                    npc.Sprite.ignoreSourceRectUpdates = false;
                    // After unlocking, the source rect is recalculated at once so the normal frame
                    // replaces the extended one on this tick.
                    npc.Sprite.UpdateSourceRect();
                }
                npc.Breather = true;                 // 恢复原版站姿起伏
                npc.drawOffset = Vector2.Zero;
                npc.flip = false;
            }
        }

        // Kiss 动作铺设
        internal bool TryApplyKissExtPose(Companion c, NPC npc)
        {
            // Kiss ignores facing. It prefers the right segment and draws the left one mirrored
            // only when no right segment exists.
            if (!WearsOwnLook(c) || npc?.Sprite?.Texture == null || !SpriteExtRegistry.IsReady) return false;
            var seg = SpriteExtRegistry.Get("kiss", "right", npc.Sprite.Texture);
            bool flip = false;
            if (seg == null) { seg = SpriteExtRegistry.Get("kiss", "left", npc.Sprite.Texture); flip = seg != null; }
            if (seg == null) return false;
            npc.Sprite.StopAnimation();
            npc.Sprite.ignoreSourceRectUpdates = true;
            npc.Breather = false;
            c.extPoseLocked = true;
            c.kissExtPoseActive = true;
            // Counts update calls until KISS_POSE_TIMEOUT, after which TickKissExtPose releases
            // the pose.
            c.kissExtPoseTicks = 0;
            c.kissExtPoseSeg = seg;
            c.kissExtPoseFlip = flip;
            RenderKissExtFrame(c, npc);
            return true;
        }

        // 每更新帧推进 kiss 扩展格子渲染
        private void TickKissExtPose(Companion c, NPC npc)
        {
            if (!c.kissExtPoseActive || c.kissExtPoseSeg == null || npc?.Sprite == null) return;
            // The rect, flip and offset are applied again on every tick until the timeout.
            c.kissExtPoseTicks++;
            if (c.kissExtPoseTicks > KISS_POSE_TIMEOUT) // ~3秒自动释放
            {
                // The kiss fields are cleared first. ResetExtendedAnimation then also unlocks
                // extPoseLocked and clears the work animation state.
                c.kissExtPoseActive = false; c.kissExtPoseSeg = null;
                ResetExtendedAnimation(c, npc);
                return;
            }
            RenderKissExtFrame(c, npc);
        }

        private void RenderKissExtFrame(Companion c, NPC npc)
        {
            var seg = c.kissExtPoseSeg;
            npc.Sprite.SourceRect = new Rectangle(0, seg.Y, seg.FrameWidth, seg.FrameHeight);
            npc.flip = c.kissExtPoseFlip;
            npc.drawOffset = ExtDrawOffset(npc, seg.FrameWidth, seg.FrameHeight, c.kissExtPoseFlip);
        }

        // ==================== WORK TASKS ====================
        /// <summary>
        /// Waters the nearest dry crop; the facing direction rotates every 5 calls.
        /// </summary>
        private bool DoOneWateringTask(Companion c, NPC npc)
        {
            GameLocation location = c.Here;

            // Watering works only on the farm or in a location whose name contains "Greenhouse".
            // Returning false ends the work.
            if (!location.IsFarm && !location.Name.Contains("Greenhouse"))
                return false;
            // The nearest dry HoeDirt holding a crop, measured from the NPC's tile. When there is
            // none, FirstOrDefault gives a pair whose Value is null.
            var nextDirt = location.terrainFeatures.Pairs
                .Where(p => p.Value is HoeDirt dirt &&
                            dirt.state.Value == HoeDirt.dry &&
                            dirt.crop != null)
                .OrderBy(p => Vector2.Distance(p.Key, npc.Tile))
                .FirstOrDefault();

            if (nextDirt.Value == null)
                return false;

            Vector2 dirtTile = nextDirt.Key;

            // The table entry changes every TOOL_DIR_CYCLE calls and wraps after the table's
            // length. The counter lives on the companion, so it carries over between targets.
            int dirTableOffset = (c.toolDirCounter / TOOL_DIR_CYCLE) % WaterDirTable.Length;
            var (targetOffset, faceDir) = WaterDirTable[dirTableOffset];

            c.toolDirCounter++;

            // The NPC is warped straight to this tile, without any walking, and then faces
            // faceDir.
            Vector2 standTile = dirtTile + targetOffset;

            // Warp, then re-assert the animation (warp can reset the sprite to
            // standing-face-down, which made watering look like plain idling).
            Game1.warpCharacter(npc, location, standTile);
            npc.faceDirection(faceDir);
            // Tries an extended "water" segment first and otherwise uses built-in frames 20 to 23
            // at 50 ms.
            if (!TryAnimateExtended(c, npc, "water", 50f))
                TryAnimateWork(npc, 20, 4, 50f);

            location.playSound("wateringCan");

            // --- One cell (normal) or 3x3 block (cheat mode) ---
            if (c.isCheatMode)
            {
                // Cheat mode waters the 3x3 block around the target, changing only dry tiles that
                // hold a crop.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        Vector2 tile = new Vector2(dirtTile.X + dx, dirtTile.Y + dy);
                        if (location.terrainFeatures.TryGetValue(tile, out var tf) &&
                            tf is HoeDirt dirt &&
                            dirt.state.Value == HoeDirt.dry &&
                            dirt.crop != null)
                        {
                            dirt.state.Value = HoeDirt.watered;
                        }
                    }
                }
            }
            else if (nextDirt.Value is HoeDirt singleDirt)
            {
                singleDirt.state.Value = HoeDirt.watered;
            }

            return true;
        }
        
        /// <summary>
        /// There is no location check here, so harvesting runs anywhere the companion is. Flower
        /// crops are skipped and left standing.
        /// </summary>
        private bool DoOneHarvestTask(Companion c, NPC npc)
        {
            GameLocation location = c.Here;

            var nextReady = location.terrainFeatures.Pairs
                .Where(p => p.Value is HoeDirt dirt && dirt.crop != null && dirt.readyForHarvest() && !IsFlowerCrop(p.Value as HoeDirt))
                .OrderBy(p => Vector2.Distance(p.Key, npc.Tile))
                .FirstOrDefault();

            if (nextReady.Value == null)
                return false;

            Vector2 crop = nextReady.Key;

            // Stands one tile above the crop, facing down (2), and plays only the built-in frames
            // 24 to 27.
            Vector2 standPos = crop + new Vector2(0, -1);
            Game1.warpCharacter(npc, location, standPos);
            npc.faceDirection(2);
            TryAnimateWork(npc, 24, 4, 50f);
            location.playSound("harvest");

            if (c.isCheatMode)
            {
                // A radius of 2 covers a 5x5 block of 25 tiles, each checked with the same rules
                // as the target.
                int radius = 2;
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        Vector2 tile = new Vector2(crop.X + dx, crop.Y + dy);
                        if (location.terrainFeatures.TryGetValue(tile, out var tf) &&
                            tf is HoeDirt dirt &&
                            dirt.crop != null &&
                            dirt.readyForHarvest() &&
                            !IsFlowerCrop(dirt))
                        {
                            HarvestSingleCrop(c, location, dirt, tile);
                        }
                    }
                }
            }
            else
            {
                // Readiness is checked again before harvesting the single target.
                if (nextReady.Value is HoeDirt dirt && dirt.crop != null && dirt.readyForHarvest())
                    HarvestSingleCrop(c, location, dirt, crop);
            }

            return true;
        }

        /// <summary>
        /// Creates a one-off harvest item just to read its category. Missing data or any exception
        /// counts as not a flower, so the crop is harvested.
        /// </summary>
        private static bool IsFlowerCrop(HoeDirt dirt)
        {
            try
            {
                var data = dirt.crop?.GetData();
                if (data == null) return false;
                var harvestItem = ItemRegistry.Create(data.HarvestItemId, 1, 0);
                return harvestItem.Category == StardewValley.Object.flowersCategory;
            }
            catch
            {
                return false;
            }
        }

        private void HarvestSingleCrop(Companion c, GameLocation location, HoeDirt dirt, Vector2 tile)
        {
            // Any exception skips only this tile, so a batch in cheat mode goes on to the rest.
            try
            {
                var crop = dirt.crop;
                var data = crop.GetData();
                if (data == null) return;

                // Calculate yield (mimics readyForHarvest/harvest handling)
                int yield = 1;
                // A zero minimum or maximum counts as 1, so min 1 and max 3 gives Random.Next(1,
                // 4), which is 1 to 3. When both are zero the yield stays 1.
                if (data.HarvestMinStack > 0 || data.HarvestMaxStack > 0)
                {
                    int min = data.HarvestMinStack > 0 ? data.HarvestMinStack : 1;
                    int max = data.HarvestMaxStack > 0 ? data.HarvestMaxStack : 1;
                    yield = Game1.random.Next(min, max + 1);
                }
                // Adds the farming level times the increase, truncated. Level 10 times 0.2 adds 2.
                if (data.HarvestMaxIncreasePerFarmingLevel > 0)
                    yield += (int)(c.Who.FarmingLevel * data.HarvestMaxIncreasePerFarmingLevel);

                int quality = 0;
                string fertilizer = dirt.fertilizer.Value;
                // The three listed fertilizer ids give fixed qualities of 4, 2 and 1. Without
                // them, the chance of any quality is FarmingLevel/10. At level 5 that means 50%
                // quality 0, 40% quality 1 and 10% quality 2.
                if (fertilizer == "(O)368" || fertilizer == "(O)369" || fertilizer == "(O)919")
                {
                    if (fertilizer == "(O)919")
                        quality = 4;
                    else if (fertilizer == "(O)369")
                        quality = 2;
                    else if (fertilizer == "(O)368")
                        quality = 1;
                }
                else if (Game1.random.NextDouble() < c.Who.FarmingLevel / 10.0)
                {
                    quality = (Game1.random.NextDouble() < 0.2) ? 2 : 1;
                }

                Item harvestItem = ItemRegistry.Create(data.HarvestItemId, yield, quality);
                // Dropped as debris at the tile's pixel position (tile times 64), not put straight
                // into an inventory.
                Game1.createItemDebris(harvestItem, tile * 64f, -1, location);

                // Mimic HoeDirt behaviour for regrowable/non-regrowable crops
                if (data.RegrowDays > 0)
                {
                    // A regrowing crop stays fully grown with RegrowDays set as its phase day. A
                    // non-regrowing crop is removed and leaves the dirt empty.
                    crop.fullyGrown.Value = true;
                    crop.dayOfCurrentPhase.Value = data.RegrowDays;
                    crop.updateDrawMath(tile);
                }
                else
                {
                    dirt.crop = null;
                }
            }
            catch (Exception)
            {
                // Swallow errors so one bad crop doesn't abort the batch
                return;
            }
        }

        /// <summary>
        /// Runs only inside an AnimalHouse and does nothing anywhere else. It scans every tile
        /// within the first layer's size for a "Trough" property on the Back layer.
        /// </summary>
        private void PerformFeeding(Companion c, NPC npc)
        {
            if (c.Here is AnimalHouse house)
            {
                int filled = 0;
                for (int x = 0; x < house.Map.Layers[0].LayerWidth; x++)
                {
                    for (int y = 0; y < house.Map.Layers[0].LayerHeight; y++)
                    {
                        if (house.doesTileHaveProperty(x, y, "Trough", "Back") != null)
                        {
                            Vector2 tile = new Vector2(x, y);
                            if (!house.objects.ContainsKey(tile))
                            {
                                // The item is created new for each empty trough tile rather than
                                // taken from any stock. Tiles that already hold an object are
                                // skipped and not counted.
                                StardewValley.Object hay = ItemRegistry.Create<StardewValley.Object>("(O)178", 1);
                                house.objects.Add(tile, hay);
                                filled++;
                            }
                        }
                    }
                }
                // A nonzero count shows the done message with the number placed. Otherwise the
                // companion reports that the troughs are full.
                if (filled > 0)
                {
                    Screen.Emote(c.NpcName, 32);
                    house.playSound("thudStep", null);
                    Screen.Say("work.feed-done", new { name = c.DisplayName, count = filled }, "Gold");
                }
                else
                {
                    Screen.SayTo(c, "work.feed-full", new { name = c.DisplayName }, "Gray");
                }
            }
        }
    }
}
