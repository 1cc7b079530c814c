/*
 * Produces the between-levels screen as a 320x200 RGBA frame. The caller drives it in three ways.
 * Tick, once per 35 Hz frame, advances the stats counters or the next-level countdown and returns
 * the names of sounds to play. Accelerate, on a key press, either skips the counting or moves on.
 * Render redraws the whole frame from the current counters into one reused buffer. Stage only
 * moves forward, from 0 to 1 to 2, and skips 1 when there is no next map. Patches are fetched
 * once, turned into top-down RGBA through the palette and cached by name, missing ones included.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    // Vanilla between-levels screen. It draws the episode or commercial
    // background (INTERPIC as fallback) and a stats screen. The kills, items
    // and secrets percentages count up to their final totals, then the time
    // and par. After that comes the "entering" screen for the next level.
    //
    // The placement constants follow wi_stuff.c.
    public sealed class IntermissionView
    {
        public const int W = 320, H = 200;
        private const int TicRate = 35;
        private const int StatsX = 50, StatsY = 50;       // SP_STATSX / SP_STATSY
        private const int TimeX = 16, TimeY = 168;        // SP_TIMEX / SP_TIMEY
        private const int TitleY = 2;                     // LF_TITLEY

        private readonly DoomTextures _tex;
        private readonly DoomPalette _pal;
        private readonly LevelStats _s;
        private readonly bool _commercial;

        /// <summary>
        /// Frame buffer of top-down RGBA rows. Render clears and returns this same array on every
        /// call, so a frame a caller keeps is overwritten by the next Render.
        /// </summary>
        private readonly byte[] _rgba = new byte[W * H * 4];
        private readonly Dictionary<string, Pic> _pics = new Dictionary<string, Pic>();

        /// <summary>
        /// Frames ticked since construction. Every fourth one (low two bits zero) adds a pistol
        /// sound while a counter is running.
        /// </summary>
        private int _bcnt;
        /// <summary>
        /// Stats state: odd values 1 to 9 are pauses, 2, 4, 6 and 8 count kills, items, secrets and
        /// time, and 10 waits for a key.
        /// </summary>
        private int _sp = 1;
        private int _pause = TicRate;
        /// <summary>
        /// -1 marks a row not reached yet. DrawPercent and DrawTime draw nothing for negative
        /// values, so each row appears only once its count starts.
        /// </summary>
        private int _cntKills = -1, _cntItems = -1, _cntSecret = -1, _cntTime = -1, _cntPar = -1;
        private int _nextCnt;    // NEW_WAIT countdown
        /// <summary>
        /// Blink phase of the "you are here" pointer, updated only during stage 1.
        /// </summary>
        private bool _pointerOn = true;

        // 0 = stats, 1 = entering next level, 2 = done
        public int Stage { get; private set; }
        public bool Done { get { return Stage == 2; } }

        public IntermissionView(DoomTextures tex, DoomPalette pal, LevelStats stats)
        {
            _tex = tex;
            _pal = pal;
            _s = stats;
            int ep, map;
            // A map name that ParseMapNumber accepts, or one that ParseEpisode rejects, counts as
            // commercial. That picks the shorter wait and turns off the map splats.
            _commercial = Intermission.ParseMapNumber(stats.Map, out map)
                || !Intermission.ParseEpisode(stats.Map, out ep, out map);
        }

        // Escape / Enter / Fire (WI_checkForAccelerate): the first one shows
        // the stats, the second one moves on to the next level.
        public List<string> Accelerate()
        {
            List<string> snd = new List<string>();
            if (Stage == 0)
            {
                // First press: every counter jumps to its final value and the state parks at 10,
                // with one DSBAREXP for all of it.
                if (_sp != 10)
                {
                    _cntKills = _s.KillPct;
                    _cntItems = _s.ItemPct;
                    _cntSecret = _s.SecretPct;
                    _cntTime = _s.Seconds;
                    _cntPar = _s.ParSeconds;
                    snd.Add("DSBAREXP");
                    _sp = 10;
                }
                else
                {
                    // Second press, once counting is finished.
                    snd.Add("DSSGCOCK");
                    StartNextLoc();
                }
            }
            else if (Stage == 1)
            {
                // In stage 2 nothing changes and the list comes back empty.
                Stage = 2;
            }
            return snd;
        }

        private void StartNextLoc()
        {
            if (_s.NextMap == null)
            {
                Stage = 2;
                return;
            }
            Stage = 1;
            // Integer arithmetic: 3 * 35 / 2 = 52 tics when commercial, 140 tics otherwise.
            _nextCnt = _commercial ? 3 * TicRate / 2 : TicRate * 4;   // NEW_WAIT
        }

        // One 35 Hz frame; returns the sounds the view wants to play
        // (DSBAREXP / DSPISTOL while the stats tick up).
        public List<string> Tick()
        {
            List<string> snd = new List<string>();
            _bcnt++;
            if (Stage == 0)
            {
                UpdateStats(snd);
            }
            else if (Stage == 1)
            {
                // The pointer shows while the low five bits are under 20, so it is on for 20 of
                // every 32 tics and off for 12.
                if (--_nextCnt <= 0) Stage = 2;
                else _pointerOn = (_nextCnt & 31) < 20;      // WI_drawEL blink
            }
            return snd;
        }

        // Vanilla state machine: count the three percentages up tic by tic,
        // then the time, pausing between the steps, and then wait for a key.
        private void UpdateStats(List<string> snd)
        {
            // Sounds follow the frame count, not the counter, so the pistol fires every fourth
            // frame whatever the step size.
            bool tick = _bcnt % Intermission.PistolEveryTics == 0;
            switch (_sp)
            {
                case 2:       // "kills"
                    // Steps of 2 from -1. For KillPct 5 the counts go 1, 3, 5, and the third tic
                    // clamps and leaves the state. For 0 the first tic clamps at once.
                    _cntKills += Intermission.CountPerTic;
                    if (tick) snd.Add("DSPISTOL");
                    if (_cntKills >= _s.KillPct) { _cntKills = _s.KillPct; snd.Add("DSBAREXP"); _sp++; }
                    break;
                case 4:       // "items"
                    _cntItems += Intermission.CountPerTic;
                    if (tick) snd.Add("DSPISTOL");
                    if (_cntItems >= _s.ItemPct) { _cntItems = _s.ItemPct; snd.Add("DSBAREXP"); _sp++; }
                    break;

                case 6:       // "secrets"
                    _cntSecret += Intermission.CountPerTic;
                    if (tick) snd.Add("DSPISTOL");
                    if (_cntSecret >= _s.SecretPct) { _cntSecret = _s.SecretPct; snd.Add("DSBAREXP"); _sp++; }
                    break;

                case 8:       // "time" / "par"
                    if (tick) snd.Add("DSPISTOL");
                    // Time and par rise by 3 seconds per tic. The state is left only when both
                    // have reached their totals; with a negative ParSeconds, only time counts.
                    _cntTime += Intermission.TimePerTic;
                    if (_cntTime >= _s.Seconds) _cntTime = _s.Seconds;
                    if (_s.ParSeconds >= 0)
                    {
                        _cntPar += Intermission.TimePerTic;
                        if (_cntPar >= _s.ParSeconds)
                        {
                            _cntPar = _s.ParSeconds;
                            if (_cntTime >= _s.Seconds) { snd.Add("DSBAREXP"); _sp++; }
                        }
                    }
                    else if (_cntTime >= _s.Seconds) { snd.Add("DSBAREXP"); _sp++; }
                    break;

                case 10:      // done, waiting for a key
                    break;

                default:      // states 1, 3, 5, 7, 9: pause from an odd state
                    // Each odd state waits 35 tics, then moves to the next counting state with the
                    // pause reloaded for the next wait.
                    if ((_sp & 1) == 1 && --_pause <= 0) { _sp++; _pause = TicRate; }
                    break;
            }
        }

        public byte[] Render()
        {
            // Cleared to transparent black each frame, so drawing order alone decides what shows.
            Array.Clear(_rgba, 0, _rgba.Length);
            DrawBackground();
            if (Stage == 0) DrawStats();
            else DrawNextLoc();
            return _rgba;
        }

        private void DrawBackground()
        {
            // The episode and the commercial backgrounds have their own pics;
            // INTERPIC is the fallback.
            if (!Draw(Intermission.Background(_s.Map), 0, 0, false))
                Draw("INTERPIC", 0, 0, false);
        }

        // WI_drawStats: the finished-level title, the three percentages, the
        // time and the par.
        private void DrawStats()
        {
            DrawLevelFinished();

            Pic num = Get("WINUM0");
            // Row pitch is 1.5 times the digit height, or 18 when WINUM0 is missing.
            int lh = num != null ? (3 * num.H / 2) : 18;      // SP_STATSLINE

            Draw("WIOSTK", StatsX, StatsY, true);
            // Percentages are right-aligned at x = 270: the % sign sits there and the digits end
            // at it.
            DrawPercent(StatsX + 220, StatsY, _cntKills);

            Draw("WIOSTI", StatsX, StatsY + lh, true);
            DrawPercent(StatsX + 220, StatsY + lh, _cntItems);

            Draw("WISCRT2", StatsX, StatsY + 2 * lh, true);
            DrawPercent(StatsX + 220, StatsY + 2 * lh, _cntSecret);

            Draw("WITIME", TimeX, TimeY, true);
            DrawTime(TimeX + 128, TimeY, _cntTime);
            // The par label and value are drawn only when the level has a par (not negative).
            if (_s.ParSeconds >= 0)
            {
                Draw("WIPAR", TimeX + 160, TimeY, true);
                DrawTime(TimeX + 288, TimeY, _cntPar);
            }
        }

        // WI_drawLF: the map name pic (or its name written out) above
        // "FINISHED".
        private void DrawLevelFinished()
        {
            int y = TitleY;
            Pic level = Get(Intermission.NamePatch(_s.Map));
            if (level != null)
            {
                // Centred by patch width. The "finished" line starts 5/4 of the name height lower.
                Draw(Intermission.NamePatch(_s.Map), (W - level.W) / 2, y, true);   // SP_TITLEY
                y += (5 * level.H) / 4;
            }
            else
            {
                // Without a name patch the map name is written in font glyphs, and the next line
                // sits 12 pixels lower.
                DrawText(_s.Map, y);
                y += 12;
            }

            Pic fin = Get("WIF");
            if (fin != null) Draw("WIF", (W - fin.W) / 2, y, true);                 // LF_TITLEY
        }

        // WI_drawEL: the "next level" screen. On episodes 1 to 3 a WISPLAT
        // marks every visited map and the blinking "you are here" pointer
        // marks the next map; then comes WIENTER with the next map's name.
        private void DrawNextLoc()
        {
            int ep, n;
            if (!_commercial && Intermission.ParseEpisode(_s.Map, out ep, out n) && ep <= 3)
            {
                // Every visited map gets a splat and the next map gets the blinking pointer, drawn
                // after the splats so it is on top.
                foreach (string done in _s.Visited) DrawOnNode(done, "WISPLAT");
                if (_pointerOn && _s.NextMap != null) DrawYouAreHere(_s.NextMap);
            }

            // With no next map only the background and splats remain.
            if (_s.NextMap == null) return;

            int y = TitleY;
            Pic enter = Get("WIENTER");
            if (enter != null) Draw("WIENTER", (W - enter.W) / 2, y, true);
            Pic name = Get(Intermission.NamePatch(_s.NextMap));
            if (name != null)
            {
                // The name patch goes 5/4 of its own height below the top line.
                y += (5 * name.H) / 4;
                Draw(Intermission.NamePatch(_s.NextMap), (W - name.W) / 2, y, true);
            }
            else
            {
                DrawText(_s.NextMap, y + TimeX);
            }
        }

        private void DrawOnNode(string map, string pic)
        {
            int x, y;
            // A map with no spot on the episode map draws nothing.
            if (Intermission.MapSpot(map, out x, out y)) Draw(pic, x, y, true);
        }

        // WI_drawOnLnode of the "you are here" pointer: the first of the two
        // pointer pics that fits wholly on screen is drawn.
        private void DrawYouAreHere(string map)
        {
            int x, y;
            if (!Intermission.MapSpot(map, out x, out y)) return;

            foreach (string pic in new[] { "WIURH0", "WIURH1" })
            {
                Pic p = Get(pic);
                if (p == null) continue;
                // Makes the same offset adjustment Draw makes, so the test checks the pixels that
                // would really be drawn. If neither pic fits, nothing is drawn.
                int left = x - p.Left, top = y - p.Top;
                if (left >= 0 && left + p.W < W && top >= 0 && top + p.H < H)
                {
                    Draw(pic, x, y, true);
                    return;
                }
            }
        }

        // WI_drawNum: right aligned, returns the x of its left edge.
        private int DrawNum(int x, int y, int n, int digits)
        {
            Pic zero = Get("WINUM0");
            int w = zero != null ? zero.W : 11;                  // SP_NUMWIDTH

            // A negative digit count means as many digits as n needs. Zero still takes one digit.
            if (digits < 0)
            {
                digits = 0;
                int v = n;
                do
                {
                    digits++;
                    v /= 10;
                } while (v > 0);
            }

            bool neg = n < 0;
            if (neg) n = -n;

            // Fixed counts zero-pad, so n = 5 with 2 digits draws 05. Tracing n = 75 with x = 270
            // and w = 11: 5 is drawn at 259, 7 at 248, and the method returns 248.
            while (digits-- > 0)
            {
                x -= w;
                Draw("WINUM" + (n % 10), x, y, true);
                n /= 10;
            }
            if (neg)
            {
                Pic minus = Get("WIMINUS");
                // The minus sign goes left of the digits, using the WIMINUS width or 8.
                x -= minus != null ? minus.W : 8;                // SP_MINUSWIDTH
                Draw("WIMINUS", x, y, true);
            }

            return x;
        }

        private void DrawPercent(int x, int y, int p)
        {
            if (p < 0) return;
            // The % sign is drawn at x, and DrawNum puts the digits to its left with their right
            // edge at x.
            Draw("WIPCNT", x, y, true);
            DrawNum(x, y, p, -1);
        }

        // WI_drawTime.
        private void DrawTime(int x, int y, int t)
        {
            if (t < 0) return;

            // 3599 seconds is 59:59. Longer times draw WISUCKS instead, right-aligned at x.
            if (t <= 3599)
            {
                Pic colon = Get("WICOLON");
                int w = colon != null ? colon.W : 6;             // SP_TIMESEP
                int sec = 1;
                do
                {
                    // Each pass draws one two-digit field from right to left and steps x past a
                    // colon width. For t = 75 it draws 15, a colon, then 01, giving 01:15. For t =
                    // 30 it stops after the seconds and leaves :30, because the first colon is
                    // always drawn.
                    int val = (t / sec) % 60;
                    x = DrawNum(x, y, val, 2) - w;
                    sec *= 60;
                    if (sec == 60 || t / sec > 0) Draw("WICOLON", x, y, true);
                } while (t / sec > 0);
            }
            else
            {
                Pic sux = Get("WISUCKS");
                if (sux != null) Draw("WISUCKS", x - sux.W, y, true);
            }
        }

        // Upper-case text off the STCFN font, centred at (W/2, y).
        private void DrawText(string text, int y)
        {
            // width first, then draw centred
            int width = 0;
            // First pass only measures, so the second pass can start at the centred x.
            foreach (char c in text)
            {
                Pic g = Get(Glyph(c));
                // Characters without a glyph take 4 pixels in both passes, so the measured width
                // matches what is drawn.
                width += g != null ? g.W : 4;
            }
            int x = (W - width) / 2;
            foreach (char c in text)
            {
                string name = Glyph(c);
                Pic g = Get(name);
                if (g != null)
                {
                    Draw(name, x, y, true);
                    x += g.W;
                }
                else x += 4;
            }
        }

        private static string Glyph(char c)
        {
            c = char.ToUpperInvariant(c);
            // After upper-casing, anything outside 33 to 95 (the space included) gets the empty
            // name, which Get turns into null. 'a' becomes STCFN065.
            if (c < 33 || c > 95) return "";
            return "STCFN" + ((int)c).ToString("000");
        }

        // ---------------------------------------------------------- graphics

        private sealed class Pic
        {
            /// <summary>
            /// Left and Top are the patch offsets, subtracted from the target position when Draw
            /// uses offsets.
            /// </summary>
            public int W, H, Left, Top;
            /// <summary>
            /// Top-down RGBA, W * H * 4 bytes.
            /// </summary>
            public byte[] Rgba;
        }

        private Pic Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Pic p;
            // A cache hit can return null for a patch already found missing.
            if (_pics.TryGetValue(name, out p)) return p;

            IndexedImage img = _tex.GetPatch(name);
            if (img != null)
            {
                // Rows come back bottom-up and are flipped so that row 0 is the top, matching
                // _rgba.
                byte[] rgba = img.ToRgbaBottomUp(_pal, 0);
                int row = img.Width * 4;
                byte[] flipped = new byte[rgba.Length];
                for (int y = 0; y < img.Height; y++)              // back to top-down
                    Buffer.BlockCopy(rgba, (img.Height - 1 - y) * row, flipped, y * row, row);
                p = new Pic { W = img.Width, H = img.Height, Left = img.LeftOffset, Top = img.TopOffset, Rgba = flipped };
            }
            // Stored even when null, so a missing patch is looked up only once.
            _pics[name] = p;
            return p;
        }

        private bool Draw(string name, int x, int y, bool useOffsets = true)
        {
            Pic p = Get(name);
            if (p == null) return false;
            if (useOffsets)
            {
                x -= p.Left;
                y -= p.Top;
            }
            for (int py = 0; py < p.H; py++)
            {
                int yy = y + py;
                // Clipping is done per pixel, so pics partly or wholly off screen are safe to
                // draw.
                if (yy < 0 || yy >= H) continue;
                for (int px = 0; px < p.W; px++)
                {
                    int xx = x + px;
                    if (xx < 0 || xx >= W) continue;
                    int s = (py * p.W + px) * 4;
                    // Pixels with zero alpha are skipped. Every other pixel overwrites the target
                    // fully opaque, with no blending.
                    if (p.Rgba[s + 3] == 0) continue;            // transparent pixel
                    int d = (yy * W + xx) * 4;
                    _rgba[d] = p.Rgba[s];
                    _rgba[d + 1] = p.Rgba[s + 1];
                    _rgba[d + 2] = p.Rgba[s + 2];
                    _rgba[d + 3] = 255;
                }
            }
            return true;
        }
    }
}
