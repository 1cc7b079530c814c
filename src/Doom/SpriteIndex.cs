/*
 * Indexes sprite lumps between the S_START and S_END markers by four-character prefix plus frame
 * letter, with eight rotation slots per key. Each lump name is split into prefix, frame and
 * rotation digit, and an optional second frame and rotation pair records the same lump as flipped.
 * TryGet picks the slot for a rotation and falls back to any filled slot.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class SpriteIndex
    {
        public struct Entry { public string Lump; public bool Flip; }

        private readonly Dictionary<string, Entry[]> _frames
            = new Dictionary<string, Entry[]>();

        public SpriteIndex(WadFile wad)
        {
            foreach (var l in wad.Between("S_START", "S_END"))
            {
                string n = l.Name;
                // For a name like TROOA2A8, the first pair files frame A rotation 2 unflipped and
                // the second files frame A rotation 8 flipped.
                if (n.Length >= 6) Put(n.Substring(0, 4), n[4], n[5] - '0', n, false);
                if (n.Length >= 8) Put(n.Substring(0, 4), n[6], n[7] - '0', n, true);
            }
        }

        public int Count
        {
            get { return _frames.Count; }
        }

        private void Put(string prefix, char frame, int rot, string lump, bool flip)
        {
            string key = prefix + frame;
            Entry[] e;
            if (!_frames.TryGetValue(key, out e))
                _frames[key] = e = new Entry[8];
            // Rotation 0 fills all eight slots; a digit outside 0 to 8 is ignored. A later lump
            // overwrites any slot it shares with an earlier one.
            if (rot == 0)
                for (int i = 0; i < 8; i++)
                    e[i] = new Entry { Lump = lump, Flip = flip };
            else if (rot >= 1 && rot <= 8)
                e[rot - 1] = new Entry { Lump = lump, Flip = flip };
        }

        public bool TryGet(string prefix, char frame, int rotation, out Entry entry)
        {
            entry = default(Entry);
            Entry[] e;
            if (!_frames.TryGetValue(prefix + frame, out e)) return false;
            // Rotation is clamped to 1..8 before indexing, then any filled slot stands in for an
            // empty one.
            entry = e[System.Math.Max(0, System.Math.Min(7, rotation - 1))];
            if (entry.Lump == null)
                foreach (var x in e) if (x.Lump != null) { entry = x; break; }
            return entry.Lump != null;
        }
    }
}
