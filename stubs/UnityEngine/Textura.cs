// Stand-in for the Unity engine (UnityEngine): textures that hold their pixels (row 0 at the
// bottom, as in Unity), render textures, Graphics.Blit, sprites, meshes, materials and renderers.
// PNG/JPEG decoding goes to StbImageSharp and PNG encoding to StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        internal int largura, altura;
        public virtual int width { get => largura; set => largura = value; }
        public virtual int height { get => altura; set => altura = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public bool isReadable { get; internal set; } = true;

        internal void Dimensionar(int w, int h)
        {
            largura = w; altura = h;
            pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Dimensionar(width, height);
        }
        public TextureFormat format { get; private set; }

        static Texture2D branca;
        public static Texture2D whiteTexture
        {
            get
            {
                if (branca == null)
                {
                    branca = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < branca.pixels.Length; i++) branca.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return branca;
            }
        }

        public bool Reinitialize(int width, int height) { Dimensionar(width, height); return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color32[])colors.Clone();
        }
        public Color[] GetPixels() => GetPixels(0, 0, largura, altura);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > largura || y + blockHeight > altura)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = pixels[(y + j) * largura + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, largura, altura, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    pixels[(y + j) * largura + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>
        /// Out-of-range coordinates are clamped here whatever wrapMode holds, where Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, altura - 1) * largura + Mathf.Clamp(x, 0, largura - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < largura && y < altura) pixels[y * largura + x] = c; }
        /// <summary>
        /// Nothing is uploaded in this stub, as pixels live only in the managed array; in Unity,
        /// Apply copies changed pixels to the GPU, and makeNoLongerReadable also frees the CPU
        /// copy, which this stub keeps.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        /// <summary>Copies a block of the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture");
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < rt.largura && sy < rt.altura && dx < largura && dy < altura)
                        pixels[dy * largura + dx] = rt.pixels[sy * rt.largura + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { Dimensionar(width, height); }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        /// <summary>
        /// Temporary textures here are new on every GetTemporary and destroyed on release, where
        /// Unity keeps released ones in a pool for later GetTemporary calls to reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            // Each target pixel takes the nearest source pixel by integer scaling, where Unity
            // draws through a shader that follows the filter mode; a null target here means no
            // work, while in Unity it means the screen.
            for (int y = 0; y < dest.altura; y++)
                for (int x = 0; x < dest.largura; x++)
                {
                    int sx = source.largura == 0 ? 0 : x * source.largura / dest.largura;
                    int sy = source.altura == 0 ? 0 : y * source.altura / dest.altura;
                    dest.pixels[y * dest.largura + x] = source.pixels.Length == 0 ? default : source.pixels[sy * source.largura + sx];
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes into the texture, resizing it to the image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // The texture keeps the format it was built with, where Unity's LoadImage switches it
            // to RGB24 for JPEG and ARGB32 for PNG.
            tex.Dimensionar(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            tex.isReadable = !markNonReadable;
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var dados = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = tex.pixels[(h - 1 - y) * w + x];
                    int o = (y * w + x) * 4;
                    dados[o] = c.r; dados[o + 1] = c.g; dados[o + 2] = c.b; dados[o + 3] = c.a;
                }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(dados, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader in this stub, while Unity's Shader.Find returns null when
        /// no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; color = source.color; name = source.name; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material proprio;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>The renderer's own copy of its material, made on first use as in Unity.</summary>
        public Material material
        {
            get
            {
                if (proprio == null && sharedMaterial != null) { proprio = new Material(sharedMaterial); sharedMaterial = proprio; }
                return proprio;
            }
            set { proprio = value; sharedMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }
}
