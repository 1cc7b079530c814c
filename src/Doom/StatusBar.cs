/*
 * Draws the WAD's status bar as the game lays it out (st_stuff.c): STBAR, the big numbers for ready
 * ammo, health and armour, the arms panel, the face, the keys and the small ammo counts, each patch
 * placed by its offsets, into a 320x32 image in the palette's colours.
 */
using System;

namespace DoomLoader.Doom
{
    public sealed class StatusBar
    {
        public const int Width = 320, Height = 32;
        public readonly bool Usable;   // false when the WAD has no STBAR

        readonly DoomTextures _tex;
        readonly DoomPalette _pal;
        readonly byte[] _pixels = new byte[Width * Height];   // palette indices, top row first

        public StatusBar(DoomTextures tex, DoomPalette pal)
        {
            _tex = tex; _pal = pal;
            Usable = tex.GetPatch("STBAR") != null;
        }

        // Positions are the game's, less the bar's top at y 168 of the 320x200 screen.
        public void Render(StatusBarState s)
        {
            Draw("STBAR", 0, 0);
            if (s.ReadyAmmo >= 0) Num(s.ReadyAmmo, 44, 3, "STTNUM");
            Num(s.Health, 90, 3, "STTNUM");
            Draw("STTPRCNT", 90, 3);
            Draw("STARMS", 104, 0);
            // Slots 2 to 7: yellow when owned, grey when not.
            for (int i = 0; i < 6; i++)
                Draw((s.Arms[i] ? "STYSNUM" : "STGNUM") + (i + 2), 111 + 12 * (i % 3), 4 + 10 * (i / 3));
            Draw(s.Face, 143, 0);
            Num(s.Armor, 221, 3, "STTNUM");
            Draw("STTPRCNT", 221, 3);
            // Blue, yellow, red from the top; a skull shows over a card of its colour.
            for (int i = 0; i < 3; i++)
                if (s.Skulls[i]) Draw("STKEYS" + (i + 3), 239, 3 + 10 * i);
                else if (s.Cards[i]) Draw("STKEYS" + i, 239, 3 + 10 * i);
            // Bullets, shells, rockets, cells at y 5, 11, 17, 23.
            for (int a = 0; a < 4; a++)
            {
                Num(s.Ammo[a], 288, 5 + 6 * a, "STYSNUM");
                Num(s.MaxAmmo[a], 314, 5 + 6 * a, "STYSNUM");
            }
        }

        // Right-aligned to end at x, at most three digits; a negative number gets STTMINUS before it.
        void Num(int n, int x, int y, string font)
        {
            bool neg = n < 0;
            if (neg) n = Math.Min(-n, 99);
            int w = _tex.GetPatch(font + "0").Width;
            int digits = 3;
            do { x -= w; Draw(font + n % 10, x, y); n /= 10; }
            while (n > 0 && --digits > 0);
            if (neg) Draw("STTMINUS", x - 8, y);
        }

        void Draw(string name, int x, int y)
        {
            IndexedImage p = _tex.GetPatch(name);
            if (p == null) return;
            x -= p.LeftOffset; y -= p.TopOffset;
            for (int py = 0; py < p.Height; py++)
                for (int px = 0; px < p.Width; px++)
                {
                    int c = p.Pixels[py * p.Width + px];
                    int bx = x + px, by = y + py;
                    if (c >= 0 && bx >= 0 && bx < Width && by >= 0 && by < Height) _pixels[by * Width + bx] = (byte)c;
                }
        }

        // RGBA32 rows from the bottom up, as a texture upload expects.
        public byte[] BottomUp(byte[] buffer)
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int c = _pixels[y * Width + x] * 3, o = ((Height - 1 - y) * Width + x) * 4;
                    buffer[o] = _pal.Rgb[c]; buffer[o + 1] = _pal.Rgb[c + 1]; buffer[o + 2] = _pal.Rgb[c + 2]; buffer[o + 3] = 255;
                }
            return buffer;
        }
    }
}
