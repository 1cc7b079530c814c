/*
 * Table of health and armour pickups keyed by thing number, filled once by the static constructor,
 * with the rules that apply one to the player. Apply changes health, which is passed by reference,
 * and the armour fields of the status, then returns whether the item was taken. On false nothing
 * has been changed.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    // Health/armour map items (p_inter.c P_TouchSpecialThing / P_GiveBody /
    // P_GiveArmor): each one is "only given when not above" some limit.
    public sealed class ItemPickupDef
    {
        public int DoomType;
        public string Sprite;
        // HUD label for the pickup message
        public string Name;
        public ItemKind Kind;
        public int Amount;
        /// <summary>
        /// Upper limit for Health and ArmorBonus. Armor kinds compare against Amount instead, and
        /// Megasphere ignores it.
        /// </summary>
        public int Cap;
        public int ArmorClass;
        /// <summary>
        /// Skips the "already at cap" refusal but still keeps the result under Cap.
        /// </summary>
        public bool Always;   // bonus/megasphere: take it regardless
        public string Sound = "DSITEMUP";

        public static readonly Dictionary<int, ItemPickupDef> ByType = new Dictionary<int, ItemPickupDef>();

        static ItemPickupDef()
        {
            Add(new ItemPickupDef { DoomType = 2011, Sprite = "STIM", Name = "Stimpack", Kind = ItemKind.Health, Amount = 10, Cap = 100 });
            Add(new ItemPickupDef { DoomType = 2012, Sprite = "MEDI", Name = "Medikit", Kind = ItemKind.Health, Amount = 25, Cap = 100 });
            Add(new ItemPickupDef { DoomType = 2014, Sprite = "BON1", Name = "Health bonus", Kind = ItemKind.Health, Amount = 1, Cap = 200, Always = true });
            Add(new ItemPickupDef { DoomType = 2013, Sprite = "SOUL", Name = "Soulsphere", Kind = ItemKind.Health, Amount = 100, Cap = 200, Always = true, Sound = "DSGETPOW" });
            Add(new ItemPickupDef { DoomType = 2018, Sprite = "ARM1", Name = "Green armor", Kind = ItemKind.Armor, Amount = 100, ArmorClass = 1 });
            Add(new ItemPickupDef { DoomType = 2019, Sprite = "ARM2", Name = "Blue armor", Kind = ItemKind.Armor, Amount = 200, ArmorClass = 2 });
            Add(new ItemPickupDef { DoomType = 2015, Sprite = "BON2", Name = "Armor bonus", Kind = ItemKind.ArmorBonus, Amount = 1, Cap = 200, Always = true });
            Add(new ItemPickupDef { DoomType = 83, Sprite = "MEGA", Name = "Megasphere", Kind = ItemKind.Megasphere, Amount = 200, Always = true, Sound = "DSGETPOW" });
        }

        /// <summary>
        /// A duplicate thing number overwrites the earlier entry.
        /// </summary>
        private static void Add(ItemPickupDef d) { ByType[d.DoomType] = d; }

        // false while "full" (the pickup is ignored for now)
        public bool Apply(DoomPlayerStatus st, ref float health)
        {
            switch (Kind)
            {
                case ItemKind.Health:
                    // Example: a stimpack at health 150 with cap 100 is refused. A medikit at 95
                    // gives min(100, 120) = 100.
                    if (health >= Cap && !Always) return false;
                    // Max keeps health from dropping when it is already above the cap, so a health
                    // bonus at 200 is still taken and leaves 200.
                    health = System.Math.Max(health, System.Math.Min(Cap, health + Amount));
                    return true;
                case ItemKind.Armor:
                    // Armour replaces rather than adds. Green armour (100) is refused while
                    // holding 150 of any class.
                    if (st.Armor >= Amount) return false;
                    st.Armor = Amount;
                    st.ArmorClass = ArmorClass;
                    st.Raise();
                    return true;
                case ItemKind.ArmorBonus:
                    // Bonuses always get taken, raise armour up to 200 and give class 1 when there
                    // was none.
                    st.Armor = System.Math.Min(Cap, st.Armor + Amount);
                    if (st.ArmorClass == 0) st.ArmorClass = 1;
                    st.Raise();
                    return true;
                case ItemKind.Megasphere:
                    // Health is raised to at least 200, never lowered, and armour is set to 200
                    // blue.
                    health = System.Math.Max(health, 200f);
                    st.Armor = 200f;
                    st.ArmorClass = 2;
                    st.Raise();
                    return true;
            }
            // Any kind not handled above is refused.
            return false;
        }
    }
}
