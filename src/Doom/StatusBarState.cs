/*
 * Holds the values a status bar draws and turns them into a string key, so a renderer can reuse a
 * generated texture while nothing has changed.
 */
using System.Text;

namespace DoomLoader.Doom
{
    /// <summary>A status-bar rendering snapshot. Game meaning only: no UI state or texture handles.</summary>
    public sealed class StatusBarState
    {
        public int Health = 100;
        public int Armor;
        public int ReadyAmmo = -1;
        public readonly int[] Ammo = new int[4];
        public readonly int[] MaxAmmo = new int[4];
        public readonly bool[] Arms = new bool[6];
        public readonly bool[] Cards = new bool[3];
        public readonly bool[] Skulls = new bool[3];
        public string Face = "STFST00";
        /// <summary>A compact key for renderers that cache generated textures.</summary>
        public string Key()
        {
            // Writes fields in a fixed order. Ammo appears as count/max pairs. Weapon flags, then
            // card and skull flags interleaved by index, follow as 0/1 digits with no separators.
            // The defaults give 100,0,-1,STFST00,0/0,0/0,0/0,0/0 followed by twelve zeros.
            var sb = new StringBuilder();
            sb.Append(Health).Append(',').Append(Armor).Append(',').Append(ReadyAmmo).Append(',').Append(Face);
            for (int i = 0; i < 4; i++) sb.Append(',').Append(Ammo[i]).Append('/').Append(MaxAmmo[i]);
            for (int i = 0; i < 6; i++) sb.Append(Arms[i] ? '1' : '0');
            for (int i = 0; i < 3; i++) sb.Append(Cards[i] ? '1' : '0').Append(Skulls[i] ? '1' : '0');
            return sb.ToString();
        }
    }
}
