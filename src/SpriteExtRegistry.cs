/*
 * Loads a table of extended sprite-sheet segments from sprite_ext.json in the "[CP] Koa" folder
 * beside this mod, keyed by "action:direction", and hands a segment out only when it fits the
 * texture being drawn. Load clears and rebuilds the table, so Get returns null for everything
 * until Load has run and found the file. A parse failure partway through keeps the segments read
 * before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json.Linq;
using StardewModdingAPI;

namespace AICompanionMod
{
    public static class SpriteExtRegistry
    {
        /// <summary>
        /// One animation strip: FrameCount frames of FrameWidth x FrameHeight, laid out
        /// FramesPerRow to a row starting at pixel row Y.
        /// </summary>
        public class Segment
        {
            public string Action;
            public string Direction;
            public int Y;
            public int FrameWidth;
            public int FrameHeight;
            public int FrameCount;
            public int FramesPerRow;
        }

        /// <summary>
        /// Keys are action and direction joined by a colon; a later entry with the same pair
        /// replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, Segment> registry = new Dictionary<string, Segment>();
        private static IMonitor log;
        /// <summary>
        /// Reset by each Load so a mismatched sheet is reported at most once per load.
        /// </summary>
        private static bool warnedOutOfBounds;

        public static bool IsReady => registry.Count > 0;

        public static void Load(IModHelper helper, IMonitor monitor)
        {
            registry.Clear();
            log = monitor;
            warnedOutOfBounds = false;

            // The parent of this mod's folder holds the sibling content pack folder.
            string modParentDir = Path.GetDirectoryName(helper.DirectoryPath);
            string jsonPath = Path.Combine(modParentDir, "[CP] Koa", "assets", "sprite_ext.json");

            if (!File.Exists(jsonPath))
            {
                monitor.Log($"[SpriteExt] No sprite_ext.json found; extended frames disabled.", LogLevel.Trace);
                return;
            }

            try
            {
                string text = File.ReadAllText(jsonPath);
                JObject root = JObject.Parse(text);
                JArray segments = (JArray)root["segments"];
                if (segments == null)
                    return;

                // An entry that is not an object, or lacks a numeric field, throws and is caught
                // below, keeping the entries already added.
                foreach (JObject seg in segments)
                {
                    Segment s = new Segment
                    {
                        Action = (string)seg["action"],
                        Direction = (string)seg["direction"],
                        Y = (int)seg["y"],
                        FrameWidth = (int)seg["frameWidth"],
                        FrameHeight = (int)seg["frameHeight"],
                        FrameCount = (int)seg["frameCount"],
                        FramesPerRow = (int)seg["framesPerRow"],
                    };
                    registry[s.Action + ":" + s.Direction] = s;
                }
                monitor.Log($"[SpriteExt] Loaded {registry.Count} extended segments.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                monitor.Log($"[SpriteExt] Failed to parse sprite_ext.json: {ex.Message}", LogLevel.Warn);
            }
        }

        /// <summary>
        /// Returns the segment for this action/direction, or null if the sheet is plain.
        /// </summary>
        public static Segment Get(string action, string direction, Texture2D texture)
        {
            // A null texture or an unknown pair gives null, which callers treat as a plain sheet.
            if (texture == null || !registry.TryGetValue(action + ":" + direction, out Segment seg))
                return null;

            if (Fits(seg, texture))
                return seg;

            if (!warnedOutOfBounds)
            {
                warnedOutOfBounds = true;
                log?.Log(
                    $"[SpriteExt] Segment {action}:{direction} (y={seg.Y}, {seg.FrameWidth}x{seg.FrameHeight}) " +
                    $"lies outside the {texture.Width}x{texture.Height} sheet; sprite_ext.json does not match " +
                    $"character.png. Falling back to standard frames.",
                    LogLevel.Warn);
            }
            return null;
        }

        private static bool Fits(Segment seg, Texture2D texture)
        {
            // Negative Y or any non-positive size or count never fits.
            if (seg.Y < 0 || seg.FrameWidth <= 0 || seg.FrameHeight <= 0 || seg.FrameCount <= 0 || seg.FramesPerRow <= 0)
                return false;
            // Rows round up: 10 frames at 4 per row take 3 rows and 4 columns, so with 16x32
            // frames at Y 64 the sheet needs height 160 and width 64.
            int rows = (seg.FrameCount + seg.FramesPerRow - 1) / seg.FramesPerRow;
            int cols = Math.Min(seg.FrameCount, seg.FramesPerRow);
            return seg.Y + rows * seg.FrameHeight <= texture.Height
                && cols * seg.FrameWidth <= texture.Width;
        }
    }
}
