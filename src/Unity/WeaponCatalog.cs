/*
 * Builds, caches and draws from per-slot pools of game items for the Doom weapon slots. Pool
 * filters a source list once per category and keeps the sorted result until Reset. Pick draws from
 * that pool either freshly on each call or once per game, remembered until NewGame or Reset.
 * PosedOrSubstitute wraps Pick so that, when PosedOnly is set, a fixed weapon without PoseKit
 * poses is swapped for a posed one. Fits maps firearm and melee tags onto each slot. Changes to
 * IncludeModded, PosedOnly or AllowedSets only reach pools that are already built after Reset.
 */
using System;
using System.Collections.Generic;
using FistVR;
using BepInEx.Logging;

namespace DoomLoader.Unity
{
    /// <summary>
    /// Picks random game weapons for the Doom weapon slots. Candidates come from the game's category index
    /// (IM.odicTagCategory) or, failing that, from the item database IM.OD. They are filtered on the object
    /// category, the modded flag, the tag set, the firearm tags and, if required, on PoseKit poses.
    /// </summary>
    public sealed class WeaponCatalog
    {
        /// <summary>
        /// When null, the pool summaries and substitution notices are not written.
        /// </summary>
        public ManualLogSource Log;
        /// <summary>Whether modded guns may be used in the random pool.</summary>
        public bool IncludeModded;
        /// <summary>Tag sets a weapon must belong to, unless only posed weapons are used.</summary>
        public readonly HashSet<FVRObject.OTagSet> AllowedSets = new HashSet<FVRObject.OTagSet>
        {
            FVRObject.OTagSet.Real, FVRObject.OTagSet.GroundedFictional
        };

        /// <summary>
        /// Holds the filtered, sorted pool for each slot; Pool builds it lazily and it is kept
        /// until Reset.
        /// </summary>
        private readonly Dictionary<WeaponCategory, List<FVRObject>> _pools = new Dictionary<WeaponCategory, List<FVRObject>>();
        /// <summary>
        /// Holds the weapon chosen for each slot under the per-game mode; NewGame clears it so the
        /// next game rolls again.
        /// </summary>
        private readonly Dictionary<WeaponCategory, FVRObject> _perGame = new Dictionary<WeaponCategory, FVRObject>();
        private readonly System.Random _rng = new System.Random();
        /// <summary>Only weapons with PoseKit poses are used.</summary>
        public bool PosedOnly;
        /// <summary>
        /// Stores keys of the form ItemID&gt;category that were already reported, so each
        /// substitution is logged once for the life of this catalog rather than each time a slot is
        /// filled.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>
        /// Reset also drops the cached pools, so the next Pool call rebuilds them with the current
        /// filter settings; NewGame keeps the pools and only forgets the per-game choices.
        /// </summary>
        public void Reset() { _pools.Clear(); _perGame.Clear(); }
        public void NewGame() { _perGame.Clear(); }

        public FVRObject Pick(WeaponCategory cat, RandomWeapons mode)
        {
            if (mode == RandomWeapons.Off) return null;
            // A cached pick is reused only in per-game mode; any other mode that is not Off draws
            // anew on each call.
            if (mode == RandomWeapons.PerGame && _perGame.TryGetValue(cat, out FVRObject cached) && cached != null) return cached;
            var pool = Pool(cat);
            // An empty pool gives null, and this stays so until Reset rebuilds the pool, because
            // the empty list itself is cached.
            if (pool.Count == 0) return null;
            var pick = pool[_rng.Next(pool.Count)];
            if (mode == RandomWeapons.PerGame) _perGame[cat] = pick;
            return pick;
        }

        public FVRObject PosedOrSubstitute(FVRObject fixedPick, WeaponCategory cat)
        {
            // The fixed weapon is kept when poses are not required or when it already has poses; a
            // null fixedPick under PosedOnly falls through to a substitute.
            if (!PosedOnly || (fixedPick != null && PoseKitPoses.HasPose(fixedPick))) return fixedPick;
            // Per-game mode keeps the substitute stable for this slot across calls; under
            // PosedOnly the pool holds only posed weapons, so any result has poses.
            var sub = Pick(cat, RandomWeapons.PerGame);
            if (Log != null && sub != null && fixedPick != null && _logged.Add(fixedPick.ItemID + ">" + cat))
                Log.LogInfo(fixedPick.ItemID + " has no PoseKit poses; using posed " + sub.ItemID + " for the " + cat + " slot.");
            // With an empty pool the fixed weapon is returned even though it lacks poses, or null
            // if there was no fixed weapon.
            return sub ?? fixedPick;
        }

        public List<FVRObject> Pool(WeaponCategory cat)
        {
            List<FVRObject> pool;
            if (_pools.TryGetValue(cat, out pool)) return pool;
            pool = new List<FVRObject>();
            // Melee has its own shelf of the index, everything else is the firearm shelf.
            var want = cat == WeaponCategory.Melee ? FVRObject.ObjectCategory.MeleeWeapon : FVRObject.ObjectCategory.Firearm;
            IEnumerable<FVRObject> all = null;
            string src = "IM " + (cat == WeaponCategory.Melee ? "melee" : "firearm") + " list";
            // Any exception while reading the category index is swallowed so that the fallback
            // below still runs.
            try
            {
                var im = IM.Instance;
                if (im != null && im.odicTagCategory != null &&
                    im.odicTagCategory.TryGetValue(want, out List<FVRObject> lst) && lst != null && lst.Count > 0)
                    all = lst;
            }
            catch (Exception) { }
            // The whole item database is used when the index is missing, lacks this category or
            // has an empty list; the wrong-kind check below then drops every other kind of item.
            if (all == null && IM.OD != null) { all = IM.OD.Values; src = "item database"; }

            // The counters below distinguish an empty source from an empty filtered pool.
            int checkedN = 0, wrongKind = 0, modded = 0, wrongSet = 0, wrongCategory = 0, noPose = 0;
            var seen = new HashSet<string>();
            if (all != null) foreach (var o in all)
            {
                // Items repeated by ItemID are skipped, so an item listed twice cannot weigh the
                // draw.
                if (o == null || !seen.Add(o.ItemID)) continue;
                checkedN++;
                if (o.Category != want) { wrongKind++; continue; }
                // Under PosedOnly the modded and tag-set filters are skipped, so any posed weapon
                // of the right kind and slot qualifies.
                if (!PosedOnly && o.IsModContent && !IncludeModded) { modded++; continue; }
                if (!PosedOnly && !AllowedSets.Contains(o.TagSet)) { wrongSet++; continue; }
                if (!Fits(o, cat)) { wrongCategory++; continue; }
                if (PosedOnly && !PoseKitPoses.HasPose(o)) { noPose++; continue; }
                pool.Add(o);
            }
            // Sorting by ItemID with an ordinal comparison makes the pool order independent of the
            // source's enumeration order, so a given index maps to the same item for the same set
            // of items.
            pool.Sort((a, b) => string.Compare(a.ItemID, b.ItemID, StringComparison.Ordinal));
            _pools[cat] = pool;
            if (Log != null)
            {
                var names = new List<string>();
                // Only the first 12 IDs are listed, and longer pools end with an ellipsis.
                for (int i = 0; i < pool.Count && i < 12; i++) names.Add(pool[i].ItemID);
                Log.LogInfo("Random " + cat + " pool: " + pool.Count + " guns (" + string.Join(", ", names.ToArray()) +
                    (pool.Count > 12 ? ", ..." : "") + ") from " + src + ": checked " + checkedN + ", rejected " + wrongKind + " wrong item category, " +
                    modded + " modded, " + wrongSet + " other sets, " + wrongCategory + " other categories" + (PosedOnly ? ", " + noPose + " without PoseKit poses" : "") + ".");
                if (pool.Count == 0) Log.LogWarning("Random " + cat + " pool is empty" + (PosedOnly ? " (no posed weapons of this kind)" : "") + "; the fixed gun is used instead.");
            }
            return pool;
        }

        /// <summary>
        /// A null mode list counts as not having the mode.
        /// </summary>
        private static bool Has(List<FVRObject.OTagFirearmFiringMode> modes, FVRObject.OTagFirearmFiringMode m)
        { return modes != null && modes.Contains(m); }

        /// <summary>A bolt action firing a full-power round, larger than compact.</summary>
        private static bool IsSniper(FVRObject o)
        {
            var s = o.TagFirearmSize;
            return o.TagFirearmRoundPower == FVRObject.OTagFirearmRoundPower.FullPower
                && o.TagFirearmAction == FVRObject.OTagFirearmAction.BoltAction
                && s != FVRObject.OTagFirearmSize.Pistol && s != FVRObject.OTagFirearmSize.Pocket
                && s != FVRObject.OTagFirearmSize.Compact;
        }

        /// <summary>
        /// Example: a pistol-size gun with pistol rounds and no full-auto fits Pistol, but the same
        /// gun with full-auto fits neither Pistol nor, as a sidearm, Automatic. Shotgun-power guns
        /// split on action: break-action goes to SuperShotgun and every other action to Shotgun.
        /// </summary>
        private static bool Fits(FVRObject o, WeaponCategory cat)
        {
            var size = o.TagFirearmSize;
            var power = o.TagFirearmRoundPower;
            var modes = o.TagFirearmFiringModes;
            bool sidearm = size == FVRObject.OTagFirearmSize.Pistol || size == FVRObject.OTagFirearmSize.Pocket;
            switch (cat)
            {
                case WeaponCategory.Pistol:        return sidearm && (power == FVRObject.OTagFirearmRoundPower.Pistol || power == FVRObject.OTagFirearmRoundPower.Tiny) && !Has(modes, FVRObject.OTagFirearmFiringMode.FullAuto);
                case WeaponCategory.Shotgun:       return power == FVRObject.OTagFirearmRoundPower.Shotgun && o.TagFirearmAction != FVRObject.OTagFirearmAction.BreakAction;
                case WeaponCategory.SuperShotgun:  return power == FVRObject.OTagFirearmRoundPower.Shotgun && o.TagFirearmAction == FVRObject.OTagFirearmAction.BreakAction;
                // Automatic also takes the bolt actions that IsSniper accepts, besides non-sidearm
                // full-auto guns firing pistol, intermediate or full-power rounds.
                case WeaponCategory.Automatic:     return IsSniper(o) || (!sidearm && Has(modes, FVRObject.OTagFirearmFiringMode.FullAuto) && (power == FVRObject.OTagFirearmRoundPower.Pistol || power == FVRObject.OTagFirearmRoundPower.Intermediate || power == FVRObject.OTagFirearmRoundPower.FullPower));
                case WeaponCategory.Launcher:      return power == FVRObject.OTagFirearmRoundPower.Ordnance || power == FVRObject.OTagFirearmRoundPower.AntiMaterial;
                case WeaponCategory.Melee:         return o.TagMeleeStyle != FVRObject.OTagMeleeStyle.Shield;
                case WeaponCategory.BattleRifle:   return power == FVRObject.OTagFirearmRoundPower.FullPower && o.TagFirearmAction == FVRObject.OTagFirearmAction.Automatic && (size == FVRObject.OTagFirearmSize.Carbine || size == FVRObject.OTagFirearmSize.FullSize);
                // Heavy needs bulky or oversize full-auto guns but excludes ordnance-power ones,
                // which fit Launcher.
                case WeaponCategory.Heavy:         return (size == FVRObject.OTagFirearmSize.Bulky || size == FVRObject.OTagFirearmSize.Oversize) && Has(modes, FVRObject.OTagFirearmFiringMode.FullAuto) && power != FVRObject.OTagFirearmRoundPower.Ordnance;
                // Unknown slots fit nothing, so their pools stay empty.
                default:                           return false;
            }
        }
    }
}
