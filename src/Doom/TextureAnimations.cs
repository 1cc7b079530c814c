/*
 * Builds the set of animated wall and flat textures from an ANIMATED lump, or from a fixed
 * fallback table when there is none. Each first-to-last name pair becomes the run of names between
 * them in the texture order that DoomTextures supplies. Every frame of a run is then indexed to a
 * rotation of that run which starts at the frame itself, so For can answer from whichever frame is
 * currently shown. The constructor does all the work; afterwards the object is only read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DoomLoader.Doom
{
    /// <summary>
    /// Animated walls/flats: Doom's ANIMATED lump, or a built-in list when it's
    /// absent. An animation is an inclusive run between its first and last frame
    /// in the texture directory itself.
    /// </summary>
    public sealed class TextureAnimations
    {
        /// <summary>
        /// One resolved animation in its stored order; Frames always holds at least two names.
        /// </summary>
        public sealed class Anim
        {
            public bool IsFlat;
            public string[] Frames;   // chronological, first to last
            /// <summary>
            /// Always between 1 and 65535; zero, negative or larger source values become 8.
            /// </summary>
            public int Tics;
        }

        // name -> precomputed rotation of its animation. One lookup at build.
        readonly Dictionary<string, Cycle> _walls = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Cycle> _flats = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Frames begins with the frame this cycle is keyed under, followed by the rest of the run
        /// in order, wrapping round to the start.
        /// </summary>
        public sealed class Cycle { public string[] Frames; public int Tics; }

        /// <summary>
        /// Names the source that was used: "ANIMATED lump" or "built-in list".
        /// </summary>
        public readonly string Source;
        public readonly List<Anim> All = new();

        public TextureAnimations(WadFile wad, DoomTextures textures)
        {
            var specs = new List<(bool wall, string from, string to, int tics)>();

            var lump = wad.Read("ANIMATED");
            // A missing lump, or one shorter than a single 23-byte record, falls back to the
            // built-in table. Each record is a type byte, two 9-byte names (last, then first) and
            // a 4-byte tic count.
            if (lump != null && lump.Length >= 23)
            {
                Source = "ANIMATED lump";
                // Stops at the 255 marker or when fewer than 23 bytes remain, so a trailing
                // partial record is ignored.
                for (int o = 0; o + 23 <= lump.Length; o += 23)
                {
                    byte type = lump[o];
                    if (type == 255) break;                      // end marker
                    string last  = ReadName9(lump, o + 1);
                    string first = ReadName9(lump, o + 10);
                    int tics = BitConverter.ToInt32(lump, o + 19);
                    // Bit 0 of the type byte marks a wall; otherwise the entry is a flat.
                    specs.Add(((type & 1) != 0, first, last, tics));
                }
            }
            else
            {
                Source = "built-in list";
                // Builtin rows are stored last-then-first, so indices 2 and 1 are swapped into
                // first and last here; every built-in animation uses 8 tics.
                foreach (var b in Builtin)
                    specs.Add(((bool)b[0], (string)b[2], (string)b[1], 8));
            }

            foreach (var (wall, f, l, t) in specs)
            {
                string first = f.ToUpperInvariant(), last = l.ToUpperInvariant();
                int tics = t;
                if (tics <= 0) tics = 8;
                if (tics > 0xFFFF) tics = 8;                     // Doom stores u16

                var order = wall ? textures.WallOrder : textures.FlatOrder;
                // Walls match the first occurrence of a name in the wall order, and flats the last
                // occurrence in the flat order.
                int a = wall ? IndexOf(order, first) : LastIndexOf(order, first);
                int b = wall ? IndexOf(order, last)  : LastIndexOf(order, last);
                // Missing names, a last frame that comes before the first, and one-frame runs are
                // all dropped. Example: first at index 10 and last at 13 give 4 frames, 10 through
                // 13.
                if (a < 0 || b < 0 || b - a + 1 < 2) continue;   // unusable

                var frames = new List<string>();
                for (int i = a; i <= b; i++) frames.Add(order[i]);
                var anim = new Anim { IsFlat = !wall, Frames = frames.ToArray(), Tics = tics };
                All.Add(anim);

                // Canonical rotation keyed by EVERY frame, not just the first,
                // so a currently-displayed frame always resolves to its cycle.
                var map = wall ? _walls : _flats;
                // Example: frames A, B, C store A→[A,B,C], B→[B,C,A] and C→[C,A,B]. A name that
                // appears in two animations keeps the later animation's cycle, because its entry
                // is overwritten.
                for (int i = 0; i < anim.Frames.Length; i++)
                {
                    var rotated = new string[anim.Frames.Length];
                    for (int k = 0; k < rotated.Length; k++)
                        rotated[k] = anim.Frames[(i + k) % rotated.Length];
                    map[anim.Frames[i]] = new Cycle { Frames = rotated, Tics = tics };
                }
            }
        }

        /// <summary>The animation containing this texture, or null.</summary>
        public Cycle For(string name, bool isFlat)
        {
            // Names that DoomTextures.IsNone accepts never reach the lookup; the lookup itself
            // ignores case through the dictionaries' comparer.
            if (DoomTextures.IsNone(name)) return null;
            return (isFlat ? _flats : _walls).TryGetValue(name, out var c) ? c : null;
        }

        static int IndexOf(IList<string> list, string name)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
        static int LastIndexOf(IList<string> list, string name)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (string.Equals(list[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Reads up to 9 bytes, stopping at a NUL, and trims surrounding whitespace; case is left
        /// as it is, and the constructor uppercases it later.
        /// </summary>
        static string ReadName9(byte[] d, int o)
        {
            int len = 0;
            while (len < 9 && d[o + len] != 0) len++;
            return Encoding.ASCII.GetString(d, o, len).Trim();
        }

        /// <summary>
        /// Used when the loaded WADs carry no ANIMATED lump.
        /// Each row: is-wall, last frame, first frame.
        /// </summary>
        static readonly object[][] Builtin =
        {
            new object[] {false, "NUKAGE3",  "NUKAGE1"},
            new object[] {false, "FWATER4",  "FWATER1"},
            new object[] {false, "SWATER4",  "SWATER1"},
            new object[] {false, "LAVA4",    "LAVA1"},
            new object[] {false, "BLOOD3",   "BLOOD1"},
            new object[] {false, "RROCK08",  "RROCK05"},
            new object[] {false, "SLIME04",  "SLIME01"},
            new object[] {false, "SLIME08",  "SLIME05"},
            new object[] {false, "SLIME12",  "SLIME09"},
            new object[] {true,  "BLODGR4",  "BLODGR1"},
            new object[] {true,  "SLADRIP3", "SLADRIP1"},
            new object[] {true,  "BLODRIP4", "BLODRIP1"},
            new object[] {true,  "FIREWALL", "FIREWALA"},
            new object[] {true,  "GSTFONT3", "GSTFONT1"},
            new object[] {true,  "FIRELAVA", "FIRELAV3"},
            new object[] {true,  "FIREMAG3", "FIREMAG1"},
            new object[] {true,  "FIREBLU2", "FIREBLU1"},
            new object[] {true,  "ROCKRED3", "ROCKRED1"},
            new object[] {true,  "BFALL4",   "BFALL1"},
            new object[] {true,  "SFALL4",   "SFALL1"},
            new object[] {true,  "WFALL4",   "WFALL1"},
            new object[] {true,  "DBRAIN4",  "DBRAIN1"},
        };
    }
}
