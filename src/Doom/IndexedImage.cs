/*
 * Holds paletted images and turns them into RGBA bytes using a palette and colormap loaded from a
 * WAD. Pixels store palette indexes, with -1 for no pixel. ToRgbaBottomUp remaps each index
 * through a single 256-entry colormap, looks up its RGB triple in DoomPalette.Rgb and writes the
 * rows in reverse order. DoomPalette reads PLAYPAL and COLORMAP once, and LightToColormap converts
 * a light level into a colormap index.
 */
using System;

namespace DoomLoader.Doom
{
    public sealed class IndexedImage
    {
        public readonly int Width, Height;
        public int LeftOffset, TopOffset;
        /// <summary>
        /// Row-major, starting at the top row. A short holds both -1 and palette indexes 0 to 255.
        /// </summary>
        public readonly short[] Pixels;
        public bool HasTransparency;

        public IndexedImage(int w, int h)
        {
            Width = w; Height = h;
            Pixels = new short[w * h];
            // Every pixel starts as -1 until something writes over it.
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = -1;
        }

        public byte[] ToRgbaBottomUp(DoomPalette pal, int colormap = 0)
        {
            var rgba = new byte[Width * Height * 4];
            var map = pal.Colormap(colormap);
            for (int y = 0; y < Height; y++)
            {
                int src = y * Width;
                // Source row y goes to row Height-1-y, so the top row lands last.
                int dst = ((Height - 1 - y) * Width) * 4;
                for (int x = 0; x < Width; x++)
                {
                    int p = Pixels[src + x];
                    // Skipped pixels keep the array's zero bytes, alpha 0 included.
                    if (p >= 0)
                    {
                        int c = map[p] * 3;
                        rgba[dst]     = pal.Rgb[c];
                        rgba[dst + 1] = pal.Rgb[c + 1];
                        rgba[dst + 2] = pal.Rgb[c + 2];
                        rgba[dst + 3] = 255;
                    }
                    dst += 4;
                }
            }
            return rgba;
        }
    }

    public sealed class DoomPalette
    {
        public readonly byte[] Rgb = new byte[256 * 3];
        private readonly byte[] _colormaps; 

        public DoomPalette(WadFile wad)
        {
            var pp = wad.Read("PLAYPAL");
            // Throws when PLAYPAL is missing or shorter than 768 bytes; only the first 256 colours
            // are copied.
            if (pp == null || pp.Length < 256 * 3)
                throw new InvalidOperationException("PLAYPAL missing");
            Buffer.BlockCopy(pp, 0, Rgb, 0, 256 * 3);
            _colormaps = wad.Read("COLORMAP");
            if (_colormaps == null || _colormaps.Length < 32 * 256)
            {
                // Fallback: 34 identity tables, so every colormap index leaves colours unchanged.
                _colormaps = new byte[34 * 256];
                for (int l = 0; l < 34; l++)
                    for (int i = 0; i < 256; i++)
                        _colormaps[l * 256 + i] = (byte)i;
            }
        }

        /// <summary>
        /// Clamps index to the tables present and returns a fresh copy. With the 34-table fallback,
        /// 40 becomes 33.
        /// </summary>
        public byte[] Colormap(int index)
        {
            if (index < 0) index = 0;
            int maxMap = _colormaps.Length / 256 - 1;
            if (index > maxMap) index = maxMap;
            var m = new byte[256];
            Buffer.BlockCopy(_colormaps, index * 256, m, 0, 256);
            return m;
        }

        public static int LightToColormap(int light, int brightnessBoost)
        {
            // Light above 255 still lands in band 15; negative light lands in band 0.
            int band = Math.Max(0, Math.Min(15, light >> 4));
            // Light 160 gives band 10 and map 20 minus the boost. Light 0 gives 60, which is
            // clamped to 31.
            int map = (15 - band) * 4 - brightnessBoost;
            return Math.Max(0, Math.Min(31, map));
        }
    }
}
