/*
 * Turns each powerup thing of a loaded map into a picatinny rail attachment with a floating sprite
 * marker, and tracks it in a Placed record through three states: lying in the level, grabbed, and
 * active once mounted on a rail. OnLevelLoaded must run first, because it stores the map, geometry
 * builder, root transform and scale that spawning, the floor-damage tick and the automap all read.
 * Each frame, Update detects grabs and mounts and expires timers. It then pushes the combined
 * state into the static patch flags, the colormap override, the HUD status text and the automap.
 * Floor damage is checked on a fixed tic interval, and the automap is a line mesh built once per
 * load and shown only while a computer map is active.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;
using UnityEngine;
using Random = System.Random;

namespace DoomLoader.Unity
{
    // Doom powerups placed as picatinny rail attachments: pick one up, mount it on a rail and the
    // powerup runs for its time (or for the rest of the level).
    public sealed class PowerupSystem : MonoBehaviour
    {
        public ManualLogSource Log;
        public AmmoSystem Ammo;
        public bool IncludeModded;
        public RandomWeapons RandomMode;
        /// <summary>
        /// Called from the floor-damage tick when the sector's damage type has ExitBelow11 set and
        /// health is at or below 10 percent; nothing happens while it is null.
        /// </summary>
        public Action OnFloorExit;
        /// <summary>
        /// Keyed by the powerup's DoomType. Each id is trimmed and looked up in order, and the
        /// first one that resolves is used instead of the feature pool.
        /// </summary>
        public readonly Dictionary<int, string[]> Ids = new Dictionary<int, string[]>();

        private LevelBuilder _builder;
        private DoomMap _map;
        private LevelGeometryBuilder _geoBuilder;
        private Transform _root;
        /// <summary>
        /// Scale from map units to local units under _root: map X/Y become local x/z when
        /// multiplied by it, and local positions are divided by it to get back to map units.
        /// </summary>
        private float _s;
        private string _mapName;
        private bool _levelActive;
        /// <summary>
        /// Holds every tracked powerup, whether in the level, carried or active. Records survive a
        /// reload of the same map, and grabbed, unmounted ones survive an unload.
        /// </summary>
        private readonly List<Placed> _placed = new List<Placed>();
        /// <summary>
        /// Built on first use, then reused for the lifetime of this component and sorted by ItemID.
        /// </summary>
        private List<FVRObject> _picatinny;
        private readonly Random _rng = new Random();
        /// <summary>
        /// Candidate lists per DoomType, built once so that the feature search and its log line
        /// happen only the first time a powerup type is placed.
        /// </summary>
        private readonly Dictionary<int, List<FVRObject>> _pools = new Dictionary<int, List<FVRObject>>();
        /// <summary>
        /// Time.time of the next floor-damage check.
        /// </summary>
        private float _nextFloorTick;
        private GameObject _automap;
        private Transform _marker;
        /// <summary>
        /// Centre of the map's vertex bounds in map units (x, z), plus units-to-metres scale; both
        /// are shared by the line mesh and the player arrow.
        /// </summary>
        private Vector3 _mapCenter;
        private float _mapScale;
        /// <summary>
        /// Static, so one material serves the automap of every level and every instance.
        /// </summary>
        private static Material _lineMat;
        private const float MapSize = 0.32f; // the automap is 32 cm across

        /// <summary>
        /// Grabbed makes Release leave the attachment in the world. Active is set on mount. Until
        /// is the Time.time when the effect ends, or float.MaxValue for a level-long one. Warned
        /// makes the wearing-off message fire only once.
        /// </summary>
        private sealed class Placed
        {
            public PowerupDef Def;
            public FVRFireArmAttachment Att;
            public GameObject Marker;
            public int ThingIndex;
            public bool Grabbed, Active, Warned;
            public float Until;
        }

        public void OnLevelLoaded(DoomMap map, LevelGeometryBuilder geoBuilder, LevelBuilder levelBuilder,
            Transform root, float s)
        {
            // The name is compared before it is overwritten, to tell a new map from a reload of
            // the same one.
            bool newMap = _mapName != map.Name;
            _map = map; _geoBuilder = geoBuilder; _builder = levelBuilder; _root = root; _s = s;
            _mapName = map.Name;
            _levelActive = true;
            // On a new map, only grabbed, unmounted parts survive. On a reload, every grabbed part
            // survives, including active ones, so a running powerup keeps its timer; Spawn then
            // skips things Ammo already marks as taken.
            if (newMap) EndAll(true);
            else DropUngrabbed(); // same level again: only parts nobody picked up go
            Spawn();
            BuildAutomap();
            ApplyEffects(true);
            // 32 / 35 is about 0.914 s until the first floor-damage check.
            _nextFloorTick = Time.time + 32f / 35f; // 32 Doom tics
        }

        public void OnLevelUnloaded()
        {
            _levelActive = false;
            EndAll(true); // picked-up parts that are not yet mounted are kept
            _mapName = null; // the next level load is a new level
            DestroyAutomap();
        }

        public void EndAll() { EndAll(false); }
        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. With keepPending false, every
        /// record is released. With it true, a record survives only if it was grabbed, is not
        /// active and still has its attachment, so a part carried in the hand or quickbelt stays
        /// tracked while a mounted one ends.
        /// </summary>
        public void EndAll(bool keepPending)
        {
            for (int i = _placed.Count - 1; i >= 0; i--)
            {
                Placed p = _placed[i];
                if (!keepPending || !p.Grabbed || p.Active || p.Att == null)
                { Release(p); _placed.RemoveAt(i); }
            }
            // Recomputed after removal, so effects from released active records are switched off.
            ApplyEffects(true);
        }

        private void DropUngrabbed()
        {
            // Used on a reload of the same map: untouched parts go (Spawn places them again),
            // while grabbed and active records stay.
            for (int i = _placed.Count - 1; i >= 0; i--)
                if (!_placed[i].Grabbed) { Release(_placed[i]); _placed.RemoveAt(i); }
        }

        // The marker always goes; an attachment nobody picked up is removed, one that was picked up
        // stays with the player.
        private void Release(Placed p)
        {
            if (p.Marker != null) Destroy(p.Marker);
            FVRFireArmAttachment a = p.Att;
            if (a == null || p.Grabbed) return;
            // Any mount, hand hold or quickbelt slot is undone before the object is destroyed.
            if (a.curMount != null) a.DetachFromMount();
            if (a.IsHeld && a.m_hand != null) a.m_hand.EndInteractionIfHeld(a);
            if (a.QuickbeltSlot != null) a.SetQuickBeltSlot(null);
            Destroy(a.gameObject);
        }

        // ------------------------------------------------------------- spawn

        private void Spawn()
        {
            // A thing is placed only if it is a powerup type, ThingFlags.Present accepts it, it
            // was not taken before and it lies inside a sector. Any failure skips just that thing.
            int count = 0;
            for (int i = 0; i < _map.Things.Count; i++)
            {
                Thing t = _map.Things[i];
                PowerupDef def;
                if (!PowerupDef.ByType.TryGetValue(t.Type, out def)) continue;
                if (!ThingFlags.Present(t.Flags)) continue;
                if (Ammo.IsTaken(i)) continue; // already picked up in this level
                int s = _geoBuilder.SectorAt(t.X, t.Y);
                // Without a sector there is no floor height to place the part on.
                if (s < 0) continue;
                Sector sec = _map.Sectors[s];

                FVRObject obj = AttachmentFor(def);
                if (obj == null) { Log.LogWarning(def.Name + ": no picatinny attachment found; skipped."); continue; }
                // Map X/Y are scaled into local x/z, and the part is lifted 0.12 above the floor,
                // then moved into world space through _root. For example, a thing at (64, -128)
                // with _s 0.02 on a floor at height 0 lands at local (1.28, 0.12, -2.56).
                Vector3 p = _root.TransformPoint(new Vector3(t.X * _s, sec.Floor * _s + 0.12f, t.Y * _s));
                GameObject go = Instantiate(obj.GetGameObject(), p, Quaternion.Euler(0f, -t.Angle, 0f));
                FVRFireArmAttachment att = go.GetComponent<FVRFireArmAttachment>();
                // The spawned object is destroyed again so that no unusable part is left in the
                // level.
                if (att == null) { Log.LogWarning(obj.ItemID + " is not a rail attachment; " + def.Name + " skipped."); Destroy(go); continue; }
                // The sprite name is the powerup's sprite plus frame A0; once the part exists,
                // Update moves the marker to follow it.
                GameObject marker = Ammo.MakeSprite(def.Sprite + "A0",
                    new Vector3(t.X * _s, sec.Floor * _s, t.Y * _s), -1);
                // ThingIndex lets a grab or mount mark this map thing as taken, so a reload does
                // not place it again.
                _placed.Add(new Placed { Def = def, Att = att, Marker = marker, ThingIndex = i });
                Log.LogInfo("Placed " + def.Name + " as " + obj.ItemID + " (\"" + obj.DisplayName + "\").");
                count++;
            }
            if (count > 0) Log.LogInfo("Placed " + count + " powerups as rail attachments.");
        }

        // Configured ids win; then the picatinny parts with the first of the powerup's features that
        // any part has; then any picatinny part. Random mode picks from the pool at random.
        private FVRObject AttachmentFor(PowerupDef def)
        {
            FVRObject o;
            string[] ids;
            // An id that is missing from IM.OD, or that maps to null, falls through to the next
            // id; if none resolves, the pool is used.
            if (Ids.TryGetValue(def.DoomType, out ids))
                for (int i = 0; i < ids.Length; i++)
                    if (IM.OD.TryGetValue(ids[i].Trim(), out o) && o != null) return o;

            List<FVRObject> pool;
            if (!_pools.TryGetValue(def.DoomType, out pool))
            {
                List<FVRObject> all = Picatinny();
                pool = new List<FVRObject>();
                // Features are tried in the def's order, and the first feature that any part has
                // ends the search, so later features never mix in. For example, with features [A,
                // B] and parts that have only B, the pool is the B parts.
                foreach (string feature in def.Features)
                {
                    foreach (FVRObject q in all)
                        if (q.TagAttachmentFeature.ToString() == feature) pool.Add(q);
                    if (pool.Count > 0) break;
                }
                // When no part has any of the features, every picatinny part becomes a candidate.
                if (pool.Count == 0) pool.AddRange(all);
                _pools[def.DoomType] = pool;
                List<string> sample = new List<string>();
                for (int i = 0; i < pool.Count && i < 10; i++) sample.Add(pool[i].ItemID);
                Log.LogInfo(def.Name + " attachment pool: " + pool.Count + " (" +
                    string.Join(", ", sample.ToArray()) + (pool.Count > 10 ? ", ..." : "") + ")");
            }
            // Empty only when no picatinny part passed the filters at all.
            if (pool.Count == 0) return null;
            // Without random mode the first entry is used. That entry is stable, because pools are
            // filled in the sorted order of Picatinny.
            return RandomMode != RandomWeapons.Off ? pool[_rng.Next(pool.Count)] : pool[0];
        }

        private List<FVRObject> Picatinny()
        {
            // The cache is never cleared, so a change to IncludeModded after the first call has no
            // effect.
            if (_picatinny != null) return _picatinny;
            _picatinny = new List<FVRObject>();
            IEnumerable<FVRObject> cat = null;
            // The attachment category index is used when it exists and is non-empty; any exception
            // while reading it leads to the same fallback of scanning every object in IM.OD.
            try
            {
                IM im = IM.Instance;
                List<FVRObject> l;
                if (im != null && im.odicTagCategory != null &&
                    im.odicTagCategory.TryGetValue(FVRObject.ObjectCategory.Attachment, out l) &&
                    l != null && l.Count > 0) cat = l;
            }
            catch (Exception) { }
            if (cat == null) cat = IM.OD.Values;
            // Duplicate ItemIDs are dropped, keeping the first one seen.
            HashSet<string> seen = new HashSet<string>();
            foreach (FVRObject o in cat)
            {
                if (o == null || !seen.Add(o.ItemID)) continue;
                // The category is checked again because the fallback scans every object, not only
                // attachments.
                if (o.Category != FVRObject.ObjectCategory.Attachment) continue;
                if (o.TagAttachmentMount != FVRObject.OTagFirearmMount.Picatinny) continue;
                if (o.IsModContent && !IncludeModded) continue;
                if (o.TagSet != FVRObject.OTagSet.Real && o.TagSet != FVRObject.OTagSet.GroundedFictional) continue;
                _picatinny.Add(o);
            }
            // An ordinal sort makes pool order, and so the non-random choice, independent of
            // dictionary order.
            _picatinny.Sort((a, b) => string.Compare(a.ItemID, b.ItemID, StringComparison.Ordinal));
            Log.LogInfo("Picatinny attachments available for powerups: " + _picatinny.Count);
            return _picatinny;
        }

        // ------------------------------------------------------------- update

        private void Update()
        {
            if (!_levelActive) return;
            // A destroyed root is handled as an unload, which also stops further updates.
            if (_root == null) { OnLevelUnloaded(); return; }
            FVRPlayerBody body = GM.CurrentPlayerBody;
            // Without a head there is no eye position for sounds, markers or the automap, so the
            // whole frame is skipped.
            if (body == null || body.Head == null) return;
            Vector3 eye = body.Head.position;

            bool changed = false;
            // Walks backwards because records are removed inside the loop.
            for (int i = _placed.Count - 1; i >= 0; i--)
            {
                Placed p = _placed[i];
                // A part destroyed before it was mounted is dropped. An active record stays even
                // without its attachment, so its effect still runs out on time.
                if (p.Att == null && !p.Active) { if (p.Marker != null) Destroy(p.Marker); _placed.RemoveAt(i); continue; }
                // A grab is detected only once, on the first frame the part is held; it marks the
                // thing taken and removes the marker.
                if (!p.Grabbed && p.Att != null && p.Att.IsHeld)
                {
                    p.Grabbed = true;
                    Ammo.MarkTaken(p.ThingIndex);
                    if (p.Marker != null) Destroy(p.Marker);
                    Ammo.Message(p.Def.Message + ": mount it on a rail", 3f);
                    DoomSfx.Play("DSITEMUP", eye, 0.9f);
                }
                // While the part is still unheld, the marker follows it 0.12 above and turns
                // towards the eye.
                if (p.Marker != null && p.Att != null)
                {
                    p.Marker.transform.position = p.Att.transform.position + Vector3.up * 0.12f;
                    AmmoSystem.Billboard(p.Marker.transform, eye);
                }
                // A mount is detected by curMount being set. This also covers a part mounted
                // without a recorded grab, because Activate sets Grabbed itself.
                if (!p.Active && p.Att != null && p.Att.curMount != null) { Activate(p, eye); changed = true; }
                if (p.Active)
                {
                    float left = p.Until - Time.time;
                    // Only timed powerups warn, once, in their last 4 seconds. Level-long ones
                    // have Until at float.MaxValue, so left never gets small.
                    if (!p.Warned && p.Def.Seconds > 0f && left < 4f)
                    { p.Warned = true; Ammo.Message(p.Def.Message + " is wearing off", 3f); }
                    if (left <= 0f)
                    {
                        // the attachment stays on the gun but stops working
                        Log.LogInfo(p.Def.Name + " wore off; the attachment stays on your gun.");
                        // A grabbed part is never destroyed by Release, so only the tracking
                        // record (and any marker) goes away.
                        Release(p);
                        _placed.RemoveAt(i);
                        changed = true;
                    }
                }
            }
            // Effects are recomputed once after the loop rather than once per change.
            if (changed) ApplyEffects(false);

            // Pushed every frame; both are null while nothing is active.
            Ammo.PowerupLine = StatusLine();
            Ammo.PowerupIcons = StatusIcons();
            UpdateAutomap(eye);
            UpdateFloorDamage(body);
        }

        // ------------------------------------------------------------- effects

        private void Activate(Placed p, Vector3 eye)
        {
            // Grabbed is set here too, so a later Release never destroys a part that is mounted on
            // a gun.
            p.Grabbed = true;
            p.Active = true;
            Ammo.MarkTaken(p.ThingIndex);
            if (p.Marker != null) Destroy(p.Marker);
            // Mounting a second powerup of the same kind releases the first, so the effect
            // restarts with a fresh timer instead of stacking.
            for (int i = _placed.Count - 1; i >= 0; i--) // one of each kind at a time
            {
                Placed q = _placed[i];
                if (q == p || !q.Active || q.Def.Kind != p.Def.Kind) continue;
                Release(q);
                _placed.RemoveAt(i);
            }
            // For example, a 30 s powerup mounted at Time.time 100 ends at 130.
            p.Until = p.Def.Seconds > 0f ? Time.time + p.Def.Seconds : float.MaxValue;
            if (p.Def.Kind == PowerupKind.Berserk) Ammo.HealTo(100f);
            Ammo.Message(p.Def.Message, 3f);
            DoomSfx.Play("DSGETPOW", eye, 1f);
            Log.LogInfo("Powerup on: " + p.Def.Name + (p.Def.Seconds > 0f ? " for " + p.Def.Seconds + " s" : " for the rest of the level"));
        }

        private bool Has(PowerupKind k)
        {
            foreach (Placed p in _placed) if (p.Active && p.Def.Kind == k) return true;
            return false;
        }

        /// <summary>
        /// Returns the largest time left among active powerups of the kind, or 0 when none is
        /// active. A level-long one gives about float.MaxValue, which the status text treats as
        /// untimed through its 100000 threshold.
        /// </summary>
        private float Left(PowerupKind k)
        {
            float v = 0f;
            foreach (Placed p in _placed)
                if (p.Active && p.Def.Kind == k) v = Mathf.Max(v, p.Until - Time.time);
            return v;
        }

        private void ApplyEffects(bool force)
        {
            // Every effect is derived from the active records alone, so a call after any change,
            // or with an empty list, sets or clears everything.
            ArmorPatch.Invulnerable = Has(PowerupKind.Invulnerability);
            BerserkPatch.Berserk = Has(PowerupKind.Berserk);
            InvisibilityPatch.Invisible = Has(PowerupKind.Invisibility);
            // colormap 32 for invulnerability, 0 (full bright) for light amp, -1 for none
            if (_builder != null)
                _builder.SetColormapOverride(ArmorPatch.Invulnerable ? 32 : Has(PowerupKind.LightAmp) ? 0 : -1);
            if (_automap != null) _automap.SetActive(Has(PowerupKind.ComputerMap));
        }

        /// <summary>
        /// Labels come in a fixed order. For example, invulnerability with 12.3 s left plus a
        /// level-long map gives "INVL 13 MAP"; the result is null when nothing is active.
        /// </summary>
        private string StatusLine()
        {
            List<string> parts = new List<string>();
            Add(parts, PowerupKind.Invulnerability, "INVL");
            Add(parts, PowerupKind.Berserk, "BERS");
            Add(parts, PowerupKind.Invisibility, "INVS");
            Add(parts, PowerupKind.RadiationSuit, "SUIT");
            Add(parts, PowerupKind.LightAmp, "LAMP");
            Add(parts, PowerupKind.ComputerMap, "MAP");
            return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : null;
        }

        // Each active powerup as its pickup sprite in braces, followed by the seconds left when it is timed.
        private string StatusIcons()
        {
            // Order follows PowerupDef.All, and a trailing space follows each entry.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (PowerupDef d in PowerupDef.All)
            {
                if (!Has(d.Kind)) continue;
                float left = Left(d.Kind);
                sb.Append('{').Append(d.Sprite).Append("A0}");
                if (left < 100000f) sb.Append(Mathf.CeilToInt(left));
                sb.Append(' ');
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private void Add(List<string> parts, PowerupKind k, string label)
        {
            if (!Has(k)) return;
            float left = Left(k);
            // Seconds are rounded up, so 0.2 s left still shows as 1.
            parts.Add(left > 100000f ? label : label + " " + Mathf.CeilToInt(left));
        }

        // ------------------------------------------------------- floor damage

        private void UpdateFloorDamage(FVRPlayerBody body)
        {
            // Runs at most once every 32/35 s. The next tick is counted from now, so a late frame
            // pushes later ticks back instead of catching up.
            if (Time.time < _nextFloorTick || _map == null) return;
            _nextFloorTick = Time.time + 32f / 35f;
            // The head is taken back to map units by inverting _root and dividing by _s, the
            // reverse of the placement done in Spawn.
            Vector3 local = _root.InverseTransformPoint(body.Head.position);
            int s = _geoBuilder.SectorAt(local.x / _s, local.z / _s);
            if (s < 0) return;
            FloorDamage f;
            if (!FloorDamage.For(_map.Sectors[s].Special, out f)) return;
            // Feet come from the player root, or from 1.6 below the head when there is no root.
            float feetY = GM.CurrentPlayerRoot != null ? GM.CurrentPlayerRoot.position.y : body.Head.position.y - 1.6f;
            float floorY = _root.TransformPoint(new Vector3(0f, _map.Sectors[s].Floor * _s, 0f)).y;
            // Feet count as touching the floor only from 1 below it to 0.3 above it.
            if (feetY - floorY > 0.3f || feetY - floorY < -1f) return; // standing on something
            // Tick receives whether a suit is active and a random value from 0 to 255; its result
            // is used as a percentage of maximum health.
            int burn = f.Tick(Has(PowerupKind.RadiationSuit), _rng.Next(256));
            if (burn > 0)
            {
                if (ThingFlags.Skill == 1) burn /= 2; // I'm too young to die
                // The exit floor's burn never takes the last point of health, so the exit check below ends the level.
                if (f.ExitBelow11) burn = Mathf.Min(burn, (int)Ammo.HealthPercent() - 1);
                float max = body.GetMaxHealthPlayerRaw();
                // For example, a burn of 10 on a body with 5000 maximum health registers 500
                // damage; on skill 1 it is first halved to 5, so 250.
                if (max > 0f) body.RegisterPlayerHit(burn / 100f * max, true, 0);
            }
            // The exit check runs on every tick on such a floor, even when the burn was 0.
            if (f.ExitBelow11 && Ammo.HealthPercent() <= 10f && OnFloorExit != null) OnFloorExit();
        }

        // ------------------------------------------------------- automap

        private void BuildAutomap()
        {
            // Any previous mesh is destroyed, so each load builds exactly one automap.
            DestroyAutomap();
            if (_map == null || _map.Vertices.Count == 0) return;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Vertex v in _map.Vertices)
            {
                minX = Math.Min(minX, v.X); minY = Math.Min(minY, v.Y);
                maxX = Math.Max(maxX, v.X); maxY = Math.Max(maxY, v.Y);
            }
            _mapCenter = new Vector3((float)(minX + maxX) / 2f, 0f, (float)(minY + maxY) / 2f);
            // The largest extent is fitted into MapSize, with at least 1 unit to avoid dividing by
            // zero. For example, a map 4096 units wide scales by 0.32 / 4096 = 0.000078 per unit.
            _mapScale = MapSize / (float)Math.Max(1.0, Math.Max(maxX - minX, maxY - minY));
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            List<int> ids = new List<int>();
            Color solid = new Color(0.9f, 0.1f, 0.1f), floor = new Color(0.75f, 0.5f, 0.25f), ceil = new Color(1f, 0.9f, 0.2f);
            foreach (Linedef l in _map.Linedefs)
            {
                if ((l.Flags & Linedef.NeverOnMap) != 0) continue; // never drawn on the map
                Color c;
                // One-sided lines and lines with flag 0x0020 are drawn solid. Two-sided lines are
                // coloured by a floor change first, then a ceiling change, and lines between
                // sectors of equal heights are skipped.
                if (l.Back < 0 || (l.Flags & Linedef.Secret) != 0) c = solid;
                else
                {
                    Sector a = _map.Sectors[_map.Sidedefs[l.Front].Sector], b = _map.Sectors[_map.Sidedefs[l.Back].Sector];
                    if (a.Floor != b.Floor) c = floor;
                    else if (a.Ceiling != b.Ceiling) c = ceil;
                    else continue;
                }
                // Each line adds two vertices with their own indices, which form one segment under
                // MeshTopology.Lines.
                verts.Add(MapPoint(_map.Vertices[l.V1].X, _map.Vertices[l.V1].Y)); cols.Add(c); ids.Add(verts.Count - 1);
                verts.Add(MapPoint(_map.Vertices[l.V2].X, _map.Vertices[l.V2].Y)); cols.Add(c); ids.Add(verts.Count - 1);
            }
            if (_lineMat == null)
                _lineMat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("GUI/Text Shader") ?? Shader.Find("Unlit/Color"));
            _automap = new GameObject("DoomComputerMap");
            Mesh m = new Mesh { name = "Automap" };
            m.SetVertices(verts);
            m.SetColors(cols);
            m.SetIndices(ids.ToArray(), MeshTopology.Lines, 0);
            m.RecalculateBounds();
            _automap.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = _automap.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _lineMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            GameObject arrow = new GameObject("You");
            arrow.transform.SetParent(_automap.transform, false);
            Mesh am = new Mesh { name = "AutomapArrow" };
            // A small arrow pointing along +z, 12 mm forward and 8 mm back, lifted 1 mm above the
            // lines.
            am.vertices = new[] { new Vector3(0f, 0.001f, 0.012f), new Vector3(0.006f, 0.001f, -0.008f), new Vector3(-0.006f, 0.001f, -0.008f) };
            am.colors = new[] { Color.white, Color.white, Color.white };
            // Both windings are listed so the triangle shows from above and from below.
            am.triangles = new[] { 0, 1, 2, 0, 2, 1 };
            am.RecalculateBounds();
            arrow.AddComponent<MeshFilter>().sharedMesh = am;
            MeshRenderer amr = arrow.AddComponent<MeshRenderer>();
            amr.sharedMaterial = _lineMat;
            amr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _marker = arrow.transform;
            // The map stays hidden until ApplyEffects sees an active computer map.
            _automap.SetActive(false);
        }

        private Vector3 MapPoint(double x, double y)
        {
            // Uses the same centre and scale as the line mesh, so a point given in map units lands
            // on the drawn lines.
            return new Vector3(((float)x - _mapCenter.x) * _mapScale, 0f, ((float)y - _mapCenter.z) * _mapScale);
        }

        private void UpdateAutomap(Vector3 eye)
        {
            // Skipped while hidden, so the pouch is looked up only while a map powerup is active.
            if (_automap == null || !_automap.activeSelf) return;
            Transform pouch = Ammo.PouchTransform;
            if (pouch == null) return;
            _automap.transform.position = pouch.position + Vector3.up * 0.09f; // just above the pouch
            // Rotation is reset every frame, so the map stays aligned to the world axes instead of
            // turning with the pouch.
            _automap.transform.rotation = Quaternion.identity;
            Vector3 local = _root.InverseTransformPoint(eye);
            // The eye goes through the same map-unit conversion as the floor-damage lookup.
            _marker.localPosition = MapPoint(local.x / _s, local.z / _s);
            Vector3 f = Vector3.ProjectOnPlane(GM.CurrentPlayerBody.Head.forward, Vector3.up);
            // The heading is the head's forward vector flattened onto the horizontal plane; when
            // looking almost straight up or down, the last heading is kept.
            if (f.sqrMagnitude > 0.0001f) _marker.localRotation = Quaternion.LookRotation(f, Vector3.up);
        }

        private void DestroyAutomap()
        {
            if (_automap != null)
            {
                // The line and arrow meshes were made here, so they go with the map.
                foreach (var mf in _automap.transform.GetComponentsInChildren<MeshFilter>(true)) Destroy(mf.sharedMesh);
                Destroy(_automap);
            }
            // Fields are cleared so that UpdateAutomap and ApplyEffects see no map until the next
            // build.
            _automap = null; _marker = null;
        }
    }
}
