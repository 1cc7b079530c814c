using System.Collections.Generic;

// Stats and map data for the between-levels screen.
namespace DoomLoader.Doom
{
    public sealed class LevelStats
    {
        public string Map;           // finished map
        public string NextMap;       // null = end of game
        public int Kills, TotalKills;
        public int Items, TotalItems;
        public int Secrets, TotalSecrets;
        public int Seconds;
        public bool Secret;
        public int ParSeconds = -1;
        public readonly List<string> Visited = new List<string>();

        public static int Percent(int n, int total) { return n * 100 / System.Math.Max(1, total); }
        public int KillPct { get { return Percent(Kills, TotalKills); } }
        public int ItemPct { get { return Percent(Items, TotalItems); } }
        public int SecretPct { get { return Percent(Secrets, TotalSecrets); } }
    }

    public static partial class Intermission
    {
        // Things that count towards the item percentage (bonuses and powerups).
        public static readonly HashSet<int> CountItems = new HashSet<int>
            { 2014, 2015, 2013, 83, 2022, 2023, 2024, 2025, 2026, 2045 };

        public static bool CountKill(int type) { return MonsterDef.ByType.ContainsKey(type); }

        public const int SecretSpecial = 9;   // sector enter-to-credit special
    }
}
