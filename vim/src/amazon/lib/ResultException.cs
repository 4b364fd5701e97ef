using System;

namespace amazon.lib
{
	/// <summary>An error that ends an operation with a result; fatal marks one that leaves the data unusable.</summary>
	public class ResultException : Exception
	{
		public bool fatal { get; private set; }

		public ResultException(string message, bool fatal = false) : base(message)
		{
			this.fatal = fatal;
		}
	}

	/// <summary>Order of the items of a track location: preview picture, track, sound.</summary>
	public enum TrackItemsOrder
	{
		Thumbnail = 0,
		Track = 1,
		Sound = 2,
	}
}
