/*
 * Builds the HUD bitmap font from the level file's STCFN patches. It loads each glyph patch, packs
 * the glyphs into a 16-column, power-of-two atlas, copies their palette colours and records each
 * glyph's cell. It then wraps the atlas in a point-filtered texture and material, and returns null
 * when fewer than 40 glyphs exist.
 */
using System.Collections.Generic;
using DoomLoader.Doom;
using UnityEngine;

namespace DoomLoader.Unity
{
    public static class WadFont
    {
        // DOOM's own large red font (STCFNxxx, 0x21-0x5F) from a real WAD: up to 63 glyphs of 8-bit
        // color-indexed pixels, colored with the given palette. Atlas cells are 2 px wider and
        // 1 px taller than a glyph so neighbouring glyphs never touch.
        public static BitmapFontData Build(DoomTextures tex, DoomPalette pal)
        {
            Dictionary<char, IndexedImage> glyphs = new Dictionary<char, IndexedImage>();
            int maxW = 0, maxH = 0;
            // Codes 33 to 95 give names STCFN033 to STCFN095; a missing patch is skipped without
            // leaving a gap in the atlas.
            for (int code = 33; code <= 95; code++)
            {
                IndexedImage img = tex.GetPatch("STCFN" + code.ToString("000"));
                if (img == null) continue;
                glyphs[(char)code] = img;
                if (img.Width > maxW) maxW = img.Width;
                if (img.Height > maxH) maxH = img.Height;
            }
            if (glyphs.Count < 40) return null; // not a Doom font (a few missing glyphs are fine)

            // For example, 63 glyphs of at most 8×7 px give 10×8 cells and 4 rows, so the atlas is
            // 256×32 after rounding 160 and 32 up to powers of two.
            int cellW = maxW + 2, cellH = maxH + 1, cols = 16;
            int rows = (glyphs.Count + cols - 1) / cols;
            int texW = NextPow2(cols * cellW), texH = NextPow2(rows * cellH);
            Color32[] pixels = new Color32[texW * texH];

            BitmapFontData bmp = new BitmapFontData
            {
                Pad = 0, CellH = maxH, Ascent = maxH, Descent = 0f, LineSpacing = maxH + 1
            };
            int n = 0;
            foreach (KeyValuePair<char, IndexedImage> e in glyphs)
            {
                IndexedImage img = e.Value;
                // Cells fill left to right, then top to bottom, by n; oy counts rows from the top.
                int ox = (n % cols) * cellW, oy = (n / cols) * cellH;
                n++;
                byte[] rgba = img.ToRgbaBottomUp(pal, 0); // alpha 0 marks transparent pixels
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        // The RGBA buffer is bottom-up, so row y from the top is read from row
                        // Height - 1 - y.
                        int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                        if (rgba[s + 3] == 0) continue;
                        // Flipped again because Texture2D rows start at the bottom, which puts the
                        // glyph's top row at the top of its cell.
                        int dy = texH - 1 - (oy + y);
                        pixels[dy * texW + ox + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], 255);
                    }
                // X and Y are top-left cell coordinates, not texture rows.
                bmp.Glyphs[e.Key] = new BitmapFontData.Glyph { X = ox, Y = oy, W = img.Width, Advance = img.Width };
            }
            // The space character has no pixels, only a 4 px advance.
            bmp.Glyphs[' '] = new BitmapFontData.Glyph { X = 0, Y = 0, W = 0, Advance = 4f };

            Texture2D atlas = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
            atlas.name = "DoomHudFont";
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.SetPixels32(pixels);
            // With makeNoLongerReadable true, the pixels are uploaded and the CPU copy is freed,
            // so they cannot be read back later.
            atlas.Apply(false, true);
            bmp.Atlas = atlas;

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            bmp.Material = new Material(shader) { name = "DoomHudFont", mainTexture = atlas };
            return bmp;
        }

        /// <summary>
        /// Returns the smallest power of two at or above v; for example, 160 gives 256, and any
        /// value of 1 or less gives 1.
        /// </summary>
        private static int NextPow2(int v)
        {
            int p = 1;
            while (p < v) p <<= 1;
            return p;
        }
    }
}
