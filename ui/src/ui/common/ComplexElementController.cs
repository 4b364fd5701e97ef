/*
 * Mirrors a StyleController's label color, background color, font and font size onto a list of
 * dependent elements. Start subscribes to the controller's change events and pushes the visible
 * element's current values once. OnDestroy unsubscribes. A null array or null entries are skipped.
 */
using iGUI;
using UnityEngine;
using ui.common;
using Daltalia.Localization;

namespace ui.common
{
	[RequireComponent(typeof(StyleController))]
	[ExecuteInEditMode]
	public class ComplexElementController : MonoBehaviour
	{
		protected StyleController controller;

		[SerializeField]
		private Element[] dependensies;
		
		protected virtual void Start()
		{
			controller = GetComponent<StyleController>();

			controller.ColorsChanged += UpdateColor;
			controller.FontChanged += UpdateFont;

			UpdateColor(controller.VisibleElement.labelColor, controller.VisibleElement.backgroundColor);

			UpdateFont(controller.VisibleElement.Style.font, controller.VisibleElement.Style.fontSize);
		}

		private void OnDestroy()
		{
			// If Start never ran, controller is still null and nothing was subscribed, so there is
			// nothing to remove.
			if (controller == null)
				return;
			
			controller.ColorsChanged -= UpdateColor;
			controller.FontChanged -= UpdateFont;
		}

		private void UpdateColor(Color labelColor, Color backgroundColor)
		{
			if (dependensies == null)
				return;

			foreach (var dependensy in dependensies)
			{
				if (dependensy == null)
					continue;

				dependensy.backgroundColor = backgroundColor;
				dependensy.LabelColor = labelColor;
			}
		}

		private void UpdateFont(Font font, int fontSize)
		{
			if (dependensies == null)
				return;

			foreach (var dependensy in dependensies)
			{
				if (dependensy == null)
					continue;

				dependensy.Style.font = font;
				dependensy.Style.fontSize = fontSize;
			}
		}
	}
}
