/*
 * Resolves each linedef's special number into a trigger for the play simulation and, for floor
 * specials, a height range the world builder must build. Analyze walks every linedef once. Exits
 * and teleports become triggers directly, while door and floor specials are looked up in the two
 * tables and bound to every sector that shares the line's tag. FloorTarget picks floor
 * destinations using the neighbour queries, and a sector moved by several lines gets one shared
 * FloorMoverInfo whose Low–High range covers every destination. NextMap is separate and picks the
 * map name that follows an exit.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    /// <summary>
    /// Line special (trigger action) definitions, shared between the world builder and the play
    /// simulation. Floors and remote doors follow the original doom tables. Exits and teleports
    /// are handled as well; any other special is reported as unhandled via <see cref="IsHandled"/>.
    /// </summary>
    public static class Specials
    {
        /// <summary>
        /// Speeds are in map units per second, the unit LineTrigger.Speed carries. Lift and Floor4
        /// hold the same 140 but are kept as separate names.
        /// </summary>
        private const float Floor1 = 35f;             // 35 u/s, FLOORSPEED
        private const float Floor4 = 140f;            // 140 u/s (Turbo/start)
        private const float PlatSlow = 17.5f;         // 17.5 u/s
        private const float Lift = 140f;
        private const float TurboLift = 280f;         // 280 u/s
        private const float DoorNormal = 70f;         // 70 u/s, VDOORSPEED
        private const float DoorBlaze = 280f;         // 280 u/s, VDOORSPEED*4 (blazing)
        /// <summary>
        /// Short aliases for the trigger kinds so each table row fits beside its pair. W1 and S1
        /// fire once; WR and SR repeat.
        /// </summary>
        private const TriggerKind W1 = TriggerKind.WalkOnce, WR = TriggerKind.WalkRepeat;
        private const TriggerKind S1 = TriggerKind.SwitchOnce, SR = TriggerKind.SwitchRepeat;

        /// <summary>
        /// Looks only at the table and does not require a nonzero tag as Analyze does, so an
        /// untagged floor special answers true here yet yields no trigger.
        /// </summary>
        public static bool IsFloorSpecial(int special) => Floors.ContainsKey(special);

        /// <summary>
        /// The same table-only check for remote doors, so untagged lines still answer true.
        /// </summary>
        public static bool IsRemoteDoorSpecial(int special) => Doors.ContainsKey(special);

        /// <summary>True for the specials the simulation can run.</summary>
        public static bool IsHandled(int special) =>
            Floors.ContainsKey(special) || Doors.ContainsKey(special) ||
            special == 11 || special == 51 || special == 52 || special == 124 ||
            special == 39 || special == 97 || special == 125 || special == 126;

        /// <summary>
        /// One floor row. Amount is read only by the RaiseBy rule and stays 0 for every other
        /// destination.
        /// </summary>
        private struct FloorDef { public TriggerKind Kind; public Dest Dest; public float Speed; public int Amount;
            public FloorDef(TriggerKind k, Dest d, float s, int amount = 0) { Kind = k; Dest = d; Speed = s; Amount = amount; } }
        /// <summary>
        /// One door row. Key stays None unless the row names a colour, which only the keyed rows
        /// do.
        /// </summary>
        private struct DoorDef { public TriggerKind Kind; public DoorAction Action; public float Speed; public DoorKey Key;
            public DoorDef(TriggerKind k, DoorAction a, float s, DoorKey key = DoorKey.None) { Kind = k; Action = a; Speed = s; Key = key; } }

        /// <summary>
        /// Maps a line special to its trigger kind, destination rule and speed. A special that is
        /// absent from this table, from Doors and from the exit and teleport checks in Analyze
        /// yields no trigger.
        /// </summary>
        static readonly Dictionary<int, FloorDef> Floors = new Dictionary<int, FloorDef> {
            // lifts
            { 10, new FloorDef(W1, Dest.Lift, Lift) },        { 88, new FloorDef(WR, Dest.Lift, Lift) },
            { 21, new FloorDef(S1, Dest.Lift, Lift) },        { 62, new FloorDef(SR, Dest.Lift, Lift) },
            { 121, new FloorDef(W1, Dest.Lift, TurboLift) },  { 120, new FloorDef(WR, Dest.Lift, TurboLift) },
            { 122, new FloorDef(S1, Dest.Lift, TurboLift) },  { 123, new FloorDef(SR, Dest.Lift, TurboLift) },
            // floors down to the lowest neighbouring floor
            { 38, new FloorDef(W1, Dest.Lowest, Floor1) },     { 82, new FloorDef(WR, Dest.Lowest, Floor1) },
            { 23, new FloorDef(S1, Dest.Lowest, Floor1) },     { 60, new FloorDef(SR, Dest.Lowest, Floor1) },
            { 37, new FloorDef(W1, Dest.Lowest, Floor1) },     { 84, new FloorDef(WR, Dest.Lowest, Floor1) },
            // floors down to the highest neighbouring floor
            { 19, new FloorDef(W1, Dest.Highest, Floor1) },    { 83, new FloorDef(WR, Dest.Highest, Floor1) },
            { 102, new FloorDef(S1, Dest.Highest, Floor1) },   { 45, new FloorDef(SR, Dest.Highest, Floor1) },
            // floors down to the highest neighbouring floor + 8
            { 36, new FloorDef(W1, Dest.HighestPlus8, Floor4) },{ 98, new FloorDef(WR, Dest.HighestPlus8, Floor4) },
            { 71, new FloorDef(S1, Dest.HighestPlus8, Floor4) },{ 70, new FloorDef(SR, Dest.HighestPlus8, Floor4) },
            // floors up to the lowest neighbouring ceiling
            { 5, new FloorDef(W1, Dest.LowestCeiling, Floor1) },{ 91, new FloorDef(WR, Dest.LowestCeiling, Floor1) },
            { 101, new FloorDef(S1, Dest.LowestCeiling, Floor1) },{ 64, new FloorDef(SR, Dest.LowestCeiling, Floor1) },
            { 24, new FloorDef(S1, Dest.LowestCeiling, Floor1) },
            // floors up to the lowest neighbouring ceiling - 8
            { 56, new FloorDef(W1, Dest.LowestCeilingMinus8, Floor1) },{ 94, new FloorDef(WR, Dest.LowestCeilingMinus8, Floor1) },
            { 55, new FloorDef(S1, Dest.LowestCeilingMinus8, Floor1) },{ 65, new FloorDef(SR, Dest.LowestCeilingMinus8, Floor1) },
            // floors up to the next higher neighbouring floor
            { 18, new FloorDef(S1, Dest.NextHigher, Floor1) },{ 69, new FloorDef(SR, Dest.NextHigher, Floor1) },
            { 119, new FloorDef(W1, Dest.NextHigher, Floor1) },{ 128, new FloorDef(WR, Dest.NextHigher, Floor1) },
            { 130, new FloorDef(W1, Dest.NextHigher, Floor4) },{ 129, new FloorDef(WR, Dest.NextHigher, Floor4) },
            { 131, new FloorDef(S1, Dest.NextHigher, Floor4) },{ 132, new FloorDef(SR, Dest.NextHigher, Floor4) },
            { 20, new FloorDef(S1, Dest.NextHigher, PlatSlow) },{ 68, new FloorDef(SR, Dest.NextHigher, PlatSlow) },
            { 22, new FloorDef(W1, Dest.NextHigher, PlatSlow) },{ 95, new FloorDef(WR, Dest.NextHigher, PlatSlow) },
            { 47, new FloorDef(S1, Dest.NextHigher, PlatSlow) },
            // floors raised by a fixed amount, capped at the ceiling
            { 58, new FloorDef(W1, Dest.RaiseBy, Floor1, 24) }, { 92, new FloorDef(WR, Dest.RaiseBy, Floor1, 24) },
            { 59, new FloorDef(W1, Dest.RaiseBy, Floor1, 24) }, { 93, new FloorDef(WR, Dest.RaiseBy, Floor1, 24) },
            { 15, new FloorDef(S1, Dest.RaiseBy, PlatSlow, 24) }, { 66, new FloorDef(SR, Dest.RaiseBy, PlatSlow, 24) },
            { 14, new FloorDef(S1, Dest.RaiseBy, PlatSlow, 32) }, { 67, new FloorDef(SR, Dest.RaiseBy, PlatSlow, 32) },
        };

        /// <summary>
        /// Door rows carry no sectors or heights. Analyze binds every sector with the line's tag at
        /// load time, and doors never get a FloorMoverInfo.
        /// </summary>
        static readonly Dictionary<int, DoorDef> Doors = new Dictionary<int, DoorDef> {
            // walk
            { 2, new DoorDef(W1, DoorAction.OpenStay, DoorNormal) },   { 3, new DoorDef(W1, DoorAction.Close, DoorNormal) },
            { 4, new DoorDef(W1, DoorAction.OpenWaitClose, DoorNormal) }, { 16, new DoorDef(W1, DoorAction.CloseWaitOpen, DoorNormal) },
            { 86, new DoorDef(WR, DoorAction.OpenStay, DoorNormal) },  { 75, new DoorDef(WR, DoorAction.Close, DoorNormal) },
            { 90, new DoorDef(WR, DoorAction.OpenWaitClose, DoorNormal) }, { 76, new DoorDef(WR, DoorAction.CloseWaitOpen, DoorNormal) },
            // switches
            { 103, new DoorDef(S1, DoorAction.OpenStay, DoorNormal) }, { 50, new DoorDef(S1, DoorAction.Close, DoorNormal) },
            { 29, new DoorDef(S1, DoorAction.OpenWaitClose, DoorNormal) },
            { 61, new DoorDef(SR, DoorAction.OpenStay, DoorNormal) },  { 42, new DoorDef(SR, DoorAction.Close, DoorNormal) },
            { 63, new DoorDef(SR, DoorAction.OpenWaitClose, DoorNormal) },
            { 46, new DoorDef(SR, DoorAction.OpenStay, DoorNormal) },
            // blazing (VDOORSPEED*4)
            { 105, new DoorDef(WR, DoorAction.OpenWaitClose, DoorBlaze) }, { 106, new DoorDef(WR, DoorAction.OpenStay, DoorBlaze) },
            { 107, new DoorDef(WR, DoorAction.Close, DoorBlaze) },
            { 108, new DoorDef(W1, DoorAction.OpenWaitClose, DoorBlaze) }, { 109, new DoorDef(W1, DoorAction.OpenStay, DoorBlaze) },
            { 110, new DoorDef(W1, DoorAction.Close, DoorBlaze) },
            { 111, new DoorDef(S1, DoorAction.OpenWaitClose, DoorBlaze) }, { 112, new DoorDef(S1, DoorAction.OpenStay, DoorBlaze) },
            { 113, new DoorDef(S1, DoorAction.Close, DoorBlaze) },
            { 114, new DoorDef(SR, DoorAction.OpenWaitClose, DoorBlaze) }, { 115, new DoorDef(SR, DoorAction.OpenStay, DoorBlaze) },
            { 116, new DoorDef(SR, DoorAction.Close, DoorBlaze) },
            // keyed (switch, open and stay, blazing)
            { 133, new DoorDef(S1, DoorAction.OpenStay, DoorBlaze, DoorKey.Blue) }, { 99, new DoorDef(SR, DoorAction.OpenStay, DoorBlaze, DoorKey.Blue) },
            { 135, new DoorDef(S1, DoorAction.OpenStay, DoorBlaze, DoorKey.Red) },  { 134, new DoorDef(SR, DoorAction.OpenStay, DoorBlaze, DoorKey.Red) },
            { 137, new DoorDef(S1, DoorAction.OpenStay, DoorBlaze, DoorKey.Yellow) },{ 136, new DoorDef(SR, DoorAction.OpenStay, DoorBlaze, DoorKey.Yellow) },
        };

        /// <summary>Analyze the special-bearing linedefs into the movers the world must build and
        /// the triggers the simulation must run.</summary>
        public static void Analyze(DoomMap m, out List<FloorMoverInfo> movers,
            out List<LineTrigger> triggers)
        {
            // Both outputs are new lists on every call. bySector lets several lines that target
            // one sector share a single mover instead of building duplicates.
            movers = new List<FloorMoverInfo>();
            triggers = new List<LineTrigger>();
            var bySector = new Dictionary<int, FloorMoverInfo>();
            for (int li = 0; li < m.Linedefs.Count; li++)
            {
                Linedef ld = m.Linedefs[li];
                // Exits are matched by number before any tag test, so they need no tagged sector.
                // 11 and 51 are switch exits, and 51 is the secret one.
                if (ld.Special == 11 || ld.Special == 51)
                {
                    triggers.Add(new LineTrigger
                    {
                        Line = li, Special = ld.Special, Kind = TriggerKind.SwitchOnce,
                        Action = TriggerAction.Exit, SecretExit = ld.Special == 51,
                    });
                    continue;
                }
                // Walk-over exits: 52 is the normal one and 124 the secret one.
                if (ld.Special == 52 || ld.Special == 124)
                {
                    triggers.Add(new LineTrigger
                    {
                        Line = li, Special = ld.Special, Kind = TriggerKind.WalkOnce,
                        Action = TriggerAction.Exit, SecretExit = ld.Special == 124,
                    });
                    continue;
                }
                // Teleports need a nonzero tag but no sector search here. 39 and 125 fire once, 97
                // and 126 repeat, and 125 and 126 are flagged monster-only. Analyze leaves the
                // destination fields at their defaults.
                if ((ld.Special == 39 || ld.Special == 97 || ld.Special == 125 || ld.Special == 126) && ld.Tag != 0)
                {
                    triggers.Add(new LineTrigger
                    {
                        Line = li, Special = ld.Special,
                        Kind = ld.Special == 39 || ld.Special == 125 ? TriggerKind.WalkOnce : TriggerKind.WalkRepeat,
                        Action = TriggerAction.Teleport,
                        MonsterOnly = ld.Special == 125 || ld.Special == 126,
                    });
                    continue;
                }

                // Door and floor lookups both need a tag. A tagged line whose special is in
                // neither table, or any untagged line, produces nothing.
                if (ld.Tag != 0 && Doors.TryGetValue(ld.Special, out var dd))
                {
                    var t = new LineTrigger { Line = li, Special = ld.Special, Kind = dd.Kind,
                        Action = TriggerAction.Door, Door = dd.Action, Speed = dd.Speed, Key = dd.Key };
                    // Linear scan over all sectors for each line. A tag that matches no sector
                    // drops the trigger at the next step.
                    for (int si = 0; si < m.Sectors.Count; si++) if (m.Sectors[si].Tag == ld.Tag) t.Sectors.Add(si);
                    if (t.Sectors.Count > 0) triggers.Add(t);
                    continue;
                }

                if (ld.Tag != 0 && Floors.TryGetValue(ld.Special, out var fd))
                {
                    var t = new LineTrigger { Line = li, Special = ld.Special, Kind = fd.Kind,
                        Action = TriggerAction.Floor, Speed = fd.Speed, Lift = fd.Dest == Dest.Lift };
                    for (int si = 0; si < m.Sectors.Count; si++)
                    {
                        if (m.Sectors[si].Tag != ld.Tag) continue;
                        var sec = m.Sectors[si];
                        // Each tagged sector gets its own destination, because neighbour heights
                        // differ from sector to sector.
                        int destFloor = FloorTarget(m, si, fd);
                        // A sector already at its destination is left out of the trigger and gets
                        // no mover. If every tagged sector is like this, the whole trigger is
                        // dropped below.
                        if (destFloor == sec.Floor) continue;
                        if (!bySector.TryGetValue(si, out var mi))
                        {
                            // The first line that moves this sector creates the mover, with Low
                            // and High both at the starting floor.
                            mi = new FloorMoverInfo { Sector = si, Original = sec.Floor, Low = sec.Floor, High = sec.Floor };
                            bySector[si] = mi;
                            movers.Add(mi);
                        }
                        // Widens the range to cover every line's destination. Example: a sector at
                        // 64, lowered to 0 by one line and raised to 128 by another, ends with
                        // Original 64, Low 0, High 128.
                        mi.Low = Math.Min(mi.Low, destFloor);
                        mi.High = Math.Max(mi.High, destFloor);
                        t.Sectors.Add(si);
                        t.FloorTarget[si] = destFloor;
                    }
                    if (t.Sectors.Count > 0) triggers.Add(t);
                }
            }
        }

        /// <summary>Final floor height for a sector under a floor-target rule, following vanilla.</summary>
        static int FloorTarget(DoomMap m, int si, FloorDef fd)
        {
            var sec = m.Sectors[si];
            // Each rule is clamped so that a lowering rule never raises the floor and a raising
            // rule never lowers it.
            switch (fd.Dest)
            {
                case Dest.Lowest:
                case Dest.Lift:             // lifts descend to the lowest neighbouring floor
                    // Example: a floor at 64 with neighbour floors 0 and 32 returns 0. With no
                    // lower neighbour, or no neighbour at all, it stays at 64.
                    return Math.Min(sec.Floor, LowestNeighborFloor(m, si));
                case Dest.Highest:
                    // Uses the highest neighbour floor only if it is below this floor. With
                    // neighbours at 0 and 96, a floor at 64 stays at 64 and the trigger skips this
                    // sector.
                    return Math.Min(sec.Floor, HighestNeighborFloor(m, si));
                case Dest.HighestPlus8:
                    int hp = HighestNeighborFloor(m, si);
                    // The 8 is added only when the highest neighbour differs from this floor.
                    // Example: floor 64 with highest neighbour 32 gives 40; floor 64 with highest
                    // neighbour 64 gives 64, so nothing moves.
                    return Math.Min(sec.Floor, hp != sec.Floor ? hp + 8 : hp);
                case Dest.LowestCeiling:
                    // Rises to the lowest neighbour ceiling but never above its own ceiling.
                    // Example: floor 0, ceiling 128, neighbour ceilings 96 and 200 gives 96.
                    return Math.Max(sec.Floor, Math.Min(sec.Ceiling, LowestNeighborCeiling(m, si)));
                case Dest.LowestCeilingMinus8:
                    // The same example gives 88. If subtracting 8 would put the target below the
                    // current floor, the floor stays put.
                    return Math.Max(sec.Floor, Math.Min(sec.Ceiling, LowestNeighborCeiling(m, si)) - 8);
                case Dest.NextHigher:
                    // Max keeps the floor from dropping. NextHigherNeighborFloor already returns
                    // the current floor when no neighbour is higher.
                    return Math.Max(sec.Floor, NextHigherNeighborFloor(m, si));
                case Dest.RaiseBy:
                    // Example: floor 120, ceiling 128 and Amount 24 give 128 rather than 144.
                    return Math.Min(sec.Floor + fd.Amount, sec.Ceiling);
                default:
                    // Every Dest value has its own case, so this only returns the current floor
                    // for an out-of-range value.
                    return sec.Floor;
            }
        }

        /// <summary>
        /// Yields each sector across a two-sided linedef from sec, once each, in linedef order. It
        /// skips lines missing a side and lines with sec on both sides. It is lazy and scans every
        /// linedef, so each enumeration repeats the whole scan.
        /// </summary>
        public static IEnumerable<int> Neighbors(DoomMap m, int sec)
        {
            var seen = new HashSet<int>();
            foreach (var ld in m.Linedefs)
            {
                if (ld.Front < 0 || ld.Back < 0) continue;
                int a = m.Sidedefs[ld.Front].Sector, b = m.Sidedefs[ld.Back].Sector;
                int other = a == sec ? b : b == sec ? a : -1;
                if (other >= 0 && other != sec && seen.Add(other)) yield return other;
            }
        }

        public static int LowestNeighborFloor(DoomMap m, int sec)
        {
            // int.MaxValue marks that no neighbour was seen. With none, the sector's own floor is
            // returned.
            int r = int.MaxValue;
            foreach (var o in Neighbors(m, sec)) r = Math.Min(r, m.Sectors[o].Floor);
            return r == int.MaxValue ? m.Sectors[sec].Floor : r;
        }

        public static int HighestNeighborFloor(DoomMap m, int sec)
        {
            // Starts at -32000 so any neighbour floor above it takes over. If it is still -32000
            // at the end, the sector's own floor is returned.
            int r = -32000;
            foreach (var o in Neighbors(m, sec)) r = Math.Max(r, m.Sectors[o].Floor);
            return r == -32000 ? m.Sectors[sec].Floor : r;
        }

        public static int LowestNeighborCeiling(DoomMap m, int sec)
        {
            // The same pattern applied to ceilings: no neighbours returns the sector's own
            // ceiling.
            int r = int.MaxValue;
            foreach (var o in Neighbors(m, sec)) r = Math.Min(r, m.Sectors[o].Ceiling);
            return r == int.MaxValue ? m.Sectors[sec].Ceiling : r;
        }

        public static int NextHigherNeighborFloor(DoomMap m, int sec)
        {
            // Finds the smallest neighbour floor strictly above the current one. Example: current
            // 0 with neighbours -8, 48 and 16 gives 16; if all neighbours are at or below 0, it
            // gives 0.
            int cur = m.Sectors[sec].Floor, r = int.MaxValue;
            foreach (var o in Neighbors(m, sec))
            {
                int f = m.Sectors[o].Floor;
                if (f > cur && f < r) r = f;
            }
            return r == int.MaxValue ? cur : r;
        }

        /// <summary>
        /// Next map in an exit's progression: ExMy goes to ExM9 on a secret exit, ExM9 returns to
        /// the episode's return map, and ExM8 leads to E(x+1)M1. MAPxx goes 15->31->32 on secret
        /// exits, MAP31/MAP32 lead back to MAP16 on normal exits, and MAP30 ends the game.
        /// </summary>
        public static string NextMap(string map, bool secret, ICollection<string> available)
        {
            // Upper-casing lets lower-case input match the patterns, and next is always built in
            // upper case before the availability check.
            map = map.ToUpperInvariant();
            string next = null;
            if (map.Length == 4 && map[0] == 'E' && map[2] == 'M')
            {
                // Episode and map number each come from a single character. Examples: E1M3 normal
                // gives E1M4, E1M3 secret gives E1M9, E1M8 gives E2M1, and E2M9 normal reads index
                // 1 of the return table, giving E2M6.
                int ep = map[1] - '0', m = map[3] - '0';
                if (secret) next = $"E{ep}M9";
                else if (m == 9) next = ep >= 1 && ep <= 4 ? $"E{ep}M{SecretReturnDoom1[ep - 1]}" : null;
                else if (m == 8) next = $"E{ep + 1}M1";
                else next = $"E{ep}M{m + 1}";
            }
            else if (map.StartsWith("MAP") &&
                     int.TryParse(map.Substring(3), out int n))
            {
                // Examples: MAP15 secret gives 31, MAP31 secret gives 32, MAP32 normal gives 16,
                // MAP30 is the last map and gives none, and any other n gives n + 1.
                int dest = secret ? n == 15 ? 31 : n == 31 ? 32 : n + 1 : n == 31 || n == 32 ? 16 : n + 1;
                // The 00 format pads one-digit numbers, so 8 becomes MAP08.
                next = n == 30 ? null : "MAP" + dest.ToString("00");
            }
            // Null when the name fits neither pattern, when an M9 episode falls outside 1–4, after
            // MAP30, or when the computed map is not in available.
            return next != null && available.Contains(next) ? next : null;
        }

        // doom's secret-level return maps (E1..E4 -> M4, M6, M7, M3)
        static readonly int[] SecretReturnDoom1 = { 4, 6, 7, 3 };

        /// <summary>
        /// Selects the FloorTarget branch. Lift shares the Lowest branch, and Analyze also sets
        /// LineTrigger.Lift from it.
        /// </summary>
        private enum Dest { Lowest, Highest, HighestPlus8, LowestCeiling, LowestCeilingMinus8,
            NextHigher, RaiseBy, Lift }
    }
}
