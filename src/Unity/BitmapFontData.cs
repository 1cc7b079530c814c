/*
 * Loads a bitmap font from a PNG atlas and a space-separated descriptor. It returns null if either
 * file is missing, no glyph or positive line spacing was read, the image fails to decode, or no
 * text shader is found. TryGet then serves glyph lookups for BitmapText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DoomLoader.Unity
{
    // A bitmap font: a PNG atlas plus a text descriptor with the font metrics and
    // one rect per character.
    public sealed class BitmapFontData
    {
        public struct Glyph { public int X, Y, W; public float Advance; }

        public Texture2D Atlas;
        public Material Material;
        public readonly Dictionary<char, Glyph> Glyphs = new Dictionary<char, Glyph>();
        public float Ascent, Descent, LineSpacing;
        public int Pad, CellH;

        public static BitmapFontData Load(string pngPath, string txtPath)
        {
            if (!File.Exists(pngPath) || !File.Exists(txtPath)) return null;
            var d = new BitmapFontData();
            var inv = CultureInfo.InvariantCulture;
            foreach (var raw in File.ReadAllLines(txtPath))
            {
                var f = raw.Trim().Split(' ');
                // Fields are split on single spaces after trimming, so repeated spaces yield empty
                // fields and shift indices; lines whose first field starts with # are skipped.
                if (f.Length < 1 || f[0].StartsWith("#")) continue;
                // A font line needs at least nine fields; fields 1, 5 and 6 are not read.
                if (f[0] == "font" && f.Length >= 9)
                {
                    d.Ascent = float.Parse(f[2], inv);
                    d.Descent = float.Parse(f[3], inv);
                    d.LineSpacing = float.Parse(f[4], inv);
                    d.Pad = int.Parse(f[7], inv);
                    d.CellH = int.Parse(f[8], inv);
                }
                else if (f[0] == "char" && f.Length >= 6)
                {
                    // A later char line for the same code replaces the earlier one.
                    d.Glyphs[(char)int.Parse(f[1], inv)] = new Glyph
                    {
                        X = int.Parse(f[2], inv), Y = int.Parse(f[3], inv),
                        W = int.Parse(f[4], inv), Advance = float.Parse(f[5], inv)
                    };
                }
            }
            if (d.Glyphs.Count == 0 || d.LineSpacing <= 0f) return null;
            d.Atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(pngPath) };
            if (!d.Atlas.LoadImage(File.ReadAllBytes(pngPath))) { UnityEngine.Object.Destroy(d.Atlas); return null; }
            d.Atlas.filterMode = FilterMode.Trilinear;
            d.Atlas.wrapMode = TextureWrapMode.Clamp;
            d.Atlas.anisoLevel = 4;
            var sh = Shader.Find("GUI/Text Shader") ?? Shader.Find("Unlit/Transparent");
            if (sh == null) { UnityEngine.Object.Destroy(d.Atlas); return null; }
            d.Material = new Material(sh) { name = "DoomFont", mainTexture = d.Atlas };
            return d;
        }

        public bool TryGet(char c, out Glyph g)
        {
            // Falls back from exact case to upper case to '?', so a font with only capitals still
            // renders lowercase; returns false only when none of the three exists.
            if (Glyphs.TryGetValue(c, out g)) return true;
            if (Glyphs.TryGetValue(char.ToUpperInvariant(c), out g)) return true;
            return Glyphs.TryGetValue('?', out g);
        }
    }
}
