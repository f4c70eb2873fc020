using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using xTile;
using Texture2D = Microsoft.Xna.Framework.Graphics.Texture2D;

namespace AICompanionMod.Net
{
    /// <summary>
    /// The look a seat sits under, asset by asset.
    ///
    /// This mod gives the seats' NPCs their character record, gift tastes,
    /// textures, dialogue and schedules, taking the textures from the Content
    /// Patcher pack's files beside it, or a default look.
    /// </summary>
    internal static class Looks
    {
        /// <summary>
        /// Names already told, on this screen, that the default look stands in; Add returning false
        /// on a repeat keeps the chat note to once per NPC until ResetScreen.
        /// </summary>
        static readonly StardewModdingAPI.Utilities.PerScreen<HashSet<string>> toldDefault = new(() => new());
        /// <summary>
        /// Keyed "npc/kind", holding the "path|ticks" stamp of the file each texture was built
        /// from. Only textures this class built are here, so Tick checks nothing else.
        /// </summary>
        static readonly StardewModdingAPI.Utilities.PerScreen<Dictionary<string, string>> drawnFrom = new(() => new());
        public static bool IsLookId(string look) => look != null && LookId.IsMatch(look);

        /// <summary>
        /// The reaction text and the item list alternate; every item list is a blank, so this taste
        /// names no items, only what is said.
        /// </summary>
        const string DefaultTaste = "Thank you!/ /Thanks./ /Hm./ /Oh./ /Thanks./ ";
        const int RecheckTicks = 300;   // every 5 seconds

        static IModHelper helper;
        /// <summary>
        /// The default look's file is used both when nothing resolves and when a resolved file
        /// fails to read.
        /// </summary>
        static IMonitor monitor;
        static Func<string> ownNpcName;

        public static void Init(IModHelper h, IMonitor log, Func<string> ownName)
        {
            helper = h;
            monitor = log;
            ownNpcName = ownName;
            h.Events.Content.AssetRequested += OnAssetRequested;
        }

        /// <summary>
        /// Drops the cached character data, gift tastes and each seat's textures,
        /// so they are built again.
        /// </summary>
        public static void Invalidate(ICollection<string> npcs)
        {
            if (helper == null) return;
            // The two data assets hold every seat at once, so they are rebuilt even when npcs is
            // empty.
            helper.GameContent.InvalidateCache("Data/Characters");
            helper.GameContent.InvalidateCache("Data/NPCGiftTastes");
            foreach (var n in npcs)
            {
                helper.GameContent.InvalidateCache("Characters/" + n);
                helper.GameContent.InvalidateCache("Portraits/" + n);
            }
        }

        public static void ResetScreen()
        {
            // Only the current screen's state is cleared. Tick then rechecks nothing until a
            // texture is built again, and the missing-look note can show again.
            toldDefault.Value.Clear();
            drawnFrom.Value.Clear();
        }

        /// <summary>
        /// Our seats the game has already loaded from their files: a look is
        /// checked on its own just often enough to notice a file changing under a seat.
        /// </summary>
        public static void Tick()
        {
            if (helper == null || !Context.IsWorldReady) return;
            // At 60 ticks a second, 300 ticks is the five seconds.
            if (Game1.ticks % RecheckTicks != 0) return;
            var drawn = drawnFrom.Value;
            if (drawn.Count == 0) return;
            foreach (var r in Party.Seats)
            {
                if (r.host && Side.World) continue;      // the host's own is the game's data
                foreach (var kind in new[] { "character", "portrait" })
                {
                    var cacheKey = r.npc + "/" + kind;
                    if (!drawn.TryGetValue(cacheKey, out var was)) continue;   // not ours
                    // Built the same way as in Texture, so the stamps compare. A switch between a
                    // pack file and the default counts as a change, because the path differs.
                    var now = StampOf(Resolve(r, kind) ?? DefaultFile(kind));
                    if (now == was) continue;
                    // Removed before invalidating: the reload's Texture call writes a fresh stamp.
                    // If the game never asks for the asset again, the seat is not checked again.
                    drawn.Remove(cacheKey);
                    monitor.Log($"[looks] {r.npc} ({r.name}) {kind}: the file changed on disk; reloading", LogLevel.Info);
                    helper.GameContent.InvalidateCache(kind == "character"
                        ? "Characters/" + r.npc : "Portraits/" + r.npc);
                }
            }
        }

        // ---------------------------------------------------------------- assets

        static void OnAssetRequested(object sender, AssetRequestedEventArgs e)
        {
            var seats = Party.Seats;
            // An empty roster also returns here, as Any finds nothing.
            if (!seats.Any(r => !r.host || !Side.World)) return;   // nothing but the host's own seat on the world

            if (e.NameWithoutLocale.IsEquivalentTo("Data/Characters"))
            {
                // Late runs after edits at default priority, so these entries are laid over other
                // mods' changes.
                e.Edit(EditCharacters, AssetEditPriority.Late);
                return;
            }
            if (e.NameWithoutLocale.IsEquivalentTo("Data/NPCGiftTastes"))
            {
                e.Edit(EditGiftTastes, AssetEditPriority.Late);
                return;
            }

            foreach (var r in seats)
            {
                if (r.host && Side.World) continue;
                foreach (var kind in new[] { "character", "portrait" })
                {
                    // A request names at most one seat and kind, so the first match ends the
                    // search.
                    var key = kind == "character" ? $"Characters/{r.npc}" : $"Portraits/{r.npc}";
                    if (!e.NameWithoutLocale.IsEquivalentTo(key)) continue;
                    // At Low priority a loader with a higher priority wins. The texture is only
                    // built when the game asks for it.
                    e.LoadFrom(() => Texture(r, kind), AssetLoadPriority.Low);
                    // For a host seat the file is also laid over whatever else
                    // loaded the asset.
                    if (r.host)
                        e.Edit(a => a.AsImage().ReplaceWith(Texture(r, kind)), AssetEditPriority.Late);
                    return;
                }

                // A seat's dialogue, and a guest's schedule, load empty.
                if (e.NameWithoutLocale.IsEquivalentTo($"Characters/Dialogue/{r.npc}")
                    || (!r.host && e.NameWithoutLocale.IsEquivalentTo($"Characters/schedules/{r.npc}")))
                {
                    // No dialogue lines at all. A host seat's schedule is left to whatever else
                    // loads it.
                    e.LoadFrom(() => new Dictionary<string, string>(), AssetLoadPriority.Low);
                    return;
                }
            }
        }

        static void EditCharacters(IAssetData asset)
        {
            var data = asset.AsDictionary<string, StardewValley.GameData.Characters.CharacterData>().Data;
            // When no entry matches, template stays null and NewEntry uses its own defaults.
            data.TryGetValue(ownNpcName?.Invoke() ?? "", out var template);

            foreach (var r in Party.Seats)
            {
                if (r.host && Side.World) continue;
                if (r.host && data.TryGetValue(r.npc, out var exists))
                {
                    // The host's own KOA may already have an entry: only her
                    // name and gender are updated.
                    if (!string.IsNullOrEmpty(r.name)) exists.DisplayName = r.name;
                    if (TryGender(r.gender, out var g)) exists.Gender = g;
                    continue;
                }
                // A guest's entry replaces any entry already under that name.
                data[r.npc] = NewEntry(r, template);
            }
        }

        static StardewValley.GameData.Characters.CharacterData NewEntry(RosterEntry r, StardewValley.GameData.Characters.CharacterData template)
        {
            // Every flag keeps the seat out of the calendar, quests, perfection, festivals, the
            // island and the ending. "FALSE" is a game state query that never holds. Kiss sprite
            // 4, facing right, is used only without a template.
            return new StardewValley.GameData.Characters.CharacterData
            {
                DisplayName = string.IsNullOrEmpty(r.name) ? r.npc : r.name,
                Gender = TryGender(r.gender, out var g) ? g : template?.Gender ?? StardewValley.Gender.Undefined,
                Age = template?.Age ?? StardewValley.GameData.Characters.NpcAge.Adult,
                HomeRegion = Companion.HomeRegion,
                CanBeRomanced = true,
                Calendar = StardewValley.GameData.Characters.CalendarBehavior.HiddenAlways,
                SocialTab = StardewValley.GameData.Characters.SocialTabBehavior.HiddenUntilMet,
                CanVisitIsland = "FALSE",
                IntroductionsQuest = false,
                ItemDeliveryQuests = "FALSE",
                PerfectionScore = false,
                EndSlideShow = StardewValley.GameData.Characters.EndSlideShowBehavior.Hidden,
                SpawnIfMissing = false,
                FlowerDanceCanDance = false,
                WinterStarParticipant = "FALSE",
                CanCommentOnPurchasedShopItems = false,
                KissSpriteIndex = template?.KissSpriteIndex ?? 4,
                KissSpriteFacingRight = template?.KissSpriteFacingRight ?? true,
            };
        }

        static void EditGiftTastes(IAssetData asset)
        {
            var data = asset.AsDictionary<string, string>().Data;
            // Every guest takes the host's own KOA's tastes, or a plain default;
            // the host's own seat on another machine keeps an entry it already has.
            var template = data.TryGetValue(ownNpcName?.Invoke() ?? "", out var t) ? t : DefaultTaste;
            foreach (var r in Party.Seats)
            {
                // && binds tighter than ||: guests are always set, a host seat off the world only
                // when it has no entry, and a host seat on the world never.
                if (!r.host || !Side.World && !data.ContainsKey(r.npc))
                    data[r.npc] = template;
            }
        }

        static bool TryGender(string s, out StardewValley.Gender g)
        {
            g = StardewValley.Gender.Undefined;
            // Case is ignored, so "female" and "Female" both parse. Null or empty returns false
            // with Undefined.
            return !string.IsNullOrEmpty(s) && Enum.TryParse(s, ignoreCase: true, out g);
        }

        /// <summary>The Content Patcher pack's assets, beside this mod.</summary>
        static string CpAssets => Path.Combine(Path.GetDirectoryName(helper.DirectoryPath), "[CP] Koa", "assets");
        static string ModAssets => Path.Combine(helper.DirectoryPath, "assets");

        static Texture2D Texture(RosterEntry r, string kind)
        {
            var path = FileFor(r, kind);
            // Stamped before the read, so a failed read still records the intended file. Tick then
            // notices when that file changes.
            drawnFrom.Value[r.npc + "/" + kind] = StampOf(path);
            try { return Load(path); }
            catch (Exception ex)
            {
                monitor.Log($"[looks] could not read {path}: {ex.Message}; using the default look", LogLevel.Warn);
                return Load(DefaultFile(kind));
            }
        }

        /// <summary>Where a look's file lives, or null: no fallback.</summary>
        static string Resolve(RosterEntry r, string kind)
        {
            // Our own seat, or one with our own look id, takes the pack's own files.
            bool ownLook = (r.owner == Side.Me && !r.fake)
                        || (IsLookId(r.look) && r.look == BrainClient.AppearanceId);
            var own = Path.Combine(CpAssets, kind + ".png");
            // An own look without the pack's file falls through to the friends folders.
            if (ownLook && File.Exists(own)) return own;
            // Only ten lowercase hex digits reach the path, so a look can't name a folder outside
            // friends.
            if (IsLookId(r.look))
                foreach (var root in new[] { CpAssets, ModAssets })
                {
                    var p = Path.Combine(root, "friends", r.look, kind + ".png");
                    if (File.Exists(p)) return p;
                }
            return null;
        }

        /// <summary>The file a receiver has, by path and when it was written: enough to notice it changing.</summary>
        static string StampOf(string path)
        {
            // A missing file gives a fixed time rather than an exception, so a deleted file still
            // differs from its old stamp.
            try { return path + "|" + File.GetLastWriteTimeUtc(path).Ticks; }
            catch { return path + "|?"; }
        }

        static string FileFor(RosterEntry r, string kind)
        {
            var file = Resolve(r, kind);
            if (file != null) return file;
            // Only the character kind reports, so a seat is told once, not once per asset.
            if (kind == "character" && toldDefault.Value.Add(r.npc))
            {
                monitor.Log($"[looks] no look pack for {r.npc} ({r.name}, look '{r.look}'); the default look stands in", LogLevel.Info);
                // The chat box may not exist yet while the game is loading.
                Game1.chatBox?.addMessage(I18n.Get("party.look-missing", new { name = r.name }), Color.Gray);
            }
            return DefaultFile(kind);
        }

        static string DefaultFile(string kind) =>
            Path.Combine(helper.DirectoryPath, "assets", "default", kind + ".png");

        static Texture2D Load(string path)
        {
            var t = Texture2D.FromFile(Game1.graphics.GraphicsDevice, path);
            // The renderer expects premultiplied alpha, and the file's RGB is
            // read as it stands: every pixel that is not opaque has its colour
            // scaled by its own alpha.
            var px = new Color[t.Width * t.Height];
            t.GetData(px);
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                if (c.A == 255) continue;       // the opaque majority, nothing to do
                // Integer division truncates: (200,100,50,128) becomes (100,50,25,128), and alpha
                // 0 becomes transparent black.
                px[i] = new Color(c.R * c.A / 255, c.G * c.A / 255, c.B * c.A / 255, (int)c.A);
            }
            t.SetData(px);
            return t;
        }

        static readonly System.Text.RegularExpressions.Regex LookId =
            new System.Text.RegularExpressions.Regex("^[0-9a-f]{10}$");
    }
}
