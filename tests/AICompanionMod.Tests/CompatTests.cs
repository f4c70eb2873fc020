/*
 * Plays whole games through Play.Lines and checks the host's log, and the brain's log where an
 * event must reach her, for the festival dance row, the config menu, both kiss mods and neither,
 * and work-pose frames from a tall sheet. prepare runs on the copied mod folder before the host
 * starts, so files laid there or beside it exist at load. Png builds the blank sheets these checks
 * need.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace AICompanionMod.Tests
{
    /// <summary>The flower dance row, Generic Mod Config Menu, the kiss mods and the extended sprite frames (issue 8).</summary>
    public class CompatTests
    {
        [Fact]
        public void DanceRowFollowsHerDanceLine()
        {
            // The row is set only in the brain's arguments, so the festival line shows the mod
            // taking the row from her dance line.
            var (game, _) = Play.Lines("wait 3\ndance koa", brainArgs: "--line guys");
            Assert.Contains("[festival] koa dances in the guys' row", game);
        }

        [Fact]
        public void GmcmShowsHerOptionsAndSavesAChange()
        {
            string saved = Path.GetTempFileName();
            var (game, _) = Play.Lines("wait 1\ngmcm Switch the input method automatically false\ngmcm", "--with gmcm", prepare: mod =>
            {
                string config = Path.Combine(mod, "config.json");
                // The overwrite flag replaces the empty file GetTempFileName made; linking back
                // means the mod's writes to config.json land in saved.
                File.Move(config, saved, true);
                File.CreateSymbolicLink(config, saved);   // outlives the mod's temp folder
            });
            // The second, bare gmcm prints the whole option list, so the change made by the first
            // shows as False there.
            Assert.Contains("[gmcm] -- Keys --\n[gmcm]   Companion panel: F7\n[gmcm]   Voice input: V\n[gmcm] -- Text input --\n[gmcm]   Switch the input method automatically: False", game);
            Assert.Contains("\"AutoImeSwitch\": false", File.ReadAllText(saved));
            File.Delete(saved);
        }

        [Theory]
        [InlineData("--with hnk", "[HnK] Farmer kisses koa (frame 4, flip True)")]
        [InlineData("--with lok", "[LoK] Farmer kisses koa")]
        public void KissThroughAKissModIsToldToHer(string with, string seen)
        {
            // Each kiss mod logs in its own form, but both must lead to the mod's own kiss line
            // and a player_kiss event for the brain.
            var (game, brain) = Play.Lines("wait 2\nkiss koa\nwait 2", with);
            Assert.Contains(seen, game);
            Assert.Contains("[kiss] Farmer leans in for a kiss", game);
            Assert.Contains("type=player_kiss", brain);
        }

        [Fact]
        public void WithoutTheKissModsTheModSaysSoAndGoesOn()
        {
            var (game, brain) = Play.Lines("wait 2\nkiss koa\nentity hi\nwait 6");
            Assert.Contains("[KissCompat] Hugs and Kisses not installed", game);
            Assert.Contains("[KissCompat] Lots of Kisses not installed", game);
            Assert.DoesNotContain("[kiss]", game);
            Assert.DoesNotContain("player_kiss", brain);
            Assert.Contains("[chat] Koa: You said \"hi\".", game);
        }

        [Fact]
        public void WorkPoseTakesExtendedFramesFromATallSheet()
        {
            string content = Directory.CreateTempSubdirectory("koa-content").FullName;
            Directory.CreateDirectory(Path.Combine(content, "Characters"));
            File.WriteAllBytes(Path.Combine(content, "Characters", "koa.png"), Png(64, 384));
            // One segment per facing, all on the row at y 320 with two 32-pixel frames side by
            // side, so any frame lies at x 0 or 32; 320 + 32 = 352 fits the 384-pixel sheet.
            string segments = string.Join(",", new[] { "down", "right", "up", "left" }.Select(d =>
                $"{{\"action\":\"water\",\"direction\":\"{d}\",\"y\":320,\"frameWidth\":32,\"frameHeight\":32,\"frameCount\":2,\"framesPerRow\":2}}"));
            var (game, _) = Play.Lines("wait 5\nwarp Farm\nentity !water_crops\nwait 3\nshow", $"--content \"{content}\"", prepare: mod =>
            {
                string assets = Directory.CreateDirectory(Path.Combine(mod, "..", "[CP] Koa", "assets")).FullName;
                File.WriteAllText(Path.Combine(assets, "sprite_ext.json"), $"{{\"segments\":[{segments}]}}");
            });
            Directory.Delete(content, true);
            Assert.Contains("[SpriteExt] Loaded 4 extended segments.", game);
            // Either frame may be current when show runs, so X may be 0 or 32.
            Assert.Matches(@"\[show\] companion koa .* sprite \{X:(0|32) Y:320 Width:32 Height:32\}", game);
        }

        /// <summary>A blank RGBA PNG of that size.</summary>
        internal static byte[] Png(int width, int height)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                // Bitwise CRC-32 with the register started at all ones and inverted at the end; 0u
                // - (crc & 1) is all ones only when the low bit is set, so the polynomial is XORed
                // in without a branch.
                uint crc = ~0u;
                foreach (byte b in body)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
                }
                byte[] n = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
                png.Write(n);
                png.Write(body);
                BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
                png.Write(n);
            }
            // IHDR: width and height big-endian, bit depth 8, colour type 6 for RGBA; the
            // compression, filter and interlace bytes stay 0.
            byte[] header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 6;
            Chunk("IHDR", header);
            // A filter byte plus four bytes a pixel: width 64 gives 257 bytes a row.
            var pixels = new MemoryStream();
            // leaveOpen keeps pixels readable once the zlib stream is disposed and flushed.
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
                z.Write(new byte[height * (1 + width * 4)]);   // every row: filter 0, transparent pixels
            Chunk("IDAT", pixels.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return png.ToArray();
        }
    }
}
