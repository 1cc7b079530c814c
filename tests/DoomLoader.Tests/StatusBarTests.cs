/*
 * The status bar drawn from the WAD's graphics (StatusBar.Render, BottomUp).
 */
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// Renders the status bar twice from freedoom2's graphics, once with the default state and once
    /// with health 57 and 300 cells. It then checks that every pixel whose colour changed lies
    /// inside the health digits or the cells counter, and that both regions changed.
    /// </summary>
    public class StatusBarTests
    {
        [Fact]
        public void BarChangesWhereItsNumbersChange()
        {
            var wad = new WadFile("/usr/share/games/doom/freedoom2.wad");
            var bar = new StatusBar(new DoomTextures(wad), new DoomPalette(wad));
            Assert.True(bar.Usable);
            var s = new StatusBarState();
            bar.Render(s);
            // Cloned so the first frame's bytes survive the second Render and BottomUp.
            byte[] before = (byte[])bar.BottomUp(new byte[StatusBar.Width * StatusBar.Height * 4]).Clone();
            s.Health = 57;      // big digits ending at x 90
            s.Ammo[3] = 300;    // cells: small digits ending at x 288, y 23
            bar.Render(s);
            byte[] after = bar.BottomUp(new byte[before.Length]);

            bool health = false, cells = false;
            for (int i = 0; i < before.Length; i += 4)
            {
                if (before[i] == after[i] && before[i + 1] == after[i + 1] && before[i + 2] == after[i + 2]) continue;
                // Rows are stored bottom-up, so buffer row r is screen row Height - 1 - r, with y
                // counted from the top of the bar.
                int x = i / 4 % StatusBar.Width, y = StatusBar.Height - 1 - i / 4 / StatusBar.Width;
                bool inHealth = x >= 48 && x < 90, inCells = x >= 276 && x < 288 && y >= 23 && y < 29;
                Assert.True(inHealth || inCells, "changed pixel at " + x + "," + y);
                health |= inHealth; cells |= inCells;
            }
            Assert.True(health && cells);
        }
    }
}
