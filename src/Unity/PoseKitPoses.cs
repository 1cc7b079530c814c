/*
 * Builds a case-insensitive set of item IDs that have pose data from JSON pose files in a config
 * folder, and decides per weapon whether it counts as posed. Refresh rebuilds the sets only when
 * the folder's file count or newest write time changes, then rereads the loader config that turns
 * similarity matching on. HasPose checks the set directly. For firearms with matching on, it also
 * scores the item ID and display name against every auto-copy source, caching each answer until
 * the next reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using FistVR;
using UnityEngine;

namespace DoomLoader.Unity
{
    // Reads hand/object pose files (format gt3poses) and answers whether a weapon has a pose,
    // either directly by item ID or, when enabled, by similarity to a posed weapon.
    public static class PoseKitPoses
    {
        [Serializable] private class Joint { public float[] p; }
        [Serializable] private class Pose { public string slot; public Joint[] joints; }
        [Serializable] private class Match { public string[] itemIds; public string[] objectNames; }
        [Serializable] private class Part { public string name; public Pose[] poses; }
        [Serializable] private class Pump { public Pose[] poses; }
        [Serializable] private class PoseFile
        {
            public string format;
            public string name;
            public Match match;
            public Pose[] poses;
            public Part[] parts;
            public Pump pump;
            public bool noAutoCopy;
        }

        private static readonly HashSet<string> Posed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// IDs from sets that have hand poses or parts and do not set noAutoCopy; only these are
        /// compared by similarity, so pump-only sets are posed but never sources.
        /// </summary>
        private static readonly HashSet<string> AutoCopySources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-item answers of HasPose, negatives included; cleared on every reload.
        /// </summary>
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static bool _autoCopy;
        private static float _threshold = 0.8f;
        /// <summary>
        /// Last seen folder signature; "none" marks a missing folder so its warning is logged once.
        /// </summary>
        private static string _stamp;

        public static string Folder { get { return Path.Combine(Paths.ConfigPath, "GlovesTan3Poses"); } }
        public static int Count { get { return Posed.Count; } }
        /// <summary>
        /// Raised on each reload so callers can notice that pose data changed.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>Reload the pose folder when any file or the loader config changed.</summary>
        public static void Refresh(ManualLogSource log)
        {
            string folder = Folder;
            if (!Directory.Exists(folder))
            {
                if (_stamp != "none")
                {
                    Posed.Clear(); AutoCopySources.Clear(); Cache.Clear(); _stamp = "none"; Version++;
                    log.LogWarning("PoseKit pose folder not found: " + folder);
                }
                return;
            }

            string[] files = Directory.GetFiles(folder, "*.json");
            long newestTicks = 0;
            // Only the newest write time is kept. Three files whose newest tick value is T give
            // the stamp "3:T" ("3:T+cfg" while the loader config exists), and saving any file or
            // the config moves T forward and forces a reload, as does adding or deleting the config.
            foreach (string f in files) newestTicks = Math.Max(newestTicks, File.GetLastWriteTimeUtc(f).Ticks);
            string cfg = Path.Combine(Paths.ConfigPath, "gt3posekit.loader.cfg");
            bool hasCfg = File.Exists(cfg);
            if (hasCfg) newestTicks = Math.Max(newestTicks, File.GetLastWriteTimeUtc(cfg).Ticks);
            string stamp = files.Length + ":" + newestTicks + (hasCfg ? "+cfg" : "");
            if (stamp == _stamp) return;
            _stamp = stamp;
            Version++;

            Posed.Clear();
            AutoCopySources.Clear();
            Cache.Clear();
            int loaded = 0;
            foreach (string f in files)
            {
                if (Path.GetFileName(f).Equals("rig.json", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    PoseFile pf = JsonUtility.FromJson<PoseFile>(File.ReadAllText(f));
                    // A set counts only with format "gt3poses", a match.itemIds array, and at
                    // least one pose with joints among its hand poses, parts or pump.
                    if (pf == null || pf.format != "gt3poses" || pf.match == null || pf.match.itemIds == null) continue;
                    bool hasHand = HasPoses(pf.poses);
                    bool hasParts = pf.parts != null && pf.parts.Length > 0;
                    bool hasPump = pf.pump != null && HasPoses(pf.pump.poses);
                    if (!hasHand && !hasParts && !hasPump) continue;
                    loaded++;
                    foreach (string id in pf.match.itemIds)
                    {
                        // Blank or whitespace IDs are ignored and the rest are stored trimmed, so
                        // " M9 " and "m9" share one entry.
                        if (string.IsNullOrEmpty(id) || id.Trim().Length == 0) continue;
                        Posed.Add(id.Trim());
                        if (!pf.noAutoCopy && (hasHand || hasParts)) AutoCopySources.Add(id.Trim());
                    }
                }
                catch (Exception e)
                {
                    // One bad file is logged and skipped; the rest still load.
                    log.LogWarning("PoseKit file unreadable, skipped: " + Path.GetFileName(f) + " (" + e.Message + ")");
                }
            }

            ReadLoaderConfig(cfg);
            log.LogInfo("PoseKit poses: " + Posed.Count + " posed item IDs from " + loaded + " pose sets"
                + (_autoCopy ? " (auto copy to similar guns on, similarity " + _threshold.ToString("0.00") + ")" : "")
                + ".");
        }

        private static bool HasPoses(Pose[] poses)
        {
            if (poses == null) return false;
            foreach (Pose p in poses) if (p != null && p.joints != null && p.joints.Length > 0) return true;
            return false;
        }

        private static void ReadLoaderConfig(string cfg)
        {
            // Defaults are restored first, so removing a key or the whole file turns matching off
            // and sets the threshold back to 0.8.
            _autoCopy = false;
            _threshold = 0.8f;
            if (!File.Exists(cfg)) return;
            foreach (string raw in File.ReadAllLines(cfg))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || !line.Contains("=")) continue;
                // Split at the first '=', so a value may itself contain '='. Keys are matched
                // case-sensitively and unknown keys are ignored.
                string key = line.Substring(0, line.IndexOf('=')).Trim();
                string val = line.Substring(line.IndexOf('=') + 1).Trim();
                if (key == "InGameFallback") _autoCopy = val.Equals("true", StringComparison.OrdinalIgnoreCase);
                else if (key == "MinimumSimilarity")
                {
                    float f;
                    // Invariant culture keeps "0.75" readable under comma-decimal locales; an
                    // unparsable value leaves 0.8.
                    if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) _threshold = f;
                }
            }
        }

        /// <summary>True if this weapon has its own glove pose.</summary>
        public static bool HasPose(FVRObject o)
        {
            if (o == null || string.IsNullOrEmpty(o.ItemID)) return false;
            bool hit;
            // A cached answer holds even if the config changes, until a reload clears the cache.
            if (Cache.TryGetValue(o.ItemID, out hit)) return hit;

            hit = Posed.Contains(o.ItemID);
            // Only firearms fall back to similarity, and the first source reaching the threshold
            // wins.
            if (!hit && _autoCopy && o.Category == FVRObject.ObjectCategory.Firearm)
            {
                foreach (string src in AutoCopySources)
                {
                    float best = Score(o.ItemID, src);
                    FVRObject srcObj;
                    // Display names are compared too when the source is found in IM.OD and both
                    // names are non-empty; the higher of the two scores counts.
                    if (IM.OD != null && IM.OD.TryGetValue(src, out srcObj) && srcObj != null
                        && !string.IsNullOrEmpty(o.DisplayName) && !string.IsNullOrEmpty(srcObj.DisplayName))
                        best = Math.Max(best, Score(o.DisplayName, srcObj.DisplayName));
                    if (best >= _threshold) { hit = true; break; }
                }
            }
            Cache[o.ItemID] = hit;
            return hit;
        }

        private static float Score(string a, string b)
        {
            // Only lowercase letters and digits are compared, so "MP-5" and "mp5" score 1.
            string A = Normalize(a), B = Normalize(b);
            if (A.Length == 0 || B.Length == 0) return 0f;
            if (A == B) return 1.0f;
            List<string> ta = Tokens(A), tb = Tokens(B);
            if (ta.Count == 0 || tb.Count == 0) return 0f;
            // Names whose first letter token differs never match, whatever their edit distance.
            if (FirstAlpha(ta) != FirstAlpha(tb)) return 0f;
            // Same token shape with only numbers changed by at most 2 scores 0.9, e.g. mp5 and mp7
            // (5 vs 7). A changed letter token, or a larger step such as ak47 vs ak74, falls
            // through to the later checks.
            if (ta.Count == tb.Count)
            {
                bool shapeOk = true, anyChanged = false;
                for (int i = 0; i < ta.Count; i++)
                {
                    if (ta[i] == tb[i]) continue;
                    anyChanged = true;
                    int x, y;
                    if (!(int.TryParse(ta[i], out x) && int.TryParse(tb[i], out y)) || Math.Abs(x - y) > 2)
                    { shapeOk = false; break; }
                }
                if (anyChanged && shapeOk) return 0.9f;
            }
            List<string> shorter = ta.Count < tb.Count ? ta : tb, longer = ta.Count < tb.Count ? tb : ta;
            // A name of at least two tokens that forms the start of the other scores 0.85, e.g.
            // mp5 and mp5k.
            if (shorter.Count != longer.Count && shorter.Count >= 2)
            {
                bool prefix = true;
                for (int i = 0; i < shorter.Count; i++) if (shorter[i] != longer[i]) { prefix = false; break; }
                if (prefix) return 0.85f;
            }
            // Otherwise the score is edit distance over the longer length: ar15a2 vs ar15b needs 2
            // edits over 6 characters, giving about 0.67.
            return 1f - (float)Levenshtein(A, B) / Math.Max(A.Length, B.Length);
        }

        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in s.ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Splits into runs of letters and runs of digits, e.g. "m1911a1" becomes m, 1911, a, 1.
        /// Digit runs lose leading zeros, so "07" equals "7" and "00" becomes "0".
        /// </summary>
        private static List<string> Tokens(string s)
        {
            var tokens = new List<string>();
            var cur = new System.Text.StringBuilder();
            int prevDigit = -1;
            foreach (char c in s)
            {
                bool d = char.IsDigit(c);
                if ((d ? 1 : 0) != prevDigit && cur.Length > 0) { tokens.Add(cur.ToString()); cur.Length = 0; }
                prevDigit = d ? 1 : 0;
                cur.Append(c);
            }
            if (cur.Length > 0) tokens.Add(cur.ToString());
            for (int i = 0; i < tokens.Count; i++)
                if (char.IsDigit(tokens[i][0]))
                {
                    string t = tokens[i].TrimStart('0');
                    tokens[i] = t.Length == 0 ? "0" : t;
                }
            return tokens;
        }

        private static string FirstAlpha(List<string> t)
        {
            // Returns empty when every token is digits, so two all-digit names pass the
            // first-letter check together.
            foreach (string x in t) if (!char.IsDigit(x[0])) return x;
            return "";
        }

        private static int Levenshtein(string a, string b)
        {
            // Keeps only two rows of the edit-distance table; after each swap the newest row is
            // v0, which holds the result.
            int[] v0 = new int[b.Length + 1], v1 = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) v0[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                v1[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    v1[j] = Math.Min(v1[j - 1] + 1, Math.Min(v0[j] + 1, v0[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)));
                int[] tmp = v0; v0 = v1; v1 = tmp;
            }
            return v0[b.Length];
        }
    }
}
