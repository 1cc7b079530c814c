/*
 * Batches level geometry. GeometryGroup.Get hands out the open Surface for a given texture, flat,
 * light, masked and line combination, and GetCollision hands out an open collision chunk of one
 * kind. Each starts a new batch when adding the promised number of vertices would pass MaxVerts.
 * Callers must pass the vertex count before appending, because this is the only place the limit is
 * checked.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    // One drawing surface: a wall piece, a flat, or a strip of linedef art.
    // Grouped by (texture, flat, lighting, masked, line) so the built geometry
    // has a handful of materials instead of one per surface.
    //
    // LevelGeometry's building types: the surface accumulator, the
    // collision chunks, and a geometry group.
    public sealed class Surface
    {
        // Vertex limit per surface and per collision chunk, under the
        // 16-bit mesh index ceiling.
        public const int MaxVerts = 64000;
        public string Texture;
        public bool IsFlat;
        public bool Masked;
        public int Light;
        public int Line = -1;   // source linedef for line surfaces (button plates)
        public readonly List<V3> Verts = new List<V3>();
        public readonly List<V2> Uvs = new List<V2>();
        /// <summary>
        /// Triangle indices into this surface's own Verts, three per triangle.
        /// </summary>
        public readonly List<int> Tris = new List<int>();
    }
    public sealed class CollisionChunk
    {
        public bool BlockOnly;   // invisible blocker (BLOCK_MONSTERS linedef) vs solid wall/floor/ceiling
        public readonly List<V3> Verts = new List<V3>();
        public readonly List<int> Tris = new List<int>();
    }

    public sealed class GeometryGroup
    {
        public int OwnerSector = -1;     // floor if it belongs to this sector, else -1
        public bool IsFloor;            // true: floor surface, false: ceiling surface
        public string Name = "Static";  // geometry GameObject name (floor N / ceiling N / static)
        public readonly List<Surface> Surfaces = new List<Surface>();
        public readonly List<CollisionChunk> Collision = new List<CollisionChunk>();
        /// <summary>
        /// The latest surface for each key. Filled surfaces stay in Surfaces but drop out of this
        /// map.
        /// </summary>
        private readonly Dictionary<string, Surface> _open = new Dictionary<string, Surface>();

        public Surface Get(string tex, bool flat, int light, bool masked, int extraVerts, int line = -1)
        {
            // All five properties go into one string key, so surfaces that differ in any of them
            // never share a batch.
            string key = tex + "|" + flat + "|" + light + "|" + masked + "|" + line;
            Surface s;
            // When the open surface would pass MaxVerts, a fresh one replaces it under the same
            // key, so the same texture can span several surfaces.
            if (!_open.TryGetValue(key, out s) || s.Verts.Count + extraVerts > Surface.MaxVerts)
            {
                s = new Surface { Texture = tex, IsFlat = flat, Light = light, Masked = masked, Line = line };
                Surfaces.Add(s);
                _open[key] = s;
            }
            return s;
        }

        // Reuses a collision chunk of the same kind with room left, else
        // opens a new one.
        public CollisionChunk GetCollision(int extraVerts, bool blockOnly = false)
        {
            // Searches newest first. Any chunk of the right kind that still has room is reused,
            // even an older one.
            for (int i = Collision.Count - 1; i >= 0; i--)
                if (Collision[i].BlockOnly == blockOnly && Collision[i].Verts.Count + extraVerts <= Surface.MaxVerts)
                    return Collision[i];
            CollisionChunk c = new CollisionChunk { BlockOnly = blockOnly };
            Collision.Add(c);
            return c;
        }
    }
}
