using System;
using iGUI;
using UnityEngine;

namespace ui.screens
{
	/// <summary>
	/// Content hosted by a side panel (ChildHolderPanel): the panel moves it under its holder,
	/// shows it, opens or minimizes it with the panel, and drops it when it raises Closed.
	/// </summary>
	[RequireComponent(typeof(iGUIElement))]
	public abstract class PanelChild : MonoBehaviour
	{
		private iGUIElement element;

		public event Action Closed;

		/// <summary>The iGUI element of this content (the one the panel shows and hides).</summary>
		public iGUIElement Holder
		{
			get { return element != null ? element : (element = GetComponent<iGUIElement>()); }
		}

		public Transform Parent
		{
			get { return transform.parent; }
			set { transform.parent = value; }
		}

		public virtual bool Visible
		{
			get { return element != null && element.enabled; }
			set
			{
				if (element == null || element.enabled == value)
					return;
				element.setEnabled(value);
			}
		}

		protected virtual void Awake()
		{
			element = GetComponent<iGUIElement>();
		}

		public virtual void Hide()
		{
			Visible = false;
		}

		public abstract void Minimize();

		public abstract void Open();

		protected void FireClosed()
		{
			if (Closed != null)
				Closed();
		}
	}
}
