/*
 * Keeps the background, line, arrowhead and text settings of a callout in memory and tells
 * listeners when one changes. Each of the eleven fields backs one property, and its setter stores
 * a new value only when it differs and then raises OnModelWasChanged. ChangeLineWeight,
 * ChangeArrowheadSize and ChangeTextSize turn a float step into an integer increment and pass it
 * through the matching setter, so they share the equality check and the event. Values are the
 * field defaults until something assigns them, and SaveShapeProps has an empty body.
 */
using System;




using UnityEngine;



namespace markup
{
	public class TestCalloutInspectorModel : ICalloutInspectorModel
	{
		private ColorTypeEnum _backgroundColor;
		/// <summary>
		/// Backs BackgroundOpacity only; the line and text settings carry no opacity of their own.
		/// </summary>
		private OpacityTypeEnum _opacity;
		private ColorTypeEnum _lineColor;
		private int _weight;
		private LineTypeEnum _lineType;
		private ArrowheadTypeEnum _startArrowheadType;
		private ArrowheadTypeEnum _endArrowheadType;
		private int _arrowheadSize;
		private ColorTypeEnum _textColor;
		private int _textSize;
		private TextAlignmentEnum _textAlignment;

		public void SaveShapeProps()
		{
		}

        public ColorTypeEnum BackgroundColor 
        { 
            get
            { 
                return _backgroundColor;
            }
            set
            {
                // An equal value returns before the event, so writes that change nothing stay
                // silent; every setter of this class has the same guard.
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

        public ColorTypeEnum LineColor 
        { 
            get
            { 
                return _lineColor;
            }
            set
            {
                if (_lineColor == value) {
                    return;
                }
                _lineColor = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
        }

        public int LineWeight 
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

        public LineTypeEnum LineType 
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

        public void ChangeLineWeight(float modifier) {
			// Near-zero steps are ignored. Other steps are doubled and truncated toward zero, so
			// 0.7 adds 1 and -0.4 adds 0, which the setter then treats as no change.
			if (Mathf.Approximately(modifier, 0.0f)) {
				return;
			}
            LineWeight += (int)(modifier * 2);
        }

		public ArrowheadTypeEnum StartArrowheadType 
        { 
            get
            { 
                return _startArrowheadType;
            }
            set
            {
                if (_startArrowheadType == value) {
                    return;
                }
                _startArrowheadType = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
		}

		public ArrowheadTypeEnum EndArrowheadType 
        { 
            get
            { 
                return _endArrowheadType;
            }
            set
            {
                if (_endArrowheadType == value) {
                    return;
                }
                _endArrowheadType = value;
                if (OnModelWasChanged != null) {
                    OnModelWasChanged();
                }
            }
		}

		public int ArrowheadSize
		{
			get
			{
				return _arrowheadSize;
			}
			set
			{
				if (_arrowheadSize == value) {
					return;
				}
				_arrowheadSize = value;
				if (OnModelWasChanged != null) {
					OnModelWasChanged();
				}
			}
		}

		public void ChangeArrowheadSize(float modifier)
		{
			if (Mathf.Approximately (modifier, 0.0f)) {
				return;
			}

			// Same doubling and truncation: a step of -1.2 becomes -2.4 and lowers the size by 2,
			// with no lower bound.
			ArrowheadSize += (int)(modifier * 2);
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
                _textColor = value;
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

        public void ChangeTextSize(float speed) {
			// The float step is doubled and cut toward zero before it reaches TextSize, so 2.3
			// gives 4.6 and adds 4. A step of 0.3 gives 0.6 and adds 0, and it raises no event
			// because the setter sees an equal value.
			if (Mathf.Approximately(speed, 0.0f)) {
				return;
			}
            TextSize += (int)(speed * 2);
        }

        /// <summary>
        /// Raised after any setter stores a changed value, including changes made through the three
        /// Change methods. It stays null while no one has subscribed, which is why every setter
        /// checks it first.
        /// </summary>
        public event Action OnModelWasChanged;
	}
}
