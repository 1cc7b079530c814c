/*
 * Plain containers with no logic that hold a built level for the renderer and game code: geometry
 * groups, doors, floor movers, line triggers and the player start.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    /// <summary>
    /// One door's sector, its ceiling heights, its motion and the lines that trigger it, used to
    /// drive the door at runtime.
    /// </summary>
    public sealed class DoorInfo
    {
        public int Sector;
        public int ClosedCeiling;     // ceiling height when shut
        public int InitialCeiling;    // ceiling height at level start
        public int FloorHeight;       // bottom of the open gap
        public int OpenCeiling;       // top of the open gap
        public bool Remote;           // triggered by a special line, not by use
        public float Speed;           // units/second the ceiling travels
        public bool StayOpen;         // opens once and stays
        public DoorKey Key;           // a locked door refuses without its key
        /// <summary>
        /// Linedef indices that operate this door.
        /// </summary>
        public readonly List<int> TriggerLines = new List<int>();
        // Secret linedefs of the door.
        public readonly HashSet<int> SecretLines = new HashSet<int>();
    }

    /// <summary>
    /// One moving-floor sector: its starting floor and the range every line's destination covers.
    /// </summary>
    public sealed class FloorMoverInfo
    {
        public int Sector;
        public int Original, Low, High;
    }

    // Doom geometry baked for the renderer: the geometry groups, the doors,
    // the floor movers, the line triggers and the player start.
    public sealed class LevelGeometry
    {
        public V3 PlayerStart;
        public float PlayerStartAngleDeg;
        public readonly List<GeometryGroup> Groups = new List<GeometryGroup>();
        public readonly List<DoorInfo> Doors = new List<DoorInfo>();
        public List<FloorMoverInfo> FloorMovers = new List<FloorMoverInfo>();
        public List<LineTrigger> Triggers = new List<LineTrigger>();
        public float MinY, MaxY;
        public float MetersPerUnit;
        /// <summary>
        /// Counts kept for the build: subsector polygons made and subsectors skipped.
        /// </summary>
        public int SubsectorPolys, SkippedSubsectors;
    }
}
