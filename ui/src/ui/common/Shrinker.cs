using iGUI;


using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// The instance that may be used by the ShrinkHorizontalGroup container
	/// component to shrink the size of the associated control.
	/// </summary>
	public class Shrinker : AreaController
	{
		[SerializeField]
		public Vector2 minimalSize;

		/// <summary>
		/// Resize the control set to the specified size.
		/// </summary>
		/// <param name="size">Size.</param>
		public void Resize (Vector2 size)
		{
			if (Holder == null) {
				return;
			}

			// Never smaller than the minimal size, even if a smaller size is asked for.
			size.x = Mathf.Max (minimalSize.x, size.x);
			size.y = Mathf.Max (minimalSize.y, size.y);

			// take into account that iGUI calculates repainting at first and then call recalculate
			// this method call refreshRect doesn't break this sequences, it just runs it.
			//
			// refreshRect is called once, only when the size was changed.
			bool changed = false;
			// Approximately avoids a refresh because of float noise.
			if ( !Mathf.Approximately(Holder.positionAndSize.width, size.x) ) {
				Holder.positionAndSize.width = size.x;
				changed = true;
			}
			if ( !Mathf.Approximately(Holder.positionAndSize.height, size.y) ) {
				Holder.positionAndSize.height = size.y;
				changed = true;
			}
			if ( changed ) {
				Holder.refreshRectSelf();
			}
		}
	}
}
