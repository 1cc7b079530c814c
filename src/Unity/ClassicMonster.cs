/*
 * Runs one classic-rules monster as a Unity component, stepping a table of sprite frames at Doom's
 * 35 tics per second from Update. Spawn builds the collider, the billboard sprite and the
 * NavMeshAgent. NextStep moves through the frames: ChaseStep chooses melee, a ranged attack or a
 * new wander offset, DoAction carries out the attack, and SeqDone sends a finished sequence back
 * to Chase, loops it or holds the corpse frame. Game weapons reach Damage and monster attacks
 * reach Hurt; both feed pain, infighting targets and Die, while Alert floods noise through open
 * sectors to wake idle monsters. The static fields are shared by every instance, Update does
 * nothing while Root is null, and All lists every enabled monster.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.AI;
using DoomLoader.Doom;
using CR = DoomLoader.Doom.ClassicRules;
using BepInEx.Logging;

namespace DoomLoader.Unity
{
    /// <summary>
    /// Implements IFVRDamageable so the game's weapons call Damage; every other hit comes through
    /// Hurt.
    /// </summary>
    public sealed class ClassicMonster : MonoBehaviour, IFVRDamageable
    {
        public static SpriteIndex Sprites;
        public static AmmoSystem Ammo;
        public static ManualLogSource Log;
        public static DoomMap Map;
        public static LevelGeometryBuilder Builder;
        public static Transform Root;
        public static int Layer;
        public static Func<int, float> CeilingOf; // live ceiling for floor plates
        public static SoundFlood Flood;
        /// <summary>
        /// Holds only enabled monsters, because OnEnable adds to it and OnDisable removes from it,
        /// so a deactivated NoCorpse body drops out.
        /// </summary>
        public static readonly List<ClassicMonster> All = new List<ClassicMonster>();
        /// <summary>
        /// Metres per Doom map unit: 32 units make one metre, so a height of 56 gives a 1.75 m
        /// collider.
        /// </summary>
        public static float S = 1f / 32f;

        public ClassicDef Def;
        public int ThingIndex;
        public bool Ambush;
        public bool IsDead { get; private set; }

        // Tunable at any time; read per hit.
        public static readonly ClassicRules.DamageTuning Tuning = new ClassicRules.DamageTuning();
        /// <summary>
        /// Number of Damage calls still to be logged; each logged hit takes one off, and at 0
        /// logging stops.
        /// </summary>
        public static int HitsToLog = 20;
        /// <summary>
        /// One shared generator for every roll made by every monster.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Time of the last accepted Alert; it starts in the past so the first alert is never
        /// throttled.
        /// </summary>
        static float _lastAlert = -10f;

        enum Mode { Look, Chase, Melee, Missile, Pain, Death, Charge, Raise, Heal }

        Mode _mode = Mode.Look;
        /// <summary>
        /// Counts the action frames in the current sequence that did not replace it; it picks the
        /// volley in Def.Volleys and the stage in VileStep.
        /// </summary>
        int _actionIndex;
        VileFlame _flame;
        static readonly FrameStep[] ChargeLoop = FrameStep.Parse("C4*,D4*");
        static readonly FrameStep[] VileHeal = FrameStep.Parse("[10*,\\10*,]10*");
        FrameStep[] _seq;
        /// <summary>
        /// -1 before the first frame, because NextStep increments before it reads.
        /// </summary>
        int _step = -1;
        /// <summary>
        /// Time the current frame ends; float.MaxValue holds the frame forever, either for negative
        /// tics or for the final death frame.
        /// </summary>
        float _stepEnd;
        int _health;
        bool _justAttacked, _justHit;
        /// <summary>
        /// Chase frames left before a new wander offset is picked; ranged attacks are only
        /// considered once it is 0 or below.
        /// </summary>
        int _moveCount;
        /// <summary>
        /// Chase frames to wait before the first ranged roll; it is set to 8 on spawn and on
        /// revival.
        /// </summary>
        int _reaction;
        /// <summary>
        /// Yaw in degrees measured from +X toward +Z, as Atan2(z, x) gives it; sprite rotation and
        /// skull launch angles read it.
        /// </summary>
        float _facing;
        float _nextRepath, _nextLook, _nextLight, _nextShimmer, _chargeUntil;
        int _light = 160;
        Vector3 _chargeVel;
        Vector2 _wander;
        ClassicMonster _target;
        /// <summary>
        /// Until this time, a monster target can't be replaced by a new attacker or dropped by a
        /// hit from no source.
        /// </summary>
        float _thresholdUntil;

        NavMeshAgent _agent;
        CapsuleCollider _col;
        MeshFilter _mf;
        MeshRenderer _mr;
        Transform _spriteT;
        MaterialPropertyBlock _mpb;

        float _painSoundUntil;

        /// <summary>Per Doom sector: when a sound last flooded there.</summary>
        public static float[] HeardAt;

        /// <summary>
        /// Floor platform carrying the monster; while it is set the agent is disabled and Update
        /// pins the height to the platform top.
        /// </summary>
        FloorMover _ride;
        /// <summary>
        /// Point a chaser is steered to, and when that steering runs out.
        /// </summary>
        Vector3 _lure; float _lureUntil;

        /// <summary>
        /// Builds the root object with a capsule, a child sprite object and an agent, then adds
        /// this component and starts the Look sequence. The capsule radius is the smaller of the
        /// def radius and half the height: radius 20 and height 56 give min(0.625, 0.875) = 0.625
        /// m.
        /// </summary>
        public static ClassicMonster Spawn(ClassicDef def, int thingIndex, Thing thing, Vector3 navPos, int agentType)
        {
            var go = new GameObject("Classic_" + def.Sprite + "_" + thingIndex);
            go.layer = Layer;
            go.transform.SetParent(Root, true);
            go.transform.position = navPos;
            var col = go.AddComponent<CapsuleCollider>();
            col.radius = Mathf.Min(def.Radius * S, def.Height * S * 0.5f);
            col.height = def.Height * S;
            col.center = new Vector3(0, def.Height * S * 0.5f, 0);

            var sprite = new GameObject("Sprite");
            sprite.layer = Layer;
            sprite.transform.SetParent(go.transform, false);
            var mf = sprite.AddComponent<MeshFilter>();
            var mr = sprite.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            var agent = go.AddComponent<NavMeshAgent>();
            agent.agentTypeID = agentType;
            // The agent radius is clamped to 0.2..1.5 m, so for very small or very large defs it
            // differs from the collider radius.
            agent.radius = Mathf.Clamp(def.Radius * S, 0.2f, 1.5f);
            agent.height = def.Height * S;
            agent.speed = def.UnitsPerSecond * S;
            agent.acceleration = 60f;
            agent.angularSpeed = 0f; // we set facing directly
            agent.updateRotation = false;
            agent.autoBraking = false;
            // Stops 16 units outside its own radius: radius 20 gives 36 units, 1.125 m.
            agent.stoppingDistance = (def.Radius + 16) * S;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

            var m = go.AddComponent<ClassicMonster>();
            m.Def = def;
            m.ThingIndex = thingIndex;
            m._health = def.Health;
            // Flag bit 8 marks an ambush monster; Alert skips these, so only sight or damage wakes
            // them.
            m.Ambush = (thing.Flags & ThingFlags.Ambush) != 0;
            m._facing = thing.Angle;
            m._reaction = CR.ReactionTics; // Doom reaction time
            m._agent = agent; m._col = col; m._mf = mf; m._mr = mr; m._spriteT = sprite.transform;
            // Idle monsters stand still; isStopped is only touched on the mesh, because Unity
            // rejects it for an agent that is off the NavMesh.
            if (agent.isOnNavMesh) agent.isStopped = true;
            m.StartSeq(def.Look, Mode.Look);
            // Spawns begin at a random spot in the animation and look-check at a random interval.
            m._stepEnd = Time.time + (float)Rng.NextDouble() * 10f / 35f;
            // Staggers the 0.2 s sight checks so monsters spawned together don't all raycast in
            // the same frame.
            m._nextLook = Time.time + (float)Rng.NextDouble() * 0.3f;
            return m;
        }

        public static void ClearAll()
        {
            // Destroy only takes effect later in the frame, so each monster is switched off as it
            // is handed to it, and the list is cleared here directly.
            foreach (var m in All.ToArray()) if (m != null) { m.enabled = false; Destroy(m.gameObject); }
            All.Clear();
            ClassicProjectile.ClearAll();
            DoomFx.ClearAll();
        }

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// Subtracts the hover baseOffset, so floaters report the ground point under them.
        /// </summary>
        public Vector3 Feet => transform.position - Vector3.up * (_agent != null && _agent.enabled ? _agent.baseOffset : 0f);
        public Vector3 Center => transform.position + Vector3.up * (Def.Height * S * 0.5f);
        /// <summary>
        /// Gun height is 60% of the height, capped at 32 units: a height of 56 gives 33.6, so 32
        /// units, 1 m above the origin.
        /// </summary>
        Vector3 Muzzle => transform.position + Vector3.up * (Mathf.Min(32f, Def.Height * 0.6f) * S);

        /// <summary>
        /// A dead or deactivated monster target counts as none, and every Target* helper then falls
        /// back to the player.
        /// </summary>
        bool TargetIsMonster => _target != null && !_target.IsDead && _target.gameObject.activeInHierarchy;
        Vector3 TargetPoint(FVRPlayerBody body) => TargetIsMonster ? _target.Center : PlayerChest(body);
        Vector3 TargetFeet(FVRPlayerBody body) => TargetIsMonster ? _target.Feet : PlayerFeet(body);
        /// <summary>
        /// The player is treated as a 16-unit radius.
        /// </summary>
        float TargetRadius => TargetIsMonster ? _target.Def.Radius : CR.PlayerRadius;
        void HurtTarget(int dmg)
        {
            if (TargetIsMonster) _target.Hurt(dmg, this, _target.Center);
            else HurtPlayer(dmg);
        }

        // ---------- state machine ----------

        void StartSeq(FrameStep[] seq, Mode mode)
        {
            _mode = mode;
            _seq = seq != null && seq.Length > 0 ? seq : Def.Chase;
            _step = -1; _actionIndex = 0;
            NextStep();
        }

        /// <summary>
        /// Advances one frame and sets its end time. In Chase mode ChaseStep runs on every frame,
        /// whether or not it has an action; action frames then call DeathAction when dying or
        /// DoAction otherwise.
        /// </summary>
        void NextStep()
        {
            _step++;
            if (_step >= _seq.Length) { SeqDone(); return; }
            var f = _seq[_step];
            // A frame of 8 tics lasts 8/35 ≈ 0.229 s; negative tics hold the frame until something
            // else starts a sequence.
            _stepEnd = f.Tics < 0 ? float.MaxValue : Time.time + f.Tics / 35f;
            if (_mode == Mode.Chase) ChaseStep();
            if (f.Action && _seq == null) return;
            if (f.Action)
            {
                // Attacks, pain and death replace _seq, so the counter only advances when the
                // action left this sequence running.
                var before = _seq;
                if (_mode == Mode.Death) DeathAction(); else DoAction();
                if (_seq == before) _actionIndex++;
            }
        }

        void SeqDone()
        {
            switch (_mode)
            {
                case Mode.Look: _step = -1; NextStep(); break; // reset loop
                case Mode.Chase: _step = -1; NextStep(); break;
                case Mode.Missile:
                    // A missile sequence with a valid refire frame jumps back to it for as long as
                    // Refire succeeds.
                    if (Def.RefireFrom >= 0 && Def.RefireFrom < _seq.Length && Refire())
                    {
                        // One before the refire frame, because NextStep increments first.
                        _step = Def.RefireFrom - 1; NextStep(); break;
                    }
                    // Makes the next chase frame pick a new direction rather than attack again at
                    // once.
                    _justAttacked = true;
                    StartSeq(Def.Chase, Mode.Chase); break;
                case Mode.Raise: case Mode.Heal: StartSeq(Def.Chase, Mode.Chase); break;
                case Mode.Melee: _justAttacked = true; StartSeq(Def.Chase, Mode.Chase); break;
                case Mode.Pain: StartSeq(Def.Chase, Mode.Chase); break;
                // Once the launch frames end, ChargeLoop repeats until UpdateCharge ends the
                // flight.
                case Mode.Charge: _seq = ChargeLoop; _step = -1; NextStep(); break;
                case Mode.Death:
                    // Holds the last frame for good; this float.MaxValue is what TryRaiseCorpse
                    // looks for in a finished corpse.
                    _step = _seq.Length - 1; _stepEnd = float.MaxValue;
                    if (Def.NoCorpse) gameObject.SetActive(false);
                    break;
            }
        }

        // ---------- per-frame ----------

        void Update()
        {
            if (Root == null) return;
            var body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return;
            // At most 8 frames are taken per Update, so a long frame catches up step by step; the
            // loop also stops once a NoCorpse death deactivates the object.
            int guard = 0;
            // Zero-tic frames would otherwise loop.
            while (Time.time >= _stepEnd && _seq != null && gameObject.activeSelf && guard++ < 8) NextStep();
            // Drops a dead or deactivated monster target, so the player becomes the target again.
            if (_target != null && !TargetIsMonster) _target = null;
            if (_mode == Mode.Look && Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.2f;
                if (SeesPlayer(body, true)) Wake();
            }
            // Repaths at most every 0.3 s, and only while chasing with an agent that is on the
            // mesh.
            if (_mode == Mode.Chase && _agent.enabled && _agent.isOnNavMesh && Time.time >= _nextRepath)
            {
                _nextRepath = Time.time + 0.3f;
                // A lure from SteerTo overrides the target for its 1.5 s.
                if (Time.time < _lureUntil) { _agent.SetDestination(_lure); }
                else
                {
                    _agent.stoppingDistance = (Def.Radius + 16) * S;
                    // A far target gets the wander offset added to the destination.
                    var destFeet = TargetFeet(body);
                    // Past 256 units, 8 m, the target point is offset by the 64..160-unit wander
                    // vector so that chasers spread out.
                    if (HorizontalUnits(destFeet) > 256.0) destFeet += new Vector3(_wander.x, 0, _wander.y) * S;
                    // If no NavMesh point lies within 3 m, the previous destination is kept.
                    if (MonsterManager.Sample(destFeet, out var hit, 3f)) _agent.SetDestination(hit.position);
                }
                _agent.isStopped = false;
            }
            if (_mode == Mode.Charge) UpdateCharge(body);
            if (_ride != null)
            {
                // Ridden monsters are kinematic lift passengers; the floor mover owns their height while the platform runs.
                var p0 = transform.position; p0.y = _ride.TopWorldY; transform.position = p0;
            }
            else if (Def.Float && !IsDead && _mode != Mode.Charge) UpdateHover(body);
            Draw(body.Head.position);
        }

        public bool Riding => _ride != null;
        /// <summary>
        /// Does nothing for the dead, for floaters, for charging monsters or for a null floor; the
        /// agent is disabled so it won't fight the platform over height.
        /// </summary>
        public void BeginRide(FloorMover floor)
        {
            if (IsDead || Def.Float || _mode == Mode.Charge || floor == null) return;
            _ride = floor;
            if (_agent.enabled) { if (_agent.isOnNavMesh) _agent.isStopped = true; _agent.enabled = false; }
        }

        /// <summary>
        /// Living riders are placed on the platform top, re-enabled and warped onto the mesh within
        /// 1.5 m, and they repath on the next Update.
        /// </summary>
        public void EndRide()
        {
            if (_ride == null) return;
            float top = _ride.TopWorldY;
            _ride = null;
            if (IsDead) return; // corpses stay where the platform left them
            var p = transform.position; p.y = top; transform.position = p;
            _agent.enabled = true;
            // Snap back onto the NavMesh near the platform top.
            if (MonsterManager.Sample(p, out var hit, 1.5f)) _agent.Warp(hit.position);
            _agent.baseOffset = 0f;
            _nextRepath = 0f;
        }

        /// <summary>
        /// Awake means alive and past the Look state.
        /// </summary>
        public bool IsAwake => !IsDead && _mode != Mode.Look;
        public NavMeshAgent Agent => _agent;

        /// <summary>Lures a chaser towards a point for a short while.</summary>
        public void SteerTo(Vector3 p)
        {
            _lure = p; _lureUntil = Time.time + 1.5f;
            // No stopping distance while lured, so the monster walks onto the point; the chase restores it.
            _agent.stoppingDistance = 0f;
            // Applies at once when chasing; otherwise the lure waits, and Update only uses it if a
            // chase starts within the 1.5 s.
            if (_mode == Mode.Chase && _agent.enabled && _agent.isOnNavMesh) { _agent.SetDestination(p); _agent.isStopped = false; }
        }

        /// <summary>Moves the monster to a teleport exit, snapped to the NavMesh, with an optional new facing.</summary>
        public void TeleportTo(Vector3 floor, float doomAngle)
        {
            Vector3 snap = MonsterManager.Sample(floor, out var hit, 2f) ? hit.position : floor;
            if (_agent.enabled) _agent.Warp(snap); else transform.position = snap;
            if (!float.IsNaN(doomAngle)) _facing = doomAngle;
            if (_agent.enabled && !Def.Float) _agent.baseOffset = 0f;
            _lureUntil = 0f; _nextRepath = 0f;
        }

        /// <summary>
        /// Runs once per chase frame: count down reaction, let an archvile try a raise, face, then
        /// melee, then a ranged roll, then the wander countdown.
        /// </summary>
        void ChaseStep()
        {
            var body = GM.CurrentPlayerBody;
            if (body == null) return;
            if (_reaction > 0) _reaction--;
            if (Def.Attack == AttackKind.VileFire && TryRaiseCorpse()) return;
            var tp = TargetPoint(body);
            // Face where the NavMesh is taking us while moving, otherwise the target.
            var face = _agent.enabled && _agent.velocity.sqrMagnitude > 0.01f ? transform.position + _agent.velocity : tp;
            FaceTowards(face);
            // Right after an attack, this frame only picks a new wander direction.
            if (_justAttacked) { _justAttacked = false; NewChaseDir(); return; }
            double dist = HorizontalUnits(tp);
            if (Def.Melee != null && InMeleeRange(tp))
            {
                // Hitscan monsters play their melee sound here, at the start; DoAction skips it
                // for them, so it plays once.
                if (Def.Attack == AttackKind.Hitscan && Def.MeleeSound != null) DoomSfx.Play(Def.MeleeSound, Center, 1f);
                StartAttack(Def.Melee, Mode.Melee);
                return;
            }
            // Ranged attacks wait until the wander countdown has run out.
            if (Def.Missile != null && _moveCount <= 0 && CheckMissileRange(body, dist))
            {
                StartAttack(Def.Missile, Mode.Missile);
                return;
            }
            if (--_moveCount < 0) NewChaseDir();
            // 3 in 256 chance per chase frame of an idle sound.
            if (Def.ActiveSound != null && Rng.Next(256) < 3) DoomSfx.Play(Def.ActiveSound, Center, 0.8f);
        }

        /// <summary>
        /// Wander countdown 0..15 frames; the offset points in a random direction with length
        /// 64..160 units, and a near-zero roll gives no offset.
        /// </summary>
        void NewChaseDir()
        {
            _moveCount = Rng.Next(16);
            var w = new Vector2((float)(Rng.NextDouble() * 2 - 1), (float)(Rng.NextDouble() * 2 - 1));
            _wander = w.sqrMagnitude > 1e-4f ? w.normalized * (64f + (float)Rng.NextDouble() * 96f) : Vector2.zero;
        }

        // After being hit a monster fires back at once; otherwise reaction time and the distance roll gate ranged attacks.
        bool CheckMissileRange(FVRPlayerBody body, double dist)
        {
            if (!SeesTarget(body)) return false;
            if (_justHit) { _justHit = false; return true; }
            if (_reaction > 0) return false;
            // Fires when the roll of 0..255 is at least the threshold the def gives for this
            // distance.
            return Rng.Next(256) >= Def.MissileThreshold(dist);
        }

        /// <summary>
        /// Horizontal reach is 44 units plus the target radius, so 60 units or 1.875 m against the
        /// player; vertically the target must lie within one body height of the centre.
        /// </summary>
        bool InMeleeRange(Vector3 target) =>
            HorizontalUnits(target) < 44 + TargetRadius
            && Mathf.Abs(target.y - Center.y) < Def.Height * S;

        /// <summary>
        /// Stops the agent and faces the target before the sequence begins, so a frame-0 action
        /// aims correctly.
        /// </summary>
        void StartAttack(FrameStep[] seq, Mode mode)
        {
            if (_agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
            var body = GM.CurrentPlayerBody;
            if (body != null) FaceTowards(TargetPoint(body));
            StartSeq(seq, mode);
        }

        /// <summary>
        /// Performs the action of the current attack frame, facing the target again so the aim
        /// follows movement made during the windup.
        /// </summary>
        void DoAction()
        {
            var body = GM.CurrentPlayerBody;
            if (body == null || IsDead) return;
            var tp = TargetPoint(body);
            FaceTowards(tp);
            // A hit lands on a melee frame, or on a missile frame of a projectile monster that is
            // not MissileOnly and has the target in reach, which then claws instead of firing.
            if (Def.Melee != null && InMeleeRange(tp) && (_mode == Mode.Melee || (Def.Attack == AttackKind.Projectile && !Def.MissileOnly)))
            {
                if (Def.MeleeSound != null && Def.Attack != AttackKind.Hitscan) DoomSfx.Play(Def.MeleeSound, Center, 1f);
                // A multiplier of 3 with 10 dice sides gives 3..30 damage.
                HurtTarget(Def.MeleeMul * (Rng.Next(Def.MeleeDice) + 1));
                return;
            }
            // A melee frame with the target out of reach does nothing.
            if (_mode == Mode.Melee) return;
            switch (Def.Attack)
            {
                case AttackKind.Hitscan:
                    if (Def.AttackSound != null) DoomSfx.Play(Def.AttackSound, Center, 1f);
                    for (int i = 0; i < Def.Bullets; i++) FireBullet(body, tp);
                    break;
                case AttackKind.Projectile:
                    // Each action frame takes the next volley, staying on the last one once the
                    // counter runs past it; a null volley only plays the attack sound.
                    var vol = Def.Volleys != null && Def.Volleys.Length > 0 ? Def.Volleys[Math.Min(_actionIndex, Def.Volleys.Length - 1)] : null;
                    if (Def.Volleys != null && Def.Volleys.Length > 0 && vol == null) { if (Def.AttackSound != null) DoomSfx.Play(Def.AttackSound, Center, 1f); break; }
                    var aim = tp;
                    if (!TargetIsMonster && InvisibilityPatch.Invisible)
                    {
                        // Against an invisible player, aim with half the random spread.
                        float err = (float)CR.SpreadDegrees(Rng, true) * 0.5f;
                        // Rotates the aim about the muzzle in yaw only.
                        aim = Muzzle + Quaternion.Euler(0, err, 0) * (aim - Muzzle);
                    }
                    if (vol == null) ClassicProjectile.Fire(Def.Projectile, Muzzle, aim, this, 0f);
                    else foreach (float ang in vol) ClassicProjectile.Fire(Def.Projectile, Muzzle, aim, this, ang);
                    break;
                case AttackKind.SpawnSoul:
                    ShootSkull(_facing);
                    break;
                case AttackKind.VileFire:
                    VileStep(body);
                    break;
                case AttackKind.Charge:
                    if (Def.AttackSound != null) DoomSfx.Play(Def.AttackSound, Center, 1f);
                    // 700 units per second is 20 units per tic, 21.875 m/s.
                    _chargeVel = (tp - Center).normalized * (700f * S);
                    _chargeUntil = Time.time + 1.2f;
                    if (_agent.enabled) _agent.enabled = false;
                    _mode = Mode.Charge; // keep the sequence running during flight
                    break;
            }
        }

        /// <summary>
        /// Finds the nearest hit that is neither this monster nor a decoration, then checks the
        /// player cylinder. The player is hurt if that is closer; otherwise the nearest collider is
        /// a monster, a barrel or a wall, which gets a puff.
        /// </summary>
        void FireBullet(FVRPlayerBody body, Vector3 aimAt)
        {
            var origin = Muzzle; var dir = (aimAt - origin);
            dir = Quaternion.Euler(0, (float)CR.SpreadDegrees(Rng, !TargetIsMonster && InvisibilityPatch.Invisible), 0) * dir;
            dir.Normalize();
            // 2048 units, 64 m.
            float range = CR.MissileRange * S;
            int dmg = CR.BulletDamage(Rng);
            var hits = Physics.RaycastAll(origin, dir, range, 1 << Layer, QueryTriggerInteraction.Ignore);
            var best = default(RaycastHit); bool gotHit = false;
            foreach (var h in hits)
            {
                if (h.collider.gameObject == gameObject) continue;
                if (h.collider.GetComponent<DoomDecoration>() != null) continue; // passable prop
                if (!gotHit || h.distance < best.distance) { best = h; gotHit = true; }
            }
            bool hitBody = RayHitsPlayer(body, origin, dir, out float pt);
            if (hitBody && pt <= range && (!gotHit || pt < best.distance)) { HurtPlayer(dmg); return; }
            if (!gotHit) return;
            var target = best.collider.GetComponent<ClassicMonster>();
            if (target != null) { target.Hurt(dmg, this, best.point); return; }
            var barrel = best.collider.GetComponent<Barrel>();
            // The puff sits 5 cm back along the ray so it stays in front of the surface.
            if (barrel != null) { barrel.Hurt(dmg); DoomFx.Puff(best.point - dir * 0.05f); return; }
            DoomFx.Puff(best.point - dir * 0.05f);
        }

        public ClassicMonster CurrentMonsterTarget => TargetIsMonster ? _target : null;

        // Ray against the player's upright cylinder, from the feet to just above the head.
        static bool RayHitsPlayer(FVRPlayerBody body, Vector3 from, Vector3 dir, out float t)
        {
            t = 0;
            var head = body.Head.position;
            var feet = PlayerFeet(body);
            float r = CR.PlayerRadius * S; // Doom envelope
            var o = new Vector2(from.x - head.x, from.z - head.z);
            var d = new Vector2(dir.x, dir.z);
            float a = d.sqrMagnitude;
            if (a < 1e-6f) return false;
            // g is the ray parameter of closest approach in the horizontal plane; if it is
            // negative the player is behind the ray.
            float g = -Vector2.Dot(o, d) / a;
            if (g < 0) return false;
            float miss = (o + d * g).magnitude;
            if (miss > r) return false;
            // Backs off half the chord from the closest point to reach the cylinder wall. Because
            // dir is normalised, t is in metres like RaycastHit.distance; it is clamped to 0 when
            // the ray starts inside.
            t = Mathf.Max(0f, g - Mathf.Sqrt(r * r - miss * miss) / Mathf.Sqrt(a));
            float h = from.y + dir.y * t;
            // Allows 0.1 m below the feet and 0.15 m above the head.
            return h >= feet.y - 0.1f && h <= head.y + 0.15f;
        }

        /// <summary>
        /// Stops refiring with chance RefireStop/256; otherwise it keeps firing while the target
        /// stays visible.
        /// </summary>
        bool Refire()
        {
            var body = GM.CurrentPlayerBody;
            if (body == null || IsDead) return false;
            FaceTowards(TargetPoint(body));
            if (Rng.Next(256) < Def.RefireStop) return false;
            return SeesTarget(body);
        }

        /// <summary>
        /// Needs the type 3006 def, and stops once more than 20 of them are alive.
        /// </summary>
        void ShootSkull(float angleDeg)
        {
            if (!ClassicDef.ByType.TryGetValue(3006, out var skull)) return;
            int live = 0;
            foreach (var m in All)
                if (m != null && !m.IsDead && m.Def.DoomType == 3006) live++;
            if (live > 20) return;
            // Def radius 31 and skull radius 16 give 4 + 3 × 47 / 2 = 74.5 units, about 2.33 m
            // out.
            float projectileRadius = 4 + 3 * (Def.Radius + skull.Radius) / 2f;
            var dir = new Vector3(Mathf.Cos(angleDeg * Mathf.Deg2Rad), 0, Mathf.Sin(angleDeg * Mathf.Deg2Rad));
            var at = Feet + dir * (projectileRadius * S) + Vector3.up * (8f * S); // Doom launch z = caller z + 8
            var snap = MonsterManager.Sample(at, out var hit, 4f) ? hit.position : at;
            ClassicMonster skullMon;
            try
            {
                // Spawns with thing index -1 and a Thing that carries only the angle.
                skullMon = Spawn(skull, -1, new Thing { Angle = (int)angleDeg }, snap, _agent.agentTypeID);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("Lost soul spawn failed: " + e.Message);
                return;
            }
            // The new skull inherits this monster's target.
            skullMon._target = _target;
            var body = GM.CurrentPlayerBody;
            skullMon.LaunchCharge(at, body != null ? TargetPoint(body) : at + dir);
            if (!Clear(Center, skullMon.Center)) skullMon.Hurt(10000, null, skullMon.Center); // spawned into a wall: dies at once
        }

        // Lost soul missile form (Doom's skull attack launch: vel = 20 fu toward target centre).
        void LaunchCharge(Vector3 feet, Vector3 aimAt)
        {
            if (_agent.enabled) _agent.enabled = false;
            transform.position = feet;
            if (Def.AttackSound != null) DoomSfx.Play(Def.AttackSound, Center, 1f);
            FaceTowards(aimAt);
            _chargeVel = (aimAt - Center).normalized * (700f * S);
            _chargeUntil = Time.time + 1.2f;
            // Enters Charge directly at step 0 without going through NextStep, so no frame-0
            // action runs for the skull.
            _mode = Mode.Charge; _seq = ChargeLoop; _step = 0; _stepEnd = Time.time + ChargeLoop[0].Tics / 35f;
            _reaction = 0;
        }

        /// <summary>
        /// Only soul spawners act while dying: three skulls at 90, 180 and 270 degrees from the
        /// facing.
        /// </summary>
        void DeathAction()
        {
            if (Def.Attack != AttackKind.SpawnSoul) return;
            ShootSkull(_facing + 90);
            ShootSkull(_facing + 180);
            ShootSkull(_facing + 270);
        }

        /// <summary>
        /// Action frames in order: stage 0 plays the attack sound, stage 1 starts a new flame on
        /// the target, and stage 2 deals 20 damage and a 70-unit blast at the flame if the target is
        /// still visible.
        /// </summary>
        void VileStep(FVRPlayerBody body)
        {
            switch (_actionIndex)
            {
                case 0: DoomSfx.Play("DSVILATK", Center, 1f); break;
                case 1:
                    if (_flame != null) Destroy(_flame.gameObject);
                    _flame = VileFlame.Start(this, TargetIsMonster ? _target : null);
                    break;
                case 2:
                    if (_flame != null && SeesTarget(body))
                    {
                        DoomSfx.Play("DSBAREXP", TargetPoint(body), 1f);
                        HurtTarget(20);
                        Barrel.Blast(_flame.transform.position + Vector3.up * 0.3f, S, Layer, null, this, 70);
                    }
                    break;
            }
        }

        /// <summary>
        /// Looks for a finished corpse in reach that may be raised; on success it revives it and
        /// plays VileHeal, and the current chase frame ends there.
        /// </summary>
        bool TryRaiseCorpse()
        {
            foreach (var c in All)
            {
                if (c == null || c == this || !c.IsDead || c.Def.NoRaise || !c.gameObject.activeInHierarchy) continue;
                if (c._mode != Mode.Death || c._stepEnd != float.MaxValue) continue; // still on the lying-dead frame
                // Reach is both radii plus the speed: 20 + 20 + 15 gives 55 units.
                double reach = Def.Radius + c.Def.Radius + Def.Speed;
                if (HorizontalUnits(c.transform.position) > reach) continue;
                if (Mathf.Abs(c.transform.position.y - transform.position.y) > 1f) continue;
                FaceTowards(c.transform.position);
                if (_agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true; // the agent would glide away mid-animation
                DoomSfx.Play("DSSLOP", c.Center, 1f);
                c.Resurrect();
                StartSeq(VileHeal, Mode.Heal);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Restores full health and clears target and hit state. The monster goes back under Root
        /// with its agent and collider on, is re-snapped within 2 m and plays Def.Raise.
        /// </summary>
        public void Resurrect()
        {
            if (!IsDead) return;
            IsDead = false;
            _health = Def.Health;
            _target = null; _thresholdUntil = 0;
            _justHit = false;
            transform.SetParent(Root, true);
            _col.enabled = true;
            _agent.enabled = true;
            if (MonsterManager.Sample(transform.position, out var nh, 2f)) _agent.Warp(nh.position);
            _agent.baseOffset = 0f;
            if (_agent.isOnNavMesh) _agent.isStopped = true;
            _reaction = CR.ReactionTics; _nextRepath = 0;
            StartSeq(Def.Raise, Mode.Raise);
        }

        /// <summary>
        /// Moves the charger by its velocity each frame until 1.2 s pass, it reaches its target or
        /// a sweep hits something; then it re-enables the agent and returns to Chase.
        /// </summary>
        void UpdateCharge(FVRPlayerBody body)
        {
            var move = _chargeVel * Time.deltaTime;
            float r = Def.Radius * S;
            var from = Center;
            bool done = Time.time > _chargeUntil;
            if (!done)
            {
                // Contact means the centres come within the sum of both radii; the player counts
                // as 16 units wide.
                bool hitTarget = TargetIsMonster
                    ? Vector3.Distance(from + move, _target.Center) < r + _target.Def.Radius * S
                    : DistToPlayer(body, from + move) < r + CR.PlayerRadius * S;
                if (hitTarget)
                {
                    // Damage is ChargeMul times 1..8.
                    HurtTarget(Def.ChargeMul * (Rng.Next(8) + 1));
                    done = true;
                }
            }
            if (!done)
            {
                // The sweep uses 80% of the radius and ignores this monster's own collider; a
                // monster in the way is hurt, anything else just ends the flight.
                if (Physics.SphereCast(from, r * 0.8f, move.normalized, out var h, move.magnitude + 0.01f, 1 << Layer, QueryTriggerInteraction.Ignore)
                    && !IsSelf(h.collider))
                {
                    var target = h.collider.GetComponent<ClassicMonster>();
                    if (target != null) target.Hurt(Def.ChargeMul * (Rng.Next(8) + 1), this, h.point);
                    done = true;
                }
                else transform.position += move;
            }
            if (!done) return;
            _agent.enabled = true;
            if (MonsterManager.Sample(Feet, out var nh, 4f))
            {
                // Keeps the flight height as the hover offset: landing 2 m above the mesh point
                // leaves baseOffset at 2.
                float off = transform.position.y - nh.position.y;
                _agent.Warp(nh.position);
                _agent.baseOffset = Mathf.Max(0f, off);
            }
            StartSeq(Def.Chase, Mode.Chase);
        }

        void UpdateHover(FVRPlayerBody body)
        {
            if (!_agent.enabled || !_agent.isOnNavMesh) return;
            // Floaters hover at the target's height, then stay below the local ceiling.
            float groundY = transform.position.y - _agent.baseOffset;
            // The desired baseOffset puts the monster's centre at the target's centre, or 0.3 m
            // below the player's head.
            float wantOffset = (TargetIsMonster ? _target.Center.y : body.Head.position.y - 0.3f)
                - Def.Height * S * 0.5f - groundY;
            float clearance = float.MaxValue;
            var local = Root.InverseTransformPoint(transform.position) / S;
            int s = Builder.SectorAt(local.x, local.z);
            // Clearance is the sector ceiling in world space minus the ground and the body height,
            // read live through CeilingOf when it is set.
            if (s >= 0) clearance = Root.TransformPoint(new Vector3(0, (CeilingOf != null ? CeilingOf(s) : Map.Sectors[s].Ceiling) * S, 0)).y - groundY - Def.Height * S;
            wantOffset = Mathf.Clamp(wantOffset, 0f, Mathf.Max(0f, clearance));
            // Climbs or sinks at 140 units per second, about 4.4 m/s.
            _agent.baseOffset = Mathf.MoveTowards(_agent.baseOffset, wantOffset, 140f * S * Time.deltaTime);
        }

        // ---------- damage ----------

        // Game weapon damage → Doom damage.
        public void Damage(Damage d)
        {
            if (IsDead || d == null) return;
            // Uses the larger of total kinetic and the sum of blunt, piercing and cutting: 40
            // total against 25+10+5 gives 40.
            float kinetic = Mathf.Max(d.Dam_TotalKinetic, d.Dam_Blunt + d.Dam_Piercing + d.Dam_Cutting);
            float raw = kinetic + d.Dam_Thermal + d.Dam_TotalEnergetic;
            var klass = d.Class == FistVR.Damage.DamageClass.Melee ? CR.HitKind.Melee
                : d.Class == FistVR.Damage.DamageClass.Explosive ? CR.HitKind.Explosive
                : d.Class == FistVR.Damage.DamageClass.Projectile ? CR.HitKind.Bullet
                : CR.HitKind.Other;
            int dmg = CR.HitDamage(raw, klass, Tuning);
            // Berserk multiplies melee damage by 10.
            if (klass == CR.HitKind.Melee && BerserkPatch.Berserk) dmg = Mathf.RoundToInt(dmg * 10f);
            if (dmg <= 0) return;
            if (HitsToLog > 0 && Log != null)
            {
                HitsToLog--;
                Log.LogInfo("Classic hit: " + Def.Sprite + " took " + dmg + " (" + klass + ", raw " + raw.ToString("0")
                    + "; kinetic " + d.Dam_TotalKinetic.ToString("0") + ", blunt " + d.Dam_Blunt.ToString("0") + ", pierce " + d.Dam_Piercing.ToString("0") + ", cut " + d.Dam_Cutting.ToString("0")
                    + ", thermal " + d.Dam_Thermal.ToString("0") + "), health " + Mathf.Max(0, _health - dmg) + "/" + Def.Health);
            }
            // A zero point is taken as unset and replaced by the centre.
            var point = d.point != Vector3.zero ? d.point : Center;
            Hurt(dmg, null, point);
        }

        public void Hurt(int dmg) { Hurt(dmg, null, Center); }

        /// <summary>
        /// Shared damage path: blood or a puff, health loss, death at 0 or below, then the
        /// infighting target, waking and the pain roll.
        /// </summary>
        public void Hurt(int dmg, ClassicMonster source, Vector3 at)
        {
            if (IsDead || dmg <= 0) return;
            if (Def.DoomType == 3006) DoomFx.Puff(at); else DoomFx.Blood(at, dmg); // lost souls puff instead of bleeding
            _health -= dmg;
            if (_health <= 0) { Die(); return; }
            if (source != null && source != this && Time.time >= _thresholdUntil)
            {
                // A monster attacker becomes the target and holds it for 2.857 s, which is 100
                // tics.
                _target = source; _thresholdUntil = Time.time + CR.ThresholdSeconds;
            }
            else if (source == null && Time.time >= _thresholdUntil) _target = null;
            // Lets the next missile check fire at once, skipping reaction time and the distance
            // roll.
            _justHit = true;
            if (_mode == Mode.Look) Wake();
            // Pain chance is PainChance/256; charging monsters never flinch.
            if (_mode != Mode.Charge && Rng.Next(256) < Def.PainChance)
            {
                if (_agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
                if (Time.time >= _painSoundUntil)
                {
                    DoomSfx.Play(Def.PainSound, Center, 1f);
                    _painSoundUntil = Time.time + 0.2f; // streams of hits no longer stack pain sounds
                }
                StartSeq(Def.Pain, Mode.Pain);
            }
        }

        /// <summary>
        /// Marks the monster dead, removes the flame, ride and agent, drops floating bodies to the
        /// floor, then picks a normal or gibbing death.
        /// </summary>
        void Die()
        {
            IsDead = true;
            if (_flame != null) { Destroy(_flame.gameObject); _flame = null; }
            _ride = null; // death keeps the body where the floor took it
            if (_agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
            float lift = _agent.enabled ? _agent.baseOffset : 0f;
            _agent.enabled = false;
            // Only a hovering body is dropped, onto the first surface within 20 m below it.
            if (lift > 0 && !Def.NoCorpse && Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out var h, 20, 1 << Layer, QueryTriggerInteraction.Ignore))
                transform.position = h.point;
            _col.enabled = false;
            if (Ammo != null && !Def.NoCorpse) Ammo.AttachToFloor(transform);
            // Gibs when health falls below minus the full health: 60 health needs the monster at
            // -61 or lower.
            bool xdeath = Def.XDeath != null && Def.XDeath.Length > 0 && _health < -Def.Health;
            if (xdeath) DoomSfx.Play("DSSLOP", Center, 1f);
            else if (Def.DeathSounds.Length > 0) DoomSfx.Play(Def.DeathSounds[Rng.Next(Def.DeathSounds.Length)], Center, 1f);
            StartSeq(xdeath ? Def.XDeath : Def.Death, Mode.Death);
        }

        // ---------- alert ----------

        // Doom P_NoiseAlert: floods the sound through connected open sectors and wakes the non-ambush monsters in them.
        public static void Alert(Vector3 worldPos)
        {
            if (Root == null || Flood == null || Time.time - _lastAlert < 0.25f) return; // don't recompute the flood for bursts of noise
            _lastAlert = Time.time;
            var local = Root.InverseTransformPoint(worldPos) / S;
            int s = Builder.SectorAt(local.x, local.z);
            if (s < 0) return;
            // Open decides which neighbouring sectors the sound can cross.
            var reach = Flood.Flood(s, Open);
            if (HeardAt != null)
                for (int i = 0; i < reach.Length && i < HeardAt.Length; i++) if (reach[i]) HeardAt[i] = Time.time;
            foreach (var m in All.ToArray())
            {
                // Only idle, non-ambush monsters in a reached sector wake.
                if (m == null || m.IsDead || m._mode != Mode.Look || m.Ambush) continue;
                var l = Root.InverseTransformPoint(m.transform.position) / S;
                int ms = Builder.SectorAt(l.x, l.z);
                if (ms >= 0 && reach[ms]) m.Wake();
            }
        }

        /// <summary>True if a noise reached this point's sector within the last minute.</summary>
        public static bool HeardRecently(Vector3 world)
        {
            if (HeardAt == null || Root == null || Builder == null) return false;
            var l = Root.InverseTransformPoint(world) / S;
            int s = Builder.SectorAt(l.x, l.z);
            return s >= 0 && s < HeardAt.Length && Time.time - HeardAt[s] < 60f;
        }

        /// <summary>
        /// Sectors connect only when the gap between the higher floor and the lower ceiling is
        /// positive, so a closed door with its ceiling on the floor blocks sound.
        /// </summary>
        static bool Open(int a, int b)
        {
            float ca = CeilingOf != null ? CeilingOf(a) : Map.Sectors[a].Ceiling;
            float cb = CeilingOf != null ? CeilingOf(b) : Map.Sectors[b].Ceiling;
            return Mathf.Min(ca, cb) - Mathf.Max(Map.Sectors[a].Floor, Map.Sectors[b].Floor) > 0;
        }

        /// <summary>
        /// Plays a random sight sound and starts chasing; it does nothing unless the monster is
        /// idle and alive.
        /// </summary>
        void Wake()
        {
            if (_mode != Mode.Look || IsDead) return;
            if (Def.SightSounds.Length > 0) DoomSfx.Play(Def.SightSounds[Rng.Next(Def.SightSounds.Length)], Center, 1f);
            StartSeq(Def.Chase, Mode.Chase);
        }

        // ---------- LOS ----------

        bool SeesPlayer(FVRPlayerBody body, bool frontOnly)
        {
            // Eye height is 75% of the body height.
            var eye = transform.position + Vector3.up * (Def.Height * S * 0.75f);
            var tgt = body.Head.position;
            if (frontOnly)
            {
                double d = HorizontalUnits(tgt);
                float toPlayer = Mathf.Atan2(tgt.z - eye.z, tgt.x - eye.x) * Mathf.Rad2Deg;
                if (Mathf.Abs(Mathf.DeltaAngle(_facing, toPlayer)) > 90 && d > CR.MeleeRange) return false;
            }
            return Clear(eye, tgt);
        }

        // Line of sight to the current target; monsters, barrels and decorations don't block it.
        bool SeesTarget(FVRPlayerBody body)
        {
            if (!TargetIsMonster) return SeesPlayer(body, false);
            var eye = transform.position + Vector3.up * (Def.Height * S * 0.75f);
            return Clear(eye, _target.Center);
        }

        /// <summary>
        /// Any collider on Layer blocks the line except monsters, barrels and decorations.
        /// </summary>
        public static bool Clear(Vector3 a, Vector3 b)
        {
            var d = b - a;
            foreach (var h in Physics.RaycastAll(a, d, d.magnitude, 1 << Layer, QueryTriggerInteraction.Ignore))
                if (h.collider.GetComponent<ClassicMonster>() == null && h.collider.GetComponent<Barrel>() == null
                    && h.collider.GetComponent<DoomDecoration>() == null) return false;
            return true;
        }

        bool IsSelf(Collider c) => c != null && c.gameObject == gameObject;

        /// <summary>
        /// Horizontal distance from this monster, in Doom units.
        /// </summary>
        double HorizontalUnits(Vector3 p)
        {
            var d = p - transform.position; d.y = 0;
            return d.magnitude / S;
        }

        /// <summary>
        /// Keeps the old facing when the point is almost straight above or below.
        /// </summary>
        void FaceTowards(Vector3 p)
        {
            var d = p - transform.position;
            if (d.x * d.x + d.z * d.z > 1e-6f) _facing = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Chest is 0.35 m below the head.
        /// </summary>
        public static Vector3 PlayerChest(FVRPlayerBody body) => body.Head.position - Vector3.up * 0.35f;
        /// <summary>
        /// Falls back to 1.6 m below the head when there is no player root.
        /// </summary>
        static Vector3 PlayerFeet(FVRPlayerBody body)
        {
            // Use the player root's floor height under the head.
            return GM.CurrentPlayerRoot != null
                ? new Vector3(body.Head.position.x, GM.CurrentPlayerRoot.position.y, body.Head.position.z)
                : body.Head.position - Vector3.up * 1.6f;
        }

        /// <summary>
        /// Distance to the vertical segment between the feet and the head.
        /// </summary>
        public static float DistToPlayer(FVRPlayerBody body, Vector3 p)
        {
            var head = body.Head.position;
            var feet = PlayerFeet(body);
            float y = Mathf.Clamp(p.y, Mathf.Min(feet.y, head.y), Mathf.Max(feet.y, head.y));
            return Vector3.Distance(p, new Vector3(head.x, y, head.z));
        }

        /// <summary>Doom damage lands as a percentage of the player's max health.</summary>
        public static void HurtPlayer(int doomDamage)
        {
            var body = GM.CurrentPlayerBody;
            if (body == null || doomDamage <= 0) return;
            // On skill 1, 15 becomes 7, and 1 stays 1.
            if (ThingFlags.Skill == 1) doomDamage = Math.Max(1, doomDamage / 2); // Doom "I'm too young to die": monster-inflicted damage halves
            float maxHp = body.GetMaxHealthPlayerRaw();
            // 20 Doom damage against 5000 max health registers 1000.
            if (maxHp > 0f) body.RegisterPlayerHit(doomDamage / 100f * maxHp);
        }

        // ---------- drawing ----------
        void Draw(Vector3 eye)
        {
            if (_seq == null || _step < 0 || _step >= _seq.Length) return;
            var step = _seq[_step];
            if (Time.time >= _nextLight)
            {
                _nextLight = Time.time + 0.25f;
                var local = Root.InverseTransformPoint(transform.position) / S;
                int s = Builder.SectorAt(local.x, local.z);
                if (s >= 0) _light = Map.Sectors[s].Light;
            }
            // The rotation comes from the viewer-to-monster angle measured against the monster's
            // facing.
            int rot = CR.Rotation(Mathf.Atan2(transform.position.z - eye.z, transform.position.x - eye.x) * Mathf.Rad2Deg, _facing);
            if (!Sprites.TryGet(Def.Sprite, step.Frame, rot, out var e)) return;
            bool shadow = Def.Shadow && !IsDead;
            // Bright frames pass -1 instead of the sector light.
            if (Ammo.SpriteParts(e.Lump, step.Bright ? -1 : _light, out var mat, out var mesh, e.Flip, shadow))
            {
                _mf.sharedMesh = mesh;
                _mr.sharedMaterial = mat;
            }
            // Spectre fuzz: re-roll the shadow tint once per tic.
            if (shadow && Time.time >= _nextShimmer)
            {
                // 28.5714 ms is one tic at 35 per second.
                _nextShimmer = Time.time + 28.5714f / 1000f;
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                _mpb.SetColor("_Color", new Color(0.02f, 0.02f, 0.03f, 0.2f + (float)Rng.NextDouble() * 0.35f));
                _mr.SetPropertyBlock(_mpb);
            }
            else if (!shadow && _mpb != null) { _mr.SetPropertyBlock(null); _mpb = null; }
            AmmoSystem.Billboard(_spriteT, eye);
        }
    }
}
