/*
 * Keeps the background and border settings of a primitive shape in memory and tells listeners when
 * one changes. Every setter stores a value only when it differs from the current one and then
 * raises OnModelWasChanged. ChangeBorderWeight turns a float step into an integer change through
 * the BorderWeight setter. SaveShapeProps has an empty body.
 */
using System;




using UnityEngine;



namespace markup
{
	public class TestPrimitiveInspectorModel : IPrimitiveInspectorModel
	{
		private ColorTypeEnum _backgroundColor;
		private OpacityTypeEnum _opacity;
		private ColorTypeEnum _borderColor;
		private int _weight;
		private LineTypeEnum _lineType;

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
                // Skipping equal values keeps OnModelWasChanged from firing for writes that change
                // nothing; the other setters use the same guard.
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

        public void ChangeBorderWeight(float speed) {
			// Near-zero steps are ignored. Other steps are doubled and truncated toward zero, so
			// 1.8 adds 3, -0.9 subtracts 1 and 0.2 adds nothing. The weight is not clamped.
			if (Mathf.Approximately(speed, 0.0f)) {
				return;
			}
            BorderWeight += (int)(speed * 2);
        }

        /// <summary>
        /// Stays null until someone subscribes, which is why each setter checks it before raising
        /// it.
        /// </summary>
        public event Action OnModelWasChanged;
	}
}
