/*
 * Tracks the player's four ammo counts and applies ammo and backpack pickups to them. AmmoPool
 * caps every addition at a maximum that doubles once the backpack is given, and it raises Changed
 * after each change. AmmoPickupDef holds a static table of pickups keyed by thing type, and Apply
 * turns one pickup into Add and GiveBackpack calls scaled by ThingFlags.AmmoMultiplier.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class AmmoPool
    {
        /// <summary>
        /// Indexed, like _count, by the DoomAmmo value cast to int, so the enum values must run 0
        /// to 3 in this order.
        /// </summary>
        private static readonly int[] BaseMax = { 200, 50, 50, 300 }; // bullets, shells, rockets, cells
        private readonly int[] _count = new int[4];
        public bool Backpack { get; private set; }
        public event Action Changed;

        public int this[DoomAmmo t] { get { return _count[(int)t]; } }
        /// <summary>
        /// Example: bullets cap at 200 without the backpack and at 400 with it.
        /// </summary>
        public int Max(DoomAmmo t) { return BaseMax[(int)t] * (Backpack ? 2 : 1); }

        /// <summary>Resets to the start loadout: 50 bullets, no backpack.</summary>
        public void ResetToStart()
        {
            Array.Clear(_count, 0, _count.Length);
            Backpack = false;
            _count[(int)DoomAmmo.Bullets] = 50;
            Raise();
        }
        /// <summary>Returns how many were actually added (caps by max).</summary>
        public int Add(DoomAmmo t, int n)
        {
            if (n <= 0) return 0;
            int before = _count[(int)t];
            // Example: with 195 bullets, a cap of 200 and n = 10, the call adds 5; at or above the
            // cap nothing is added and Changed is not raised.
            int added = Math.Min(Max(t) - before, n);
            if (added <= 0) return 0;
            _count[(int)t] = before + added;
            Raise();
            return added;
        }
        /// <summary>Removes the given amount, returns how much was actually taken.</summary>
        public int Take(DoomAmmo t, int n)
        {
            // A request larger than the stock takes only what is there; zero or negative requests
            // return 0 without raising Changed.
            int taken = Math.Min(n, _count[(int)t]);
            if (taken <= 0) return 0;
            _count[(int)t] -= taken;
            Raise();
            return taken;
        }
        public void GiveBackpack()
        {
            // Changed is raised even if the backpack was already held.
            Backpack = true;
            Raise();
        }
        /// <summary>
        /// The handler is copied to a local first, so a handler removed between the check and the
        /// call cannot cause a call on null.
        /// </summary>
        private void Raise() { var c = Changed; if (c != null) c(); }
    }

    public sealed class AmmoPickupDef
    {
        public int DoomType;
        public string Sprite;
        public DoomAmmo Ammo;
        public int Amount;
        public bool IsBackpack;
        public string Name;

        public static readonly Dictionary<int, AmmoPickupDef> ByType = new Dictionary<int, AmmoPickupDef>();
        static AmmoPickupDef()
        {
            Def(2007, "CLIP", DoomAmmo.Bullets, 10, "Clip");
            Def(2048, "AMMO", DoomAmmo.Bullets, 50, "Box of bullets");
            Def(2008, "SHEL", DoomAmmo.Shells, 4, "4 shotgun shells");
            Def(2049, "SBOX", DoomAmmo.Shells, 20, "Box of shotgun shells");
            Def(2010, "ROCK", DoomAmmo.Rockets, 1, "Rocket");
            Def(2046, "BROK", DoomAmmo.Rockets, 5, "Box of rockets");
            Def(2047, "CELL", DoomAmmo.Cells, 20, "Energy cell");
            Def(17, "CELP", DoomAmmo.Cells, 100, "Energy cell pack");
            // The backpack entry has no ammo kind or amount; Apply gives its own fixed bundle
            // instead.
            ByType[8] = new AmmoPickupDef { DoomType = 8, Sprite = "BPAK", IsBackpack = true, Name = "Backpack" };
        }
        private static void Def(int type, string sprite, DoomAmmo ammo, int amount, string name)
        {
            ByType[type] = new AmmoPickupDef { DoomType = type, Sprite = sprite, Ammo = ammo, Amount = amount, Name = name };
        }

        /// <summary>Returns true if the pickup was taken.</summary>
        public bool Apply(AmmoPool pool)
        {
            if (IsBackpack)
            {
                bool hadBackpack = pool.Backpack;
                // The backpack is given before the ammo is added, so the additions are capped by
                // the doubled maximum.
                pool.GiveBackpack();
                int m = ThingFlags.AmmoMultiplier;
                // Plain + instead of short-circuit logic makes all four Add calls run. On skill 1
                // or 5 (multiplier 2) this adds up to 20 bullets, 8 shells, 2 rockets and 40
                // cells.
                int added = pool.Add(DoomAmmo.Bullets, 10 * m) + pool.Add(DoomAmmo.Shells, 4 * m) +
                            pool.Add(DoomAmmo.Rockets, 1 * m) + pool.Add(DoomAmmo.Cells, 20 * m);
                return !hadBackpack || added > 0; // first backpack always taken, later ones only if they still give ammo
            }
            // Example: a Clip on skill 5 adds up to 20 bullets; a pickup is not taken when its
            // ammo is already full.
            return pool.Add(Ammo, Amount * ThingFlags.AmmoMultiplier) > 0;
        }
    }
}
