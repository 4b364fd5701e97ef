//-----------------------------------------------------------------------
// SNTP Query Server Completed Event Arguments
//-----------------------------------------------------------------------
namespace amazon.lib.SNTP
{
	#region Using Directives

	using System;
	using System.Linq;

	#endregion

	/// <summary>
	/// Query Server Completed Event Arguments: Extended the standard event arguments 
	/// to Provide information on completion of a query
	/// </summary>
	public class QueryServerCompletedEventArgs : EventArgs
	{
		/// <summary>
		/// Raw data from the SNTP server
		/// </summary>
		public SNTPData Data { get; internal set; }

		/// <summary>
		/// Error information from the SNTP server. Indicates the correct structure
		/// sent to the server.
		/// </summary>
		public ErrorData ErrorData { get; internal set; }

		/// <summary>
		/// Succeeded Flag. If false check the ErrorData property for details.
		/// </summary>
		public bool Succeeded { get; internal set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		internal QueryServerCompletedEventArgs()
		{
			// Created up front so handlers can read error details without a null check when
			// Succeeded is false, unless a later assignment replaces it.
			this.ErrorData = new ErrorData();
		}
	}
}
