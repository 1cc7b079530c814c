/*
 * Spawns and runs three kinds of short-lived sprite objects under ClassicMonster.Root: monster
 * missiles, the Archvile's flame, and cosmetic puff and blood effects. Each one builds a parent
 * object with a "Sprite" child that holds a mesh filter and renderer. In Update it steps a frame
 * index on a 35-tic clock, swaps in the mesh and material from ClassicMonster.Ammo, and billboards
 * toward the player's head. Missiles and effects keep static lists that OnDestroy prunes, so
 * ClearAll can remove them all in one call. A missile flies and sweeps its path for hits, then
 * plays its explode sequence and destroys itself when that sequence ends.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;
using UnityEngine;

namespace DoomLoader.Unity
{
    /// <summary>
    /// A monster's missile. Flies at a constant velocity (optionally homing), sphere-casts its
    /// path each frame against the monster layer and the player, and plays its fly and explode
    /// frame sequences at 35 tics per second.
    /// </summary>
    public sealed class ClassicProjectile : MonoBehaviour
    {
        /// <summary>
        /// Every live missile; Fire adds to it and OnDestroy removes from it.
        /// </summary>
        static readonly List<ClassicProjectile> All = new List<ClassicProjectile>();
        /// <summary>
        /// Shared by the 50/50 homing choice in Fire and the 1 to 8 damage roll in Fly.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        ProjectileDef _def;
        /// <summary>
        /// World-space velocity in units per second. The def's Speed is per tic, so it is
        /// multiplied by 35 and by the map scale S.
        /// </summary>
        Vector3 _vel;
        ClassicMonster _source;

        MeshFilter _mf;
        MeshRenderer _mr;

        /// <summary>
        /// The sequence being played, Fly until Explode replaces it. _step indexes it and _stepEnd
        /// is the Time.time at which that step ends.
        /// </summary>
        FrameStep[] _seq;
        int _step;
        float _stepEnd;
        /// <summary>
        /// Fly destroys the missile 12 seconds after launch, even if it has hit nothing.
        /// </summary>
        float _dieAt;
        bool _exploding;
        /// <summary>
        /// Decided once at launch and cleared for good once the homing subject dies. A null _homeOn
        /// means steering toward the player.
        /// </summary>
        bool _homing;
        ClassicMonster _homeOn;
        /// <summary>
        /// Earliest time Trace may run again, every 4 tics while homing.
        /// </summary>
        float _nextTrace;

        void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Aims from from toward target, turned by minus yawDeg degrees about the vertical axis.
        /// For example, Speed 10 with S of 1/32 gives 10 * 35 / 32 = 10.9375 units per second.
        /// def.Fly must have at least one step, because its first step is read here.
        /// </summary>
        public static void Fire(ProjectileDef def, Vector3 from, Vector3 target, ClassicMonster source, float yawDeg = 0f)
        {
            if (def == null) return;
            var go = new GameObject("Missile_" + def.Sprite);
            // The parent is set with world position kept, and the position is then set in world
            // space.
            go.transform.SetParent(ClassicMonster.Root, true);
            go.transform.position = from;

            var p = go.AddComponent<ClassicProjectile>();
            p._def = def;
            p._vel = Quaternion.Euler(0f, -yawDeg, 0f) * (target - from).normalized * (def.Speed * 35f * ClassicMonster.S);
            p._source = source;
            // Homing needs both the def flag and a coin flip, so about half of the missiles whose
            // def allows homing actually home.
            p._homing = def.Homing && Rng.Next(2) == 0;
            // The source's monster target is captured only at launch. When it is null, Trace
            // steers toward the player's chest instead.
            p._homeOn = source != null ? source.CurrentMonsterTarget : null;
            p._nextTrace = Time.time + 4f / 35f;

            var child = new GameObject("Sprite");
            child.transform.SetParent(go.transform, false);
            p._mf = child.AddComponent<MeshFilter>();
            p._mr = child.AddComponent<MeshRenderer>();
            p._mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            p._seq = def.Fly;
            p._step = 0;
            p._stepEnd = Time.time + def.Fly[0].Tics / 35f;
            p._dieAt = Time.time + 12f;

            if (def.FireSound != null) DoomSfx.Play(def.FireSound, from, 1f);
            All.Add(p);
        }

        public static void ClearAll()
        {
            // Destroys from a copy of the list, then empties it so no stale entries remain.
            foreach (var p in All.ToArray()) if (p != null) Destroy(p.gameObject);
            All.Clear();
        }

        void Update()
        {
            var body = GM.CurrentPlayerBody;
            // With no player head nothing runs, but the timers are absolute, so when the player
            // returns the loop below catches up on the missed steps.
            if (body == null || body.Head == null) return;

            // Advances past every step that has ended. Each new end is measured from the current
            // time, not from the previous end, so lag stretches the animation instead of replaying
            // it. A negative tic count holds the step forever. Wrapping past the end loops the fly
            // sequence but destroys an exploding missile.
            while (Time.time >= _stepEnd)
            {
                if (++_step >= _seq.Length)
                {
                    if (_exploding) { Destroy(gameObject); return; }
                    _step = 0;
                }
                _stepEnd = _seq[_step].Tics < 0 ? float.MaxValue : Time.time + _seq[_step].Tics / 35f;
            }

            // Draw still runs in the frame in which Fly calls Explode, so the first explode frame
            // is shown at once.
            if (!_exploding) Fly(body);
            Draw(body.Head.position);
        }

        /// <summary>
        /// Checks the player first, then the monster layer, and explodes at the first hit.
        /// Otherwise it moves by one frame's step.
        /// </summary>
        void Fly(FVRPlayerBody body)
        {
            if (Time.time > _dieAt) { Destroy(gameObject); return; }

            float s = ClassicMonster.S;
            Vector3 step = _vel * Time.deltaTime;
            Vector3 pos = transform.position;
            float radius = _def.Radius * s;
            // Rolled every frame but used only on a hit. For example, DamageMul 3 and a roll of 5
            // deal 15.
            int damage = _def.DamageMul * (Rng.Next(8) + 1);

            if (_homing && Time.time >= _nextTrace)
            {
                _nextTrace = Time.time + 4f / 35f;
                Trace(body, pos);
                // Trace may have changed _vel, so the step is recomputed before any hit test.
                step = _vel * Time.deltaTime;
            }

            // A player hit is a next position within the missile radius plus 16 scaled units of
            // the player. For example, Radius 6 with S of 1/32 gives (6 + 16) / 32 = 0.6875.
            if (ClassicMonster.DistToPlayer(body, pos + step) < radius + ClassicRules.PlayerRadius * s)
            {
                ClassicMonster.HurtPlayer(damage);
                Explode(pos + step);
                return;
            }

            RaycastHit hit = default(RaycastHit);
            bool found = false;
            // Sweeps a sphere of the missile radius along this frame's step, against the monster
            // layer only and ignoring triggers. It keeps the nearest hit that isn't the source's
            // own collider.
            foreach (var h in UnityEngine.Physics.SphereCastAll(pos, radius, step.normalized, step.magnitude, 1 << ClassicMonster.Layer, QueryTriggerInteraction.Ignore))
            {
                if (_source != null && h.collider.gameObject == _source.gameObject) continue;
                if (!found || h.distance < hit.distance) { hit = h; found = true; }
            }

            if (found)
            {
                // Impact point along the path at the hit distance.
                Vector3 at = pos + step.normalized * hit.distance;
                var monster = hit.collider.GetComponent<ClassicMonster>();
                // A monster of the source's species takes no damage, but the missile still
                // explodes on it. A barrel on the layer is hurt in every case.
                if (monster != null && (_source == null || !ClassicRules.SameSpecies(_source.Def.DoomType, monster.Def.DoomType)))
                    monster.Hurt(damage, _source, at);
                var barrel = hit.collider.GetComponent<Barrel>();
                if (barrel != null) barrel.Hurt(damage);
                Explode(at);
                return;
            }

            transform.position = pos + step;
        }

        /// <summary>
        /// Homing: leaves a puff behind, turns at most 16.875 degrees toward the target and
        /// nudges the climb rate by an eighth of a unit per tic toward it.
        /// </summary>
        void Trace(FVRPlayerBody body, Vector3 pos)
        {
            float s = ClassicMonster.S;
            DoomFx.Puff(pos - _vel.normalized * 0.1f);
            // If the captured monster target has died or been deactivated, homing stops and the
            // missile keeps its current velocity.
            if (_homeOn != null && (_homeOn.IsDead || !_homeOn.gameObject.activeInHierarchy))
            {
                _homing = false;
                return;
            }

            Vector3 target = _homeOn != null ? _homeOn.Center : ClassicMonster.PlayerChest(body);
            Vector3 flat = new Vector3(_vel.x, 0f, _vel.z);
            Vector3 toTarget = new Vector3(target.x - pos.x, 0f, target.z - pos.z);
            // Nothing changes when the target is straight above or below, or the missile moves
            // purely vertically, because no heading can be taken from a zero vector.
            if (toTarget.sqrMagnitude < 1e-6f || flat.sqrMagnitude < 1e-6f) return;

            float speed = _def.Speed * 35f * s;
            // Signed heading difference in degrees, with angles measured from +z toward +x.
            // DeltaAngle keeps it within -180 to 180, so the missile turns the short way.
            float turn = Mathf.DeltaAngle(Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg);
            turn = Mathf.Clamp(turn, -16.875f, 16.875f);
            Vector3 dir = Quaternion.Euler(0f, turn, 0f) * flat.normalized;

            // Climb is handled in map units per tic. For example, a target 64 units up and 320
            // units away at Speed 10 gives 32 tics and a wanted climb of 2, so a level missile's
            // climb becomes 0.125.
            float tics = Mathf.Max(1f, toTarget.magnitude / s / _def.Speed);
            float wantClimb = (target.y - pos.y) / s / tics;
            float climb = _vel.y / s / 35f;
            climb += wantClimb < climb ? -0.125f : 0.125f;
            // Horizontal speed is reset to the def speed while the vertical part comes from climb,
            // so the total speed can exceed the def speed.
            _vel = dir * speed + Vector3.up * (climb * 35f * s);
        }

        void Explode(Vector3 at)
        {
            _exploding = true;
            // The explosion is set 0.1 world units back along the flight direction, away from the
            // point of impact. def.Explode must have at least one step.
            transform.position = at - _vel.normalized * 0.1f;
            if (_def.HitSound != null) DoomSfx.Play(_def.HitSound, at, 1f);
            if (_def.Blast > 0) Barrel.Blast(at, ClassicMonster.S, ClassicMonster.Layer, null, _source, 128);
            _seq = _def.Explode;
            _step = 0;
            _stepEnd = Time.time + _seq[0].Tics / 35f;
        }

        /// <summary>
        /// The sprite rotation comes from the angle of the line from the eye to the missile against
        /// the flight direction, both taken on the x-z plane. ExplodeSprite replaces the sprite
        /// name only while exploding.
        /// </summary>
        void Draw(Vector3 eye)
        {
            var frame = _seq[_step];
            float viewAngle = Mathf.Atan2(transform.position.z - eye.z, transform.position.x - eye.x) * Mathf.Rad2Deg;
            float moveAngle = Mathf.Atan2(_vel.z, _vel.x) * Mathf.Rad2Deg;
            SpriteIndex.Entry s;
            string sprite = _exploding && _def.ExplodeSprite != null ? _def.ExplodeSprite : _def.Sprite;
            if (!ClassicMonster.Sprites.TryGet(sprite, frame.Frame, ClassicRules.Rotation(viewAngle, moveAngle), out s)) return;
            Material mat; Mesh mesh;
            if (ClassicMonster.Ammo.SpriteParts(s.Lump, -1, out mat, out mesh, s.Flip, false, true))
            {
                _mf.sharedMesh = mesh;
                _mr.sharedMaterial = mat;
                // Shifts the sprite down by its mesh's vertical center, so the image is centered
                // on the missile's position.
                _mf.transform.localPosition = -Vector3.up * mesh.bounds.center.y;
            }
            AmmoSystem.Billboard(transform, eye);
        }
    }

    /// <summary>
    /// The Archvile's fire: stands at its subject's feet (the player's when there is none),
    /// set toward the Archvile, and plays its fixed frame sequence once. Does no damage.
    /// </summary>
    public sealed class VileFlame : MonoBehaviour
    {
        /// <summary>
        /// 26 steps of two tics each, about 1.49 seconds in all, parsed once and shared by every
        /// flame.
        /// </summary>
        static readonly FrameStep[] Frames = FrameStep.Parse("A2*,B2*,A2*,B2*,C2*,B2*,C2*,B2*,C2*,D2*,C2*,D2*,E2*,D2*,E2*,D2*,E2*,F2*,E2*,F2*,G2*,H2*,G2*,H2*,G2*,H2*");

        ClassicMonster _vile;
        /// <summary>
        /// Null when the flame is on the player; Follow then uses the player's feet.
        /// </summary>
        ClassicMonster _on;
        int _step;
        float _next;
        MeshFilter _mf;
        MeshRenderer _mr;

        /// <summary>
        /// Places the flame, shows its first frame and plays the start sound before returning, so
        /// it is visible in the same frame.
        /// </summary>
        public static VileFlame Start(ClassicMonster vile, ClassicMonster on)
        {
            var go = new GameObject("VileFire");
            go.transform.SetParent(ClassicMonster.Root, true);
            var f = go.AddComponent<VileFlame>();
            f._vile = vile;
            f._on = on;

            var child = new GameObject("Sprite");
            child.transform.SetParent(go.transform, false);
            f._mf = child.AddComponent<MeshFilter>();
            f._mr = child.AddComponent<MeshRenderer>();
            f._mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            f._next = Time.time + Frames[0].Tics / 35f;
            f.Follow();
            f.SetFrame();
            DoomSfx.Play("DSFLAMST", go.transform.position, 1f);
            return f;
        }

        /// <summary>
        /// Places the flame at the subject's feet (or the player's), 24 units toward the Archvile.
        /// </summary>
        void Follow()
        {
            var body = GM.CurrentPlayerBody;
            Vector3 on;
            // The player's feet are the player root's height under the head, or 1.6 world units
            // below the head when there is no root.
            if (_on != null) on = _on.Feet;
            else if (body != null && body.Head != null)
                on = GM.CurrentPlayerRoot != null
                    ? new Vector3(body.Head.position.x, GM.CurrentPlayerRoot.position.y, body.Head.position.z)
                    : body.Head.position - Vector3.up * 1.6f;
            else return;

            Vector3 dir = _vile != null ? _vile.transform.position - on : Vector3.zero;
            dir.y = 0f;
            // With no Archvile, or with the Archvile straight above, the flame sits exactly at the
            // feet.
            transform.position = on + (dir.sqrMagnitude > 1e-6f ? dir.normalized * (24f * ClassicMonster.S) : Vector3.zero);
        }

        void SetFrame()
        {
            SpriteIndex.Entry s;
            // Always rotation 1, so every viewing angle shows the same image.
            if (!ClassicMonster.Sprites.TryGet("FIRE", Frames[_step].Frame, 1, out s)) return;
            Material mat; Mesh mesh;
            if (ClassicMonster.Ammo.SpriteParts(s.Lump, -1, out mat, out mesh, s.Flip, false, true))
            { _mf.sharedMesh = mesh; _mr.sharedMaterial = mat; }
        }

        void Update()
        {
            // The flame goes out once its subject has died or been removed.
            if (_on != null && (_on.IsDead || !_on.gameObject.activeInHierarchy))
            { Destroy(gameObject); return; }

            Follow();

            // Here _next is added to the previous end, unlike the missile's timer, so the flame
            // keeps to its schedule after lag. Step 10 plays the second sound, and passing the
            // last step destroys the flame.
            while (Time.time >= _next)
            {
                if (++_step >= Frames.Length) { Destroy(gameObject); return; }
                _next += Frames[_step].Tics / 35f;
                if (_step == 10) DoomSfx.Play("DSFLAME", transform.position, 0.8f);
                SetFrame();
            }

            var body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null) AmmoSystem.Billboard(transform, body.Head.position);
        }
    }

    /// <summary>
    /// A purely cosmetic sprite effect: the bullet puff and the blood. Each frame holds a fixed
    /// number of tics; the effect drifts upward and, for blood, falls back under its gravity.
    /// </summary>
    public sealed class DoomFx : MonoBehaviour
    {
        /// <summary>
        /// Live effects. Spawn refuses new ones once more than 120 exist, so at most 121 are alive.
        /// </summary>
        static readonly List<DoomFx> All = new List<DoomFx>();
        static readonly System.Random Rng = new System.Random();

        string _sprite;
        string _frames;
        int _frame;
        float _next;
        float _tics;
        bool _bright;
        /// <summary>
        /// Upward speed in world units per second. Puff starts it at 35 * S, one map unit per tic.
        /// Blood starts at two units per tic under 1225 * S, which is one unit per tic squared.
        /// </summary>
        float _vy;
        // Downward acceleration in world units per second squared; zero for the puff.
        float _gravity;

        MeshFilter _mf;
        MeshRenderer _mr;

        /// <summary>Four full-bright frames (A-D), four tics each, rising slowly.</summary>
        public static void Puff(Vector3 at)
        {
            // The vertical jitter is the difference of two values from 0 to 255, divided by 64, so
            // it spans about -3.98 to +3.98 map units before scaling.
            Spawn("PUFF", "ABCD", 4f, true,
                at + Vector3.up * ((Rng.Next(256) - Rng.Next(256)) / 64f * ClassicMonster.S),
                35f * ClassicMonster.S, 0f);
        }

        /// <summary>
        /// Blood whose first frame depends on the damage dealt, 5 to 8 tics per frame, thrown
        /// upward and pulled back down.
        /// </summary>
        public static void Blood(Vector3 at, int damage)
        {
            char start = DoomLoader.Doom.ClassicRules.BloodStartFrame(damage);
            // A start frame of C plays C, B, A; B plays B, A; any other value plays only A.
            string frames = start == 'C' ? "CBA" : start == 'B' ? "BA" : "A";
            Spawn("BLUD", frames, 8f - Rng.Next(4), false,
                at + Vector3.up * ((Rng.Next(256) - Rng.Next(256)) / 64f * ClassicMonster.S),
                70f * ClassicMonster.S,
                1225f * ClassicMonster.S);
        }

        static void Spawn(string sprite, string frames, float tics, bool bright, Vector3 at, float vy, float gravity)
        {
            // Returns without a trace when there is no sprite source or root, or when the cap is
            // reached.
            if (ClassicMonster.Ammo == null || ClassicMonster.Root == null || All.Count > 120) return;
            var go = new GameObject("Fx_" + sprite);
            go.transform.SetParent(ClassicMonster.Root, true);
            go.transform.position = at;

            var fx = go.AddComponent<DoomFx>();
            fx._sprite = sprite;
            fx._frames = frames;
            fx._tics = tics;
            fx._bright = bright;
            fx._vy = vy;
            fx._gravity = gravity;

            var child = new GameObject("Sprite");
            child.transform.SetParent(go.transform, false);
            fx._mf = child.AddComponent<MeshFilter>();
            fx._mr = child.AddComponent<MeshRenderer>();
            fx._mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            fx._next = Time.time + tics / 35f;
            // The first frame is drawn at once, and its end time is set just above.
            fx.SetFrame();
            All.Add(fx);
        }

        public static void ClearAll()
        {
            foreach (var fx in All.ToArray()) if (fx != null) Destroy(fx.gameObject);
            All.Clear();
        }

        void OnDestroy() { All.Remove(this); }

        void SetFrame()
        {
            Material mat; Mesh mesh;
            // The lump name is the sprite, the frame letter and "0", for example "PUFFA0". Bright
            // effects get light -1; the others get 160.
            if (ClassicMonster.Ammo.SpriteParts(_sprite + _frames[_frame] + "0", _bright ? -1 : 160, out mat, out mesh, false, false, true))
            {
                _mf.sharedMesh = mesh;
                _mr.sharedMaterial = mat;
                _mf.transform.localPosition = -Vector3.up * mesh.bounds.center.y;
            }
        }

        void Update()
        {
            var body = GM.CurrentPlayerBody;
            if (body != null && body.Head != null) AmmoSystem.Billboard(transform, body.Head.position);

            // Integrated every frame, before the frame timer is checked. With zero gravity the
            // puff rises at a steady speed.
            _vy -= _gravity * Time.deltaTime;
            transform.position += Vector3.up * (_vy * Time.deltaTime);

            if (Time.time < _next) return;
            _next = Time.time + _tics / 35f;
            // Destroys after the last frame has had its full tic count.
            if (++_frame >= _frames.Length) { Destroy(gameObject); return; }
            SetFrame();
        }
    }
}
