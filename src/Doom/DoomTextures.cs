/*
 * Builds palette-indexed wall textures, flats and patches from a WAD. The constructor only indexes
 * names: the PNAMES patch list, patch lumps between P_START and P_END, texture records from
 * TEXTURE1 then TEXTURE2, and flat lumps between F_START and F_END. GetWall, GetFlat and GetPatch
 * decode on first request and cache the result, null included. GetWall composes a texture by
 * drawing its patches, decoded by DecodePicture, onto a blank image. A negative pixel value is
 * treated as transparent, and HasTransparency is set when any pixel stays negative.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    // Composes the engine's wall textures and flats out of the WAD's PNAMES /
    // TEXTURE1 / TEXTURE2 / patch / flat lumps. Everything is decoded lazily
    // and cached by name.
    public sealed class DoomTextures
    {
        readonly WadFile _wad;
        TextureAnimations _anims;
        readonly Dictionary<string, IndexedImage> _walls = new Dictionary<string, IndexedImage>();
        readonly Dictionary<string, IndexedImage> _flats = new Dictionary<string, IndexedImage>();
        /// <summary>
        /// Raw texture records keyed by name, copied out of the TEXTURE lumps so that Compose can
        /// read them later.
        /// </summary>
        readonly Dictionary<string, byte[]> _wallDefs = new Dictionary<string, byte[]>();
        readonly Dictionary<string, Lump> _flatLumps = new Dictionary<string, Lump>();
        /// <summary>
        /// Order matters: a texture record's patch index is a position in this list.
        /// </summary>
        readonly List<string> _pnames = new List<string>();
        readonly Dictionary<string, IndexedImage> _patchCache = new Dictionary<string, IndexedImage>();
        /// <summary>
        /// Patch lumps from the P_START/P_END range, checked before GetPatch falls back to a lookup
        /// across the whole WAD.
        /// </summary>
        readonly Dictionary<string, Lump> _patchLumps = new Dictionary<string, Lump>();
        readonly List<string> _wallOrder = new List<string>();
        readonly List<string> _flatOrder = new List<string>();

        public DoomTextures(WadFile wad)
        {
            _wad = wad;
            byte[] pn = wad.Read("PNAMES");
            if (pn != null && pn.Length >= 4)
            {
                int count = BitConverter.ToInt32(pn, 0);
                // Entry i is the 8-byte name at 4 + i*8; the loop stops at count or at the end of
                // the lump, whichever comes first.
                for (int i = 0; i < count && 4 + i * 8 + 8 <= pn.Length; i++)
                    _pnames.Add(WadFile.ReadName(pn, 4 + i * 8));
            }

            // If a name repeats, the later lump replaces the earlier one.
            foreach (var lump in wad.Between("P_START", "P_END"))
                _patchLumps[lump.Name] = lump;

            foreach (string tex in new[] { "TEXTURE1", "TEXTURE2" })
            {
                byte[] d = wad.Read(tex);
                if (d == null || d.Length < 4) continue;
                int count = BitConverter.ToInt32(d, 0);
                for (int i = 0; i < count && 4 + i * 4 + 4 <= d.Length; i++)
                {
                    int off = BitConverter.ToInt32(d, 4 + i * 4);
                    // A record needs at least its 22-byte header before the patch count at offset
                    // 20 can be read.
                    if (off < 0 || off > d.Length - 22) continue;
                    int n = BitConverter.ToInt16(d, off + 20);
                    if (n < 0) continue;
                    // 22-byte header plus 10 bytes per patch, e.g. 2 patches give a 42-byte
                    // record.
                    int recLen = 22 + n * 10;
                    byte[] rec = new byte[recLen];
                    // Copies only the bytes that remain in the lump, so a truncated record keeps
                    // zero bytes at its tail.
                    Buffer.BlockCopy(d, off, rec, 0, Math.Min(recLen, d.Length - off));
                    string name = WadFile.ReadName(rec, 0);
                    // Also, within one lump, the first record with a given name is kept.
                    if (_wallDefs.ContainsKey(name)) continue;   // TEXTURE1 wins
                    _wallDefs[name] = rec;
                    _wallOrder.Add(name);
                }
            }

            foreach (var lump in wad.Between("F_START", "F_END"))
            {
                _flatLumps[lump.Name] = lump;
                _flatOrder.Add(lump.Name);
            }
        }

        // Every wall texture / flat, in WAD order.
        public IList<string> WallOrder { get { return _wallOrder; } }
        public IList<string> FlatOrder { get { return _flatOrder; } }

        public TextureAnimations Animations
        {
            // Created on first access and given this instance, so it can look textures up through
            // it.
            get { return _anims ?? (_anims = new TextureAnimations(_wad, this)); }
        }

        /// <summary>
        /// Dictionary keys, with no order guarantee; WallOrder gives the lump order.
        /// </summary>
        public IEnumerable<string> WallTextureNames { get { return _wallDefs.Keys; } }

        public static bool IsNone(string name)
        {
            return string.IsNullOrEmpty(name) || name == "-";
        }

        public IndexedImage GetWall(string name)
        {
            if (IsNone(name)) return null;
            IndexedImage img;
            // Null entries are cached as well, so an unknown name is looked up only once.
            if (_walls.TryGetValue(name, out img)) return img;

            byte[] rec;
            if (_wallDefs.TryGetValue(name, out rec))
                img = Compose(rec);

            _walls[name] = img;   // cache misses too
            return img;
        }

        public IndexedImage GetFlat(string name)
        {
            if (IsNone(name)) return null;
            IndexedImage img;
            if (_flats.TryGetValue(name, out img)) return img;

            Lump lump;
            // Needs at least 4096 bytes; only the first 64×64 are used, so any larger lump is cut
            // off.
            if (_flatLumps.TryGetValue(name, out lump) && lump.Size >= 64 * 64)
            {
                byte[] d = _wad.Read(lump);
                img = new IndexedImage(64, 64);
                // Bytes widen to values 0 to 255, so no flat pixel is negative and none is
                // transparent.
                Array.Copy(d, img.Pixels, 64 * 64);
            }
            _flats[name] = img;
            return img;
        }

        IndexedImage Compose(byte[] rec)
        {
            // Record layout: name at 0, width at 12, height at 14, patch count at 20, then 10-byte
            // patch entries from 22.
            int w = BitConverter.ToInt16(rec, 12);
            int h = BitConverter.ToInt16(rec, 14);
            int count = BitConverter.ToInt16(rec, 20);
            if (w <= 0 || h <= 0) return null;
            var img = new IndexedImage(w, h);

            // Patches are drawn in record order, so a later patch overwrites an earlier one
            // wherever it is opaque.
            for (int i = 0; i < count; i++)
            {
                int p = 22 + i * 10;
                int ox = BitConverter.ToInt16(rec, p);
                int oy = BitConverter.ToInt16(rec, p + 2);
                int pi = BitConverter.ToInt16(rec, p + 4);
                if (pi < 0 || pi >= _pnames.Count) continue;
                IndexedImage patch = GetPatch(_pnames[pi]);
                if (patch == null) continue;
                Blit(patch, img, ox, oy);
            }

            // Pixels not covered by any patch stay transparent.
            for (int i = 0; i < img.Pixels.Length; i++)
                if (img.Pixels[i] < 0) { img.HasTransparency = true; break; }
            return img;
        }

        /// <summary>
        /// Clips every pixel to the destination and skips negative source pixels, so negative
        /// offsets work; ox = -8 drops the patch's first 8 columns.
        /// </summary>
        static void Blit(IndexedImage src, IndexedImage dst, int ox, int oy)
        {
            for (int y = 0; y < src.Height; y++)
            {
                int dy = oy + y;
                if (dy < 0 || dy >= dst.Height) continue;
                for (int x = 0; x < src.Width; x++)
                {
                    int dx = ox + x;
                    if (dx < 0 || dx >= dst.Width) continue;
                    short s = src.Pixels[y * src.Width + x];
                    if (s >= 0) dst.Pixels[dy * dst.Width + dx] = s;
                }
            }
        }

        /// <summary>
        /// Looks in the P_START/P_END patches first, then anywhere in the WAD; a lump that fails to
        /// decode is cached as null.
        /// </summary>
        public IndexedImage GetPatch(string name)
        {
            IndexedImage img;
            if (_patchCache.TryGetValue(name, out img)) return img;
            Lump lump;
            if (!_patchLumps.TryGetValue(name, out lump))
                lump = _wad.Find(name);
            img = lump == null ? null : DecodePicture(_wad.Read(lump));
            _patchCache[name] = img;
            return img;
        }

        // Doom picture format: header of 4 uint16 (width, height, left, top),
        // then `width` uint32 offsets to column data made of posts.
        public static IndexedImage DecodePicture(byte[] d)
        {
            if (d == null || d.Length < 8) return null;
            int w = BitConverter.ToInt16(d, 0);
            int h = BitConverter.ToInt16(d, 2);
            // Requires the full column offset table, e.g. width 64 needs at least 8 + 256 = 264
            // bytes.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096 || d.Length < 8 + w * 4)
                return null;
            var img = new IndexedImage(w, h);
            img.LeftOffset = BitConverter.ToInt16(d, 4);
            img.TopOffset = BitConverter.ToInt16(d, 6);

            for (int col = 0; col < w; col++)
            {
                // Column offsets are absolute positions in the lump.
                int p = BitConverter.ToInt32(d, 8 + col * 4);
                int y = -1;   // posts may repeat or overlap (tall patches)
                while (p >= 0 && p < d.Length && d[p] != 0xFF)
                {
                    if (p + 1 >= d.Length) break;
                    int top = d[p];
                    // A top at or above the previous post's start is taken as relative: posts with
                    // tops 200 then 50 start at rows 200 and 250.
                    y = top <= y ? y + top : top;     // tall-patch continuation
                    int len = d[p + 1];
                    // post data at p+3, preceded by a dummy byte
                    for (int j = 0; j < len && p + 3 + j < d.Length; j++)
                    {
                        int yy = y + j;
                        if (yy >= 0 && yy < h)
                            img.Pixels[yy * w + col] = d[p + 3 + j];
                    }
                    // Skips the top byte, the length byte, the dummy byte, len data bytes and a
                    // trailing byte.
                    p += len + 4;
                }
            }
            for (int i = 0; i < img.Pixels.Length; i++)
                if (img.Pixels[i] < 0) { img.HasTransparency = true; break; }
            return img;
        }
    }
}
