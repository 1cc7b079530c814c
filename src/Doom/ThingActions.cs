/*
 * Plain value types for the Doom gameplay side: attack styles, ammo types, pickups, powerups,
 * keycards, door and trigger behaviours, and a map vertex. None of them carry logic; they only
 * name the choices, and their numeric values follow declaration order starting at zero.
 */
namespace DoomLoader.Doom
{
    /// <summary>A thing's attack.</summary>
    public enum AttackKind
    {
        /// <summary>
        /// The first member, so it is the default value of an unset AttackKind.
        /// </summary>
        None,        // harmless / no attack
        Hitscan,     // instant damage
        Projectile,  // spawns a missile
        Charge,      // forward lunge, damage on contact
        SpawnSoul,   // spawns a Lost Soul
        VileFire     // Archvile-style fire attack
    }

    public enum DoomAmmo { Bullets, Shells, Rockets, Cells }

    /// <summary>How a pickup alters the player.</summary>
    public enum ItemKind { Health, Armor, ArmorBonus, Megasphere }

    public enum PowerupKind
    {
        Invulnerability, Berserk, Invisibility, RadiationSuit, ComputerMap, LightAmp
    }

    /// <summary>A keycard colour.</summary>
    public enum DoorKey { None, Blue, Yellow, Red }

    public enum DoorAction { OpenWaitClose, OpenStay, Close, CloseWaitOpen }

    public enum DropWeapon { None, Pistol, Shotgun, Chaingun }

    /// <summary>What a trigger does to its sector.</summary>
    public enum TriggerAction { Floor, Door, Exit, Teleport }

    /// <summary>What a trigger does, on which hits.</summary>
    public enum TriggerKind { WalkOnce, WalkRepeat, SwitchOnce, SwitchRepeat }

    /// <summary>
    /// A 2D map point held as a mutable value type, so each copy of it is independent.
    /// </summary>
    public struct Vertex { public double X, Y; }
}
