/*
 * The monsters that Sosigs can stand in for, one entry per monster type of the classic table: the
 * config key, the weapon family the Sosig must carry, how much tougher than a zombieman it is, the
 * host's Sosig templates tried for "auto", and what it drops at death.
 */
using System.Collections.Generic;

namespace DoomLoader.Doom
{
    public sealed class MonsterDef
    {
        public int DoomType;
        public string Name;            // also its config key
        public WeaponClass Weapons;    // the only weapon family its Sosig may carry; None = any
        public float Toughness = 1f;   // divides the damage it takes
        public bool Invisible;         // the spectre
        public string[] Auto;          // SosigEnemyID names tried in order for "auto"
        public bool PrimaryOnly;       // spawn with its primary weapon only
        public int DropType;           // ammo thing dropped at death, 0 none
        public int DropAmount;
        public DropWeapon WeaponDrop;

        public static readonly List<MonsterDef> All = new List<MonsterDef>();
        public static readonly Dictionary<int, MonsterDef> ByType = new Dictionary<int, MonsterDef>();

        static MonsterDef()
        {
            Add(new MonsterDef { DoomType = 3004, Name = "Zombieman", Weapons = WeaponClass.Pistol, PrimaryOnly = true,
                Auto = new[] { "M_Swat_Scout", "W_Grey_Guard" }, DropType = 2007, DropAmount = 5, WeaponDrop = DropWeapon.Pistol });
            Add(new MonsterDef { DoomType = 9, Name = "ShotgunGuy", Weapons = WeaponClass.Shotgun, Toughness = 1.5f, PrimaryOnly = true,
                Auto = new[] { "M_Swat_Guard", "W_Brown_Guard" }, DropType = 2008, DropAmount = 4, WeaponDrop = DropWeapon.Shotgun });
            Add(new MonsterDef { DoomType = 65, Name = "Chaingunner", Toughness = 3.5f,
                Auto = new[] { "M_Swat_Heavy", "W_Green_Guard" }, DropType = 2007, DropAmount = 10, WeaponDrop = DropWeapon.Chaingun });
            Add(new MonsterDef { DoomType = 3001, Name = "Imp", Toughness = 3f, Auto = new[] { "D_Gambler", "W_Green_Guard" } });
            Add(new MonsterDef { DoomType = 3002, Name = "Demon", Weapons = WeaponClass.Melee, Toughness = 7.5f,
                Auto = new[] { "M_Popsicles_Melee", "D_Melee" } });
            Add(new MonsterDef { DoomType = 58, Name = "Spectre", Weapons = WeaponClass.Melee, Toughness = 7.5f, Invisible = true,
                Auto = new[] { "M_Popsicles_Melee", "D_Melee" } });
            Add(new MonsterDef { DoomType = 3006, Name = "LostSoul", Weapons = WeaponClass.Melee, Toughness = 5f, Auto = new[] { "D_Melee" } });
            Add(new MonsterDef { DoomType = 3005, Name = "Cacodemon", Toughness = 20f, Auto = new[] { "M_Swat_Heavy", "D_Gambler" } });
            Add(new MonsterDef { DoomType = 3003, Name = "BaronOfHell", Toughness = 50f, Auto = new[] { "M_Swat_Heavy" } });
            Add(new MonsterDef { DoomType = 69, Name = "HellKnight", Toughness = 25f, Auto = new[] { "M_Swat_Heavy" } });
            Add(new MonsterDef { DoomType = 16, Name = "Cyberdemon", Toughness = 200f, Auto = new[] { "M_Swat_Heavy" } });
            Add(new MonsterDef { DoomType = 84, Name = "SS", Toughness = 2.5f,
                Auto = new[] { "W_Grey_Guard", "M_Swat_Scout" }, DropType = 2007, DropAmount = 5, WeaponDrop = DropWeapon.Chaingun });
            Add(new MonsterDef { DoomType = 66, Name = "Revenant", Toughness = 15f, Auto = new[] { "W_Brown_Guard", "D_Gambler" } });
            Add(new MonsterDef { DoomType = 67, Name = "Mancubus", Toughness = 30f, Auto = new[] { "M_Swat_Heavy" } });
            Add(new MonsterDef { DoomType = 68, Name = "Arachnotron", Toughness = 25f, Auto = new[] { "M_Swat_Heavy" } });
            Add(new MonsterDef { DoomType = 71, Name = "PainElemental", Toughness = 20f, Auto = new[] { "D_Gambler" } });
            Add(new MonsterDef { DoomType = 64, Name = "ArchVile", Toughness = 35f, Auto = new[] { "W_Green_Guard", "D_Gambler" } });
            Add(new MonsterDef { DoomType = 7, Name = "SpiderMastermind", Toughness = 150f, Auto = new[] { "M_Swat_Heavy" } });
        }

        private static void Add(MonsterDef d) { All.Add(d); ByType[d.DoomType] = d; }
    }
}
