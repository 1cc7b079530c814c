/*
 * Plain value types for positions, directions and texture coordinates, with the subtraction, cross
 * product and dot product that geometry building uses.
 */
namespace DoomLoader.Doom
{
    // LevelGeometry's flat data types.
    public struct V3
    {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        /// <summary>
        /// Standard right-handed component formula; the result is perpendicular to both inputs.
        /// </summary>
        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    }
    public struct V2 { public float U, V; public V2(float u, float v) { U = u; V = v; } }
}
