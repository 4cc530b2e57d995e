// Stand-in for the Unity engine API (not Unity): textures hold real pixel arrays (RGBA bytes, bottom row first); the
// screen holds what the cameras cleared it to (blank when headless); PNG/JPG encoding and PNG reading hand on to the
// StbImageWriteSharp and StbImageSharp packages.
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>
    /// Each texture keeps its pixels in an RGBA byte array made on first use. ReadPixels,
    /// Graphics.Blit and screenshots copy into or fill these arrays. A null source stands for the
    /// screen, where every pixel is Camera.Shown. The writers here keep alpha at 255 in textures
    /// without alpha.
    /// </summary>
    public class Texture : Object
    {
        internal byte[] pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        internal virtual bool HasAlpha => true;
        internal byte[] Pixels => pixels ??= new byte[width * height * 4];

        internal static byte Byte(float v) => (byte)(Mathf.Clamp01(v) * 255f + 0.5f);

        internal void Fill(Color c)
        {
            var to = Pixels;
            byte r = Byte(c.r), g = Byte(c.g), b = Byte(c.b), a = HasAlpha ? Byte(c.a) : (byte)255;
            for (int i = 0; i < to.Length; i += 4) { to[i] = r; to[i + 1] = g; to[i + 2] = b; to[i + 3] = a; }
        }

        // Copies a w x h block from (sx, sy) of src (null: the screen, of one colour) into (dx, dy) of this texture,
        // clipped to both.
        internal void CopyFrom(Texture src, int sx, int sy, int w, int h, int dx, int dy)
        {
            var to = Pixels;
            Color32 screen = Camera.Shown;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = dx + x, ty = dy + y, fx = sx + x, fy = sy + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    int t = (ty * width + tx) * 4;
                    bool inside = fx >= 0 && fy >= 0 && fx < (src != null ? src.width : Screen.width) && fy < (src != null ? src.height : Screen.height);
                    if (inside && src != null) Array.Copy(src.Pixels, (fy * src.width + fx) * 4, to, t, 4);
                    else if (inside) { to[t] = screen.r; to[t + 1] = screen.g; to[t + 2] = screen.b; to[t + 3] = screen.a; }
                    else Array.Clear(to, t, 4);
                    if (!HasAlpha) to[t + 3] = 255;
                }
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new byte[width * height * 4];
            if (!HasAlpha) for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        }

        readonly TextureFormat format;
        internal override bool HasAlpha => format != TextureFormat.RGB24;
        // A 4x4 white texture, shared.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(white.pixels, (byte)255);
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are skipped here, unlike Unity, which clamps or
            // repeats them according to wrapMode.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int i = (y * width + x) * 4;
            pixels[i] = Byte(color.r); pixels[i + 1] = Byte(color.g); pixels[i + 2] = Byte(color.b);
            pixels[i + 3] = HasAlpha ? Byte(color.a) : (byte)255;
        }
        public Color32[] GetPixels32()
        {
            var result = new Color32[width * height];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Color32(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]);
            return result;
        }

        /// <summary>
        /// Does nothing here, since SetPixel already writes the array that reading and encoding
        /// use. makeNoLongerReadable is ignored, whereas Unity would drop the readable copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Reads from RenderTexture.active, or from the screen.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
            => CopyFrom(RenderTexture.active, (int)source.x, (int)source.y, (int)source.width, (int)source.height, destX, destY);

        public byte[] EncodeToPNG() => Encode(s => new ImageWriter().WritePng(Rows(HasAlpha ? 4 : 3), width, height, HasAlpha ? ColorComponents.RedGreenBlueAlpha : ColorComponents.RedGreenBlue, s));
        public byte[] EncodeToJPG(int quality = 75) => Encode(s => new ImageWriter().WriteJpg(Rows(3), width, height, ColorComponents.RedGreenBlue, s, quality));

        byte[] Encode(Action<Stream> write)
        {
            using var stream = new MemoryStream();
            write(stream);
            return stream.ToArray();
        }
        // The image top row first, with the given number of channels.
        byte[] Rows(int channels)
        {
            var result = new byte[width * height * channels];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Array.Copy(pixels, (y * width + x) * 4, result, ((height - 1 - y) * width + x) * channels, channels);
            return result;
        }

        // A Resources PNG file as an RGBA32 texture named after the file.
        internal static Texture2D FromPng(string name, byte[] data)
        {
            var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var texture = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, true) { name = name };
            int row = image.Width * 4;
            for (int y = 0; y < image.Height; y++) Array.Copy(image.Data, (image.Height - 1 - y) * row, texture.pixels, y * row, row);
            return texture;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() { _ = Pixels; return true; }
        public bool IsCreated() => pixels != null;
        public void Release() => pixels = null;

        /// <summary>
        /// Always makes a new texture, and ReleaseTemporary destroys it, unlike Unity, which reuses
        /// textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var texture = new RenderTexture(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
            texture.Create();
            return texture;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            temp.Release();
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into dest (null: the screen, which keeps nothing).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest && source) dest.CopyFrom(source, 0, 0, source.width, source.height, 0, 0);
        }
        // No shader runs headless: a material pass draws nothing.
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            Rendering.LightProbeUsage lightProbeUsage) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera,
            Rendering.LightProbeUsage lightProbeUsage) { }
    }

    public static class GL
    {
        // The Null device keeps the OpenGL clip-space convention.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class ScreenCapture
    {
        // The screen: a Screen.width x Screen.height image of the colour the cameras cleared it to.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            shot.Fill(Camera.Shown);
            return shot;
        }
        /// <summary>
        /// Writes the file at once, whereas Unity writes the capture at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(Texture2D tex, int quality) => tex.EncodeToJPG(quality);
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32, Default = 7, DefaultHDR = 9, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear }
}
