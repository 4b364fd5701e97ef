// Stand-in for the game engine's API: WWW, a download on a background thread (file:// and plain paths from disk, http(s):// through WebClient).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine {
	public class WWW : CustomYieldInstruction, IDisposable {
		private readonly Task<byte[]> download;
		private volatile bool finished;
		private byte[] data;
		private string failure;

		public WWW(string url) {
			this.url = url;
			download = Task.Run(() => Fetch(url));
			download.ContinueWith(t => {
				if(t.IsFaulted) {
					Exception e = t.Exception.GetBaseException();
					failure = e is FileNotFoundException || e is DirectoryNotFoundException ? "Couldn't open file " + LocalPath(url) : e.Message;
				} else {
					data = t.Result;
				}
				finished = true;
			});
		}

		private static string LocalPath(string url) {
			if(url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
				return Uri.UnescapeDataString(new Uri(url).LocalPath);
			}
			return url;
		}

		private static byte[] Fetch(string url) {
			if(url == null) {
				throw new ArgumentNullException("url");
			}
			if(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
				using(WebClient client = new WebClient()) {
					return client.DownloadData(url);
				}
			}
			return File.ReadAllBytes(LocalPath(url));
		}

		public string url { get; private set; }

		public bool isDone {
			get { return finished; }
		}

		public float progress {
			get { return finished ? 1f : 0f; }
		}

		public override bool keepWaiting {
			get { return !finished; }
		}

		/// <summary>Null while running or on success; the failure's message otherwise.</summary>
		public string error {
			get { return finished ? failure : null; }
		}

		public byte[] bytes {
			get { return finished && data != null ? data : new byte[0]; }
		}

		public int size {
			get { return bytes.Length; }
		}

		public string text {
			get {
				byte[] b = bytes;
				return Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
			}
		}

		/// <summary>The downloaded image in a new texture (an empty 8x8 one when the data is no image).</summary>
		public Texture2D texture {
			get {
				Texture2D t = new Texture2D(8, 8);
				LoadImageIntoTexture(t);
				return t;
			}
		}

		public void LoadImageIntoTexture(Texture2D tex) {
			if(tex != null) {
				tex.LoadImage(bytes);
			}
		}

		public void Dispose() {
		}
	}
}
