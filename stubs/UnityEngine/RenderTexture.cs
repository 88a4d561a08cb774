// Stand-in for the Unity engine (UnityEngine): textures keep their pixels in memory; PNG encoding is real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        RHalf = 15
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public class Texture : Object
    {
        internal int _width, _height;

        public virtual int width => _width;
        public virtual int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        // What the texture would take in video memory: the sum over the live textures.
        public static ulong currentTextureMemory
        {
            get
            {
                ulong sum = 0;
                foreach (Texture t in Resources.FindObjectsOfTypeAll<Texture>())
                    if (t != null) sum += t.MemoryBytes();
                return sum;
            }
        }

        internal virtual ulong MemoryBytes() => (ulong)Math.Max(0, _width) * (ulong)Math.Max(0, _height) * 4UL;
    }

    public class Texture2D : Texture
    {
        static Texture2D _white, _normal;

        Color[] _pixels;
        TextureFormat _format;
        bool _mipChain;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            _width = width;
            _height = height;
            _format = textureFormat;
            _mipChain = mipChain;
            // A fresh texture is blank: opaque black.
            _pixels = new Color[width * height];
            var black = new Color(0f, 0f, 0f, 1f);
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = black;
        }

        public static Texture2D whiteTexture => _white != null ? _white : (_white = Solid("UnityWhite", new Color(1f, 1f, 1f, 1f)));

        // The engine's flat normal map: (0.5, 0.5, 1) in tangent space.
        public static Texture2D normalTexture => _normal != null ? _normal : (_normal = Solid("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f)));

        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = c;
            return t;
        }

        internal Color[] PixelsRaw => _pixels;

        internal override ulong MemoryBytes()
        {
            ulong bpp = _format == TextureFormat.RHalf ? 2UL : 4UL;
            ulong b = (ulong)_width * (ulong)_height * bpp;
            return _mipChain ? b * 4UL / 3UL : b;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height)
            {
                // Out of range wraps or clamps by the wrap mode, as the engine does.
                if (wrapMode == TextureWrapMode.Repeat) { x = ((x % _width) + _width) % _width; y = ((y % _height) + _height) % _height; }
                else { x = Math.Clamp(x, 0, _width - 1); y = Math.Clamp(y, 0, _height - 1); }
            }
            _pixels[y * _width + x] = Stored(color);
        }

        // Nothing is drawn on the stand-in, so what is read from any target is clear.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && destY + y < _height; y++)
                for (int x = 0; x < (int)source.width && destX + x < _width; x++)
                    _pixels[(destY + y) * _width + destX + x] = Stored(new Color(0f, 0f, 0f, 0f));
        }

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            if (colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the array given.");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Stored(colors[i]);
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            if (colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the array given.");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Stored(Mesh.ToColor(colors[i]));
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (miplevel != 0) return;
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > _width || y + blockHeight > _height)
                throw new ArgumentException("Texture2D.SetPixels32: block is outside the texture.");
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the array given.");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    _pixels[(y + j) * _width + x + i] = Stored(Mesh.ToColor(colors[j * blockWidth + i]));
        }

        // Raw data in the texture's own format, rows bottom first, mip level 0 at the start.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (mipLevel != 0) return;
            byte[] bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex)).ToArray();
            int bpp = _format == TextureFormat.RHalf ? 2 : 4;
            int n = _width * _height;
            if (bytes.Length < n * bpp) throw new ArgumentException("Texture2D.SetPixelData: size of data to be filled was larger than the array given.");
            for (int i = 0; i < n; i++)
            {
                if (_format == TextureFormat.RHalf)
                    _pixels[i] = new Color((float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(bytes, i * 2)), 0f, 0f, 1f);
                else
                    _pixels[i] = new Color(bytes[i * 4] / 255f, bytes[i * 4 + 1] / 255f, bytes[i * 4 + 2] / 255f, bytes[i * 4 + 3] / 255f);
            }
        }

        // Uploading to a GPU: there is none, the pixels stay where they are.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // The value as the texture's format can hold it.
        Color Stored(Color c)
        {
            if (_format == TextureFormat.RHalf) return new Color((float)(Half)c.r, 0f, 0f, 1f);
            return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
        }

        static float Q(float f) => (float)Math.Round(Math.Clamp(f, 0f, 1f) * 255f) / 255f;

        internal override Object CloneObject()
        {
            var t = new Texture2D(_width, _height, _format, _mipChain)
            {
                name = name, filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel
            };
            Array.Copy(_pixels, t._pixels, _pixels.Length);
            return t;
        }
    }

    public class RenderTexture : Texture
    {
        bool _created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width;
            _height = height;
            Depth = depth;
            Format = format;
        }

        internal int Depth;
        internal RenderTextureFormat Format;

        public int antiAliasing { get; set; } = 1;

        // The target ReadPixels reads; null is the screen.
        public static RenderTexture active { get; set; }

        public bool Create()
        {
            _created = _width > 0 && _height > 0;
            return _created;
        }

        public bool IsCreated() => _created;

        public void Release() => _created = false;

        internal override ulong MemoryBytes()
        {
            if (!_created) return 0;
            ulong color = 4UL;
            ulong depth = Depth > 0 ? 4UL : 0UL;
            return (ulong)_width * (ulong)_height * (color * (ulong)Math.Max(1, antiAliasing) + depth);
        }
    }

    public class Cubemap : Texture
    {
    }

    public sealed class Sprite : Object
    {
    }

    public static class ImageConversion
    {
        // 8-bit RGBA PNG of the texture's pixels, top row first as PNG wants (the texture's row 0 is the bottom).
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            Color[] px = tex.PixelsRaw;
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0; // filter: none
                for (int x = 0; x < w; x++)
                {
                    Color c = px[y * w + x];
                    raw[o++] = Byte(c.r); raw[o++] = Byte(c.g); raw[o++] = Byte(c.b); raw[o++] = Byte(c.a);
                }
            }
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var zs = new ZLibStream(ms, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                z = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                BigEndian(ihdr, 0, (uint)w);
                BigEndian(ihdr, 4, (uint)h);
                ihdr[8] = 8;  // bit depth
                ihdr[9] = 6;  // colour type: RGBA
                ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", z);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static byte Byte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint[] _crcTable;

        static uint Crc(byte[] b, int at, int n, uint crc)
        {
            if (_crcTable == null)
            {
                var t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[i] = c;
                }
                _crcTable = t;
            }
            for (int i = 0; i < n; i++) crc = _crcTable[(crc ^ b[at + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
