/*
 * Fades an iGUI holder's opacity as an Animatable. When OriginalState, exposed as Transparent, is
 * true the tween runs from visibleAlpha to hidedAlpha; otherwise it runs the other way. Awake
 * names UpadateAlpha as the per-step callback and uses an ease-in-out-quad curve, while SetFrom
 * and SetTarget jump straight to either end.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
	public class TransparencyAnimation : Animatable
	{
		[SerializeField]
		float hidedAlpha;
		[SerializeField]
		bool hideWhenTransparence;
		
		[SerializeField]
		float visibleAlpha = 1;
		
		protected float FromAlpha
		{
			get { return OriginalState ? visibleAlpha : hidedAlpha; }
		}
		
		protected float TargetAlpha
		{
			get { return !OriginalState ? visibleAlpha : hidedAlpha; }
		}
		
		protected override object From
		{
			get { return FromAlpha; }
		}
		
		protected override object Target
		{
			get { return TargetAlpha; }
		}
		
		protected override bool HideInOriginalState
		{
			get
			{
				return hideWhenTransparence;
			}
		}

		public bool Transparent
		{
			get { return OriginalState; }
			set { OriginalState = value; }
		}
        
        protected override void Awake()
        {
			base.Awake();
			onUpdateName = "UpadateAlpha";
			easeType = iTweeniGUI.EaseType.easeInOutQuad;
			// When hiding is tied to transparency, a disabled holder starts in the transparent
			// state.
			if (hideWhenTransparence)
			{
				_originalState = !Holder.enabled;
			}
        }
		
		void UpadateAlpha(float alpha)
		{
			Holder.opacity = alpha;
		}
		
		protected override void SetFrom()
		{
			Holder.setOpacity(FromAlpha);
		}
		
		protected override void SetTarget()
		{
			Holder.setOpacity(TargetAlpha);
		}

		/// <summary>
		/// Screen changes are left without effect here.
		/// </summary>
		protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
		}
	}
}
