using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens
{
	/// <summary>
	/// Side panel of the application: slides out to the side it is docked on (the nearer screen
	/// edge) when Minimized, and back in when not; hidden while minimized.
	/// </summary>
	public abstract class Panel : Animatable
	{
		private Vector2 expandedPosition;
		private bool isExpandedPositionKnown;

		public bool Minimized
		{
			get { return OriginalState; }
			set { OriginalState = value; }
		}

		protected override void Awake()
		{
			base.Awake();
			onUpdateName = "updatePanelPosition";
		}

		/// <summary>
		/// The place of the panel in the layout, taken before it first moves.
		/// </summary>
		private Vector2 ExpandedPosition
		{
			get
			{
				if (!isExpandedPositionKnown)
				{
					expandedPosition = Holder.positionAndSize.position;
					isExpandedPositionKnown = true;
				}
				return expandedPosition;
			}
		}

		private Vector2 MinimizedPosition
		{
			get
			{
				var expandedPosition = ExpandedPosition;
				bool dockedLeft = Holder.rect.center.x < aux.UnityHelpers.ui3ScreenWidth * 0.5f;
				return dockedLeft ? new Vector2(-Holder.rect.width, expandedPosition.y)
					: new Vector2(aux.UnityHelpers.ui3ScreenWidth, expandedPosition.y);
			}
		}

		protected override object From
		{
			get { return Minimized ? ExpandedPosition : MinimizedPosition; }
		}

		protected override object Target
		{
			get { return Minimized ? MinimizedPosition : ExpandedPosition; }
		}

		/// <summary>Where the panel is going (or stays): Target as a position.</summary>
		protected Vector2 TargetPosition
		{
			get { return (Vector2)Target; }
		}

		protected override void SetFrom()
		{
			Holder.setPosition((Vector2)From);
		}

		protected override void SetTarget()
		{
			Holder.setPosition((Vector2)Target);
		}

		public void updatePanelPosition(Vector2 position)
		{
			Holder.setPosition(position);
		}
	}
}
