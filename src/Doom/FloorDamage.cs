/*
 * The damaging floor specials of the game (P_PlayerInSpecialSector) and what one 32-tic damage
 * tick does to a player on them, with or without the radiation suit.
 */
namespace DoomLoader.Doom
{
    public sealed class FloorDamage
    {
        public bool ExitBelow11;   // special 11: the level ends once health is 10 or less
        int _damage;
        int _leak;                 // the suit fails when the random value is below this

        public static bool For(int sectorSpecial, out FloorDamage f)
        {
            switch (sectorSpecial)
            {
                case 5: f = new FloorDamage { _damage = 10 }; return true;                // hellslime
                case 7: f = new FloorDamage { _damage = 5 }; return true;                 // nukage
                case 16: case 4: f = new FloorDamage { _damage = 20, _leak = 5 }; return true;   // super hellslime, strobe hurt
                case 11: f = new FloorDamage { _damage = 20, _leak = 256, ExitBelow11 = true }; return true;   // the suit never helps
            }
            f = null;
            return false;
        }

        public int Tick(bool suit, int random0to255)
        {
            return suit && random0to255 >= _leak ? 0 : _damage;
        }
    }
}
