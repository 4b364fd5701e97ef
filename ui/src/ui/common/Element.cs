/*
 * Text-bearing iGUI area that keeps a title and a tooltip, localizes both when shouldBeLocalized
 * is set, clips the shown text with an ellipsis to fit its rect, and draws itself through its own
 * GUIStyle on repaint. A title flows Title → TitleSilence → LocalazedText → VisibleText →
 * label.text, and each step returns early when nothing changed. The tooltip flows Tooltip →
 * LocalizedTooltip → label.tooltip. A non-empty title subscribes to language changes, which rerun
 * localization, while an empty title or destruction unsubscribes.
 */
using System;
using iGUI;
using UnityEngine;
using aux;
using Daltalia.Localization;

namespace ui.common
{
	[ExecuteInEditMode]
	public class Element : Area
	{
		public event Action<string> TitleChanged;
		public event Action<string> OnLocalizedTitleWasChanged;

		public event Action<Texture2D> ImageChanged;
		
		/// <summary>
		/// _title holds the raw text, _localizedText holds it after translation, and _visibleText
		/// holds it after clipping.
		/// </summary>
		private string _title;
		private string _localizedText;
		protected string _visibleText;
		private string _tooltip;
		[NonSerialized]
		private bool wasLocalizationSubscribed;

		[SerializeField]
		protected bool shouldBeLocalized = true;

		[SerializeField]
		protected GUIStyle style;

		[SerializeField]
		private bool updateTooltip = true;

		[NonSerialized]
		private GUIContent clippedContent = new GUIContent();
		
		protected const string shortSigns = "...";

		/// <summary>
		/// Sets the title without raising TitleChanged; Title calls this setter and then raises the
		/// event.
		/// </summary>
		public virtual string TitleSilence
		{
			get { return _title; }
			set
			{
				if (_title == value)
					return;

				_title = value;

				LocalazedText = _title;

				// With updateTooltip on, the tooltip follows the raw title, so the full text stays
				// readable when the label is clipped.
				if (updateTooltip)
					Tooltip = value;

				if (shouldBeLocalized)
				{
					if (!string.IsNullOrEmpty(_title))
						LocalizationSubscribe();
					else
						LocalizationUnSubscribe();
				}
			}
		}

		public virtual string Title
		{
			get { return TitleSilence; }
			set
			{
				if (TitleSilence == value)
					return;

				TitleSilence = value;

				if (TitleChanged != null)
					TitleChanged(_title);
			}
		}

		public string LocalazedText
		{
			get { return _localizedText; }
			protected set
			{
				// An unchanged localized result stops the chain here and VisibleText is not
				// re-clipped; after a size change, call RefreshVisibleText instead.
				var tmp = shouldBeLocalized ? Singleton<LocalizationImpl>.Instance.Localize(value, FullName) : value;

				if (_localizedText == tmp)
					return;

				_localizedText = tmp;
				VisibleText = _localizedText;

				if (OnLocalizedTitleWasChanged != null)
					OnLocalizedTitleWasChanged(_localizedText);
			}
		}

		public virtual string VisibleText
		{
			get { return _visibleText; }
			protected set
			{
				var tmp = Clip(value);

				if (_visibleText == tmp)
					return;

				_visibleText = tmp;
				// label.tooltip receives the unclipped value, so hovering over a truncated label
				// shows the whole text.
				label.text = _visibleText;

				if (updateTooltip)
					label.tooltip = value;
			}
		}

		public virtual void LocalizeVisibleText()
		{
			// Localize visibe text and tooltip
			LocalazedText = Title;
			LocalizedTooltip = Tooltip;
		}

		/// <summary>
		/// Reapplies clipping to the stored localized text, for example after the rect changes.
		/// When there is no text, it only re-localizes the tooltip.
		/// </summary>
		public virtual void RefreshVisibleText()
		{
			if (!string.IsNullOrEmpty(LocalazedText))
				VisibleText = LocalazedText;
			else if (!string.IsNullOrEmpty(Tooltip))
				LocalizedTooltip = Tooltip;
		}

		public string Tooltip
		{
			get { return _tooltip; }
			set
			{
				if (_tooltip == value)
					return;

				_tooltip = value;

				LocalizedTooltip = _tooltip;
			}
		}

		public string LocalizedTooltip
		{
			get { return label.tooltip; }
			private set
			{
				var tmp = shouldBeLocalized ? Singleton<LocalizationImpl>.Instance.Localize(value, FullName) : value;

				if (label.tooltip == tmp)
					return;

				label.tooltip = tmp;
			}
		}
		
		protected override void Start()
		{
			base.Start();

			// Text authored directly on the label in the editor seeds the title and tooltip when
			// code has not set them.
			if (string.IsNullOrEmpty(TitleSilence))
				TitleSilence = label.text;

			if (string.IsNullOrEmpty(Tooltip))
				Tooltip = label.tooltip;

			RefreshVisibleText();
		}

		private void LocalizationSubscribe()
		{
			if(wasLocalizationSubscribed) return;

			Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += LocalizeVisibleText;
			wasLocalizationSubscribed = true;
		}

		private void LocalizationUnSubscribe()
		{
			if(!wasLocalizationSubscribed) return;

			Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= LocalizeVisibleText;
			wasLocalizationSubscribed = false;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			LocalizationUnSubscribe();
		}

		public Texture2D Image
		{
			get { return Style.normal.background; }
			set
			{
				if (Style.normal.background == value)
					return;

				Style.normal.background = value;

				if (ImageChanged != null)
					ImageChanged(Style.normal.background);
			}
		}

		public GUIStyle Style
		{
			get { return style;}
			set { style = value;}
		}
		
		public override void onCreate()
		{
			base.onCreate();

			// Create custom styles to avoid issues with shared default styles
			style = new GUIStyle(GUIStyle.none);
		}
		public virtual Color LabelColor
		{
			get { return labelColor; }
			set { labelColor = value; }
		}

		protected override void EventDispatcher(EventType eventTypeForControl)
		{
			base.EventDispatcher(eventTypeForControl);

			if (!Visible)
				return;

			switch (eventTypeForControl)
			{
				case EventType.Repaint:
					if (style != null)
						style.Draw(rect, label, Id);
					break;
				default:
					break;
			}
		}
		public bool IsClipped
		{
			// clippedContent holds the last result of Clip, so this reports whether that result
			// differs from the title under a clipping style.
			get { return style != null && style.clipping == TextClipping.Clip && clippedContent.text != Title; }
		}

		/// <summary>
		/// Returns value unchanged when there is no Clip style or the value is empty. Otherwise it
		/// drops one trailing character at a time and appends "..." until the measured size fits.
		/// For example, "Settings" in a narrow rect tries "Setting...", then "Settin...", and so
		/// on. If nothing fits, the loop breaks on an empty prefix and returns the last tried form,
		/// "S...".
		/// </summary>
		protected string Clip(string value)
		{
			clippedContent.text = value;

			if (style == null || style.clipping != TextClipping.Clip || string.IsNullOrEmpty(value))
				return value;

			var elementSize = rect.size;
			var textSize = Vector2.zero;

			CalculateMinSize(clippedContent, elementSize.x, ref textSize);

			while (!MatchSize(textSize, elementSize))
			{
				value = value.Substring(0, value.Length - 1);

				if(string.IsNullOrEmpty(value)) 
					break;

				// we know that only x of text lays out and don't clipped,
				// so we clip it with ellipsis signs,
				// recalculate min x and repeat check until fits
				clippedContent.text = value + shortSigns;
				CalculateMinSize(clippedContent, elementSize.x, ref textSize);
			}

			return clippedContent.text;
		}
		
		/// <summary>
		/// With word wrap the width is fixed to the rect and only the height varies, so MatchSize
		/// compares heights. Without it, the single-line minimum width is measured and compared
		/// with the rect width.
		/// </summary>
		protected virtual Vector2 CalculateMinSize(GUIContent content, float maxWidth, ref Vector2 size)
		{
			if (style.wordWrap)
			{
				size.x = maxWidth;
				size.y = style.CalcHeight(content, maxWidth);
			}
			else
			{
				style.CalcMinMaxWidth(content, out size.x, out _);
				size.y = style.CalcHeight(content, size.x);
			}

			return size;
		}

		protected virtual bool MatchSize(Vector2 textSize, Vector2 elementSize)
		{
			if (style.wordWrap)
				return textSize.y < elementSize.y || Mathf.Approximately(textSize.y, elementSize.y);

			return textSize.x < elementSize.x || Mathf.Approximately(textSize.x, elementSize.x);
		}

		protected virtual void OnValidate()
		{
			if (TitleChanged != null)
				TitleChanged(Title);
		}
	}
}
