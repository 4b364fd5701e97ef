// Stand-in for the game engine's API: Texture, Texture2D (a pixel buffer; PNG/JPG through System.Drawing), RenderTexture, WebCamTexture, Sprite.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine {
	public enum TextureFormat {
		Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
		RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20
	}

	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

	public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

	public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RFloat = 14 }

	public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

	public class Texture : Object {
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		public int anisoLevel { get; set; } = 1;

		/// <summary>
		/// Gives the object's instance ID as a pointer, unlike Unity, which gives the graphics
		/// API's native handle for the texture.
		/// </summary>
		public IntPtr GetNativeTexturePtr() {
			return new IntPtr(GetInstanceID());
		}
	}

	/// <summary>Pixels kept as Color32, row 0 at the bottom (as the engine reads them).</summary>
	public class Texture2D : Texture {
		private Color32[] pixels;
		private int w;
		private int h;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) {
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipmap) : this(width, height, textureFormat, mipmap, false) {
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipmap, bool linear) {
			format = textureFormat;
			Allocate(width, height);
			for(int i = 0; i < pixels.Length; i++) {
				pixels[i] = new Color32(205, 205, 205, 205);
			}
		}

		private void Allocate(int width, int height) {
			w = Math.Max(0, width);
			h = Math.Max(0, height);
			pixels = new Color32[w * h];
		}

		public override int width {
			get { return w; }
			set { throw new NotSupportedException("Texture2D width cannot be set"); }
		}

		public override int height {
			get { return h; }
			set { throw new NotSupportedException("Texture2D height cannot be set"); }
		}

		public TextureFormat format { get; private set; }

		/// <summary>
		/// nativeTex is ignored and a new texture is made instead, unlike Unity, which wraps the
		/// native texture it points to.
		/// </summary>
		public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipmap, bool linear, IntPtr nativeTex) {
			return new Texture2D(width, height, format, mipmap, linear);
		}

		internal override Object CloneObject() {
			Texture2D copy = (Texture2D)base.CloneObject();
			copy.pixels = (Color32[])pixels.Clone();
			return copy;
		}

		// ---- pixels ----

		public Color GetPixel(int x, int y) {
			if(w == 0 || h == 0) {
				return Color.clear;
			}
			x = Wrap(x, w);
			y = Wrap(y, h);
			return pixels[y * w + x];
		}

		private int Wrap(int v, int size) {
			if(wrapMode == TextureWrapMode.Repeat) {
				v %= size;
				return v < 0 ? v + size : v;
			}
			return v < 0 ? 0 : v >= size ? size - 1 : v;
		}

		public Color GetPixelBilinear(float u, float v) {
			if(w == 0 || h == 0) {
				return Color.clear;
			}
			float x = u * w - 0.5f, y = v * h - 0.5f;
			int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
			float fx = x - x0, fy = y - y0;
			Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
			Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
			return Color.LerpUnclamped(a, b, fy);
		}

		public void SetPixel(int x, int y, Color color) {
			if(x < 0 || y < 0 || x >= w || y >= h) {
				return;
			}
			pixels[y * w + x] = color;
		}

		public Color[] GetPixels() {
			return GetPixels(0, 0, w, h);
		}

		/// <summary>
		/// This overload and the other miplevel overloads below ignore miplevel and always use the
		/// full-size pixels, unlike Unity, which reads or writes the given mip level.
		/// </summary>
		public Color[] GetPixels(int miplevel) {
			return GetPixels();
		}

		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) {
			CheckBlock(x, y, blockWidth, blockHeight);
			Color[] result = new Color[blockWidth * blockHeight];
			for(int j = 0; j < blockHeight; j++) {
				for(int i = 0; i < blockWidth; i++) {
					result[j * blockWidth + i] = pixels[(y + j) * w + x + i];
				}
			}
			return result;
		}

		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel) {
			return GetPixels(x, y, blockWidth, blockHeight);
		}

		public Color32[] GetPixels32() {
			return (Color32[])pixels.Clone();
		}

		public Color32[] GetPixels32(int miplevel) {
			return GetPixels32();
		}

		public void SetPixels(Color[] colors) {
			SetPixels(0, 0, w, h, colors);
		}

		public void SetPixels(Color[] colors, int miplevel) {
			SetPixels(colors);
		}

		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) {
			CheckBlock(x, y, blockWidth, blockHeight);
			if(colors == null || colors.Length < blockWidth * blockHeight) {
				throw new ArgumentException("Array size must be at least width*height");
			}
			for(int j = 0; j < blockHeight; j++) {
				for(int i = 0; i < blockWidth; i++) {
					pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
				}
			}
		}

		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) {
			SetPixels(x, y, blockWidth, blockHeight, colors);
		}

		public void SetPixels32(Color32[] colors) {
			if(colors == null || colors.Length < pixels.Length) {
				throw new ArgumentException("Array size must be at least width*height");
			}
			Array.Copy(colors, pixels, pixels.Length);
		}

		public void SetPixels32(Color32[] colors, int miplevel) {
			SetPixels32(colors);
		}

		private void CheckBlock(int x, int y, int bw, int bh) {
			if(x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h) {
				throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + " " + bw + "x" + bh + " in " + w + "x" + h + ")");
			}
		}

		/// <summary>
		/// The Apply overloads do nothing, since no GPU copy exists, unlike Unity, where Apply
		/// uploads the changed pixels to the GPU.
		/// </summary>
		public void Apply() {
		}

		public void Apply(bool updateMipmaps) {
		}

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {
		}

		public bool Resize(int width, int height) {
			Allocate(width, height);
			return true;
		}

		public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) {
			this.format = format;
			return Resize(width, height);
		}

		/// <summary>Copies from the active RenderTexture (black when none is active: nothing is rendered).</summary>
		public void ReadPixels(Rect source, int destX, int destY) {
			ReadPixels(source, destX, destY, false);
		}

		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) {
			RenderTexture rt = RenderTexture.active;
			for(int j = 0; j < (int)source.height; j++) {
				for(int i = 0; i < (int)source.width; i++) {
					int sx = (int)source.x + i, sy = (int)source.y + j;
					Color c = rt != null ? rt.Read(sx, sy) : Color.black;
					SetPixel(destX + i, destY + j, c);
				}
			}
		}

		// ---- image files ----

		public bool LoadImage(byte[] data) {
			return LoadImage(data, false);
		}

		/// <summary>Decodes PNG/JPG (or another format System.Drawing reads); the texture takes the image's size.</summary>
		public bool LoadImage(byte[] data, bool markNonReadable) {
			// markNonReadable is ignored and the pixels stay readable, unlike Unity, where true
			// frees the texture's readable copy after upload.
			if(data == null || data.Length == 0) {
				return false;
			}
			try {
				using(MemoryStream ms = new MemoryStream(data))
				using(Bitmap source = new Bitmap(ms)) {
					bool alpha = (source.Flags & (int)ImageFlags.HasAlpha) != 0;
					FromBitmap(source);
					format = alpha ? TextureFormat.ARGB32 : TextureFormat.RGB24;
				}
				return true;
			} catch(Exception) {
				return false;
			}
		}

		internal void FromBitmap(Bitmap source) {
			using(Bitmap bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb)) {
				using(System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp)) {
					g.DrawImage(source, 0, 0, source.Width, source.Height);
				}
				Allocate(bmp.Width, bmp.Height);
				BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				byte[] row = new byte[w * 4];
				for(int y = 0; y < h; y++) {
					Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, row.Length);
					int dst = (h - 1 - y) * w;
					for(int x = 0; x < w; x++) {
						pixels[dst + x] = new Color32(row[x * 4 + 2], row[x * 4 + 1], row[x * 4], row[x * 4 + 3]);
					}
				}
				bmp.UnlockBits(bd);
			}
		}

		private Bitmap ToBitmap(bool alpha) {
			Bitmap bmp = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppArgb);
			if(w == 0 || h == 0) {
				return bmp;
			}
			BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			byte[] row = new byte[w * 4];
			for(int y = 0; y < h; y++) {
				int src = (h - 1 - y) * w;
				for(int x = 0; x < w; x++) {
					Color32 c = pixels[src + x];
					row[x * 4] = c.b;
					row[x * 4 + 1] = c.g;
					row[x * 4 + 2] = c.r;
					row[x * 4 + 3] = alpha ? c.a : (byte)255;
				}
				Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, row.Length);
			}
			bmp.UnlockBits(bd);
			return bmp;
		}

		public byte[] EncodeToPNG() {
			using(Bitmap bmp = ToBitmap(format != TextureFormat.RGB24 && format != TextureFormat.RGB565 && format != TextureFormat.DXT1))
			using(MemoryStream ms = new MemoryStream()) {
				bmp.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}

		public byte[] EncodeToJPG() {
			return EncodeToJPG(75);
		}

		public byte[] EncodeToJPG(int quality) {
			using(Bitmap source = ToBitmap(false))
			using(Bitmap bmp = source.Clone(new System.Drawing.Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format24bppRgb))
			using(MemoryStream ms = new MemoryStream()) {
				ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
				EncoderParameters ps = new EncoderParameters(1);
				ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Mathf.Clamp(quality, 1, 100));
				bmp.Save(ms, jpeg, ps);
				return ms.ToArray();
			}
		}
	}

	/// <summary>A render target: a pixel buffer that Graphics.Blit fills and Texture2D.ReadPixels reads; nothing draws into it otherwise.</summary>
	public class RenderTexture : Texture {
		private Color32[] buffer;
		private bool created;

		public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) {
		}

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) {
		}

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) {
			base.width = width;
			base.height = height;
			this.depth = depth;
			this.format = format;
		}

		public static RenderTexture active { get; set; }

		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }
		public int antiAliasing { get; set; } = 1;

		/// <summary>
		/// Each GetTemporary overload makes a new RenderTexture, unlike Unity, which reuses
		/// released temporaries from a pool; ReleaseTemporary here only empties the buffer.
		/// </summary>
		public static RenderTexture GetTemporary(int width, int height) {
			return new RenderTexture(width, height, 0);
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer) {
			return new RenderTexture(width, height, depthBuffer);
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) {
			return new RenderTexture(width, height, depthBuffer, format);
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) {
			return new RenderTexture(width, height, depthBuffer, format, readWrite);
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) {
			return new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing };
		}

		public static void ReleaseTemporary(RenderTexture temp) {
			if(temp != null) {
				temp.Release();
			}
		}

		/// <summary>
		/// Only sets a flag and never fails, unlike Unity, which allocates the GPU surface and can
		/// return false.
		/// </summary>
		public bool Create() {
			created = true;
			return true;
		}

		public bool IsCreated() {
			return created;
		}

		public void Release() {
			created = false;
			buffer = null;
		}

		private Color32[] Buffer {
			get {
				if(buffer == null || buffer.Length != width * height) {
					buffer = new Color32[Math.Max(0, width * height)];
				}
				return buffer;
			}
		}

		internal Color Read(int x, int y) {
			if(x < 0 || y < 0 || x >= width || y >= height) {
				return Color.black;
			}
			return Buffer[y * width + x];
		}

		internal void Fill(Func<float, float, Color> sample) {
			Color32[] b = Buffer;
			for(int y = 0; y < height; y++) {
				for(int x = 0; x < width; x++) {
					b[y * width + x] = sample((x + 0.5f) / width, (y + 0.5f) / height);
				}
			}
		}
	}

	public struct WebCamDevice {
		public string name { get; internal set; }
		public bool isFrontFacing { get; internal set; }
	}

	/// <summary>No camera device: the device list is empty and playing gives no frames.</summary>
	public class WebCamTexture : Texture {
		public WebCamTexture() {
		}

		public WebCamTexture(string deviceName) {
		}

		public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) : this(deviceName) {
		}

		public static WebCamDevice[] devices {
			get { return new WebCamDevice[0]; }
		}

		public bool isPlaying { get; private set; }

		// No camera device gives frames here.
		public bool didUpdateThisFrame {
			get { return false; }
		}

		public void Play() {
			isPlaying = true;
		}

		public void Pause() {
			isPlaying = false;
		}

		public void Stop() {
			isPlaying = false;
		}

		public Color[] GetPixels() {
			return new Color[width * height];
		}
	}

	public class Sprite : Object {
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) {
			return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : string.Empty };
		}
	}
}
