/*
 * Loads Doom WAD files into one combined lump directory: the first file through the constructor,
 * and further files through AddPwad, each appended after the last. Every lump keeps a reference to
 * its file's whole byte array. Lookups such as Find scan from the end, so a lump added later
 * shadows an earlier one with the same name. Static helpers check a file's type or list its maps
 * without building a WadFile. Map detection everywhere treats any lump directly followed by THINGS
 * as a map marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DoomLoader.Doom
{
    /// <summary>
    /// Offset and Size locate the lump's bytes inside Source, which holds the complete contents of
    /// the file the lump came from and is shared by every lump of that file. Index counts across
    /// the combined list of all files, not within one file.
    /// </summary>
    public sealed class Lump
    {
        public string Name;
        public int Offset;
        public int Size;
        public int Index;          // position in directory
        internal byte[] Source;    // backing file
    }

    /// <summary>
    /// Reads the directory of an IWAD or PWAD. Later lumps override earlier
    /// ones, which is how PWADs replace sprites, patches and maps.
    /// </summary>
    public sealed class WadFile
    {
        public readonly string Path;
        public readonly bool IsIwad;
        public readonly List<Lump> Lumps = new();
        public readonly List<string> Files = new();      // every file loaded, in order
        /// <summary>
        /// Filled only by AddPwad, so maps from the constructor's file never appear here.
        /// </summary>
        public readonly List<string> PwadMaps = new();   // maps contributed by PWADs (PWAD order)

        public WadFile(string path)
        {
            Path = path;
            // Append throws InvalidOperationException for a file that is too small or malformed,
            // so a WadFile never exists without its first file loaded.
            IsIwad = Append(path) == "IWAD";
        }

        /// <summary>Which files, in order — identifies this exact blend.</summary>
        public string Key => string.Join("|", Files.ToArray());

        /// <summary>Map names from a file's directory, in lump order.</summary>
        public static List<string> ListMaps(string path)
        {
            var names = new List<string>();
            // Any I/O or format exception ends the scan and returns whatever names were collected
            // up to that point.
            try
            {
                using var fs = File.OpenRead(path);
                using var r = new BinaryReader(fs);
                // Reads only the 12-byte header and the directory, never the lump data.
                if (fs.Length < 12) return names;
                r.ReadBytes(4);
                int count = r.ReadInt32();
                int offset = r.ReadInt32();
                // The bound is computed in long so that a huge count or offset cannot wrap round
                // and pass. Example: directory offset 100 with 3 entries needs a file of at least
                // 148 bytes.
                if (count <= 0 || offset < 0 || (long)offset + (long)count * 16 > fs.Length) return names;
                fs.Position = offset;
                var dir = r.ReadBytes(count * 16);
                string prev = null;
                for (int i = 0; i < count; i++)
                {
                    string name = ReadName(dir, i * 16 + 8);
                    // A name is recorded the first time it appears right before THINGS; later
                    // repeats are skipped.
                    if (name == "THINGS" && prev != null && !names.Contains(prev))
                        names.Add(prev);
                    prev = name;
                }
            }
            catch (Exception) { }
            return names;
        }

        /// <summary>"IWAD" or "PWAD", or null if this isn't a WAD at all.</summary>
        public static string Kind(string path)
        {
            try
            {
                using var fs = File.OpenRead(path);
                var header = new byte[4];
                // Returns null for a file shorter than 4 bytes, for any other tag, or for any
                // exception while opening or reading.
                if (fs.Read(header, 0, 4) < 4) return null;
                string kind = Encoding.ASCII.GetString(header);
                return kind == "IWAD" || kind == "PWAD" ? kind : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Add the lumps of another file on top. Later wins, which is exactly
        /// how Doom merges a PWAD: whatever it defines replaces the IWAD.
        /// </summary>
        public void AddPwad(string path)
        {
            // Only the lumps appended by this call are scanned, so maps from earlier files are not
            // added here; each name is kept once, in first-seen order.
            int before = Lumps.Count;
            Append(path);
            // Maps are marker + THINGS.
            for (int i = before; i + 1 < Lumps.Count; i++)
                if (Lumps[i + 1].Name == "THINGS" && !PwadMaps.Contains(Lumps[i].Name))
                    PwadMaps.Add(Lumps[i].Name);
        }

        string Append(string path)
        {
            // The whole file is read into memory and kept as the Source of every one of its lumps.
            var data = File.ReadAllBytes(path);
            if (data.Length < 12)
                throw new InvalidOperationException("File too small to be a WAD: " + path);

            string kind = Encoding.ASCII.GetString(data, 0, 4);
            if (kind != "IWAD" && kind != "PWAD")
                throw new InvalidOperationException("Not a WAD (header '" + kind + "'): " + path);

            // The header is a 4-byte tag followed by the lump count and the directory offset as
            // 32-bit ints; each directory entry is 16 bytes: offset, size, then an 8-byte name.
            int count = BitConverter.ToInt32(data, 4);
            int dir = BitConverter.ToInt32(data, 8);
            if (count < 0 || dir < 0 || (long)dir + (long)count * 16 > data.Length)
                throw new InvalidOperationException("Bad WAD directory: " + path);
            int first = Lumps.Count;
            for (int i = 0; i < count; i++)
            {
                int p = dir + i * 16;
                int offset = BitConverter.ToInt32(data, p);
                int size = BitConverter.ToInt32(data, p + 4);
                // A bad entry takes the earlier entries of the same file back out of Lumps before
                // it throws, and the file is then not recorded in Files.
                if (offset < 0 || size < 0 || (long)offset + size > data.Length)
                {
                    Lumps.RemoveRange(first, Lumps.Count - first);
                    throw new InvalidOperationException("Bad lump entry " + i + " in WAD: " + path);
                }
                Lumps.Add(new Lump
                {
                    Offset = offset,
                    Size   = size,
                    Name   = ReadName(data, p + 8),
                    Index  = Lumps.Count,
                    Source = data
                });
            }
            Files.Add(path);
            return kind;
        }

        /// <summary>
        /// Reads up to 8 bytes, stopping at a NUL, and uppercases the result; unlike ReadName9 in
        /// TextureAnimations, it does not trim.
        /// </summary>
        public static string ReadName(byte[] data, int offset)
        {
            int len = 0;
            while (len < 8 && data[offset + len] != 0) len++;
            return Encoding.ASCII.GetString(data, offset, len).ToUpperInvariant();
        }

        public Lump Find(string name)
        {
            // Stored names are already uppercase from ReadName, so uppercasing the query makes the
            // lookup case-insensitive. Example: if the base file and an add-on both hold PLAYPAL,
            // the add-on's entry is returned.
            name = name.ToUpperInvariant();
            // Last one wins (PWAD overrides).
            for (int i = Lumps.Count - 1; i >= 0; i--)
                if (Lumps[i].Name == name) return Lumps[i];
            return null;
        }

        public byte[] Read(Lump lump)
        {
            // Copies into a fresh array, so changes made by the caller never touch the shared file
            // bytes.
            var data = new byte[lump.Size];
            Buffer.BlockCopy(lump.Source, lump.Offset, data, 0, lump.Size);
            return data;
        }

        public byte[] Read(string name)
        {
            var lump = Find(name);
            // Returns null for a missing name; TextureAnimations relies on this to choose its
            // fallback.
            return lump == null ? null : Read(lump);
        }

        // Lumps between a start and an end marker; the doubled-letter form of a
        // marker (SS_START, FF_END) counts too.
        public List<Lump> Between(string startSuffix, string endSuffix)
        {
            // Example: Between("S_START", "S_END") also matches SS_START and SS_END. The inside
            // flag carries over from one file's lumps to the next. Zero-size lumps are dropped,
            // and names are compared exactly, so the suffixes must be uppercase.
            var result = new List<Lump>();
            bool inside = false;
            foreach (var lump in Lumps)
            {
                if (lump.Name == startSuffix || lump.Name == startSuffix.Substring(0, 1) + startSuffix)
                { inside = true; continue; }              // skip the marker itself
                if (lump.Name == endSuffix || lump.Name == endSuffix.Substring(0, 1) + endSuffix)
                { inside = false; continue; }
                if (inside && lump.Size != 0) result.Add(lump);
            }
            return result;
        }

        public List<string> MapNames()
        {
            // Scans every file's lumps, the base file included, listing each name once in order of
            // first appearance.
            var names = new List<string>();
            for (int i = 0; i + 1 < Lumps.Count; i++)
            {
                if (Lumps[i + 1].Name == "THINGS" && !names.Contains(Lumps[i].Name))
                    names.Add(Lumps[i].Name);
            }
            return names;
        }
    }
}
