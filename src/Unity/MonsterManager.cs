/*
 * Spawns each level's monsters either as Sosig AI or as sprite-drawn ClassicMonsters, after baking
 * a NavMesh from the level's colliders, then keeps them running from a quarter-second poll in
 * Update. Begin clears the previous level and starts the BuildAndSpawn coroutine, which picks
 * templates, sorts spawn points nearest the player first, holds Sosigs past MaxSosigs in a reserve
 * and bakes the mesh. Update then retries failed starts, feeds the reserve, unsticks Sosigs,
 * records deaths and drops ammo or weapons. Floor movers and doors report through OnMoverStarted,
 * OnMoverSettled and OnDoorChanged, which carry riders and queue a delayed asynchronous rebuild.
 * The static Live, Movers and BuiltHeight collections and ClassicMonster's statics are shared with
 * other code, and a generation counter stops any coroutine started for an earlier level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.AI;
using Random = System.Random;

namespace DoomLoader.Unity
{
	// Spawns a level's monsters as Sosigs or classic sprite monsters, builds their NavMesh and tracks kills.
	public sealed class MonsterManager : MonoBehaviour
	{
		/// <summary>
		/// Clear checks it for null, but spawning, supply and rebuild paths call it directly, so it
		/// must be assigned before Begin.
		/// </summary>
		public ManualLogSource Log;
		/// <summary>
		/// When null, deaths still count as kills but nothing drops; BuildAndSpawn also hands it to
		/// ClassicMonster.Ammo.
		/// </summary>
		public AmmoSystem Ammo;   // set by MapRunner: monster drops land here
		/// <summary>
		/// Doom thing type to Sosig enemy ID names tried in order; "auto" expands to the type's
		/// MonsterDef defaults, and types missing from MonsterDef.ByType are skipped.
		/// </summary>
		public readonly Dictionary<int, string[]> Replacements = new Dictionary<int, string[]>();
		/// <summary>
		/// Compared with NextDouble in [0, 1) once per death of a monster with a WeaponDrop class,
		/// so 0 never drops and 1 always does.
		/// </summary>
		public float WeaponDropChance = 0.25f;
		/// <summary>
		/// Shared by the weapon-drop roll and BesideCorpse's random direction.
		/// </summary>
		readonly Random _dropRng = new Random();
		/// <summary>
		/// Counts only live Sosigs; classic monsters are never capped, and 0 or less turns off both
		/// the cap and the reserve.
		/// </summary>
		public int MaxSosigs = 60;
		/// <summary>Drawn as their Doom sprites instead of H3VR Sosig templates.</summary>
		public bool ClassicStyle;
		/// <summary>Doom's monster sprites, for ClassicStyle.</summary>
		public SpriteIndex Sprites;
		/// <summary>
		/// Only passed on to ClassicMonster.CeilingOf when spawning starts.
		/// </summary>
		public Func<int, float> CeilingOf;

		/// <summary>
		/// Static so other code can read monster positions without a reference; a Sosig leaves it
		/// when Update sees it dead, when its start fails, or on Clear.
		/// </summary>
		public static readonly List<Sosig> Live = new List<Sosig>();
		/// <summary>
		/// Keyed by sector index; null values are skipped everywhere they are read.
		/// </summary>
		public static Dictionary<int, FloorMover> Movers = new Dictionary<int, FloorMover>();
		/// <summary>
		/// Each mover's CurrentHeight at the last bake; a mover whose height now differs by 0.5 or
		/// more is treated as moved, and one with no entry counts as moved too.
		/// </summary>
		static readonly Dictionary<int, float> BuiltHeight = new Dictionary<int, float>();

		/// <summary>
		/// Matched against "ItemID DisplayName"; alternatives are unanchored, so "M1911 Pistol"
		/// hits both "1911" and "pistol".
		/// </summary>
		static readonly RegexOptions RxOpt = RegexOptions.IgnoreCase;
		static readonly Regex PistolName = new Regex("pistol|handgun|revolver|glock|m9|1911|beretta|makarov|tokarev|luger|deagle|deserteagle|usp|p226|p250|p320|ppk|walther|fiveseven|five-seven|cz75|sig|colt|magnum|derringer|mauserc96|c96|hipoint|hi-point|sw|smith", RxOpt);
		static readonly Regex ShotgunName = new Regex("shotgun|shotty|870|mossberg|remington|spas|saiga|benelli|m1014|ks23|ks-23|sawn|toz|ithaca|1897|aa12|coach|doublebarrel|double ?barrel|sxs|overunder|over-under|auto5|striker|usas|hammerless|pump|12g|gauge", RxOpt);

		/// <summary>
		/// Every monster spawned for the current level, dead ones included so Count can report
		/// them; only Sosigs whose start failed are removed before Clear.
		/// </summary>
		readonly List<Monster> _monsters = new List<Monster>();
		/// <summary>
		/// Thing indexes killed on the map named _killedMap; BuildAndSpawn skips them when that map
		/// is begun again.
		/// </summary>
		readonly HashSet<int> _killed = new HashSet<int>();
		/// <summary>
		/// Keeps any Sosig from being handed to DeSpawn twice; destroyed entries are pruned in
		/// Clear.
		/// </summary>
		readonly HashSet<Sosig> _despawned = new HashSet<Sosig>();
		/// <summary>
		/// Filled by OnMoverStarted and emptied by EndRides for the same sector.
		/// </summary>
		readonly Dictionary<int, List<ClassicMonster>> _classicRiders = new Dictionary<int, List<ClassicMonster>>();
		readonly Dictionary<int, List<Sosig>> _sosigRiders = new Dictionary<int, List<Sosig>>();
		/// <summary>
		/// Filled nearest-first past the cap; failed starts go back at the front, though the supply
		/// step picks by distance to the player anyway.
		/// </summary>
		readonly List<int> _reserve = new List<int>();   // Doom thing indexes waiting to spawn
		readonly Dictionary<int, int> _retries = new Dictionary<int, int>();   // failed starts per thing, for the give-up log

		/// <summary>
		/// Removed from the NavMesh system in Clear and before the synchronous rebuild, so at most
		/// one instance is registered.
		/// </summary>
		NavMeshDataInstance _navInstance;
		NavMeshData _navData;
		/// <summary>
		/// The running BuildAndSpawn; cleared once its spawn loop ends, and while set, reserve
		/// spawns and NavMesh rebuilds wait.
		/// </summary>
		Coroutine _job;
		/// <summary>
		/// Raised by Clear and Begin; coroutines capture it and quit as soon as it differs.
		/// </summary>
		int _generation;
		float _nextPoll;
		string _killedMap;
		/// <summary>
		/// Captured after the first bake so every rebuild uses the same settings, bounds and root.
		/// </summary>
		NavMeshBuildSettings _navSettings;
		Bounds _navBounds;
		Transform _navRoot;
		bool _navDirty;
		bool _navRebuilding;
		/// <summary>
		/// Each mover or door event pushes this 0.1 s ahead, so a burst of events collapses into
		/// one rebuild.
		/// </summary>
		float _navRebuildAfter;
		/// <summary>
		/// Door events since the last rebuild, only for its log line.
		/// </summary>
		int _doorRebuilds;
		int _navRebuildsLogged;
		/// <summary>
		/// Saved after the first bake so reserve and retried Sosigs can be placed later with the
		/// same map, builder, root and scale.
		/// </summary>
		DoomMap _ctxMap;
		LevelGeometryBuilder _ctxBuilder;
		Transform _ctxRoot;
		float _ctxS;
		Dictionary<int, SosigEnemyTemplate> _ctxTemplates;
		int _playerIFF;
		int _monsterIFF;
		/// <summary>
		/// Reserve spawns happen at most once per 0.5 s.
		/// </summary>
		float _nextReserve;
		static Material _spectreMat;   // shared by every invisible monster without its own material
		/// <summary>
		/// Limits unstick log lines to 20 per level.
		/// </summary>
		int _unstuckLogged;
		/// <summary>
		/// The scene settings our handler is attached to, so unsubscribing reaches the same object
		/// even if the current scene settings change.
		/// </summary>
		FVRSceneSettings _hooked;

		/// <summary>
		/// Counts thing indexes, so kills from earlier runs of the same map stay included until
		/// ResetKills or a different map.
		/// </summary>
		public int KilledCount { get { CheckDeaths(); return _killed.Count; } }

		/// <summary>
		/// Feet and Awake are snapshots taken when Handles runs; Teleport and Steer act on the live
		/// monster.
		/// </summary>
		public sealed class MonsterHandle
		{
			public object Key;             // the Sosig or the ClassicMonster
			public Vector3 Feet;
			public bool Awake;
			public NavMeshAgent Agent;
			/// <summary>
			/// Classics pass both arguments to TeleportTo; the Sosig version ignores the float.
			/// </summary>
			public Action<Vector3, float> Teleport;
			public Action<Vector3> Steer;
		}

		/// <summary>
		/// Exactly one of Sosig and Classic is set, matching IsClassic.
		/// </summary>
		sealed class Monster
		{
			public Sosig Sosig;
			public ClassicMonster Classic;
			public bool IsClassic;
			public int DoomType;
			/// <summary>
			/// Index into the map's Things; the key for _killed, _reserve and _retries.
			/// </summary>
			public int ThingIndex;
			public bool Dead;
			/// <summary>
			/// Body position and time of the last once-per-second stall sample in CheckStuck.
			/// </summary>
			public Vector3 LastBody;
			public float LastMoveCheck;
			public int Unsticks;
			/// <summary>
			/// -1 means not currently snagged or stalled; otherwise the time the condition began.
			/// </summary>
			public float SnagSince = -1f;
			public float StallSince = -1f;
		}

		/// <summary>
		/// Wraps NavMesh.SamplePosition and also rejects hits whose height differs by more than the
		/// larger of radius and 1 m: with radius 1.5 and p.y 0, a hit at y 2 fails; with radius 0.5
		/// the limit is still 1 m.
		/// </summary>
		public static bool Sample(Vector3 p, out NavMeshHit hit, float radius, int areaMask = -1)
		{
			if (!NavMesh.SamplePosition(p, out hit, radius, areaMask)) return false;
			// A hit on a floor far above or below (closer in plan than our own floor) doesn't count.
			return Mathf.Abs(hit.position.y - p.y) <= Mathf.Max(radius, 1f);
		}

		/// <summary>Feet positions of every live monster, Sosig or classic.</summary>
		public static List<Vector3> LivePositions()
		{
			// Dead Sosigs leave Live only at the next Update poll, so one just killed can still
			// appear here.
			var ps = new List<Vector3>();
			foreach (var s in Live)
				if (s != null) ps.Add(PositionOf(s));
			foreach (var c in ClassicMonster.All)
				if (c != null && !c.IsDead) ps.Add(c.Feet);
			return ps;
		}

		/// <summary>One steerable handle per live monster.</summary>
		public List<MonsterHandle> Handles()
		{
			// Skips dead monsters and Sosigs not InControl, so every handle can be steered.
			var hs = new List<MonsterHandle>();
			foreach (var m in _monsters)
			{
				if (m.Dead) continue;
				if (m.IsClassic)
				{
					var cm = m.Classic;
					if (cm == null || cm.IsDead) continue;
					hs.Add(new MonsterHandle { Key = cm, Feet = cm.Feet, Awake = cm.IsAwake,
						Agent = cm.Agent, Teleport = cm.TeleportTo, Steer = cm.SteerTo });
					continue;
				}
				var s = m.Sosig;
				if (s == null || s.BodyState != Sosig.SosigBodyState.InControl) continue;
				Vector3 f = PositionOf(s);
				// Awake: off its spawn guard order, holding a fresh target, or near a recent noise.
				bool up = s.CurrentOrder != Sosig.SosigOrder.GuardPoint
					|| (s.Priority != null && s.Priority.HasFreshTarget())
					|| ClassicMonster.HeardRecently(f);
				hs.Add(new MonsterHandle {
					Key = s,
					Feet = f,
					Awake = up,
					Agent = s.Agent,
					Teleport = (p, a) => {
						try
						{
							s.TeleportSosig(p);
							var pb = GM.CurrentPlayerBody;
							if (pb != null && pb.Head != null)
								s.CommandAssaultPoint(pb.Head.position - Vector3.up * 1.4f);
						}
						catch (Exception) { }
					},
					Steer = p => { try { s.CommandAssaultPoint(p); } catch (Exception) { } }
				});
			}
			return hs;
		}

		/// <summary>Let killed monsters be spawnable again.</summary>
		public void ResetKills() { _killed.Clear(); _killedMap = null; }

		/// <summary>
		/// Kills are kept only when the same map name is begun again; Clear already bumped
		/// _generation, and the ++ gives this coroutine its own fresh number.
		/// </summary>
		public void Begin(DoomMap map, LevelGeometryBuilder builder, Transform levelRoot, float s)
		{
			Clear();
			if (_killedMap != map.Name) { _killed.Clear(); _killedMap = map.Name; }
			_job = StartCoroutine(BuildAndSpawn(map, builder, levelRoot, s, ++_generation));
		}

		public void Clear()
		{
			// Stopping the job and bumping the generation first makes any rebuild coroutine quit
			// at its next check.
			if (_job != null) { StopCoroutine(_job); _job = null; }
			_generation++;
			_despawned.RemoveWhere(x => x == null);
			var fresh = 0;
			// Despawns our own Sosigs, then any other Sosigs in the scene, counting those as fresh
			// for the log.
			foreach (var m in _monsters) if (m.Sosig != null && _despawned.Add(m.Sosig)) DeSpawn(m.Sosig);
			_monsters.Clear();
			foreach (var s in FindObjectsOfType<Sosig>())
				if (s != null && _despawned.Add(s)) { DeSpawn(s); fresh++; }
			if (fresh > 0 && Log != null) Log.LogInfo("Cleared " + fresh + " other Sosig(s) from the scene.");
			ClassicMonster.ClearAll();
			HookGunfire(false);
			Live.Clear();
			_unstuckLogged = 0;
			// The removal has to happen while the instance is still valid; the fresh default
			// instance then reads as not valid.
			if (_navInstance.valid) NavMesh.RemoveNavMeshData(_navInstance);
			_navInstance = new NavMeshDataInstance();
			_navData = null;
			_reserve.Clear(); _retries.Clear();
			_ctxRoot = null; _ctxTemplates = null; _navDirty = false; _navRebuilding = false; _navRoot = null;
			BuiltHeight.Clear(); _classicRiders.Clear(); _sosigRiders.Clear();
		}

		/// <summary>Our solid geometry as NavMesh build sources: `Static`, `Floor_*`, and closed doors monsters can't open.</summary>
		static List<NavMeshBuildSource> CollectSources(Transform root, out Bounds bounds)
		{
			// Returns an empty list with default bounds when there is no Static group.
			bounds = new Bounds();
			var src = new List<NavMeshBuildSource>();
			var statics = root.Find("Static");
			if (statics == null) return src;
			// A closed door monsters can't open is a wall in the mesh.
			var cols = new List<MeshCollider>(statics.GetComponentsInChildren<MeshCollider>());
			// Only direct children of the root are checked for Floor_ groups and doors.
			foreach (Transform child in root)
			{
				if (child.name.StartsWith("Floor_")) cols.AddRange(child.GetComponentsInChildren<MeshCollider>());
				var dc = child.GetComponent<DoorController>();
				if (dc != null && !dc.MonstersCanOpen && dc.IsClosed)
					cols.AddRange(child.GetComponentsInChildren<MeshCollider>());
			}
			// Starts the box at the first corner instead of the origin, so the bounds hold only
			// real geometry.
			bool hasBounds = false;
			foreach (var c in cols)
			{
				if (c.sharedMesh == null) continue;
				Matrix4x4 m = c.transform.localToWorldMatrix;
				// Area 0 is Unity's built-in Walkable area.
				src.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = c.sharedMesh, transform = m, area = 0 });
				var mb = c.sharedMesh.bounds;
				// Bits 0, 1 and 2 of i choose max or min on x, y and z; i = 5 (binary 101) gives
				// (max.x, min.y, max.z), so all eight corners are transformed into world space.
				for (int i = 0; i < 8; i++)
				{
					Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? mb.min.x : mb.max.x, (i & 2) == 0 ? mb.min.y : mb.max.y, (i & 4) == 0 ? mb.min.z : mb.max.z));
					if (!hasBounds) { bounds = new Bounds(p, Vector3.zero); hasBounds = true; }
					else bounds.Encapsulate(p);
				}
			}
			return src;
		}

		/// <summary>The largest travel of any moving floor, in Doom units.</summary>
		static float MoverTravel(DoomMap map)
		{
			// A mover from 0 to 128 gives 128; BuildAndSpawn grows the bake bounds by this times s
			// times 2.
			float travel = 0f;
			foreach (var kv in Movers)
				if (kv.Value != null) travel = Mathf.Max(travel, kv.Value.Info.High - kv.Value.Info.Low);
			return travel;
		}

		static void RecordBuiltHeights()
		{
			// Cleared first so movers gone from Movers lose their entries.
			BuiltHeight.Clear();
			foreach (var kv in Movers)
				if (kv.Value != null) BuiltHeight[kv.Key] = kv.Value.CurrentHeight;
		}

		/// <summary>A mover came to rest: end its rides if the NavMesh already has it at this height, else queue a rebuild.</summary>
		public void OnMoverSettled(int sector)
		{
			// No rebuild is needed when the bake already has the floor at its resting height;
			// otherwise the rides end after the rebuild, in RebuildNav.
			FloorMover fm;
			if (!Movers.TryGetValue(sector, out fm) || fm == null) return;
			float baked;
			if (BuiltHeight.TryGetValue(sector, out baked) && Mathf.Abs(baked - fm.CurrentHeight) < 0.5f)
			{
				EndRides(sector);
				return;
			}
			_navDirty = true;
			_navRebuildAfter = Time.time + 0.1f;
		}

		/// <summary>A door monsters can't open changed: queue a NavMesh rebuild.</summary>
		public void OnDoorChanged(DoorController dc)
		{
			// Doors monsters can open are never in the mesh, and before the first bake there is
			// nothing to update.
			if (dc == null || dc.MonstersCanOpen || _navData == null) return;
			_navDirty = true;
			_navRebuildAfter = Time.time + 0.1f;
			_doorRebuilds++;
		}

		/// <summary>A mover starts: monsters standing on it ride along.</summary>
		public void OnMoverStarted(FloorMover fm)
		{
			// Needs the spawning context, which exists only after the first bake.
			if (fm == null || ClassicMonster.Builder == null || _navRoot == null) return;
			int sector = fm.Info.Sector;
			float top = fm.TopWorldY;
			float S = ClassicMonster.S;
			List<ClassicMonster> classics;
			// One list per sector, created once and reused; EndRides clears it.
			if (!_classicRiders.TryGetValue(sector, out classics)) _classicRiders[sector] = classics = new List<ClassicMonster>();
			List<Sosig> sosigs;
			if (!_sosigRiders.TryGetValue(sector, out sosigs)) _sosigRiders[sector] = sosigs = new List<Sosig>();
			foreach (var m in _monsters)
			{
				if (m.Dead) continue;
				Vector3 feet;
				if (m.IsClassic)
				{
					// Floating monsters and classics already riding are left out.
					if (m.Classic == null || m.Classic.IsDead || m.Classic.Riding || m.Classic.Def.Float) continue;
					feet = m.Classic.Feet;
				}
				else
				{
					if (m.Sosig == null || m.Sosig.BodyState != Sosig.SosigBodyState.InControl) continue;
					// Without a body, PositionOf gives the agent's position instead of the CoreRB
					// minus 0.9 m estimate.
					feet = m.Sosig.CoreRB != null ? m.Sosig.CoreRB.position - Vector3.up * 0.9f : PositionOf(m.Sosig);
				}
				// World feet to map coordinates: into root space, then divided by S, so local.x
				// and local.z line up with the things' X and Y; 32 m with S 0.03125 gives 1024.
				Vector3 local = _navRoot.InverseTransformPoint(feet) / S;
				// Rides only if standing in the mover's sector within 1 m of its top.
				if (ClassicMonster.Builder.SectorAt(local.x, local.z) != sector || Mathf.Abs(feet.y - top) > 1f) continue;
				if (m.IsClassic)
				{
					// Classics ride along at once; Sosigs are only noted and moved onto the floor
					// when the ride ends.
					m.Classic.BeginRide(fm);
					if (!classics.Contains(m.Classic)) classics.Add(m.Classic);
				}
				else if (!sosigs.Contains(m.Sosig)) sosigs.Add(m.Sosig);
			}
		}

		/// <summary>
		/// Returns how many monsters were ended or moved; a Sosig with no NavMesh within 1.5 m of
		/// the mover's top keeps its place.
		/// </summary>
		int EndRides(int sector)
		{
			int ended = 0;
			List<ClassicMonster> classics;
			if (_classicRiders.TryGetValue(sector, out classics))
			{
				foreach (var c in classics)
					if (c != null && c.Riding) { c.EndRide(); ended++; }
				classics.Clear();
			}
			List<Sosig> sosigs;
			FloorMover fm;
			if (_sosigRiders.TryGetValue(sector, out sosigs) && Movers.TryGetValue(sector, out fm) && fm != null)
			{
				foreach (var s in sosigs)
				{
					if (s == null || s.BodyState != Sosig.SosigBodyState.InControl) continue;
					Vector3 p = s.CoreRB != null ? s.CoreRB.position : PositionOf(s);
					NavMeshHit hit;
					if (!Sample(new Vector3(p.x, fm.TopWorldY, p.z), out hit, 1.5f, -1)) continue;
					try { s.TeleportSosig(hit.position); ended++; }
					catch (Exception) { }
				}
				sosigs.Clear();
			}
			return ended;
		}

		void UpdateNavRebuild()
		{
			// Clearing the flag before the coroutine starts lets events arriving mid-rebuild queue
			// one more.
			if (!_navDirty || _navRebuilding || _job != null || _navData == null || _navRoot == null || Time.time < _navRebuildAfter) return;
			_navDirty = false;
			StartCoroutine(RebuildNav(_generation));
		}

		IEnumerator RebuildNav(int gen)
		{
			_navRebuilding = true;
			var sw = Stopwatch.StartNew();
			Bounds unused;
			var sources = CollectSources(_navRoot, out unused);
			// Updates the existing NavMeshData in place, inside the first bake's bounds, so the
			// registered instance stays the same.
			var op = NavMeshBuilder.UpdateNavMeshDataAsync(_navData, _navSettings, sources, _navBounds);
			while (!op.isDone)
			{
				// A level change mid-build resets the flag so the next level can rebuild.
				if (gen != _generation) { _navRebuilding = false; yield break; }
				yield return null;
			}
			// Sectors whose height moved since the last bake, found before RecordBuiltHeights
			// overwrites the old values.
			var moved = new HashSet<int>();
			foreach (var kv in Movers)
			{
				if (kv.Value == null) continue;
				float baked;
				if (!BuiltHeight.TryGetValue(kv.Key, out baked) || Mathf.Abs(baked - kv.Value.CurrentHeight) >= 0.5f)
					moved.Add(kv.Key);
			}
			RecordBuiltHeights();
			int putBack = 0;
			// Riders are ended first, then any other monster in a moved sector is put on the new
			// floor.
			foreach (int sector in moved) putBack += EndRides(sector);
			putBack += RelocateMonsters(moved);
			int doors = _doorRebuilds;
			_doorRebuilds = 0;
			// Logs only the first 20 rebuilds.
			if (_navRebuildsLogged++ < 20)
				Log.LogInfo("NavMesh updated"
					+ (moved.Count > 0 ? " for moved floor(s) " + string.Join(",", new List<int>(moved).ConvertAll(x => x.ToString()).ToArray()) : "")
					+ (doors > 0 ? (moved.Count > 0 ? " and " : " for ") + doors + " door(s) monsters can't open (opened / shut)" : "")
					+ " in " + sw.ElapsedMilliseconds + " ms"
					+ (putBack > 0 ? "; " + putBack + " monster(s) put back on their floor" : "") + ".");
			_navRebuilding = false;
		}

		/// <summary>Puts monsters standing in moved sectors back onto their floor's new height.</summary>
		int RelocateMonsters(HashSet<int> moved)
		{
			// For each monster in a moved sector, the floor height is CurrentHeight times S in
			// root space, and the monster is moved to the NavMesh point within 1.5 m of it.
			if (moved.Count == 0 || ClassicMonster.Builder == null || _navRoot == null) return 0;
			int n = 0;
			float S = ClassicMonster.S;
			foreach (var m in _monsters)
			{
				if (m.Dead) continue;
				Vector3 feet;
				if (m.IsClassic)
				{
					if (m.Classic == null || m.Classic.IsDead) continue;
					feet = m.Classic.Feet;
				}
				else
				{
					if (m.Sosig == null || m.Sosig.BodyState != Sosig.SosigBodyState.InControl) continue;
					feet = PositionOf(m.Sosig);
				}
				Vector3 local = _navRoot.InverseTransformPoint(feet) / S;
				int sector = ClassicMonster.Builder.SectorAt(local.x, local.z);
				FloorMover fm;
				if (sector < 0 || !moved.Contains(sector) || !Movers.TryGetValue(sector, out fm) || fm == null) continue;
				float floorY = _navRoot.TransformPoint(new Vector3(0f, fm.CurrentHeight * S, 0f)).y;
				NavMeshHit hit;
				if (!Sample(new Vector3(feet.x, floorY, feet.z), out hit, 1.5f, -1)) continue;
				// The NaN second argument is passed as is to TeleportTo.
				if (m.IsClassic) m.Classic.TeleportTo(hit.position, float.NaN);
				else
				{
					try { m.Sosig.TeleportSosig(hit.position); }
					catch (Exception) { continue; }
				}
				n++;
			}
			return n;
		}

		/// <summary>How far the mover under these feet is from the height the NavMesh was built with, in meters.</summary>
		public static float MoverOffset(Vector3 feet)
		{
			// Baked 0 and CurrentHeight 64 at S 0.03125 give 2 m; returns 0 with no movers, no
			// spawning context, a point outside every sector, or a sector not in the last bake.
			if (Movers.Count == 0 || ClassicMonster.Builder == null || ClassicMonster.Root == null) return 0f;
			Vector3 local = ClassicMonster.Root.InverseTransformPoint(feet) / ClassicMonster.S;
			int sector = ClassicMonster.Builder.SectorAt(local.x, local.z);
			FloorMover fm;
			float baked;
			if (sector < 0 || !Movers.TryGetValue(sector, out fm) || fm == null || !BuiltHeight.TryGetValue(sector, out baked)) return 0f;
			return (fm.CurrentHeight - baked) * ClassicMonster.S;
		}

		Sosig SpawnSosig(Thing t, int ti, SosigEnemyTemplate tmpl, Vector3 pos)
		{
			// Thing angle in degrees to a facing in the map plane: 0 faces +x, 90 faces +z.
			float a = t.Angle * Mathf.Deg2Rad;
			var facing = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
			var opts = new SosigAPI.SpawnOptions
			{
				SpawnActivated = true,
				IFF = _monsterIFF,
				SpawnWithFullAmmo = true,
				EquipmentMode = MonsterDef.ByType[t.Type].PrimaryOnly ? SosigAPI.SpawnOptions.EquipmentSlots.Primary : SosigAPI.SpawnOptions.EquipmentSlots.All,
				SpawnState = Sosig.SosigOrder.GuardPoint,
				SosigTargetPosition = pos,
				SosigTargetRotation = facing
			};
			Sosig sosig = null;
			// Spawn exceptions are logged and end in null, which callers count as a failure.
			try { sosig = SosigAPI.Spawn(tmpl, opts, pos, Quaternion.LookRotation(facing)); }
			catch (Exception e) { Log.LogError("Sosig spawn failed: " + e.Message); }
			if (sosig == null) return null;
			try
			{
				// IFF and friend or enemy are set again after spawning; a failure here only logs,
				// and the Sosig is still registered below.
				sosig.SetIFF(_monsterIFF);
				sosig.SetOriginalIFFTeam(_monsterIFF);
				if (sosig.Priority != null)
				{
					sosig.Priority.MakeEnemy(_playerIFF);
					sosig.Priority.MakeFriendly(_monsterIFF);
				}
				sosig.CommandGuardPoint(pos, true);
				sosig.SetDominantGuardDirection(facing);
			}
			catch (Exception e) { Log.LogWarning("Sosig setup: " + e.Message); }
			ApplyDoomTraits(sosig, MonsterDef.ByType[t.Type]);
			_monsters.Add(new Monster { Sosig = sosig, DoomType = t.Type, ThingIndex = ti });
			Live.Add(sosig);
			return sosig;
		}

		/// <summary>Retries Sosigs that failed to start, and feeds the reserve in as others die.</summary>
		void UpdateSosigSupply()
		{
			// Waits for the context saved by BuildAndSpawn.
			if (_ctxRoot == null || _ctxTemplates == null) return;
			// Walks backwards because failed entries are removed in place.
			for (int i = _monsters.Count - 1; i >= 0; i--)
			{
				var m = _monsters[i];
				if (m.IsClassic) continue;
				var sg = m.Sosig;
				if (sg == null || !SosigInitWatch.Failed.Contains(sg)) continue;
				SosigInitWatch.Failed.Remove(sg);
				Live.Remove(sg);
				if (_despawned.Add(sg)) DeSpawn(sg);
				_monsters.RemoveAt(i);
				int tries;
				_retries.TryGetValue(m.ThingIndex, out tries);
				// Failures one to three requeue the thing at the front; the fourth gives up on it
				// for this level.
				_retries[m.ThingIndex] = ++tries;
				if (tries <= 3) _reserve.Insert(0, m.ThingIndex);   // front: retried next
				else Log.LogWarning("Giving up on " + MonsterDef.ByType[m.DoomType].Name + " (thing " + m.ThingIndex + "): its Sosig failed to start 3 times.");
			}
			// Drops destroyed Sosigs from the failure set.
			SosigInitWatch.Failed.RemoveWhere(x => x == null);
			if (_job != null || _reserve.Count == 0 || Time.time < _nextReserve) return;
			_nextReserve = Time.time + 0.5f;
			int alive = 0;
			foreach (var s in Live) if (s != null && s.BodyState != Sosig.SosigBodyState.Dead) alive++;
			if (MaxSosigs > 0 && alive >= MaxSosigs) return;
			var pb = GM.CurrentPlayerBody;
			if (pb == null || pb.Head == null) return;
			int pick = -1; float best = float.MaxValue; Vector3 pickPos = Vector3.zero;
			// Picks the reserve entry nearest the player's head, but skips any within 8 m unless
			// it is a retry.
			for (int i = 0; i < _reserve.Count; i++)
			{
				var rt = _ctxMap.Things[_reserve[i]];
				int rs = _ctxBuilder.SectorAt(rt.X, rt.Y);
				if (rs < 0) continue;
				Vector3 rp = _ctxRoot.TransformPoint(new Vector3(rt.X * _ctxS, _ctxMap.Sectors[rs].Floor * _ctxS, rt.Y * _ctxS));
				float d = Vector3.Distance(rp, pb.Head.position);
				if (d < 8f && !_retries.ContainsKey(_reserve[i])) continue;   // too close to appear unless it already failed once
				if (d < best) { pick = i; best = d; pickPos = rp; }
			}
			if (pick < 0) return;
			int ti = _reserve[pick];
			_reserve.RemoveAt(pick);
			var t = _ctxMap.Things[ti];
			// A killed thing is dropped from the reserve without spawning.
			if (_killed.Contains(ti)) return;
			SosigEnemyTemplate tmpl;
			if (!_ctxTemplates.TryGetValue(t.Type, out tmpl)) return;
			NavMeshHit hit;
			// Same placement as the first spawn: within 1.5 m, else within 6 m if the hit lies
			// less than 24 * s above or below; at s 0.03125 that is 0.75 m.
			if (!Sample(pickPos, out hit, 1.5f, -1) && !(Sample(pickPos, out hit, 6f, -1) && Mathf.Abs(hit.position.y - pickPos.y) < 24f * _ctxS)) return;
			if (SpawnSosig(t, ti, tmpl, hit.position) != null)
				Log.LogInfo("Spawned " + MonsterDef.ByType[t.Type].Name + " (thing " + ti + ")" + (_retries.ContainsKey(ti) ? " again after a failed start" : " from reserve") + "; " + _reserve.Count + " waiting.");
		}

		void DeSpawn(Sosig s)
		{
			try { s.DeSpawnSosig(); }
			catch (Exception) { if (s != null) Destroy(s.gameObject); }   // one that broke on its own shouldn't take the others with it
		}

		/// <summary>Picks Sosig templates, builds the NavMesh, then spawns the level's monsters nearest first.</summary>
		IEnumerator BuildAndSpawn(DoomMap map, LevelGeometryBuilder builder, Transform root, float s, int gen)
		{
			// Each replaced type goes to classic if its sprite loads, else to a Sosig template,
			// else it is left out.
			var templates = new Dictionary<int, SosigEnemyTemplate>();
			var classic = new Dictionary<int, ClassicDef>();
			foreach (var kv in Replacements)
			{
				MonsterDef def;
				if (!MonsterDef.ByType.TryGetValue(kv.Key, out def)) continue;   // not something Doom has
				// Classic style draws a monster as its Doom sprite when that sprite is loaded.
				ClassicDef cd;
				// Classic style needs Sprites to have the type's sprite for the 'A', 1 lookup;
				// otherwise the type falls back to a Sosig template.
				if (ClassicStyle && Sprites != null && ClassicDef.ByType.TryGetValue(kv.Key, out cd))
				{
					SpriteIndex.Entry probe;
					if (Sprites.TryGet(cd.Sprite, 'A', 1, out probe)) { classic[kv.Key] = cd; continue; }
				}
				var tmpl = FindTemplate(def, kv.Value);
				if (tmpl != null)
				{
					templates[kv.Key] = tmpl;
					Log.LogInfo(def.Name + " -> Sosig template " + tmpl.SosigEnemyID + " (\"" + tmpl.DisplayName + "\")");
				}
				else Log.LogWarning("No Sosig template found for " + def.Name + " (tried " + string.Join(", ", kv.Value) + ").");
			}
			if (classic.Count > 0)
				Log.LogInfo("Classic monsters: " + classic.Count + " Doom monster types drawn as Doom sprites" + (templates.Count > 0 ? ", " + templates.Count + " still Sosigs" : "") + ".");
			// Counts before waiting so a level without monsters ends at once.
			int total = 0;
			foreach (var t in map.Things)
				if ((templates.ContainsKey(t.Type) || classic.ContainsKey(t.Type)) && ThingFlags.Present(t.Flags)) total++;
			if (total == 0) { Log.LogInfo("No monsters to spawn on " + map.Name + "."); yield break; }
			// Let the level's geometry settle first.
			yield return new WaitForFixedUpdate();
			yield return null;
			// Both checks come after the yields because Clear or a destroyed level can happen
			// while waiting.
			if (gen != _generation) yield break;
			if (root == null) yield break;
			var player = GM.CurrentPlayerBody;
			int playerIFF = player != null ? player.GetPlayerIFF() : 0;
			// Monsters take IFF 2 when the player is 1 and IFF 1 otherwise, so the two sides
			// always differ.
			int monsterIFF = playerIFF == 1 ? 2 : 1;
			Log.LogInfo("Player IFF " + playerIFF + (player != null && player.IsGhosted ? " (GHOSTED: AI cannot see you)" : "")
				+ ", visibility x" + (player != null ? player.VisibilityMult.ToString("0.00") : "?")
				+ "; monsters use IFF " + monsterIFF + ".");
			// Skips killed things, types with neither template nor sprite, things whose flags say
			// absent, and points outside every sector.
			var order = new List<int>();
			for (int i = 0; i < map.Things.Count; i++)
			{
				var t = map.Things[i];
				if (_killed.Contains(i)) continue;
				if (!(templates.ContainsKey(t.Type) || classic.ContainsKey(t.Type))) continue;
				if (!ThingFlags.Present(t.Flags)) continue;
				if (builder.SectorAt(t.X, t.Y) < 0) continue;
				order.Add(i);
			}
			// Root-local head position divided by s, so its x and z compare directly with thing X
			// and Y.
			Vector3 headPos = player != null && player.Head != null ? root.InverseTransformPoint(player.Head.position) / s : Vector3.zero;
			// Sorts by squared map-plane distance, so the nearest monsters spawn first and the
			// farthest wait in the reserve.
			order.Sort((x, y) =>
			{
				var a = map.Things[x]; var b = map.Things[y];
				float dax = new Vector2(a.X - headPos.x, a.Y - headPos.z).sqrMagnitude;
				float dbx = new Vector2(b.X - headPos.x, b.Y - headPos.z).sqrMagnitude;
				return dax.CompareTo(dbx);
			});
			int capped = 0;
			_reserve.Clear(); _retries.Clear();
			// Counts only Sosig types in that order; with MaxSosigs 60 the 61st Sosig onward goes
			// to the reserve, and i-- keeps the index right after RemoveAt.
			if (MaxSosigs > 0)
			{
				int sg = 0;
				for (int i = 0; i < order.Count; i++)
				{
					if (!templates.ContainsKey(map.Things[order[i]].Type)) continue;
					if (++sg > MaxSosigs) { _reserve.Add(order[i]); order.RemoveAt(i--); capped++; }
				}
			}
			float agentR, agentH;
			int agentType = AgentTypeOf(templates, out agentR, out agentH);
			NavMeshBuildSettings settings = NavMesh.GetSettingsByID(agentType);
			// At s 0.03125 the climb is at least 0.77 m.
			settings.agentClimb = Mathf.Max(settings.agentClimb, 24f * s + 0.02f);
			if (agentH > 0f) settings.agentHeight = Mathf.Clamp(agentH, 1.2f, 2f);
			else if (classic.Count > 0) settings.agentHeight = 56f * s;
			// A prefab height of 1.9 m clamps to 1.9, then is capped at 56 * s - 0.12 = 1.63 m at
			// s 0.03125.
			settings.agentHeight = Mathf.Min(settings.agentHeight, 56f * s - 0.12f);
			if (agentR > 0f) settings.agentRadius = Mathf.Clamp(agentR, 0.2f, 0.45f);
			else if (classic.Count > 0) settings.agentRadius = Mathf.Clamp(20f * s, 0.2f, 0.45f);
			settings.minRegionArea = 0.05f;
			var statics = root.Find("Static");
			if (statics == null)
			{
				Log.LogError("Level has no Static group; cannot build NavMesh.");
				yield break;
			}
			Bounds bounds;
			var sources = CollectSources(root, out bounds);
			if (sources.Count == 0)
			{
				Log.LogError("No collision geometry for the NavMesh.");
				yield break;
			}
			// Bounds.Expand grows the size, so 128 units of travel at s 0.03125 adds 2 + 8 = 10 m
			// of height, 5 m above and below, leaving room for movers' floors.
			bounds.Expand(new Vector3(2f, 2f + MoverTravel(map) * s * 2f, 2f));
			var sw = Stopwatch.StartNew();
			_navData = new NavMeshData(agentType);
			// The instance is registered before the async bake fills it.
			_navInstance = NavMesh.AddNavMeshData(_navData);
			var op = NavMeshBuilder.UpdateNavMeshDataAsync(_navData, settings, sources, bounds);
			while (!op.isDone)
			{
				if (gen != _generation) yield break;
				yield return null;
			}
			_navSettings = settings; _navBounds = bounds; _navRoot = root; RecordBuiltHeights();
			// Sampling the spawn points checks that the async bake actually covered them.
			int coverage = Coverage(map, builder, root, s, order);
			Log.LogInfo("NavMesh for " + map.Name + " built in " + sw.ElapsedMilliseconds + " ms (agent type " + agentType + ", climb " + settings.agentClimb.ToString("0.00") + " m, height " + settings.agentHeight.ToString("0.00") + " m, radius " + settings.agentRadius.ToString("0.00") + " m, " + sources.Count + " sources, bounds " + bounds.size.ToString("0") + "); covers " + coverage + "/" + Mathf.Min(order.Count, 10) + " sampled spawn points.");
			// A synchronous bake replaces the mesh when none of the sampled points is covered.
			if (coverage == 0 && order.Count > 0)
			{
				Log.LogWarning("NavMesh doesn't cover the spawn points; rebuilding synchronously.");
				if (_navInstance.valid) NavMesh.RemoveNavMeshData(_navInstance);
				_navData = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
				_navInstance = NavMesh.AddNavMeshData(_navData);
				yield return null;
				coverage = Coverage(map, builder, root, s, order);
				Log.LogInfo("Rebuilt NavMesh covers " + coverage + "/" + Mathf.Min(order.Count, 10) + " sampled spawn points.");
			}
			// Sosigs need H3VR's AI manager to start: wait a while for it.
			if (templates.Count > 0 && GM.CurrentAIManager == null)
			{
				// Real time, so a paused or slowed clock doesn't stretch the 15 s limit.
				float giveUp = Time.realtimeSinceStartup + 15f;
				while (GM.CurrentAIManager == null && Time.realtimeSinceStartup < giveUp)
				{
					if (gen != _generation) yield break;
					yield return null;
				}
				Log.LogInfo(GM.CurrentAIManager != null ? "Waited for H3VR's AI manager before spawning Sosigs." : "H3VR's AI manager is still missing; Sosigs may fail to start (they'll be retried).");
			}
			if (gen != _generation) yield break;
			if (root == null) yield break;
			// All of this must be set before ClassicMonster.Spawn below and before reserve
			// spawning in UpdateSosigSupply.
			_ctxMap = map;
			_ctxBuilder = builder;
			_ctxRoot = root;
			_ctxS = s;
			_ctxTemplates = templates;
			_playerIFF = playerIFF;
			_monsterIFF = monsterIFF;
			ClassicMonster.Sprites = Sprites;
			ClassicMonster.Ammo = Ammo;
			ClassicMonster.Log = Log;
			ClassicMonster.Map = map;
			ClassicMonster.Builder = builder;
			ClassicMonster.Root = root;
			ClassicMonster.S = s;
			var statics2 = root.Find("Static");
			ClassicMonster.Layer = statics2 != null ? statics2.gameObject.layer : 0;
			ClassicMonster.CeilingOf = CeilingOf;
			ClassicMonster.Flood = new SoundFlood(map);
			ClassicMonster.HeardAt = new float[map.Sectors.Count];
			for (int i = 0; i < ClassicMonster.HeardAt.Length; i++) ClassicMonster.HeardAt[i] = -1000f;   // nothing heard yet
			// From here on gunfire alerts classic monsters.
			HookGunfire(true);
			int spawned = 0, failed = 0, spawnedClassic = 0, offFloor = 0;
			foreach (int i in order)
			{
				var t = map.Things[i];
				SosigEnemyTemplate tmpl;
				ClassicDef cd;
				bool isClassic = classic.TryGetValue(t.Type, out cd);
				if (!isClassic && !templates.TryGetValue(t.Type, out tmpl)) continue;
				if (!ThingFlags.Present(t.Flags)) continue;
				// Fetched again because the short-circuit above leaves tmpl unassigned for
				// classics, which C# rejects.
				templates.TryGetValue(t.Type, out tmpl);
				int sector = builder.SectorAt(t.X, t.Y);
				if (sector < 0) continue;
				// Spawn point at the thing's map position, on its sector's floor height.
				Vector3 p = root.TransformPoint(new Vector3(t.X * s, map.Sectors[sector].Floor * s, t.Y * s));
				NavMeshHit hit;
				bool onMesh = Sample(p, out hit, 1.5f, -1);
				if (!onMesh && Sample(p, out hit, 6f, -1) && Mathf.Abs(hit.position.y - p.y) < 24f * s) onMesh = true;
				// Logs at most five monsters placed far off their floor.
				if (onMesh && Mathf.Abs(hit.position.y - p.y) > 24f * s && offFloor++ < 5)
					Log.LogInfo("  " + MonsterDef.ByType[t.Type].Name + " (thing " + i + ", sector " + sector + ") placed " + (hit.position.y - p.y).ToString("+0.00;-0.00") + " m off its floor, " + Vector3.Distance(new Vector3(hit.position.x, 0f, hit.position.z), new Vector3(p.x, 0f, p.z)).ToString("0.00") + " m sideways");
				if (!onMesh) { failed++; if (failed <= 8) Log.LogInfo("  could not place " + MonsterDef.ByType[t.Type].Name + " (thing " + i + " at " + t.X + "," + t.Y + ", sector " + sector + ") on the NavMesh"); continue; }
				if (isClassic)
				{
					ClassicMonster m = null;
					try { m = ClassicMonster.Spawn(cd, i, t, hit.position, agentType); }
					catch (Exception e) { Log.LogError("Classic monster spawn failed: " + e); }
					if (m == null) { failed++; continue; }
					_monsters.Add(new Monster { Classic = m, IsClassic = true, DoomType = t.Type, ThingIndex = i });
					spawnedClassic++;
					continue;
				}
				var sosig = SpawnSosig(t, i, tmpl, hit.position);
				if (gen != _generation) { if (sosig != null) sosig.DeSpawnSosig(); yield break; }   // map changed mid-spawn: don't leak it
				if (sosig == null) { failed++; continue; }
				spawned++;
				// One Sosig per frame; classics all spawn in the same frame.
				yield return null;
			}
			Log.LogInfo("Spawned " + spawned + " Sosigs" + (spawnedClassic > 0 ? " and " + spawnedClassic + " classic monsters" : "") + " on " + map.Name + (failed > 0 ? " (" + failed + " not on NavMesh)" : "") + (capped > 0 ? "; " + capped + " farthest wait in reserve until Sosigs die (MaxSosigs " + MaxSosigs + ")" : "") + ".");
			// Cleared before the diagnostic wait so reserve spawns and rebuilds can start.
			_job = null;
			yield return new WaitForSeconds(5f);
			if (gen != _generation) yield break;
			var head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
			int kept = 0;
			// Five seconds in, logs the state of the first six Sosigs.
			foreach (var m in _monsters)
			{
				if (m.Sosig == null) continue;
				if (kept++ < 6)
				{
					var s2 = m.Sosig;
					bool friend = s2.Priority != null && s2.Priority.IsFriend(playerIFF);
					bool fresh = s2.Priority != null && s2.Priority.HasFreshTarget();
					float d = head != null ? Vector3.Distance(head.position, PositionOf(s2)) : -1f;
					Log.LogInfo("  Sosig " + kept + ": IFF " + s2.GetIFF() + ", player is " + (friend ? "FRIEND" : "enemy") + ", order " + s2.CurrentOrder + ", state " + s2.BodyState + ", has target " + fresh + ", " + d.ToString("0.0") + " m from you" + (s2.E != null ? ", sight " + s2.E.MaximumSightRange.ToString("0") + " m" : ""));
				}
			}
		}

		static bool IsMelee(FVRObject o)
		{ return o.Category == FVRObject.ObjectCategory.MeleeWeapon || o.Category == FVRObject.ObjectCategory.Firearm_Melee; }

		/// <summary>Pistols: pistol-sized tags, or unsized ones named like pistols (with shotguns taken back out).</summary>
		static bool IsPistol(FVRObject o)
		{
			// Pistol or pocket size always counts; unsized items and special sidearms need a
			// pistol-like name that doesn't also match the shotgun list.
			if (o.TagFirearmSize == FVRObject.OTagFirearmSize.Pistol || o.TagFirearmSize == FVRObject.OTagFirearmSize.Pocket)
				return true;
			return (o.TagFirearmSize == FVRObject.OTagFirearmSize.None || o.Category == FVRObject.ObjectCategory.Firearm_Sidearm_Special)
				&& PistolName.IsMatch(o.ItemID + " " + o.DisplayName) && !ShotgunName.IsMatch(o.ItemID + " " + o.DisplayName);
		}

		/// <summary>Shotguns: gauge rounds, or named as such.</summary>
		static bool IsShotgun(FVRObject o)
		{
			// Round type names containing "gauge" or "12g" count, as does a shotgun-like name.
			return o.RoundType.ToString().ToLowerInvariant().Contains("gauge") || o.RoundType.ToString().Contains("12g")
				|| ShotgunName.IsMatch(o.ItemID + " " + o.DisplayName);
		}

		/// <summary>Whether an item can stand in for Doom's weapon.</summary>
		static bool Fits(FVRObject o, WeaponClass w)
		{
			// A null item never fits; classes other than Pistol, Shotgun and Melee take any item.
			if (o == null) return false;
			switch (w)
			{
				case WeaponClass.Pistol: return IsPistol(o);
				case WeaponClass.Shotgun: return IsShotgun(o);
				case WeaponClass.Melee: return IsMelee(o);
				default: return true;
			}
		}

		/// <summary>Every weapon option of the template fits; a template without weapons only fits melee.</summary>
		static bool Qualifies(SosigEnemyTemplate t, WeaponClass w)
		{
			// One weapon option that doesn't fit rejects the whole template.
			if (w == WeaponClass.None) return true;
			if (t.WeaponOptions == null || t.WeaponOptions.Count == 0) return w == WeaponClass.Melee;
			foreach (var o in t.WeaponOptions)
				if (!Fits(o, w)) return false;
			return true;
		}

		/// <summary>
		/// For logs: lists the template's items and marks those that don't fit the class.
		/// </summary>
		static string Weapons(SosigEnemyTemplate t, WeaponClass w)
		{
			if (t.WeaponOptions == null || t.WeaponOptions.Count == 0) return "none";
			var names = new List<string>();
			foreach (var o in t.WeaponOptions)
				names.Add(o == null ? "null" : o.ItemID + (w == WeaponClass.None || Fits(o, w) ? "" : "(not " + w.ToString().ToLowerInvariant() + ")"));
			return string.Join(", ", names.ToArray());
		}

		/// <summary>First listed template ("auto" expands to the type's defaults) whose weapons fit the monster, else null.</summary>
		SosigEnemyTemplate FindTemplate(MonsterDef def, string[] ids)
		{
			// Returns null when ManagerSingleton<IM>.Instance or its odicSosigObjsByID table is
			// missing.
			var im = ManagerSingleton<IM>.Instance;
			if (im == null || im.odicSosigObjsByID == null) return null;
			var names = new List<string>();
			foreach (var id in ids)
			{
				// "auto" is matched trimmed and case-insensitively.
				if (id.Trim().ToLowerInvariant() == "auto") names.AddRange(def.Auto);
				else names.Add(id.Trim());
			}
			foreach (var name in names)
			{
				SosigEnemyID eid;
				// Names parse case-insensitively; unknown ones are logged and skipped.
				try { eid = (SosigEnemyID)Enum.Parse(typeof(SosigEnemyID), name, true); }
				catch (Exception)
				{
					Log.LogWarning("Unknown SosigEnemyID '" + name + "'.");
					continue;
				}
				SosigEnemyTemplate t;
				if (!im.odicSosigObjsByID.TryGetValue(eid, out t) || t == null) continue;
				if (!Qualifies(t, def.Weapons))
				{
					Log.LogInfo("  " + def.Name + ": skip " + eid + ", weapons " + Weapons(t, def.Weapons));
					continue;
				}
				Log.LogInfo("  " + def.Name + ": use " + eid + ", weapons " + Weapons(t, def.Weapons));
				return t;
			}
			// When nothing fits, logs every template in the game that would qualify.
			if (def.Weapons != WeaponClass.None)
			{
				var candidates = new List<string>();
				foreach (var kv in im.odicSosigObjsByID)
					if (kv.Value != null && Qualifies(kv.Value, def.Weapons)) candidates.Add(kv.Key.ToString());
				Log.LogWarning(def.Name + ": no listed template is " + def.Weapons + "-only. Candidates in this game: " + string.Join(", ", candidates.ToArray()));
			}
			return null;
		}

		/// <summary>Doom toughness divides all damage taken; invisible monsters get a see-through material.</summary>
		void ApplyDoomTraits(Sosig s, MonsterDef def)
		{
			try
			{
				// Toughness 2 halves every damage multiplier; values up to 1.001 leave them alone.
				if (def.Toughness > 1.001f)
				{
					float k = 1f / def.Toughness;
					s.DamMult_Projectile *= k;
					s.DamMult_Explosive *= k;
					s.DamMult_Melee *= k;
					s.DamMult_Piercing *= k;
					s.DamMult_Blunt *= k;
					s.DamMult_Cutting *= k;
					s.DamMult_Thermal *= k;
				}
				if (def.Invisible)
				{
					// The Sosig's own invisibility material wins over the shared one.
					var mat = s.InvisMaterial;
					if (mat == null)
					{
						if (_spectreMat == null)
							_spectreMat = new Material(Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Standard"))
								{ color = new Color(0.05f, 0.05f, 0.08f, 0.25f) };
						mat = _spectreMat;
					}
					s.SetInvisMaterial(mat);
				}
			}
			catch (Exception e) { Log.LogWarning(def.Name + " traits: " + e.Message); }
		}

		/// <summary>How many of the first ten spawn points the NavMesh covers; logs the misses.</summary>
		int Coverage(DoomMap map, LevelGeometryBuilder builder, Transform root, float s, List<int> order)
		{
			int covered = 0;
			var misses = new StringBuilder();
			// Checks only the first ten entries of the nearest-first order.
			for (int i = 0; i < order.Count && i < 10; i++)
			{
				var t = map.Things[order[i]];
				int sector = builder.SectorAt(t.X, t.Y);
				if (sector < 0) continue;
				Vector3 p = root.TransformPoint(new Vector3(t.X * s, map.Sectors[sector].Floor * s, t.Y * s));
				NavMeshHit hit;
				// Covered means a hit within 4 m and less than 24 * s up or down; misses log the
				// offset, and with nothing in 4 m a 50 m search reports the nearest mesh.
				bool found = Sample(p, out hit, 4f, -1);
				if (found && Mathf.Abs(hit.position.y - p.y) < 24f * s) covered++;
				else if (misses.Length < 600)
				{
					Vector3 off = hit.position - p;
					float up = off.y;
					off.y = 0f;
					misses.Append("\n    thing ").Append(order[i]).Append(" sector ").Append(sector).Append(" floor ").Append(map.Sectors[sector].Floor)
						.Append(found ? ": nearest NavMesh " + off.magnitude.ToString("0.00") + " m away, " + up.ToString("+0.00;-0.00") + " m up" : ": no NavMesh within 4 m");
					NavMeshHit far;
					if (!found && Sample(p, out far, 50f, -1))
						misses.Append(" (nearest at all: " + (far.position - p).magnitude.ToString("0.0") + " m, " + (far.position.y - p.y).ToString("+0.00;-0.00") + " m up)");
				}
			}
			if (misses.Length > 0) Log.LogInfo("NavMesh coverage misses:" + misses);
			return covered;
		}

		/// <summary>The first template prefab's agent type, and the largest agent radius and height among the templates.</summary>
		int AgentTypeOf(Dictionary<int, SosigEnemyTemplate> templates, out float radius, out float height)
		{
			// Sizes are in world scale via lossyScale.y; the agent type comes from the first
			// template with a prefab agent, else 0, and a template that throws is skipped.
			radius = 0f;
			height = 0f;
			int type = 0;
			bool found = false;
			foreach (var t in templates.Values)
			{
				try
				{
					if (t.SosigPrefabs == null || t.SosigPrefabs.Count == 0) continue;
					var go = t.SosigPrefabs[0].GetGameObject();
					var agent = go != null ? go.GetComponentInChildren<NavMeshAgent>(true) : null;
					if (agent == null) continue;
					float scale = agent.transform.lossyScale.y;
					radius = Mathf.Max(radius, agent.radius * scale);
					height = Mathf.Max(height, agent.height * scale);
					if (!found) { type = agent.agentTypeID; found = true; }
				}
				catch (Exception) { }
			}
			return type;
		}

		void Update()
		{
			// All upkeep runs at most every 0.25 s.
			if (Time.time < _nextPoll) return;
			_nextPoll = Time.time + 0.25f;
			UpdateSosigSupply();
			UpdateNavRebuild();
			CheckDeaths();
		}

		/// <summary>Records the deaths not seen yet as kills and drops their ammo or weapons; living Sosigs get the stuck check.</summary>
		void CheckDeaths()
		{
			for (int i = _monsters.Count - 1; i >= 0; i--)
			{
				var m = _monsters[i];
				// A classic that is alive again loses its dead mark, so its next death counts and
				// drops again.
				if (m.Dead && m.IsClassic && m.Classic != null && !m.Classic.IsDead) m.Dead = false;
				if (m.Dead) continue;
				Vector3 pos;
				if (m.IsClassic)
				{
					// A destroyed classic is marked dead without a kill or a drop.
					if (m.Classic == null) { m.Dead = true; continue; }
					if (!m.Classic.IsDead) continue;
					m.Dead = true;
					pos = m.Classic.Feet;
				}
				else
				{
					bool gone = m.Sosig == null;
					// Living Sosigs only get the stuck check.
					if (!gone && m.Sosig.BodyState != Sosig.SosigBodyState.Dead) { CheckStuck(m); continue; }
					m.Dead = true;
					Live.Remove(m.Sosig);
					// A destroyed Sosig leaves Live but isn't counted as killed.
					if (gone) continue;
					pos = m.Sosig.Agent != null ? m.Sosig.Agent.transform.position : m.Sosig.transform.position;
				}
				// Recorded by thing index, so the monster isn't respawned when this map is begun
				// again.
				_killed.Add(m.ThingIndex);
				if (Ammo != null)
				{
					MonsterDef def;
					if (MonsterDef.ByType.TryGetValue(m.DoomType, out def))
					{
						NavMeshHit nm;
						// Drop position is snapped to the NavMesh within 2 m of the corpse.
						if (Sample(pos, out nm, 2f, -1)) pos = nm.position;
						if (def.DropType != 0 && def.DropAmount > 0)
							Ammo.DropPickup(def.DropType, def.DropAmount, BesideCorpse(pos), 200);
						if (def.WeaponDrop != DropWeapon.None && _dropRng.NextDouble() < WeaponDropChance)
							Ammo.DropWeapon(def.WeaponDrop, pos);
					}
				}
			}
		}

		/// <summary>A spot a short step from the corpse in a random direction, kept off walls.</summary>
		Vector3 BesideCorpse(Vector3 pos)
		{
			// Falls back to 0.03125 when S is unset, making the step 20 * S = 0.625 m.
			float S = ClassicMonster.S > 0f ? ClassicMonster.S : 0.03125f;
			float a = (float)(_dropRng.NextDouble() * Math.PI * 2);
			var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
			float d = 20f * S;
			RaycastHit hit;
			// Never through our own geometry.
			if (Physics.Raycast(pos + Vector3.up * 0.3f, dir, out hit, d + 0.15f,
				1 << ClassicMonster.Layer, QueryTriggerInteraction.Ignore)
				&& hit.collider.GetComponent<ClassicMonster>() == null)
				d = Mathf.Max(0f, hit.distance - 0.15f);
			Vector3 p = pos + dir * d;
			NavMeshHit nm;
			// Snaps to the NavMesh only within 0.5 m and less than 0.4 m vertically, else keeps
			// the raw point.
			if (Sample(p, out nm, 0.5f, -1) && Mathf.Abs(nm.position.y - pos.y) < 0.4f)
				p = nm.position;
			return p;
		}

		/// <summary>Teleports a Sosig whose body lags behind its agent, or that stopped moving along its path.</summary>
		void CheckStuck(Monster m)
		{
			var s = m.Sosig;
			var ag = s.Agent;
			// Out of control or off the mesh resets both timers.
			if (s.BodyState != Sosig.SosigBodyState.InControl || ag == null || !ag.enabled || !ag.isOnNavMesh)
			{ m.SnagSince = m.StallSince = -1f; return; }
			Vector3 body = s.CoreRB != null ? s.CoreRB.position : s.transform.position;
			Vector3 next = ag.nextPosition;   // the agent's own idea of where its body is
			float now = Time.time;
			Vector3 off = body - next; off.y = 0f;
			// A body more than 0.75 m from the agent in plan for over 2 s is teleported to the
			// agent's next position.
			if (off.magnitude > 0.75f)
			{
				if (m.SnagSince < 0f) m.SnagSince = now;
			}
			else m.SnagSince = -1f;
			// A Sosig counts as trying when it has a ready path with over 1 m left; moving under
			// 0.10 m in each 1 s sample for over 4 s teleports it to the steering target.
			bool trying = ag.hasPath && !ag.pathPending && ag.remainingDistance > 1f;
			if (now - m.LastMoveCheck >= 1f)
			{
				float moved = (body - m.LastBody).magnitude;
				m.LastBody = body;
				m.LastMoveCheck = now;
				m.StallSince = (trying && moved < 0.10f) ? (m.StallSince < 0f ? now : m.StallSince) : -1f;
			}
			Vector3 to; string why;
			NavMeshHit nh;
			if (m.SnagSince > 0f && now - m.SnagSince > 2f) { to = next; why = "body snagged"; }
			else if (m.StallSince > 0f && now - m.StallSince > 4f) { to = ag.steeringTarget; why = "stalled"; }
			else return;
			if (!Sample(to, out nh, 1.5f, -1)) return;
			try { s.TeleportSosig(nh.position); }
			catch (Exception e) { Log.LogWarning("Unstick failed: " + e.Message); return; }
			// Timers reset and the stall sample restarts from the new spot.
			m.SnagSince = m.StallSince = -1f; m.LastBody = nh.position; m.Unsticks++;
			if (_unstuckLogged++ < 20)
				Log.LogInfo("Unstuck " + MonsterDef.ByType[m.DoomType].Name + " (thing " + m.ThingIndex + ", " + why + ", x" + m.Unsticks + ")");
		}

		/// <summary>How many monsters of a Doom type were spawned on this level, and how many still live.</summary>
		public void Count(int doomType, out int spawned, out int alive)
		{
			// Spawned includes the dead; Sosigs whose start failed were removed, so they don't
			// count.
			spawned = 0; alive = 0;
			foreach (var m in _monsters)
			{
				if (m.DoomType != doomType) continue;
				spawned++;
				if (m.IsClassic) { if (m.Classic != null && !m.Classic.IsDead) alive++; }
				else if (!m.Dead && m.Sosig != null && m.Sosig.BodyState != Sosig.SosigBodyState.Dead) alive++;
			}
		}

		void HookGunfire(bool on)
		{
			// Always detaches from the previous scene first, so hooking twice never adds the
			// handler twice.
			if (_hooked != null)
			{
				try { _hooked.ShotFiredEvent -= OnShotFired; } catch (Exception) { }
				_hooked = null;
			}
			if (!on) return;
			var scene = GM.CurrentSceneSettings;
			if (scene == null) return;
			scene.ShotFiredEvent += OnShotFired;
			_hooked = scene;
		}

		/// <summary>Gunfire wakes classic monsters that can hear it.</summary>
		void OnShotFired(FVRFireArm firearm)
		{
			// Falls back to the player's head when no firearm is given.
			ClassicMonster.Alert(firearm != null ? firearm.transform.position
				: GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head.position : Vector3.zero);
		}

		public static Vector3 PositionOf(Sosig s)
		{
			// Prefers the agent's transform, falling back to the Sosig's own.
			if (s.Agent == null) return s.transform.position;
			return s.Agent.transform.position;
		}
	}
}
