/*
 * Drives the moving sectors of a loaded level as Unity components. DoorController is set up once
 * through Init, which turns the trigger linedefs into world-space segments and the door sector's
 * vertices into a bounding area. Each frame it then runs a Closed/Opening/Open/Closing state
 * machine that reacts to the player's head and hands, live monster positions, key checks and
 * Remote calls. TeleportFog spawns a billboarded sprite at a floor point, steps through a fixed
 * frame sequence and then destroys itself. FloorMover is started by Trigger or set by SnapTo,
 * advances in FixedUpdate and pushes loose rigidbodies that stand on it. Both movers report
 * progress through static events.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FistVR;
using DoomLoader.Doom;
using UnityEngine;

namespace DoomLoader.Unity
{
    /// <summary>Door sector mover with the original's opening/closing behavior.</summary>
    public sealed class DoorController : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Init; its heights (InitialCeiling, FloorHeight, OpenCeiling) are
        /// in map units and are scaled by MetersPerUnit.
        /// </summary>
        public DoorInfo Door;
        public float MetersPerUnit;
        /// <summary>
        /// When false, KeyOk lets the player through locked doors, but monsters still never open
        /// them because MonsterUses checks Door.Key directly.
        /// </summary>
        public bool RequireKeys;
        public ManualLogSource Log;

        /// <summary>
        /// Shared by every door; when it is null and RequireKeys is set, a locked door never opens
        /// for the player.
        /// </summary>
        public static DoomPlayerStatus Player;
        /// <summary>
        /// Static, so one subscriber hears every door; it is raised only when a door finishes
        /// opening or finishes closing, not when it starts.
        /// </summary>
        public static event Action<DoorController> Changed;

        /// <summary>
        /// Both ranges are horizontal world distances to a trigger segment, measured by DistXZ:
        /// UseRange applies to a walking head or a monster, and TouchRange applies to a hand on a
        /// secret line.
        /// </summary>
        public float UseRange = 1.2f;
        public float TouchRange = 0.15f;

        private enum State { Closed, Opening, Open, Closing }

        /// <summary>
        /// Parallel lists indexed by trigger line: _lineA[i] to _lineB[i] is the world segment, and
        /// _secret[i] marks whether that line needs a hand touch.
        /// </summary>
        private readonly List<Vector3> _lineA = new List<Vector3>();
        private readonly List<Vector3> _lineB = new List<Vector3>();
        private readonly List<bool> _secret = new List<bool>();
        /// <summary>
        /// XZ box around every vertex of the lines touching the door sector, padded in Init so that
        /// being in or beside the doorway counts; its height is made effectively unlimited.
        /// </summary>
        private Bounds _area;
        /// <summary>
        /// Time before which another locked sound and message are suppressed.
        /// </summary>
        private float _nextNoWay;
        private State _state;
        /// <summary>
        /// Current ceiling in map units; the transform's Y offset is derived from it relative to
        /// InitialCeiling.
        /// </summary>
        private float _height;
        private float _waitUntil;
        private bool _stayOpen;
        private float _speed;
        /// <summary>
        /// Reopen timer for CloseWaitOpen: -1 means off, exactly 0 means armed and waiting for the
        /// door to finish closing, and a positive value is the time the closed door reopens.
        /// </summary>
        private float _reopenAt = -1f;
        private const float WaitSeconds = 4.285714f; // 150 tics
        /// <summary>
        /// Delay after a CloseWaitOpen door shuts before it reopens on its own.
        /// </summary>
        private const float CloseWaitSeconds = 30f;

        /// <summary>id1's doors with a key requirement are never monster-usable.</summary>
        public bool MonstersCanOpen
        {
            get
            {
                // Checked first, so a keyed door reports false even when it has a visible trigger
                // line.
                if (Door == null || Door.Key != DoorKey.None) { return false; }
                // A secret trigger linedef is invisible to monsters in the original, so it
                // doesn't open anything. Only a regular (visible) trigger line counts.
                foreach (int line in Door.TriggerLines)
                {
                    if (!Door.SecretLines.Contains(line)) { return true; }
                }
                return false;
            }
        }

        /// <summary>
        /// Call once, after Door and MetersPerUnit are set and before the first Update, because it
        /// fills the trigger lists and _area that every check relies on. A door whose starting
        /// ceiling is more than half a unit above its floor starts Open. _stayOpen is set so that
        /// such a door is not closed by the Open-state timer. Indices into Linedefs, Vertices and
        /// Sidedefs come straight from the map data.
        /// </summary>
        public void Init(DoomMap map, Transform levelRoot)
        {
            _height = Door.InitialCeiling;
            _state = Door.InitialCeiling > Door.FloorHeight + 0.5f ? State.Open : State.Closed;
            _stayOpen = true;
            _speed = Door.Speed;

            // Use lines: the trigger linedef(s) themselves.
            bool first = true;
            foreach (int line in Door.TriggerLines)
            {
                var ld = map.Linedefs[line];
                _secret.Add(Door.SecretLines.Contains(line));
                _lineA.Add(levelRoot.TransformPoint(ToLocal(map.Vertices[ld.V1])));
                _lineB.Add(levelRoot.TransformPoint(ToLocal(map.Vertices[ld.V2])));
            }

            // Area: every line touching the door sector, used to keep it open over objects.
            foreach (var ld in map.Linedefs)
            {
                // A line counts if either side's sidedef belongs to the door sector; a side index
                // below zero means that side is absent.
                bool touches = (ld.Front >= 0 && map.Sidedefs[ld.Front].Sector == Door.Sector) ||
                               (ld.Back >= 0 && map.Sidedefs[ld.Back].Sector == Door.Sector);
                if (!touches) { continue; }
                foreach (int v in new[] { ld.V1, ld.V2 })
                {
                    Vector3 p = levelRoot.TransformPoint(ToLocal(map.Vertices[v]));
                    if (first)
                    {
                        _area = new Bounds(p, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        _area.Encapsulate(p);
                    }
                }
            }
            // Expand grows the total size, so this adds 0.3 m on each horizontal side and a huge
            // height, which means Contains only tests XZ. Example: a 2 m by 0.5 m doorway becomes
            // 2.6 m by 1.1 m.
            _area.Expand(new Vector3(0.6f, 1000f, 0.6f));
        }

        /// <summary>
        /// Map X becomes world X and map Y becomes world Z, both scaled by MetersPerUnit, at height
        /// zero; callers apply levelRoot to reach world space.
        /// </summary>
        private Vector3 ToLocal(Vertex v)
        {
            return new Vector3((float)v.X * MetersPerUnit, 0f, (float)v.Y * MetersPerUnit);
        }

        /// <summary>Remote activation driven by the original trigger linedef.</summary>
        public bool Remote(DoorAction action, float speed)
        {
            _speed = speed > 0f ? speed : Door.Speed;
            switch (action)
            {
                case DoorAction.OpenStay:
                    _stayOpen = true; _reopenAt = -1f;
                    if (_state == State.Open || _state == State.Opening) { return false; }
                    StartOpening(); return true;
                case DoorAction.OpenWaitClose:
                    _stayOpen = false; _reopenAt = -1f;
                    if (_state == State.Open) { _waitUntil = Time.time + WaitSeconds; return false; }
                    if (_state != State.Opening) { StartOpening(); }
                    return true;
                case DoorAction.Close:
                case DoorAction.CloseWaitOpen:
                    // Close and CloseWaitOpen share the closing path; only CloseWaitOpen arms the
                    // 0 marker, which Update turns into a real time once the door is shut.
                    _reopenAt = action == DoorAction.CloseWaitOpen ? 0f : -1f;
                    if (_state == State.Closed || _state == State.Closing) { return false; }
                    StartClosing(); return true;
            }
            return false;
        }

        private void StartOpening()
        {
            _state = State.Opening;
            // A speed above 100 map units per second picks the other sound pair; StartClosing uses
            // the same threshold.
            DoomSfx.Play(_speed > 100f ? "DSBDOPN" : "DSDOROPN", SoundPos(), 0.9f);
        }

        private void StartClosing()
        {
            _state = State.Closing;
            DoomSfx.Play(_speed > 100f ? "DSBDCLS" : "DSDORCLS", SoundPos(), 0.9f);
        }

        private Vector3 SoundPos()
        {
            // Centered over the doorway footprint, at the door's current ceiling height in world
            // space: the transform already carries the offset from InitialCeiling.
            Vector3 center = _area.center;
            return new Vector3(center.x, transform.position.y + Door.InitialCeiling * MetersPerUnit, center.z);
        }

        /// <summary>
        /// Does nothing until a player body with a head exists, so doors freeze while it is
        /// missing. Only Closing and Opening move the door; Closed and Open only decide whether to
        /// start a move.
        /// </summary>
        private void Update()
        {
            var body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) { return; }
            Vector3 head = body.Head.position;

            switch (_state)
            {
                case State.Closed:
                    // A use by the player or a monster is checked before the reopen timer and wins
                    // over it; a player without the key gets the locked feedback instead.
                    bool playerWants = PlayerUses(head);
                    if ((playerWants && KeyOk()) || MonsterUses())
                    {
                        // A use applies the door's own StayOpen setting, overriding any earlier
                        // Remote choice.
                        _stayOpen = Door.StayOpen;
                        StartOpening();
                    }
                    else if (playerWants)
                    {
                        Locked();
                    }
                    else if (_reopenAt > 0f && Time.time >= _reopenAt)
                    {
                        // A timed reopen leaves the door open for good.
                        _reopenAt = -1f;
                        _stayOpen = true;
                        StartOpening();
                    }
                    break;

                case State.Closing:
                    if ((PlayerUses(head) && KeyOk()) || MonsterUses())
                    {
                        // Reverses back open.
                        _stayOpen = Door.StayOpen;
                        StartOpening();
                    }
                    else if (_area.Contains(head) || MonsterInside())
                    {
                        // Anyone in the doorway bounces a closing door back open without changing
                        // _stayOpen, so the door will wait and try to close again.
                        StartOpening();
                    }
                    else if (Move(Door.FloorHeight))
                    {
                        _state = State.Closed;
                        // Turns the CloseWaitOpen marker into a reopen time 30 s ahead; a plain
                        // Close left -1, so nothing is scheduled.
                        if (_reopenAt == 0f) { _reopenAt = Time.time + CloseWaitSeconds; }
                        RaiseChanged();
                    }
                    break;

                case State.Opening:
                    if (Move(Door.OpenCeiling))
                    {
                        _state = State.Open;
                        // The hold timer starts on arrival, so an OpenWaitClose door stays fully
                        // open for at least WaitSeconds.
                        _waitUntil = Time.time + WaitSeconds;
                        RaiseChanged();
                    }
                    break;

                case State.Open:
                    // Stay-open doors never leave this state on their own; only Remote can close
                    // them.
                    if (!_stayOpen)
                    {
                        // A head in the doorway, a head near any trigger line (secret ones
                        // included), a monster inside, or a monster at a use line each push the
                        // closing time back by another WaitSeconds.
                        if (!_area.Contains(head) && !NearTrigger(head) &&
                            !MonsterInside() && !MonsterUses())
                        {
                            if (Time.time >= _waitUntil) { StartClosing(); }
                        }
                        else
                        {
                            _waitUntil = Time.time + WaitSeconds;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Steps _height toward target at _speed map units per second and sets the local Y relative
        /// to the starting ceiling, so the offset is zero at InitialCeiling. Example: with
        /// MetersPerUnit 0.03, a ceiling 72 units below InitialCeiling sits 2.16 m lower. Returns
        /// true once the target is reached.
        /// </summary>
        private bool Move(float target)
        {
            _height = Mathf.MoveTowards(_height, target, _speed * Time.deltaTime);
            Vector3 p = transform.localPosition;
            p.y = (_height - Door.InitialCeiling) * MetersPerUnit;
            transform.localPosition = p;
            return Mathf.Approximately(_height, target);
        }

        private bool KeyOk()
        {
            // Unlocked doors and disabled key checks always pass.
            if (Door.Key == DoorKey.None || !RequireKeys) { return true; }
            return Player != null && Player.HasKey(Door.Key);
        }

        private void Locked()
        {
            // Throttled to once every 2.5 s, so standing at a locked door does not repeat the
            // sound and message every frame.
            if (Time.time < _nextNoWay) { return; }
            _nextNoWay = Time.time + 2.5f;
            DoomSfx.Play("DSNOWAY", SoundPos(), 1f);
            // The message needs a current AmmoSystem; the sound plays regardless.
            if (AmmoSystem.Current != null)
            {
                AmmoSystem.Current.Message("You need a " + KeyDef.ColorName(Door.Key) + " key to open this door", 3f);
            }
        }

        /// <summary>Player opens by walking up to either face of the door's use line.</summary>
        private bool PlayerUses(Vector3 head)
        {
            // Visible lines trigger on head distance under UseRange. Secret lines need a hand
            // within TouchRange and ignore the head. The first match returns true.
            var movement = GM.CurrentMovementManager;
            for (int i = 0; i < _lineA.Count; i++)
            {
                if (!_secret[i])
                {
                    if (DistXZ(head, _lineA[i], _lineB[i]) < UseRange) { return true; }
                }
                else if (movement != null && movement.Hands != null)
                {
                    // Secret linedef: needs the player's HAND touching it.
                    // Walking past does nothing.
                    foreach (var hand in movement.Hands)
                    {
                        if (hand == null) { continue; }
                        if (DistXZ(hand.transform.position, _lineA[i], _lineB[i]) < TouchRange) { return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>Monsters open only doors without key locks; this range mirrors P_UseLines.</summary>
        private bool MonsterUses()
        {
            // With no trigger lines there is no segment to approach, so monsters cannot use the
            // door.
            if (Door.Key != DoorKey.None || _lineA.Count == 0) { return false; }
            // Every live monster is tested against every visible line, so the cost each frame
            // grows with monsters times lines.
            foreach (Vector3 p in MonsterManager.LivePositions())
            {
                for (int i = 0; i < _lineA.Count; i++)
                {
                    // Secret lines are invisible to monsters.
                    if (!_secret[i] && DistXZ(p, _lineA[i], _lineB[i]) < UseRange) { return true; }
                }
            }
            return false;
        }

        private bool MonsterInside()
        {
            // Uses the padded _area, whose unlimited height lets a monster at any height over the
            // doorway footprint count.
            foreach (Vector3 p in MonsterManager.LivePositions())
            {
                if (_area.Contains(p)) { return true; }
            }
            return false;
        }

        /// <summary>Current ceiling height in map units.</summary>
        public float CurrentCeiling { get { return _height; } }

        /// <summary>True when the door is fully shut.</summary>
        public bool IsClosed { get { return _height <= Door.FloorHeight + 1f; } }

        private void RaiseChanged()
        {
            // Copied to a local so that a subscriber removed between the null check and the call
            // cannot leave a null delegate to invoke.
            var handler = Changed;
            if (handler != null) { handler(this); }
        }

        /// <summary>
        /// Unlike PlayerUses, this treats secret lines like visible ones, so standing by any
        /// trigger line holds an open door.
        /// </summary>
        private bool NearTrigger(Vector3 p)
        {
            for (int i = 0; i < _lineA.Count; i++)
            {
                if (DistXZ(p, _lineA[i], _lineB[i]) < UseRange) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Distance in the XZ plane from p to segment a–b. t is p's projection onto the segment,
        /// clamped to 0..1, and the gap to that point is returned. Example: a=(0,0), b=(2,0),
        /// p=(3,1) gives t=1 and a distance of about 1.41. A segment shorter than 0.001 m is
        /// treated as the point a.
        /// </summary>
        private static float DistXZ(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
            Vector2 ap = new Vector2(p.x - a.x, p.z - a.z);
            float t = ab.sqrMagnitude > 0.000001f ? Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude) : 0f;
            return (ap - ab * t).magnitude;
        }
    }

    /// <summary>Teleport fog: the TFOG strip at a teleporter destination.</summary>
    public sealed class TeleportFog : MonoBehaviour
    {
        /// <summary>
        /// Each letter is the frame suffix shown in turn; 12 entries at 6/35 s each make the fog
        /// last about 2.06 s.
        /// </summary>
        private const string Frames = "ABABCDEFGHIJ"; // rises, then dissipates
        private const float FrameSeconds = 6f / 35f;
        private GameObject _sprite;
        private int _frame;
        private float _next;

        /// <summary>
        /// Does nothing when there is no current AmmoSystem or level root, or when the sprite
        /// cannot be made. The world point is converted into the level root's local space for
        /// MakeSprite, and the component is attached to the sprite it animates.
        /// </summary>
        public static void Spawn(Vector3 worldFloor)
        {
            AmmoSystem ammo = AmmoSystem.Current;
            if (ammo == null || ammo.LevelRoot == null) { return; }
            var sprite = ammo.MakeSprite("TFOGA0", ammo.LevelRoot.InverseTransformPoint(worldFloor), -1);
            if (sprite == null) { return; }
            var fog = sprite.AddComponent<TeleportFog>();
            fog._sprite = sprite;
            fog._next = Time.time + FrameSeconds;
        }

        /// <summary>
        /// Turns toward the player's head every frame but advances the frame only every
        /// FrameSeconds; after the last entry the object destroys itself.
        /// </summary>
        private void Update()
        {
            var body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null) { AmmoSystem.Billboard(transform, body.Head.position); }
            if (Time.time < _next) { return; }
            _next = Time.time + FrameSeconds;
            if (++_frame >= Frames.Length)
            {
                Destroy(gameObject);
                return;
            }
            AmmoSystem.Current.SetSpriteFrame(_sprite, "TFOG" + Frames[_frame] + "0", -1);
        }
    }
    /// <summary>Map floor movers: trigger lifts, plats and plain floor movers.</summary>
    public sealed class FloorMover : MonoBehaviour
    {
        /// <summary>
        /// Supplies the sector index and the Original, Low and High heights in map units; Original
        /// is the height at which the local Y offset is zero.
        /// </summary>
        public FloorMoverInfo Info;
        public float MetersPerUnit;
        /// <summary>
        /// NaN means never moved, so Height falls back to Info.Original until Trigger or SnapTo
        /// stores a real value.
        /// </summary>
        private float _height = float.NaN;

        private enum State { Idle, Moving, Wait, Return }
        private State _state;
        private float _target;
        private float _speed;
        /// <summary>
        /// Height at Trigger time, which a lift goes back to after LiftWait.
        /// </summary>
        private float _returnTo;
        private float _waitUntil;
        private bool _lift;
        private const float LiftWait = 3f;

        private Rigidbody _rb;
        private bool _haveFootprint;
        private Vector2 _footMin;
        private Vector2 _footMax;
        /// <summary>
        /// Fixed buffer for the overlap query, so only the first 64 colliders found in a step are
        /// considered.
        /// </summary>
        private readonly Collider[] _hits = new Collider[64];
        /// <summary>
        /// Rebuilt each step so a body reached through several of its colliders is pushed only
        /// once.
        /// </summary>
        private readonly HashSet<Rigidbody> _carried = new HashSet<Rigidbody>();
        public bool Busy { get { return _state != State.Idle; } }
        private float Height { get { return float.IsNaN(_height) ? Info.Original : _height; } }
        /// <summary>Current height in map units; snapshot for state saves (restored via SnapTo).</summary>
        public float CurrentHeight { get { return Height; } }

        /// <summary>
        /// Sends the sector index; raised when a move or a return finishes, and on SnapTo.
        /// </summary>
        public static event Action<int> Settled;

        private void RaiseSettled()
        {
            var handler = Settled;
            if (handler != null) { handler(Info.Sector); }
        }

        /// <summary>Raised when the mover begins moving.</summary>
        public static event Action<FloorMover> Started;

        private void RaiseStarted()
        {
            var handler = Started;
            if (handler != null) { handler(this); }
        }

        /// <summary>World height of the mover's top surface.</summary>
        public float TopWorldY { get { return TopY; } }

        /// <summary>Starts a trigger lift/door/floor to the given floor height; false if already busy.</summary>
        public bool Trigger(int target, float speed, bool lift)
        {
            if (Busy) { return false; }
            _height = Height;
            if (Mathf.Approximately(_height, target)) { return false; }
            _target = Mathf.Clamp(target, Info.Low, Info.High);
            _speed = speed;
            _lift = lift;
            _returnTo = _height;
            _state = State.Moving;
            DoomSfx.Play(lift ? "DSPSTART" : "DSSTNMOV", SoundPos(), 0.8f);
            RaiseStarted();
            return true;
        }

        /// <summary>Sets the platform's height directly; used when restoring a saved game's world state.</summary>
        public void SnapTo(int height)
        {
            _height = Mathf.Clamp(height, Info.Low, Info.High);
            Vector3 p = transform.localPosition;
            p.y = (_height - Info.Original) * MetersPerUnit;
            transform.localPosition = p;
            if (Rb != null) { Rb.position = transform.position; }
            _state = State.Idle;
            RaiseSettled();
        }

        /// <summary>
        /// Created on first use, or taken from an existing Rigidbody. It is kinematic and
        /// gravity-free, so it moves only through MovePosition, and it is interpolated for smooth
        /// motion.
        /// </summary>
        private Rigidbody Rb
        {
            get
            {
                if (_rb == null)
                {
                    _rb = GetComponent<Rigidbody>();
                    if (_rb == null) _rb = gameObject.AddComponent<Rigidbody>();
                    _rb.isKinematic = true;
                    _rb.useGravity = false;
                    _rb.interpolation = RigidbodyInterpolation.Interpolate;
                }
                return _rb;
            }
        }

        /// <summary>Horizontal footprint in world XZ, from the child colliders.</summary>
        private void FindFootprint()
        {
            _haveFootprint = true;
            bool any = false;
            foreach (var mc in GetComponentsInChildren<MeshCollider>())
            {
                if (mc.sharedMesh == null) { continue; }
                Bounds b = mc.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = mc.transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z));
                    if (!any)
                    {
                        _footMin = _footMax = new Vector2(p.x, p.z);
                        any = true;
                    }
                    else
                    {
                        _footMin = Vector2.Min(_footMin, new Vector2(p.x, p.z));
                        _footMax = Vector2.Max(_footMax, new Vector2(p.x, p.z));
                    }
                }
            }
            if (!any)
            {
                // Without mesh colliders the footprint is a single point, which CarryRiders
                // rejects as too small.
                _footMin = _footMax = new Vector2(transform.position.x, transform.position.z);
            }
        }

        /// <summary>
        /// World Y of the surface at the current Height, taken through the parent's transform when
        /// there is one.
        /// </summary>
        private float TopY
        {
            get
            {
                return transform.parent != null
                    ? transform.parent.TransformPoint(new Vector3(0f, Height * MetersPerUnit, 0f)).y
                    : Height * MetersPerUnit;
            }
        }

        /// <summary>Moves whatever stands on the platform; non-kinematic bodies wouldn't follow a kinematic floor otherwise.</summary>
        private void CarryRiders(float dy, float vy)
        {
            if (!_haveFootprint) { FindFootprint(); }
            Vector2 size = _footMax - _footMin;
            if (size.x < 0.05f || size.y < 0.05f) { return; }

            // MoveTo calls this after updating _height but before moving the body, so TopY already
            // includes dy; subtracting dy gives the surface that riders rest on now.
            float restY = TopY - dy;
            // With center 0.6 m up and half-height 0.62 m, the box spans from 0.02 m below the
            // surface to 1.22 m above it, and it is inset 2 cm on each side.
            Vector3 center = new Vector3((_footMin.x + _footMax.x) * 0.5f, restY + 0.6f, (_footMin.y + _footMax.y) * 0.5f);
            Vector3 half = new Vector3(size.x * 0.5f - 0.02f, 0.62f, size.y * 0.5f - 0.02f);
            int n = Physics.OverlapBoxNonAlloc(center, half, _hits, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            _carried.Clear();
            for (int i = 0; i < n; i++)
            {
                var body = _hits[i].attachedRigidbody;
                // Skips missing and kinematic bodies, the mover's own body and repeats; Add
                // returns false for a body already seen this step.
                if (body == null || body == _rb || body.isKinematic || !_carried.Add(body)) { continue; }
                if (body.transform.IsChildOf(transform)) { continue; } // the mover's own collision mesh (parts carry their own bodies)
                var obj = body.GetComponent<FVRPhysicalObject>();
                if (obj != null && (obj.IsHeld || obj.QuickbeltSlot != null)) { continue; } // held or holstered: hands move it
                if (body.GetComponentInParent<Sosig>() != null) { continue; } // enemies walk for themselves
                if (body.GetComponentInParent<FVRPlayerBody>() != null) { continue; } // the player stays standing where it is
                // Bodies whose origin is more than 0.1 m below the resting surface are left alone.
                if (body.position.y < restY - 0.1f) { continue; } // floor below the platform

                // Shifts the rider by the same world delta the platform takes this step.
                body.position += Vector3.up * dy;
                Vector3 v = body.velocity;
                // When rising, a rider moving up slower than vy is set to vy; when descending, one
                // moving down slower is pushed to vy. Example: a floor rising at 2 m/s lifts a
                // rider at 0.5 m/s to 2 m/s, while one at 3 m/s keeps 3 m/s.
                if (vy > 0f ? v.y < vy : v.y > vy) { v.y = vy; } // match the platform so we don't outrun it
                body.velocity = v;
                body.WakeUp();
            }
        }

        /// <summary>
        /// Runs on the physics step, so the body and its riders move together with the simulation.
        /// A lift goes Moving, Wait, Return, Idle; other movers go from Moving straight to Idle.
        /// Settled is raised on each arrival, and Started again when the return begins.
        /// </summary>
        private void FixedUpdate()
        {
            switch (_state)
            {
                case State.Moving:
                    if (MoveTo(_target))
                    {
                        DoomSfx.Play("DSPSTOP", SoundPos(), 0.8f);
                        if (_lift) { _state = State.Wait; _waitUntil = Time.time + LiftWait; }
                        else { _state = State.Idle; }
                        RaiseSettled();
                    }
                    break;
                case State.Wait:
                    if (Time.time >= _waitUntil)
                    {
                        _state = State.Return;
                        DoomSfx.Play("DSPSTART", SoundPos(), 0.8f);
                        RaiseStarted();
                    }
                    break;
                case State.Return:
                    if (MoveTo(_returnTo))
                    {
                        _state = State.Idle;
                        DoomSfx.Play("DSPSTOP", SoundPos(), 0.8f);
                        RaiseSettled();
                    }
                    break;
            }
        }

        /// <summary>
        /// Steps _height by _speed map units per second of physics time, carries riders by the
        /// world delta, then moves the body. Example: speed 32, fixedDeltaTime 0.02 and
        /// MetersPerUnit 0.03 give 0.64 units, a dy of 0.0192 m and a vy of 0.96 m/s. Returns true
        /// once the target is reached.
        /// </summary>
        private bool MoveTo(float target)
        {
            float before = _height;
            _height = Mathf.MoveTowards(_height, target, _speed * Time.fixedDeltaTime);
            float dy = (_height - before) * MetersPerUnit;
            if (dy != 0f)
            {
                CarryRiders(dy, dy / Time.fixedDeltaTime);
                Vector3 p = transform.localPosition;
                // Uses the same local offset rule as SnapTo, relative to Info.Original; the point
                // is converted to world space for MovePosition when the mover has a parent.
                p.y = (_height - Info.Original) * MetersPerUnit;
                // MovePosition keeps the collider in sync.
                Rb.MovePosition(transform.parent != null ? transform.parent.TransformPoint(p) : p);
            }
            return Mathf.Approximately(_height, target);
        }

        private Vector3 SoundPos()
        {
            // Searched on every call; uses the center of the first child renderer's bounds, or the
            // transform position when there is no renderer.
            Renderer r = GetComponentInChildren<Renderer>();
            return r != null ? r.bounds.center : transform.position;
        }
    }
}
