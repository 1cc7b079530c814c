/*
 * Reads Doom thing flag bits against the current skill and derives the skill's name and its ammo
 * multiplier.
 */
namespace DoomLoader.Doom
{
    public static class ThingFlags
    {
        public const int Easy = 1, Medium = 2, Hard = 4, Ambush = 8, MultiplayerOnly = 16;
        /// <summary>
        /// Checks only the Medium bit and ignores the current Skill.
        /// </summary>
        public static bool InSinglePlayerMedium(int flags)
        {
            return (flags & Medium) != 0 && (flags & MultiplayerOnly) == 0;
        }
        /// <summary>Whether a thing with these flags appears on the current skill: multiplayer-only things never do; skills 1-2 need Easy, skill 3 Medium, skills 4-5 Hard.</summary>
        public static bool Present(int flags)
        {
            if ((flags & MultiplayerOnly) != 0) return false;
            // Example: flags 7 (Easy, Medium and Hard) on skill 4 test bit 4, so the thing
            // appears; flags 3 on skill 5 do not. Skills below 1 use Easy and skills above 5 use
            // Hard.
            int bit = Skill <= 2 ? Easy : (Skill == 3 ? Medium : Hard);
            return (flags & bit) != 0;
        }
        /// <summary>The current skill, 1 to 5.</summary>
        public static int Skill = 3;
        /// <summary>
        /// The index is clamped to 1..5, so an out-of-range Skill still yields a name.
        /// </summary>
        public static string SkillName { get { return SkillNames[System.Math.Max(1, System.Math.Min(5, Skill)) - 1]; } }
        public static readonly string[] SkillNames = { "I'm Too Young To Die", "Hey, Not Too Rough", "Hurt Me Plenty", "Ultra-Violence", "Nightmare!" };
        /// <summary>Skill 1 and skill 5 double ammo pickups.</summary>
        public static int AmmoMultiplier { get { return Skill == 1 || Skill == 5 ? 2 : 1; } }
    }
}
