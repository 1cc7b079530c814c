/*
 * Parses one map from a WAD's lump list into typed record lists. Load finds the map's marker lump,
 * gathers the recognised map lumps after it, rejects TEXTMAP and BEHAVIOR maps, then decodes each
 * lump as fixed-size little-endian records. It requires SEGS and SSECTORS data. Cross-references
 * between records are plain indices into the map's lists, which SideSector and SubsectorSector
 * follow to reach sectors.
 */
using System;
using System.Collections.Generic;

// Subset of the classic (Doom / Doom II / Boom) binary map format.
// Hexen/UDMF maps are detected and refused.
namespace DoomLoader.Doom
{
    /// <summary>
    /// One 10-byte THINGS record: X, Y and Angle are read signed, Type and Flags unsigned.
    /// </summary>
    public sealed class Thing
    {
        public int X, Y, Angle, Type, Flags;
    }

    public sealed class Linedef
    {
        public const int Blocking = 1, BlockMonsters = 2, TwoSided = 4,
                         UpperUnpegged = 8, LowerUnpegged = 16,
                         Secret = 32, BlockSound = 64,
                         NeverOnMap = 128, AlwaysOnMap = 256;
        public int V1, V2, Flags, Special, Tag;
        public int Front = -1, Back = -1;     // sidedef indices (-1 = none)
        /// <summary>
        /// True when any bit of flag is set, so a mask such as Blocking | TwoSided is true if
        /// either bit is set.
        /// </summary>
        public bool Has(int flag) { return (Flags & flag) != 0; }
    }

    public sealed class Sidedef
    {
        public int XOffset, YOffset;
        public string Upper, Lower, Middle;
        public int Sector;
    }

    public sealed class Sector
    {
        public int Floor, Ceiling;
        public string FloorTex, CeilingTex;
        public int Light, Special, Tag;
        /// <summary>
        /// Exact, case-sensitive comparison against the texture name as read from the 8-byte field.
        /// </summary>
        public bool CeilingIsSky { get { return CeilingTex == "F_SKY1"; } }
        public bool FloorIsSky { get { return FloorTex == "F_SKY1"; } }
    }

    public sealed class Seg
    {
        public int V1, V2;
        public int Angle;          // 0..65535 = 0..360
        public int Linedef;
        public int Direction;      // 0 = same V1->V2 as linedef, 1 = reversed
        public int Offset;
    }

    public sealed class Subsector
    {
        /// <summary>
        /// Covers Segs[FirstSeg] through Segs[FirstSeg + SegCount - 1].
        /// </summary>
        public int SegCount, FirstSeg;
    }

    public sealed class Node
    {
        public const int SubsectorBit = 0x8000;
        public int X, Y, DX, DY;
        /// <summary>
        /// Read unsigned, so a child with SubsectorBit set stays positive, e.g. 0x8003 = 32771.
        /// </summary>
        public int RightChild, LeftChild;   // bit 15 = subsector
    }

    /// <summary>
    /// Each list holds records in lump order, so an index stored in one record is an index into the
    /// matching list.
    /// </summary>
    public sealed class DoomMap
    {
        public string Name;
        public readonly List<Thing> Things = new List<Thing>();
        public readonly List<Linedef> Linedefs = new List<Linedef>();
        public readonly List<Sidedef> Sidedefs = new List<Sidedef>();
        public readonly List<Vertex> Vertices = new List<Vertex>();
        public readonly List<Seg> Segs = new List<Seg>();
        public readonly List<Subsector> Subsectors = new List<Subsector>();
        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<Sector> Sectors = new List<Sector>();

        public static DoomMap Load(WadFile wad, string mapName)
        {
            // Lump names are compared with ==, so the name is uppercased first; "e1m1" then
            // matches "E1M1".
            mapName = mapName.ToUpperInvariant();
            int start = -1;
            // Searches from the end, so if the marker name occurs more than once the last
            // occurrence is used.
            for (int i = wad.Lumps.Count - 1; i >= 0; i--)
                if (wad.Lumps[i].Name == mapName) { start = i; break; }
            if (start < 0)
                throw new InvalidOperationException("Map " + mapName + " not found in " + wad.Path);

            // Lumps following the marker, until the next map marker or the end
            var needed = new Dictionary<string, byte[]>();
            // Membership in this list decides where the map's lump group ends.
            string[] order = { "THINGS", "LINEDEFS", "SIDEDEFS", "VERTEXES", "SEGS",
                               "SSECTORS", "NODES", "SECTORS", "REJECT", "BLOCKMAP",
                               "BEHAVIOR", "TEXTMAP" };
            for (int i = start + 1; i < wad.Lumps.Count; i++)
            {
                Lump l = wad.Lumps[i];
                // The group ends at the first unlisted name; a repeated listed name overwrites the
                // earlier entry in needed.
                if (Array.IndexOf(order, l.Name) < 0) break;   // next map / WAD end
                needed[l.Name] = wad.Read(l);
            }

            // Format checks come before the required-lump check, so these maps get a format error
            // rather than a missing-lump error.
            if (needed.ContainsKey("TEXTMAP"))
                throw new NotSupportedException(mapName + " is a UDMF map; only vanilla/Boom format is supported.");
            if (needed.ContainsKey("BEHAVIOR"))
                throw new NotSupportedException(mapName + " is a Hexen-format map; only vanilla/Boom format is supported.");
            // SEGS, SSECTORS and NODES are optional here; the segs and subsectors are checked
            // after parsing.
            foreach (string n in new[] { "THINGS", "LINEDEFS", "SIDEDEFS", "VERTEXES", "SECTORS" })
                if (!needed.ContainsKey(n)) throw new InvalidOperationException(mapName + " is missing lump " + n);

            var m = new DoomMap { Name = mapName };
            byte[] d;

            d = needed["VERTEXES"];
            // The i + size <= length guard drops a trailing partial record; a 10-byte lump gives
            // two vertices.
            for (int i = 0; i + 4 <= d.Length; i += 4)
                m.Vertices.Add(new Vertex { X = S16(d, i), Y = S16(d, i + 2) });

            d = needed["SECTORS"];
            // 26-byte record: heights at 0 and 2, 8-byte flat names at 4 and 12, then light,
            // special and tag at 20, 22 and 24.
            for (int i = 0; i + 26 <= d.Length; i += 26)
                m.Sectors.Add(new Sector
                {
                    Floor = S16(d, i), Ceiling = S16(d, i + 2),
                    FloorTex = WadFile.ReadName(d, i + 4), CeilingTex = WadFile.ReadName(d, i + 12),
                    Light = S16(d, i + 20), Special = S16(d, i + 22), Tag = S16(d, i + 24)
                });

            d = needed["SIDEDEFS"];
            // 30-byte record: offsets, three 8-byte texture names at 4, 12 and 20, and the sector
            // index at 28 read unsigned.
            for (int i = 0; i + 30 <= d.Length; i += 30)
                m.Sidedefs.Add(new Sidedef
                {
                    XOffset = S16(d, i), YOffset = S16(d, i + 2),
                    Upper = WadFile.ReadName(d, i + 4), Lower = WadFile.ReadName(d, i + 12),
                    Middle = WadFile.ReadName(d, i + 20), Sector = U16(d, i + 28)
                });

            d = needed["LINEDEFS"];
            for (int i = 0; i + 14 <= d.Length; i += 14)
            {
                // 0xFFFF marks an absent side and becomes -1, which SideSector turns into null.
                int front = U16(d, i + 10), back = U16(d, i + 12);
                m.Linedefs.Add(new Linedef
                {
                    V1 = U16(d, i), V2 = U16(d, i + 2), Flags = U16(d, i + 4),
                    Special = U16(d, i + 6), Tag = S16(d, i + 8),
                    Front = front == 0xFFFF ? -1 : front,
                    Back = back == 0xFFFF ? -1 : back
                });
            }

            d = needed["THINGS"];
            for (int i = 0; i + 10 <= d.Length; i += 10)
                m.Things.Add(new Thing
                {
                    X = S16(d, i), Y = S16(d, i + 2), Angle = S16(d, i + 4),
                    Type = U16(d, i + 6), Flags = U16(d, i + 8)
                });

            if (needed.TryGetValue("SEGS", out d))
                for (int i = 0; i + 12 <= d.Length; i += 12)
                    m.Segs.Add(new Seg
                    {
                        V1 = U16(d, i), V2 = U16(d, i + 2), Angle = S16(d, i + 4),
                        Linedef = U16(d, i + 6), Direction = S16(d, i + 8), Offset = S16(d, i + 10)
                    });

            if (needed.TryGetValue("SSECTORS", out d))
                for (int i = 0; i + 4 <= d.Length; i += 4)
                    m.Subsectors.Add(new Subsector { SegCount = U16(d, i), FirstSeg = U16(d, i + 2) });

            if (needed.TryGetValue("NODES", out d))
                for (int i = 0; i + 28 <= d.Length; i += 28)
                    m.Nodes.Add(new Node
                    {
                        X = S16(d, i), Y = S16(d, i + 2), DX = S16(d, i + 4), DY = S16(d, i + 6),
                        RightChild = U16(d, i + 24), LeftChild = U16(d, i + 26)
                    });

            // Also fires when the lumps exist but are empty or shorter than one record.
            if (m.Subsectors.Count == 0 || m.Segs.Count == 0)
                throw new NotSupportedException(mapName + " has no nodes built (SEGS/SSECTORS missing). Run it through a node builder first.");
            return m;
        }

        public Sector SideSector(int side)
        {
            // Returns null for -1; otherwise follows the sidedef's sector index.
            return side < 0 ? null : Sectors[Sidedefs[side].Sector];
        }

        // Sector of a whole subsector (vanilla maps never split subsectors
        // across sectors).
        public int SubsectorSector(int ss)
        {
            // Only the first seg is consulted, so the result assumes the whole subsector lies in
            // one sector.
            Seg sg = Segs[Subsectors[ss].FirstSeg];
            Linedef ld = Linedefs[sg.Linedef];
            // Direction 0 means the seg runs along the linedef's front side; any other value takes
            // the back side.
            int side = sg.Direction == 0 ? ld.Front : ld.Back;
            // Falls back to the front side when the chosen side is absent, e.g. a one-sided
            // linedef with Back = -1.
            if (side < 0) side = ld.Front;
            return Sidedefs[side].Sector;
        }

        /// <summary>
        /// Player n's start has thing type n; returns the first match in Things order, or null when
        /// none exists.
        /// </summary>
        public Thing FindPlayerStart(int player = 1)
        {
            foreach (Thing t in Things)
                if (t.Type == player) return t;
            return null;
        }

        /// <summary>
        /// The short cast sign-extends: bytes FF FF give -1 here but 65535 from U16.
        /// </summary>
        static int S16(byte[] d, int o) { return (short)(d[o] | (d[o + 1] << 8)); }
        static int U16(byte[] d, int o) { return d[o] | (d[o + 1] << 8); }
    }
}
