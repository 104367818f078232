// Stand-in for Unity's ImageConversion.LoadImage: decodes a PNG (8-bit grey, RGB, grey+alpha or
// RGBA, not interlaced) into a texture, bottom row first as Unity keeps pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Unity's LoadImage also takes JPG and palette, 16-bit and interlaced PNG data. Here those
        /// return false and leave the texture unchanged, and chunk CRCs go unchecked.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return false;
                int pos = 8, w = 0, h = 0, channels = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (type == "IHDR")
                    {
                        w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                        h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                        if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                        switch (data[body + 9]) { case 0: channels = 1; break; case 2: channels = 3; break; case 4: channels = 2; break; case 6: channels = 4; break; default: return false; }
                    }
                    else if (type == "IDAT") idat.Write(data, body, len);
                    else if (type == "IEND") break;
                    pos = body + len + 4;
                }
                if (w <= 0 || h <= 0) return false;
                // zlib: two header bytes, then deflate.
                idat.Position = 2;
                var raw = new MemoryStream();
                using (var z = new DeflateStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var cur = new byte[stride];
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int filter = bytes[y * (stride + 1)];
                    Array.Copy(bytes, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                        cur[i] = (byte)(cur[i] + add);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        byte r = cur[o], g = channels >= 3 ? cur[o + 1] : cur[o], bl = channels >= 3 ? cur[o + 2] : cur[o];
                        byte al = channels == 4 ? cur[o + 3] : channels == 2 ? cur[o + 1] : (byte)255;
                        px[(h - 1 - y) * w + x] = new Color32(r, g, bl, al);
                    }
                    var t = prev; prev = cur; cur = t;
                }
                tex.Reinitialize(w, h);
                tex.SetPixels32(px);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
