using System;

namespace DoomLoader.Doom
{
    // Decodes DMX sound lumps (DS* entries): an 8-byte header
    // { u16 format=3, u16 sampleRate, u32 length, 16 zero, pcm8 data, 16 zero }.
    public static class DoomSound
    {
        public static float[] Decode(byte[] d, out int sampleRate)
        {
            sampleRate = 11025;
            if (d == null || d.Length < 8 || (d[0] | (d[1] << 8)) != 3)
                return null;
            sampleRate = d[2] | (d[3] << 8);
            int len = BitConverter.ToInt32(d, 4);
            int start = 8, end = Math.Min(d.Length, 8 + len);
            if (len > 32) { start += 16; end -= 16; }   // strip the pad bytes
            if (end <= start) return null;
            var s = new float[end - start];
            for (int i = 0; i < s.Length; i++)
                s[i] = (d[start + i] - 128) / 128f;
            return s;
        }
    }
}
