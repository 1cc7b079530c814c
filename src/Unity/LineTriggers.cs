/*
 * Fires a level's line actions from the player's head movement, the player's hands and a polled
 * list of live monsters, and throws switch textures between their SW1 and SW2 lumps. Init must run
 * first: it copies the triggers, floor movers and doors, indexes switch renderers by line number
 * from their names, and re-applies already used lines when the same map is loaded again. Each
 * frame Update flips back expired switches, ticks the monsters, then tests every live trigger
 * against the head's path or the hands' reach and hands hits to Fire. The player path and the
 * monster path both read and write the used-line set, so a line spent by either is spent for both.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FistVR;
using UnityEngine;

namespace DoomLoader.Unity
{
    /// <summary>
    /// Fires the level's line specials. The player sets off walk-over lines by
    /// crossing them and switches by touching them with a hand. Monsters set
    /// off lines by crossing them, and are steered towards teleporters when
    /// they have no path to the player. Switch lines flip their wall textures
    /// between SW1 and SW2.
    /// </summary>
    public sealed class LineTriggers : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Init, which logs through it without a null check.
        /// </summary>
        public BepInEx.Logging.ManualLogSource Log;
        /// <summary>Distance a hand has to come within of a line to use it, in
        /// world units.</summary>
        public float TouchRange = 0.15f;
        /// <summary>
        /// Receives the trigger's SecretExit flag; an exit line counts as fired even when this is
        /// null.
        /// </summary>
        public System.Action<bool> OnExit;
        /// <summary>
        /// Used only for the player's teleport lines; while it is null those lines never fire,
        /// whereas monster teleports move the monster directly.
        /// </summary>
        public System.Action<DoomLoader.Doom.LineTrigger> OnTeleport;
        /// <summary>Builds a wall material for a texture name and light level,
        /// for switch texture flips.</summary>
        public System.Func<string, int, Material> MaterialFor;
        /// <summary>
        /// When false, keyed doors open without asking DoorController.Player for the key.
        /// </summary>
        public bool RequireKeys;

        /// <summary>
        /// Linedefs, vertices, sidedefs and sectors are looked up by index in this map.
        /// </summary>
        private DoomLoader.Doom.DoomMap _map;
        private readonly List<DoomLoader.Doom.LineTrigger> _triggers =
            new List<DoomLoader.Doom.LineTrigger>();
        /// <summary>
        /// Keyed by sector number; Init copies the caller's entries into this dictionary.
        /// </summary>
        private readonly Dictionary<int, FloorMover> _movers = new Dictionary<int, FloorMover>();
        private readonly Dictionary<int, DoorController> _doors =
            new Dictionary<int, DoorController>();
        /// <summary>
        /// Line numbers of one-shot lines that have fired. They survive Init while the map name
        /// stays the same, and are cleared by ResetUsed or by a different map name.
        /// </summary>
        private readonly HashSet<int> _used = new HashSet<int>();
        /// <summary>
        /// Line number to the Time.time before which that switch ignores hands.
        /// </summary>
        private readonly Dictionary<int, float> _cooldown = new Dictionary<int, float>();
        private Transform _root;
        /// <summary>
        /// World units per map unit: map coordinates are multiplied by this to place things under
        /// the root and divided by it to read positions back.
        /// </summary>
        private float _s;
        private bool _havePrev;
        /// <summary>
        /// Head position in map coordinates from the last frame; only valid while _havePrev is set.
        /// </summary>
        private Vector2 _prev;
        private string _mapName;

        /// <summary>Live monsters, consulted for monster-activated lines.</summary>
        public System.Func<List<MonsterManager.MonsterHandle>> Monsters;
        private readonly Dictionary<int, List<SwitchPart>> _switchParts =
            new Dictionary<int, List<SwitchPart>>();
        /// <summary>
        /// Pairs of (time to flip back, line number) for repeatable switches that are showing their
        /// thrown texture.
        /// </summary>
        private readonly List<KeyValuePair<float, int>> _flipBack =
            new List<KeyValuePair<float, int>>();
        /// <summary>
        /// Keyed by each monster handle's Key; entries for monsters no longer listed are dropped.
        /// </summary>
        private readonly Dictionary<object, MonsterTrack> _tracks =
            new Dictionary<object, MonsterTrack>();
        /// <summary>
        /// Gates UpdateMonsters to one pass per 0.1 seconds.
        /// </summary>
        private float _nextMonsterTick;

        /// <summary>
        /// Until this runs, _root is null and Update does nothing; calling it again replaces all
        /// triggers, movers, doors and switch parts.
        /// </summary>
        public void Init(DoomLoader.Doom.DoomMap map, DoomLoader.Doom.LevelGeometry geo,
            Transform root, float s,
            Dictionary<int, FloorMover> movers, Dictionary<int, DoorController> doors)
        {
            _map = map;
            _root = root;
            _s = s;
            _triggers.Clear();
            _triggers.AddRange(geo.Triggers);
            _movers.Clear();
            foreach (var kv in movers) _movers[kv.Key] = kv.Value;
            _doors.Clear();
            foreach (var kv in doors) _doors[kv.Key] = kv.Value;
            _cooldown.Clear();
            _flipBack.Clear();
            // Without this, the first frame would draw a walk path from the position on the
            // previous level.
            _havePrev = false;
            // switch lines' wall renderers are named Switch_<line>|<texture>|<light>:
            _switchParts.Clear();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.name.StartsWith("Switch_")) continue;
                // For a name such as "Switch_12|SW1X|160", Substring(7) drops the "Switch_" prefix
                // and the split gives ["12", "SW1X", "160"]; names with fewer fields or a
                // non-numeric line or light are skipped.
                var f = r.name.Substring(7).Split('|');
                int line, light;
                if (f.Length < 3 || !int.TryParse(f[0], out line)
                    || !int.TryParse(f[2], out light)) continue;
                List<SwitchPart> parts;
                if (!_switchParts.TryGetValue(line, out parts))
                    _switchParts[line] = parts = new List<SwitchPart>();
                parts.Add(new SwitchPart { R = r, Tex = f[1], Light = light });
            }
            // lines that were used stay used when the level is reloaded, and
            // lines that were switched on stay switched on (raised floors and
            // opened doors) until a different map is played:
            if (_mapName != map.Name) { _used.Clear(); _mapName = map.Name; }
            else
            {
                foreach (var t in _triggers)
                    if (_used.Contains(t.Line))
                    {
                        // The switch parts were just rebuilt from renderer names, so each used
                        // line is flipped once from the texture its name records.
                        FlipSwitch(t.Line);
                        // Non-lift floors jump straight to their target; lift floors are left
                        // where they are.
                        if (t.Action == DoomLoader.Doom.TriggerAction.Floor && !t.Lift)
                            foreach (int sec in t.Sectors)
                            {
                                FloorMover mv;
                                if (_movers.TryGetValue(sec, out mv))
                                    mv.SnapTo(t.FloorTarget[sec]);
                            }
                        if (t.Action == DoomLoader.Doom.TriggerAction.Door)
                            foreach (int sec in t.Sectors)
                            {
                                DoorController d;
                                if (_doors.TryGetValue(sec, out d))
                                    d.Remote(t.Door, 10000);
                            }
                    }
            }
            // Every trigger that is not a switch is counted as walk-over here, monster-only lines
            // included.
            int sw = 0, walk = 0;
            foreach (var t in _triggers) { if (t.IsSwitch) sw++; else walk++; }
            Log.LogInfo(_triggers.Count + " line triggers (" + sw + " switches, "
                + walk + " walk-over), " + _movers.Count + " moving floors, "
                + _doors.Count + " doors.");
        }

        /// <summary>
        /// _used and _mapName are kept, so a later Init with the same map restores the spent lines.
        /// </summary>
        public void Clear()
        {
            _triggers.Clear();
            _movers.Clear();
            _doors.Clear();
            _root = null;
        }

        /// <summary>
        /// Forgetting the map name as well makes the next Init start with every line live.
        /// </summary>
        public void ResetUsed() { _used.Clear(); _mapName = null; }
        /// <summary>
        /// The next Update records a new starting point without testing any crossing, for use after
        /// the player is moved by other means.
        /// </summary>
        public void ResetPath() { _havePrev = false; }

        /// <summary>
        /// Height is dropped. With _s = 0.03, a point at local (0.6, y, 1.2) maps to (20, 40).
        /// </summary>
        private Vector2 DoomXY(Vector3 world)
        {
            // Map coordinates of a world point, relative to the level root:
            var l = _root.InverseTransformPoint(world);
            return new Vector2(l.x / _s, l.z / _s);
        }

        private void Update()
        {
            if (_root == null) return;
            var body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return;
            // switches thrown back once they've been left switched on a while:
            for (int i = _flipBack.Count - 1; i >= 0; i--)
                if (UnityEngine.Time.time >= _flipBack[i].Key)
                {
                    FlipSwitch(_flipBack[i].Value);
                    _flipBack.RemoveAt(i);
                }
            UpdateMonsters();
            var now = DoomXY(body.Head.position);
            // Movement of under 2 world units since the last frame counts as walking; a larger
            // jump crosses nothing. With _s = 0.03, a 50-unit step is 1.5 world units and still
            // counts.
            bool walked = _havePrev && (now - _prev).magnitude * _s < 2f;
            var mov = GM.CurrentMovementManager;
            foreach (var trig in _triggers)
            {
                // Used lines stay inert for the player, as do lines only monsters can set off.
                if (_used.Contains(trig.Line) || trig.MonsterOnly) continue;
                var l = _map.Linedefs[trig.Line];
                var va = _map.Vertices[l.V1];
                var vb = _map.Vertices[l.V2];
                var A = new Vector2((float)va.X, (float)va.Y);
                var B = new Vector2((float)vb.X, (float)vb.Y);
                bool go = false;
                if (trig.IsWalk)
                {
                    go = walked && SegmentsCross(_prev, now, A, B);
                    // Teleporter lines only fire when crossed from one side:
                    if (go && trig.Action == DoomLoader.Doom.TriggerAction.Teleport
                        && Cross(B - A, _prev - A) >= 0) go = false;
                }
                else if (mov != null && mov.Hands != null)
                {
                    float until;
                    // A switch still cooling down is skipped, hands included.
                    if (_cooldown.TryGetValue(trig.Line, out until)
                        && UnityEngine.Time.time < until) continue;
                    foreach (var h in mov.Hands)
                    {
                        if (h == null) continue;
                        // Distance is measured in map units and scaled to world units; with _s =
                        // 0.03 the default 0.15 reach is 5 map units.
                        if (DistToSegment(DoomXY(h.transform.position), A, B)
                            * _s < TouchRange)
                        { go = true; break; }
                    }
                }
                if (!go) continue;
                // at the line's midpoint, at head height:
                var where = _root.TransformPoint(
                    new Vector3((A.x + B.x) * 0.5f * _s, 0, (A.y + B.y) * 0.5f * _s));
                where.y = body.Head.position.y;
                var fired = Fire(trig, where);
                if (trig.IsSwitch)
                {
                    // Set whether or not anything happened, so a hand left on the switch retries
                    // at most once a second.
                    _cooldown[trig.Line] = UnityEngine.Time.time + 1.0f;
                    // A one-shot switch clicks and flips even when nothing moved; a repeatable
                    // switch that did nothing stays silent and unflipped.
                    if (fired || !trig.Repeats)
                    {
                        // the switch clicks and its wall lump flips to the other
                        // texture; a repeatable switch is thrown back after a
                        // second:
                        DoomSfx.Play(trig.Action == DoomLoader.Doom.TriggerAction.Exit
                            ? "DSSWTCHX" : "DSSWTCHN", where);
                        FlipSwitch(trig.Line);
                        if (trig.Repeats)
                            _flipBack.Add(new KeyValuePair<float, int>(
                                UnityEngine.Time.time + 1.0f, trig.Line));
                    }
                }
                // A one-shot line that achieved nothing, such as a locked door, stays live for
                // another try.
                if (!trig.Repeats && fired) _used.Add(trig.Line);
                if (fired)
                    Log.LogInfo("Line " + trig.Line + " (special " + trig.Special + ", "
                        + trig.Action + ") used");
                // The player has been moved; start the walk path afresh.
                if (fired && trig.Action == DoomLoader.Doom.TriggerAction.Teleport)
                {
                    // Returning here skips the remaining triggers and the _prev update, so the
                    // next frame begins a fresh path from the arrival point.
                    _havePrev = false;
                    return;
                }
            }
            _prev = now;
            _havePrev = true;
        }

        private void UpdateMonsters()
        {
            if (Monsters == null || UnityEngine.Time.time < _nextMonsterTick) return;
            _nextMonsterTick = UnityEngine.Time.time + 0.1f;
            var body = GM.CurrentPlayerBody;
            // Keys seen this tick are collected to prune tracks of monsters that have gone.
            var all = Monsters.Invoke();
            var now = new HashSet<object>();
            foreach (var h in all)
            {
                now.Add(h.Key);
                var feet = DoomXY(h.Feet);
                MonsterTrack tr;
                if (!_tracks.TryGetValue(h.Key, out tr))
                {
                    // A monster's first tick only records its position, so it can never cross a
                    // line on arrival.
                    _tracks[h.Key] = new MonsterTrack { Prev = feet };
                    continue;
                }
                bool moved = false;
                // A large jump between ticks is a displacement, not a walk:
                if ((feet - tr.Prev).magnitude * _s < 3f)
                    foreach (var trig in _triggers)
                    {
                        if (!trig.MonstersUse || _used.Contains(trig.Line)) continue;
                        Vector2 A, B;
                        LineEnds(trig.Line, out A, out B);
                        if (!SegmentsCross(tr.Prev, feet, A, B)) continue;
                        // Other specials fire at the line's midpoint, one unit above the monster's
                        // feet, and checking goes on to the remaining lines.
                        if (trig.Action != DoomLoader.Doom.TriggerAction.Teleport)
                        {
                            var where = _root.TransformPoint(new Vector3(
                                (A.x + B.x) * 0.5f * _s, 0, (A.y + B.y) * 0.5f * _s));
                            where.y = h.Feet.y + 1f;
                            bool f = Fire(trig, where);
                            if (f && !trig.Repeats) _used.Add(trig.Line);
                            if (f)
                                Log.LogInfo("Line " + trig.Line + " (special " + trig.Special
                                    + ") set off by a monster");
                            continue;
                        }
                        // A teleporter is only used when crossed from one side,
                        // and only onto unoccupied ground:
                        if (!trig.HasDest || Cross(B - A, tr.Prev - A) >= 0
                            || !DestFree(trig, h, all, body)) continue;
                        var from = h.Feet;
                        // Destination is in map units, with DestFloor as the height, scaled into
                        // world space under the root.
                        var to = _root.TransformPoint(new Vector3(trig.DestX * _s,
                            trig.DestFloor * _s, trig.DestY * _s));
                        h.Teleport(to, trig.DestAngle);
                        TeleportFog.Spawn(from);
                        TeleportFog.Spawn(to);
                        DoomSfx.Play("DSTELEPT", from);
                        DoomSfx.Play("DSTELEPT", to);
                        if (!trig.Repeats) _used.Add(trig.Line);
                        // The next segment starts from the arrival point so the teleport itself
                        // cannot cross lines; the lure is reset and the loop ends, so at most one
                        // teleport happens per tick.
                        tr.Prev = new Vector2(trig.DestX, trig.DestY);
                        tr.LureLine = -1;
                        tr.LureBack = false;
                        moved = true;
                        break;
                    }
                if (!moved) tr.Prev = feet;
                // Only awake monsters that were not just teleported are steered.
                if (!moved && h.Awake) Lure(h, tr, body);
            }
            // A count check avoids building the removal list on ticks when no monster has gone.
            if (_tracks.Count > now.Count)
            {
                var gone = new List<object>();
                foreach (var k in _tracks.Keys) if (!now.Contains(k)) gone.Add(k);
                foreach (var k in gone) _tracks.Remove(k);
            }
        }

        /// <summary>
        /// An awake monster with no complete path to the player heads for the
        /// nearest teleporter it can reach whose destination has a path to the
        /// player: first to the entrance side of the line, then across it.
        /// </summary>
        private void Lure(MonsterManager.MonsterHandle h, MonsterTrack tr, FVRPlayerBody body)
        {
            if (h.Agent == null || !h.Agent.enabled || !h.Agent.isOnNavMesh
                || body == null || body.Head == null) return;
            // Path searches are throttled to once a second per monster.
            if (UnityEngine.Time.time < tr.NextLure) return;
            UnityEngine.AI.NavMeshHit hit;
            tr.NextLure = UnityEngine.Time.time + 1f;
            // A lure line, once chosen, is kept without re-testing the player path until a
            // teleport or a failed navmesh sample clears it.
            if (tr.LureLine < 0)
            {
                // A complete path to the player: nothing to lure it to then:
                UnityEngine.AI.NavMeshHit player;
                // Looks for navmesh 1.4 units below the head, within 3 units; without it there is
                // nothing to path to.
                if (!MonsterManager.Sample(body.Head.position - Vector3.up * 1.4f,
                        out player, 3f))
                    return;
                var path = new UnityEngine.AI.NavMeshPath();
                if (UnityEngine.AI.NavMesh.CalculatePath(h.Agent.nextPosition,
                        player.position, UnityEngine.AI.NavMesh.AllAreas, path)
                    && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
                    return;
                float best = float.MaxValue;
                foreach (var t in _triggers)
                {
                    if (!t.MonstersUse || !t.HasDest || _used.Contains(t.Line)) continue;
                    var entry = LurePoint(t.Line, false);
                    float d = (entry - h.Feet).magnitude;
                    // World distance from the feet to the entry point; a teleporter farther than
                    // 40 units or than the best so far is skipped, so on a tie the later line
                    // wins.
                    if (d > best || d > 40f) continue;
                    var there = new UnityEngine.AI.NavMeshPath();
                    // The entry point must be on navmesh within 1 unit and fully reachable from
                    // the agent's position.
                    if (!MonsterManager.Sample(entry, out hit, 1f)
                        || !UnityEngine.AI.NavMesh.CalculatePath(h.Agent.nextPosition,
                            hit.position, UnityEngine.AI.NavMesh.AllAreas, there)
                        || there.status != UnityEngine.AI.NavMeshPathStatus.PathComplete)
                        continue;
                    // ...and the destination must have a path to the player:
                    var dest = _root.TransformPoint(new Vector3(t.DestX * _s,
                        t.DestFloor * _s, t.DestY * _s));
                    // The destination must lie on navmesh within 2 units.
                    if (!MonsterManager.Sample(dest, out hit, 2f)) continue;
                    var back = new UnityEngine.AI.NavMeshPath();
                    if (!UnityEngine.AI.NavMesh.CalculatePath(hit.position,
                            player.position, UnityEngine.AI.NavMesh.AllAreas, back)
                        || back.status != UnityEngine.AI.NavMeshPathStatus.PathComplete)
                        continue;
                    best = d;
                    tr.LureLine = t.Line;
                    tr.LureBack = false;
                }
                // No usable teleporter leaves the monster alone until the next search.
                if (tr.LureLine < 0) return;
            }
            var goal = LurePoint(tr.LureLine, tr.LureBack);
            // Within 0.6 units of the entry point the goal moves to the far side, so the monster
            // walks across the line and its next tick sees the crossing.
            if (!tr.LureBack && (goal - h.Feet).magnitude < 0.6f)
            {
                tr.LureBack = true;
                goal = LurePoint(tr.LureLine, true);
            }
            // A goal off the navmesh drops the lure, and a new search runs a second later.
            if (MonsterManager.Sample(goal, out hit, 1f))
                h.Steer(hit.position);
            else
                tr.LureLine = -1;
        }

        private void LineEnds(int line, out Vector2 A, out Vector2 B)
        {
            var l = _map.Linedefs[line];
            var va = _map.Vertices[l.V1];
            var vb = _map.Vertices[l.V2];
            A = new Vector2((float)va.X, (float)va.Y);
            B = new Vector2((float)vb.X, (float)vb.Y);
        }

        /// <summary>A point 24 map units off the middle of a line, on its back
        /// or front side, at the floor height of the sector on that side.
        /// </summary>
        private Vector3 LurePoint(int line, bool back)
        {
            Vector2 A, B;
            LineEnds(line, out A, out B);
            var L = B - A;
            // The left-hand normal of A→B. For A(0,0), B(64,0): Nm is (0,1), the back point is
            // (32,24) and the front point (32,-24), which lies on the side from which teleport
            // crossings count.
            var Nm = new Vector2(-L.y, L.x).normalized;
            var mid = (A + B) * 0.5f + Nm * (back ? 24f : -24f);
            var l = _map.Linedefs[line];
            int sd = back ? l.Back : l.Front;
            // A missing sidedef on that side gives floor height 0.
            float fl = sd >= 0 ? _map.Sectors[_map.Sidedefs[sd].Sector].Floor : 0;
            return _root.TransformPoint(new Vector3(mid.x * _s, fl * _s, mid.y * _s));
        }

        /// <summary>Another monster or the player close to a teleporter's
        /// destination rules it out for now.</summary>
        private bool DestFree(DoomLoader.Doom.LineTrigger t, MonsterManager.MonsterHandle self,
            List<MonsterManager.MonsterHandle> all, FVRPlayerBody body)
        {
            // Distances here are in map units: anyone, monster or player, within 40 of the
            // destination blocks it.
            var d = new Vector2(t.DestX, t.DestY);
            foreach (var o in all)
                if (o.Key != self.Key && (DoomXY(o.Feet) - d).magnitude < 40f) return false;
            if (body != null && body.Head != null
                && (DoomXY(body.Head.position) - d).magnitude < 40f) return false;
            return true;
        }

        /// <summary>Returns true if the trigger actually did something.</summary>
        private bool Fire(DoomLoader.Doom.LineTrigger t, Vector3 where)
        {
            // The return value decides whether a one-shot line is spent and whether a switch
            // clicks.
            switch (t.Action)
            {
                case DoomLoader.Doom.TriggerAction.Floor:
                    // True if at least one sector's mover accepted the move; sectors without a
                    // mover or a target are skipped.
                    bool any = false;
                    foreach (var sec in t.Sectors)
                    {
                        FloorMover mv;
                        int target;
                        if (_movers.TryGetValue(sec, out mv)
                            && t.FloorTarget.TryGetValue(sec, out target)
                            && mv.Trigger(target, t.Speed, t.Lift))
                            any = true;
                    }
                    return any;
                case DoomLoader.Doom.TriggerAction.Door:
                    // Keyed doors need the key; without it the door refuses
                    // with a sound and a message:
                    if (t.Key != DoomLoader.Doom.DoorKey.None && RequireKeys
                        && (DoorController.Player == null
                            || !DoorController.Player.HasKey(t.Key)))
                    {
                        DoomSfx.Play("DSNOWAY", where);
                        if (AmmoSystem.Current != null)
                            AmmoSystem.Current.Message("You need a "
                                + DoomLoader.Doom.KeyDef.ColorName(t.Key)
                                + " key to activate this object");
                        return false;
                    }
                    // True if at least one sector's door accepted the command.
                    bool door = false;
                    foreach (var sec in t.Sectors)
                    {
                        DoorController d;
                        if (_doors.TryGetValue(sec, out d) && d.Remote(t.Door, t.Speed))
                            door = true;
                    }
                    return door;
                case DoomLoader.Doom.TriggerAction.Exit:
                    if (OnExit != null) OnExit(t.SecretExit);
                    return true;
                case DoomLoader.Doom.TriggerAction.Teleport:
                    // Without a destination or a handler nothing happens and the line stays live.
                    if (!t.HasDest || OnTeleport == null) return false;
                    DoomSfx.Play("DSTELEPT", where);
                    OnTeleport(t);
                    return true;
                default:
                    return false;
            }
        }

        // --- switch textures -------------------------------------------

        private sealed class SwitchPart { public Renderer R; public string Tex; public int Light; }

        /// <summary>Swaps a switch line's lumps between SW1 and SW2 in place.
        /// </summary>
        private void FlipSwitch(int line)
        {
            List<SwitchPart> parts;
            if (MaterialFor == null || !_switchParts.TryGetValue(line, out parts)) return;
            foreach (var p in parts)
            {
                if (p.R == null) continue;
                string next = p.Tex.StartsWith("SW1") ? "SW2" + p.Tex.Substring(3)
                    : p.Tex.StartsWith("SW2") ? "SW1" + p.Tex.Substring(3) : null;
                if (next == null) continue;
                var m = MaterialFor(next, p.Light);
                // A part whose new material is missing keeps both its material and its recorded
                // name, so Tex always matches what is shown.
                if (m == null) continue;
                p.R.sharedMaterial = m;
                p.Tex = next;
            }
        }

        // --- segment geometry ------------------------------------------

        private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

        private static bool SegmentsCross(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
        {
            // A path with no length never crosses, so standing still fires nothing.
            if ((p2 - p1).sqrMagnitude < 1e-6f) return false;
            float d1 = Cross(q2 - q1, p1 - q1), d2 = Cross(q2 - q1, p2 - q1);
            float d3 = Cross(p2 - p1, q1 - p1), d4 = Cross(p2 - p1, q2 - p1);
            // Each segment's ends must fall on opposite sides of the other; a zero result counts
            // with the negative side, so an end resting exactly on the line only crosses if the
            // other end is strictly positive.
            return ((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0));
        }

        private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float l2 = ab.sqrMagnitude;
            // Projects p onto the line and clamps to its ends; a zero-length line measures to a.
            float t = l2 > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        private sealed class MonsterTrack
        {
            public Vector2 Prev;
            public float NextLure;
            /// <summary>
            /// -1 means no teleporter is being lured to.
            /// </summary>
            public int LureLine = -1;
            /// <summary>
            /// False while heading to the entry side, true once sent across to the far side.
            /// </summary>
            public bool LureBack;
        }
    }
}
