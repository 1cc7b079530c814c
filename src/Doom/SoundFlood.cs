/*
 * Computes which sectors a sound reaches. The constructor turns every two-sided linedef between
 * two different sectors into a pair of links, each tagged with whether the line blocks sound.
 * Flood walks these links from a start sector, asks a caller callback whether each crossing is
 * open, and drops a path once it passes more than one blocking line.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class SoundFlood
    {
        private readonly int _sectors;

        /// <summary>
        /// Per sector, links of the form {neighbour sector, 1 if blocking else 0}. A neighbour
        /// joined by several lines appears once per line.
        /// </summary>
        private readonly List<int[]>[] _links;

        public SoundFlood(DoomMap map)
        {
            _sectors = map.Sectors.Count;
            _links = new List<int[]>[_sectors];
            for (int i = 0; i < _sectors; i++) _links[i] = new List<int[]>();

            foreach (var l in map.Linedefs)
            {
                if (l.Front < 0 || l.Back < 0) continue;
                if (!l.Has(Linedef.TwoSided)) continue;
                int s0 = map.Sidedefs[l.Front].Sector;
                int s1 = map.Sidedefs[l.Back].Sector;
                if (s0 == s1) continue;
                int blocked = l.Has(Linedef.BlockSound) ? 1 : 0;
                _links[s0].Add(new[] { s1, blocked });
                _links[s1].Add(new[] { s0, blocked });
            }
        }

        /// <summary>
        /// Depth-first walk where depth starts at 1 and each blocking line adds 1. A push past 2 is
        /// dropped, so at most one blocking line can be crossed. A sector already reached is
        /// revisited only at a strictly smaller depth, so reaching B through a block (depth 2) and
        /// later through an open line (depth 1) expands B again. An out-of-range start returns all
        /// false.
        /// </summary>
        public bool[] Flood(int start, Func<int, int, bool> open)
        {
            var heard = new bool[_sectors];
            if (start < 0 || start >= _sectors) return heard;
            var depth = new int[_sectors];
            var stack = new Stack<int[]>();
            stack.Push(new[] { start, 1 });
            while (stack.Count > 0)
            {
                var top = stack.Pop();
                int s = top[0], d = top[1];
                // A depth of 0 means not yet reached, which is why the start depth is 1.
                if (depth[s] != 0 && depth[s] <= d) continue;
                depth[s] = d;
                heard[s] = true;
                foreach (var link in _links[s])
                {
                    if (!open(s, link[0])) continue;
                    int nd = d + link[1];
                    if (nd > 2) continue;
                    stack.Push(new[] { link[0], nd });
                }
            }
            return heard;
        }
    }
}
