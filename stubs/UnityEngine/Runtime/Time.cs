// Stand-in for the game engine's API: Time, advanced once per frame by the frame loop.
using System;
using System.Diagnostics;

namespace UnityEngine {
	public static class Time {
		private static readonly Stopwatch clock = Stopwatch.StartNew();
		private static double lastRealTime;
		private static float scale = 1f;

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		/// <summary>
		/// Unity exposes maximumDeltaTime as a settable property; here it is fixed at a third of a
		/// second.
		/// </summary>
		private const float maximumDeltaTime = 1f / 3f;
		public static int frameCount { get; private set; }

		public static float timeScale {
			get { return scale; }
			set { scale = value < 0f ? 0f : value; }
		}

		private static readonly double startOffset = StartOffset();

		/// <summary>Seconds since the process started.</summary>
		public static float realtimeSinceStartup {
			get { return (float)(startOffset + clock.Elapsed.TotalSeconds); }
		}

		private static double StartOffset() {
			try {
				return Math.Max(0.0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds);
			} catch(Exception) {
				return 0.0;
			}
		}

		internal static void BeginFrame(float? fixedStep) {
			double now = clock.Elapsed.TotalSeconds;
			float real = frameCount == 0 ? 0f : (float)(now - lastRealTime);
			lastRealTime = now;
			float step = fixedStep ?? (real > maximumDeltaTime ? maximumDeltaTime : real);
			frameCount++;
			deltaTime = step * scale;
			time += deltaTime;
		}
	}
}
