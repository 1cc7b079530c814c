/*
 * Holds the player's armour amount, armour class and held key colours, and reports every change
 * through Changed so that listeners can refresh. Pickup code sets the fields directly and then
 * calls Raise; the methods here raise it themselves.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    // Shared mutable player state: the HUD reads it and the pickup/door code
    // writes it. Armour only counts once a suit has been collected
    // (player_t.armortype, absorption from P_DamageMobj).
    public sealed class DoomPlayerStatus
    {
        public float Armor;
        public int ArmorClass;   // 0 none, 1 green, 2 blue
        public readonly HashSet<DoorKey> Keys = new HashSet<DoorKey>();
        /// <summary>
        /// Colours that were picked up as skulls, always a subset of Keys.
        /// </summary>
        public readonly HashSet<DoorKey> Skulls = new HashSet<DoorKey>();

        /// <summary>
        /// DoorKey.None needs no key, so it always passes.
        /// </summary>
        public bool HasKey(DoorKey k) { return k == DoorKey.None || Keys.Contains(k); }

        public void ClearKeys()
        {
            // No event fires when no key is held.
            if (Keys.Count == 0) return;
            Keys.Clear();
            Skulls.Clear();
            Raise();
        }

        public event Action Changed;
        public void Raise() { if (Changed != null) Changed(); }

        public void Reset()
        {
            Armor = 0f;
            ArmorClass = 0;
            Keys.Clear();
            Skulls.Clear();
            Raise();
        }

        // Armour soaks 1/3 (class 1) or 1/2 (class 2) of a hit worth of
        // hit points; returns how much of the damage it soaked up.
        public float Absorb(float damage, float damagePerArmorPoint)
        {
            if (ArmorClass == 0 || Armor <= 0f || damage <= 0f || damagePerArmorPoint <= 0f)
                return 0f;

            // Example: class 1, Armor 50, damage 30 and one hit point per armour point give saved
            // 10 and Armor 40. If damage is 300, saved would be 100, above the 50 cap, so the
            // armour is used up and the class drops to 0.
            float saved = ArmorClass >= 2 ? damage / 2f : damage / 3f;
            float maxSaved = Armor * damagePerArmorPoint;
            if (saved >= maxSaved)
            {
                saved = maxSaved;
                Armor = 0f;
                ArmorClass = 0;
            }
            else
            {
                Armor -= saved / damagePerArmorPoint;
            }
            Raise();
            return saved;
        }
    }
}
