/*
 * Reading an IWAD, layering a PWAD over it, and the textures, flats, palette, sprites and sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// Tests WAD reading against the freedoom IWADs at their system paths, named by Iwad's
    /// constants. WritePwad builds small PWAD files in the temp folder, so tests can layer
    /// replacement lumps and maps over freedoom2 through AddPwad. Each test checks decoded results
    /// against raw lump bytes: palette size, map lists, textures and flats through the colormap and
    /// palette, sprite rotations, and sound samples.
    /// </summary>
    internal static class Iwad
    {
        public const string Doom2 = "/usr/share/games/doom/freedoom2.wad";
        public const string Doom1 = "/usr/share/games/doom/freedoom1.wad";
    }

    public class WadTests
    {
        /// <summary>
        /// Writes a 12-byte header (magic, lump count, directory offset), then the lump data back
        /// to back, then a 16-byte entry per lump holding offset, size and a NUL-padded name. With
        /// lumps of 10 and 5 bytes, the directory starts at 27.
        /// </summary>
        internal static string WritePwad(List<(string Name, byte[] Data)> lumps)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wad");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("PWAD"));
                w.Write(lumps.Count);
                w.Write(12 + lumps.Sum(l => l.Data.Length));
                foreach (var l in lumps) w.Write(l.Data);
                int offset = 12;
                foreach (var l in lumps)
                {
                    w.Write(offset);
                    w.Write(l.Data.Length);
                    w.Write(Encoding.ASCII.GetBytes(l.Name.PadRight(8, '\0')));
                    offset += l.Data.Length;
                }
            }
            return path;
        }

        [Fact]
        public void IwadListsItsMapsAndReadsLumps()
        {
            Assert.Equal("IWAD", WadFile.Kind(Iwad.Doom2));
            var wad = new WadFile(Iwad.Doom2);
            List<string> maps = wad.MapNames();
            Assert.Equal(new[] { "MAP01", "MAP32" }, new[] { maps[0], maps[maps.Count - 1] });
            Assert.Equal(maps, WadFile.ListMaps(Iwad.Doom2));
            // PLAYPAL holds 14 palettes of 256 RGB triples, 768 bytes each, and the lower-case
            // name still finds it.
            Assert.Equal(14 * 768, wad.Read("playpal").Length);
            Assert.Null(wad.Read("NOSUCH"));
            Assert.Throws<InvalidOperationException>(() => DoomMap.Load(wad, "MAP99"));
        }

        [Fact]
        public void PwadReplacesLumpsAndMaps()
        {
            // MAP01 made of freedoom2's MAP02, a MAP33 without nodes, and a new PLAYPAL.
            var iwad = new WadFile(Iwad.Doom2);
            // The empty MAP01 marker is followed by the eight lumps after MAP02's marker, so the
            // new MAP01 carries MAP02's geometry.
            var lumps = new List<(string, byte[])> { ("MAP01", new byte[0]) };
            int map02 = iwad.Find("MAP02").Index;
            for (int i = 1; i <= 8; i++) lumps.Add((iwad.Lumps[map02 + i].Name, iwad.Read(iwad.Lumps[map02 + i])));
            lumps.Add(("MAP33", new byte[0]));
            // MAP33 reuses list entries 1 to 4 and 8 but no node lumps, which Load rejects further
            // down.
            lumps.AddRange(lumps.GetRange(1, 4));   // THINGS LINEDEFS SIDEDEFS VERTEXES
            lumps.Add(lumps[8]);                    // SECTORS
            var pal = new byte[14 * 768];
            pal[0] = 7;
            lumps.Add(("PLAYPAL", pal));
            string path = WritePwad(lumps);
            try
            {
                Assert.Equal("PWAD", WadFile.Kind(path));
                Assert.Equal(new[] { "MAP01", "MAP33" }, WadFile.ListMaps(path));
                var wad = new WadFile(Iwad.Doom2);
                wad.AddPwad(path);
                Assert.Equal(new[] { "MAP01", "MAP33" }, wad.PwadMaps);
                // freedoom2's MAP01 to MAP32 plus the PWAD's new MAP33 make 33 names.
                Assert.Equal(33, wad.MapNames().Count);
                Assert.Equal(7, wad.Read("PLAYPAL")[0]);
                // The lower-case map01 resolves to the PWAD copy, whose linedefs are MAP02's.
                Assert.Equal(DoomMap.Load(iwad, "MAP02").Linedefs.Count, DoomMap.Load(wad, "map01").Linedefs.Count);
                Assert.Throws<NotSupportedException>(() => DoomMap.Load(wad, "MAP33"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void NotAWadIsRefused()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "not a wad, only some text");
            // Text without a WAD header has no kind, lists no maps, and makes the constructor
            // throw.
            Assert.Null(WadFile.Kind(path));
            Assert.Empty(WadFile.ListMaps(path));
            Assert.Throws<InvalidOperationException>(() => new WadFile(path));
            File.Delete(path);
        }

        [Fact]
        public void TexturesFlatsAndPaletteDecode()
        {
            var wad = new WadFile(Iwad.Doom2);
            var tex = new DoomTextures(wad);
            var pal = new DoomPalette(wad);
            DoomMap map = DoomMap.Load(wad, "MAP01");
            Assert.True(tex.GetWall(map.Sidedefs.Find(s => !DoomTextures.IsNone(s.Middle)).Middle).Height > 0);
            Assert.Null(tex.GetWall("NOSUCH"));
            IndexedImage flat = tex.GetFlat(map.Sectors[0].FloorTex);
            Assert.False(flat.HasTransparency);
            // Bottom-up: the flat's top-left pixel starts the last row, coloured through the colormap.
            byte[] rgba = flat.ToRgbaBottomUp(pal, 0);
            int c = wad.Read("COLORMAP")[flat.Pixels[0]] * 3;
            byte[] playpal = wad.Read("PLAYPAL");
            // For a 64 by 64 flat, the last row starts at byte 63 * 64 * 4 = 16128. Its colour is
            // PLAYPAL's triple at the index that colormap 0 gives the pixel, with alpha 255.
            Assert.Equal(new[] { playpal[c], playpal[c + 1], playpal[c + 2], (byte)255 }, new ArraySegment<byte>(rgba, 63 * 64 * 4, 4).ToArray());
            Assert.Equal(new[] { 0, 24, 31 }, new[] { DoomPalette.LightToColormap(255, 0), DoomPalette.LightToColormap(128, 4), DoomPalette.LightToColormap(0, 0) });
        }

        [Fact]
        public void SpritesResolveRotationsAndMirrors()
        {
            var s = new SpriteIndex(new WadFile(Iwad.Doom2));
            // POSSA2A8 serves rotation 2 as drawn and rotation 8 mirrored, while BAR1A0, with
            // rotation 0, serves any rotation such as 6.
            Assert.True(s.TryGet("POSS", 'A', 2, out var a) && a.Lump == "POSSA2A8" && !a.Flip);
            Assert.True(s.TryGet("POSS", 'A', 8, out a) && a.Lump == "POSSA2A8" && a.Flip);
            Assert.True(s.TryGet("BAR1", 'A', 6, out a) && a.Lump == "BAR1A0");
            Assert.False(s.TryGet("POSS", 'Z', 1, out a));
        }

        [Fact]
        public void SoundLumpDecodes()
        {
            byte[] lump = new WadFile(Iwad.Doom2).Read("DSPISTOL");
            float[] pcm = DoomSound.Decode(lump, out int rate);
            Assert.Equal(lump[2] | lump[3] << 8, rate);
            // The count at bytes 4 to 7 includes 32 padding bytes that Decode drops, so the first
            // kept sample is byte 24, after the 8-byte header and 16 pad bytes. A byte of 192
            // becomes (192 - 128) / 128 = 0.5.
            Assert.Equal(BitConverter.ToInt32(lump, 4) - 32, pcm.Length);   // pad bytes stripped
            Assert.Equal((lump[24] - 128) / 128f, pcm[0]);
            // An 8-byte lump with format word 1 and a sample count of 0 decodes to null.
            Assert.Null(DoomSound.Decode(new byte[] { 1, 0, 0x11, 0x2B, 0, 0, 0, 0 }, out rate));
        }
    }
}
