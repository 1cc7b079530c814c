/*
 * Maps thing numbers to key definitions and applies a touched key to the player status, raising
 * its change event when the key is taken.
 */
using System;
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    // The six keys (p_inter.c P_TouchSpecialThing): a card and a skull of each
    // colour, each its own thing number. Touching one adds its colour to the
    // player's key set and consumes the item; a skull also goes into the
    // skull set.
    public sealed class KeyDef
    {
        public int DoomType;
        public string Sprite;     // BKEY / YKEY / RKEY / BSKU / YSKU / RSKU
        public string Name;
        public DoorKey Key;

        /// <summary>
        /// Shared static instances looked up by thing number, so changing one changes it for every
        /// lookup.
        /// </summary>
        public static readonly Dictionary<int, KeyDef> ByType = new Dictionary<int, KeyDef>
        {
            { 5,  new KeyDef { DoomType = 5,  Sprite = "BKEY", Name = "blue keycard",  Key = DoorKey.Blue } },
            { 6,  new KeyDef { DoomType = 6,  Sprite = "YKEY", Name = "yellow keycard", Key = DoorKey.Yellow } },
            { 13, new KeyDef { DoomType = 13, Sprite = "RKEY", Name = "red keycard",   Key = DoorKey.Red } },
            { 38, new KeyDef { DoomType = 38, Sprite = "RSKU", Name = "red skull key",  Key = DoorKey.Red } },
            { 39, new KeyDef { DoomType = 39, Sprite = "YSKU", Name = "yellow skull key", Key = DoorKey.Yellow } },
            { 40, new KeyDef { DoomType = 40, Sprite = "BSKU", Name = "blue skull key", Key = DoorKey.Blue } },
        };

        // P_GiveCard: no pickup if the key colour is already held.
        public bool Apply(DoomPlayerStatus st)
        {
            // Colour-based: once a card of a colour is held, the skull of that colour is refused,
            // and the other way round.
            if (st.Keys.Contains(Key)) return false;
            st.Keys.Add(Key);
            // Skulls are told apart by the sprite name suffix, so the Sprite field must keep that
            // ending.
            if (Sprite.EndsWith("SKU")) st.Skulls.Add(Key);
            st.Raise();
            return true;
        }

        public static string ColorName(DoorKey k)
        {
            switch (k)
            {
                case DoorKey.Red: return "red";
                case DoorKey.Yellow: return "yellow";
                case DoorKey.Blue: return "blue";
            }
            // None, or any other value, gives the empty name.
            return "";
        }
    }
}
