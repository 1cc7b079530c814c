/*
 * Powerups by thing type (PowerupDef), blast damage (BarrelRules) and damaging floors (FloorDamage).
 */
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    public class PowerupAndDamageTests
    {
        [Fact]
        public void PowerupLookedUpByThingType()
        {
            PowerupDef d = PowerupDef.ByType[2025];
            Assert.Equal(PowerupKind.RadiationSuit, d.Kind);
            Assert.Equal("SUIT", d.Sprite);
            Assert.Equal(6, PowerupDef.All.Count);
        }

        [Fact]
        public void BlastDamageFallsOffWithDistance()
        {
            Assert.Equal(128, BarrelRules.DamageAt(10, -5, 20, 128));    // inside the target's radius
            Assert.Equal(48, BarrelRules.DamageAt(30, -100, 20, 128));   // the larger axis counts
            Assert.Equal(0, BarrelRules.DamageAt(148, 0, 20, 128));      // beyond the blast
        }

        [Fact]
        public void FloorDamageWithAndWithoutSuit()
        {
            FloorDamage f;
            Assert.False(FloorDamage.For(9, out f));
            Assert.True(FloorDamage.For(5, out f));
            Assert.Equal(10, f.Tick(false, 0));
            Assert.Equal(0, f.Tick(true, 0));
            Assert.False(f.ExitBelow11);
            Assert.True(FloorDamage.For(16, out f));
            Assert.Equal(20, f.Tick(true, 4));    // the strongest floors leak through the suit
            Assert.Equal(0, f.Tick(true, 5));
            Assert.True(FloorDamage.For(11, out f));
            Assert.True(f.ExitBelow11);
            Assert.Equal(20, f.Tick(true, 255));
        }
    }
}
