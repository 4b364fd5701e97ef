using System;

using System.Linq;
using System.Net.Sockets;

namespace amazon.lib.SNTP
{
    #region NtpPacket Related Enums
    
	/// <summary>
	/// Defines Version Numbers that are defined within the specifications.
	/// </summary>
	public enum VersionNumber
	{
		/// <summary>
		/// Indicates that the implementation is Version 3.
		/// </summary>
		Version3 = 3,
		/// <summary>
		/// Indicates that the implementation is Version 4.
		/// </summary>
		Version4 = 4
	}

	/// <summary>
	/// Defines values of the Stratum Field as is appropriate for NTP.
	/// </summary>
	public enum Stratum
	{
		/// <summary>
		/// Unspecified Stratum.
		/// </summary>
		Unspecified = 0,
		
		/// <summary>
		/// Primary Stratum.
		/// </summary>
		Primary = 1,

		/// <summary>
		/// Secondary Stratum.
		/// </summary>
		Secondary = 2,
	
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary3 = 3,
		
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary4 = 4,

		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary5 = 5,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary6 = 6,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary7 = 7,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary8 = 8,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary9 = 9,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary10 = 10,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary11 = 11,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary12 = 12,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary13 = 13,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary14 = 14,
		/// <summary>
		/// Unassigned Stratum.
		/// </summary>
		Secondary15 = 15
	}

	/// <summary>
	/// Defines the Leap Indicator bit values that are used by NTP.
	/// </summary>
	public enum LeapIndicator
	{
		/// <summary>
		/// No Warning.
		/// </summary>
		NoWarning = 0,

		/// <summary>
		/// Indicates that the last minute of this day has 61 seconds.
		/// </summary>
		LastMinute61Seconds = 1,

		/// <summary>
		/// Indicates that the last minute of this day has 59 seconds.
		/// </summary>
		LastMinute59Seconds = 2,

		/// <summary>
		/// Alarm indicates that the clock is not synchronized.
		/// </summary>
		Alarm = 3
	}

	/// <summary>
	/// Defines the Mode Values.
	/// </summary>
	public enum Mode
	{
		/// <summary>
		/// Reserved Mode.
		/// </summary>
		Reserved = 0,

		/// <summary>
		/// Indicates Symmetric Active
		/// </summary>
		SymmetricActive = 1,

		/// <summary>
		/// Indicates Symmetric Passive.
		/// </summary>
		SymmetricPassive = 2,
		
		/// <summary>
		/// Indicates Client.
		/// </summary>
		Client = 3,

		/// <summary>
		/// Indicates Server.
		/// </summary>
		Server = 4,

		/// <summary>
		/// Indicates Broadcast.
		/// </summary>
		Broadcast = 5,

		/// <summary>
		/// Indicates Reserved For NTP Control Messages.
		/// </summary>
		ReservedNTPControl = 6,

		/// <summary>
		/// Reserved for private use.
		/// </summary>
		ReservedPrivate = 7
	}

	/// <summary>
	/// Defines the Reference Identifier when the stratum value is 0. These are 
	/// four character ASCII strings that are left justified and padded with 
	/// trailing NULL.
	/// </summary>
	public enum ReferenceIdentifier : uint
	{
		/// <summary>
		/// Uncalibrated Local Clock.
		/// </summary>
		LOCL = 0x4c4f434c,

		/// <summary>
		/// Pulse per second signal from calibrated atomic clock.
		/// </summary>
		PPS = 0x50505300,

		/// <summary>
		/// NIST (Automated Computer Time Service) (Boulder, CO)
		/// </summary>
		ACTS = 0x41435453,
 
		/// <summary>
		/// USNO (US Naval Observatory) (Washington, DC)
		/// </summary>
		USNO = 0x55534e4f,

		/// <summary>
		/// PTB (Physikalisch-Technische Bundesanstalt) (Braunschweig, Germany)
		/// </summary>
		PTB = 0x50544200,

		/// <summary>
		/// NPL (National Physics Laboratory) (Teddington, UK)
		/// </summary>
		TDF = 0x54444600,
 
		/// <summary>
		/// DCF77 (Mainflingen, Germany)
		/// </summary>
		DCF = 0x44434600,

		/// <summary>
		/// MSF60 (Rugby, UK)
		/// </summary>
		MSF = 0x4d534600,
	
		/// <summary>
		/// NIST (Fort Collins, CO)
		/// </summary>
		WWV = 0x57575600,

		/// <summary>
		/// NIST (Fort Collins, CO)
		/// </summary>
		WWVB = 0x57575642,

		/// <summary>
		/// NIST (Kauai, HA)
		/// </summary>
		WWVH = 0x57575648,

		/// <summary>
		/// Canada
		/// </summary>
		CHU = 0x43485500, 

		/// <summary>
		/// LORAN (Long Range Navigation) C system
		/// </summary>
		LORC = 0x4c4f5243,

		/// <summary>
		/// OMEGA Radio Navigation System
		/// </summary>
		OMEG = 0x4f4d4547,

		/// <summary>
		/// Global Position System
		/// </summary>
		GPS = 0x47505300,

		/// <summary>
		/// Geosynchronous Orbit Environment Satellite
		/// </summary>
		GOES = 0x47454f53
	}


    #endregion  //#NtpPacket Related Enums
}
