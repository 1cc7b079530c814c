/*
 * Converts each named HUD patch through the palette into a temporary point-filtered texture, packs
 * them all into one atlas, and wraps it in a single material. Build takes its names from Lumps,
 * skips any patch the textures cannot supply, returns null when none load, and destroys the
 * temporaries after packing. Callers then look up an atlas rectangle and aspect ratio by lump
 * name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DoomLoader.Unity
{
    /// <summary>
    /// Doom's status-bar face patches, pickup icons and key icons, packed onto
    /// one point-filtered atlas with a single material for drawing them in the
    /// HUD.
    /// </summary>
    public sealed class HudIcons
    {
        public struct Icon
        {
            /// <summary>
            /// Normalised 0 to 1 coordinates within the atlas, as returned by PackTextures.
            /// </summary>
            public Rect Uv;
            /// <summary>Width over height, from the patch header.</summary>
            public float Aspect;
        }

        /// <summary>
        /// Holds only names whose patch loaded.
        /// </summary>
        public readonly Dictionary<string, Icon> Icons = new Dictionary<string, Icon>();
        public Material Material;

        public static HudIcons Build(DoomLoader.Doom.DoomTextures tex,
            DoomLoader.Doom.DoomPalette pal)
        {
            var names = new List<string>();
            var srcs = new List<Texture2D>();
            var sizes = new List<Vector2>();
            foreach (var name in Lumps())
            {
                var img = tex.GetPatch(name);
                if (img == null) continue;
                var t = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                // Unity expects raw texture data starting from the bottom row, hence the bottom-up
                // conversion.
                t.LoadRawTextureData(img.ToRgbaBottomUp(pal));
                t.Apply(false, false);
                names.Add(name);
                srcs.Add(t);
                sizes.Add(new Vector2(img.Width, img.Height));
            }
            if (srcs.Count == 0) return null;
            var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { name = "DoomHudIcons" };
            // Two pixels of padding, at most 1024 pixels a side; the rectangles come back in
            // source order, so index i matches names[i].
            var rects = atlas.PackTextures(srcs.ToArray(), 2, 1024, false);
            atlas.filterMode = FilterMode.Point;
            atlas.wrapMode = TextureWrapMode.Clamp;
            // Making the atlas non-readable drops its CPU copy once it is uploaded.
            atlas.Apply(false, true);
            foreach (var src in srcs)
                UnityEngine.Object.Destroy(src);
            var shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Transparent");
            var h = new HudIcons();
            h.Material = new Material(shader)
                { name = "DoomHudIcons", mainTexture = atlas };
            for (int i = 0; i < names.Count; i++)
                h.Icons[names[i]] = new Icon
                {
                    Uv = rects[i],
                    Aspect = sizes[i].x / Mathf.Max(1f, sizes[i].y),
                };
            return h;
        }

        /// <summary>Every patch the HUD can show: the face's patches by pain
        /// level (STFST00-42 with STFOUCH0-4 and STFEVL0-4, then STFGOD0 and
        /// STFDEAD0), the pickup icons and the keys.</summary>
        public static IEnumerable<string> Lumps()
        {
            // For each pain level, three straight faces, then the ouch face and the evil grin: 25
            // names before the god and dead faces.
            for (int i = 0; i < 5; i++)
            {
                for (int k = 0; k < 3; k++)
                    yield return "STFST" + i + k;
                yield return "STFOUCH" + i;
                yield return "STFEVL" + i;
            }
            yield return "STFGOD0";
            yield return "STFDEAD0";
            // Pickup sprites used as inventory icons:
            foreach (var p in new[] { "CLIPA0", "SHELA0", "ROCKA0", "CELLA0",
                "ARM1A0", "ARM2A0", "MEDIA0", "PINVA0", "PSTRA0", "PINSA0",
                "SUITA0", "PMAPA0", "PVISA0" })
                yield return p;
            // STKEYS0 to STKEYS5, giving 46 names in all.
            for (int k = 0; k < 6; k++) yield return "STKEYS" + k;
        }

        /// <summary>
        /// False for any name that did not load.
        /// </summary>
        public bool TryGet(string name, out Icon icon)
        {
            return Icons.TryGetValue(name, out icon);
        }
    }
}
