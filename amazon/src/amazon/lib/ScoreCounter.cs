/*
 * Tracks the progress of one sync operation (commit or update) in a single process-wide instance,
 * with every access to it guarded by one lock. Init or InitIfNotExist creates the instance with a
 * target byte total and starts its stopwatch. Add and Sub update the running totals, and AddTotal,
 * DecrementTotal and SetScoreInfo adjust the target or the reported values. GetStats, GetAvgSpeed,
 * GetScoreInfo and ToString read the totals back, and they return zero, false, null or a message
 * when no instance exists. ProcessS3 and ProcessFile build Counter objects from the instance and
 * its current stopwatch reading.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;

namespace amazon.lib
{
	public class ScoreCounter
	{
		public enum objType
		{
			unknown,
			tex,     // texture
			lm,      // lightmap
			mtrl,    // material
			light,   // light
			mesh,    // mesh
			obj,     // object
			downloadFile,
			uploadFile
		};
		SyncOperation operation;	// current sync operation
		long totalSize;
		/// <summary>
		/// Running sums: size drives the speed and remaining-time figures, size2 is reported as
		/// transferred bytes by GetScoreInfo, and time adds up the duration of each item.
		/// </summary>
		CounterData total = default(CounterData);
		internal Stopwatch stopWatch;

		static ScoreCounter instance;	// only one instance allowed for now
		private static object instanceLock = new object();

		public class ScoreInfo
		{
			public SyncOperation operation;
			/// <summary>
			/// Integer division truncates, so 1536 bytes shows as 1 KB.
			/// </summary>
			public long TransferredKB { get { return transferredBytes / 1024; } }
			public long TotalKB { get { return totalBytes / 1024; } }
			[ralveto.scene.Hidden]public long transferredBytes;
			[ralveto.scene.Hidden]public long totalBytes;
			public override string ToString() { return string.Format( "{0}:{1} of {2} KB", operation, transferredBytes/1024, totalBytes/1024 ); }
		}

		public void Add(long size, long size2, int numElements, long startTime, objType category = 0)
		{
			lock (instanceLock)
			{
				// startTime must be a reading from this instance's stopwatch, so t is the
				// milliseconds this item took.
				long t = stopWatch.ElapsedMilliseconds - startTime;
				if (operation == SyncOperation.Commit && category == objType.downloadFile)
					return;	// don't count download files during commit 
				
				total.numElems += numElements;
				total.size += size;
				total.size2 += size2;
				total.time += t;
			}
		}
		/// <summary>
		/// Each total is clamped at zero after subtraction, and the accumulated time is left
		/// unchanged.
		/// </summary>
		public void Sub(long size, long size2, int numElements, long startTime, objType category = 0)
		{
			lock (instanceLock)
			{
				long t = stopWatch.ElapsedMilliseconds - startTime;
				if (operation == SyncOperation.Commit && category == objType.downloadFile)
					return; // don't count download files during commit 

				total.numElems -= numElements;
				if (total.numElems < 0) total.numElems = 0;
				total.size -= size;
				if (total.size < 0) total.size = 0;
				total.size2 -= size2;
				if (total.size2 < 0) total.size2 = 0;
			}
		}
		// initialize a new count during the setting of commit or update
		public static ScoreCounter Init(long totalSize, SyncOperation op)
		{
			lock (instanceLock)
			{
				instance = new ScoreCounter();
				instance.operation = op;
				instance.stopWatch = Stopwatch.StartNew();
				instance.totalSize = totalSize;
				return instance;
			}
		}

		public static bool InitIfNotExist(long totalSize, SyncOperation op)
		{
			lock (instanceLock)
			{
				// An existing instance for the same operation keeps its totals and returns true.
				// Any other case replaces the instance and returns false.
				if (instance != null && instance.operation == op)
					return true;

				instance = new ScoreCounter();
				instance.operation = op;
				instance.stopWatch = Stopwatch.StartNew();
				instance.totalSize = totalSize;
			}
			return false;
		}

		public static void DecrementTotal(long dec)
		{
			lock (instanceLock)
			{
				if (instance == null)
					return;
				instance.totalSize -= dec;
			}
		}

		public static void AddTotal(long sz)
		{
			lock (instanceLock)
			{
				if (instance == null)
					return;
				instance.totalSize += sz;
			}
		}

		public static void Reset()
		{
			lock (instanceLock)
			{
				instance = null;
			}
		}

		public static float GetAvgSpeed()
		{
			lock (instanceLock)
			{
				if (instance == null)
					return 0;
				// Bytes per second from the summed item time, for example 2,000,000 bytes over
				// 4000 ms gives 500,000 B/s. Zero time yields zero instead of dividing.
				return instance.total.time == 0 ? 0 : (1000f * instance.total.size / instance.total.time);
			}
		}

		// Calculate time spent, and remaining time. Unit: second
		public static bool GetStats(out long size, out float spend, out float elapsed, out float remain)
		{
			spend = 0;
			elapsed = 0;
			remain = 0;
			size = 0;

			lock (instanceLock)
			{
				if (instance == null)
					return false;
				// spend is wall-clock seconds since the instance was created, while elapsed is the
				// summed item time, so the two can differ.
				spend = 1e-3f * instance.stopWatch.ElapsedMilliseconds;
				elapsed = 1e-3f * instance.total.time;
				size = instance.total.size;
				float avg = GetAvgSpeed();
				// Remaining bytes divided by the average speed, for example a 10 MB target, 4 MB
				// done and 1 MB/s gives 6 s. Once size reaches the target, this is zero.
				remain = instance.totalSize > size ? (instance.totalSize - size) / avg : 0;
			}
			return true;
		}

		/// <summary>
		/// ScoreInfo will be passed through native callback pointer. This requires special attention for multi-thread programming.
		/// Therefore, we clone the ScoreInfo object and return the clone in this function.
		/// </summary>
		public static ScoreInfo GetScoreInfo()
		{
			lock (instanceLock)
			{
				// The returned ScoreInfo is a separate object holding copied values, so later
				// updates to the counter do not change it.
				if (instance == null)
					return null;
				// return a clone of instance to be used in other thread
				return new ScoreInfo() { operation = instance.operation, transferredBytes = instance.total.size2, totalBytes = instance.totalSize };
			}
		}

		/// <summary>
		/// Appends to the given builder when one is passed and returns that builder's whole text,
		/// including anything it held before.
		/// </summary>
		public static string ToString(System.Text.StringBuilder sb = null)
		{
			long size;
			float spend, elapsed, remain;
			if(!GetStats(out size, out spend, out elapsed, out remain))
				return "ScoreCounter not initialized.";
			float avg = GetAvgSpeed();
			if (sb == null)
				sb = new System.Text.StringBuilder();
			sb.Append("size:");
			Log.appendSizeString(sb, size);
			// Formats with the invariant culture and one decimal, so the output does not depend on
			// the thread's locale.
			sb.AppendFormat(" spend:{0}s; elapsed:{1}s; remain:{2}s", spend.ToString("f1", CultureInfo.InvariantCulture), elapsed.ToString("f1", CultureInfo.InvariantCulture), remain.ToString("f1", CultureInfo.InvariantCulture));
			sb.Append(" spd:");
			Log.appendSizeString(sb, (long)avg);
			sb.Append("/s");
			return sb.ToString();
		}

		public static void SetScoreInfo( SyncOperation operation, long transferredBytes, long totalBytes )
		{
			lock (instanceLock)
			{
				if (instance == null)
					return;
				// Overwrites the values directly instead of accumulating them, and does nothing
				// when no instance exists.
				instance.operation = operation;
				instance.total.size2 = transferredBytes;
				instance.totalSize = totalBytes;
			}
		}

		/// <summary>
		/// Only these exact, case-sensitive names map to a category, and any other string gives
		/// unknown.
		/// </summary>
		static objType fromString(string cat)
		{
			var ot = objType.unknown;
			switch (cat)
			{
				case "Textures":
					ot = objType.tex;
					break;
				case "LightMaps":
					ot = objType.lm;
					break;
				case "Meshes":
					ot = objType.mesh;
					break;
				case "Materials":
					ot = objType.mtrl;
					break;
				case "Objects":
					ot = objType.obj;
					break;
				case "Lights":
					ot = objType.light;
					break;
			}
			return ot;
		}

		public static Counter ProcessS3(long size, float compressRatio = 1, objType category = 0)
		{
			lock (instanceLock)
			{
				if (instance == null)
					return defaultCount;
				return new Counter(size, compressRatio, instance, instance.stopWatch.ElapsedMilliseconds, 1, category);
			}
		}

		public static Counter ProcessFile(long currentTransfered, long totalTransfered, float compressRatio, objType category = 0)
		{
			lock (instanceLock)
			{
				if(instance == null)
					return defaultCount;
				return new Counter(instance, currentTransfered, totalTransfered, compressRatio, instance.stopWatch.ElapsedMilliseconds, 1, category);
			}
		}

		static Dictionary<string, int> tx = new Dictionary<string, int>();
		/// <summary>
		/// A shared Counter with no instance, returned by ProcessS3 and ProcessFile while no
		/// counter is initialized.
		/// </summary>
		static Counter defaultCount = new Counter(0, 1, null, 0, 1);
	}
}
