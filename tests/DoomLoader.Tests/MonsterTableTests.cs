/*
 * The classic monster table and the frame-step strings it is written in.
 */
using System.Linq;
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    public class MonsterTableTests
    {
        static string Frames(FrameStep[] s) { return new string(s.Select(f => f.Frame).ToArray()); }

        [Fact]
        public void FrameStepsParseLettersTicsAndMarks()
        {
            FrameStep[] s = FrameStep.Parse("AB4*!, C-1,D0");
            Assert.Equal("ABCD", Frames(s));
            Assert.Equal(new[] { (4, true, true), (4, true, true), (-1, false, false), (0, false, false) }, s.Select(f => (f.Tics, f.Bright, f.Action)));
            Assert.Empty(FrameStep.Parse(""));
        }

        [Fact]
        public void EveryMonsterHasClassicFramesInTheSprites()
        {
            var sprites = new SpriteIndex(new WadFile(Iwad.Doom2));
            Assert.Equal(MonsterDef.All.Select(m => m.DoomType).OrderBy(t => t), ClassicDef.ByType.Keys.OrderBy(t => t));
            foreach (ClassicDef d in ClassicDef.ByType.Values)
                Assert.All(d.Look.Concat(d.Chase).Concat(d.Pain), f => Assert.True(sprites.TryGet(d.Sprite, f.Frame, 1, out _), d.Sprite + f.Frame));
        }

        [Fact]
        public void EveryMonsterActsInEachOfItsAttacks()
        {
            foreach (ClassicDef d in ClassicDef.ByType.Values)
                Assert.All(new[] { d.Melee, d.Missile }.Where(s => s != null), s => Assert.Contains(s, f => f.Action));
            Assert.Equal(3, ClassicDef.ByType[64].Missile.Count(f => f.Action));   // the arch-vile's sound, flame and blast
            Assert.Equal(4, ClassicDef.ByType[67].Missile.Count(f => f.Action));   // the mancubus' raise and three volleys
            Assert.Contains(ClassicDef.ByType[71].Death, f => f.Action);           // the pain elemental's dying spit
            // The arch-vile's reach of 14 * 64 counts past its 192 units less, so it may fire at 1000 and not at 1100.
            Assert.Equal(new[] { 200, 256 }, new[] { 1000.0, 1100.0 }.Select(ClassicDef.ByType[64].MissileThreshold));
        }

        [Fact]
        public void SeveralLettersMakeOneStepEachAndRaiseReversesDeath()
        {
            ClassicDef demon = ClassicDef.ByType[3002], spectre = ClassicDef.ByType[58];
            Assert.Equal("AABBCCDD", Frames(demon.Chase));
            Assert.All(demon.Chase, f => Assert.Equal(4, f.Tics));
            Assert.Equal(new[] { false, true }, new[] { demon.Shadow, spectre.Shadow });
            // Raise plays the death frames backwards from the one before the corpse.
            Assert.Equal("MLKJI", Frames(demon.Raise));
            Assert.All(new[] { 16, 7, 3006, 71, 64 }, t => Assert.True(ClassicDef.ByType[t].NoRaise));
        }
    }
}
