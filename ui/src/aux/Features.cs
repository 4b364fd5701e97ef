namespace aux
{
	/// <summary>
	/// The switchable navigation features whose state FeaturesHlp keeps (fly mode, collision
	/// detection); the camera controllers read them through FeaturesHlp.
	/// </summary>
	public static class Features
	{
		public sealed class FlyMode
		{
			public bool Enabled { get; set; }
		}

		public sealed class CollisionsDetector
		{
			public bool Enabled { get; set; }
		}
	}
}
