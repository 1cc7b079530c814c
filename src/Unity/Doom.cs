/*
 * Places decorative map things and plays sound effects read from the WAD. SpawnAll walks the map's
 * things once and builds a sprite object for each recognized, present thing, standing on its
 * sector floor or hanging from the ceiling. One Decorations component then advances every item's
 * frame clock and billboards it in each Update. DoomSfx caches decoded clips per lump for the
 * loaded WAD. Load must be called before Get or Play return anything, and switching to another WAD
 * empties the cache.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;
using UnityEngine;
using UnityEngine.AI;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;

namespace DoomLoader.Unity
{
    /// <summary>
    /// Marks the collider of a solid decoration.
    /// </summary>
    public sealed class DoomDecoration : MonoBehaviour { }

    /// <summary>
    /// Non-combat things placed from the map: animated sprites that face the player, with a
    /// collider and a carving nav-mesh obstacle for the solid ones. They cast no shadows and
    /// receive none.
    /// </summary>
    public sealed class Decorations : MonoBehaviour
    {
        static readonly System.Random Rng = new System.Random();

        AmmoSystem _ammo;
        SpriteIndex _sprites;
        readonly List<Item> _items = new List<Item>();

        sealed class Item
        {
            public DecorationDef Def;
            public Transform Sprite;
            public MeshFilter Mf;
            public MeshRenderer Mr;
            public float Next;
            /// <summary>
            /// Sector light level used for frames that aren't bright.
            /// </summary>
            public int Light;
            /// <summary>
            /// Starts at -1 so that the first Advance shows frame 0.
            /// </summary>
            public int Step = -1;
        }

        public static Decorations SpawnAll(DoomMap map, LevelGeometryBuilder builder, AmmoSystem ammo, SpriteIndex sprites, Transform root, float s, int layer, ManualLogSource log)
        {
            var holder = new GameObject("Decorations");
            holder.transform.SetParent(root, false);
            var host = holder.AddComponent<Decorations>();
            host._ammo = ammo;
            host._sprites = sprites;
            int solid = 0;
            int skipped = 0;

            for (int i = 0; i < map.Things.Count; i++)
            {
                var thing = map.Things[i];
                DecorationDef def;
                // Skips types with no DecorationDef and things whose flags ThingFlags.Present
                // rejects, without counting them.
                if (!DecorationDef.ByType.TryGetValue(thing.Type, out def) || !ThingFlags.Present(thing.Flags)) continue;

                SpriteIndex.Entry entry;
                // Only a missing sprite is counted as skipped and logged. A thing outside every
                // sector is dropped silently just below.
                if (sprites == null || !sprites.TryGet(def.Sprite, def.Frames[0].Frame, 1, out entry)) { skipped++; continue; }

                int sectorIndex = builder.SectorAt(thing.X, thing.Y);
                if (sectorIndex < 0) continue;
                var sector = map.Sectors[sectorIndex];
                float height = (sector.Ceiling - sector.Floor) * s;

                var go = new GameObject("Deco_" + def.Sprite + "_" + i.ToString());
                go.layer = layer;
                go.transform.SetParent(holder.transform, false);
                // Map X and Y become world x and z, and the sector floor gives y.
                go.transform.localPosition = new Vector3(thing.X * s, sector.Floor * s, thing.Y * s);

                var child = new GameObject("Sprite");
                child.transform.SetParent(go.transform, false);
                // A hanging sprite is raised so the top of def.Height meets the ceiling, clamped
                // at the floor. For example, a 128-unit sector with Height 64 and S of 1/32 gives
                // 4 - 2 = 2 world units.
                child.transform.localPosition = new Vector3(0f, def.Hangs ? Mathf.Max(0f, height - def.Height * s) : 0f, 0f);
                var mf = child.AddComponent<MeshFilter>();
                var mr = child.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                // The capsule and the obstacle span floor to ceiling, not def.Height. The obstacle
                // carves the nav mesh only while it is stationary.
                if (def.Solid && height > 0.05f)
                {
                    var col = go.AddComponent<CapsuleCollider>();
                    col.radius = def.Radius * s;
                    col.height = height;
                    col.center = new Vector3(0f, height * 0.5f, 0f);
                    go.AddComponent<DoomDecoration>();

                    var obstacle = go.AddComponent<NavMeshObstacle>();
                    obstacle.shape = NavMeshObstacleShape.Capsule;
                    obstacle.radius = def.Radius * s;
                    obstacle.height = height;
                    obstacle.center = col.center;
                    obstacle.carving = true;
                    obstacle.carveOnlyStationary = true;
                    solid++;
                }

                if (!def.Hangs) ammo.AttachToFloor(go.transform);

                var item = new Item { Def = def, Sprite = child.transform, Mf = mf, Mr = mr, Light = sector.Light };
                host._items.Add(item);
                // Starts the clock up to half a second in the past, so identical decorations don't
                // animate in lockstep.
                host.Advance(item, Time.time - (float)Rng.NextDouble() * 0.5f);
            }

            log.LogInfo("Placed " + host._items.Count.ToString() + " decorations (" + solid.ToString() + " solid)"
                + (skipped > 0 ? "; " + skipped.ToString() + " skipped (sprites not in this WAD)" : "") + ".");
            return host;
        }

        void Advance(Item it, float now)
        {
            // Loops the sequence; a negative tic count holds a frame forever.
            it.Step = (it.Step + 1) % it.Def.Frames.Length;
            var frame = it.Def.Frames[it.Step];
            it.Next = frame.Tics < 0 ? float.MaxValue : now + frame.Tics / 35f;

            SpriteIndex.Entry s;
            if (!_sprites.TryGet(it.Def.Sprite, frame.Frame, 1, out s)) return;
            Material mat; Mesh mesh;
            if (_ammo.SpriteParts(s.Lump, frame.Bright ? -1 : it.Light, out mat, out mesh, s.Flip, false, true))
            {
                it.Mf.sharedMesh = mesh;
                it.Mr.sharedMaterial = mat;
            }
        }

        void Update()
        {
            var body = GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return;
            Vector3 eye = body.Head.position;
            float now = Time.time;
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                // At most one step per item per frame, each timed from now.
                if (now >= it.Next) Advance(it, now);
                AmmoSystem.Billboard(it.Sprite, eye);
            }
        }
    }

    /// <summary>
    /// Sound effects read from the WAD, decoded once per lump and played as one-shot 3D sources.
    /// </summary>
    public static class DoomSfx
    {
        static WadFile _wad;
        static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        public static float Volume = 0.8f;
        /// <summary>
        /// Scales the rolloff distances below: 200 and 1200 units become 6.25 m and 37.5 m.
        /// </summary>
        public static float MetersPerUnit = 0.03125f;

        public static void Load(WadFile wad)
        {
            // Passing the same WAD instance again keeps the cache.
            if (ReferenceEquals(_wad, wad)) return;
            _wad = wad;
            Clips.Clear();
        }

        public static AudioClip Get(string lump)
        {
            if (_wad == null) return null;
            AudioClip clip;
            if (Clips.TryGetValue(lump, out clip)) return clip;

            byte[] data = _wad.Read(lump);
            int rate = 11025;
            float[] samples = data != null ? DoomSound.Decode(data, out rate) : null;
            if (samples != null)
            {
                clip = AudioClip.Create(lump, samples.Length, 1, rate, false);
                clip.SetData(samples, 0);
            }
            // A null clip for a missing or undecodable lump is cached too, so the lump isn't read
            // again.
            Clips[lump] = clip;
            return clip;
        }

        /// <summary>
        /// Each call makes its own unparented object with a fully 3D source, linear rolloff and no
        /// Doppler effect, destroyed 0.1 seconds after the clip ends.
        /// </summary>
        public static void Play(string lump, Vector3 position, float volume = 1f)
        {
            var clip = Get(lump);
            if (clip == null) return;

            var go = new GameObject("DoomSfx_" + lump);
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume * Volume;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 200f * MetersPerUnit;
            src.maxDistance = 1200f * MetersPerUnit;
            src.dopplerLevel = 0f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        }
    }
}
