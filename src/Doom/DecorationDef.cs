/*
 * Registers static decoration definitions by map type number through three helpers that differ
 * only in which fields they set. S makes a solid thing with the given radius and the default
 * height. N makes a non-solid thing with the default radius and height. H makes a hanging thing
 * with an explicit height and a caller-chosen Solid flag. Every frame string goes through
 * FrameStep.Parse, and a repeated type number replaces the earlier entry.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class DecorationDef
    {
        public int DoomType;
        public string Sprite;
        public FrameStep[] Frames;
        /// <summary>
        /// Radius and Height keep 16 wherever a helper leaves them unset: Height for every S entry
        /// and Radius for every H entry.
        /// </summary>
        public int Radius = 16;
        public int Height = 16;
        public bool Solid;
        public bool Hangs;

        /// <summary>
        /// Filled once by the static constructor.
        /// </summary>
        public static readonly Dictionary<int, DecorationDef> ByType
            = new Dictionary<int, DecorationDef>();

        static DecorationDef()
        {
            S(2028, "COLU", "A-1*", 16);
            S(30, "COL1", "A-1",  16); 
            S(31, "COL2", "A-1",  16); 
            S(32, "COL3", "A-1",  16);
            S(33, "COL4", "A-1",  16); 
            S(37, "COL6", "A-1",  16);
            S(36, "COL5", "A14,B14", 16); 
            S(41, "CEYE", "A6*,B6*,C6*,B6*", 16); 
            S(42, "FSKU", "A6*,B6*,C6*", 16); 
            S(48, "ELEC", "A-1",  16); 
            S(85, "TLMP", "A4*,B4*,C4*,D4*", 16);
            S(86, "TLP2", "A4*,B4*,C4*,D4*", 16);
            S(70, "FCAN", "A4*,B4*,C4*", 16);
            S(44, "TBLU", "A4*,B4*,C4*,D4*", 16);
            S(45, "TGRN", "A4*,B4*,C4*,D4*", 16);
            S(46, "TRED", "A4*,B4*,C4*,D4*", 16);
            S(55, "SMBT", "A4*,B4*,C4*,D4*", 16);
            S(56, "SMGT", "A4*,B4*,C4*,D4*", 16);
            S(57, "SMRT", "A4*,B4*,C4*,D4*", 16);
            S(35, "CBRA", "A-1*", 16);
            N(34, "CAND", "A-1*"); 
            S(43, "TRE1", "A-1",  16); 
            // The only entry with a radius other than 16.
            S(54, "TRE2", "A-1",  32); 
            S(47, "SMIT", "A-1",  16); 
            S(25, "POL1", "A-1",  16);  
            S(26, "POL6", "A6,B8",  16);
            S(27, "POL4", "A-1",  16);  
            S(28, "POL2", "A-1",  16);  
            S(29, "POL3", "A6*,B6*",  16);
            // Paired types share sprite and frames but differ in Solid. Types 51 and 61 also
            // differ in height, 84 against 52.
            H(49, "GOR1", "A10,B15,C8,B6", 68, true); 
            H(63, "GOR1", "A10,B15,C8,B6", 68, false);
            H(50, "GOR2", "A-1", 84, true);  
            H(59, "GOR2", "A-1", 84, false);
            H(51, "GOR3", "A-1", 84, true);  
            H(61, "GOR3", "A-1", 52, false);
            H(52, "GOR4", "A-1", 68, true); 
            H(60, "GOR4", "A-1", 68, false);
            H(53, "GOR5", "A-1", 52, true);  
            H(62, "GOR5", "A-1", 52, false);
            H(73, "HDB1", "A-1", 88, true);  
            H(74, "HDB2", "A-1", 88, true);
            H(75, "HDB3", "A-1", 64, true);  
            H(76, "HDB4", "A-1", 64, true);
            H(77, "HDB5", "A-1", 64, true);  
            H(78, "HDB6", "A-1", 64, true);
            // Types 10 to 23 reuse PLAY and monster-table sprites as non-solid things.
            N(10, "PLAY", "W-1");               
            N(12, "PLAY", "W-1");               
            N(15, "PLAY", "N-1"); 
            N(18, "POSS", "L-1"); 
            N(19, "SPOS", "L-1"); 
            N(20, "TROO", "M-1"); 
            N(21, "SARG", "N-1"); 
            N(22, "HEAD", "L-1"); 
            N(23, "SKUL", "K-1");
            N(24, "POL5", "A-1");
            N(79, "POB1", "A-1"); 
            N(80, "POB2", "A-1");
            N(81, "BRS1", "A-1"); 
        }

        /// <summary>
        /// Solid with a caller radius; Hangs stays false and Height stays 16.
        /// </summary>
        private static void S(int type, string sprite, string frames, int radius = 16)
        {
            ByType[type] = new DecorationDef
            { DoomType = type, Sprite = sprite, Frames = FrameStep.Parse(frames),
              Radius = radius, Solid = true };
        }

        /// <summary>
        /// Neither solid nor hanging, with radius and height at their defaults.
        /// </summary>
        private static void N(int type, string sprite, string frames)
        {
            ByType[type] = new DecorationDef
            { DoomType = type, Sprite = sprite, Frames = FrameStep.Parse(frames) };
        }

        /// <summary>
        /// Always sets Hangs; Radius keeps its default of 16.
        /// </summary>
        private static void H(int type, string sprite, string frames, int height, bool solid)
        {
            ByType[type] = new DecorationDef
            { DoomType = type, Sprite = sprite, Frames = FrameStep.Parse(frames),
              Height = height, Solid = solid, Hangs = true };
        }
    }
}
