/*
 * Player-facing options for monsters, weapon categories and weapon randomizing, plus WeaponClass,
 * a coarse weapon family kept in the Doom namespace.
 */
namespace DoomLoader.Unity
{
    public enum MonsterStyle { Sosigs, Classic }

    /// <summary>What the player holds.</summary>
    public enum WeaponCategory
    {
        Pistol, Shotgun, Automatic, Launcher, BattleRifle, Melee, Heavy,
        SuperShotgun,
    }

    public enum RandomWeapons { Off, PerGame, PerPickup }
}

namespace DoomLoader.Doom
{
    /// <summary>Which weapon family a line's special hints at.</summary>
    public enum WeaponClass { None, Pistol, Shotgun, Melee }
}
