/*
 * Converts a loaded map into a LevelGeometry in four stages: doors, moving floors and line
 * triggers are recorded first, then floor and ceiling polygons are made by clipping a padded box
 * down the BSP tree, then cracks between those polygons are sealed, and finally each linedef gets
 * wall quads and collision. The door and mover dictionaries filled in the first stage decide which
 * GeometryGroup each flat and wall lands in. They must therefore be complete before BuildFlats and
 * BuildWalls run. Flats are queued as FlatJob entries and only become mesh data after SealFlats
 * has snapped and split their vertices. Coordinates stay in map units until P scales them by
 * metersPerUnit and swaps height into Y.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class LevelGeometryBuilder
    {
        /// <summary>
        /// Map units are the working unit throughout; _s is applied only through P, to MinY/MaxY
        /// and as the stored MetersPerUnit.
        /// </summary>
        private readonly DoomMap _map;
        private readonly DoomTextures _tex;
        private readonly float _s;
        /// <summary>
        /// Recreated at the start of Build; every helper that adds geometry writes into it.
        /// </summary>
        private LevelGeometry _out;
        /// <summary>
        /// Group keys: -1 is the shared static group, a sector index is that sector's door group,
        /// and sector + FloorKey is its moving-floor group.
        /// </summary>
        private readonly Dictionary<int, GeometryGroup> _groups = new Dictionary<int, GeometryGroup>();
        /// <summary>
        /// Offset that keeps floor-group keys apart from plain sector keys as long as sector
        /// indices stay below 1 &lt;&lt; 20.
        /// </summary>
        private const int FloorKey = 1 << 20;
        /// <summary>
        /// SealFlats also uses this as the distance under which two generated flat vertices are
        /// merged.
        /// </summary>
        private const double SeamPad = 0.05; // world units of wall overlap above/below flat height

        // door sectors
        private readonly Dictionary<int, DoorInfo> _doorBySector = new Dictionary<int, DoorInfo>();
        /// <summary>
        /// Moving floor per sector, filled in Build from Specials.Analyze and read when choosing
        /// groups and lower-wall extents.
        /// </summary>
        private readonly Dictionary<int, FloorMoverInfo> _floorBySector = new Dictionary<int, FloorMoverInfo>();
        /// <summary>
        /// Linedef indices of switch triggers; AddWall uses it to give switch textures their own
        /// surface.
        /// </summary>
        private readonly HashSet<int> _switchLines = new HashSet<int>();
        /// <summary>
        /// Index of the linedef BuildWalls is processing, read by AddWall to tag switch surfaces;
        /// -1 before walls are built.
        /// </summary>
        private int _curLine = -1;

        public LevelGeometryBuilder(DoomMap map, DoomTextures textures, float metersPerUnit)
        { _map = map; _tex = textures; _s = metersPerUnit; }

        public LevelGeometry Build()
        {
            _out = new LevelGeometry { MetersPerUnit = _s };
            Group(-1); // static group for shared one-sided walls etc.
            // Manual doors are found before the trigger pass, so AddRemoteDoor leaves any sector
            // that already has a DoorInfo untouched.
            FindDoors();
            List<FloorMoverInfo> movers; List<LineTrigger> trigs;
            Specials.Analyze(_map, out movers, out trigs);
            _out.FloorMovers = movers;
            _out.Triggers = trigs;
            // Movers and their floor groups are registered before flats and walls, because both
            // look sectors up in _floorBySector.
            foreach (FloorMoverInfo f in movers) { _floorBySector[f.Sector] = f; FloorGroup(f.Sector); }
            foreach (LineTrigger t in trigs)
            {
                if (t.IsSwitch) _switchLines.Add(t.Line);
                if (t.Action == TriggerAction.Door)
                    foreach (int s in t.Sectors) AddRemoteDoor(s);
                // Teleport destinations are resolved now, while the sector tags are at hand, and
                // written into the trigger itself.
                if (t.Action == TriggerAction.Teleport) FindTeleportDest(t);
            }
            BuildFlats();
            BuildWalls();

            // The start is dropped onto its sector's floor; SectorAt returns -1 only when the map
            // has neither nodes nor subsectors, and height 0 is used then.
            Thing ps = _map.FindPlayerStart(1);
            if (ps != null)
            {
                int sec = SectorAt(ps.X, ps.Y);
                double fz = sec >= 0 ? _map.Sectors[sec].Floor : 0;
                // P swaps Y and Z: with _s at 0.03, a start at (64, 128) on floor 32 becomes
                // (1.92, 0.96, 3.84).
                _out.PlayerStart = P(ps.X, ps.Y, fz);
                _out.PlayerStartAngleDeg = ps.Angle;
            }
            // Vertical extent in meters over all sector floors and ceilings; with no sectors, MinY
            // stays float.MaxValue and MaxY float.MinValue.
            _out.MinY = float.MaxValue; _out.MaxY = float.MinValue;
            foreach (Sector sec2 in _map.Sectors)
            {
                _out.MinY = Math.Min(_out.MinY, sec2.Floor * _s);
                _out.MaxY = Math.Max(_out.MaxY, sec2.Ceiling * _s);
            }
            return _out;
        }

        /// <summary>
        /// Returns the group for owner, creating it and appending it to the output only the first
        /// time; owner -1 is the static group named "Static".
        /// </summary>
        private GeometryGroup Group(int owner)
        {
            GeometryGroup g;
            if (!_groups.TryGetValue(owner, out g))
            {
                g = new GeometryGroup { OwnerSector = owner, Name = owner < 0 ? "Static" : "Sector_" + owner };
                _groups[owner] = g; _out.Groups.Add(g);
            }
            return g;
        }

        /// <summary>
        /// Same as Group but in the FloorKey key space, so a sector can have both a door group and
        /// a separate floor group.
        /// </summary>
        private GeometryGroup FloorGroup(int sector)
        {
            GeometryGroup g;
            if (!_groups.TryGetValue(sector + FloorKey, out g))
            {
                g = new GeometryGroup { OwnerSector = sector, IsFloor = true, Name = "Floor_" + sector };
                _groups[sector + FloorKey] = g; _out.Groups.Add(g);
            }
            return g;
        }

        // Doom (x,y,z) -> Unity (x,z,y) * meters
        private V3 P(double x, double y, double z) { return new V3((float)(x * _s), (float)(z * _s), (float)(y * _s)); }

        // --- doors ---

        private void FindDoors()
        {
            // Only lines with a manual door special and a back side qualify; the door sector is
            // the back side's sector, and several lines can share one DoorInfo.
            for (int i = 0; i < _map.Linedefs.Count; i++)
            {
                Linedef ld = _map.Linedefs[i];
                float speed; bool stay; DoorKey key;
                if (ManualDoor(ld.Special, out speed, out stay, out key) && ld.Back >= 0)
                {
                    int sec = _map.Sidedefs[ld.Back].Sector;
                    DoorInfo d;
                    if (!_doorBySector.TryGetValue(sec, out d))
                    {
                        Sector s = _map.Sectors[sec];
                        d = new DoorInfo { Sector = sec, ClosedCeiling = s.Ceiling, InitialCeiling = s.Ceiling,
                            FloorHeight = s.Floor, Speed = speed, StayOpen = stay, Key = key };
                        d.OpenCeiling = LowestNeighborCeiling(sec) - 4; // 4u clearance, like vanilla
                        // A door that could not rise above its floor is not registered and this
                        // line is not recorded; a later line on the same sector tries again and is
                        // rejected the same way.
                        if (d.OpenCeiling <= s.Floor) continue;
                        _doorBySector[sec] = d; _out.Doors.Add(d); Group(sec);
                    }
                    // Every qualifying line is recorded, including lines that reach a door created
                    // by an earlier line.
                    d.TriggerLines.Add(i);
                    if (ld.Has(Linedef.Secret)) d.SecretLines.Add(i);
                }
            }
        }

        /// <summary>
        /// Creates a door for a sector opened by a trigger line unless one already exists.
        /// OpenCeiling never drops below the current ceiling: ceiling 72 with lowest neighbour 128
        /// opens to 124, but ceiling 200 with neighbour 128 stays at 200.
        /// </summary>
        private void AddRemoteDoor(int sec)
        {
            if (_doorBySector.ContainsKey(sec)) return;
            Sector s = _map.Sectors[sec];
            DoorInfo d = new DoorInfo { Sector = sec, ClosedCeiling = s.Ceiling, InitialCeiling = s.Ceiling,
                FloorHeight = s.Floor, OpenCeiling = Math.Max(s.Ceiling, LowestNeighborCeiling(sec) - 4),
                Speed = 70f, Remote = true };
            _doorBySector[sec] = d; _out.Doors.Add(d); Group(sec);
        }

        /// <summary>
        /// Takes the first type 14 thing that lies in a sector whose tag equals the trigger line's
        /// tag; if none matches, HasDest keeps its previous value.
        /// </summary>
        private void FindTeleportDest(LineTrigger t)
        {
            int tag = _map.Linedefs[t.Line].Tag;
            foreach (Thing th in _map.Things)
                if (th.Type == 14)
                {
                    int sec = SectorAt(th.X, th.Y);
                    if (sec >= 0 && _map.Sectors[sec].Tag == tag)
                    { t.HasDest = true; t.DestX = th.X; t.DestY = th.Y; t.DestAngle = th.Angle; t.DestFloor = _map.Sectors[sec].Floor; return; }
                }
        }

        /// <summary>
        /// Maps a line special to door speed, stay-open and key. All outputs are preset, so
        /// unlisted specials return false with speed 70, no stay and no key.
        /// </summary>
        private static bool ManualDoor(int special, out float speed, out bool stay, out DoorKey key)
        {
            speed = 70f; stay = false; key = DoorKey.None;
            switch (special)
            {
                case 1: speed = 70f; return true;                // DR normal open/close
                case 26: key = DoorKey.Blue; speed = 70f; return true;
                case 27: key = DoorKey.Yellow; speed = 70f; return true;
                case 28: key = DoorKey.Red; speed = 70f; return true;
                case 31: stay = true; speed = 70f; return true;  // D1 open-and-stay
                case 32: stay = true; key = DoorKey.Blue; speed = 70f; return true;
                case 33: stay = true; key = DoorKey.Red; speed = 70f; return true;
                case 34: stay = true; key = DoorKey.Yellow; speed = 70f; return true;
                case 117: speed = 280f; return true;             // blazing
                case 118: speed = 280f; stay = true; return true;
            }
            return false;
        }

        /// <summary>
        /// Scans every two-sided line for sectors that share one with sec. Lines with sec on both
        /// sides are ignored, and with no neighbours the sector's own ceiling is returned. Example:
        /// neighbours at 128 and 96 give 96, so FindDoors opens the door to 92.
        /// </summary>
        private int LowestNeighborCeiling(int sec)
        {
            int min = int.MaxValue;
            foreach (Linedef ld in _map.Linedefs)
            {
                if (ld.Front < 0 || ld.Back < 0) continue;
                int f = _map.Sidedefs[ld.Front].Sector;
                int b = _map.Sidedefs[ld.Back].Sector;
                int other = f == sec ? b : (b == sec ? f : -1);
                if (other >= 0 && other != sec)
                    min = Math.Min(min, _map.Sectors[other].Ceiling);
            }
            return min == int.MaxValue ? _map.Sectors[sec].Ceiling : min;
        }

        // --- flats via BSP subsector polygons ---

        private void BuildFlats()
        {
            // world bounds, padded, as the root polygon for BSP clipping
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            // Bounding box of all map vertices; with no vertices the box is inverted and the
            // padded square below is degenerate.
            foreach (Vertex v in _map.Vertices)
            { minX = Math.Min(minX, v.X); minY = Math.Min(minY, v.Y); maxX = Math.Max(maxX, v.X); maxY = Math.Max(maxY, v.Y); }
            // Root polygon reaching 256 units past the vertex extents on every side; each BSP clip
            // cuts it down to a convex cell.
            var big = new List<D2>
            {
                new D2(minX - 256, minY - 256), new D2(minX - 256, maxY + 256),
                new D2(maxX + 256, maxY + 256), new D2(maxX + 256, minY - 256),
            };
            _flatJobs.Clear();
            // A map without nodes is treated as the single subsector 0 covering the whole padded
            // box; otherwise the walk starts at the root, which is the last node.
            if (_map.Nodes.Count == 0) EmitSubsector(0, big);
            else Walk(_map.Nodes.Count - 1, big);
            // Sealing must happen while the polygons are still queued, because AddFlat turns them
            // straight into vertices and triangles.
            SealFlats();
            foreach (FlatJob fj in _flatJobs)
                AddFlat(fj.Group, fj.Tex, fj.Light, fj.Poly, fj.Z, fj.Up, collide: true);
            _flatJobs.Clear();
        }

        // BSP clipping has floating-point rounding; a visible crack between two flats is an error.
        // Cluster every generated flat vertex to one canonical vertex and insert vertices lying on
        // another polygon's edge (classic T-junctions).
        private void SealFlats()
        {
            // Coarse grid of the original map vertices in 4-unit cells; these are the preferred
            // snap targets.
            Dictionary<long, List<D2>> coarse = new Dictionary<long, List<D2>>();
            foreach (Vertex v in _map.Vertices)
                AddToGrid(coarse, new D2(v.X, v.Y), 4.0);

            Dictionary<long, List<D2>> fine = new Dictionary<long, List<D2>>();
            // Pass one moves every flat vertex onto a canonical point: the nearest map vertex
            // within 1/16 unit (largest axis difference), or else a previously seen generated
            // vertex within SeamPad.
            foreach (FlatJob fj in _flatJobs)
            {
                for (int i = 0; i < fj.Poly.Count; i++)
                {
                    D2 p = fj.Poly[i];
                    D2 c = p;
                    double best = 1.0 / 16.0;
                    bool found = false;
                    foreach (D2 o in Near(coarse, p, 4.0))
                    {
                        double d = Math.Max(Math.Abs(o.X - p.X), Math.Abs(o.Y - p.Y));
                        if (d < best) { best = d; c = o; found = true; }
                    }
                    // No map vertex was close enough, so merge with generated vertices; the first
                    // vertex seen in a spot becomes canonical, which makes the result depend on
                    // _flatJobs order.
                    if (!found)
                    {
                        foreach (D2 o in Near(fine, p, 1.0))
                            if (Math.Max(Math.Abs(o.X - p.X), Math.Abs(o.Y - p.Y)) < SeamPad)
                            { c = o; found = true; break; }
                        // Nothing matched, so this vertex becomes the canonical point for later
                        // ones nearby.
                        if (!found) AddToGrid(fine, p, 1.0);
                    }
                    // Writing in place is fine because EmitSubsector gave every job its own copy
                    // of the polygon.
                    fj.Poly[i] = c;
                }
            }
            // Snapping can make neighbouring corners identical, so duplicates are collapsed before
            // edges are tested.
            foreach (FlatJob fj in _flatJobs) fj.Poly = Dedupe(fj.Poly);

            // T-junction removal against vertices supplied by neighboring BSP polys.
            Dictionary<long, Dictionary<long, List<D2>>> gridsByPlane =
                new Dictionary<long, Dictionary<long, List<D2>>>();
            foreach (FlatJob fj in _flatJobs)
            {
                // Vertices are grouped by plane height in 1/16-unit steps, e.g. Z 40.03 gives
                // round(640.48) = 640; a floor and a ceiling at the same height share a grid.
                long plane = (long)Math.Round(fj.Z * 16.0);
                Dictionary<long, List<D2>> grid;
                if (!gridsByPlane.TryGetValue(plane, out grid))
                    gridsByPlane[plane] = grid = new Dictionary<long, List<D2>>();
                foreach (D2 p in fj.Poly)
                    AddToGrid(grid, p, 64.0);
            }
            foreach (FlatJob fj in _flatJobs)
            {
                // The same rounding as above, so every job finds the grid it filled.
                Dictionary<long, List<D2>> grid = gridsByPlane[(long)Math.Round(fj.Z * 16.0)];
                var outPoly = new List<D2>(fj.Poly.Count + 4);
                int n = fj.Poly.Count;
                for (int i = 0; i < n; i++)
                {
                    D2 a = fj.Poly[i];
                    D2 b = fj.Poly[(i + 1) % n];
                    outPoly.Add(a);
                    double bx = b.X - a.X, by = b.Y - a.Y;
                    double bl2 = bx * bx + by * by;
                    // Edges under 0.001 units long cannot host an inserted vertex and would make u
                    // divide by almost zero.
                    if (bl2 < 1e-6) continue;
                    var interior = new List<KeyValuePair<double, D2>>();
                    foreach (D2 q in AlongSegment(grid, a, b, 64.0))
                    {
                        // u is the projection of q onto edge a→b, scaled so that 0 is a and 1 is
                        // b.
                        double u = ((q.X - a.X) * bx + (q.Y - a.Y) * by) / bl2;
                        // The endpoints themselves, and points beyond them, are not inserted.
                        if (u <= 1e-6 || u >= 1 - 1e-6) continue;
                        double cx = a.X + bx * u, cy = a.Y + by * u;
                        // Only points within 0.01 units (squared distance under 1e-4) of the edge
                        // count as lying on it.
                        if ((q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy) < 1e-4)
                            interior.Add(new KeyValuePair<double, D2>(u, q));
                    }
                    if (interior.Count == 0) continue;
                    // Sorting by u inserts the points in their order along a→b, so the outline
                    // stays a simple polygon.
                    interior.Sort((x, y) => x.Key.CompareTo(y.Key));
                    var last = a;
                    foreach (KeyValuePair<double, D2> it in interior)
                    {
                        // Two candidates at the same spot would produce a zero-length edge, so
                        // repeats are skipped.
                        if (Math.Abs(it.Value.X - last.X) < 1e-6 && Math.Abs(it.Value.Y - last.Y) < 1e-6)
                            continue;
                        outPoly.Add(it.Value);
                        last = it.Value;
                    }
                }
                fj.Poly = outPoly;
            }
        }

        /// <summary>
        /// Packs two cell indices into one key, with cx in the high 32 bits and cy in the low 32.
        /// Casting cy to uint keeps a negative cy from sign-extending into cx's bits, so (-1, 0)
        /// and (0, -1) get distinct keys.
        /// </summary>
        private static long GridKey(int cx, int cy)
        {
            return ((long)cx << 32) ^ (uint)cy;
        }

        /// <summary>
        /// Files p under the cell containing it; an exactly equal point already in that cell is not
        /// added a second time.
        /// </summary>
        private static void AddToGrid(Dictionary<long, List<D2>> grid, D2 p, double cell)
        {
            long key = GridKey((int)Math.Floor(p.X / cell), (int)Math.Floor(p.Y / cell));
            List<D2> cand;
            if (!grid.TryGetValue(key, out cand))
                grid[key] = cand = new List<D2>();
            foreach (D2 o in cand)
                if (o.X == p.X && o.Y == p.Y) return;
            cand.Add(p);
        }

        /// <summary>
        /// Recursively splits poly along each node's partition, passing the right part to the right
        /// child and the left part to the left child, until subsector leaves receive their convex
        /// cell.
        /// </summary>
        private void Walk(int child, List<D2> poly)
        {
            // Clipping can reduce a cell to a line or nothing, which leaves no area to pass
            // further down.
            if (poly.Count < 3) return;
            // A child with the 0x8000 bit set is a subsector index, not a node.
            if ((child & Node.SubsectorBit) != 0)
            {
                EmitSubsector(child & ~Node.SubsectorBit, poly);
                return;
            }
            Node n = _map.Nodes[child];
            // partition direction; right (front) child is world right of (dx,dy)
            double len = Math.Sqrt((double)n.DX * n.DX + (double)n.DY * n.DY);
            // A zero-length partition has no direction, so the whole polygon goes to the right
            // child and the left subtree receives nothing.
            if (len < 1e-9) { Walk(n.RightChild, poly); return; }
            double ux = n.DX / len, uy = n.DY / len;
            double ox = n.X, oy = n.Y;
            // Both halves are clipped from the same parent polygon, so Walk never changes the list
            // it was given.
            List<D2> right = Clip(poly, ox, oy, ux, uy, true);
            Walk(n.RightChild, right);
            List<D2> left = Clip(poly, ox, oy, ux, uy, false);
            Walk(n.LeftChild, left);
        }

        // returns part of poly on the "keepRight" side (of directed line), or left side if !keepRight
        private static List<D2> Clip(List<D2> poly, double ox, double oy, double dx, double dy, bool keepRight)
        {
            // Flipping the sign turns the right-side test into a left-side test with the same
            // comparison below.
            double sign = keepRight ? 1 : -1;
            var outPoly = new List<D2>(poly.Count + 2);
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                D2 cur = poly[i];
                D2 prev = poly[(i + n - 1) % n];
                // A cross product of the line direction with the point offset; after the sign
                // flip, a value at or below zero means the point lies on the kept side.
                double dc = sign * (dx * (cur.Y - oy) - dy * (cur.X - ox));
                double dp = sign * (dx * (prev.Y - oy) - dy * (prev.X - ox));
                // The 0.01 tolerance keeps points lying just across the line, so neighbouring
                // halves overlap by a sliver instead of leaving a gap.
                bool curIn = dc <= 0.01;
                bool prevIn = dp <= 0.01;
                if (curIn)
                {
                    if (!prevIn)
                    {
                        // t is where the signed distance reaches zero between prev and cur; for
                        // example, dp = 3 and dc = -1 give t = 0.75.
                        double t = dp / (dp - dc);
                        outPoly.Add(Lerp(prev, cur, t));
                    }
                    outPoly.Add(cur);
                }
                else if (prevIn)
                {
                    double t = dp / (dp - dc);
                    outPoly.Add(Lerp(prev, cur, t));
                }
            }
            return outPoly;
        }

        private static D2 Lerp(D2 a, D2 b, double t) { return new D2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }

        // flats queued per subsector; emitted after T-junction sealing in a second pass
        private sealed class FlatJob { public GeometryGroup Group; public string Tex; public int Light; public List<D2> Poly; public double Z; public bool Up; }
        /// <summary>
        /// Shared by BuildFlats, EmitSubsector and SealFlats; cleared before and after each flat
        /// pass.
        /// </summary>
        private readonly List<FlatJob> _flatJobs = new List<FlatJob>();

        /// <summary>
        /// Cuts the BSP cell down to the subsector's own segs, discards slivers, and queues a floor
        /// job and, unless the ceiling is sky, a ceiling job.
        /// </summary>
        private void EmitSubsector(int ssIndex, List<D2> poly)
        {
            // Leaf indices outside the subsector list are ignored without counting as skipped.
            if (ssIndex < 0 || ssIndex >= _map.Subsectors.Count) return;
            Subsector ss = _map.Subsectors[ssIndex];
            // fine clip to the subsector's own seg lines (BSP leaves rounding slivers between polys)
            for (int sg = 0; sg < ss.SegCount && poly.Count >= 3; sg++)
            {
                // Segs run around the subsector with its interior on their right, so keeping the
                // right side trims the cell to the subsector.
                Seg seg = _map.Segs[ss.FirstSeg + sg];
                Vertex a = _map.Vertices[seg.V1];
                Vertex b = _map.Vertices[seg.V2];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                poly = Clip(poly, a.X, a.Y, dx / len, dy / len, true);
            }
            // Polygons with fewer than three corners or under half a square unit of area are
            // counted in SkippedSubsectors and produce no flat.
            poly = Dedupe(poly);
            if (poly.Count < 3 || Math.Abs(Area(poly)) < 0.5)
            { _out.SkippedSubsectors++; return; }
            _out.SubsectorPolys++;

            int secIdx = _map.SubsectorSector(ssIndex);
            Sector sec = _map.Sectors[secIdx];
            // Floors of moving-floor sectors go to that sector's floor group and everything else
            // goes to the static group; each job gets its own copy of the polygon.
            _flatJobs.Add(new FlatJob { Group = _floorBySector.ContainsKey(secIdx) ? FloorGroup(secIdx) : Group(-1), Tex = sec.FloorTex, Light = sec.Light, Poly = new List<D2>(poly), Z = sec.Floor, Up = true });
            if (!sec.CeilingIsSky)
            {
                // Door ceilings go to the door sector's group so they can move with the door.
                GeometryGroup cg = _doorBySector.ContainsKey(secIdx) ? Group(secIdx) : Group(-1);
                _flatJobs.Add(new FlatJob { Group = cg, Tex = sec.CeilingTex, Light = sec.Light, Poly = new List<D2>(poly), Z = sec.Ceiling, Up = false });
            }
        }

        /// <summary>
        /// Removes consecutive points closer than 0.01 units on both axes, then trailing points
        /// equal to the first, so the closing edge is not zero-length.
        /// </summary>
        private static List<D2> Dedupe(List<D2> poly)
        {
            var outPoly = new List<D2>(poly.Count);
            foreach (D2 p in poly)
            {
                if (outPoly.Count > 0)
                {
                    D2 last = outPoly[outPoly.Count - 1];
                    if (Math.Abs(p.X - last.X) < 0.01 && Math.Abs(p.Y - last.Y) < 0.01) continue;
                }
                outPoly.Add(p);
            }
            while (outPoly.Count > 1 &&
                   Math.Abs(outPoly[0].X - outPoly[outPoly.Count - 1].X) < 0.01 &&
                   Math.Abs(outPoly[0].Y - outPoly[outPoly.Count - 1].Y) < 0.01)
                outPoly.RemoveAt(outPoly.Count - 1);
            return outPoly;
        }

        /// <summary>
        /// Shoelace formula; the sign gives the winding, and callers use only the magnitude. A 2×2
        /// square gives ±4.
        /// </summary>
        private static double Area(List<D2> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                D2 p0 = p[i]; D2 p1 = p[(i + 1) % p.Count];
                a += p0.X * p1.Y - p1.X * p0.Y;
            }
            return a * 0.5;
        }

        /// <summary>
        /// Writes one flat twice: as a textured surface when the flat texture exists, and as
        /// collision when collide is set, with the same triangulation in both.
        /// </summary>
        private void AddFlat(GeometryGroup g, string tex, int light, List<D2> poly, double z, bool up, bool collide)
        {
            // The normal only steers AddTri's winding; floors face up and ceilings face down.
            V3 normal = new V3(0, up ? 1 : -1, 0);
            // polygons with more than three corners are fanned around their centroid
            double cx = 0, cy = 0;
            // Polygons with more than three corners are fanned from the vertex average, which lies
            // inside because subsector cells are convex; a triangle is emitted as it stands.
            bool fanFromCentre = poly.Count > 3;
            if (fanFromCentre)
            {
                foreach (D2 p in poly) { cx += p.X; cy += p.Y; }
                cx /= poly.Count; cy /= poly.Count;
            }
            // A missing flat texture still gets collision below, so the surface can be walked on
            // without being seen.
            if (_tex.GetFlat(tex) != null)
            {
                // The count includes a centre vertex even for a triangle, which adds none.
                int verts = poly.Count + 1; // + fan centre
                Surface s = g.Get(tex, true, light, false, verts, -1);
                int baseIndex = s.Verts.Count;
                foreach (D2 p in poly)
                {
                    s.Verts.Add(P(p.X, p.Y, z));
                    // Texture coordinates come from map position with one repeat per 64 units, so
                    // adjoining flats line up; x = 96 gives u = 1.5.
                    s.Uvs.Add(new V2((float)(p.X / 64.0), (float)(p.Y / 64.0)));
                }
                if (fanFromCentre)
                {
                    int c = s.Verts.Count;
                    s.Verts.Add(P(cx, cy, z));
                    s.Uvs.Add(new V2((float)(cx / 64.0), (float)(cy / 64.0)));
                    for (int i = 0; i < poly.Count; i++)
                        AddTri(s.Verts, s.Tris, c, baseIndex + i, baseIndex + (i + 1) % poly.Count, normal);
                }
                else
                    for (int i = 1; i + 1 < poly.Count; i++)
                        AddTri(s.Verts, s.Tris, baseIndex, baseIndex + i, baseIndex + i + 1, normal);
            }
            if (collide)
            {
                // Collision is built from the raw polygon again, independent of whether the visual
                // surface was made.
                CollisionChunk c2 = g.GetCollision(poly.Count + 1, false);
                int baseIndex = c2.Verts.Count;
                foreach (D2 p in poly) c2.Verts.Add(P(p.X, p.Y, z));
                if (fanFromCentre)
                {
                    int c = c2.Verts.Count;
                    c2.Verts.Add(P(cx, cy, z));
                    for (int i = 0; i < poly.Count; i++)
                    {
                        int a = baseIndex + i, b = baseIndex + (i + 1) % poly.Count;
                        // Each triangle is added in both windings, so it blocks from above and
                        // from below.
                        c2.Tris.Add(c); c2.Tris.Add(a); c2.Tris.Add(b);
                        c2.Tris.Add(c); c2.Tris.Add(b); c2.Tris.Add(a);
                    }
                }
                else
                    for (int i = 1; i + 1 < poly.Count; i++)
                    {
                        c2.Tris.Add(baseIndex); c2.Tris.Add(baseIndex + i); c2.Tris.Add(baseIndex + i + 1);
                        c2.Tris.Add(baseIndex); c2.Tris.Add(baseIndex + i + 1); c2.Tris.Add(baseIndex + i);
                    }
            }
        }

        /// <summary>
        /// Appends one triangle, choosing between (a,b,c) and (a,c,b) so that its face normal
        /// points along normal; a degenerate triangle gives zero and keeps (a,b,c).
        /// </summary>
        private static void AddTri(List<V3> verts, List<int> tris, int a, int b, int c, V3 normal)
        {
            // wind the triangle so that it faces along the given normal
            if (V3.Dot(V3.Cross(verts[b] - verts[a], verts[c] - verts[a]), normal) >= 0f)
            { tris.Add(a); tris.Add(b); tris.Add(c); }
            else
            { tris.Add(a); tris.Add(c); tris.Add(b); }
        }

        // --- walls ---

        private void BuildWalls()
        {
            // Walls are produced per linedef; each call records the line index in _curLine before
            // any AddWall.
            for (int i = 0; i < _map.Linedefs.Count; i++)
            {
                Linedef ld = _map.Linedefs[i];
                // A line without a front side produces no walls at all.
                if (ld.Front < 0) continue;
                _curLine = i;
                Vertex va = _map.Vertices[ld.V1];
                Vertex vb = _map.Vertices[ld.V2];
                D2 a = new D2(va.X, va.Y), b = new D2(vb.X, vb.Y);
                Sidedef front = _map.Sidedefs[ld.Front];
                if (ld.Back < 0)
                {
                    // One-sided lines produce a single middle wall from the front side.
                    OneSided(ld, front, a, b);
                    continue;
                }
                // two-sided lines are drawn from both sides
                TwoSidedFace(ld, ld.Front, ld.Back, a, b);
                // The back face reverses the endpoints, so its right side, which AddWall makes the
                // front, faces the back sector.
                TwoSidedFace(ld, ld.Back, ld.Front, b, a);
                int fs = _map.Sidedefs[ld.Front].Sector;
                int bs = _map.Sidedefs[ld.Back].Sector;
                // Impassable two-sided lines get a blocking-only collision wall.
                if (ld.Has(Linedef.Blocking))
                {
                    Sector fsS = _map.Sectors[fs], bsS = _map.Sectors[bs];
                    DoorInfo df, db;
                    // A door's open ceiling is used, so the blocker also covers the gap that opens
                    // above the door.
                    double fc = _doorBySector.TryGetValue(fs, out df) ? Math.Max(fsS.Ceiling, df.OpenCeiling) : fsS.Ceiling;
                    double bc = _doorBySector.TryGetValue(bs, out db) ? Math.Max(bsS.Ceiling, db.OpenCeiling) : bsS.Ceiling;
                    // The blocker spans from the higher floor up to the lower (opened) ceiling.
                    double bot = Math.Max(fsS.Floor, bsS.Floor);
                    double top = Math.Min(fc, bc);
                    // If the floors and ceilings leave no opening, no blocker is added.
                    if (top > bot) AddWallCollision(Group(-1), a, b, bot, top, true);
                }
            }
        }

        /// <summary>
        /// Builds the full-height wall of a one-sided line in the static group, stretched to a
        /// door's open ceiling or down to a moving floor's lowest point.
        /// </summary>
        private void OneSided(Linedef l, Sidedef side, D2 a, D2 b)
        {
            int secIdx = side.Sector;
            Sector sec = _map.Sectors[secIdx];
            double floor = sec.Floor, ceil = sec.Ceiling;
            DoorInfo d;
            // A door sector's wall must cover the opened height, not just the closed ceiling.
            if (_doorBySector.TryGetValue(secIdx, out d)) ceil = d.OpenCeiling;
            IndexedImage wall = _tex.GetWall(side.Middle);
            // When the texture is missing, a height of 128 is assumed for anchoring.
            double h = wall != null ? wall.Height : 128;
            // Example: floor 0, ceiling 128, 64-tall texture; lower-unpegged anchors the texture
            // top at 64, otherwise at 128.
            double anchor = l.Has(Linedef.LowerUnpegged) ? floor + h : ceil; // lower unpeg = bottom anchored to floor
            FloorMoverInfo fm;
            // When this sector's floor can move down, the wall reaches to the lowest point it can
            // reach.
            double wallBottom = _floorBySector.TryGetValue(secIdx, out fm) ? Math.Min(floor, fm.Low) : floor;
            AddWall(Group(-1), side.Middle, sec.Light, a, b, wallBottom, ceil, anchor, side, false, true);
        }

        // Textures for one face of a two-sided line: upper/lower/middle.
        private void TwoSidedFace(Linedef l, int sideIdx, int otherSideIdx, D2 a, D2 b)
        {
            Sidedef side = _map.Sidedefs[sideIdx];
            int secIdx = side.Sector;
            int otherSec = _map.Sidedefs[otherSideIdx].Sector;
            Sector sec = _map.Sectors[secIdx];
            Sector other = _map.Sectors[otherSec];
            // Both sides in the same sector with no middle texture leaves nothing to draw.
            if (secIdx == otherSec && DoomTextures.IsNone(side.Middle)) return; // degenerate line
            // The other sector being a door means the upper wall must cover the full travel of
            // that door.
            bool openingSector = _doorBySector.ContainsKey(otherSec);

            // Upper walls are skipped only when both sides have sky ceilings.
            if (!sec.CeilingIsSky || !other.CeilingIsSky)
            {
                double upperH = _tex.GetWall(side.Upper) != null ? _tex.GetWall(side.Upper).Height : 128;
                // Top-unpegged anchors the texture at this sector's ceiling; otherwise at the
                // other ceiling plus the texture height, so it hangs down from there.
                double anchor = l.Has(Linedef.UpperUnpegged)
                    ? sec.Ceiling
                    : other.Ceiling + upperH;
                // Example: door ceiling 64, door floor 0, this ceiling 128 gives opened = 64 and
                // drop = 192, so a wall from 64 to 192 joins the door's group and moves with it.
                if (openingSector)
                {
                    // upper visible only down to this sector's current (opened) level
                    double opened = Math.Max(0, other.Ceiling - _doorBySector[otherSec].FloorHeight);
                    double drop = sec.Ceiling + opened;
                    if (drop > other.Ceiling)
                        AddWall(Group(otherSec), MoverUpper(side, otherSideIdx, secIdx, otherSec), sec.Light,
                            a, b, other.Ceiling, drop, anchor, side, false, true);
                }
                else if (other.Ceiling < sec.Ceiling)
                    AddWall(Group(-1), side.Upper, sec.Light, a, b, other.Ceiling, sec.Ceiling, anchor, side, false, true);
            }
            // Either lookup may leave its variable null; that null value selects the branch below.
            FloorMoverInfo fm, fmo;
            _floorBySector.TryGetValue(secIdx, out fm);
            _floorBySector.TryGetValue(otherSec, out fmo);
            // Lower walls next to moving floors reach down to the lowest
            // position the floor can travel to.
            if (!sec.FloorIsSky || !other.FloorIsSky)
            {
                // Lower-unpegged anchors at this sector's ceiling; otherwise the texture starts at
                // the other sector's floor.
                double anchor = l.Has(Linedef.LowerUnpegged)
                    ? sec.Ceiling
                    : other.Floor;
                // Example: this floor 0 and a neighbour floor rising from 32 to 64 gives drop =
                // -32, so a wall from -32 to 32 joins the neighbour's floor group.
                if (fmo != null)
                {
                    // our floor visible only above the OTHER sector's opened/raised floor
                    double drop = sec.Floor - Math.Max(0, fmo.High - fmo.Original);
                    // When this floor also moves, the wall reaches down to this floor's lowest
                    // point minus the same rise.
                    if (fm != null) drop = Math.Min(drop, fm.Low - Math.Max(0, fmo.High - fmo.Original));
                    if (other.Floor > drop)
                        AddWall(FloorGroup(otherSec), MoverLower(side, otherSideIdx, secIdx, otherSec), sec.Light,
                            a, b, drop, other.Floor, anchor, side, false, true);
                }
                else if (fm != null)
                {
                    // Only this floor moves; the wall reaches from its lowest point up to the
                    // neighbour's floor, in the static group.
                    if (other.Floor > fm.Low)
                        AddWall(Group(-1), MoverLower(side, otherSideIdx, secIdx, otherSec), sec.Light,
                            a, b, fm.Low, other.Floor, anchor, side, false, true);
                }
                else if (other.Floor > sec.Floor)
                    AddWall(Group(-1), side.Lower, sec.Light, a, b, sec.Floor, other.Floor, anchor, side, false, true);
            }

            // The back face skips a middle texture identical to the front face's.
            bool backFaceMiddle = sideIdx == l.Back &&
                _map.Sidedefs[l.Front].Middle == side.Middle;
            // The back face skips a middle texture that the front face already draws with the same
            // name.
            if (!DoomTextures.IsNone(side.Middle) && !backFaceMiddle)
            {
                IndexedImage mid = _tex.GetWall(side.Middle);
                if (mid != null)
                {
                    // The middle texture is limited to the opening shared by both sectors.
                    double lo = Math.Max(sec.Floor, other.Floor);
                    double hi = Math.Min(sec.Ceiling, other.Ceiling);
                    double anchor = l.Has(Linedef.LowerUnpegged) ? lo + mid.Height : hi;
                    double top = anchor + side.YOffset;          // texture top edge in world Z
                    // Example: opening 0 to 128, 64-tall texture, no unpegging, zero offset gives
                    // top 128 and bottom 64, so only the upper half of the opening is covered.
                    double bottom = anchor + side.YOffset - mid.Height;
                    double clampedTop = Math.Min(top, hi);
                    double clampedBottom = Math.Max(bottom, lo);
                    if (clampedTop > clampedBottom)
                        AddWall(Group(-1), side.Middle, sec.Light, a, b, clampedBottom, clampedTop, anchor, side,
                            mid.HasTransparency, false);
                }
            }
        }

        // Picks a texture for the upper wall a door reveals: this side's upper, then the neighbouring
        // textures of the line, then the most common opaque upper/middle texture around both sectors.
        private string MoverUpper(Sidedef side, int otherSideIdx, int sIdx, int oIdx)
        {
            // This side's own upper texture wins whenever it exists.
            if (_tex.GetWall(side.Upper) != null) return side.Upper;
            Sidedef other = _map.Sidedefs[otherSideIdx];
            // Next come the other side's upper, then the lower textures of both sides, in that
            // order.
            foreach (string t in new[] { other.Upper, side.Lower, other.Lower })
                if (_tex.GetWall(t) != null) return t;
            // Votes count opaque upper and middle textures on both sides of every line that
            // touches either sector.
            Dictionary<string, int> votes = new Dictionary<string, int>();
            foreach (Linedef l in _map.Linedefs)
            {
                if (l.Front < 0) continue;
                int f = _map.Sidedefs[l.Front].Sector;
                int b = l.Back >= 0 ? _map.Sidedefs[l.Back].Sector : -1;
                if (f != sIdx && b != sIdx && f != oIdx && b != oIdx) continue;
                Sidedef[] ss = l.Back >= 0
                    ? new[] { _map.Sidedefs[l.Front], _map.Sidedefs[l.Back] }
                    : new[] { _map.Sidedefs[l.Front] };
                foreach (Sidedef s in ss)
                    foreach (string t in new[] { s.Upper, s.Middle })
                        if (_tex.GetWall(t) != null && !_tex.GetWall(t).HasTransparency)
                        { int c; votes.TryGetValue(t, out c); votes[t] = c + 1; }
            }
            // Strictly greater counts win, so ties go to whichever texture the dictionary
            // enumerates first.
            string best = null; int bc = 0;
            foreach (var kv in votes) if (kv.Value > bc) { best = kv.Key; bc = kv.Value; }
            // With no votes, the side's upper name is returned even though it has no texture, and
            // AddWall then emits collision only.
            return best ?? side.Upper;
        }
        /// <summary>
        /// Picks a texture for a lower wall beside a moving floor: this side's lower, then the
        /// line's other textures, then the most common lower texture around both sectors, then an
        /// opaque middle, else the side's lower name.
        /// </summary>
        private string MoverLower(Sidedef side, int otherSideIdx, int sIdx, int oIdx)
        {
            if (_tex.GetWall(side.Lower) != null) return side.Lower;
            Sidedef other = _map.Sidedefs[otherSideIdx];
            foreach (string t in new[] { other.Lower, side.Upper, other.Upper })
                if (_tex.GetWall(t) != null) return t;
            Dictionary<string, int> votes = new Dictionary<string, int>();
            foreach (Linedef l in _map.Linedefs)
            {
                // Only two-sided lines vote, and only with their lower textures.
                if (l.Front < 0 || l.Back < 0) continue;
                int f = _map.Sidedefs[l.Front].Sector, b = _map.Sidedefs[l.Back].Sector;
                if (f != sIdx && b != sIdx && f != oIdx && b != oIdx) continue;
                foreach (Sidedef s in new[] { _map.Sidedefs[l.Front], _map.Sidedefs[l.Back] })
                    if (_tex.GetWall(s.Lower) != null)
                    { int c; votes.TryGetValue(s.Lower, out c); votes[s.Lower] = c + 1; }
            }
            string best = null; int bc = 0;
            foreach (var kv in votes) if (kv.Value > bc) { best = kv.Key; bc = kv.Value; }
            if (best != null) return best;
            // A missing or transparent middle texture is not used; the side's own lower name is
            // returned instead.
            if (_tex.GetWall(side.Middle) == null || _tex.GetWall(side.Middle).HasTransparency)
                return side.Lower;
            return side.Middle;
        }

        /// <summary>
        /// Adds one quad from zBot to zTop along a→b, facing the right side of the line, with
        /// textop as the world height of the texture's top edge. masked marks see-through middle
        /// textures, and collide adds a matching collision quad.
        /// </summary>
        private void AddWall(GeometryGroup g, string tex, int light, D2 a, D2 b, double zBot, double zTop,
            double textop, Sidedef side, bool masked, bool collide)
        {
            // Walls under 0.001 units tall or under 1e-6 units long are dropped entirely,
            // including their collision.
            if (zTop - zBot < 0.001) return;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6) return;
            IndexedImage img = _tex.GetWall(tex);
            // A missing texture skips the visual quad but still lets collision be added below.
            if (img != null)
            {
                // solid walls overlap ceiling/floor heights slightly to
                // close seams against the flats. Masked (midtexture) quads
                // must stay flush with the openings they fill, or their
                // edges stick out.
                double baseY = masked ? zBot : zBot - SeamPad;
                double topY = masked ? zTop : zTop + SeamPad;
                double texH = img.Height, texW = img.Width;
                // u runs across the line from XOffset, one repeat per texture width; a 128-unit
                // line with a 64-wide texture gives u from 0 to 2.
                float u0 = (float)(side.XOffset / texW);
                float u1 = (float)((side.XOffset + len) / texW);
                // v counts down from the anchor: textop 128, topY 128.05, zero offset and texH 128
                // give v1 ≈ 1.0004, and baseY -0.05 gives v0 ≈ -0.0004.
                float v1 = (float)(1.0 - (textop - topY + side.YOffset) / texH);
                float v0 = (float)(1.0 - (textop - baseY + side.YOffset) / texH);
                // Only SW1- or SW2-prefixed textures on switch lines carry the line index; every
                // other surface gets -1.
                int lineForThisSurface = _switchLines.Contains(_curLine) &&
                    (tex.StartsWith("SW1") || tex.StartsWith("SW2")) ? _curLine : -1;
                Surface s = g.Get(tex, false, light, masked, 4, lineForThisSurface);
                int v = s.Verts.Count;
                s.Verts.Add(P(a.X, a.Y, baseY)); s.Uvs.Add(new V2(u0, v0));
                s.Verts.Add(P(b.X, b.Y, baseY)); s.Uvs.Add(new V2(u1, v0));
                s.Verts.Add(P(b.X, b.Y, topY)); s.Uvs.Add(new V2(u1, v1));
                s.Verts.Add(P(a.X, a.Y, topY)); s.Uvs.Add(new V2(u0, v1));
                // Single-sided face: front faces the right side of the line.
                // Right normal of a→b is (dy, 0, -dx) in world.
                V3 n = new V3((float)dy, 0, (float)(-dx));
                // Both triangles use the right-hand normal, so the quad's front faces the side
                // this face belongs to.
                AddTri(s.Verts, s.Tris, v + 0, v + 1, v + 2, n);
                AddTri(s.Verts, s.Tris, v + 0, v + 2, v + 3, n);
            }
            if (collide) AddWallCollision(g, a, b, zBot, zTop);
        }

        /// <summary>
        /// Adds a collision quad in both windings, so it blocks from either side; blockOnly is
        /// passed to GetCollision to pick the chunk.
        /// </summary>
        private void AddWallCollision(GeometryGroup g, D2 a, D2 b, double zBot, double zTop, bool blockOnly = false)
        {
            CollisionChunk c = g.GetCollision(4, blockOnly);
            int v = c.Verts.Count;
            c.Verts.Add(P(a.X, a.Y, zBot));
            c.Verts.Add(P(b.X, b.Y, zBot));
            c.Verts.Add(P(b.X, b.Y, zTop));
            c.Verts.Add(P(a.X, a.Y, zTop));
            int[] idx = { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 }; // both windings: actors approach from either side
            foreach (int i in idx) c.Tris.Add(v + i);
        }

        // --- SectorAt ---
        public int SectorAt(double x, double y)
        {
            // Without nodes, every point maps to subsector 0's sector, or -1 when there are no
            // subsectors.
            if (_map.Nodes.Count == 0) return _map.Subsectors.Count > 0 ? _map.SubsectorSector(0) : -1;
            int child = _map.Nodes.Count - 1;
            while ((child & Node.SubsectorBit) == 0)
            {
                Node n = _map.Nodes[child];
                // Same side test as Clip: a value at or below zero goes right, so points on a
                // partition match Walk's right-hand cell.
                double cross = n.DX * (y - n.Y) - n.DY * (x - n.X);
                child = cross <= 0 ? n.RightChild : n.LeftChild;
            }
            // The loop ends only at a leaf, so the result is always the sector of some subsector.
            return _map.SubsectorSector(child & ~Node.SubsectorBit);
        }

        /// <summary>
        /// Double-precision 2D point in map units, used for clipping and sealing before P converts
        /// it.
        /// </summary>
        private struct D2
        {
            public double X, Y;
            public D2(double x, double y) { X = x; Y = y; }
        }

        // Points stored in the grid cells covering the segment's bounding box, with one cell of margin.
        private static IEnumerable<D2> AlongSegment(Dictionary<long, List<D2>> grid, D2 a, D2 b, double cell)
        {
            // minCx..maxCx is the X cell range and minCy..maxCy the Y cell range, each widened by one cell;
            // a segment from (10, 10) to (130, 20) with 64-unit cells scans X cells -1..3 and Y
            // cells -1..1.
            int minCx = (int)Math.Floor(Math.Min(a.X, b.X) / cell) - 1;
            int maxCx = (int)Math.Floor(Math.Max(a.X, b.X) / cell) + 1;
            int minCy = (int)Math.Floor(Math.Min(a.Y, b.Y) / cell) - 1;
            int maxCy = (int)Math.Floor(Math.Max(a.Y, b.Y) / cell) + 1;
            for (int cx = minCx; cx <= maxCx; cx++)
                for (int cy = minCy; cy <= maxCy; cy++)
                {
                    List<D2> cand;
                    if (!grid.TryGetValue(GridKey(cx, cy), out cand)) continue;
                    foreach (D2 o in cand) yield return o;
                }
        }

        /// <summary>
        /// Returns the contents of the 3×3 cell block around p, so points up to two cells away can
        /// appear; callers apply their own distance test.
        /// </summary>
        private static IEnumerable<D2> Near(Dictionary<long, List<D2>> grid, D2 p, double cell)
        {
            int gx = (int)Math.Floor(p.X / cell);
            int gy = (int)Math.Floor(p.Y / cell);
            for (int cx = gx - 1; cx <= gx + 1; cx++)
                for (int cy = gy - 1; cy <= gy + 1; cy++)
                {
                    List<D2> cand;
                    if (!grid.TryGetValue(GridKey(cx, cy), out cand)) continue;
                    foreach (D2 o in cand) yield return o;
                }
        }
    }
}
