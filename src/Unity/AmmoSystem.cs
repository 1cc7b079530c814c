/*
 * Runs Doom's ammo, health, armor, keys and weapons through H3VR objects, driven by one Unity
 * component. Each frame, Update places a floating pouch in front of the head and watches both
 * hands. Releasing a magazine, clip, speedloader or round inside the pouch converts it into Doom
 * units in the shared AmmoPool. Grabbing in the pouch with an empty hand spends from that pool to
 * spawn a filled magazine, loader or loose round for the relevant gun. The pouch lid shows either
 * the WAD's rendered status bar, an icon-and-counter layout or plain text. Level loading calls
 * SpawnPickups and SpawnWeapons, which place sprites and hovering guns that are claimed by walking
 * near or grabbing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;

namespace DoomLoader.Unity
{
    /// <summary>
    /// Doom's inventory, expressed through H3VR's own rules.
    ///
    /// Every round type the player uses is mapped to a Doom ammo type: shotgun shells are
    /// shells, rockets and grenades are rockets, plasma and rail are cells, everything else is
    /// bullets.  The counts live in one pool.  Magazines, clips and rounds dropped into the
    /// pouch go into the pool; grabbing inside the pouch hands out a filled magazine, loader
    /// or loose round for the gun in use.  Pickups from the WAD add to those same tallies.
    /// </summary>
    public sealed class AmmoSystem : MonoBehaviour
    {
        /// <summary>
        /// Logger the caller must assign before any level is loaded; most methods write to it
        /// unconditionally.
        /// </summary>
        public ManualLogSource Log;
        /// <summary>
        /// The Doom ammo tallies: every deposit, withdrawal, pickup and weapon claim reads or
        /// changes this one pool, and its Changed event redraws the HUD.
        /// </summary>
        public readonly AmmoPool Pool = new AmmoPool();
        /// <summary>
        /// Armor, keys and skulls; shared with ArmorPatch and DoorController in Awake so damage and
        /// doors use the same object.
        /// </summary>
        public readonly DoomPlayerStatus Status = new DoomPlayerStatus();
        /// <summary>
        /// The live instance, set in Awake, for code that has no reference to this component.
        /// </summary>
        public static AmmoSystem Current;

        /// <summary>
        /// Item IDs tried in order for the starting pistol when the catalog offers none, and reused
        /// as the pistol drop's definition.
        /// </summary>
        public string[] PistolIds = { "M9A1", "M9A3", "Beretta92FS" };
        public Vector3 PouchOffset = new Vector3(0f, -0.4f, 0.18f);   // head-local: below and slightly forward
        /// <summary>
        /// Sphere radius around the pouch centre; hands and objects are tested against it with a
        /// small extra slack.
        /// </summary>
        public float PouchRadius = 0.14f;
        /// <summary>
        /// Horizontal distance from the head at which a sprite pickup is collected.
        /// </summary>
        public float PickupRadius = 0.8f;

        static readonly Color CounterRed = new Color(0.95f, 0.15f, 0.1f);
        /// <summary>
        /// Time until which the pouch shows the red flash that signals an empty pool or a failed
        /// withdrawal.
        /// </summary>
        float _flashUntil;
        /// <summary>
        /// The starting pistol; while it exists a new level keeps the current pool instead of
        /// resetting it.
        /// </summary>
        FVRFireArm _pistol;
        /// <summary>
        /// Last firearm held in either hand; the fallback gun for withdrawals and the source of the
        /// status bar's ready-ammo count.
        /// </summary>
        FVRFireArm _lastFirearm;
        /// <summary>
        /// What each hand held last frame, so a release can be detected by comparing with this
        /// frame.
        /// </summary>
        readonly FVRInteractiveObject[] _prevHeld = new FVRInteractiveObject[2];
        /// <summary>
        /// The status bar's six arms slots, indexed as in ArmIndex; slot 0 is set when the pistol
        /// is given.
        /// </summary>
        readonly bool[] _arms = new bool[6];
        /// <summary>
        /// Starts at -1 so the first frame's rounded health always differs and forces a HUD redraw.
        /// </summary>
        int _shownHealth = -1;

        // ammo planted in the level
        sealed class Pickup
        {
            /// <summary>
            /// The billboard sprite object; when it is destroyed from outside, UpdatePickups drops
            /// the entry.
            /// </summary>
            public GameObject Go;
            public AmmoPickupDef Def;
            public ItemPickupDef Item;
            public KeyDef Key;
            /// <summary>
            /// World Y of the sprite when it was created.
            /// </summary>
            public float FloorY;   // sector floor the sprite was placed at (lifts move it)
            /// <summary>
            /// Index into the map's thing list, or -1 for monster drops, which are never recorded
            /// as taken.
            /// </summary>
            public int ThingIndex;
        }

        readonly List<Pickup> _pickups = new List<Pickup>();
        /// <summary>
        /// Cleared only when the map name changes or the player is reset, so restarting the same
        /// map leaves collected things gone.
        /// </summary>
        readonly HashSet<int> _taken = new HashSet<int>();   // things the player has already collected
        string _pickupMap;
        AudioClip _pickupSound;
        /// <summary>
        /// Set by OnLevelLoaded; Update does nothing until it is true.
        /// </summary>
        bool _levelActive;
        Transform _levelRoot;

        /// <summary>
        /// Resets the pool to its starting amounts, hooks both change events to the HUD, and hands
        /// Status to the armor and door code before anything else runs.
        /// </summary>
        void Awake()
        {
            Pool.ResetToStart();
            Pool.Changed += UpdateHudText;
            Status.Changed += UpdateHudText;
            ArmorPatch.Status = Status;
            DoorController.Player = Status;
            Current = this;
        }

        /// <summary>
        /// Only a missing pistol triggers the reset and a new pistol, so moving between levels with
        /// the pistol alive carries the pool over.
        /// </summary>
        public void OnLevelLoaded(Transform root)
        {
            _levelActive = true;
            _levelRoot = root;
            ArmorPatch.Active = true;
            if (_pistol == null)
            {
                Pool.ResetToStart();
                StartCoroutine(GiveStartingPistol());
            }
        }

        /// <summary>
        /// Doom's new game: the weapon catalog starts over and the player is reset.
        /// </summary>
        public void NewGame()
        {
            // The catalog is reset before the player so the next pistol pick comes from the fresh
            // catalog.
            if (Catalog != null) Catalog.NewGame();
            ResetPlayer();
        }

        /// <summary>"I'm back where it all started" when every life is spent.</summary>
        public void LoseEverything()
        {
            // Every item ever handed out or claimed is released from hands and quickbelt slots
            // before destruction, so no hand keeps a reference to a destroyed object.
            foreach (var obj in _owned)
            {
                if (obj == null) continue;
                if (obj.IsHeld && obj.m_hand != null) obj.m_hand.EndInteractionIfHeld(obj);
                if (obj.QuickbeltSlot != null) obj.SetQuickBeltSlot(null);
                // only this arm's own magazine: an integrated magazine is part of the gun
                if (obj is FVRFireArm gun && gun.Magazine != null && !gun.Magazine.IsIntegrated)
                    UnityEngine.Object.Destroy(gun.Magazine.gameObject);
                UnityEngine.Object.Destroy(obj.gameObject);
            }
            _owned.Clear();
            ResetPlayer();
            Pool.ResetToStart();
        }

        /// <summary>
        /// Shared by NewGame and LoseEverything: clears status, health, the pistol, arms, collected
        /// things and the map name.
        /// </summary>
        void ResetPlayer()
        {
            Status.Reset();   // also empties the health bar
            if (GM.CurrentPlayerBody != null) GM.CurrentPlayerBody.ResetHealth();
            // The pistol's magazine is destroyed separately because once ejected it no longer goes
            // with the gun's GameObject.
            if (_pistol != null)
            {
                if (_pistol.IsHeld && _pistol.m_hand != null) _pistol.m_hand.EndInteractionIfHeld(_pistol);
                // the pistol's magazine goes with it
                if (_pistol.Magazine != null) UnityEngine.Object.Destroy(_pistol.Magazine.gameObject);
                UnityEngine.Object.Destroy(_pistol.gameObject);
            }
            _pistol = null;
            _lastFirearm = null;
            Array.Clear(_arms, 0, _arms.Length);
            _taken.Clear();
            // Clearing the map name makes the next SpawnPickups treat even the same map as new,
            // which also clears the keys.
            _pickupMap = null;
        }

        /// <summary>
        /// Called on unload and by Update when the level root has vanished; hides the pouch and
        /// destroys hovering weapons that no hand holds.
        /// </summary>
        public void OnLevelUnloaded()
        {
            _levelActive = false;
            ArmorPatch.Active = false;
            _pickups.Clear();
            if (_pouch != null) _pouch.SetActive(false);
            DestroyUnclaimedWeapons();
        }

        /// <summary>The WAD's DSITEMUP, used for ammo and anything without a sound of its own.</summary>
        public void SetPickupSound(AudioClip clip) { _pickupSound = clip; }

        /// <summary>
        /// Runs only during a level and only once the player body, head and both hands exist.
        /// </summary>
        void Update()
        {
            if (!_levelActive) return;
            // A destroyed level root is treated as an unload, so state never outlives the
            // geometry.
            if (_levelRoot == null) { OnLevelUnloaded(); return; }
            var body = GM.CurrentPlayerBody;
            var mm = GM.CurrentMovementManager;
            if (body == null || body.Head == null || mm == null || mm.Hands == null) return;

            // EnsurePouch must run before PlacePouch, which dereferences the pouch without a null
            // check.
            EnsurePouch();
            PlacePouch(body.Head);
            // At most two hands are handled, matching the two slots of the previous-held array.
            for (int i = 0; i < mm.Hands.Length && i < 2; i++)
                HandleHand(i, mm.Hands[i]);
            UpdatePickups(body.Head);
            UpdateWeapons();
            // Rounded health is compared with the last shown value, so the text is rebuilt only
            // when the displayed percent changes, for example from 74 to 73.
            int shownHealth = Mathf.RoundToInt(HealthPercent());
            if (shownHealth != _shownHealth) { _shownHealth = shownHealth; UpdateHudText(); }
            if (_message != null && Time.time >= _messageUntil) { _message = null; UpdateHudText(); }
            // With the rendered bar active the bar draws the face itself; otherwise the separate
            // face quad is updated.
            if (_barGo != null && _barGo.activeSelf) UpdateBar(); else UpdateFace();

            // The flash state is applied every frame; the box material is swapped only when it
            // changes, while text colours are simply reassigned.
            bool flash = Time.time < _flashUntil;
            ApplyBoxSkin(flash);
            if (_pouchText != null)
                _pouchText.color = flash ? Color.white : CounterRed;
            if (_pouchBitmap != null)
                _pouchBitmap.SetColor(_pouchBitmap.Font == _wadFont && _wadFont != null
                    ? (flash ? new Color(1f, 0.55f, 0.55f) : Color.white)   // tint the WAD glyphs, keep the caliber colours readable
                    : (flash ? Color.white : CounterRed));
        }

        /// <summary>The box's material, swapped for the flash and back only when the state changes.</summary>
        void ApplyBoxSkin(bool flash)
        {
            // Without a WAD skin the single plain material, put back in place of an earlier WAD's
            // skin, is recoloured instead of swapped.
            if (_pouchRenderer == null) return;
            if (_skin == null)
            {
                if (_plainBox == null) return;
                if (_pouchRenderer.sharedMaterial != _plainBox) _pouchRenderer.sharedMaterials = new[] { _plainBox, _plainBox };
                _plainBox.color = flash ? new Color(0.6f, 0.1f, 0.1f) : new Color(0.12f, 0.12f, 0.11f);
                return;
            }
            // Skips the swap when the requested state is already shown and the renderer still
            // carries both skin materials; forcing the flag to true elsewhere makes the next call
            // reapply.
            if (flash == _boxFlashShown && _pouchRenderer.sharedMaterials.Length == 2
                && _pouchRenderer.sharedMaterials[0] == (flash ? _skinFlash : _skin)[0]) return;
            _boxFlashShown = flash;
            _pouchRenderer.sharedMaterials = flash ? _skinFlash : _skin;
        }

        /// <summary>
        /// Builds the pouch's skin and HUD font from the WAD: a flat on every face, a reddened
        /// copy for the flash, and the game's own STCFN glyphs for the counts.
        /// Everything falls back - no flat, or a font that cannot be parsed - to what is there.
        /// </summary>
        void BuildWadSkin(DoomTextures tex, DoomPalette pal, bool doom2)
        {
            // the WAD's own HUD digits for the counts
            try { _wadFont = WadFont.Build(tex, pal); }
            catch (Exception ex) { Log.LogWarning("WAD font unavailable: " + ex.Message); _wadFont = null; }

            // Both skins are cleared first, so a WAD with no usable flat leaves the plain box.
            _skin = _skinFlash = null;
            string flatName = null;
            // Maps named like MAP01 are treated as Doom II and try GRNROCK first; others try
            // FLOOR7_2 first; the first flat found wins.
            foreach (var f in doom2 ? new[] { "GRNROCK", "FLOOR7_2" } : new[] { "FLOOR7_2", "GRNROCK" })
                if (tex.GetFlat(f) != null) { flatName = f; break; }
            var flat = flatName != null ? tex.GetFlat(flatName) : null;
            var shader = Shader.Find("Unlit/Texture");
            if (flat != null && shader != null)
            {
                // Index 0 textures the lid submesh and index 1 the sides, each with its own
                // colormap.
                _skin = new[] { FlatMaterial(flat, pal, 14, false, shader), FlatMaterial(flat, pal, 4, false, shader) };
                _skinFlash = new[] { FlatMaterial(flat, pal, 14, true, shader), FlatMaterial(flat, pal, 4, true, shader) };
            }
            Log.LogInfo("Pouch skin from the WAD: " + (_wadFont == null ? "no HUD font, keeping the TTF"
                : "HUD font (STCFN, " + _wadFont.Glyphs.Count + " glyphs)") + ", box " + (flatName ?? "plain (no border flat)") + ".");
            // Switches an already built counter to the new font; the TTF font becomes the fallback
            // when the WAD font failed.
            if (_pouchBitmap != null)
            {
                _pouchBitmap.Font = _wadFont ?? TextFont;
                _pouchBitmap.Color = _wadFont != null ? Color.white : CounterRed;
            }
            // Setting the flag to true and applying false makes the equality check fail, so the
            // new skin materials are installed at once.
            _boxFlashShown = true;   // force the material to be reapplied next frame
            ApplyBoxSkin(false);
        }

        /// <summary>
        /// Converts a palette-indexed flat into an unlit, point-filtered, repeating texture at the
        /// given colormap, optionally reddened.
        /// </summary>
        static Material FlatMaterial(IndexedImage flat, DoomPalette pal, int colormap, bool flash, Shader sh)
        {
            var rgba = flat.ToRgbaBottomUp(pal, colormap);
            // Flash pixels boost red and cut green and blue; a red of 100 becomes 170, a green of
            // 100 becomes 35, alpha is untouched.
            if (flash)
                for (int i = 0; i < rgba.Length; i += 4)
                {
                    rgba[i] = (byte)Mathf.Min(255f, rgba[i] * 0.6f + 110f);
                    rgba[i + 1] = (byte)(rgba[i + 1] * 0.35f);
                    rgba[i + 2] = (byte)(rgba[i + 2] * 0.35f);
                }
            var tex = new Texture2D(flat.Width, flat.Height, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.LoadRawTextureData(rgba);
            // Marking the texture non-readable frees the CPU copy once uploaded.
            tex.Apply(false, true);
            return new Material(sh) { mainTexture = tex };
        }

        /// <summary>A box with two submeshes: quads textured at a fixed world scale, the top in the first, the rest in the second.</summary>
        static Mesh BoxMesh(Vector3 size, float uvPerMeter)
        {
            // Builds four vertices per face around the face's centre point, so faces share no
            // vertices and each gets its own UVs.
            var verts = new List<Vector3>(); var uvs = new List<Vector2>();
            var tris = new List<int>(); var tris2 = new List<int>();
            var h = size * 0.5f;
            foreach (var n in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
            {
                // The up and down faces use forward as their second axis, because up would be
                // parallel to their normal and give a zero cross product.
                var faceUp = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                var side = Vector3.Cross(n, faceUp);
                float w = Mathf.Abs(Vector3.Dot(side, size)), ht = Mathf.Abs(Vector3.Dot(faceUp, size));
                var c = Vector3.Scale(n, h);
                int baseI = verts.Count;
                foreach (var uv in new[] { new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1) })
                {
                    verts.Add(c + side * (uv.x * w * 0.5f) + faceUp * (uv.y * ht * 0.5f));
                    // UVs are in metres times uvPerMeter, so a 0.3 m edge at 5 per metre spans 1.5
                    // texture repeats, keeping the texture's world scale equal on every face.
                    uvs.Add(new Vector2((uv.x + 1) * 0.5f * w, (uv.y + 1) * 0.5f * ht) * uvPerMeter);
                }
                // Only the top face goes in submesh 0, so the lid takes the first material and the
                // five other faces the second.
                var list = n == Vector3.up ? tris : tris2;
                list.Add(baseI); list.Add(baseI + 1); list.Add(baseI + 2); list.Add(baseI); list.Add(baseI + 2); list.Add(baseI + 3);
            }
            var m = new Mesh(); m.name = "DoomPouch";
            m.SetVertices(verts); m.SetUVs(0, uvs);
            m.subMeshCount = 2; m.SetTriangles(tris, 0); m.SetTriangles(tris2, 1);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// The box measures 0.3 by 0.06 by 0.13 metres; the height is set where the mesh is built.
        /// </summary>
        const float PouchWidth = 0.3f;    // long edge
        const float PouchDepth = 0.13f;   // short edge, nearer the head
        GameObject _pouch;
        MeshRenderer _pouchRenderer;
        Material _plainBox;
        Material[] _skin, _skinFlash;             // lid and sides, plain and flashing
        BitmapFontData _wadFont;
        bool _boxFlashShown = true;
        TextMesh _pouchText;
        BitmapText _pouchBitmap;
        public BitmapFontData TextFont;   // Doom's STCFN font
        const float FaceHeight = 0.05f;   // world height of the marine's face
        const float BarWidth = 0.29f, BarHeight = 0.0348f;   // world size of the rendered bar
        const float BarCenter = -0.0436f;      // the bar's centre on the lid
        const float BarTextCenter = 0.0194f;   // the counters' line, above the bar
        HudIcons _hudIcons;
        DoomTextures _hudIconsFor;
        DoomLoader.Doom.StatusBar _bar;
        Texture2D _barTex;
        Material _barMat;
        Mesh _faceMesh;
        MeshRenderer _faceRenderer;
        Transform _faceT;
        GameObject _barGo;
        string _barKey;
        string _faceShown;
        /// <summary>
        /// Staging buffer for the rendered bar, four bytes per pixel of a 320 by 32 image, reused
        /// every redraw.
        /// </summary>
        readonly byte[] _barBuf = new byte[DoomLoader.Doom.StatusBar.Width * DoomLoader.Doom.StatusBar.Height * 4];
        readonly DoomLoader.Doom.StatusBarState _barState = new DoomLoader.Doom.StatusBarState();
        /// <summary>
        /// Face timers: end of the ouch and grin expressions and the next idle look change.
        /// </summary>
        float _ouchUntil, _grinUntil, _nextLook;
        /// <summary>
        /// Health at the previous face evaluation, used to detect a sudden drop.
        /// </summary>
        float _faceHp = 100f;
        int _lookDir;
        readonly System.Random _faceRng = new System.Random();

        /// <summary>
        /// Builds the pouch once and afterwards only reactivates it.
        /// </summary>
        void EnsurePouch()
        {
            if (_pouch != null)
            {
                if (!_pouch.activeSelf) _pouch.SetActive(true);
                return;
            }
            _pouch = new GameObject("DoomAmmoPouch");
            var box = new GameObject("Box");
            box.transform.SetParent(_pouch.transform, false);
            box.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(PouchWidth, 0.06f, PouchDepth), 5f);
            _pouchRenderer = box.AddComponent<MeshRenderer>();
            _pouchRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Shader fallbacks in order; with none found the renderer keeps no material and
            // ApplyBoxSkin finds no plain material to tint.
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
            if (shader != null)
            {
                _plainBox = new Material(shader);
                _pouchRenderer.sharedMaterials = new[] { _plainBox, _plainBox };
            }
            // Installs the WAD skin straight away if one was built before the pouch existed.
            ApplyBoxSkin(false);

            var counter = new GameObject("Counter");
            counter.transform.SetParent(_pouch.transform, false);
            counter.transform.localPosition = new Vector3(0f, 0.0315f, 0f);
            counter.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The bitmap path is taken when either font exists, and it alone gets the face quad
            // and icon support.
            if (TextFont != null || _wadFont != null)
            {
                _pouchBitmap = counter.AddComponent<BitmapText>();
                _pouchBitmap.Font = _wadFont ?? TextFont;
                _pouchBitmap.LineHeight = 0.0145f;
                _pouchBitmap.MaxWidth = 0.235f;
                _pouchBitmap.Color = _wadFont != null ? Color.white : CounterRed;

                var face = new GameObject("Face");
                face.transform.SetParent(counter.transform, false);
                face.transform.localPosition = new Vector3(-0.094f, 0f, -0.0005f);
                // A unit quad later scaled to the face graphic's size; its UVs are filled by
                // UpdateFace from the icon atlas.
                _faceMesh = new Mesh { name = "DoomFace" };
                _faceMesh.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                };
                _faceMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _faceMesh.uv = new Vector2[4];
                face.AddComponent<MeshFilter>().sharedMesh = _faceMesh;
                _faceRenderer = face.AddComponent<MeshRenderer>();
                _faceRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The face stays hidden until ApplyHudIcons finds the face graphic among the HUD
                // icons.
                _faceRenderer.enabled = false;
                _faceT = face.transform;
                ApplyHudIcons();
                UpdateHudText();
                return;
            }

            // no bitmap font: a plain TextMesh in Arial
            counter.transform.localScale = Vector3.one * 0.0014f;
            // Plain-text fallback: labelled lines instead of icons, coloured by the flash logic in
            // Update.
            _pouchText = counter.AddComponent<TextMesh>();
            _pouchText.anchor = TextAnchor.MiddleCenter;
            _pouchText.alignment = TextAlignment.Left;
            _pouchText.fontSize = 64;
            _pouchText.color = CounterRed;
            var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font != null)
            {
                _pouchText.font = font;
                counter.GetComponent<MeshRenderer>().material = font.material;
            }
            UpdateHudText();
        }

        /// <summary>Keeps the pouch in front of the player, following the head's yaw smoothly.</summary>
        void PlacePouch(Transform head)
        {
            // The pouch follows only the head's yaw, so looking down does not tilt it.
            var forward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            // Looking straight up or down leaves almost no horizontal forward, so the head's up
            // vector gives the yaw instead.
            if (forward.sqrMagnitude < 1e-4f) forward = Vector3.ProjectOnPlane(head.up, Vector3.up);
            forward.Normalize();
            var target = Quaternion.LookRotation(forward, Vector3.up);
            // Exponential smoothing independent of frame rate: at 90 frames per second each frame
            // moves about 6.5 percent of the remaining angle.
            var rot = Quaternion.Slerp(_pouch.transform.rotation, target, 1f - Mathf.Exp(-6f * Time.deltaTime));
            _pouch.transform.rotation = rot;
            _pouch.transform.position = head.position + rot * PouchOffset;
        }

        /// <summary>
        /// A sphere test against the pouch centre; false whenever the pouch has not been built.
        /// </summary>
        bool InPouch(Vector3 p, float slack)
        {
            return _pouch != null && (p - _pouch.transform.position).magnitude < PouchRadius + slack;
        }

        /// <summary>Powerup icons, shown above the counters.</summary>
        string _powerupIcons;
        /// <summary>
        /// Setting an unchanged value does nothing; a new value redraws the HUD.
        /// </summary>
        public string PowerupIcons
        {
            get { return _powerupIcons; }
            set { if (value != _powerupIcons) { _powerupIcons = value; UpdateHudText(); } }
        }

        /// <summary>
        /// The WAD's status-bar graphics, loaded once per WAD, and the status bar with them.
        /// </summary>
        void BuildHudIcons(DoomTextures tex, DoomPalette pal)
        {
            // The same texture set is processed only once; a different WAD's textures rebuild
            // icons and the status bar.
            if (tex == null || ReferenceEquals(tex, _hudIconsFor)) return;
            _hudIconsFor = tex;
            try { _hudIcons = HudIcons.Build(tex, pal); }
            catch (Exception ex) { Log.LogWarning("HUD icons unavailable: " + ex.Message); _hudIcons = null; }
            if (_hudIcons != null) Log.LogInfo("HUD icons: " + _hudIcons.Icons.Count + " status-bar graphics.");
            BuildStatusBar(tex, pal);
            // Clearing the shown face forces UpdateFace to reassign UVs with the new atlas.
            _faceShown = null;
            ApplyHudIcons();
            UpdateHudText();
        }

        /// <summary>
        /// The HUD's current shape.  With the WAD's status bar the bar replaces the face, drawn
        /// as its own bitmap quad.  The icon-counters style keeps the glyph set with the face
        /// beside it.
        /// </summary>
        void ApplyHudIcons()
        {
            // Only the bitmap counter supports icons, bar and face; the TextMesh fallback is left
            // alone.
            if (_pouchBitmap == null) return;
            // The bar layout needs both a usable STBAR renderer and a quad that could be built.
            bool bar = _bar != null && EnsureBarQuad();
            if (_barGo != null) _barGo.SetActive(bar);
            // The face is shown only when the bar is not and the icon set holds the default face
            // graphic.
            bool face = !bar && _hudIcons != null && _hudIcons.Icons.ContainsKey("STFST00");
            _pouchBitmap.Icons = _hudIcons;
            if (bar)
            {
                _pouchBitmap.Offset = new Vector2(0f, BarTextCenter);     // text above the bar
                _pouchBitmap.MaxWidth = 0.28f;
                if (_faceRenderer != null) _faceRenderer.enabled = false;
                _barKey = null;                   // force a redraw
                return;
            }
            // With the face present the text shifts right and narrows so it does not overlap the
            // face on the left.
            _pouchBitmap.Offset = face ? new Vector2(0.027f, 0f) : Vector2.zero;   // text beside the face
            _pouchBitmap.MaxWidth = face ? 0.175f : 0.235f;
            if (_faceRenderer != null)
            {
                _faceRenderer.enabled = face;
                if (face) _faceRenderer.sharedMaterial = _hudIcons.Material;
            }
        }

        /// <summary>
        /// The marine's face, chosen the way Doom's status bar does it: his health in five bands
        /// (0 healthy - 4 dying), a grin held while he is picking things up, an "ouch" for the
        /// moment after he has been hurt, a dead one and a god-mode one, and otherwise his own
        /// idle look-around every half second.
        /// </summary>
        string FaceLump()
        {
            // Called every frame while the bar or the face quad is in use, so the comparison is
            // with last frame's health.
            float hp = HealthPercent();
            // A drop of more than 19.5 points since the last call starts a one-second ouch face,
            // for example 80 to 55.
            if (hp < _faceHp - 19.5f)                       // shot: flinch
                _ouchUntil = Time.time + 1f;
            _faceHp = hp;

            // Priority: dead, god mode, ouch, grin, then the idle look.
            if (hp <= 0f) return "STFDEAD0";
            if (ArmorPatch.Invulnerable) return "STFGOD0";
            // Bands over 0 to 100 percent: 100 gives 0, 60 gives 40*5/101 = 1, 20 gives 3, 1 gives
            // 4; health above 100 counts as 100.
            int band = Mathf.Clamp((int)((100f - Mathf.Min(hp, 100f)) * 5f / 101f), 0, 4);   // 0..4 as he wears down
            if (Time.time < _ouchUntil) return "STFOUCH" + band;
            if (Time.time < _grinUntil) return "STFEVL" + band;
            // A new random look direction, 0 to 2, is picked at most every half second.
            if (Time.time >= _nextLook)
            { _lookDir = _faceRng.Next(3); _nextLook = Time.time + 0.5f; }
            return "STFST" + band + _lookDir;
        }

        /// <summary>Keeps the face quad on the player's face lump, redrawing only when it changes.</summary>
        void UpdateFace()
        {
            // Returns early unless the face quad is showing and icons exist.
            if (_faceRenderer == null || !_faceRenderer.enabled || _hudIcons == null) return;
            string lump = FaceLump();
            if (lump == _faceShown) return;
            // A missing face lump falls back to the default face; if that too is missing nothing
            // changes.
            if (!_hudIcons.TryGet(lump, out var icon) && !_hudIcons.TryGet("STFST00", out icon)) return;
            _faceShown = lump;
            var r = icon.Uv;
            // bottom-left, top-left, top-right, bottom-right (the quad's own vertex order)
            _faceMesh.uv = new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) };
            // Width follows the graphic's aspect so the face keeps its proportions at a fixed 5 cm
            // height.
            _faceT.localScale = new Vector3(FaceHeight * icon.Aspect, FaceHeight, 1f);
        }

        /// <summary>Held a little while after a pickup - Doom's ST_grintime.</summary>
        public void Grin() { _grinUntil = Time.time + 2f; }

        // --- the status bar ---

        /// <summary>
        /// Builds the renderer once per WAD.  A WAD without an STBAR leaves this null and the
        /// icon-counter lid is all there is.
        /// </summary>
        void BuildStatusBar(DoomTextures tex, DoomPalette pal)
        {
            // Any failure to construct, or a renderer that reports itself unusable, leaves the bar
            // null and the icon lid in use.
            _bar = null;
            try
            {
                var bar = new DoomLoader.Doom.StatusBar(tex, pal);
                if (bar.Usable) _bar = bar;
            }
            catch (Exception ex) { Log.LogWarning("Status bar unavailable: " + ex.Message); }
            Log.LogInfo(_bar != null ? "Status bar: the WAD's STBAR." : "Status bar: the WAD has no STBAR, keeping the icon lid.");
            // Clearing the cached key forces the next UpdateBar to render.
            _barKey = null;
        }

        /// <summary>The quad for the rendered bar: unlit, bottom-up rows in an RGBA32.</summary>
        bool EnsureBarQuad()
        {
            // Built once and then reused; ApplyHudIcons toggles it on and off.
            if (_barGo != null) return true;
            if (_pouchBitmap == null) return false;
            var sh = Shader.Find("Unlit/Texture");
            if (sh == null) return false;
            _barTex = new Texture2D(DoomLoader.Doom.StatusBar.Width, DoomLoader.Doom.StatusBar.Height, TextureFormat.RGBA32, false);
            _barTex.name = "DoomStatusBar";
            _barTex.filterMode = FilterMode.Point;
            _barTex.wrapMode = TextureWrapMode.Clamp;
            _barMat = new Material(sh) { name = "DoomStatusBar", mainTexture = _barTex };
            _barGo = new GameObject("StatusBar");
            _barGo.transform.SetParent(_pouchBitmap.transform, false);
            _barGo.transform.localPosition = new Vector3(0f, BarCenter, -0.0005f);
            _barGo.transform.localScale = new Vector3(BarWidth, BarHeight, 1f);
            var mesh = new Mesh { name = "DoomStatusBar" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            };
            // The texture's rows are uploaded bottom-up, so plain 0 to 1 UVs show the image
            // upright.
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            _barGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = _barGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _barMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return true;
        }

        /// <summary>The live counts, rendered and uploaded - skipped while nothing of what is drawn has changed.</summary>
        void UpdateBar()
        {
            // Does nothing until a renderer and its texture both exist.
            if (_bar == null || _barTex == null) return;
            var s = _barState;
            s.Health = Mathf.RoundToInt(HealthPercent());
            s.Armor = Mathf.RoundToInt(Status.Armor);
            // -1 marks no ready weapon; otherwise the pool count for the last firearm's ammo type.
            s.ReadyAmmo = _lastFirearm != null ? Pool[AmmoFor(_lastFirearm.RoundType)] : -1;
            for (int a = 0; a < 4; a++)
            { s.Ammo[a] = Pool[(DoomAmmo)a]; s.MaxAmmo[a] = Pool.Max((DoomAmmo)a); }
            for (int i = 0; i < 6; i++) s.Arms[i] = _arms[i];
            var keys = new[] { DoorKey.Blue, DoorKey.Yellow, DoorKey.Red };
            // Card and skull slots are filled in blue, yellow, red order.
            for (int i = 0; i < 3; i++) { s.Cards[i] = Status.Keys.Contains(keys[i]); s.Skulls[i] = Status.Skulls.Contains(keys[i]); }
            s.Face = FaceLump();
            // The state's key string summarises everything drawn; an identical key skips rendering
            // and upload.
            string key = s.Key();
            if (key == _barKey) return;
            _barKey = key;
            _bar.Render(s);
            _barTex.LoadRawTextureData(_bar.BottomUp(_barBuf));
            _barTex.Apply(false, false);
        }

        /// <summary>Powerup icons and pickup messages - the text shown above the rendered bar.</summary>
        string BarHudText()
        {
            // Messages wrap at 22 characters; a trailing newline is trimmed when no powerup line
            // follows.
            var sb = new StringBuilder();
            if (_message != null && Time.time < _messageUntil) sb.Append(Wrap(_message.ToUpperInvariant(), 22)).Append('\n');
            if (!string.IsNullOrEmpty(_powerupIcons)) sb.Append(_powerupIcons);
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>Icon counters: the glyph set, messages on top.</summary>
        string IconHudText()
        {
            // Narrower wrap, 18 characters, since this layout shares the lid with the face. For
            // example PICKED UP A BLUE KEYCARD. becomes PICKED UP A BLUE and KEYCARD. on two
            // lines.
            var sb = new StringBuilder();
            if (_message != null && Time.time < _messageUntil) sb.Append(Wrap(_message.ToUpperInvariant(), 18)).Append('\n');
            // Braced names are icon lump names drawn by the bitmap text's icon set; key cards are
            // appended after any powerups.
            string icons = _powerupIcons ?? "";   // powerups and keys ride above the counters
            if (Status.Keys.Contains(DoorKey.Blue)) icons += "{STKEYS0}";
            if (Status.Keys.Contains(DoorKey.Yellow)) icons += "{STKEYS1}";
            if (Status.Keys.Contains(DoorKey.Red)) icons += "{STKEYS2}";
            if (icons.Length > 0) sb.Append(icons).Append('\n');
            // Health and armor are padded to three characters so the columns stay aligned; Mega
            // armor picks a different armor icon.
            sb.Append("{MEDIA0}").Append(Mathf.RoundToInt(HealthPercent()).ToString().PadLeft(3)).Append("% ")
              .Append(Status.ArmorClass == 2 ? "{ARM2A0}" : "{ARM1A0}").Append(Mathf.RoundToInt(Status.Armor).ToString().PadLeft(3)).Append("%\n");
            sb.Append("{CLIPA0}").Append(Count(DoomAmmo.Bullets)).Append(" {SHELA0}").Append(Count(DoomAmmo.Shells)).Append('\n');
            sb.Append("{ROCKA0}").Append(Count(DoomAmmo.Rockets)).Append(" {CELLA0}").Append(Count(DoomAmmo.Cells));
            return sb.ToString();
        }

        /// <summary>The arms area's six slots by Doom thing type, or -1 for anything the bar does not carry.</summary>
        static int ArmIndex(int doomType)
        {
            // Maps Doom thing types onto the bar's arms slots: 0 is the pistol, and per WeaponDefs
            // 82 and 2001 are both shotguns sharing slot 1.
            switch (doomType)
            {
                case 0: return 0;
                case 82: case 2001: return 1;
                case 2002: return 2;
                case 2003: return 3;
                case 2004: return 4;
                case 2006: return 5;
                default: return -1;
            }
        }

        /// <summary>
        /// Picks one of three layouts: bar text when the bar is visible, icon counters when icons
        /// exist, otherwise labelled lines.
        /// </summary>
        void UpdateHudText()
        {
            if (_pouchText == null && _pouchBitmap == null) return;
            // The bar draws counts itself, so only messages and powerups go to the text.
            if (_pouchBitmap != null && _barGo != null && _barGo.activeSelf) { _pouchBitmap.Set(BarHudText()); return; }
            if (_pouchBitmap != null && _hudIcons != null) { _pouchBitmap.Set(IconHudText()); return; }
            string keys = "";
            if (Status.Keys.Contains(DoorKey.Blue)) keys += " B";
            if (Status.Keys.Contains(DoorKey.Yellow)) keys += " Y";
            if (Status.Keys.Contains(DoorKey.Red)) keys += " R";
            // The plain layout appends B or G after armor for Mega and Green classes, and one
            // letter per carried key.
            string s =
                (_message != null && Time.time < _messageUntil ? Wrap(_message.ToUpperInvariant(), 22) + "\n" : "")
                + (!string.IsNullOrEmpty(_powerupLine) ? _powerupLine + "\n" : "")
                + (keys.Length > 0 ? "KEYS" + keys + "\n" : "")
                + "HLTH " + Mathf.RoundToInt(HealthPercent()).ToString().PadLeft(3) + "%  ARMR " + Mathf.RoundToInt(Status.Armor).ToString().PadLeft(3) + "%" + (Status.ArmorClass == 2 ? " B" : Status.ArmorClass == 1 ? " G" : "") + "\n"
                + Line("BULL", DoomAmmo.Bullets) + "\n"
                + Line("SHEL", DoomAmmo.Shells) + "\n"
                + Line("RCKT", DoomAmmo.Rockets) + "\n"
                + Line("CELL", DoomAmmo.Cells);
            if (_pouchBitmap != null) { _pouchBitmap.Set(s); return; }
            _pouchText.text = s;
        }
        /// <summary>
        /// Current count padded to three, then the pool maximum, as in " 50/" followed by the
        /// maximum.
        /// </summary>
        string Count(DoomAmmo t) { return Pool[t].ToString().PadLeft(3) + "/" + Pool.Max(t); }

        string Line(string label, DoomAmmo t)
        {
            return label + "  " + Pool[t].ToString().PadLeft(3) + " / " + Pool.Max(t);
        }

        /// <summary>
        /// A quarter-second red flash, the feedback for every refused withdrawal.
        /// </summary>
        void Flash() { _flashUntil = Time.time + 0.25f; }

        /// <summary>The powerup caption line, drawn in the inventory box above KEYS and HLTH.</summary>
        string _powerupLine;
        /// <summary>
        /// Used only by the plain-text layout; a changed value redraws the HUD.
        /// </summary>
        public string PowerupLine
        {
            get { return _powerupLine; }
            set { if (value != _powerupLine) { _powerupLine = value; UpdateHudText(); } }
        }

        // --- the inventory pouch ---

        /// <summary>The pouch's transform, or null while it is not in play.</summary>
        public Transform PouchTransform { get { return (_pouch != null && _pouch.activeSelf) ? _pouch.transform : null; } }

        /// <summary>
        /// Tracks one hand: records firearms it holds, deposits whatever it just let go of, and
        /// withdraws when it grabs in the pouch with nothing held.
        /// </summary>
        void HandleHand(int i, FVRViveHand hand)
        {
            if (hand == null) return;
            var current = hand.CurrentInteractable;
            var pos = hand.PoseOverride != null ? hand.PoseOverride.position : hand.transform.position;
            if (current is FVRFireArm fa) _lastFirearm = fa;

            // An object that was held last frame, is no longer this hand's interactable, and is no
            // longer held by anyone was released, so it is offered to the pouch.
            var previous = _prevHeld[i];
            if (previous != null && previous != current && !previous.IsHeld)
                TryDeposit(previous as FVRPhysicalObject);

            // Withdrawal needs an empty hand pressing grip or trigger within 2 cm of the pouch
            // sphere.
            if (current == null)
            {
                bool grab = hand.Input.GripDown || hand.Input.TriggerDown;
                if (grab && InPouch(pos, 0.02f))
                    Withdraw(hand, pos);
            }
            // Recorded after any withdrawal, so an object just handed over becomes this hand's
            // previous item.
            _prevHeld[i] = hand.CurrentInteractable;
        }

        /// <summary>
        /// Objects in a quickbelt slot or farther than 6 cm outside the pouch sphere are ignored.
        /// </summary>
        void TryDeposit(FVRPhysicalObject obj)
        {
            if (obj == null || obj.QuickbeltSlot != null) return;
            if (!InPouch(obj.transform.position, 0.06f)) return;

            if (obj is FVRFireArmMagazine mag)
            {
                // Magazines still in a gun and integrated magazines are never absorbed.
                if (mag.FireArm != null || mag.IsIntegrated) return;
                var type = AmmoFor(mag.RoundType);
                // Rounds times per-round cost: a 12-round magazine of a cost-1 round adds 12, and
                // any excess above the pool maximum is logged as lost.
                int amount = mag.m_numRounds * CostFor(mag.RoundType);
                int added = Pool.Add(type, amount);
                if (added < amount) Log.LogInfo("Ammo full: " + (amount - added) + " " + type + " lost.");
                Destroy(mag.gameObject);
            }
            else if (obj is Speedloader sl && sl.Chambers != null)
            {
                // All loaded chambers are counted at the type of the first loaded one; an empty
                // speedloader adds nothing but is still destroyed.
                int rounds = 0; FireArmRoundType rt = 0; bool any = false;
                foreach (var ch in sl.Chambers)
                    if (ch != null && ch.IsLoaded) { rounds++; if (!any) { rt = ch.Type; any = true; } }
                if (any) Pool.Add(AmmoFor(rt), rounds * CostFor(rt));
                Destroy(sl.gameObject);
            }
            else if (obj is FVRFireArmClip clip)
            {
                // A clip still seated in a gun stays; a loose clip is converted at its round type.
                if (clip.FireArm != null) return;
                Pool.Add(AmmoFor(clip.RoundType), clip.m_numRounds * CostFor(clip.RoundType));
                Destroy(clip.gameObject);
            }
            else if (obj is FVRFireArmRound round)
            {
                // Spent casings are refused; a live round counts itself plus any proxy rounds
                // stacked with it.
                if (round.IsSpent) return;
                int n = 1 + (round.ProxyRounds != null ? round.ProxyRounds.Count : 0);
                Pool.Add(AmmoFor(round.RoundType), n * CostFor(round.RoundType));
                Destroy(round.gameObject);
            }
        }

        /// <summary>
        /// Chooses what to hand out: underbarrel grenades, then a magazine, then a loader, then a
        /// loose round.
        /// </summary>
        void Withdraw(FVRViveHand hand, Vector3 pos)
        {
            // an underbarrel grenade launcher held in the other hand: single grenades of its own type
            var attachable = UnderbarrelFor(hand.OtherHand);
            if (attachable != null)
            {
                WithdrawLooseRound(hand, pos, attachable.RoundType, "underbarrel " + attachable.name);
                return;
            }

            // Gun priority: the firearm in the other hand, then the last firearm held, then the
            // starting pistol.
            var gun = HeldFirearm(hand.OtherHand) ?? _lastFirearm ?? _pistol;
            if (gun == null) { Flash(); return; }

            var type = AmmoFor(gun.RoundType);
            int cost = CostFor(gun.RoundType);
            // Guns that take no removable magazine skip the magazine lookup entirely.
            var magObj = UsesLooseRounds(gun) ? null : MagazineFor(gun);
            FVRPhysicalObject spawned;

            if (magObj != null)
            {
                // Capacity capped by what the pool affords: 100 cells at 40 per round gives 2
                // rounds; an unknown capacity counts as 15.
                int rounds = Math.Min(magObj.MagazineCapacity > 0 ? magObj.MagazineCapacity : 15, Pool[type] / cost);
                if (rounds <= 0) { Flash(); return; }
                // The ammo is taken before spawning and refunded if the spawn fails, so the pool
                // never pays for nothing.
                Pool.Take(type, rounds * cost);
                var mag = SpawnMagazine(magObj, rounds, pos, hand.transform.rotation, type, cost);
                if (mag == null) { Pool.Add(type, rounds * cost); Flash(); return; }
                spawned = mag;
            }
            else            // en-bloc, inserted and other integrated magazines, revolvers: loaders or loose rounds
            {
                // With loaders preferred, a successful or refused loader ends here; otherwise one
                // loose round is handed out.
                if (PreferLoaders && WithdrawLoader(hand, pos, gun)) return;
                WithdrawLooseRound(hand, pos, gun.RoundType, gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : gun.name);
                return;
            }

            if (spawned != null) hand.RetrieveObject(spawned);
        }

        /// <summary>
        /// This firearm's own loader, found once and remembered: what loads the gun (speedloader,
        /// en-bloc clip, stripper clip) lives in the gun's compatibility lists.
        /// </summary>
        readonly Dictionary<string, FVRObject> _loaderByGun = new Dictionary<string, FVRObject>();
        /// <summary>
        /// When false, guns without removable magazines always get loose rounds.
        /// </summary>
        public bool PreferLoaders = true;

        /// <summary>
        /// Looks up, by item ID or by round type when the gun has no wrapper, and caches the
        /// result, including a null that means loose rounds.
        /// </summary>
        FVRObject LoaderFor(FVRFireArm gun)
        {
            var wrap = gun.ObjectWrapper;
            // The fallback key is built the same way as the one reset on failure in
            // WithdrawLoader.
            string key = wrap != null ? wrap.ItemID : "type:" + gun.RoundType;
            if (_loaderByGun.TryGetValue(key, out var cached)) return cached;
            FVRObject loader = null;
            string how = null;
            if (wrap != null)
            {
                loader = BestLoader(wrap.CompatibleSpeedLoaders, gun, false);
                if (loader != null) how = "speedloader / removable chamber";
                // Clips are considered only when speedloaders gave nothing and the gun uses clips
                // or has a clip type.
                if (loader == null && (gun.UsesClips || gun.ClipType.ToString() != "None"))
                {
                    loader = BestLoader(wrap.CompatibleClips, gun, true);
                    if (loader != null) how = gun.UsesClips && gun.ClipMountPos != null ? "en-bloc / inserted clip" : "stripper clip";
                }
            }
            _loaderByGun[key] = loader;
            Log.LogInfo("Loader for " + key + ": " + (loader != null ? loader.ItemID + " (" + how + (loader.MagazineCapacity > 0 ? ", " + loader.MagazineCapacity + " rounds" : "") + ")" : "none, loose rounds"));
            return loader;
        }

        /// <summary>Best-fitting loader of a kind: same round type preferred, then non-mod content, then the biggest capacity.</summary>
        static FVRObject BestLoader(List<FVRObject> list, FVRFireArm gun, bool clip)
        {
            // Returns null for a missing list or when no entry qualifies in either pass.
            if (list == null) return null;
            // Pass 0 accepts only the gun's own round type; pass 1 drops that requirement.
            for (int pass = 0; pass < 2; pass++)     // exact round type first, anything second
            {
                FVRObject best = null;
                foreach (var o in list)
                {
                    if (o == null) continue;
                    // Clips must share the gun's clip type in both passes.
                    if (clip && o.ClipType != gun.ClipType) continue;
                    if (pass == 0 && o.RoundType != gun.RoundType) continue;
                    if (best == null) { best = o; continue; }
                    // Base-game content beats mod content; among equals the larger capacity wins.
                    if (best.IsModContent && !o.IsModContent) best = o;
                    else if (best.IsModContent == o.IsModContent && o.MagazineCapacity > best.MagazineCapacity) best = o;
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the loader path handled the grab, including a refusal for lack of
        /// ammo, so no loose round follows.
        /// </summary>
        bool WithdrawLoader(FVRViveHand hand, Vector3 pos, FVRFireArm gun)
        {
            var loaderObj = LoaderFor(gun);
            if (loaderObj == null) return false;
            var go = loaderObj.GetGameObject();
            if (go == null) return false;
            var type = AmmoFor(gun.RoundType);
            int cost = CostFor(gun.RoundType);
            // At least one round's worth must be in the pool, otherwise flash and report handled.
            if (Pool[type] < cost) { Flash(); return true; }

            var obj = UnityEngine.Object.Instantiate(go, pos, hand.transform.rotation);
            var cls = AM.GetDefaultRoundClass(gun.RoundType);
            FVRPhysicalObject spawned = null;
            int loaded = 0;

            var sl = obj.GetComponent<Speedloader>();
            var clip = obj.GetComponent<FVRFireArmClip>();
            if (sl != null && sl.Chambers != null && sl.Chambers.Count > 0)
            {
                // prefabs may come loaded; empty the chambers first
                foreach (var ch in sl.Chambers) if (ch != null && ch.IsLoaded) ch.Unload();
                // Loads as many chambers as the pool pays for, in chamber order; 3 affordable
                // rounds in a 6-chamber loader fill the first 3.
                int can = Math.Min(sl.Chambers.Count, Pool[type] / cost);
                for (int i = 0; i < sl.Chambers.Count && loaded < can; i++)
                    if (sl.Chambers[i] != null) { sl.Chambers[i].Load(cls, false); loaded++; }
                spawned = sl;
            }
            else if (clip != null)
            {
                // An unknown clip capacity counts as 5; the clip reports how many it actually
                // took.
                int can = Math.Min(clip.m_capacity > 0 ? clip.m_capacity : 5, Pool[type] / cost);
                clip.ReloadClipWithTypeUpToAmount(cls, can);
                loaded = clip.m_numRounds;
                spawned = clip;
            }

            // A prefab that is neither kind, or took no rounds, is destroyed and its cache entry
            // set to null so later grabs go straight to loose rounds.
            if (spawned == null || loaded <= 0)
            {
                UnityEngine.Object.Destroy(obj);
                Log.LogWarning(loaderObj.ItemID + " couldn't be filled; handing out loose rounds instead.");
                _loaderByGun[gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : "type:" + gun.RoundType] = null;
                return false;
            }
            // Payment uses the count actually loaded, not the amount requested.
            Pool.Take(type, loaded * cost);
            hand.RetrieveObject(spawned);
            return true;
        }

        /// <summary>
        /// Hands out exactly one round of the given type for one round's cost.
        /// </summary>
        void WithdrawLooseRound(FVRViveHand hand, Vector3 pos, FireArmRoundType roundType, string what)
        {
            var type = AmmoFor(roundType);
            int cost = CostFor(roundType);
            // The pool is checked first but charged only after a holdable object has spawned.
            if (Pool[type] < cost) { Flash(); return; }
            var roundObj = RoundPrefab(roundType);
            var go = roundObj != null ? roundObj.GetGameObject() : null;
            if (go == null)
            {
                // The warning is logged once per round type through the shared logged set.
                if (_loggedPrefabs.Add("round:" + roundType)) Log.LogWarning("No spawnable cartridge for " + roundType + " (" + what + ").");
                Flash();
                return;
            }
            var obj = UnityEngine.Object.Instantiate(go, pos, hand.transform.rotation);
            var r = obj.GetComponent<FVRPhysicalObject>();
            if (r == null) { UnityEngine.Object.Destroy(obj); Flash(); return; }
            Pool.Take(type, cost);
            if (_loggedPrefabs.Add("round:" + roundType))
                Log.LogInfo("Loose rounds for " + what + ": " + roundObj.ItemID + " (" + roundType + ", from " + type + ")");
            hand.RetrieveObject(r);
        }

        /// <summary>The one-round item for a round type, by H3VR's own registration, then from the round display data.</summary>
        static FVRObject RoundPrefab(FireArmRoundType t)
        {
            // Any exception from the registration lookup is swallowed and the display data is
            // tried instead.
            FVRObject o = null;
            try { o = AM.GetRoundSelfPrefab(t, AM.GetDefaultRoundClass(t)); } catch { }
            if (o != null) return o;
            // Returns the first class in the display data that has an object.
            var d = AM.SRoundDisplayDataDic;
            if (d != null && d.TryGetValue(t, out var dd) && dd != null && dd.Classes != null)
                foreach (var c in dd.Classes)
                    if (c != null && c.ObjectID != null) return c.ObjectID;
            return null;
        }

        /// <summary>An attachable underbarrel launcher in the other hand.</summary>
        static AttachableFirearm UnderbarrelFor(FVRViveHand other)
        {
            // Returns the launcher when the other hand holds its attachment interface directly.
            if (other == null) return null;
            var obj = other.CurrentInteractable;
            if (obj is AttachableFirearmInterface af && af.FA != null) return af.FA;
            // A parent gun also counts when one of its break-action attachments is open and not
            // full; the open flag is private, so it is read through Harmony's Traverse.
            if (obj is FVRFireArm parent)
            {
                // a break-action underbarrel with its breech open and its chamber empty counts as holding the launcher
                foreach (var a in parent.GetComponentsInChildren<AttachableFirearm>())
                    if (a is AttachableBreakActions ba && ba.Chamber != null && !ba.Chamber.IsFull && Traverse.Create(ba).Field("m_isBreachOpen").GetValue<bool>())
                        return a;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // spawning
        // ------------------------------------------------------------------

        FVRFireArmMagazine SpawnMagazine(FVRObject magObj, int rounds, Vector3 pos, Quaternion rot,
            DoomAmmo type, int roundCost)
        {
            // Returns null when the prefab or its magazine component is missing; the caller
            // refunds.
            var go = magObj.GetGameObject();
            if (go == null) return null;
            var obj = UnityEngine.Object.Instantiate(go, pos, rot);
            var mag = obj.GetComponent<FVRFireArmMagazine>();
            if (mag == null) { UnityEngine.Object.Destroy(obj); return null; }

            if (_loggedPrefabs.Add(magObj.ItemID))
                Log.LogInfo("Spawned " + magObj.ItemID + " -> prefab '" + go.name + "', component type "
                    + mag.MagazineType + ", capacity " + mag.m_capacity);

            // Prefabs may arrive pre-loaded; clear first.
            while (mag.m_numRounds > 0) mag.RemoveRound();
            // Loads the round type's default class, up to the requested count.
            mag.ReloadMagWithTypeUpToAmount(AM.GetDefaultRoundClass(mag.RoundType), rounds);

            // A magazine can refuse part of the load: the shortfall goes back to the pool rather than vanishing.
            int shortfall = rounds - mag.m_numRounds;
            if (shortfall > 0) Pool.Add(type, shortfall * roundCost);

            return mag;
        }

        /// <summary>
        /// En-bloc and inserted magazines are part of their firearm, and some guns have no
        /// magazine type at all: there is nothing to hand over, so these get loaders or loose rounds.
        /// </summary>
        static bool UsesLooseRounds(FVRFireArm gun)
        {
            // Integrated magazines, and magazine types whose name is mNone or None, mean nothing
            // removable to hand over.
            if (gun.Magazine != null && gun.Magazine.IsIntegrated) return true;
            // Comparing the enum's name lets one check cover both spellings.
            string t = gun.MagazineType.ToString();
            return t == "mNone" || t == "None";
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------

        static FVRFireArm HeldFirearm(FVRViveHand h)
        {
            // Null for an empty or missing hand and for held objects that are not firearms.
            if (h == null) return null;
            return h.CurrentInteractable as FVRFireArm;
        }

        /// <summary>
        /// Chosen magazine per gun key, including null results, so the search runs once per gun.
        /// </summary>
        readonly Dictionary<string, FVRObject> _magByGun = new Dictionary<string, FVRObject>();
        /// <summary>
        /// Keys already logged, so each prefab or round type is reported only once.
        /// </summary>
        readonly HashSet<string> _loggedPrefabs = new HashSet<string>();

        /// <summary>
        /// Per-gun magazine overrides from the config: gun id to magazine id.  Naming the
        /// magazine settles which one the pouch hands out.
        /// </summary>
        public readonly Dictionary<string, string> MagazineOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Magazine IDs a Doom weapon prefers, keyed by the spawned item's ID.
        /// </summary>
        readonly Dictionary<string, string[]> _preferredMags = new Dictionary<string, string[]>();
        /// <summary>
        /// Target capacity a Doom weapon prefers, keyed by the spawned item's ID.
        /// </summary>
        readonly Dictionary<string, int> _preferredCap = new Dictionary<string, int>();

        /// <summary>
        /// Forces both magazine and loader choices to be searched again on next use.
        /// </summary>
        public void ClearMagazineCache() { _magByGun.Clear(); _loaderByGun.Clear(); }

        /// <summary>
        /// One magazine per gun, chosen once and remembered: the config override first, then the
        /// Doom weapon's own magazine ids, then the capacity closest to the Doom weapon's, then the
        /// item spawner's pairing, and last the compatibility list - vanilla items first, 10-20
        /// rounds preferred.
        /// </summary>
        FVRObject MagazineFor(FVRFireArm gun)
        {
            // Guns without a wrapper share one entry per magazine type.
            string key = gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : "type:" + gun.MagazineType;
            if (_magByGun.TryGetValue(key, out var cached)) return cached;

            FVRObject chosen = null;
            string how = null;
            var log = new System.Text.StringBuilder();

            // The override counts only when its ID exists in the object dictionary.
            if (MagazineOverrides.TryGetValue(key, out var forcedId) && FistVR.IM.OD.TryGetValue(forcedId, out var forced) && forced != null)
            { chosen = forced; how = "config override"; }

            // Preferred IDs must also match the gun's magazine type to be used.
            if (chosen == null && _preferredMags.TryGetValue(key, out var prefer))
                foreach (var id in prefer)
                    if (FistVR.IM.OD.TryGetValue(id.Trim(), out var pm) && pm != null && pm.MagazineType == gun.MagazineType)
                    { chosen = pm; how = "Doom weapon default"; break; }

            // Candidates come from the gun's list and the global list for its type; the nearest
            // capacity wins, ties going to base content. Wanting 50 among 30, 50 and 100 picks 50.
            if (chosen == null && _preferredCap.TryGetValue(key, out var wanted))
            {
                var candidates = new List<FVRObject>();
                if (gun.ObjectWrapper != null && gun.ObjectWrapper.CompatibleMagazines != null) candidates.AddRange(gun.ObjectWrapper.CompatibleMagazines);
                if (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out var same) && same != null) candidates.AddRange(same);
                foreach (var m in candidates)
                {
                    if (m == null || m.MagazineType != gun.MagazineType) continue;
                    if (m.MagazineCapacity <= 0) continue;
                    if (chosen == null) { chosen = m; continue; }
                    int cd = Math.Abs(m.MagazineCapacity - wanted), bd = Math.Abs(chosen.MagazineCapacity - wanted);
                    if (cd < bd || (cd == bd && chosen.IsModContent && !m.IsModContent)) chosen = m;
                }
                if (chosen != null) how = "closest to " + wanted + " rounds";
            }

            // Spawner pairings are gathered both as objects and by string ID, and every one is
            // logged with whether it fits.
            if (chosen == null && gun.ObjectWrapper != null)
            {
                // known pairings ship as spawner secondaries, as objects or by string id
                var spawner = FistVR.IM.GetSpawnerID(gun.ObjectWrapper.ItemID);
                if (spawner != null)
                {
                    var secondaries = new List<FVRObject>();
                    if (spawner.Secondaries != null)
                        foreach (var s in spawner.Secondaries)
                            if (s != null && s.MainObject != null) secondaries.Add(s.MainObject);
                    if (spawner.Secondaries_ByStringID != null)
                        foreach (var sid in spawner.Secondaries_ByStringID)
                            if (sid != null && IM.OD.TryGetValue(sid, out var so) && so != null) secondaries.Add(so);
                    foreach (var so in secondaries)
                    {
                        bool ok = so.MagazineType == gun.MagazineType && so.MagazineCapacity > 0;
                        log.Append("\n    spawner secondary: ").Append(so.ItemID).Append(" type=")
                           .Append(so.MagazineType).Append(" cap=").Append(so.MagazineCapacity)
                           .Append(ok ? "" : " (not a fitting magazine)");
                        if (ok && chosen == null) { chosen = so; how = "item spawner pairing"; }
                    }
                }
            }

            // The gun's own compatibility list is used when it has entries, otherwise the global
            // list for its magazine type; it is logged even when a choice already exists.
            var compatible = gun.ObjectWrapper != null && gun.ObjectWrapper.CompatibleMagazines != null && gun.ObjectWrapper.CompatibleMagazines.Count > 0
                ? gun.ObjectWrapper.CompatibleMagazines
                : (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out var list) ? list : null);
            if (compatible != null)
            {
                foreach (var m in compatible)
                    if (m != null)
                        log.Append("\n    compatible: ").Append(m.ItemID).Append(" type=").Append(m.MagazineType)
                           .Append(" cap=").Append(m.MagazineCapacity).Append(m.IsModContent ? " (mod)" : "");
                // The last resort ranks matching entries by Score.
                if (chosen == null)
                {
                    foreach (var m in compatible)
                        if (m != null && m.MagazineType == gun.MagazineType)
                        {
                            if (chosen == null) chosen = m; else if (Score(m) > Score(chosen)) chosen = m;
                        }
                    if (chosen != null) how = "compatibility list";
                }
            }

            // Cached whether found or not, so a gun with no magazine logs NONE only once.
            _magByGun[key] = chosen;
            Log.LogInfo("Magazine for " + key + " (" + gun.MagazineType + "): " + (chosen != null ? chosen.ItemID + " (" + chosen.MagazineCapacity + " rds) via " + how : "NONE") + log);
            return chosen;
        }

        /// <summary>
        /// Ranks magazines for the compatibility fallback.
        /// </summary>
        static int Score(FVRObject m)
        {
            int s = 0;
            // Base content adds 1000, outweighing any capacity difference.
            if (!m.IsModContent) s += 1000;
            // Capacities 10 to 20 score 500 minus 10 per round away from 15; others score 100
            // minus capacity. A base 15-round magazine scores 1500, a 12-round 1470, a 30-round
            // 1070.
            if (m.MagazineCapacity >= 10 && m.MagazineCapacity <= 20) s += 500 - 10 * Mathf.Abs(m.MagazineCapacity - 15);
            else s += 100 - m.MagazineCapacity;
            return s;
        }

        /// <summary>
        /// Cost of one round of a type in Doom units, set per weapon when it is placed (the BFG's
        /// rounds cost 40 cells each).  Anything unlisted costs 1.
        /// </summary>
        public static readonly Dictionary<FireArmRoundType, int> RoundCost = new Dictionary<FireArmRoundType, int>();

        /// <summary>Which Doom resource each of H3VR's round types feeds, learned at weapon setup.</summary>
        public static readonly Dictionary<FireArmRoundType, DoomAmmo> RoundAmmo = new Dictionary<FireArmRoundType, DoomAmmo>();

        /// <summary>
        /// Missing entries and stored costs of 1 or less all give 1.
        /// </summary>
        public static int CostFor(FireArmRoundType t)
        {
            // The BFG's registered cost of 40 is returned as 40; a stored 0 or negative becomes 1.
            return RoundCost.TryGetValue(t, out var c) && c > 1 ? c : 1;
        }

        /// <summary>
        /// A registered mapping wins; otherwise the lower-cased enum name is matched against
        /// substrings in order shells, rockets, cells, and anything unmatched is bullets.
        /// </summary>
        public static DoomAmmo AmmoFor(FireArmRoundType t)
        {
            if (RoundAmmo.TryGetValue(t, out var known)) return known;
            string n = t.ToString().ToLowerInvariant();
            if (n.Contains("gauge") || n.Contains("12g") || n.Contains("20g") || n.Contains("8g_") || n == "a410")
                return DoomAmmo.Shells;
            // Rocket substrings are checked before cells, so a name containing both kinds of term
            // becomes rockets.
            if (n.Contains("rocket") || n.Contains("grenade") || n.Contains("missile") || n.Contains("mortar")
                || n.Contains("panzer") || n.Contains("piat") || n.Contains("cannon") || n.Contains("nade") || n.Contains("caseless"))
                return DoomAmmo.Rockets;
            if (n.Contains("flame") || n.Contains("rail") || n.Contains("pulsed") || n.Contains("darkmatter") || n.Contains("cyber"))
                return DoomAmmo.Cells;
            return DoomAmmo.Bullets;
        }

        // ------------------------------------------------------------------
        // starting pistol
        // ------------------------------------------------------------------

        /// <summary>Everything handed to the player, taken away again when every life is spent.</summary>
        readonly List<FVRPhysicalObject> _owned = new List<FVRPhysicalObject>();
        /// <summary>
        /// Optional; without a catalog weapons come from fixed IDs and name search.
        /// </summary>
        public WeaponCatalog Catalog;
        public RandomWeapons RandomMode;

        /// <summary>
        /// Coroutine that spawns, empties and hands over the starting pistol, waiting a frame
        /// before and after spawning.
        /// </summary>
        IEnumerator GiveStartingPistol()
        {
            yield return null;   // let the hands and the pouch exist
            // this session's pistol first, then the fixed list
            FVRObject pistol = Catalog != null ? Catalog.Pick(WeaponCategory.Pistol, RandomMode) : null;
            // Without a catalog pick, the first PistolIds entry present in the object dictionary
            // is used.
            if (pistol == null)
                foreach (var id in PistolIds)
                    if (FistVR.IM.OD != null && FistVR.IM.OD.TryGetValue(id, out pistol) && pistol != null) break;
            // The catalog may still swap the chosen pistol for another item of the category.
            if (Catalog != null) pistol = Catalog.PosedOrSubstitute(pistol, WeaponCategory.Pistol);

            // Nothing is handed out when no pistol resolves; the player starts unarmed.
            if (pistol == null) { Log.LogError("Starting pistol not found (tried " + string.Join(", ", PistolIds) + ")."); yield break; }

            var head = GM.CurrentPlayerBody.Head;
            // Spawned 0.4 m ahead on the horizontal and 0.3 m below the head, facing the head's
            // yaw.
            var pos = head.position + Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized * 0.4f
                      - Vector3.up * PouchWidth;
            var obj = UnityEngine.Object.Instantiate(pistol.GetGameObject(), pos,
                Quaternion.LookRotation(Vector3.ProjectOnPlane(head.forward, Vector3.up)));
            _pistol = obj.GetComponent<FVRFireArm>();
            // A resolved item without a firearm component is destroyed and no pistol is recorded.
            if (_pistol == null) { Log.LogError(pistol.ItemID + " is not a firearm."); UnityEngine.Object.Destroy(obj); yield break; }
            _lastFirearm = _pistol;
            _owned.Add(_pistol);
            _arms[0] = true;
            // The pistol's round type is forced to bullets at cost 1, overriding any mapping from
            // earlier weapons.
            RoundAmmo[_pistol.RoundType] = DoomAmmo.Bullets;
            RoundCost.Remove(_pistol.RoundType);

            yield return null;   // let Awake/Start finish building it

            if (_pistol.Magazine != null)     // some prefabs spawn with a magazine inside
            {
                var m = _pistol.Magazine;
                _pistol.EjectMag(false);
                UnityEngine.Object.Destroy(m.gameObject);
                Log.LogInfo("Removed a magazine that came with the pistol prefab.");
            }
            // Chambered rounds are unloaded too, so the only ammo comes from the pool.
            var chambers = _pistol.GetChambers();
            if (chambers != null)
                foreach (var ch in chambers)
                    if (ch != null && ch.IsFull) ch.Unload();

            // Only the right hand receives it, and only when that hand holds nothing; otherwise
            // the pistol stays where it spawned.
            foreach (var hand in GM.CurrentMovementManager.Hands)
                if (hand != null && hand.IsThisTheRightHand && hand.CurrentInteractable == null)
                { hand.RetrieveObject(_pistol); break; }

            Log.LogInfo("Gave starting pistol " + pistol.ItemID + "; pool now " + Pool[DoomAmmo.Bullets] + " bullets.");
        }

        // ------------------------------------------------------------------
        // pickups
        // ------------------------------------------------------------------

        Shader _pcutout;
        /// <summary>
        /// Sprite materials keyed by lump, colormap and shadow flag.
        /// </summary>
        readonly Dictionary<string, Material> _pmats = new Dictionary<string, Material>();
        readonly Dictionary<string, Mesh> _pmeshes = new Dictionary<string, Mesh>();
        DoomTextures _ptex;
        DoomPalette _ppal;
        /// <summary>
        /// Brightness boost passed to the light-to-colormap conversion for every sprite.
        /// </summary>
        int _pboost;
        Transform _proot;
        /// <summary>
        /// Doom units to metres scale for sprites and positions.
        /// </summary>
        float _ps;
        LevelGeometryBuilder _pbuilder;
        DoomMap _pmap;

        /// <summary>
        /// Places every uncollected ammo, health, armor and key thing of the map, remembering the
        /// level's textures, palette, scale and shader for later sprites.
        /// </summary>
        public void SpawnPickups(DoomMap map, LevelGeometryBuilder builder, DoomTextures textures,
            DoomPalette palette, int brightnessBoost, Transform levelRoot, float s, Shader cutout)
        {
            _pickups.Clear();
            if (_pickupMap != map.Name)   // collected things stay collected until the map changes
            {
                _taken.Clear();
                _pickupMap = map.Name;
                Status.ClearKeys();   // keys travel with the map, not the player
            }
            _ptex = textures; _ppal = palette; _pboost = brightnessBoost;
            _proot = levelRoot; _ps = s; _pcutout = cutout; _pbuilder = builder; _pmap = map;
            if (!ReferenceEquals(textures, _hudIconsFor))       // new wad: its artwork replaces ours
                BuildWadSkin(textures, palette, map.Name.StartsWith("MAP"));
            BuildHudIcons(textures, palette);
            // caches belong to this level's textures/shader; the old level's go with it
            foreach (var m in _pmats.Values) { Destroy(m.mainTexture); Destroy(m); }
            foreach (var m in _pmeshes.Values) Destroy(m);
            _pmats.Clear(); _pmeshes.Clear();
            int n = 0, items = 0;
            for (int i = 0; i < map.Things.Count; i++)
            {
                var t = map.Things[i];
                if (_taken.Contains(i)) continue;
                // A thing type may match any of the three tables; non-pickup things are skipped.
                AmmoPickupDef.ByType.TryGetValue(t.Type, out var def);
                ItemPickupDef.ByType.TryGetValue(t.Type, out var item);
                KeyDef.ByType.TryGetValue(t.Type, out var key);
                if (def == null && item == null && key == null) continue;
                // Things whose flags exclude them from the current skill or mode are not placed.
                if (!ThingFlags.Present(t.Flags)) continue;
                if (key != null && Status.Keys.Contains(key.Key)) continue;   // already carried
                // Things outside any sector are skipped.
                int sector = builder.SectorAt(t.X, t.Y);
                if (sector < 0) continue;
                var sec = map.Sectors[sector];
                string sprite = def != null ? def.Sprite : item != null ? item.Sprite : key.Sprite;
                // Doom X and Y become Unity X and Z, scaled; the height is the sector floor and
                // lighting is the sector's light.
                if (CreatePickup(sprite, def, item, new Vector3(t.X * s, sec.Floor * s, t.Y * s), sec.Light, i, key)) { n++; if (item != null) items++; }
            }
            Log.LogInfo("Placed " + n + " pickups (" + (n - items) + " ammo, " + items + " health/armor).");
        }

        /// <summary>Ammo a monster drops where it fell: a sprite pickup of the given amount.</summary>
        public void DropPickup(int doomType, int amount, Vector3 worldFloorPos, int light)
        {
            // Only known ammo thing types can drop, and only while a level root exists.
            if (_proot == null || !AmmoPickupDef.ByType.TryGetValue(doomType, out var def)) return;
            // A copy is made so the drop's amount leaves the shared definition untouched.
            var dropped = new AmmoPickupDef { DoomType = def.DoomType, Sprite = def.Sprite, Ammo = def.Ammo, Amount = amount, Name = def.Name + " (dropped)" };
            // Index -1 means the drop is never recorded as taken.
            CreatePickup(dropped.Sprite, dropped, null, _proot.InverseTransformPoint(worldFloorPos), light, -1);
        }

        /// <summary>
        /// Returns false when the sprite could not be built, so the caller's counts skip it.
        /// </summary>
        bool CreatePickup(string sprite, AmmoPickupDef def, ItemPickupDef item, Vector3 localPos, int light, int thingIndex, KeyDef keyDef = null)
        {
            // Only the first frame, A0, is used.
            var go = MakeSprite(sprite + "A0", localPos, light);
            if (go == null) return false;
            AttachToFloor(go.transform);
            // FloorY is read after AttachToFloor has run.
            _pickups.Add(new Pickup { Go = go, Def = def, Item = item, Key = keyDef, FloorY = go.transform.position.y, ThingIndex = thingIndex });
            return true;
        }

        /// <summary>
        /// Returns null when no level root exists or the lump cannot be built.
        /// </summary>
        public GameObject MakeSprite(string lump, Vector3 localPos, int light)
        {
            if (_proot == null || !SpriteParts(lump, light, out var mat, out var mesh)) return null;
            var go = new GameObject("Sprite_" + lump);
            go.transform.SetParent(_proot, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>Swap an existing sprite object to another lump (animations and the like).</summary>
        public void SetSpriteFrame(GameObject go, string lump, int light = -1)
        {
            // Swaps only mesh and material, keeping position and rotation.
            if (go == null || !SpriteParts(lump, light, out var mat, out var mesh)) return;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>Material and mesh for a lump, shared with world things.</summary>
        public bool SpriteParts(string lump, int light, out Material mat, out Mesh mesh,
            bool flip = false, bool shadow = false, bool raw = false)
        {
            // Both outputs are null whenever false is returned.
            mat = null; mesh = null;
            if (_ptex == null) return false;
            var img = _ptex.GetPatch(lump);
            if (img == null) return false;
            // A negative light skips the light table and uses colormap 0.
            int colormap = light < 0 ? 0 : DoomPalette.LightToColormap(light, _pboost);
            // Materials are keyed by lump, colormap and shadow: lump CLIPA0 at colormap 3 gives
            // CLIPA03, with s appended for shadows.
            string mk = lump + colormap + (shadow ? "s" : "");
            if (!_pmats.TryGetValue(mk, out mat))
            {
                var tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.LoadRawTextureData(img.ToRgbaBottomUp(_ppal, colormap));
                tex.Apply(false, true);
                if (shadow)
                {
                    // Shadows use a translucent dark tint, falling back to the cutout shader when
                    // Sprites/Default is missing.
                    var sh = Shader.Find("Sprites/Default") ?? _pcutout;
                    mat = new Material(sh) { mainTexture = tex, color = new Color(0.02f, 0.02f, 0.03f, 0.45f) };
                }
                else
                {
                    mat = new Material(_pcutout) { mainTexture = tex };
                    // Alpha cutoff and white tint are set only where the shader defines them.
                    if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
                    if (mat.HasProperty("_Color")) mat.color = Color.white;
                }
                _pmats[mk] = mat;
            }
            // Meshes depend only on lump, flip and raw, not on light, so different light levels
            // share one quad.
            string qk = lump + (flip ? "|f" : "") + (raw ? "|r" : "");
            if (!_pmeshes.TryGetValue(qk, out mesh))
                _pmeshes[qk] = mesh = SpriteQuad(img, _ps, flip, clampToFloor: !raw);
            return true;
        }

        /// <summary>Yaw-only billboard: sprites stand upright and face the player on the horizontal plane.</summary>
        public static void Billboard(Transform t, Vector3 eye)
        {
            // The height difference is removed so the sprite stays upright; a point almost on the
            // eye keeps its rotation.
            var dir = t.position - eye;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-4f)
                t.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Parent a sprite to the floor of the sector it landed in, so lifts carry what is standing
        /// on them.  Anything well off the floor stays where it is.
        /// </summary>
        public void AttachToFloor(Transform t)
        {
            // Needs the level root, builder and map from SpawnPickups.
            if (t == null || _proot == null || _pbuilder == null || _pmap == null) return;
            // Back to Doom units, so Unity X and Z give the map's X and Y for the sector lookup.
            var lp = _proot.InverseTransformPoint(t.position) / _ps;
            int sector = _pbuilder.SectorAt(lp.x, lp.z);
            if (sector < 0) return;
            // Floors are found by child name, so a sector without a floor object leaves the sprite
            // unparented.
            var floor = _proot.Find("Floor_" + sector);
            if (floor == null) return;
            var fm = floor.GetComponent<FloorMover>();
            // the floor's current height, a moving floor's own if it has one
            float floorY = _proot.TransformPoint(new Vector3(0f, (fm != null ? fm.CurrentHeight : _pmap.Sectors[sector].Floor) * _ps, 0f)).y;
            if (Mathf.Abs(t.position.y - floorY) > 0.6f) return;   // floating things stay put
            t.SetParent(floor, true);
        }

        /// <summary>The level's root, the pickups are placed under it.</summary>
        public Transform LevelRoot { get { return _proot; } }

        /// <summary>Things collected on this map attempt, by thing index.</summary>
        public bool IsTaken(int thingIndex) { return _taken.Contains(thingIndex); }
        /// <summary>
        /// Negative indices, used by drops, are ignored.
        /// </summary>
        public void MarkTaken(int thingIndex) { if (thingIndex >= 0) _taken.Add(thingIndex); }

        /// <summary>
        /// Soulsphere/megasphere: fills health to a percentage of the player's maximum without ever
        /// lowering it, which is how both are defined in Doom.
        /// </summary>
        public void HealTo(float percent)
        {
            // Health is set as a fraction of the body's maximum; 200 percent of a maximum of 100
            // gives 200.
            var body = GM.CurrentPlayerBody;
            if (body == null) return;
            float max = body.GetMaxHealthPlayerRaw();
            if (max <= 0f) return;
            // Health above the target is left as it is.
            float target = percent / 100f * max;
            if (body.Health < target) body.Health = target;
            UpdateHudText();
        }

        /// <summary>
        /// The weapons themselves: each one is a holdable H3VR item hovering where Doom had its
        /// sprite; picking it up gives the player the weapon plus the ammo that came with it.
        /// The item is chosen from the item database, so whichever pack is loaded supplies it.
        /// </summary>
        AudioClip _weaponSound;
        /// <summary>
        /// Played when a hovering weapon is claimed; null plays nothing.
        /// </summary>
        public void SetWeaponSound(AudioClip clip) { _weaponSound = clip; }

        /// <summary>
        /// A Doom weapon's mapping: IDs and a search term to find the item, the category for the
        /// catalog, and the ammo given on claim.
        /// </summary>
        public sealed class WeaponDef
        {
            public int DoomType;
            public string Name;
            public string[] Ids;
            public string SearchName;
            public WeaponCategory Category;
            public FVRObject.OTagFirearmAction PreferAction;
            public DoomAmmo Ammo;
            public int Amount;
            /// <summary>Magazines preferred for this weapon's H3VR item.</summary>
            public string[] MagazineIds = new string[0];
            public int PreferredCapacity;
            /// <summary>
            /// Copied into RoundCost for the weapon's round type, unless the catalog supplied the
            /// item, in which case the cost is 1.
            /// </summary>
            public int AmmoPerRound = 1;   // Doom ammo used per round
        }

        /// <summary>
        /// Keyed by Doom thing type; only these types spawn hovering weapons.
        /// </summary>
        public readonly Dictionary<int, WeaponDef> WeaponDefs = new Dictionary<int, WeaponDef>
        {
            { 2001, new WeaponDef { DoomType = 2001, Name = "Shotgun", Ids = new[] { "I37Shorty" }, SearchName = "I37Shorty", Category = WeaponCategory.Shotgun, PreferAction = FVRObject.OTagFirearmAction.PumpAction, Ammo = DoomAmmo.Shells, Amount = 8 } },
            { 2002, new WeaponDef { DoomType = 2002, Name = "Chaingun", Ids = new[] { "SpectreM4" }, SearchName = "Spectre", Category = WeaponCategory.Automatic, PreferAction = FVRObject.OTagFirearmAction.Automatic, Ammo = DoomAmmo.Bullets, Amount = 20, PreferredCapacity = 50 } },
            { 82, new WeaponDef { DoomType = 82, Name = "Super shotgun", Ids = new[] { "BreakActionShorty" }, SearchName = "Shorty", Category = WeaponCategory.SuperShotgun, PreferAction = FVRObject.OTagFirearmAction.BreakAction, Ammo = DoomAmmo.Shells, Amount = 8 } },
            { 2005, new WeaponDef { DoomType = 2005, Name = "Chainsaw", Ids = new[] { "Chainsaw" }, SearchName = "Chainsaw", Category = WeaponCategory.Melee, PreferAction = FVRObject.OTagFirearmAction.None, Ammo = DoomAmmo.Bullets, Amount = 0 } },
            { 2003, new WeaponDef { DoomType = 2003, Name = "Rocket launcher", Ids = new[] { "RPG7" }, SearchName = "RPG7", Category = WeaponCategory.Launcher, PreferAction = FVRObject.OTagFirearmAction.None, Ammo = DoomAmmo.Rockets, Amount = 2 } },
            { 2004, new WeaponDef { DoomType = 2004, Name = "Plasma rifle", Ids = new[] { "AKM" }, SearchName = "AKM", Category = WeaponCategory.BattleRifle, PreferAction = FVRObject.OTagFirearmAction.Automatic, Ammo = DoomAmmo.Cells, Amount = 40, MagazineIds = new[] { "MagAKM" }, PreferredCapacity = 30 } },
            { 2006, new WeaponDef { DoomType = 2006, Name = "BFG 9000", Ids = new[] { "HiroEnkiYTRailgun" }, SearchName = "Railgun", Category = WeaponCategory.Heavy, PreferAction = FVRObject.OTagFirearmAction.None, Ammo = DoomAmmo.Cells, Amount = 40, AmmoPerRound = 40 } },
        };

        /// <summary>
        /// Weapons float this far above the floor before bobbing.
        /// </summary>
        public float HoverHeight = 0.55f;       // metres above the floor
        public float SpinDegreesPerSecond = 100f;
        public float BobMeters = 0.04f;

        /// <summary>
        /// Weapons still hovering; each leaves the list when grabbed, belted or destroyed.
        /// </summary>
        readonly List<WeaponPickup> _weapons = new List<WeaponPickup>();

        /// <summary>
        /// A hovering weapon and the physics state to restore when claimed.
        /// </summary>
        sealed class WeaponPickup
        {
            public FVRPhysicalObject Gun;
            public int ThingIndex;
            public DoomAmmo Ammo;
            public int Amount;
            public string Name;
            public int DoomType;
            public Vector3 Hover;
            public Quaternion Lie;              // upright orientation, rotated about up when spinning
            public Vector3 LocalCenter;
            public float Phase;                 // so a row of weapons does not bob in unison
            public Rigidbody Body;
            public bool WasKinematic;
            public bool HadGravity;
        }

        /// <summary>
        /// The centre of the gun's own meshes, as an offset from its pivot, so the hovering
        /// happens around the visible middle of the weapon rather than its grip.  Only mesh and
        /// skinned-mesh renderers count, and anything more than two metres from the pivot is ignored.
        /// </summary>
        static Vector3 MeshCenter(FVRPhysicalObject g)
        {
            // Combines the world bounds of visible mesh renderers and converts the centre back
            // into the gun's local space.
            var t = g.transform;
            bool any = false;
            Bounds b = default;
            foreach (var r in g.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                var rb = r.bounds;
                // Zero-size bounds are skipped.
                if (rb.size.sqrMagnitude <= 0f) continue;
                // Renderers more than 2 m from the pivot are left out of the bounds.
                if ((rb.center - t.position).sqrMagnitude > 2f * 2f) continue;
                if (any) b.Encapsulate(rb); else { b = rb; any = true; }
            }
            if (!any) return Vector3.zero;
            var local = t.InverseTransformPoint(b.center);
            // A centre more than 1 m from the pivot in local units is discarded and the pivot is
            // used.
            return local.sqrMagnitude <= 1f * 1f ? local : Vector3.zero;
        }

        /// <summary>
        /// Sets the hovering pose directly every frame.
        /// </summary>
        void Float(WeaponPickup w)
        {
            // Phase is in radians; times 57.3 gives degrees, so each weapon starts its spin at a
            // different angle.
            var lie = Quaternion.AngleAxis(Time.time * SpinDegreesPerSecond + w.Phase * 57.3f, Vector3.up) * w.Lie;
            // spin about the mesh centre rather than the pivot, bobbing up and down
            var rise = Vector3.up * (Mathf.Sin(Time.time * 2f + w.Phase) * BobMeters);
            // Subtracting the rotated, scaled mesh centre keeps that centre at the hover point, so
            // the gun turns around its middle.
            var position = w.Hover + rise - lie * Vector3.Scale(w.LocalCenter, w.Gun.transform.lossyScale);
            w.Gun.transform.SetPositionAndRotation(position, lie);
            // a non-kinematic body keeps no velocity while it hovers
            if (w.Body != null && !w.Body.isKinematic)
            {
                w.Body.velocity = Vector3.zero;
                w.Body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Random start angles for dropped weapons.
        /// </summary>
        readonly System.Random _dropRng = new System.Random();

        /// <summary>
        /// A weapon dropped by a monster: this session's H3VR weapon for the category, hovering
        /// where the monster fell.  Unclaimed, it despawns with the level like every other drop.
        /// </summary>
        public void DropWeapon(DoomLoader.Doom.DropWeapon kind, Vector3 worldFloor)
        {
            // Only pistol, shotgun and chaingun drops exist; anything else is ignored.
            WeaponDef def;
            switch (kind)
            {
                case DoomLoader.Doom.DropWeapon.Pistol:
                    // The pistol has no WeaponDefs entry, so its definition is built here from
                    // PistolIds.
                    def = new WeaponDef { DoomType = 0, Name = "Pistol", Ids = PistolIds, SearchName = PistolIds.Length > 0 ? PistolIds[0] : "M9", Category = WeaponCategory.Pistol, PreferAction = FVRObject.OTagFirearmAction.None, Ammo = DoomAmmo.Bullets };
                    break;
                case DoomLoader.Doom.DropWeapon.Shotgun:
                    if (!WeaponDefs.TryGetValue(2001, out var shotgun)) return;
                    def = CopyDef(shotgun); break;
                case DoomLoader.Doom.DropWeapon.Chaingun:
                    if (!WeaponDefs.TryGetValue(2002, out var chaingun)) return;
                    def = CopyDef(chaingun); break;
                default: return;
            }
            // Safe because def is always a fresh object, never the shared table entry.
            def.Amount = 0;   // a dropped gun gives no ammo of its own
            StartCoroutine(SpawnWeapon(def, -1, worldFloor, _dropRng.Next(360)));
        }

        /// <summary>
        /// Field-by-field copy; the arrays are shared, not cloned.
        /// </summary>
        static WeaponDef CopyDef(WeaponDef d)
        {
            return new WeaponDef { DoomType = d.DoomType, Name = d.Name, Ids = d.Ids, SearchName = d.SearchName, Category = d.Category, PreferAction = d.PreferAction, Ammo = d.Ammo, Amount = d.Amount, MagazineIds = d.MagazineIds, PreferredCapacity = d.PreferredCapacity, AmmoPerRound = d.AmmoPerRound };
        }

        /// <summary>
        /// Clears leftover hovering weapons first, then starts one spawn coroutine per uncollected
        /// weapon thing.
        /// </summary>
        public void SpawnWeapons(DoomMap map, LevelGeometryBuilder builder, Transform root, float s)
        {
            DestroyUnclaimedWeapons();
            for (int i = 0; i < map.Things.Count; i++)
            {
                var t = map.Things[i];
                if (_taken.Contains(i)) continue;
                if (!ThingFlags.Present(t.Flags) || !WeaponDefs.TryGetValue(t.Type, out var wd)) continue;
                int sector = builder.SectorAt(t.X, t.Y);
                if (sector < 0) continue;
                // Floor position in world space, where the weapon hovers.
                var floor = root.TransformPoint(new Vector3(t.X * s, map.Sectors[sector].Floor * s, t.Y * s));
                StartCoroutine(SpawnWeapon(wd, i, floor, t.Angle));
            }
        }

        /// <summary>
        /// Resolves an item, spawns it, empties it, registers its caliber's Doom ammo and cost, and
        /// puts it into the hover list.
        /// </summary>
        IEnumerator SpawnWeapon(WeaponDef wd, int thingIndex, Vector3 floor, int angle)
        {
            Vector3 pos = floor + Vector3.up * HoverHeight;
            string doomName = wd.Name;
            // this session's gun for the category first, then the Doom weapon's own item
            FVRObject obj = Catalog != null ? Catalog.Pick(wd.Category, RandomMode) : null;
            // Tracks whether the catalog supplied the item, which decides the per-round cost.
            bool sessionPick = obj != null;
            // Without a catalog pick, fixed IDs and then name search; melee weapons search the
            // melee category.
            if (obj == null) obj = ResolveItem(wd.Ids, wd.SearchName, wd.PreferAction, wd.Category == WeaponCategory.Melee);
            // the catalog may still substitute a different item for the category
            if (!sessionPick && Catalog != null)
            {
                var fitted = Catalog.PosedOrSubstitute(obj, wd.Category);
                if (fitted != obj) { obj = fitted; sessionPick = true; }
            }
            if (obj == null)
            {
                Log.LogError(doomName + ": no H3VR item found (tried " + string.Join(", ", wd.Ids) + " and names containing '" + wd.SearchName + "').");
                yield break;
            }
            // Catalog items cost 1 per round; a Doom weapon's own item uses its AmmoPerRound, at
            // least 1.
            int cost = sessionPick ? 1 : Math.Max(1, wd.AmmoPerRound);
            // Doom's thing angle in degrees turns into a horizontal facing: 0 points along X, 90
            // along Z.
            var rot = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), 0f, Mathf.Sin(angle * Mathf.Deg2Rad)));
            // Preferences are stored under the item's ID and the cached magazine choice dropped,
            // so MagazineFor searches again.
            if (wd.MagazineIds != null && wd.MagazineIds.Length > 0)
            { _preferredMags[obj.ItemID] = wd.MagazineIds; _magByGun.Remove(obj.ItemID); }
            if (wd.PreferredCapacity > 0)
            { _preferredCap[obj.ItemID] = wd.PreferredCapacity; _magByGun.Remove(obj.ItemID); }

            var go = UnityEngine.Object.Instantiate(obj.GetGameObject(), pos, rot);
            var item = go.GetComponent<FVRPhysicalObject>();
            if (item == null) { Log.LogError(obj.ItemID + " is not a holdable item."); UnityEngine.Object.Destroy(go); yield break; }
            yield return null;   // let its own Awake/Start finish

            // The prefab may arrive loaded: empty it and register the caliber with its Doom price.
            var gun = item as FVRFireArm;
            // Non-firearms such as melee weapons get no ammo registration or emptying.
            if (gun != null)
            {
                // Any earlier mapping for this caliber is overwritten by the newest weapon that
                // uses it.
                RoundAmmo[gun.RoundType] = wd.Ammo;
                RoundCost[gun.RoundType] = cost;
                if (gun.Magazine != null)
                {
                    if (gun.Magazine.IsIntegrated)    // en-bloc: nothing to eject, just empty it
                    {
                        while (gun.Magazine.m_numRounds > 0) gun.Magazine.RemoveRound();
                    }
                    else
                    {
                        var m = gun.Magazine;
                        gun.EjectMag(false);   // no ejection physics, just get it out
                        UnityEngine.Object.Destroy(m.gameObject);
                    }
                }
                var chambers = gun.GetChambers();
                if (chambers != null)
                    foreach (var ch in chambers) if (ch != null && ch.IsFull) ch.Unload();
            }

            var pickup = new WeaponPickup
            {
                Gun = item, ThingIndex = thingIndex, Ammo = wd.Ammo, Amount = wd.Amount, Name = doomName,
                DoomType = wd.DoomType, Hover = pos, Lie = rot, Phase = UnityEngine.Random.value * 6.28f,
            };
            // Where the gun's own meshes centre on its transform - what the hovering turns around.
            pickup.LocalCenter = MeshCenter(item);
            // The root rigidbody is preferred; otherwise one on the item itself.
            pickup.Body = item.RootRigidbody != null ? item.RootRigidbody : item.GetComponent<Rigidbody>();
            if (pickup.Body != null)
            {
                pickup.WasKinematic = pickup.Body.isKinematic;
                pickup.HadGravity = pickup.Body.useGravity;
                // The original physics flags are saved so they can be restored when the weapon is
                // claimed.
                pickup.Body.isKinematic = true;
                pickup.Body.useGravity = false;
            }
            _weapons.Add(pickup);
            Float(pickup);
            Log.LogInfo("Placed " + doomName + " as " + obj.ItemID + " (\"" + obj.DisplayName + "\")"
                + (cost > 1 ? ", " + cost + " " + wd.Ammo + " per round" : "") + ".");
        }

        /// <summary>
        /// Best match for a Doom weapon in H3VR's item database: exact preferred IDs first, then
        /// any item of the category (melee or firearm) whose name contains the search term -
        /// preferring the right action and non-modded content, but taking what exists rather than nothing.
        /// </summary>
        FVRObject ResolveItem(string[] ids, string searchName, FVRObject.OTagFirearmAction preferAction, bool melee = false)
        {
            // Preferred IDs win outright, in the given order.
            foreach (var id in ids)
                if (FistVR.IM.OD.TryGetValue(id.Trim(), out var known) && known != null)
                    return known;

            FVRObject best = null;
            int bestScore = -1;
            // Otherwise every item of the right category whose ID or display name contains the
            // search term is scored.
            foreach (var kv in FistVR.IM.OD)
            {
                var o = kv.Value;
                if (o == null) continue;
                if (o.Category != (melee ? FVRObject.ObjectCategory.MeleeWeapon : FVRObject.ObjectCategory.Firearm)) continue;
                string name = (o.ItemID + " " + o.DisplayName).ToLowerInvariant();
                if (!name.Contains(searchName.ToLowerInvariant())) continue;
                // Matching action adds 8, base content 4, a name without short 1: a pump-action
                // mod item scores 9, a base item with another action 5.
                int score = (o.TagFirearmAction == preferAction ? 8 : 0)
                            + (!name.Contains("short") ? 1 : 0)
                            + (o.IsModContent ? 0 : 4);
                if (score > bestScore) { best = o; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// Iterates backwards so entries can be removed in place.
        /// </summary>
        void UpdateWeapons()
        {
            for (int i = _weapons.Count - 1; i >= 0; i--)
            {
                var w = _weapons[i];
                if (w.Gun == null) { _weapons.RemoveAt(i); continue; }
                // Unheld and unbelted weapons keep hovering; holding or belting claims them.
                if (!w.Gun.IsHeld && w.Gun.QuickbeltSlot == null)
                {
                    Float(w);
                    continue;
                }
                // give the body back its own physics
                if (w.Body != null)
                {
                    w.Body.isKinematic = w.WasKinematic;
                    w.Body.useGravity = w.HadGravity;
                }
                // claimed: the weapon stays with H3VR, the ammo goes to the pool
                int added = w.Amount > 0 ? Pool.Add(w.Ammo, w.Amount * ThingFlags.AmmoMultiplier) : 0;
                // Placed weapons are remembered for this map; drops carry -1 and are not.
                if (w.ThingIndex >= 0) _taken.Add(w.ThingIndex);
                if (_weaponSound != null)
                    AudioSource.PlayClipAtPoint(_weaponSound, w.Gun.transform.position, 0.8f);
                Log.LogInfo("You got the " + w.Name + "!"
                    + (w.Amount > 0 ? " +" + added + " " + w.Ammo : ""));
                if (w.Gun is FVRFireArm gun) _lastFirearm = gun;
                _owned.Add(w.Gun);
                // Weapons without an arms slot still grant ammo and ownership.
                int arm = ArmIndex(w.DoomType);
                if (arm >= 0) _arms[arm] = true;
                Grin();
                _weapons.RemoveAt(i);
            }
        }

        /// <summary>
        /// Held weapons survive, so a weapon in hand at the moment of unload is kept.
        /// </summary>
        void DestroyUnclaimedWeapons()
        {
            foreach (var w in _weapons)
                if (w.Gun != null && !w.Gun.IsHeld) UnityEngine.Object.Destroy(w.Gun.gameObject);
            _weapons.Clear();
        }

        /// <summary>
        /// Builds a quad around the patch's offsets so the sprite's origin sits at its Doom anchor.
        /// </summary>
        static Mesh SpriteQuad(IndexedImage img, float s, bool flip = false, bool clampToFloor = true)
        {
            // Left edge at minus LeftOffset: a 20-wide patch with LeftOffset 10 spans -10s to 10s.
            float left = -img.LeftOffset * s, right = (img.Width - img.LeftOffset) * s;
            // Mirroring swaps and negates the edges; the UVs below are mirrored to match.
            if (flip) { float t = left; left = -right; right = -t; }   // mirrored frame
            // TopOffset 5 with height 16 gives top 5s, bottom -11s; clamping shifts it to 16s and
            // 0.
            float top = img.TopOffset * s, bottom = (img.TopOffset - img.Height) * s;
            // TopOffset smaller than the patch height puts the bottom rows below the origin;
            // clamped, the sprite stands on the floor instead of sinking into it.
            if (clampToFloor && bottom < 0f) { top -= bottom; bottom = 0f; }
            var m = new Mesh();
            m.name = "DoomSprite";
            m.vertices = new[]
            {
                new Vector3(left, bottom, 0f), new Vector3(left, top, 0f),
                new Vector3(right, top, 0f), new Vector3(right, bottom, 0f),
            };
            m.uv = new[]
            {
                new Vector2(flip ? 1f : 0f, 0f), new Vector2(flip ? 1f : 0f, 1f),
                new Vector2(flip ? 0f : 1f, 1f), new Vector2(flip ? 0f : 1f, 0f),
            };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Word-wraps HUD text to the given line width.</summary>
        static string Wrap(string s, int width)
        {
            // Text within the width is returned unchanged; words longer than the width are kept
            // whole on their own line.
            if (s.Length <= width) return s;
            var words = s.Split(' ');
            var sb = new StringBuilder();
            int col = 0;
            foreach (var w in words)
            {
                // A word that would pass the width starts a new line; otherwise a space joins it.
                if (col > 0 && col + 1 + w.Length > width) { sb.Append('\n'); col = 0; }
                else if (col > 0) { sb.Append(' '); col++; }
                sb.Append(w);
                col += w.Length;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Current HUD message and its expiry; Update clears it when the time passes.
        /// </summary>
        string _message;
        float _messageUntil;

        /// <summary>
        /// Replaces any earlier message and restarts the timer.
        /// </summary>
        public void Message(string text, float seconds = 3f)
        {
            _message = text;
            _messageUntil = Time.time + seconds;
            Log.LogInfo("Message: " + text);
            UpdateHudText();
        }

        /// <summary>Player health in Doom's own terms: a percentage of the marine's maximum.</summary>
        public float HealthPercent()
        {
            // Without a body, or with a maximum of zero, health reads as 100.
            var body = GM.CurrentPlayerBody;
            if (body == null) return 100f;
            float max = body.GetMaxHealthPlayerRaw();
            // A body at 75 of a maximum of 150 reads as 50 percent.
            return max > 0f ? body.Health / max * 100f : 100f;
        }

        /// <summary>
        /// Applies a health or armor item if there is something to gain; pickups like this are
        /// left untouched at full health and picked up once they are useful, as in Doom.
        /// </summary>
        bool ApplyItem(ItemPickupDef item)
        {
            // No body or a zero maximum means the item is not taken.
            var body = GM.CurrentPlayerBody;
            if (body == null) return false;
            float max = body.GetMaxHealthPlayerRaw();
            if (max <= 0f) return false;
            // The item works in Doom percent and may change it through the reference.
            float percent = body.Health / max * 100f;
            // A false result leaves the sprite in place to be collected once it is useful.
            if (!item.Apply(Status, ref percent))
                return false;
            // back to H3VR's health scale
            body.Health = percent / 100f * max;
            UpdateHudText();
            return true;
        }

        /// <summary>
        /// Turns every pickup towards the head and collects those the player stands at.
        /// </summary>
        void UpdatePickups(Transform head)
        {
            // Iterates backwards so collected or destroyed entries can be removed in place.
            for (int i = _pickups.Count - 1; i >= 0; i--)
            {
                var p = _pickups[i];
                if (p.Go == null) { _pickups.RemoveAt(i); continue; }

                var pos = p.Go.transform.position;

                // face the player (yaw only)
                var toPlayer = pos - head.position;
                toPlayer.y = 0;
                if (toPlayer.sqrMagnitude > 1e-4f)
                    p.Go.transform.rotation = Quaternion.LookRotation(toPlayer);

                var fromPickup = new Vector2(head.position.x - pos.x, head.position.z - pos.z);
                float vertical = head.position.y - pos.y;

                // The head must be within the horizontal radius and between 0.5 m below and 2.5 m
                // above the sprite.
                bool near = fromPickup.magnitude < PickupRadius && vertical > -0.5f && vertical < 2.5f;
                if (!near) continue;

                // Keys go to Status, items to health and armor, everything else to the ammo pool;
                // a refusal keeps the pickup.
                bool taken;
                if (p.Key != null) taken = p.Key.Apply(Status);
                else if (p.Item != null) taken = ApplyItem(p.Item);
                else taken = p.Def.Apply(Pool);

                if (taken)
                    Message("Picked up " + (p.Key != null ? "a " + p.Key.Name : p.Item != null ? p.Item.Name : p.Def.Name) + ".");
                if (taken)
                {
                    if (p.Key != null) DoomSfx.Play("DSITEMUP", head.position, 0.9f);
                    else if (p.Item != null) DoomSfx.Play(p.Item.Sound, head.position, 0.9f);
                    else if (_pickupSound != null)
                        AudioSource.PlayClipAtPoint(_pickupSound, head.position, 0.8f);
                    Log.LogInfo("Picked up " + (p.Key != null ? p.Key.Name
                        : p.Item != null ? p.Item.Name + " -> health " + HealthPercent().ToString("0") + "%, armor " + Status.Armor.ToString("0")
                        : p.Def.Name + " -> " + Pool[DoomAmmo.Bullets] + " bullets"));
                    // Recording the index keeps the thing from respawning when this map is loaded
                    // again.
                    if (p.ThingIndex >= 0) _taken.Add(p.ThingIndex);
                    UnityEngine.Object.Destroy(p.Go);
                    _pickups.RemoveAt(i);
                }
            }
        }
    }
}
