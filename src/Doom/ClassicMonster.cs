/*
 * Builds a static table of monster definitions keyed by map type number, plus the arithmetic rules
 * applied to them. The static constructor fills ClassicDef.ByType once. It parses each animation
 * string through FrameStep.Parse and derives some entries by shallow-cloning another entry and
 * changing a few fields. Each definition derives a raise sequence from its death frames, a
 * movement rate, and a distance threshold tuned by type number. ClassicRules holds stateless
 * helpers for damage, bullet spread and hits, sprite rotation and species grouping; the ones
 * taking a Random draw from it in a fixed order.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    /// <summary>
    /// One monster's stats, animation sequences, attack setup and sound lump names. Each instance
    /// in ByType is the single object returned for its type number, so every lookup sees the same
    /// fields.
    /// </summary>
    public sealed class ClassicDef
    {
        /// <summary>
        /// Key under which Add stores this definition; a later Add with the same number replaces
        /// the earlier entry.
        /// </summary>
        public int DoomType;
        public string Sprite;

        public int Health, Speed, ChaseTics, Radius, Height;
        public int PainChance;
        public bool Float, Shadow, NoCorpse;
        /// <summary>
        /// Each sequence comes from FrameStep.Parse; a sequence an entry does not set stays null,
        /// and Raise reads Death and Look.
        /// </summary>
        public FrameStep[] Look, Chase, Melee, Missile, Pain, Death, XDeath;
        public AttackKind Attack;
        public int Bullets;
        public ProjectileDef Projectile;
        public int MeleeMul, MeleeDice;
        /// <summary>
        /// Default of 3 that no entry in the table overrides.
        /// </summary>
        public int ChargeMul = 3;

        /// <summary>
        /// Stays -1 unless an entry sets it; the two entries that set it use 1 together with a
        /// RefireStop.
        /// </summary>
        public int RefireFrom = -1;
        public bool LongRange;
        /// <summary>
        /// Only type 67 sets this: four slots, the first null and each of the others a pair of
        /// float offsets.
        /// </summary>
        public float[][] Volleys;

        /// <summary>
        /// Set only for type 66.
        /// </summary>
        public bool MissileOnly;
        public int RefireStop;

        /// <summary>
        /// Empty arrays rather than null, so entries without sight or death sounds can still be
        /// iterated.
        /// </summary>
        public string[] SightSounds = new string[0];
        public string ActiveSound;
        /// <summary>
        /// Kept by every entry that does not override it: types 3004, 9, 65, 3001, 66 and 84.
        /// </summary>
        public string PainSound = "DSPOPAIN";
        public string AttackSound;
        public string MeleeSound;
        public string[] DeathSounds = new string[0];

        /// <summary>
        /// Set inline for types 71 and 64, and by the loop at the end of the static constructor for
        /// 16, 7 and 3006.
        /// </summary>
        public bool NoRaise;

        public static readonly Dictionary<int, ClassicDef> ByType
            = new Dictionary<int, ClassicDef>();

        static ClassicDef()
        {
            // The three hitscan entries below share these same array instances.
            string[] posit = { "DSPOSIT1", "DSPOSIT2", "DSPOSIT3" };
            string[] podth = { "DSPODTH1", "DSPODTH2", "DSPODTH3" };
            Add(new ClassicDef
            {
                DoomType = 3004, Sprite = "POSS",
                Health = 20, Speed = 8, ChaseTics = 4, Radius = 20, Height = 56,
                PainChance = 200,
                Look   = S("A10,B10"),
                Chase  = S("A4,A4,B4,B4,C4,C4,D4,D4"),
                Missile= S("E12,F12!,F0,E12"),
                Pain   = S("G3,G3"),
                Death  = S("H5,I5,J5,K5"),
                XDeath = S("L5,M5,N5,O5,P5"),
                Attack = AttackKind.Hitscan, Bullets = 1,
                SightSounds = posit, ActiveSound = "DSPOSACT",
                AttackSound = "DSPISTOL",
                DeathSounds = podth,
            });
            Add(new ClassicDef
            {
                DoomType = 9, Sprite = "SPOS",
                Health = 30, Speed = 8, ChaseTics = 3, Radius = 20, Height = 56,
                PainChance = 170,
                Look   = S("A10,B10"),
                Chase  = S("A4,A4,B4,B4,C4,C4,D4,D4"),
                Missile= S("E12,F12!,F0,E12"),
                Pain   = S("G3,G3"),
                Death  = S("H5,I5,J5,K5"),
                XDeath = S("L5,M5,N5,O5,P5"),
                Attack = AttackKind.Hitscan, Bullets = 3,
                SightSounds = posit, ActiveSound = "DSPOSACT",
                AttackSound = "DSSHOTGN",
                DeathSounds = podth,
            });
            Add(new ClassicDef
            {
                DoomType = 65, Sprite = "CPOS",
                Health = 70, Speed = 8, ChaseTics = 3, Radius = 20, Height = 56,
                PainChance = 170,
                Look   = S("A10,B10"),
                Chase  = S("A4,A4,B4,B4,C4,C4,D4,D4"),
                Missile= S("E12,F12!,F0,E12"),
                Pain   = S("G3,G3"),
                Death  = S("H5,I5,J5,K5"),
                XDeath = S("L5,M5,N5,O5,P5"),
                Attack = AttackKind.Hitscan, Bullets = 1,
                SightSounds = posit, ActiveSound = "DSPOSACT",
                AttackSound = "DSSHOTGN",
                DeathSounds = podth,
            });

            Add(new ClassicDef
            {
                DoomType = 3001, Sprite = "TROO",
                Health = 60, Speed = 8, ChaseTics = 3, Radius = 20, Height = 56,
                PainChance = 200,
                Look   = S("A10,B10"),
                Chase  = S("A4,A4,B4,B4,C4,C4,D4,D4"),
                Melee  = S("E8,F8,G6!"),
                Missile= S("E8,F8,G8!"),
                Pain   = S("H2,H2"),
                Death  = S("I8,J8,K6,L6,M-1"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.ImpBall,
                MeleeMul = 3, MeleeDice = 8,
                SightSounds = new[] { "DSBGSIT1", "DSBGSIT2" },
                ActiveSound = "DSBGACT",
                MeleeSound = "DSCLAW",
                DeathSounds = new[] { "DSBGDTH1", "DSBGDTH2" },
            });
            // Kept in a local so type 58 can be cloned from it after it is added.
            var sarg = new ClassicDef
            {
                DoomType = 3002, Sprite = "SARG",
                Health = 150, Speed = 10, ChaseTics = 2, Radius = 30, Height = 56,
                PainChance = 180,
                Look   = S("A10,B10"),
                Chase  = S("AA4*,BB4*,CC4*,DD4*"),
                Melee  = S("E8*,F8*,G8*!"),
                Pain   = S("H2,H2"),
                Death  = S("I8,J8,K4,L4,M4,N-1"),
                MeleeMul = 4, MeleeDice = 10,
                SightSounds = new[] { "DSSGTSIT" },
                ActiveSound = "DSDMACT",
                PainSound = "DSDMPAIN",
                MeleeSound = "DSSGTATK",
                DeathSounds = new[] { "DSSGTDTH" },
            };
            Add(sarg);
            // MemberwiseClone is shallow, so spec shares every frame and sound array with sarg;
            // only DoomType and Shadow differ.
            var spec = sarg.Clone();
            spec.DoomType = 58;
            spec.Shadow = true;
            Add(spec);

            Add(new ClassicDef
            {
                DoomType = 3006, Sprite = "SKUL",
                Health = 100, Speed = 8, ChaseTics = 6, Radius = 16, Height = 56,
                PainChance = 256, Float = true, NoCorpse = true,
                Look   = S("A10*,B10*"),
                Chase  = S("A6*,B6*"),
                Missile= S("C10*,D4*!"),
                Pain   = S("E3*,E3*"),
                Death  = S("F6*,G6*,H6*,I6*,J6*,K6*"),
                Attack = AttackKind.Charge,
                ActiveSound = "DSDMACT",
                AttackSound = "DSSKLATK",
                PainSound = "DSDMPAIN",
                DeathSounds = new[] { "DSFIRXPL" },
            });
            Add(new ClassicDef
            {
                DoomType = 3005, Sprite = "HEAD",
                Health = 400, Speed = 8, ChaseTics = 3, Radius = 31, Height = 56,
                PainChance = 128, Float = true,
                Look   = S("A10"),
                Chase  = S("A3"),
                Melee  = S("B5!"),
                Missile= S("B5!"),
                Pain   = S("C6"),
                Death  = S("D8,E8,F8,G8,H8,I8"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.CacoBall,
                MeleeMul = 10, MeleeDice = 6,
                SightSounds = new[] { "DSCACSIT" },
                ActiveSound = "DSDMACT",
                PainSound = "DSDMPAIN",
                DeathSounds = new[] { "DSCACDTH" },
            });
            var baron = new ClassicDef
            {
                DoomType = 3003, Sprite = "BOSS",
                Health = 1000, Speed = 8, ChaseTics = 3, Radius = 24, Height = 64,
                PainChance = 50,
                Look   = S("A10,B10"),
                Chase  = S("AA3*,BB3*,CC3*,DD3*"),
                Melee  = S("EF8*,F8*,G8*!"),
                Missile= S("EF8*,G8*!"),
                Pain   = S("H2,H2"),
                Death  = S("I8,J8,K8,L8,M8,N8,O-1"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.BaronBall,
                MeleeMul = 10, MeleeDice = 8,
                SightSounds = new[] { "DSBRSSIT" },
                ActiveSound = "DSDMACT",
                PainSound = "DSDMPAIN",
                MeleeSound = "DSCLAW",
                DeathSounds = new[] { "DSBRSDTH" },
            };
            Add(baron);
            // The clone shares baron's frame arrays. Health and sprite are replaced, and
            // SightSounds and DeathSounds are assigned new arrays, so baron keeps its own.
            var knight = baron.Clone();
            knight.DoomType = 69;
            knight.Sprite = "BOS2";
            knight.Health = 500;             knight.SightSounds = new[] { "DSKNTSIT" };
            knight.DeathSounds = new[] { "DSKNTDTH" };
            Add(knight);

            Add(new ClassicDef
            {
                DoomType = 16, Sprite = "CYBR",
                Health = 4000, Speed = 16, ChaseTics = 3, Radius = 40, Height = 110,
                PainChance = 20,
                LongRange = true,
                Look   = S("A10,B10"),
                Chase  = S("AA3,BB3,CC3,DD3"),
                Missile= S("E6,E6,E6,F12!,E12*"),
                Pain   = S("G10"),
                Death  = S("H10,I10,J10,K10,L10,M10,N10,O30,P-1"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.Rocket,
                SightSounds = new[] { "DSCYBSIT" },
                ActiveSound = "DSDMACT",
                PainSound = "DSDMPAIN",
                DeathSounds = new[] { "DSCYBDTH" },
            });
            Add(new ClassicDef
            {
                DoomType = 84, Sprite = "SSWV",
                Health = 50, Speed = 8, ChaseTics = 3, Radius = 20, Height = 56,
                PainChance = 170,
                Look   = S("A10,B10"),
                Chase  = S("A4,A4,B4,B4,C4,C4,D4,D4"),
                Missile= S("EF12,GH8,GH8,GH8,G0*!"),
                Pain   = S("H3,H3"),
                Death  = S("I8,J8,K8,L30,M10,N10"),
                XDeath = S("O5,P5,Q5,R5,S5,T5,U5,V-1"),
                RefireFrom = 1, RefireStop = 40,
                Attack = AttackKind.Hitscan, Bullets = 1,
                SightSounds = new[] { "DSSSSIT" },
                ActiveSound = "DSPOSACT",
                AttackSound = "DSSHOTGN",
                DeathSounds = new[] { "DSSSDTH" },
            });

            Add(new ClassicDef
            {
                DoomType = 66, Sprite = "SKEL",
                Health = 300, Speed = 10, ChaseTics = 2, Radius = 20, Height = 56,
                PainChance = 100,
                Look   = S("A10,B10"),
                Chase  = S("A2*,A2*,B2*,B2*,C2*,C2*,D2*,D2*,E2*,E2*,F2*,F2*"),
                Melee  = S("G0,G0,G6,H6,H6,H0,H6,I6!,I6,I12,J12,K12,K12*"),
                Missile= S("RS10*,S10*,S8,R8,S8,RS10*,T0,U10!,U10,T10"),
                Pain   = S("L5,L5"),
                Death  = S("L7,M7,N7,O7,P7,Q7"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.Tracer,
                MissileOnly = true,
                MeleeMul = 6, MeleeDice = 10,
                SightSounds = new[] { "DSSKESIT" },
                ActiveSound = "DSSKEACT",
                MeleeSound = "DSSKEPCH",
                DeathSounds = new[] { "DSSKEDTH" },
            });
            Add(new ClassicDef
            {
                DoomType = 67, Sprite = "FATT",
                Health = 600, Speed = 8, ChaseTics = 4, Radius = 48, Height = 64,
                PainChance = 80,
                Look   = S("A15,B15"),
                Chase  = S("AABB4*,CCDD4*,EEFF4*,GGHH4*,IIJJ4*,KKLL4*"),
                Missile= S("M20!,N10!,O10,P5!,Q5,R5!"),
                Pain   = S("J3,J3"),
                Death  = S("S10,T10,U10,V10,W10,X10,Y-1"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.FatShot,
                Volleys = new float[][]
                {
                    null,
                    new[] { 0f,      11.25f },
                    new[] { 0f,     -22.5f },
                    new[] { -5.625f,  5.625f },
                },
                SightSounds = new[] { "DSMANSIT" },
                ActiveSound = "DSPOSACT",
                PainSound = "DSMNPAIN",
                AttackSound = "DSMANATK",
                DeathSounds = new[] { "DSMANDTH" },
            });
            Add(new ClassicDef
            {
                DoomType = 68, Sprite = "BSPI",
                Health = 500, Speed = 12, ChaseTics = 3, Radius = 64, Height = 64,
                PainChance = 128,
                Look   = S("A10,B10"),
                Chase  = S("A5,A5,A5,B5,B5,B5,C5,C5,C5"),
                Missile= S("D20,E4!,F4"),
                Pain   = S("I3,I3"),
                Death  = S("J20,K20,L20,L0,L0,L0,L0"),
                Attack = AttackKind.Projectile,
                Projectile = ProjectileDef.Plasma,
                RefireFrom = 1, RefireStop = 10,
                SightSounds = new[] { "DSBSPSIT" },
                ActiveSound = "DSBSPACT",
                PainSound = "DSDMPAIN",
                DeathSounds = new[] { "DSBSPDTH" },
            });
            Add(new ClassicDef
            {
                DoomType = 71, Sprite = "PAIN",
                Health = 400, Speed = 8, ChaseTics = 3, Radius = 31, Height = 56,
                PainChance = 128, Float = true, NoCorpse = true, NoRaise = true,
                Look   = S("A10"),
                Chase  = S("A5,A5,B5,B5,C5,C5"),
                Missile= S("D5,E5,F5,F5!,E5,D5"),
                Pain   = S("G6,G6"),
                Death  = S("H8,I8,J8,K8,L8!,M8"),
                Attack = AttackKind.SpawnSoul,
                SightSounds = new[] { "DSPESIT" },
                ActiveSound = "DSDMACT",
                PainSound = "DSPEPAIN",
                DeathSounds = new[] { "DSPEDTH" },
            });
            Add(new ClassicDef
            {
                DoomType = 64, Sprite = "VILE",
                Health = 700, Speed = 15, ChaseTics = 2, Radius = 20, Height = 56,
                PainChance = 10, NoRaise = true,
                Look   = S("A10,B10"),
                Chase  = S("AA3*,BB3*,CC3*,DD3*,EE3*,FF3*"),
                Missile= S("G10!,H10,GH10,GH0,IJ10*,IJ10*,I0!,J0,IJ10*,IJ10*,I0!,J0"),
                Pain   = S("Q5,Q5"),
                Death  = S("W5,X5,Y5,Z5,[5,\\5,]5,^5,_5,`5,a5,b5,c5,d-1"),
                Attack = AttackKind.VileFire,
                SightSounds = new[] { "DSVILSIT" },
                ActiveSound = "DSVILACT",
                PainSound = "DSVIPAIN",
                DeathSounds = new[] { "DSVILDTH" },
            });
            Add(new ClassicDef
            {
                DoomType = 7, Sprite = "SPID",
                Health = 3000, Speed = 12, ChaseTics = 3, Radius = 128, Height = 100,
                PainChance = 40,
                LongRange = true,
                Look   = S("A10,B10"),
                Chase  = S("AABB3,ABB3,CCDD3,CDD3,EEFF3,EFF3"),
                Missile= S("R30,S10,T5!,T5!,U20,S10"),
                Pain   = S("I3,I3"),
                Death  = S("V20,W10,X10,X10,X10,T10,X-1,Y30"),
                Attack = AttackKind.Hitscan, Bullets = 3,
                SightSounds = new[] { "DSSPISIT" },
                ActiveSound = "DSDMACT",
                PainSound = "DSDMPAIN",
                AttackSound = "DSSHOTGN",
                DeathSounds = new[] { "DSSPIDTH" },
            });

            // Runs after every Add, because the indexer throws for a missing key. These three
            // types are also the ones halved in MissileThreshold.
            foreach (var t in new[] { 16, 7, 3006 })
                ByType[t].NoRaise = true;
        }

        /// <summary>
        /// Replays the Death steps backwards, skipping the last one, each held 5 tics; built on
        /// first read and cached. For the four-step Death of type 3004, the loop starts at index 2
        /// and takes the Frame of steps 2, 1 and 0. A one-step Death leaves the list empty, so the
        /// first Look frame is used instead.
        /// </summary>
        public FrameStep[] Raise
        {
            get
            {
                if (_raise != null) return _raise;
                var list = new List<FrameStep>();
                for (int i = Death.Length - 2; i >= 0; i--)
                    list.Add(new FrameStep { Frame = Death[i].Frame, Tics = 5 });
                if (list.Count == 0)
                    list.Add(new FrameStep { Frame = Look[0].Frame, Tics = 5 });
                return _raise = list.ToArray();
            }
        }
        /// <summary>
        /// Null until Raise is first read; the clones made in the static constructor copy it while
        /// it is still null.
        /// </summary>
        private FrameStep[] _raise;

        public float UnitsPerSecond
        {
            // Speed times 35 divided by ChaseTics, with Math.Max keeping a zero ChaseTics from
            // dividing by zero. Speed 8 with ChaseTics 4 gives 70; Speed 10 with ChaseTics 2 gives
            // 175.
            get { return Speed * 35f / System.Math.Max(1, ChaseTics); }
        }

        private static FrameStep[] S(string s) { return FrameStep.Parse(s); }

        /// <summary>
        /// Uses indexer assignment, so a repeated DoomType overwrites the earlier entry instead of
        /// throwing.
        /// </summary>
        private static void Add(ClassicDef d) { ByType[d.DoomType] = d; }

        private ClassicDef Clone() { return (ClassicDef)MemberwiseClone(); }

        /// <summary>
        /// Maps a distance to a threshold from 0 to 200, or to 256 on two early exits, adjusted by
        /// type number. Type 3004 at 500 units has no Melee: 500-64-128=308, clamped to 200. Type
        /// 3001 at 200 units has Melee, giving 136. Type 16 at 1000 units gives 808, halved to 404,
        /// clamped to 200, then capped at 160. Type 66 at 300 units gives 236, halved to 118.
        /// </summary>
        public int MissileThreshold(double dist)
        {
            double r = dist - 64;
            // Entries with no Melee sequence lose another 128 units.
            if (Melee == null) r -= 128;
            // Type 64 returns 256 once r passes 896, skipping the clamp below.
            if (DoomType == 64 && r > 14 * 64)
                return 256;
            if (DoomType == 66)
            {
                // Type 66 returns 256 below 196; otherwise only this halving applies, since it
                // does not match the next test.
                if (r < 196) return 256;
                r /= 2;
            }
            if (DoomType == 16 || DoomType == 7 || DoomType == 3006)
                r /= 2;
            // Clamping comes before the type 16 cap, so any distance up to 64 yields 0.
            if (r < 0) r = 0;
            if (r > 200) r = 200;
            if (DoomType == 16 && r > 160) r = 160;
            return (int)r;
        }
    }

    public static class ClassicRules
    {
        public const int MeleeRange = 64;
        public const int PlayerRadius = 16;
        /// <summary>
        /// 2048 units.
        /// </summary>
        public const int MissileRange = 32 * 64;
        public const int ReactionTics = 8;
        /// <summary>
        /// Equals 100 divided by 35, rounded to float precision.
        /// </summary>
        public const float ThresholdSeconds = 2.857143f;

        public enum HitKind { Bullet, Explosive, Melee, Other }

        /// <summary>
        /// Mutable settings passed to HitDamage. A hit carrying NineMilJoules of energy, unscaled
        /// by kind, deals NineMil.
        /// </summary>
        public sealed class DamageTuning
        {
            public const float NineMilJoules = 500f;
            public float NineMil = 10f;
            public float Curve = 0.5f;
            public float Explosive = 3f;
            public float Melee = 1f;
        }

        /// <summary>
        /// Scales damage by a power of the energy ratio. Energy 2000 with Curve 0.5 gives
        /// 10*sqrt(4)=20, or 60 as Explosive. Energy 1 gives about 0.45, which rounds to 0 and is
        /// raised to 1. Zero or negative energy returns 0 before any math.
        /// </summary>
        public static int HitDamage(float energy, HitKind kind, DamageTuning t)
        {
            if (energy <= 0f) return 0;
            double d = t.NineMil * Math.Pow(energy / DamageTuning.NineMilJoules, t.Curve);
            // Bullet and Other keep the unscaled value.
            if (kind == HitKind.Explosive) d *= t.Explosive;
            else if (kind == HitKind.Melee) d *= t.Melee;
            // Math.Round defaults to banker's rounding, so 2.5 becomes 2; Math.Max keeps every
            // positive-energy hit at 1 or more.
            return Math.Max(1, (int)Math.Round(d));
        }

        public static char BloodStartFrame(int damage)
        {
            // Under 9 gives A, 9 to 12 gives B, above 12 gives C; negative damage also gives A.
            if (damage < 9)  return 'A';
            if (damage <= 12) return 'B';
            return 'C';
        }

        public static bool InMelee(double dist)
        {
            // True only strictly under 60 units, 4 short of MeleeRange.
            return dist < MeleeRange - 4;
        }

        public static int BulletDamage(Random rng)
        {
            // Next(256)%5 gives 0 to 4, so the result is 3, 6, 9, 12 or 15. Because 256 leaves one
            // extra value, 3 comes up 52 times in 256 and each other value 51 times.
            return (rng.Next(256) % 5 + 1) * 3;
        }

        public static double SpreadDegrees(Random rng, bool invisible)
        {
            // Degrees per unit of a 32-bit angle.
            const double degPerAngleUnit = 360.0 / 4294967296.0;
            // The difference of two draws spans -255 to 255, peaking at 0. At 2^20 units per step
            // each step is 360/4096, about 0.088 degrees, so the spread stays within about ±22.4
            // degrees.
            double deg = (rng.Next(256) - rng.Next(256)) * degPerAngleUnit * 1048576.0;
            // Adds a second, twice-as-wide difference, up to about ±44.8 degrees more, so the
            // total reaches about ±67.2.
            if (invisible) deg += (rng.Next(256) - rng.Next(256)) * degPerAngleUnit * 2097152.0;
            return deg;
        }

        public static bool BulletHits(double dist, double targetRadius,
                                      bool invisible, Random rng)
        {
            double spread = SpreadDegrees(rng, invisible);
            // Half-angle the target covers from the shooter. Radius 20 at distance 200 gives
            // atan(0.1), about 5.7 degrees. Math.Max stops a distance under 1 from widening it
            // further.
            double allow = Math.Atan2(targetRadius, Math.Max(1.0, dist)) * 180.0 / Math.PI;
            return Math.Abs(spread) <= allow;
        }

        /// <summary>
        /// Returns 1 to 8 in 45-degree sectors centred on exact multiples of 45. With
        /// viewer-to-thing 0 and facing 180, a = 22.5, giving 1. With facing 0, a = 202.5, giving
        /// 5.
        /// </summary>
        public static int Rotation(double viewerToThingDeg, double facingDeg)
        {
            double a = viewerToThingDeg - facingDeg + 180 + 22.5;
            a %= 360;
            // C# % keeps the sign of the dividend, so negative values need shifting into 0..360.
            if (a < 0) a += 360;
            return (int)(a / 45) + 1;
        }

        public static bool SameSpecies(int typeA, int typeB)
        {
            // Besides equal types, only 3003 and 69 count as the same, in either order.
            if (typeA == typeB) return true;
            return (typeA == 3003 && typeB == 69)
                || (typeA == 69 && typeB == 3003);
        }
    }
}
