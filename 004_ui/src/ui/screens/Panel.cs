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

		public bool Minimized
		{
			get { return OriginalState; }
			set { OriginalState = value; }
		}

		protected override void Awake()
		{
			base.Awake();
			onUpdateName = "updatePanelPosition";
			expandedPosition = Holder.rect.position;
		}

		private Vector2 MinimizedPosition
		{
			get
			{
				bool dockedLeft = expandedPosition.x + Holder.rect.width * 0.5f < aux.UnityHelpers.ui3ScreenWidth * 0.5f;
				return dockedLeft ? new Vector2(-Holder.rect.width, expandedPosition.y)
					: new Vector2(aux.UnityHelpers.ui3ScreenWidth, expandedPosition.y);
			}
		}

		protected override object From
		{
			get { return Minimized ? expandedPosition : MinimizedPosition; }
		}

		protected override object Target
		{
			get { return Minimized ? MinimizedPosition : expandedPosition; }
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
