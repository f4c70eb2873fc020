using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.BellsAndWhistles;
using AICompanionMod.Net;

namespace AICompanionMod
{
    /// <summary>
    /// Bridges the companion to the Hugs and Kisses mod and the Lots of Kisses mod.
    /// In HnK's kiss animation a companion gets a fixed kissing frame, faces right and
    /// gets its kiss pose applied; kisses and hugs aimed at someone else's companion are
    /// refused. LoK's romantic partner check is answered by NPC name.
    /// Kisses and hugs on the player's own companion are reported to the AI.
    /// </summary>
    public static class KissModCompat
    {
        private static IMonitor Monitor;
        private static MethodInfo hnkPlayerKiss;
        private static MethodInfo hnkPlayerHug;
        private static bool lokAvailable;
        private static bool anyKissModLoaded;
        private const int CompanionKissFrame = 4;
        private const int AUTO_KISS_REPORT_COOLDOWN = 1800;
        /// <summary>
        /// Per-screen so each split-screen player keeps separate gesture notes, report ticks and
        /// suppression.
        /// </summary>
        private static readonly PerScreen<Bookkeeping> book = new(() => new Bookkeeping());

        private sealed class Bookkeeping
        {
            public bool suppressAIEvent;
            public string gestureKind;
            public string gestureTarget;
            public int lastReportTick = -1;
            public int gestureTick = -1;
            public int lastAutoKissReportTick = -1;
        }

        private static Bookkeeping B => book.Value;

        public static bool HnkAvailable => hnkPlayerKiss != null;
        public static bool LokAvailable => lokAvailable;

        public static void Initialize(IMonitor monitor)
        {
            Monitor = monitor;
            Harmony harmony = new("AICompanionMod.KissModCompat");

            InitHugsAndKisses(harmony);
            InitLotsOfKisses(harmony);
            // True even when LoK's partner check was missing and left unpatched, as long as its
            // entry type exists.
            anyKissModLoaded = HnkAvailable || lokAvailable
                || AccessTools.TypeByName("LotsOfKisses.ModEntry") != null;

            try
            {
                harmony.Patch(
                    original: AccessTools.Method(typeof(Farmer), "PerformKiss"),
                    postfix: new HarmonyMethod(typeof(KissModCompat), nameof(PerformKiss_Postfix))
                );
            }
            catch (Exception ex)
            {
                Monitor.Log($"[KissCompat] PerformKiss hook failed: {ex.Message}", LogLevel.Warn);
            }

            // The checkAction postfix runs on every NPC interaction, so it is added only when some
            // kiss mod is present.
            if (anyKissModLoaded)
            {
                try
                {
                    harmony.Patch(
                        original: AccessTools.Method(typeof(NPC), "checkAction", new[] { typeof(Farmer), typeof(GameLocation) }),
                        postfix: new HarmonyMethod(typeof(KissModCompat), nameof(CompanionCheckAction_Postfix))
                    );
                }
                catch (Exception ex)
                {
                    Monitor.Log($"[KissCompat] checkAction hook failed: {ex.Message}", LogLevel.Warn);
                }
            }
        }

        private static void InitHugsAndKisses(Harmony harmony)
        {
            try
            {
                Type hnkMisc = AccessTools.TypeByName("HugsAndKisses.Misc");
                Type hnkKissing = AccessTools.TypeByName("HugsAndKisses.Kissing");
                if (hnkMisc == null || hnkKissing == null)
                {
                    Monitor.Log("[KissCompat] Hugs and Kisses not installed; kiss/hug bridge disabled.", LogLevel.Info);
                    return;
                }

                hnkPlayerKiss = AccessTools.Method(hnkKissing, "PlayerNPCKiss");
                hnkPlayerHug = AccessTools.Method(hnkKissing, "PlayerNPCHug");

                harmony.Patch(
                    original: AccessTools.Method(hnkMisc, "GetKissingFrame"),
                    postfix: new HarmonyMethod(typeof(KissModCompat), nameof(GetKissingFrame_Postfix))
                );
                harmony.Patch(
                    original: AccessTools.Method(hnkMisc, "GetFacingRight"),
                    postfix: new HarmonyMethod(typeof(KissModCompat), nameof(GetFacingRight_Postfix))
                );
                harmony.Patch(
                    original: hnkPlayerKiss,
                    prefix: new HarmonyMethod(typeof(KissModCompat), nameof(PlayerNPCKiss_Prefix))
                );
                harmony.Patch(
                    original: hnkPlayerHug,
                    prefix: new HarmonyMethod(typeof(KissModCompat), nameof(PlayerNPCHug_Prefix))
                );
                Monitor.Log("[KissCompat] Hugs and Kisses detected; companion kiss bridge active.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Monitor.Log($"[KissCompat] Hugs and Kisses init failed: {ex.Message}", LogLevel.Warn);
            }
        }

        private static void InitLotsOfKisses(Harmony harmony)
        {
            try
            {
                Type lokModEntry = AccessTools.TypeByName("LotsOfKisses.ModEntry");
                if (lokModEntry == null)
                {
                    Monitor.Log("[KissCompat] Lots of Kisses not installed; extra kiss variety disabled.", LogLevel.Info);
                    return;
                }

                MethodInfo isSupported = AccessTools.Method(lokModEntry, "IsSupportedRomanticPartner");
                if (isSupported == null)
                {
                    Monitor.Log("[KissCompat] Lots of Kisses partner check not found (mod updated?); skipping.", LogLevel.Warn);
                    return;
                }

                harmony.Patch(
                    original: isSupported,
                    postfix: new HarmonyMethod(typeof(KissModCompat), nameof(IsSupportedRomanticPartner_Postfix))
                );
                // Set only after the patch succeeded, so LokAvailable means the partner check is
                // actually answered.
                lokAvailable = true;
                Monitor.Log("[KissCompat] Lots of Kisses detected; companion romance unlocked.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Monitor.Log($"[KissCompat] Lots of Kisses init failed: {ex.Message}", LogLevel.Warn);
            }
        }

        /// <summary>
        /// Only ever sets the result for companions: true for our own, false for anyone else's.
        /// Other NPCs keep the base mod's answer.
        /// </summary>
        private static void IsSupportedRomanticPartner_Postfix(string npcName, ref bool __result)
        {
            // Only ours are romance-able; everyone else follows the base mod's support logic.
            if (Net.Party.IsMine(npcName))
                __result = true;
            else if (Net.Party.IsCompanion(npcName))
                __result = false;
        }

        private static void GetKissingFrame_Postfix(string name, ref int __result)
        {
            if (!Net.Party.IsCompanion(name))
                return;

            // The companion record is looked up only when Net.Side.World holds. Otherwise, or if
            // the NPC isn't found, no pose is applied but the frame is still forced.
            Companion comp = Net.Side.World ? Net.Companions.ByNpc(name) : null;
            NPC npc = comp != null
                ? Game1.getCharacterFromName(name)
                : null;

            // Apply the companion's kiss pose where it has one.
            if (npc != null && ModEntry.Instance is { } mod)
            {
                mod.TryApplyKissExtPose(comp, npc);
                __result = CompanionKissFrame;
                return;
            }
            __result = CompanionKissFrame;
        }

        private static void GetFacingRight_Postfix(string name, ref bool __result)
        {
            // Companions always face right in HnK's kiss animation.
            if (Net.Party.IsCompanion(name))
                __result = true;
        }

        // --- destination routing ---------------------------------------------------------
        //
        // A kiss or hug from HnK aimed at someone else's companion is refused. Otherwise the
        // gesture's kind and target are noted for this tick, so PerformKiss_Postfix can tell
        // whether it reached our own companion.
        private static bool PlayerNPCKiss_Prefix(Farmer player, NPC npc)
        {
            if (RefuseGesture(player, npc, "kiss"))
                return false;
            // The note is valid for this tick only. PerformKiss_Postfix trusts it just when
            // gestureTick equals Game1.ticks, so a stale target is never reused on a later tick.
            B.gestureTick = Game1.ticks;
            B.gestureKind = "kiss";
            B.gestureTarget = npc?.Name;
            return true;
        }

        private static bool PlayerNPCHug_Prefix(Farmer player, NPC npc)
        {
            if (RefuseGesture(player, npc, "hug"))
                return false;
            B.gestureTick = Game1.ticks;
            B.gestureKind = "hug";
            B.gestureTarget = npc?.Name;
            return true;
        }

        private static bool RefuseGesture(Farmer player, NPC npc, string kind)
        {
            // Only gestures by the local player are checked. Returning false lets HnK's original
            // method run.
            if (player != Game1.player || !Party.RefuseStranger(npc, kind, true))
                return false;
            Monitor?.Log($"[KissCompat] Hugs and Kisses tried to {kind} {npc.Name}, who is someone else's companion; stopped", LogLevel.Warn);
            return true;
        }

        // Reports a kiss by the local player to the AI. A gesture noted this tick by the HnK
        // prefixes counts only when it targeted our own companion; otherwise our companion
        // must be in the current location within two tiles of the player.
        private static void PerformKiss_Postfix(Farmer __instance)
        {
            try
            {
                if (__instance != Game1.player || B.suppressAIEvent)
                    return;
                // lastReportTick is shared by every report path, so at most one report is made per
                // tick.
                if (Game1.ticks == B.lastReportTick)
                    return; // a gesture mod already reported this gesture

                string kind;
                // Gesture path: an HnK kiss or hug noted this tick decides the kind and target.
                // Otherwise a plain PerformKiss is matched to our companion by proximity.
                if (B.gestureTick == Game1.ticks)
                {
                    if (!Party.IsMine(B.gestureTarget))
                    {
                        if (Party.IsCompanion(B.gestureTarget))
                            Monitor?.Log($"[KissCompat] a {B.gestureKind} reached {B.gestureTarget}, who is someone else's companion (HnK path)", LogLevel.Warn);
                        return;
                    }
                    kind = B.gestureKind;
                }
                else
                {
                    // Null when the player has no companion, which ends the report below.
                    string mine = Party.Mine?.npc;
                    NPC npc = mine != null && Game1.currentLocation != null
                        ? Game1.currentLocation.characters.FirstOrDefault(n => n.Name == mine)
                        : null;
                    // 128 pixels is two 64-pixel tiles. Only NPCs in the player's current location
                    // are considered.
                    if (npc == null || Vector2.Distance(npc.Position, Game1.player.Position) > 128f)
                        return;
                    kind = "kiss";
                }
                // Marks the tick so the checkAction and animation paths skip it. This path does
                // not start the auto-kiss cooldown.
                B.lastReportTick = Game1.ticks;
                ModEntry.Instance?.ReportAffectionGesture(kind);
            }
            catch (Exception ex)
            {
                Monitor?.Log($"[KissCompat] gesture report failed: {ex.Message}", LogLevel.Warn);
            }
        }

        // With a kiss mod loaded, the local player interacting with our own companion empty-handed
        // is reported as a kiss, at most once per cooldown.
        private static void CompanionCheckAction_Postfix(NPC __instance, Farmer who)
        {
            try
            {
                // Runs after every NPC's checkAction, so anything other than our own companion
                // leaves at once.
                if (!Party.IsMine(__instance.Name))
                    return;
                // Only empty-handed interactions by the local player count as a kiss.
                if (who != Game1.player || who.ActiveObject != null)
                    return;
                if (B.suppressAIEvent)
                    return;
                if (Game1.ticks == B.lastReportTick)
                    return;
                // 1800 ticks is 30 seconds at 60 updates a second. With the initial -1, no auto
                // report happens before tick 1799.
                if (Game1.ticks - B.lastAutoKissReportTick < AUTO_KISS_REPORT_COOLDOWN)
                    return;
                // Any exception below is dropped so nothing escapes into NPC.checkAction.
                B.lastAutoKissReportTick = Game1.ticks;
                ModEntry.Instance?.ReportAffectionGesture("kiss");
            }
            catch
            {
            }
        }

        // Called when an animation we did not start is seen on the companion; reported as a
        // kiss when the companion is near the player, at most once per cooldown.
        public static void OnExternalAnimationDetected(NPC npc)
        {
            // Shares the suppression flag, per-tick guard and cooldown with
            // CompanionCheckAction_Postfix, so both together report at most once per 1800 ticks.
            if (B.suppressAIEvent)
                return;
            if (Game1.ticks == B.lastReportTick)
                return;
            if (Game1.ticks - B.lastAutoKissReportTick < AUTO_KISS_REPORT_COOLDOWN)
                return;
            if (Vector2.Distance(npc.Position, Game1.player.Position) > 128f)
                return;
            B.lastAutoKissReportTick = Game1.ticks;
            ModEntry.Instance?.ReportAffectionGesture("kiss");
        }

        /// <summary>Let HnK play its kiss animation on the companion.
        /// The kiss is not reported to the AI while it plays.</summary>
        public static bool TryCompanionKiss(Farmer player, NPC npc)
        {
            if (hnkPlayerKiss == null)
                return false;
            try
            {
                // Set before invoking HnK so PerformKiss_Postfix and the checkAction postfix stay
                // silent during our own kiss. The finally block clears it even if HnK throws.
                B.suppressAIEvent = true;
                // Static method, so the target is null. The prefix above still runs on this call.
                // A true result only means the call completed without throwing. Exceptions from
                // inside arrive wrapped in TargetInvocationException.
                hnkPlayerKiss.Invoke(null, new object[] { player, npc });
                return true;
            }
            catch (Exception ex)
            {
                Monitor?.Log($"[KissCompat] kiss invoke failed: {ex.Message}", LogLevel.Warn);
                return false;
            }
            finally
            {
                B.suppressAIEvent = false;
            }
        }

        /// <summary>As TryCompanionKiss but for the hug gesture.</summary>
        public static bool TryCompanionHug(Farmer player, NPC npc)
        {
            if (hnkPlayerHug == null)
                return false;
            try
            {
                // Same suppression as TryCompanionKiss, cleared in finally.
                B.suppressAIEvent = true;
                hnkPlayerHug.Invoke(null, new object[] { player, npc });
                return true;
            }
            catch (Exception ex)
            {
                Monitor?.Log($"[KissCompat] hug invoke failed: {ex.Message}", LogLevel.Warn);
                return false;
            }
            finally
            {
                B.suppressAIEvent = false;
            }
        }

        /// <summary>Makes sure the local player has at least 2000 friendship points with the
        /// companion and is dating it unless already engaged or married, and marks it datable.</summary>
        public static void EnsureRomanceState(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name) || Game1.player == null)
                    return;
                // A missing or null entry is replaced by a new Friendship already at 2000 points.
                if (!Game1.player.friendshipData.TryGetValue(name, out Friendship f) || f == null)
                {
                    f = new Friendship(2000);
                    Game1.player.friendshipData[name] = f;
                }
                // Only raises the points; values above 2000 are kept.
                if (f.Points < 2000)
                    f.Points = 2000;
                // Engaged and married states are left as they are. Any other status becomes
                // Dating.
                if (f.Status != FriendshipStatus.Dating && !f.IsMarried() && !f.IsEngaged())
                    f.Status = FriendshipStatus.Dating; // never downgrade a marriage
                // Only NPCs that currently exist are marked datable. The friendship entry is
                // written either way.
                if (Game1.getCharacterFromName(name) is NPC npc)
                    npc.datable.Value = true;
            }
            catch (Exception ex)
            {
                Monitor?.Log($"[KissCompat] romance state sync failed: {ex.Message}", LogLevel.Warn);
            }
        }
    }
}
