/*
 * Turns level geometry into a Unity hierarchy: one object per group, with a rendered child per
 * textured surface and a collider-only child per collision mesh. Materials are cached by texture,
 * flat flag, colormap and masking. Each material keeps its frame images and a cache of textures
 * converted per frame and colormap. The TextureAnimator attached to the level root calls Animate
 * every frame, which rebinds only the textures whose frame changed. SetColormapOverride can
 * relight every material at once. PickBlockLayer sets the static BlockLayer that Build uses for
 * block-only collision.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DoomLoader.Doom;
using UnityEngine;
namespace DoomLoader.Unity
{
    public sealed class LevelBuilder
    {
        public int Layer { get; private set; }

        /// <summary>
        /// Static, so shaders are chosen once and shared by every builder.
        /// </summary>
        static Shader _opaque, _cutout;
        static bool _shadersLogged;
        /// <summary>
        /// Falls back to the opaque shader when no cutout shader was found.
        /// </summary>
        public static Shader CutoutShader { get { return _cutout != null ? _cutout : _opaque; } }

        private readonly Dictionary<string, Material> _materials =
            new Dictionary<string, Material>();
        private float _animTime;
        private readonly Dictionary<Material, MatInfo> _info = new Dictionary<Material, MatInfo>();
        private readonly List<Material> _animated = new List<Material>();
        /// <summary>
        /// Colormap forced onto every material; -1 means each uses its own BaseCm.
        /// </summary>
        private int _override = -1;

        /// <summary>
        /// Per-material animation state; Images holds one image for static textures, or every frame
        /// when the whole animation loaded.
        /// </summary>
        sealed class MatInfo
        {
            public string Name;
            public IndexedImage[] Images;
            public string[] Names;
            public int Tics;
            public readonly Dictionary<long, Texture2D> Textures = new Dictionary<long, Texture2D>();
            /// <summary>
            /// BaseCm is the colormap from the surface's light; Frame is the index currently bound.
            /// </summary>
            public int BaseCm, Frame;
        }
        private readonly ManualLogSource _log;
        private readonly DoomTextures _textures;
        private readonly DoomPalette _palette;
        private readonly int _brightnessBoost;
        public LevelBuilder(ManualLogSource log, DoomTextures textures,
                            DoomPalette palette, int brightnessBoost)
        {
            _log = log; _textures = textures;
            _palette = palette; _brightnessBoost = brightnessBoost;
            // Throws when no opaque shader exists, so a builder is never created without one.
            PickShaders();
            int env = LayerMask.NameToLayer("Environment");
            Layer = env >= 0 ? env : 0;
        }

        public GameObject Build(LevelGeometry geo, string name,
                                Vector3 origin, float metersPerUnit)
        {
            var root = new GameObject("DoomLevel_" + name);
            root.transform.position = origin;

            foreach (var g in geo.Groups)
            {
                var go = new GameObject(g.Name);
                go.layer = Layer;
                go.transform.SetParent(root.transform, false);

                for (int si = 0; si < g.Surfaces.Count; si++)
                {
                    var s = g.Surfaces[si];
                    var mat = GetMaterial(s);
                    // Surfaces whose texture could not be loaded, or that have no triangles,
                    // produce no object.
                    if (mat == null || s.Tris.Count == 0) continue;

                    // Switch surfaces encode line, texture and light in the name, as
                    // "Switch_12|TEX|160"; other surfaces are named by texture.
                    var child = new GameObject(s.Line >= 0 ? "Switch_" + s.Line + "|" + s.Texture + "|" + s.Light : s.Texture);
                    child.layer = Layer;
                    child.transform.SetParent(go.transform, false);
                    var mesh = new Mesh { name = s.Texture };
                    mesh.vertices = s.Verts.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();
                    mesh.uv = s.Uvs.Select(u => new Vector2(u.U, u.V)).ToArray();
                    mesh.triangles = s.Tris.ToArray();
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = child.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }

                for (int i = 0; i < g.Collision.Count; i++)
                {
                    var c = g.Collision[i];
                    if (c.Tris.Count == 0) continue;
                    var child = new GameObject(
                        c.BlockOnly ? "BlockOnly" + i : "Collision" + i);
                    // Block-only meshes go on BlockLayer only when PickBlockLayer found one;
                    // otherwise they collide like ordinary level geometry.
                    child.layer = c.BlockOnly && BlockLayer >= 0 ? BlockLayer : Layer;
                    child.transform.SetParent(go.transform, false);
                    var mesh = new Mesh { name = "DoomCollision" };
                    mesh.vertices = c.Verts.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();
                    mesh.triangles = c.Tris.ToArray();
                    mesh.RecalculateBounds();
                    child.AddComponent<MeshCollider>().sharedMesh = mesh;
                }

                if (g.OwnerSector >= 0)
                {
                    // Groups owned by a sector get a kinematic body so they can be moved.
                    var rb = go.AddComponent<Rigidbody>();
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
            }
            // The animator drives this builder's Animate every frame for the level's lifetime.
            root.AddComponent<TextureAnimator>().Builder = this;
            return root;
        }

        /// <summary>Material for an unmasked wall texture at the given light level.</summary>
        public Material WallMaterial(string tex, int light)
        {
            return GetMaterial(new Surface { Texture = tex, IsFlat = false, Light = light, Masked = false });
        }

        private Material GetMaterial(Surface s)
        {
            int cm = DoomPalette.LightToColormap(s.Light, _brightnessBoost);
            // Lights that map to the same colormap share one material; the same texture at two
            // colormaps gets two.
            string key = s.Texture + "|" + s.IsFlat + "|" + cm + "|" + s.Masked;
            Material m;
            if (_materials.TryGetValue(key, out m)) return m;

            var img = s.IsFlat ? _textures.GetFlat(s.Texture) : _textures.GetWall(s.Texture);
            // Missing textures are cached as null, so repeated lookups skip the texture search.
            if (img == null) { _materials[key] = null; return null; }

            MatInfo info = new MatInfo { Images = new[] { img }, BaseCm = cm, Name = s.Texture };
            var anim = _textures.Animations.For(s.Texture, s.IsFlat);
            if (anim != null)
            {
                var frs = new IndexedImage[anim.Frames.Length]; bool ok = true;
                // Stops at the first missing frame; the material then falls back to the single
                // base image.
                for (int i = 0; i < frs.Length && ok; i++)
                {
                    frs[i] = s.IsFlat ? _textures.GetFlat(anim.Frames[i]) : _textures.GetWall(anim.Frames[i]);
                    ok = frs[i] != null;
                }
                if (ok) { info.Images = frs; info.Names = anim.Frames; info.Tics = anim.Tics; }
            }
            m = new Material(s.Masked && _cutout != null ? _cutout : _opaque) { name = key };
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
            if (m.HasProperty("_Color")) m.color = Color.white;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            _materials[key] = m;
            _info[m] = info;
            if (info.Images.Length > 1) _animated.Add(m);
            // Starts from the current animation time, so a material created mid-level is in step
            // with existing ones.
            info.Frame = info.Images.Length > 1 ? FrameAt(info, _animTime) : 0;
            m.mainTexture = FrameTexture(info, info.Frame, _override);
            return m;
        }

        public int AnimatedCount { get { return _animated.Count; } }

        /// <summary>
        /// Rebinds every material's texture through the given colormap.
        /// -1 restores each material's own lighting.
        /// </summary>
        public void SetColormapOverride(int colormap)
        {
            // Same value is a no-op; a new value rebinds every material, static ones included,
            // through the texture cache.
            if (colormap == _override) return;
            _override = colormap;
            foreach (var kv in _info)
                if (kv.Key != null) kv.Key.mainTexture = FrameTexture(kv.Value, kv.Value.Frame, colormap);
        }

        /// <summary>
        /// Advances animated textures; time is counted in 35 Hz tics and a
        /// material's texture is only rebound when its frame changes.
        /// </summary>
        public void Animate(float seconds)
        {
            // Stored so GetMaterial can start new materials at the same frame.
            _animTime = seconds;
            for (int i = 0; i < _animated.Count; i++)
            {
                var m = _animated[i];
                if (m == null) continue;
                // Every material in _animated was added to _info at the same time, so this lookup
                // always succeeds.
                var info = _info[m];
                int frame = FrameAt(info, seconds);
                if (frame == info.Frame) continue;
                info.Frame = frame;
                m.mainTexture = FrameTexture(info, frame, _override);
            }
        }

        static int FrameAt(MatInfo info, float seconds)
        {
            // Seconds become whole tics, then tics per frame, wrapped by frame count. For 1.0 s,
            // Tics 8 and 3 images: 35 / 8 = 4, and 4 % 3 = 1. Max guards against zero Tics.
            return (int)(((long)(seconds * 35f) / System.Math.Max(1, info.Tics)) % info.Images.Length);
        }

        private Texture2D FrameTexture(MatInfo info, int frame, int overrideCm)
        {
            int cm = overrideCm < 0 ? info.BaseCm : overrideCm;
            // Frame sits above the low 8 bits holding the colormap, so frame 2 and colormap 5 give
            // 517; colormaps are assumed to fit in 8 bits.
            long key = ((long)frame << 8) | (uint)cm;
            Texture2D tex;
            if (info.Textures.TryGetValue(key, out tex)) return tex;
            var img = info.Images[frame];
            tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false)
            { name = (info.Names != null ? info.Names[frame] : info.Name) + "_cm" + cm,
              filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            // Pixels come pre-flipped bottom-up as RGBA32; Apply with true drops the CPU copy,
            // since cached textures are never edited again.
            tex.LoadRawTextureData(img.ToRgbaBottomUp(_palette, cm)); tex.Apply(false, true);
            info.Textures[key] = tex;
            return tex;
        }

        private void PickShaders()
        {
            // Runs only until the opaque shader has been found; later builders reuse it.
            if (_opaque != null) return;
            _opaque = FindShader("Unlit/Texture", "Legacy Shaders/Diffuse", "Mobile/Diffuse", "Standard");
            _cutout = FindShader("Unlit/Transparent Cutout",
                "Legacy Shaders/Transparent/Cutout/Soft Edge Unlit",
                "Legacy Shaders/Transparent/Cutout/Diffuse",
                "Legacy Shaders/Transparent/Cutout/VertexLit");
            _log.LogInfo("Shaders: opaque=" + (_opaque ? _opaque.name : "NONE") +
                         ", cutout=" + (_cutout ? _cutout.name : "NONE (masked textures will be opaque)"));
            if (!_shadersLogged)
            {
                _shadersLogged = true;
                // The full shader list is logged once per process, at debug level.
                var all = Resources.FindObjectsOfTypeAll<Shader>()
                    .Select(sh => sh.name).Distinct().OrderBy(n => n).ToArray();
                _log.LogDebug("Shaders loaded in game (" + all.Length + "): " + string.Join(", ", all));
            }
            if (_opaque == null) throw new System.InvalidOperationException(
                "No usable shader found; see BepInEx log for the available list.");
        }

        // Layer for impassable open lines (cage bars, fences): one that movement
        // collides with and bullets don't. -1 keeps them on the level layer.
        public static int BlockLayer = -1;

        public static void PickBlockLayer(ManualLogSource log)
        {
            // A layer named ColOnlyHead is preferred; NameToLayer gives -1 when no layer has that
            // name.
            int colOnlyHeadLayer = LayerMask.NameToLayer("ColOnlyHead");
            int move = 0; bool moveKnown = false;
            var mm = FistVR.GM.CurrentMovementManager;
            if (mm != null)
                foreach (string field in new[] { "LM_PointSearch", "LM_TeleCast" })
                {
                    // Non-public fields are read too; only fields of type LayerMask count, and the
                    // masks of both fields are combined.
                    var f = mm.GetType().GetField(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (f != null && f.FieldType == typeof(LayerMask))
                    { move |= ((LayerMask)f.GetValue(mm)).value; moveKnown = true; }
                }
            int bullets = 0; bool bulletsKnown = false;
            // Bullet masks are known only once some projectile object is loaded; otherwise
            // bulletsKnown stays false.
            foreach (var b in Resources.FindObjectsOfTypeAll<FistVR.BallisticProjectile>())
            {
                var f = b.GetType().GetField("LM", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(LayerMask))
                { bullets |= ((LayerMask)f.GetValue(b)).value; bulletsKnown = true; }
            }
            // An unknown mask puts no limit on the layer, so with neither mask known any existing
            // ColOnlyHead layer is accepted.
            System.Func<int, bool> ok = l => l >= 0
                && (!moveKnown || (move & (1 << l)) != 0)   // movement must collide with it,
                && (!bulletsKnown || (bullets & (1 << l)) == 0);  // bullets must not
            int layer = -1;
            if (ok(colOnlyHeadLayer)) layer = colOnlyHeadLayer;
            else if (moveKnown && bulletsKnown)
                for (int l = 0; l < 32 && layer < 0; l++)
                    if (ok(l) && LayerMask.LayerToName(l).Length > 0) layer = l;
            BlockLayer = layer;
            if (log != null) log.LogInfo("Impassable open lines (cage bars, fences): layer " +
                (layer >= 0 ? LayerMask.LayerToName(layer) : "Environment (no layer stops you but not bullets; they'll block shots)") +
                ". Movement mask " + (moveKnown ? Names(move) : "unknown") + "; bullet mask " +
                (bulletsKnown ? Names(bullets) : "unknown (no bullet loaded yet)") + ".");
        }

        /// <summary>
        /// Lists mask bits in order, using the layer's number when it has no name.
        /// </summary>
        static string Names(int mask)
        {
            var l = new List<string>();
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) l.Add(LayerMask.LayerToName(i).Length > 0 ? LayerMask.LayerToName(i) : i.ToString());
            return string.Join(",", l.ToArray());
        }
        /// <summary>
        /// Tries the names in priority order, keeping only shaders the current platform supports.
        /// </summary>
        private static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                var s = Shader.Find(n);
                if (s != null && s.isSupported) return s;
            }
            // Fall back to every shader object currently loaded.
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            // The second pass keeps name priority while searching loaded shaders that Shader.Find
            // did not return.
            foreach (string n in names)
                foreach (var s in all)
                    if (s.name == n && s.isSupported) return s;
            return null;
        }
    }
}
