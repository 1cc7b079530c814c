/*
 * The six powerup things, each with its config key, pickup message, the host's attachment features
 * tried in order for "auto", how long it lasts and its pickup sprite.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class PowerupDef
    {
        public int DoomType;
        public string Name;            // its config key
        public string Message;         // the pickup message
        public string[] Features;      // FVRObject.OTagAttachmentFeature names tried in order for "auto"
        public PowerupKind Kind;
        public float Seconds;          // 0 = the rest of the level
        public string Sprite;

        public static readonly List<PowerupDef> All = new List<PowerupDef>();
        public static readonly Dictionary<int, PowerupDef> ByType = new Dictionary<int, PowerupDef>();

        static PowerupDef()
        {
            Add(new PowerupDef { DoomType = 2022, Name = "Invulnerability", Message = "Invulnerability", Features = new[] { "Reflex", "IronSight" },
                Kind = PowerupKind.Invulnerability, Seconds = 30f, Sprite = "PINV" });
            Add(new PowerupDef { DoomType = 2023, Name = "Berserk", Message = "Berserk", Features = new[] { "Bayonet", "RecoilMitigation" },
                Kind = PowerupKind.Berserk, Sprite = "PSTR" });
            Add(new PowerupDef { DoomType = 2024, Name = "PartialInvisibility", Message = "Partial Invisibility", Features = new[] { "Suppression", "Laser" },
                Kind = PowerupKind.Invisibility, Seconds = 60f, Sprite = "PINS" });
            Add(new PowerupDef { DoomType = 2025, Name = "RadiationSuit", Message = "Radiation Shielding Suit", Features = new[] { "Laser", "Reflex" },
                Kind = PowerupKind.RadiationSuit, Seconds = 60f, Sprite = "SUIT" });
            Add(new PowerupDef { DoomType = 2026, Name = "ComputerAreaMap", Message = "Computer Area Map", Features = new[] { "Magnification" },
                Kind = PowerupKind.ComputerMap, Sprite = "PMAP" });
            Add(new PowerupDef { DoomType = 2045, Name = "LightAmplificationVisor", Message = "Light Amplification Visor", Features = new[] { "Illumination" },
                Kind = PowerupKind.LightAmp, Seconds = 120f, Sprite = "PVIS" });
        }

        private static void Add(PowerupDef d) { All.Add(d); ByType[d.DoomType] = d; }
    }
}
