using ui.common;
using UnityEngine;

namespace ui.screens
{
	// Animation of the title.
	public class ProjectTitleAnimation : Animatable
	{
		// Initial and final positions
		protected int expandedPosition;
		protected int minimizedPosition;

		// Calculated fields
		protected int FromPosition
		{
			get
			{
				// When OriginalState is true the animation runs from expanded 39 to minimized 307;
				// otherwise 307 to 39.
				return OriginalState ? expandedPosition : minimizedPosition;
			}
		}
		protected int TargetPosition
		{
			get
			{
				return !OriginalState ? expandedPosition : minimizedPosition;
			}
		}

		// Public fields
		protected override object From
		{
			get
			{
				return FromPosition;
			}
		}
		protected override object Target
		{
			get
			{
				return TargetPosition;
			}
		}

		// Awake - set up the animation parameters
		protected override void Awake()
		{
			base.Awake();

			// Named by string, so renaming UpadateMargin breaks the animation callback.
			onUpdateName = "UpadateMargin";
			expandedPosition = 39;
			minimizedPosition = 307;
		}

		void UpadateMargin(int x)
		{
			// The margin is copied, changed and set back through setMargin so the layout updates.
			var margin = Holder.margin;
			margin.left = x;
			Holder.setMargin(margin);
		}

		// Highlight component based on calculated values
		protected override void SetFrom()
		{
			// Unlike UpadateMargin, this writes the field directly without calling setMargin.
			Holder.margin.left = FromPosition;
		}
		protected override void SetTarget()
		{
			Holder.margin.left = TargetPosition;
		}

		// Processing panel states
		protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
		}
	}
}
