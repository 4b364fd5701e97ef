/*
 * Keeps the line and arrowhead settings of an arrow in memory and tells listeners when one
 * changes. Every setter stores a value only when it differs from the current one and then raises
 * OnModelWasChanged. Both Change methods pass their integer step through those setters, so they
 * share the check and the event. SaveShapeProps has an empty body, so nothing is written anywhere.
 */
using System;




using UnityEngine;



namespace markup
{
	public class TestArrowInspectorModel : IArrowInspectorModel
	{
		private ColorTypeEnum _lineColor;
		private int _weight;
		private LineTypeEnum _lineType;
		private ArrowheadTypeEnum _startArrowheadType;
		private ArrowheadTypeEnum _endArrowheadType;
		private int _arrowheadSize;

		public void SaveShapeProps()
		{
		}

        public ColorTypeEnum LineColor 
        { 
            get
            { 
                return _lineColor;
            }
            set
            {
                // Returning on an equal value means no event fires for a write that changes
                // nothing, so a listener that writes the displayed value back cannot start a loop.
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
			// Steps within float tolerance of zero are ignored. Other steps are doubled and
			// truncated toward zero, so 0.7 adds 1, -1.3 subtracts 2 and 0.4 adds 0. No clamp is
			// applied, so the weight can drop below zero.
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

			// Same rule as ChangeLineWeight: a step of 1.6 becomes 3.2 and raises the size by 3.
			ArrowheadSize += (int)(modifier * 2);
		}

        public event Action OnModelWasChanged;
	}
}
