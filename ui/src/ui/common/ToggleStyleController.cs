/*
 * StyleController variant for a ToggleButton area that keeps a second StyleData, used while the
 * toggle's state is non-zero. Start syncs currentState from the button and then follows
 * CurrentStateChanged, and each change swaps the data set and re-applies it. OnValidate works the
 * other way and pushes the serialized currentState into the button.
 */
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    public class ToggleStyleController : StyleController
    {
        [SerializeField]
        public StyleData _styleData1;
		[SerializeField]
		protected int currentState;
		
		ToggleButton Button
		{
			get { return InteractiveArea as ToggleButton; }
		}
		
		protected override void Start()
		{
			base.Start();
			if (Button != null && currentState != Button.CurrentState)
			{
				currentState = Button.CurrentState;
				RefreshStyle();
			}
			if (Button != null)
			{
				Button.CurrentStateChanged += (state) => {
					currentState = state;
					RefreshStyle();
				};
			}
		}
		
		/// <summary>
		/// State 0 selects _styleData; any other state selects _styleData1.
		/// </summary>
		public override StyleData styleData { get { return currentState == 0 ? _styleData : _styleData1; } }
		
		public override void Apply()
		{
			OnValidate();
		}
		
		public override void UpdateColors(ColorSet background, ColorSet text)
		{
			_styleData1.normal.background = background.normalColor;
			_styleData1.hover.background  = background.hoverColor;
			_styleData1.passive.background = background.passiveColor;
			
			_styleData1.normal.text = text.normalColor;
			_styleData1.hover.text  = text.hoverColor;
			_styleData1.passive.text = text.passiveColor;
			
			// The base call writes the same colours into _styleData and then refreshes.
			base.UpdateColors(background, text);
		}
		
        protected override void OnValidate()
        {			
			if (_styleData1 == null)
			{
				_styleData1 = new StyleData();
			}
			base.OnValidate();
			if (Button != null)
			{
				// A currentState edited in the inspector is sent on to the button.
				Button.CurrentState = currentState;
			}
		}
		
		public void SetTitle(string title)
		{
			_styleData.title = title;
			_styleData1.title = title;
		}
    } 
}
