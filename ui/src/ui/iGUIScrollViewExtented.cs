using iGUI;
using UnityEngine;

namespace ui
{
	/// <summary>
	/// Scroll view of the viewer's lists: shows NoElementsMessage in its middle while it holds no
	/// visible element.
	/// </summary>
	public class iGUIScrollViewExtented : iGUIScrollView
	{
		public GUIStyle messageStyle = new GUIStyle();

		private string noElementsMessage = string.Empty;

		public string NoElementsMessage
		{
			get { return noElementsMessage; }
			set { noElementsMessage = value ?? string.Empty; }
		}

		protected override void afterDrawItems()
		{
			base.afterDrawItems();
			if (string.IsNullOrEmpty(noElementsMessage) || Event.current == null || Event.current.type != EventType.Repaint)
				return;
			if (items != null)
				foreach (var item in items)
					if (item != null && item.enabled)
						return;
			messageStyle.alignment = TextAnchor.MiddleCenter;
			messageStyle.wordWrap = true;
			GUI.Label(rect, noElementsMessage, messageStyle);
		}
	}
}
