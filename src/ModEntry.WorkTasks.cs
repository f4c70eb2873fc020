/*
 * Runs one unit of a companion NPC's field work per call: mining, starting a fishing session,
 * rolling fish for time the player did not see, chopping trees, or petting farm animals. Each task
 * method picks the nearest eligible target, warps the NPC beside it, plays an animation and sound,
 * and then edits the location or the companion's inventory directly. The return value of a task
 * method tells the caller whether any work was started. Shared companion state such as
 * toolDirCounter and the fishing fields carries over between calls. Fishing uses this state so a
 * later step can finish the cast.
 */
using Microsoft.Xna.Framework;

using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

using System;
using System.Collections.Generic;
using System.Linq;

namespace AICompanionMod;

public partial class ModEntry : Mod
{
        // ==================== Mining system ====================

        /// <summary>Find and mine one ore, stone or resource clump near the companion.</summary>
        private bool DoOneMiningTask(Companion c, NPC npc)
        {
            // The companion's location is used here, not npc.currentLocation as the fishing code
            // uses.
            GameLocation location = c.Here;
            if (location is null) return false;

            // Vector2.Zero serves as the "no target found" marker, which is tested below before
            // any tool is made.
            Vector2 targetTile = Vector2.Zero;
            bool isResourceClump = false;
            ResourceClump resourceClumpToMine = null;

            // Prefer ores, geodes, nodes and gems; fall back to plain stones
            var nearestOreEntry = location.objects.Pairs
                .Where(p => p.Value.Name.Contains("Ore") || p.Value.Name.Contains("Geode") || p.Value.Name.Contains("Node") || p.Value.Name.Contains("Gem") || p.Value.ItemId == "843" || p.Value.ItemId == "844")
                .OrderBy(p => Vector2.Distance(p.Key, npc.Tile))
                .FirstOrDefault();

            // FirstOrDefault on the pairs gives a default pair with a null Value, so a null Value
            // means no ore matched and plain stones are tried.
            if (nearestOreEntry.Value == null)
                nearestOreEntry = location.objects.Pairs
                    .Where(p => p.Value.Name == "Stone")
                    .OrderBy(p => Vector2.Distance(p.Key, npc.Tile))
                    .FirstOrDefault();

            // Only clumps whose sheet index is in MineableClumpIds are considered.
            var nearestClump = location.resourceClumps
                .Where(clump => MineableClumpIds.Contains(clump.parentSheetIndex.Value))
                .OrderBy(clump => Vector2.Distance(clump.Tile, npc.Tile))
                .FirstOrDefault();

            if (nearestOreEntry.Value != null)
                targetTile = nearestOreEntry.Key;

            if (nearestClump != null)
            {
                float distToClump = Vector2.Distance(nearestClump.Tile, npc.Tile);
                // With no ore or stone, 9999 stands in as the distance so any clump nearer than 10
                // wins.
                float distToOreEntry = nearestOreEntry.Value != null
                    ? Vector2.Distance(nearestOreEntry.Key, npc.Tile)
                    : 9999f;

                // A clump is chosen only when it is strictly nearer than the ore or stone and
                // under 10 tiles away. With ore at 12 tiles and a clump at 8, the clump is mined;
                // with ore at 5, the ore is. With no ore and a clump at 15, nothing is chosen and
                // the method returns false.
                if (distToClump < distToOreEntry && distToClump < 10)
                {
                    targetTile = nearestClump.Tile;
                    resourceClumpToMine = nearestClump;
                    isResourceClump = true;
                }
            }

            if (targetTile == Vector2.Zero)
                return false;

            // A new top-level pickaxe is made on every call, so the companion needs no tool of its
            // own. lastUser is set so the tool actions below have a farmer to act for.
            var pickaxe = ItemRegistry.Create<Pickaxe>("(T)IridiumPickaxe");
            pickaxe.UpgradeLevel = 4;
            pickaxe.lastUser = c.Who;

            // Resource clumps are larger than one tile, so stand two tiles away from them.
            int resourceReach = isResourceClump ? 2 : 1;
            // The counter goes up once per task, so each ToolDirTable entry is reused for
            // TOOL_DIR_CYCLE tasks in a row before the next one, wrapping at the end. With a cycle
            // of 3 and four entries, counters 0–2 use entry 0, 3–5 use entry 1, and 12 wraps to
            // entry 0.
            int dirTableOffset = c.toolDirCounter / TOOL_DIR_CYCLE % ToolDirTable.Length;
            (Vector2 standOffset, int standFacing) = ToolDirTable[dirTableOffset];
            c.toolDirCounter++;

            // The offset is scaled by the reach. A clump at (10,5) with offset (0,1) puts the NPC
            // at (10,7), and a single stone at (10,6).
            Vector2 standTile = targetTile + new Vector2(standOffset.X * resourceReach, standOffset.Y * resourceReach);
            Game1.warpCharacter(npc, location, standTile);
            npc.faceDirection(standFacing);

            // Mining pose, falling back to the generic work animation.
            if (!TryAnimateExtended(c, npc, "mine", 100f))
                TryAnimateWork(npc, 28, 4, 100);

            location.playSound("hammer");

            try
            {
                if (isResourceClump)
                {
                    // swingTicker is bumped before each hit, and performToolAction returns true
                    // once the clump breaks. The loop stops at the first break or after ten hits.
                    bool broke = false;
                    for (int i = 0; i < 10 && !broke; i++)
                    {
                        pickaxe.swingTicker++;
                        broke = resourceClumpToMine.performToolAction(pickaxe, 1, targetTile);
                    }

                    // An unbroken clump still gets a small item drop at its pixel position (tile
                    // times 64) before it is removed.
                    if (!broke)
                    {
                        Monitor.Log($"[Mine] clump {resourceClumpToMine.parentSheetIndex.Value} survived 10 hits, force-removed", LogLevel.Warn);
                        Game1.createItemDebris(ItemRegistry.Create("(O)390", 2), targetTile * 64f, -1, location);
                    }

                    // The clump is removed whether or not it broke, so the same clump is never
                    // targeted again.
                    location.resourceClumps.Remove(resourceClumpToMine);
                    location.playSound("stoneCrack");
                    Game1.createRadialDebris(location, 14, (int)targetTile.X, (int)targetTile.Y, 6, false);
                }
                else
                {
                    // If nothing stands on the tile any more, the call still counts as done work.
                    if (!location.objects.TryGetValue(targetTile, out StardewValley.Object targetObject))
                        return true;

                    // A copy is taken before hitting, because the hits may remove the object from
                    // the map. The drop lookup and the mine-shaft item check below need its id
                    // afterwards.
                    var originalObject = (StardewValley.Object)targetObject.getOne();
                    // Up to five hits, stopping as soon as the tile is empty.
                    for (int i = 0; location.objects.ContainsKey(targetTile) && i < 5; i++)
                    {
                        targetObject.performToolAction(pickaxe);
                    }

                    if (location.objects.ContainsKey(targetTile))
                    {
                        // The stone survived the hits: grant its drop directly and remove it.
                        Item drop = GetCorrectMiningDrop(originalObject);

                        // The drop goes straight into the companion's inventory rather than onto
                        // the ground.
                        AddItemToNPCInventory(c, drop);
                        location.objects.Remove(targetTile);
                        location.playSound("stoneCrack");
                        Game1.createRadialDebris(location, 14, (int)targetTile.X, (int)targetTile.Y, 6, false);

                        // Only in mine levels, checkStoneForItems is also run for the stone's id
                        // and tile, as if the companion's farmer broke it.
                        if (location is MineShaft mine)
                        {
                            mine.checkStoneForItems(originalObject.ItemId, (int)targetTile.X, (int)targetTile.Y, c.Who);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitor.Log($"[挖矿] 发生意外: {ex.Message}", LogLevel.Warn);

                // On any exception the target is still taken off the map, so the next call does
                // not pick the same target and fail again.
                if (isResourceClump && location.resourceClumps.Contains(resourceClumpToMine))
                {
                    location.resourceClumps.Remove(resourceClumpToMine);
                }
                else if (!isResourceClump && location.objects.ContainsKey(targetTile))
                {
                    location.objects.Remove(targetTile);
                }
            }

            return true;
        }
        /// <summary>
        /// Maps the id of a stone that would not break to the item granted in its place. The checks
        /// run in order and the first match wins. Node and Gem names are only mapped for the listed
        /// ids, and every other input falls back to one default item.
        /// </summary>
        private Item GetCorrectMiningDrop(StardewValley.Object obj)
        {
            // 如果物品为空（防止意外）
            if (obj == null) return ItemRegistry.Create("(O)390", 1);

            // 1. 751 -> 378
            if (obj.ItemId == "751")
                return ItemRegistry.Create("(O)378", Game1.random.Next(1, 4));

            // 2. 290 -> 380
            if (obj.ItemId == "290")
                return ItemRegistry.Create("(O)380", Game1.random.Next(1, 4));

            // 3. 764 -> 384
            if (obj.ItemId == "764")
                return ItemRegistry.Create("(O)384", Game1.random.Next(1, 4));

            // 4. 765 -> 386
            if (obj.ItemId == "765")
                return ItemRegistry.Create("(O)386", Game1.random.Next(1, 4));

            // 5. 95 -> 909
            if (obj.ItemId == "95")
                return ItemRegistry.Create("(O)909", 1);

            // 6. 535, 536, 537 掉落自身
            if (obj.ItemId == "535") return ItemRegistry.Create("(O)535", 1);
            if (obj.ItemId == "536") return ItemRegistry.Create("(O)536", 1);
            if (obj.ItemId == "537") return ItemRegistry.Create("(O)537", 1);

            // 7. 75, 76, 77 -> 535, 536, 537
            if (obj.ItemId == "75") return ItemRegistry.Create("(O)535", 1);
            if (obj.ItemId == "76") return ItemRegistry.Create("(O)536", 1);
            if (obj.ItemId == "77") return ItemRegistry.Create("(O)537", 1);

            // 8. 816, 817 -> 537
            if (obj.ItemId == "816" || obj.ItemId == "817")
                return ItemRegistry.Create("(O)537", 1);

            // 9. 843, 844 -> 848
            if (obj.ItemId == "843" || obj.ItemId == "844")
                return ItemRegistry.Create("(O)848", 1);

            // 10. 节点/宝石 -> 对应宝石
            if (obj.Name.Contains("Node") || obj.Name.Contains("Gem"))
            {
                if (obj.ItemId == "2") return ItemRegistry.Create("(O)72", 1);
                if (obj.ItemId == "4") return ItemRegistry.Create("(O)64", 1);
                if (obj.ItemId == "6") return ItemRegistry.Create("(O)70", 1);
                if (obj.ItemId == "8") return ItemRegistry.Create("(O)66", 1);
                if (obj.ItemId == "10") return ItemRegistry.Create("(O)68", 1);
                if (obj.ItemId == "12") return ItemRegistry.Create("(O)60", 1);
                if (obj.ItemId == "14") return ItemRegistry.Create("(O)62", 1);
            }

            // 兜底：未知的石头或矿石给普通石头
            return ItemRegistry.Create("(O)390", 1);
        }
        // ==================== Fishing ====================

        private bool FindNearestShoreSpot(GameLocation location, Vector2 from, out Vector2 standTile, out Vector2 waterTile, out int facing)
        {
            // Scans every tile of the map's first layer for a dry, clear tile next to water. The
            // cost is proportional to the whole map area.
            standTile = Vector2.Zero;
            waterTile = Vector2.Zero;
            // A facing of 2 is the default if nothing is found. In that case the caller only reads
            // the false return.
            facing = 2;
            // DistanceSquared is compared here, which orders candidates the same as distance
            // without a square root. A tie keeps the first candidate found in x-then-y scan order.
            float best = float.MaxValue;
            var bounds = location.Map.Layers[0];

            // Each entry is the stand offset from the water tile plus the facing toward the water.
            // A stand tile one above the water gets facing 2 (down), and one to the left gets 1
            // (right).
            var directions = new[] { (0, -1, 2), (0, 1, 0), (-1, 0, 1), (1, 0, 3) };
            for (int x = 0; x < bounds.LayerWidth; x++)
            {
                for (int y = 0; y < bounds.LayerHeight; y++)
                {
                    if (!location.isWaterTile(x, y))
                        continue;

                    foreach (var dir in directions)
                    {
                        var (dx, dy, dFacing) = dir;
                        var standCandidate = new Vector2(x + dx, y + dy);
                        // A candidate is skipped if it is itself water or is not clear.
                        if (location.isWaterTile((int)standCandidate.X, (int)standCandidate.Y))
                            continue;
                        if (!IsTileClear(location, standCandidate))
                            continue;

                        float dist = Vector2.DistanceSquared(from, standCandidate);
                        if (dist >= best)
                            continue;

                        best = dist;
                        standTile = standCandidate;
                        waterTile = new Vector2(x, y);
                        facing = dFacing;
                    }
                }
            }

            // best is still MaxValue only when no candidate was accepted.
            return best < float.MaxValue;
        }

        /// <summary>Find a water tile adjacent to the NPC. Returns the water tile and facing.</summary>
        private static bool TryAdjacentWater(NPC npc, GameLocation location, out Vector2 waterTile, out int facing)
        {
            // Check the four neighbouring tiles, starting below the NPC
            waterTile = Vector2.Zero;
            facing = 2;
            // The first water neighbour in this order wins: below, right, left, then above.
            var directions = new[] { (0, 1, 2), (1, 0, 1), (-1, 0, 3), (0, -1, 0) };
            foreach (var (dx, dy, dFacing) in directions)
            {
                int wx = (int)npc.Tile.X + dx;
                int wy = (int)npc.Tile.Y + dy;
                if (!location.isWaterTile(wx, wy))
                    continue;

                waterTile = new Vector2(wx, wy);
                facing = dFacing;
                return true;
            }

            return false;
        }

        /// <summary>Use adjacent water, or warp the NPC to the nearest shore spot.</summary>
        private bool TryTakeFishingSpot(NPC npc, GameLocation location, out Vector2 waterTile, out int facing)
        {
            // Adjacent water is used where the NPC stands, without moving it.
            if (TryAdjacentWater(npc, location, out waterTile, out facing))
                return true;

            // The shore search starts from the NPC's tile, and only the stand tile it returns is
            // used for the warp. Its facing and water tile come back through the out parameters.
            if (!FindNearestShoreSpot(location, npc.Tile, out var shoreTile, out waterTile, out facing))
                return false;

            Game1.warpCharacter(npc, location, shoreTile);
            return true;
        }

        /// <summary>Roll one fish from the location's fish table, keeping the
        /// farmer's stamina unchanged. Used while the player is away.</summary>
        private static Item DrawFishAt(GameLocation location, Vector2 waterTile, Farmer who)
        {
            // Stamina is saved first so any drain caused by getFish can be undone below. Higher
            // stamina is left as it is.
            float savedStamina = who.stamina;
            Item catchItem = location.getFish(
                millisecondsAfterNibble: 0.5f,
                bait: "1",
                waterDepth: 5,
                who: who,
                baitPotency: 50,
                bobberTile: waterTile);

            // Fishing drains stamina; keep the farmer's stamina untouched.
            if (who.stamina < savedStamina)
                who.stamina = savedStamina;

            // A null result or an item named "Error" is reported as no catch, and the caller
            // substitutes a fallback item.
            if (catchItem is null || catchItem.Name == "Error")
                return null;
            return catchItem;
        }

        /// <summary>Roll catches for a time span the player did not witness, adding
        /// them straight into the companion's inventory (as if the minigame ran
        /// hands-free). Returns a summary line, or null if nothing was
        /// caught/possible. <paramref name="untilTime"/> defaults to now.</summary>
        private string LandUnseenCatch(Companion c, NPC npc, int sinceTime, int? untilTime = null)
        {
            // Returns null if the NPC or its location is missing. Nothing is warped here: the
            // shore spot is used only to find a water tile to roll the fish table against.
            GameLocation location = npc?.currentLocation;
            if (location is null) return null;

            if (!TryAdjacentWater(npc, location, out Vector2 waterTile, out _))
            {
                if (!FindNearestShoreSpot(location, npc.Tile, out _, out waterTile, out _))
                {
                    Monitor.Log($"[Fishing] no water at {location.Name}, unseen catch skipped", LogLevel.Warn);
                    return null;
                }
            }

            // Times are in the game's HHMM form, so 600 to 730 is 90 minutes. Negative spans are
            // clamped to zero. A cast length of 10 minutes would give 9 casts.
            int minutes = Utility.CalculateMinutesBetweenTimes(sinceTime, untilTime ?? Game1.timeOfDay);
            int casts = Math.Max(0, minutes) / FISHING_UNSEEN_CAST_MINUTES;

            var landed = new List<(string DisplayName, int Stack)>();
            try
            {
                for (int i = 0; i < casts; i++)
                {
                    // Each cast bites with probability FISHING_BITE_CHANCE. Misses add nothing.
                    if (Game1.random.NextDouble() >= FISHING_BITE_CHANCE)
                        continue;

                    // The companion's farmer is used when set, and the main player otherwise.
                    Item caughtFish = DrawFishAt(location, waterTile, c.Who ?? Game1.player) ?? ItemRegistry.Create("(O)168", 1);
                    landed.Add((caughtFish.DisplayName, caughtFish.Stack));
                    AddItemToNPCInventory(c, caughtFish);
                }
            }
            catch (Exception ex)
            {
                // An exception stops further casts, but catches already added stay in the
                // inventory and in the summary.
                Monitor.Log($"[Fishing] unseen catch failed: {ex}", LogLevel.Error);
            }

            if (landed.Count == 0)
                return null;

            // Catches are grouped by display name and their stacks are summed. Two single catches
            // of one fish read "Name x2", and a lone one reads just "Name".
            return string.Join(", ", landed
                .GroupBy(entry => entry.DisplayName)
                .Select(grouped =>
                {
                    int total = grouped.Sum(entry => entry.Stack);
                    return total > 1 ? $"{grouped.Key} x{total}" : grouped.Key;
                }));
        }

        /// <summary>Start a fishing task: the assigned NPC casts a rod and waits to be seen.</summary>
        private bool DoOneFishingTask(Companion c, NPC npc)
        {
            // While a session is already running, the method reports success without recasting, so
            // repeated calls do not restart the timer.
            if (c.isFishing)
                return true;

            GameLocation location = npc.currentLocation ?? c.Here;
            if (location is null)
                return false;

            if (!TryTakeFishingSpot(npc, location, out Vector2 waterTile, out int facing))
            {
                // On failure the companion reports the missing water, and no fishing state is set.
                Net.Screen.SayTo(c, "work.fish-no-water", new { name = c.DisplayName }, "Gray");
                return false;
            }

            // These fields hold the session so later code can finish the cast. The timer is drawn
            // from 300 to 599, since Next excludes its upper bound.
            c.isFishing = true;
            c.currentFisher = npc;
            c.fishingTargetTile = waterTile;
            c.fishingFacing = facing;
            c.fishingTimer = Game1.random.Next(300, 600);

            npc.faceDirection(facing);
            TrySetExtendedPose(c, npc, "fish");
            location.playSound("throw");
            Net.Screen.Emote(c.NpcName, 8);
            return true;
        }

        /// <summary>
        /// Only outdoor locations are searched.
        /// </summary>
        private bool DoOneChoppingTask(Companion c, NPC npc)
        {
            GameLocation location = c.Here;
            if (location is null || !location.IsOutdoors)
                return false;

            // Only trees that are not tapped and have reached growth stage 5 or more are eligible.
            var nearestEntry = location.terrainFeatures.Pairs
                .Where(p => p.Value is Tree tree && !tree.tapped.Value && tree.growthStage.Value >= 5)
                .OrderBy(p => Vector2.Distance(p.Key, npc.Tile))
                .FirstOrDefault();

            if (nearestEntry.Value == null)
                return false;

            var treeTile = nearestEntry.Key;
            var treeFeature = (Tree)nearestEntry.Value;
            // The stand direction comes from the same shared counter as mining, so mining and
            // chopping advance one common rotation.
            int dirTableOffset = c.toolDirCounter / TOOL_DIR_CYCLE % ToolDirTable.Length;
            (Vector2 standOffset, int standFacing) = ToolDirTable[dirTableOffset];
            c.toolDirCounter++;

            // Unlike mining, the offset is not scaled, so the NPC stands one step from the tree's
            // tile.
            Game1.warpCharacter(npc, location, treeTile + new Vector2(standOffset.X, standOffset.Y));
            npc.faceDirection(standFacing);
            if (!TryAnimateExtended(c, npc, "chop", 150f))
                TryAnimateWork(npc, 32, 4, 150);

            // The tree type is read before the feature is removed, since the drop choice below
            // needs it.
            var treeType = treeFeature.treeType.Value;

            try
            {
                // The tree is removed outright rather than chopped through hits, so no tree drops
                // are spawned on the map.
                if (location.terrainFeatures.ContainsKey(treeTile))
                {
                    location.terrainFeatures.Remove(treeTile);
                }

                location.playSound("axchop");
                Game1.createRadialDebris(location, 12, (int)treeTile.X, (int)treeTile.Y, 4, false);
            }
            catch (Exception ex)
            {
                if (location.terrainFeatures.ContainsKey(treeTile))
                {
                    location.terrainFeatures.Remove(treeTile);
                }
                System.Console.WriteLine($"[Chop] Error: {ex}");
            }

            // Type 8 (mahogany) and type 7 (mushroom) have their own drops; sap is always added.
            if (treeType == "8")
            {
                // The drops below are added even when the removal above threw. Random.Next ranges
                // exclude the top, so this is 8–10, then 1–2 and 12–16 below.
                AddItemToNPCInventory(c, ItemRegistry.Create("(O)709", Game1.random.Next(8, 11)));
            }
            else if (treeType == "7")
            {
                // Each outcome has an even chance.
                string hardwood = Game1.random.NextDouble() < 0.5 ? "(O)420" : "(O)422";
                AddItemToNPCInventory(c, ItemRegistry.Create(hardwood, Game1.random.Next(1, 3)));
            }
            else
            {
                AddItemToNPCInventory(c, ItemRegistry.Create("(O)388", Game1.random.Next(12, 17)));
            }
            AddItemToNPCInventory(c, ItemRegistry.Create("(O)92", 1));

            return true;
        }

        private bool DoOnePettingTask(Companion c, NPC npc)
        {
            // No petting from 1900 (7 PM) onward.
            if (Game1.timeOfDay >= 1900)
                return false;

            GameLocation location = c.Here;
            // Animals already pet today are left out. Distance is measured in pixel positions,
            // which orders them the same as tiles.
            var nearestAnimal = location.animals.Values
                .Where(a => !a.wasPet.Value)
                .OrderBy(a => Vector2.Distance(a.Position, npc.Position))
                .FirstOrDefault();

            if (nearestAnimal == null)
                return false;

            var targetTile = nearestAnimal.Tile;
            // The NPC always stands one tile to the right of the animal, whatever is on that tile.
            var standTile = targetTile + new Vector2(1, 0);
            Game1.warpCharacter(npc, location, standTile);
            // The NPC turns toward the companion's farmer rather than toward the animal.
            npc.facePlayer(c.Who);
            TryAnimateWork(npc, 16, 4, 200);
            Net.Screen.Emote(c.NpcName, 20);

            // Petting is credited to the companion's farmer.
            nearestAnimal.pet(c.Who);
            nearestAnimal.makeSound();
            Net.Screen.Say("work.pet", new { name = c.DisplayName, animalName = nearestAnimal.Name }, "Pink");

            return true;
        }
}
