// Stand-in for the Unity engine's textures, materials, renderers and cameras. Textures hold their
// pixels in memory, one level without the mip chain; PNG files are written and read with
// StbImageWriteSharp and StbImageSharp, and DXT blocks are made with BCnEncoder.Net. The renderer
// is not rebuilt: Camera.Render draws nothing, so a render target keeps the pixels it was created
// with.
using System;
using System.Collections.Generic;
using System.IO;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum TextureWrapMode
    {
        Repeat
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        TextureFormat m_format;
        byte[] m_data;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_format = textureFormat;
            m_data = new byte[raw_size(width, height, textureFormat)];
        }

        public TextureFormat format
        {
            get { return m_format; }
        }

        static int raw_size(int width, int height, TextureFormat format)
        {
            int blocks = ((width + 3) / 4) * ((height + 3) / 4);
            switch (format)
            {
                case TextureFormat.RGB24: return width * height * 3;
                case TextureFormat.RGBA32: return width * height * 4;
                case TextureFormat.DXT1: return blocks * 8;
                case TextureFormat.DXT5: return blocks * 16;
            }
            throw new ArgumentException("Unsupported texture format " + format);
        }

        int bytes_per_pixel()
        {
            return m_format == TextureFormat.RGB24 ? 3 : 4;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int bpp = bytes_per_pixel();
            for (int y = 0; y < (int)source.height; ++y)
            {
                int src = (((int)source.y + y) * rt.width + (int)source.x) * 4;
                int dst = ((destY + y) * width + destX) * bpp;
                for (int x = 0; x < (int)source.width; ++x, src += 4)
                {
                    for (int c = 0; c < bpp; ++c)
                    {
                        m_data[dst++] = rt.pixels[src + c];
                    }
                }
            }
        }

        /// <summary>
        /// Empty here, since the pixels live only in m_data; Unity uploads the changed pixels to
        /// the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public byte[] EncodeToPNG()
        {
            var components = m_format == TextureFormat.RGB24 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(m_data, width, height, components, stream);
                return stream.ToArray();
            }
        }

        public bool LoadImage(byte[] data)
        {
            var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            m_format = TextureFormat.RGBA32;
            m_data = image.Data;
            // Never false here; Unity returns false when the data is not a readable image.
            return true;
        }

        public void Compress(bool highQuality)
        {
            bool has_alpha = m_format == TextureFormat.RGBA32;
            var encoder = new BcEncoder(has_alpha ? CompressionFormat.Bc3 : CompressionFormat.Bc1);
            encoder.OutputOptions.GenerateMipMaps = false;
            encoder.OutputOptions.Quality = highQuality ? CompressionQuality.Balanced : CompressionQuality.Fast;
            int mip_width;
            int mip_height;
            m_data = encoder.EncodeToRawBytes(m_data, width, height, has_alpha ? PixelFormat.Rgba32 : PixelFormat.Rgb24, 0, out mip_width, out mip_height);
            m_format = has_alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        public byte[] GetRawTextureData()
        {
            return (byte[])m_data.Clone();
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length != raw_size(width, height, m_format))
            {
                throw new ArgumentException("LoadRawTextureData: the data does not fit the texture's size and format.");
            }
            m_data = (byte[])data.Clone();
        }

        internal override void on_destroy()
        {
            m_data = null;
        }
    }

    public struct RenderTextureDescriptor
    {
        public Rendering.TextureDimension dimension;
        public int width;
        public int height;
        public int depthBufferBits;
        public int volumeDepth;
        public int msaaSamples;
        public RenderTextureFormat colorFormat;
        public bool sRGB;
        public bool useMipMap;
        public bool autoGenerateMips;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(RenderTextureDescriptor desc)
        {
            // Only the size is kept; Unity also applies the descriptor's format, depth buffer,
            // MSAA and mip settings.
            width = desc.width;
            height = desc.height;
        }

        public static RenderTexture active { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        // RGBA, four bytes a pixel, while created.
        internal byte[] pixels { get; private set; }

        public bool Create()
        {
            pixels = new byte[width * height * 4];
            return true;
        }

        public void Release()
        {
            pixels = null;
        }

        internal override void on_destroy()
        {
            Release();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // rect and pivot are ignored here; a Unity sprite covers the given rectangle of the
            // texture around that pivot.
            return new Sprite { texture = texture, name = texture.name };
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Never null here; Unity returns null for a shader name it cannot find.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader is ignored in this stub; a Unity material is bound to it.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public Texture mainTexture { get; set; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            m_colors[name] = value;
        }

        public Color GetColor(string name)
        {
            Color value;
            m_colors.TryGetValue(name, out value);
            return value;
        }

        internal void copy_to(MaterialPropertyBlock dest)
        {
            dest.m_colors.Clear();
            foreach (var pair in m_colors)
            {
                dest.m_colors[pair.Key] = pair.Value;
            }
        }
    }

    // The block's values are copied in and out, as Unity does.
    public class MeshRenderer : Component
    {
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.copy_to(m_block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            m_block.copy_to(dest);
        }
    }

    public class Camera : Component
    {
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2
    }
}
