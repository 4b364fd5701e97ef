using System;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Builds the items of a list for its controller: Connect and Disconnect tie it to the data,
	/// Build fills the list (possibly in the background), CancelBuilding stops that. BuildActivated
	/// tells when a build starts (true) and stops (false).
	/// </summary>
	public abstract class ListBuilder : MonoBehaviour
	{
		public event Action<bool> BuildActivated;

		public abstract void Connect();

		public abstract void Disconnect();

		public abstract void Build();

		public abstract void CancelBuilding();

		protected void BuildStarted()
		{
			if (BuildActivated != null)
				BuildActivated(true);
		}

		protected void BuildStoped()
		{
			if (BuildActivated != null)
				BuildActivated(false);
		}
	}
}
