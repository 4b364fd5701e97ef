/*
 * Holds the text and border settings of one shape in private fields, with no persistence. Each
 * property setter compares the incoming value, stores it, then raises OnModelWasChanged.
 * ChangeTextSize and ChangeBorderWeight turn a relative float step into an integer change and
 * write it through the matching setter. Because of this, relative steps get the same equality
 * check and event as direct assignments.
 */
using System;




using UnityEngine;



namespace markup
{
	/// <summary>
	/// An in-memory text model. Each setter skips equal values and raises the change event only
	/// when a value actually changes.
	/// </summary>
	public class TestTextInspectorModel : ITextInspectorModel
	{
		/// <summary>
		/// Until a setter runs, every field holds its type's default: 0 for the ints and the zero
		/// member of each enum.
		/// </summary>
		private ColorTypeEnum _textColor;
		private int _textSize;
		private TextAlignmentEnum _textAlignment;
		private ColorTypeEnum _backgroundColor;
		private OpacityTypeEnum _opacity;
		private ColorTypeEnum _borderColor;
		/// <summary>
		/// _weight and _lineType back the border properties BorderWeight and BorderLineType, not
		/// text settings.
		/// </summary>
		private int _weight;
		private LineTypeEnum _lineType;

		/// <summary>
		/// Does nothing; no props are persisted.
		/// </summary>
		public void SaveShapeProps()
		{
		}

        public ColorTypeEnum TextColor 
        { 
            get
            { 
                return _textColor;
            }
            set
            {
                if (_textColor == value) {
                    return;
                }
                // The field is written before the event is raised, so a handler that reads
                // TextColor during the event already sees the new value.
                _textColor = value;
                // The null check skips the call when nothing has subscribed, since invoking a null
                // delegate would throw.
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        public int TextSize 
        { 
            get
            { 
                return _textSize;
            }
            set
            {
                // Equal values return before the event, so a handler that writes the current value
                // back triggers no further event and no loop.
                if (_textSize == value) {
                    return;
                }
                _textSize = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        public TextAlignmentEnum TextAlignment 
        { 
            get
            { 
                return _textAlignment;
            }
            set
            {
                if (_textAlignment == value) {
                    return;
                }
                _textAlignment = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        /// <summary>
        /// A step adds speed times 2, truncated toward zero. For example, 2.6 adds 5, and -0.4 adds
        /// 0. The size has no clamp, so it can become zero or negative.
        /// </summary>
        public void ChangeTextSize(float speed) {
			// Mathf.Approximately treats a speed of tiny magnitude as zero, so such a step leaves
			// TextSize untouched and raises nothing.
			if (Mathf.Approximately(speed, 0.0f)) {
				return;
			}
            // Going through the TextSize setter rather than the field gives the step the equality
            // check and the event; a step that truncates to 0 makes the setter return early.
            TextSize += (int)(speed * 2);
        }

        public ColorTypeEnum BackgroundColor 
        { 
            get
            { 
                return _backgroundColor;
            }
            set
            {
                if (_backgroundColor == value) {
                    return;
                }
                _backgroundColor = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        public OpacityTypeEnum BackgroundOpacity 
        { 
            get
            { 
                return _opacity;
            }
            set
            {
                if (_opacity == value) {
                    return;
                }
                _opacity = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        /// <summary>
        /// The border properties share the same notify-on-change rule as the text properties.
        /// </summary>
        public ColorTypeEnum BorderColor 
        { 
            get
            { 
                return _borderColor;
            }
            set
            {
                if (_borderColor == value) {
                    return;
                }
                _borderColor = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }
		
        public int BorderWeight 
        { 
            get
            { 
                return _weight;
            }
            set
            {
                if (_weight == value) {
                    return;
                }
                _weight = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        public LineTypeEnum BorderLineType 
        { 
            get
            { 
                return _lineType;
            }
            set
            {
                if (_lineType == value) {
                    return;
                }
                _lineType = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        /// <summary>
        /// Weight steps add speed times 2, truncated, so 0.5 adds 1, and the weight is not bounded.
        /// </summary>
        public void ChangeBorderWeight(float speed) {
			if (Mathf.Approximately(speed, 0.0f)) {
				return;
			}
            // The += reads BorderWeight, adds the truncated step and writes through the setter, so
            // a weight of 10 with speed 1.3 becomes 10 + 2 = 12, with one event.
            BorderWeight += (int)(speed * 2);
        }

        /// <summary>
        /// The event carries no arguments, so subscribers must read the properties back to learn
        /// what changed.
        /// </summary>
        public event Action OnModelWasChanged;
	}
}
