//-----------------------------------------------------------------------
// SNTP Client: asks the time server of the user's region (the "ntp" entry of the user's servers)
//-----------------------------------------------------------------------
namespace amazon.lib.SNTP
{
	using System;
	using System.Net.Sockets;
	using System.Threading;

	/// <summary>
	/// The times of one answer of an SNTP server (RFC 4330), in UTC.
	/// </summary>
	public class SNTPData
	{
		public LeapIndicator LeapIndicator { get; internal set; }
		public VersionNumber VersionNumber { get; internal set; }
		public Mode Mode { get; internal set; }
		public Stratum Stratum { get; internal set; }
		public DateTime OriginateDateTime { get; internal set; }
		public DateTime ReceiveDateTime { get; internal set; }
		public DateTime TransmitDateTime { get; internal set; }
		public DateTime DestinationDateTime { get; internal set; }

		/// <summary>How far the local clock is behind the server's.</summary>
		public TimeSpan LocalClockOffset
		{
			get { return TimeSpan.FromTicks(((ReceiveDateTime - OriginateDateTime) + (TransmitDateTime - DestinationDateTime)).Ticks / 2); }
		}

		public TimeSpan RoundTripDelay
		{
			get { return (DestinationDateTime - OriginateDateTime) - (TransmitDateTime - ReceiveDateTime); }
		}
	}

	/// <summary>
	/// Why a query failed.
	/// </summary>
	public class ErrorData
	{
		public string ErrorText { get; internal set; }
		public Exception Exception { get; internal set; }
	}

	public static class SNTPClient
	{
		const int DefaultPort = 123;
		const int TimeoutMs = 5000;
		static readonly DateTime epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>Raised on a thread-pool thread when a query ends.</summary>
		public static event EventHandler<QueryServerCompletedEventArgs> QueryServerCompleted;

		/// <summary>The last successful answer, or null.</summary>
		public static SNTPData LastData { get; private set; }

		/// <summary>
		/// Queries the user's time server, when the user's servers name one: its answer sets the
		/// clock offset that the issue and comment times take (ralveto.Utils.LocalClockOffset).
		/// </summary>
		public static void OnConnectionEstablished()
		{
			var user = vim.UserInfo.CurrentUser;
			var ntp = user == null ? null : user.ServerNtp;
			if (ntp == null || !ntp.Ready)
				return;
			string host = ntp.host;
			int port = ntp.port > 0 ? ntp.port : DefaultPort;
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var args = Query(host, port);
				if (args.Succeeded)
				{
					LastData = args.Data;
					ralveto.Utils.LocalClockOffset = args.Data.LocalClockOffset.TotalSeconds;
				}
				else
					Log.Write("SNTPClient: {0}", args.ErrorData.ErrorText);
				var handler = QueryServerCompleted;
				if (handler != null)
					handler(null, args);
			});
		}

		/// <summary>
		/// Sends one client request and reads the answer.
		/// </summary>
		public static QueryServerCompletedEventArgs Query(string host, int port)
		{
			var args = new QueryServerCompletedEventArgs();
			try
			{
				using (var udp = new UdpClient())
				{
					udp.Client.ReceiveTimeout = TimeoutMs;
					udp.Connect(host, port);
					var request = new byte[48];
					// leap indicator 0, version 4, mode 3 (client)
					request[0] = (byte)(((int)VersionNumber.Version4 << 3) | (int)Mode.Client);
					var originate = DateTime.UtcNow;
					writeTimestamp(request, 40, originate);
					udp.Send(request, request.Length);

					System.Net.IPEndPoint remote = null;
					var answer = udp.Receive(ref remote);
					var destination = DateTime.UtcNow;
					if (answer.Length < 48)
					{
						args.ErrorData.ErrorText = "Short answer from " + host;
						return args;
					}
					args.Data = new SNTPData
					{
						LeapIndicator = (LeapIndicator)(answer[0] >> 6),
						VersionNumber = (VersionNumber)((answer[0] >> 3) & 7),
						Mode = (Mode)(answer[0] & 7),
						Stratum = (Stratum)answer[1],
						OriginateDateTime = originate,
						ReceiveDateTime = readTimestamp(answer, 32),
						TransmitDateTime = readTimestamp(answer, 40),
						DestinationDateTime = destination,
					};
					args.Succeeded = true;
				}
			}
			catch (Exception e)
			{
				args.ErrorData.ErrorText = e.Message;
				args.ErrorData.Exception = e;
			}
			return args;
		}

		// NTP timestamp: seconds since 1900 and a binary fraction, both big-endian 32 bits
		static DateTime readTimestamp(byte[] buf, int offset)
		{
			ulong seconds = 0, fraction = 0;
			for (int i = 0; i < 4; i++)
			{
				seconds = (seconds << 8) | buf[offset + i];
				fraction = (fraction << 8) | buf[offset + 4 + i];
			}
			return epoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)(fraction * TimeSpan.TicksPerSecond >> 32));
		}

		static void writeTimestamp(byte[] buf, int offset, DateTime time)
		{
			long ticks = (time - epoch).Ticks;
			ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
			ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
			for (int i = 3; i >= 0; i--)
			{
				buf[offset + i] = (byte)seconds;
				buf[offset + 4 + i] = (byte)fraction;
				seconds >>= 8;
				fraction >>= 8;
			}
		}
	}
}
