/*
 * Describes one linedef's resolved action: what fires it, what it does, which sectors it moves and
 * to what heights, plus exit and teleport details. Only the fields that matter for its Action are
 * filled; the rest keep their defaults.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    /// <summary>
    /// A line trigger's behavior, resolved once at map load. Shared between the world builder and
    /// the play simulation so the two cannot disagree about which linedef does what.
    /// </summary>
    public sealed class LineTrigger
    {
        public int Line;            // doom linedef index
        public int Special;
        public TriggerKind Kind;
        public TriggerAction Action;

        // floor movers
        public bool Lift;           // floor mover is a lift
        public float Speed;         // mover speed, doom units per second

        // doors
        public DoorAction Door;
        public DoorKey Key;         // key needed to use the line

        // tagged sectors the trigger acts on
        public readonly List<int> Sectors = new List<int>();

        // sector index -> doom floor height the floor mover travels to
        public readonly Dictionary<int, int> FloorTarget = new Dictionary<int, int>();

        // exits and teleports
        public bool SecretExit;     // exit goes to the secret level
        /// <summary>
        /// Specials.Analyze leaves HasDest false and the destination fields at zero.
        /// </summary>
        public bool HasDest;        // teleport has a destination spot
        public int DestX, DestY;    // doom-space destination position
        public int DestAngle;       // destination facing
        public int DestFloor;       // destination sector floor height
        public bool MonsterOnly;    // special 125/126 (monster-only teleports)

        // teleports and walk-triggered 4/10/88 can be used by monsters
        public bool MonstersUse => Action == TriggerAction.Teleport ||
            IsWalk && (Special == 4 || Special == 10 || Special == 88);

        /// <summary>
        /// IsWalk is simply the negation, so any Kind other than the two switch kinds counts as
        /// walk. Repeats is true for the two repeating kinds only.
        /// </summary>
        public bool IsSwitch => Kind == TriggerKind.SwitchOnce || Kind == TriggerKind.SwitchRepeat;
        public bool IsWalk => !IsSwitch;
        public bool Repeats => Kind == TriggerKind.WalkRepeat || Kind == TriggerKind.SwitchRepeat;
    }
}
