/*
 * Finding the Steam copies' WADs (SteamLocator.FindWads) in a Steam folder laid out in a temporary home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DoomLoader.Doom;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// Builds a fake Steam tree under a fresh temporary HOME, with a libraryfolders.vdf that names
    /// the main folder and a second library. It points HOME there and expects FindWads to return
    /// the WADs from both libraries and to report the second library. HOME is restored and the tree
    /// deleted afterwards, even if an assertion fails.
    /// </summary>
    public class SteamLocatorTests
    {
        [Fact]
        public void FindsWadsInSteamAndItsOtherLibraries()
        {
            string home = Path.Combine(Path.GetTempPath(), "steamhome" + Guid.NewGuid().ToString("N"));
            string steam = Path.Combine(home, ".steam", "steam"), other = Path.Combine(home, "games", "SteamLibrary");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            // A minimal libraryfolders.vdf with two entries: 0 for the main Steam folder and 1 for
            // the other library.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + other + "\"\n\t}\n}\n");
            foreach (string f in new[] { Path.Combine(steam, "steamapps", "common", "Doom 2", "base", "DOOM2.WAD"),
                Path.Combine(other, "steamapps", "common", "Final Doom", "base", "TNT.WAD"),
                Path.Combine(other, "steamapps", "common", "Other Game", "x.wad") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "IWAD");
            }
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            try
            {
                Environment.SetEnvironmentVariable("HOME", home);
                string library;
                List<string> wads = SteamLocator.FindWads(out library);
                // Only the two WADs under a base folder come back, DOOM2.WAD before TNT.WAD.
                // x.wad, which sits directly under Other Game, is not returned.
                Assert.Equal(new[] { "DOOM2.WAD", "TNT.WAD" }, wads.Select(Path.GetFileName));
                Assert.Contains(other, library);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Directory.Delete(home, true);
            }
        }
    }
}
