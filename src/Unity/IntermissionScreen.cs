/*
 * Hides the level's visible renderers, puts a black sphere around the player's head, and places a
 * textured quad in front of the player showing the view's 320x200 frame. Update advances the view
 * at a fixed tic rate and passes trigger presses to it. It plays the sounds each step returns at
 * the head position and redraws only after at least one tic ran. When the view reports done, Close
 * removes the objects, turns back on exactly the renderers it hid, then runs the completion
 * callback.
 */
using System;
using System.Collections.Generic;
using DoomLoader.Doom;
using UnityEngine;

namespace DoomLoader.Unity
{
    // Level stats between levels, drawn on a 320x200 screen in front of the player
    // inside a black curtain while the level's renderers are hidden.
    public sealed class IntermissionScreen : MonoBehaviour
    {
        /// <summary>
        /// Non-null exactly while a screen is up; Showing and Update both depend on it.
        /// </summary>
        private IntermissionView _view;
        private Action _onDone;
        private GameObject _root;
        private Texture2D _tex;
        /// <summary>
        /// Seconds not yet spent on tics; keeps fractional time and time beyond the per-frame cap
        /// for later frames.
        /// </summary>
        private float _acc;
        private float _shownAt;
        /// <summary>
        /// Only renderers this class switched off, so Close never enables ones that were already
        /// disabled.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();

        public bool Showing { get { return _view != null; } }

        public void Show(IntermissionView view, Transform hideLevel, Action onDone)
        {
            // Removes any earlier screen without running its callback, so two screens never
            // overlap.
            Close(false);
            _view = view; _onDone = onDone; _acc = 0f;
            _shownAt = Time.time;

            _hidden.Clear();
            if (hideLevel != null)
                foreach (var r in hideLevel.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; _hidden.Add(r); }

            var body = FistVR.GM.CurrentPlayerBody;
            var head = body != null ? body.Head : null;
            Vector3 origin = head != null ? head.position : Vector3.zero;
            // Flattened onto the horizontal plane so the screen stands upright; looking straight
            // up or down leaves a near-zero vector, which is replaced by world forward.
            Vector3 fwd = head != null ? Vector3.ProjectOnPlane(head.forward, Vector3.up) : Vector3.forward;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();

            _root = new GameObject("DoomIntermission");
            _root.transform.position = origin;
            _root.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);

            // Curtain first, screen on top of it.
            var curtain = new GameObject("Curtain");
            curtain.transform.SetParent(_root.transform, false);
            // The sphere primitive has radius 0.5, so scaling by 12 gives a 6 m radius that
            // encloses the screen 2.5 m ahead.
            curtain.AddComponent<MeshFilter>().sharedMesh = InsideOutSphere(6f);
            var mr = curtain.AddComponent<MeshRenderer>();
            var unlit = Shader.Find("Unlit/Color");
            if (unlit != null) mr.sharedMaterial = new Material(unlit) { color = Color.black };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            _tex = new Texture2D(IntermissionView.W, IntermissionView.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };

            var quad = new GameObject("Screen");
            quad.transform.SetParent(_root.transform, false);
            quad.transform.localPosition = new Vector3(0f, 0f, 2.5f);
            // A 3.2 by 2.4 face is 4:3, so the 320x200 image is stretched vertically.
            quad.transform.localScale = new Vector3(3.2f, 2.4f, 1f);
            var qm = new Mesh { name = "DoomIntermissionQuad" }; qm.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f), new Vector3( 0.5f, -0.5f, 0f) };
            qm.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            qm.triangles = new[] { 0, 1, 2, 0, 2, 3 }; qm.RecalculateBounds();
            quad.AddComponent<MeshFilter>().sharedMesh = qm;
            var qr = quad.AddComponent<MeshRenderer>();
            qr.sharedMaterial = new Material(Shader.Find("Unlit/Texture")) { mainTexture = _tex };
            qr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            Present();
        }

        // Steps the view at 35 tics per second, at most 8 tics per frame.
        void Update()
        {
            if (_view == null) return;

            // Presses in the first half second are ignored; Accelerate returns sounds just as Tick
            // does.
            if (Time.time - _shownAt > 0.5f && TriggerPressed()) Play(_view.Accelerate());
            _acc += Time.deltaTime;
            int n = 0;
            // One tic is 1/35 s, about 0.0286 s. At 90 frames per second a tic runs about every
            // third frame; after a 0.5 s stall about 17 tics are owed, 8 run now and the rest
            // follow in later frames.
            while (_acc >= 1f / 35f && n < 8) { _acc -= 1f / 35f; n++; Play(_view.Tick()); }
            if (n > 0) Present();
            if (_view.Done) Close(true);
        }

        static bool TriggerPressed()
        {
            var mm = FistVR.GM.CurrentMovementManager;
            if (mm == null || mm.Hands == null) return false;
            foreach (var h in mm.Hands)
                if (h != null && h.Input.TriggerDown) return true;
            return false;
        }

        static void Play(List<string> sounds)
        {
            var body = FistVR.GM.CurrentPlayerBody;
            if (body == null || body.Head == null) return;
            foreach (var p in sounds) DoomSfx.Play(p, body.Head.position, 1f);
        }

        void Present()
        {
            // Source rows run top-down and texture rows bottom-up, so row y goes to row 199-y; row
            // 0 fills the 320 entries from index 63680.
            var rgba = _view.Render();
            var px = new Color32[IntermissionView.W * IntermissionView.H];
            for (int y = 0; y < IntermissionView.H; y++)
            {
                int s = y * IntermissionView.W * 4, d = (IntermissionView.H - 1 - y) * IntermissionView.W;
                for (int x = 0; x < IntermissionView.W; x++, s += 4)
                    px[d + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], 255);
            }
            _tex.SetPixels32(px);
            _tex.Apply(false, false);
        }

        public void Close(bool done)
        {
            foreach (var r in _hidden) if (r != null) r.enabled = true;
            _hidden.Clear();
            if (_root != null)
            {
                // The curtain's and the screen's meshes and materials were made in Show.
                foreach (var r in _root.transform.GetComponentsInChildren<MeshRenderer>())
                {
                    Destroy(r.GetComponent<MeshFilter>().sharedMesh);
                    if (r.sharedMaterial != null) Destroy(r.sharedMaterial);
                }
                Destroy(_root);
            }
            if (_tex != null) Destroy(_tex);
            _root = null; _tex = null;
            // State is cleared before the callback, so the callback can call Show again without
            // its new screen being wiped.
            var cb = _onDone; _view = null; _onDone = null;
            if (done && cb != null) cb();
        }

        static Mesh InsideOutSphere(float radius)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Instantiate copies the mesh, so the edits below leave the shared primitive mesh
            // untouched.
            var m = UnityEngine.Object.Instantiate(go.GetComponent<MeshFilter>().sharedMesh);
            UnityEngine.Object.Destroy(go);
            var v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] *= radius * 2f;
            m.vertices = v;
            var t = m.triangles;
            // Swapping two indices reverses each triangle's winding, so the faces point inward and
            // can be seen from inside with back-face culling.
            for (int i = 0; i < t.Length; i += 3) { int a = t[i]; t[i] = t[i + 1]; t[i + 1] = a; }
            m.triangles = t; m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
