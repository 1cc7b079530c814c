/*
 * Builds one mesh from a string. Set parses each line into characters and inline {name} icons,
 * measures the widest line, shrinks the scale if MaxWidth would be exceeded, then emits quads
 * centred on the object's origin. Glyph quads go into submesh 0 with the font material and icon
 * quads into submesh 1 with the icon material, so the renderer's material array must line up with
 * the submesh count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DoomLoader.Unity
{
    // Draws a string with a BitmapFontData: one quad per glyph, world-space or billboarded.
    // Set() rebuilds the mesh for the given string.
    public sealed class BitmapText : MonoBehaviour
    {
        public BitmapFontData Font;
        public float LineHeight = 0.012f;   // world meters per text line
        public float MaxWidth;              // if > 0, scale down to fit (world meters)
        public Color Color = Color.white;
        public HudIcons Icons;          // optional {name} icons drawn inline in this string
        public Vector2 Offset;          // shifts the whole block, for centering odd shapes

        private Mesh _mesh;
        private MeshRenderer _mr;
        private string _text = "";

        public void Set(string text) { _text = text ?? ""; Rebuild(); }
        void OnDestroy() { if (_mesh != null) Destroy(_mesh); }
        /// <summary>
        /// Setting the same colour does nothing, so it can be called every frame without
        /// rebuilding.
        /// </summary>
        public void SetColor(Color c) { if (c == Color) return; Color = c; Rebuild(); }

        // A line is a list of pieces: characters, and {name} icons.
        // Unknown names stay literal text, so a typo shows up instead of vanishing.
        struct Piece { public char Ch; public string Icon; }

        const float IconScale = 0.95f;

        List<Piece> Parse(string line)
        {
            var pieces = new List<Piece>();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '{' && Icons != null)
                {
                    // When no closing brace follows or the name is unknown, the brace falls
                    // through as a plain character.
                    int close = line.IndexOf('}', i + 1);
                    if (close > i && Icons.TryGet(line.Substring(i + 1, close - i - 1), out _))
                    {
                        pieces.Add(new Piece { Icon = line.Substring(i + 1, close - i - 1) });
                        // Jumping to the closing brace resumes parsing after it.
                        i = close; continue;
                    }
                }
                pieces.Add(new Piece { Ch = line[i] });
            }
            return pieces;
        }

        float Advance(Piece p)
        {
            // An icon advances its width at 95% of line spacing plus a gap of 15% of line spacing,
            // in font units before scaling.
            if (p.Icon != null) { Icons.TryGet(p.Icon, out var ic); return Font.LineSpacing * IconScale * ic.Aspect + Font.LineSpacing * 0.15f; }
            // Characters missing from the font, with no '?' fallback either, advance zero and draw
            // nothing.
            return Font.TryGet(p.Ch, out var g) ? g.Advance : 0f;
        }

        void Rebuild()
        {
            // Without a font nothing is built and the previous mesh stays.
            if (Font == null) return;
            if (_mesh == null)
            {
                _mesh = new Mesh { name = "BitmapText" };
                var mf = gameObject.GetComponent<MeshFilter>();
                if (mf == null) mf = gameObject.AddComponent<MeshFilter>();
                mf.sharedMesh = _mesh;
                _mr = gameObject.GetComponent<MeshRenderer>();
                if (_mr == null) _mr = gameObject.AddComponent<MeshRenderer>();
                _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _mr.receiveShadows = false;
            }
            _mr.sharedMaterials = Icons != null ? new[] { Font.Material, Icons.Material } : new[] { Font.Material };
            // s converts font units to meters: LineSpacing 32 and LineHeight 0.012 give 0.000375 m
            // per unit.
            float s = LineHeight / Font.LineSpacing;
            float tw = Font.Atlas.width, th = Font.Atlas.height;

            // measure
            string[] lines = _text.Replace("\r", "").Split('\n');
            var parsed = new List<List<Piece>>();
            foreach (var ln in lines) parsed.Add(Parse(ln));
            float widest = 0f;
            foreach (var pl in parsed)
            {
                float w = 0; foreach (var p in pl) w += Advance(p);
                widest = Math.Max(widest, w);
            }
            float lh = LineHeight;
            // Example: a widest line of 400 units at 0.000375 is 0.15 m; with MaxWidth 0.1, s
            // becomes 0.00025 and the line height shrinks with it.
            if (MaxWidth > 0f && widest * s > MaxWidth)
            {
                s = MaxWidth / widest; lh = s * Font.LineSpacing;
            }
            // Every line starts at the same x, so lines are left-aligned inside a block centred on
            // the widest line.
            float x0 = -widest * s / 2f + Offset.x;
            float cy = (lines.Length * lh) / 2f + Offset.y; // top of the block

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();      // submesh 0: the font
            var iconTris = new List<int>();  // submesh 1: the icons
            for (int li = 0; li < lines.Length; li++)
            {
                // oy is the baseline: the top of row li minus the ascent.
                float oy = cy - li * lh - Font.Ascent * s;
                float rowCenter = cy - (li + 0.5f) * lh;
                float ox = x0;
                foreach (var p in parsed[li])
                {
                    // Icons are centred on the row rather than the baseline and keep a white
                    // vertex colour, so Color does not tint them.
                    if (p.Icon != null)
                    {
                        Icons.TryGet(p.Icon, out var ic);
                        float h = lh * IconScale, wdt = h * ic.Aspect;
                        float x1 = ox, x2 = ox + wdt;
                        float y1 = rowCenter - h / 2f, y2 = rowCenter + h / 2f;
                        int i = verts.Count;
                        verts.Add(new Vector3(x1, y1, 0)); uvs.Add(new Vector2(ic.Uv.xMin, ic.Uv.yMin));
                        verts.Add(new Vector3(x1, y2, 0)); uvs.Add(new Vector2(ic.Uv.xMin, ic.Uv.yMax));
                        verts.Add(new Vector3(x2, y2, 0)); uvs.Add(new Vector2(ic.Uv.xMax, ic.Uv.yMax));
                        verts.Add(new Vector3(x2, y1, 0)); uvs.Add(new Vector2(ic.Uv.xMax, ic.Uv.yMin));
                        for (int k = 0; k < 4; k++) cols.Add(Color.white);
                        iconTris.Add(i); iconTris.Add(i + 1); iconTris.Add(i + 2);
                        iconTris.Add(i); iconTris.Add(i + 2); iconTris.Add(i + 3);
                        ox += Advance(p) * s;
                        continue;
                    }
                    if (!Font.TryGet(p.Ch, out var g)) continue;
                    // Spaces only advance the pen.
                    if (p.Ch != ' ')
                    {
                        // Glyph quads are padded: each starts Pad units left of the pen and is
                        // CellH tall, with its top Pad units above the ascent.
                        float x1 = ox - Font.Pad * s;
                        float x2 = x1 + g.W * s;
                        float y2 = oy + (Font.Ascent + Font.Pad) * s;
                        float y1 = y2 - Font.CellH * s;
                        float u1 = g.X / tw, u2 = (g.X + g.W) / tw;
                        // V is flipped because descriptor Y counts down from the atlas top, while
                        // texture V counts up.
                        float v2 = 1f - g.Y / th, v1 = 1f - (g.Y + Font.CellH) / th;
                        int i = verts.Count;
                        verts.Add(new Vector3(x1, y1, 0)); uvs.Add(new Vector2(u1, v1));
                        verts.Add(new Vector3(x1, y2, 0)); uvs.Add(new Vector2(u1, v2));
                        verts.Add(new Vector3(x2, y2, 0)); uvs.Add(new Vector2(u2, v2));
                        verts.Add(new Vector3(x2, y1, 0)); uvs.Add(new Vector2(u2, v1));
                        for (int k = 0; k < 4; k++) cols.Add(Color);
                        tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                        tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
                    }
                    ox += g.Advance * s;
                }
            }
            _mesh.Clear();
            _mesh.SetVertices(verts);
            _mesh.SetUVs(0, uvs);
            _mesh.SetColors(cols);
            // The submesh count must be set before SetTriangles writes index 1.
            _mesh.subMeshCount = Icons != null ? 2 : 1;
            _mesh.SetTriangles(tris, 0);
            if (Icons != null) _mesh.SetTriangles(iconTris, 1);
            _mesh.RecalculateBounds();
        }
    }
}
