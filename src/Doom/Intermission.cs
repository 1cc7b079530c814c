/*
 * Maps the ExMy and MAPnn map names onto par times, background and name patch lump names, and
 * screen positions for the between-levels screen. ParseEpisode and ParseMapNumber recognise the
 * two forms, and Par, NamePatch, Background and MapSpot map them onto tables or lump names. A name
 * outside the table ranges gets -1, false, null or the default background.
 */
namespace DoomLoader.Doom
{
    public static partial class Intermission
    {
        public const int CountPerTic = 2;     // % counters tick per frame
        public const int TimePerTic = 3;      // seconds tick per frame
        public const int PistolEveryTics = 4;

        // Par times (seconds). E4 maps have none.
        static readonly int[,] Pars =
        {
            { 30, 75, 120, 90, 165, 180, 180, 30, 165 },
            { 90, 90, 90, 120, 90, 360, 240, 30, 170 },
            { 90, 45, 90, 150, 90, 90, 165, 30, 135 },
        };
        /// <summary>
        /// Indexed by n - 1 for MAP01 to MAP32.
        /// </summary>
        static readonly int[] CPars =
        {
            30, 90, 120, 120, 90, 150, 120, 120, 270, 90,
            210, 150, 150, 150, 210, 150, 420, 150, 210, 150,
            240, 150, 180, 150, 150, 300, 330, 420, 300, 180,
            120, 30
        };

        /// <summary>
        /// E2M6 gives Pars[1,5] = 360 and MAP07 gives CPars[6] = 120; E4M1 and MAP33 give -1.
        /// </summary>
        public static int Par(string map)
        {
            int e, m;
            if (ParseEpisode(map, out e, out m))
                return (e >= 1 && e <= 3 && m >= 1 && m <= 9) ? Pars[e - 1, m - 1] : -1;
            int n;
            if (ParseMapNumber(map, out n))
                return (n >= 1 && n <= 32) ? CPars[n - 1] : -1;
            return -1;
        }

        public static bool ParseEpisode(string map, out int e, out int m)
        {
            e = m = 0;
            // Exactly four characters with single digits, so "E1M10" is rejected.
            return map != null && map.Length == 4 && map[0] == 'E' && map[2] == 'M'
                   && int.TryParse(map.Substring(1, 1), out e)
                   && int.TryParse(map.Substring(3, 1), out m);
        }

        public static bool ParseMapNumber(string map, out int n)
        {
            n = 0;
            // The rest after "MAP" must parse as an integer: "MAP07" gives 7.
            return map != null && map.StartsWith("MAP") && int.TryParse(map.Substring(3), out n);
        }

        public static string Background(string map)
        {
            int e, m;
            // Episodes 1 to 3 give "WIMAP0" to "WIMAP2"; the map number is not checked.
            if (!ParseEpisode(map, out e, out m) || e < 1 || e > 3) return "INTERPIC";
            return "WIMAP" + (e - 1);
        }

        // Name patch: WILV E,M for episodes or CWILV NN for Doom II.
        public static string NamePatch(string map)
        {
            int e, m;
            // E2M5 gives "WILV14"; MAP07 gives "CWILV06".
            if (ParseEpisode(map, out e, out m))
                return "WILV" + (e - 1) + (m - 1);
            int n;
            if (ParseMapNumber(map, out n))
                return "CWILV" + (n - 1).ToString("00");
            return null;
        }

        // Map spot positions {x, y} per episode and map.
        static readonly int[,,] Nodes =
        {
            {
                {185,164},{148,143},{69,122},{209,102},{116,89},
                {166,55},{71,56},{135,29},{71,24}
            },
            {
                {254,25},{97,50},{188,64},{128,78},{214,92},
                {133,130},{208,136},{148,140},{235,158}
            },
            {
                {156,168},{48,154},{174,95},{265,75},{130,48},
                {279,23},{198,48},{140,25},{281,136}
            },
        };

        public static bool MapSpot(string map, out int x, out int y)
        {
            x = y = 0;
            int e, m;
            // Outside E1 to E3 and M1 to M9 it returns false with both coordinates 0.
            if (!ParseEpisode(map, out e, out m) || e < 1 || e > 3 || m < 1 || m > 9)
                return false;
            x = Nodes[e - 1, m - 1, 0];
            y = Nodes[e - 1, m - 1, 1];
            return true;
        }

        /// <summary>
        /// 125 gives "2:05"; negative values give an empty string, and anything over 3599 gives
        /// "SUCKS".
        /// </summary>
        public static string TimeText(int seconds)
        {
            if (seconds < 0) return "";
            if (seconds > 3599) return "SUCKS";
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }
    }
}
