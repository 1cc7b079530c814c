/*
 * Describes Doom projectiles as shared static definitions whose animations are parsed from compact
 * frame strings. FrameStep.Parse turns each comma-separated step into a frame letter, a tic count
 * and the bright and action marks. Each ProjectileDef stores the parsed flight and explosion
 * sequences together with speed, damage, blast, radius and sound names.
 */
namespace DoomLoader.Doom
{
    /// <summary>One step of a Doom thing's animation: a sprite frame letter (A = first frame) shown for a number of tics.</summary>
    public struct FrameStep
    {
        public char Frame;
        public int Tics;
        public bool Bright; // full-brightness frame
        public bool Action; // an action fires on entering this frame
        /// <summary>Parses "A4*,B4*,C6*,D6*,E6*"-style state strings (frame tics, * = bright, ! = action);
        /// a step with several frame letters ("AB4*") is one step per letter.</summary>
        public static FrameStep[] Parse(string s)
        {
            // Null or empty input yields an empty sequence rather than an error.
            if (string.IsNullOrEmpty(s)) return new FrameStep[0];
            string[] parts = s.Split(',');
            var arr = new System.Collections.Generic.List<FrameStep>();
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                // Each step must be non-empty, begin with a frame letter and carry a number
                // after its letters, or the indexing or int.Parse throws.
                int k = 1;
                while (k < p.Length && !char.IsDigit(p[k]) && p[k] != '-') k++;
                var st = new FrameStep();
                int j = k;
                while (j < p.Length && (char.IsDigit(p[j]) || p[j] == '-')) j++;
                st.Tics = int.Parse(p.Substring(k, j - k));
                // Characters after the number other than * and ! are ignored; example: B8*! gives
                // frame B, 8 tics, bright and action.
                for (; j < p.Length; j++)
                {
                    if (p[j] == '*') st.Bright = true;
                    else if (p[j] == '!') st.Action = true;
                }
                for (int f = 0; f < k; f++) { st.Frame = p[f]; arr.Add(st); }
            }
            return arr.ToArray();
        }
    }

    /// <summary>Doom projectile definitions: sprite, flight and explosion frames, speed in Doom units per tic,
    /// damage, blast, collision radius and sounds.</summary>
    public sealed class ProjectileDef
    {
        public string Sprite;          // 4-character sprite name, the WAD lump is Sprite + frame + rotation
        public string ExplodeSprite;   // null = Sprite
        public FrameStep[] Fly;        // flight frames
        public FrameStep[] Explode;
        public bool Homing;            // seeks its target
        public int Speed;              // Doom units per tic
        public int DamageMul;          // damage multiplier
        public int Blast;              // blast radius, 0 = direct hit only
        public int Radius = 6;         // collision radius in Doom units
        public string FireSound;       // DS sound when one is spawned
        public string HitSound;        // DS sound on impact or explosion

        /// <summary>
        /// These instances are shared by every user and their fields are public and writable, so a
        /// change to one alters that projectile everywhere.
        /// </summary>
        public static readonly ProjectileDef ImpBall = new ProjectileDef { Sprite = "BAL1", Fly = FrameStep.Parse("A4*,B4*"),
            Explode = FrameStep.Parse("C6*,D6*,E6*"), Speed = 10, DamageMul = 3, FireSound = "DSFIRSHT", HitSound = "DSFIRXPL" };
        public static readonly ProjectileDef CacoBall = new ProjectileDef { Sprite = "BAL2", Fly = FrameStep.Parse("A4*,B4*"),
            Explode = FrameStep.Parse("C6*,D6*,E6*"), Speed = 10, DamageMul = 5, FireSound = "DSFIRSHT", HitSound = "DSFIRXPL" };
        public static readonly ProjectileDef BaronBall = new ProjectileDef { Sprite = "BAL7", Fly = FrameStep.Parse("A4*,B4*"),
            Explode = FrameStep.Parse("C6*,D6*,E6*"), Speed = 15, DamageMul = 8, FireSound = "DSFIRSHT", HitSound = "DSFIRXPL" };
        /// <summary>
        /// Rocket is the only definition here with a nonzero Blast; the others deal damage on a
        /// direct hit only.
        /// </summary>
        public static readonly ProjectileDef Rocket = new ProjectileDef { Sprite = "MISL", Fly = FrameStep.Parse("A1*"),
            Explode = FrameStep.Parse("B8*,C6*,D4*"), Speed = 20, DamageMul = 20, Blast = 128, Radius = 11, FireSound = "DSRLAUNC", HitSound = "DSBAREXP" };
        /// <summary>
        /// FatShot flies with its own sprite but explodes with the same MISL frames B, C and D that
        /// Rocket uses.
        /// </summary>
        public static readonly ProjectileDef FatShot = new ProjectileDef { Sprite = "MANF", ExplodeSprite = "MISL", Fly = FrameStep.Parse("A4*,B4*"),
            Explode = FrameStep.Parse("B8*,C6*,D4*"), Speed = 20, DamageMul = 8, FireSound = "DSFIRSHT", HitSound = "DSFIRXPL" };
        /// <summary>
        /// Tracer is the only homing projectile; like Rocket and Plasma, it widens Radius beyond
        /// the default of 6.
        /// </summary>
        public static readonly ProjectileDef Tracer = new ProjectileDef { Sprite = "FATB", ExplodeSprite = "FBXP", Fly = FrameStep.Parse("A2*,B2*"),
            Explode = FrameStep.Parse("A8*,B6*,C4*"), Speed = 10, DamageMul = 10, Radius = 11, Homing = true, FireSound = "DSSKEATK", HitSound = "DSBAREXP" };
        /// <summary>
        /// Plasma is the fastest at 25 units per tic and has the longest explosion, five frames of
        /// 5 tics each.
        /// </summary>
        public static readonly ProjectileDef Plasma = new ProjectileDef { Sprite = "APLS", ExplodeSprite = "APBX", Fly = FrameStep.Parse("A5*,B5*"),
            Explode = FrameStep.Parse("A5*,B5*,C5*,D5*,E5*"), Speed = 25, DamageMul = 5, Radius = 13, FireSound = "DSPLASMA", HitSound = "DSFIRXPL" };
    }
}
