/*
 * Loading and building a map as the plug-in does (DoomMap.Load, LevelGeometryBuilder, SectorAt),
 * one floor mover per moving sector, and the line flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    public class LevelTests
    {
        const float Mpu = 1f / 32f;

        [Fact]
        public void Map01BuildsWithDoorsMoversAndTriggers()
        {
            var wad = new WadFile(Iwad.Doom2);
            DoomMap map = DoomMap.Load(wad, "MAP01");
            var builder = new LevelGeometryBuilder(map, new DoomTextures(wad), Mpu);
            LevelGeometry geo = builder.Build();
            Assert.Contains(geo.Groups, g => g.Name == "Static" && g.Surfaces.Count > 0 && g.Collision.Count > 0);
            Assert.Contains(geo.Triggers, t => t.Action == TriggerAction.Exit && !t.SecretExit);
            Assert.Contains(geo.Triggers, t => t.Lift);
            // Every door and mover gets its group; every trigger's sector its door or floor mover.
            Assert.All(geo.Doors, d => Assert.Contains(geo.Groups, g => g.Name == "Sector_" + d.Sector));
            Assert.All(geo.FloorMovers, f => Assert.Contains(geo.Groups, g => g.Name == "Floor_" + f.Sector));
            foreach (LineTrigger t in geo.Triggers.Where(t => t.Action == TriggerAction.Door || t.Action == TriggerAction.Floor))
                Assert.All(t.Sectors, s => Assert.True(t.Action == TriggerAction.Door ? geo.Doors.Exists(d => d.Sector == s)
                    : geo.FloorMovers.Exists(f => f.Sector == s && t.FloorTarget[s] >= f.Low && t.FloorTarget[s] <= f.High)));
            Thing start = map.FindPlayerStart();
            int floor = map.Sectors[builder.SectorAt(start.X, start.Y)].Floor;
            Assert.Equal(new V3(start.X * Mpu, floor * Mpu, start.Y * Mpu), geo.PlayerStart);

            // SectorAt: one unit right of a wall's middle is the wall's front sector.
            foreach (Linedef l in map.Linedefs.Where(l => l.Back < 0))
            {
                Vertex a = map.Vertices[l.V1], b = map.Vertices[l.V2];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                if (len >= 16) Assert.Equal(map.Sidedefs[l.Front].Sector, builder.SectorAt((a.X + b.X) / 2 + dy / len, (a.Y + b.Y) / 2 - dx / len));
            }
        }

        // Sector 0 (floor 0, ceiling 128) in front of the line x = 64 and sector 1 (floor 32,
        // ceiling 64, tag 1) behind it.
        static DoomMap TwoRooms(int flags, string upper)
        {
            var m = new DoomMap { Name = "TEST" };
            m.Vertices.Add(new Vertex { X = 64, Y = 0 });
            m.Vertices.Add(new Vertex { X = 64, Y = 64 });
            m.Sectors.Add(new Sector { Ceiling = 128, FloorTex = "-", CeilingTex = "-" });
            m.Sectors.Add(new Sector { Floor = 32, Ceiling = 64, FloorTex = "-", CeilingTex = "-", Tag = 1 });
            m.Sidedefs.Add(new Sidedef { Upper = upper, Lower = "-", Middle = "-", Sector = 0 });
            m.Sidedefs.Add(new Sidedef { Upper = "-", Lower = "-", Middle = "-", Sector = 1 });
            m.Linedefs.Add(new Linedef { V1 = 0, V2 = 1, Flags = flags | 4, Front = 0, Back = 1 });
            m.Segs.Add(new Seg { V1 = 0, V2 = 1 });
            m.Subsectors.Add(new Subsector { SegCount = 1 });
            return m;
        }

        [Fact]
        public void BlockingAndUpperUnpeggedLineFlags()
        {
            var tex = new DoomTextures(new WadFile(Iwad.Doom2));
            string upper = tex.WallOrder.First(n => tex.GetWall(n).Height == 128);
            foreach (bool set in new[] { false, true })
            {
                // Doom's linedef flag bits: 1 blocks, 4 is two-sided, 8 unpegs the upper texture.
                GeometryGroup g = new LevelGeometryBuilder(TwoRooms(set ? 1 | 8 : 0, upper), tex, Mpu).Build().Groups.Single(x => x.Name == "Static");
                // The upper wall spans 64..128 (+0.05 seam pad): unpegged, the texture hangs from
                // this ceiling; pegged, it rests on the lower one.
                Assert.Equal(set ? 1 + 0.05 / 128 : 64.05 / 128, g.Surfaces.Single(s => s.Texture == upper).Uvs[2].V, 4);
                // Blocking adds an invisible wall over the opening, 32..64.
                CollisionChunk block = g.Collision.SingleOrDefault(c => c.BlockOnly);
                Assert.Equal(set ? new[] { 32 * Mpu, 64 * Mpu } : null, block?.Verts.Select(v => v.Y).Distinct().OrderBy(y => y).ToArray());
            }
        }

        [Fact]
        public void LinesMovingOneFloorShareItsMover()
        {
            DoomMap map = TwoRooms(0, "-");
            map.Linedefs[0].Special = 23;   // switch: down to the lowest neighbour floor, 0
            map.Linedefs[0].Tag = 1;
            map.Linedefs.Add(new Linedef { V1 = 0, V2 = 1, Front = 0, Back = 1, Special = 5, Tag = 1 });   // walk: up to the lowest ceiling, 64
            map.Linedefs.Add(new Linedef { V1 = 0, V2 = 1, Front = 0, Back = 1, Special = 23, Tag = 2 });  // tags no sector
            Specials.Analyze(map, out List<FloorMoverInfo> movers, out List<LineTrigger> triggers);
            FloorMoverInfo f = Assert.Single(movers);
            Assert.Equal(new[] { 1, 32, 0, 64 }, new[] { f.Sector, f.Original, f.Low, f.High });
            Assert.Equal(new[] { (TriggerKind.SwitchOnce, 0), (TriggerKind.WalkOnce, 64) }, triggers.Select(t => (t.Kind, t.FloorTarget[1])));
        }
    }
}
