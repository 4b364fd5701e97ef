/*
 * Applies colours, texture, font and title from serialized style data to an Element, and picks the
 * normal, hover or passive set from the state of an interactive Area. Setting InteractiveArea
 * unsubscribes the handlers from the old area, stores the new one, and subscribes to its
 * accessibility, mouse-over, mouse-out, hot and mouse-up callbacks. Each of those callbacks leads
 * back to RefreshStyle or SetNormalStyle. Awake finds VisibleElement, and Start falls back to it
 * as the interactive area. Subclasses can switch the data set through the virtual styleData
 * property, and colour and font events fire only when a value actually differs.
 */
using UnityEngine;
using System;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Element))]
	public class StyleController : MonoBehaviour
	{
        [Serializable]
        public class StyleSet
        {
            public Color background = Color.white;
            public Color text       = Color.white;
        }
		
		[Serializable]
		public class StyleData
		{			
			public string title;
			
			public StyleSet normal = new StyleSet();
			public StyleSet hover  = new StyleSet();
			public StyleSet passive = new StyleSet();
			
			public Font  font;
        	public int fontsize;
			
			public Texture2D texture;
			public bool forceUpdateTexture;
		}
		
		/// <summary>
		/// The setter compares by reference, so assigning the same area again does not subscribe
		/// the handlers a second time.
		/// </summary>
		Area _interactiveArea;
		
		public Element VisibleElement { get; private set; }
		public Area InteractiveArea
		{
			get
			{
				return _interactiveArea;
			}
			set
			{
				if (_interactiveArea == value)
				{
					return;
				}
				UnSubscribe();
				_interactiveArea = value;
				Subscribe();
			}
		}
		
		[SerializeField]
		protected StyleData _styleData = new StyleData();
		
		protected virtual void Awake()
		{
			VisibleElement = GetComponent<Element>();
		}
		
		protected virtual void Start()
		{
			// Assigning the area goes through Subscribe, which already calls RefreshStyle, so
			// returning here avoids a second refresh.
			if (InteractiveArea == null)
			{
				InteractiveArea = VisibleElement;
				return;
			}
			RefreshStyle();
		}
		
		void OnChangeAccessibilityCallback(bool active)
		{
			RefreshStyle();
		}
		
		void OnRefresh()
		{
			if (!InteractiveArea.Active)
			{
				return;
			}
			RefreshStyle();
		}
		
		void OnBecomeHot()
		{
			if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
			{
				return;
			}
			RefreshStyle();
		}
		
		void OnMouseUp()
		{
			if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
			{
				return;
			}
			SetNormalStyle();
		}
		
		/// <summary>
		/// Mouse-over and mouse-out both land here, and RefreshStyle then picks hover or normal
		/// from isMouseOver.
		/// </summary>
		void OnMouseMove(iGUI.iGUIElement caller)
		{
			if (caller.ignoreMouseOver)
			{
				return;
			}
			OnRefresh();
		}
		
		void Subscribe()
		{
			if (InteractiveArea != null)
			{
				InteractiveArea.changeAccessibilityCallback += OnChangeAccessibilityCallback;
				InteractiveArea.mouseOverCallback           += OnMouseMove;
				InteractiveArea.mouseOutCallback            += OnMouseMove;
				InteractiveArea.onHot      += OnBecomeHot;
				InteractiveArea.onMouseUp  += OnMouseUp;
			}
			// The refresh runs even when the new area is null; in play mode that gives the passive
			// style.
			RefreshStyle();
		}
		
		void UnSubscribe()
		{
			if (InteractiveArea == null)
			{
				return;
			}
			InteractiveArea.changeAccessibilityCallback -= OnChangeAccessibilityCallback;
			InteractiveArea.mouseOverCallback           -= OnMouseMove;
			InteractiveArea.mouseOutCallback            -= OnMouseMove;
			InteractiveArea.onHot      -= OnBecomeHot;
			InteractiveArea.onMouseUp  -= OnMouseUp;
		}
		
		public virtual StyleData styleData { get { return _styleData; } }
		
		public string GetText()
		{
			return styleData.title;
		}
		
		public void SetText(string str)
		{
			styleData.title = str;
		}
		
		protected void SetTexture(Texture2D texture)
		{
			if (VisibleElement == null)
			{
				return;
			}
			VisibleElement.Image = texture;
		}
		
		public event Action<Color, Color> ColorsChanged;
		
		protected void SetColor(Color labelColor, Color backgroundColor)
		{
			if (VisibleElement == null)
			{
				return;
			}
			// The change check is taken before the assignment, so ColorsChanged fires only on a
			// real difference.
			var notify = VisibleElement.labelColor != labelColor || VisibleElement.backgroundColor != backgroundColor;
			VisibleElement.labelColor = labelColor;
			VisibleElement.backgroundColor = backgroundColor;
			// The style's own normal text colour is set to white on every call, while the state
			// colour goes to labelColor.
			VisibleElement.Style.normal.textColor = Color.white;
			if (notify && ColorsChanged != null)
			{
				ColorsChanged(labelColor, backgroundColor);
			}
		}
		
		public event Action<Font, int> FontChanged;
		
		protected void SetFont(Font font, int fontSize)
		{
			if (VisibleElement == null)
			{
				return;
			}
			var notify = VisibleElement.Style.font != font || VisibleElement.Style.fontSize != fontSize;
			VisibleElement.Style.font = font;
			VisibleElement.Style.fontSize = fontSize;
			if (notify && FontChanged != null)
			{
				FontChanged(font, fontSize);
			}
		}
		
		
		protected void SetStyle(StyleSet set)
		{
			SetColor(set.text, set.background);
		}
		
		protected void SetTitle(string title)
		{
			if (VisibleElement == null)
			{
				return;
			}
			VisibleElement.Title = title;
		}
		
		protected virtual void SetNormalStyle()
		{
			SetStyle(styleData.normal);
			
			// forceUpdateTexture lets a null texture be written, which clears the image.
			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}
			// A null font leaves the current font as it is, and an empty title leaves the current
			// title.
			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}
			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}
		
		protected virtual void SetHoverStyle()
		{
			SetStyle(styleData.hover);
			
			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}
			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}
			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}
		
		protected virtual void SetPassiveStyle()
		{
			SetStyle(styleData.passive);
			
			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}
			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}
			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}
		
		public void RefreshStyle()
		{
			// Outside play mode the normal set is always shown. A null or inactive area gives the
			// passive set, and mouse-over gives hover.
			if (!Application.isPlaying)
			{
				SetNormalStyle();
			}
			else if (InteractiveArea == null || !InteractiveArea.Active)
			{
				SetPassiveStyle();
			}
			else if (InteractiveArea.isMouseOver)
			{
				SetHoverStyle();
			}
			else
			{
				SetNormalStyle();
			}
		}
		
		/// <summary>
		/// Copies each state's colour out of the two ColorSets, then OnValidate applies the result
		/// at once.
		/// </summary>
		public virtual void UpdateColors(ColorSet background, ColorSet text)
		{
			_styleData.normal.background = background.normalColor;
			_styleData.hover.background  = background.hoverColor;
			_styleData.passive.background = background.passiveColor;
			
			_styleData.normal.text = text.normalColor;
			_styleData.hover.text  = text.hoverColor;
			_styleData.passive.text = text.passiveColor;
			
			OnValidate();
		}
		
		public void UpdateFont(Font font, int fontSize)
        {
			SetFont(font, fontSize);
		}
        
        /// <summary>
        /// Recreates the data if serialization left it null before refreshing; Apply goes through
        /// here too.
        /// </summary>
        protected virtual void OnValidate()
        {
			if (_styleData == null)
			{
				_styleData = new StyleData();
			}
			RefreshStyle();
		}
		
		public virtual void Apply()
		{
			OnValidate();
		}
		
	}
}
