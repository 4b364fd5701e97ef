/*
 * Lays out children left to right and wraps onto a new row when the next child's preferred width
 * no longer fits the current row's free space. The horizontal input pass builds the row list, and
 * the vertical input pass and both placement passes read it, so Unity's layout order (horizontal
 * input, vertical input, set horizontal, set vertical) is required. Width reported to parents is
 * the widest row; height is the sum of row heights plus spacing between rows. A callback reports
 * changes in the row count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI {
	[ExecuteInEditMode]
	[AddComponentMenu("Layout/LineFolding Layout Group", 160)]
	public sealed class LineFoldingLayoutGroup : LayoutGroup {
		/// <summary>
		/// Per-row bookkeeping: summed x sizes, largest y sizes, the children placed in it and the
		/// width still free.
		/// </summary>
		private sealed class Row {
			public Vector2 MinSize;
			public Vector2 PreferredSize;
			public Vector2 FlexibleSize;
			private Vector2 _size = Vector2.zero;
			
			public Row(int index, Vector2 size, float spacing, RectOffset padding) {
				Items = new List<RectTransform>();
				Index = index;
				_size = size;
				Spacing = spacing;
				Padding = padding;

				// Free space starts at the full rect width minus horizontal padding, and the x
				// sizes start at the padding so row totals include it.
				FreeSpace = Width - padding.horizontal;
				MinSize.x = padding.horizontal;
				PreferredSize.x = padding.horizontal;
			}	

			public float Spacing { get; private set; }
			public RectOffset Padding { get; private set; }

			public Vector2 Size  {
				get {
					return _size;
				}
			}
			
			public float Width {
				get {
					return _size.x;
				}
				set {
					float deltaFreeSpace = _size.x - value;
					_size.x = value;
					FreeSpace = Mathf.Clamp(FreeSpace + deltaFreeSpace, 0, Width);
				}
			}

			public float Height {
				get {
					return _size.y;
				}
				set {
					_size.y = value;
				}
			}
			
			public float FreeSpace {
				get;
				private set;
			}

			public List<RectTransform> Items {
				get;
				private set;
			}

			/// <summary>
			/// The first item takes no spacing; each item subtracts its preferred width plus
			/// spacing from FreeSpace, clamped at zero. E.g. free 300, spacing 10, items 100 and
			/// 120: 300 → 200 → 70.
			/// </summary>
			public void Add(RectTransform item) {
				Items.Add(item);
				var spacing = Items.Count <= 1 ? 0 : Spacing;
				FreeSpace = Mathf.Clamp(FreeSpace - LayoutUtility.GetPreferredSize(item, 0) - spacing, 0, Width);
			}

			public int Index {
				get;
				private set;
			}

			/// <summary>
			/// Spare size divided by total flexibility gives the extra size per unit of flexible
			/// size, or zero when nothing is spare or flexible. E.g. size 300, preferred 240,
			/// flexible 2 gives 30.
			/// </summary>
			public float GetItemFlexibleMultiplier(int axis) {
				var result = 0f;
				var size = Size;
				if(size[axis] > PreferredSize[axis] && FlexibleSize[axis] > 0) {
					result =  (Size[axis] - PreferredSize[axis]) / FlexibleSize[axis];
				}
				return result;
			}
		}
		[SerializeField]
		private Vector2 m_Spacing = Vector2.zero;
		[NonSerialized]
		private List<Row> rows = new List<Row>();
		
		public LineFoldingLayoutGroup() {}

		/// <summary>
		/// x separates items within a row; y separates rows.
		/// </summary>
		public Vector2 spacing { get { return m_Spacing; } set { SetProperty(ref m_Spacing, value); } }

		private int _rowCount;
		/// <summary>
		/// The getter reads the live row list, while the setter only tracks the last value set, so
		/// the callback fires only when a newly set count differs from the previous one.
		/// </summary>
		public int RowCount {
			get { 
				return rows.Count;
			}
			private set {
				if(_rowCount == value) {
					return;
				}
				_rowCount = value;
				if(OnRawCountWasChanged != null) {
					OnRawCountWasChanged();
				}
			}
		}

		public Action OnRawCountWasChanged;

		/// <summary>
		/// Rebuilds all rows from scratch on every horizontal input pass; with no children the
		/// width inputs are just the padding and the row count drops to zero.
		/// </summary>
		private void RearrangeElements() {
			float horizontalPadding = padding.horizontal;
			rows.Clear();
			if(rectChildren.Count == 0) {
				SetLayoutInputForAxis(horizontalPadding, horizontalPadding, horizontalPadding, 0);
				RowCount = 0;
				return;
			}

			float minSize = horizontalPadding;
			float preferredSize = horizontalPadding;
			float flexibleSize = 0;

			int rowIndex = 0;
			Row row = new Row(rowIndex, rectTransform.rect.size, spacing.x, padding);
			rows.Add(row);

			for(int i = 0; i < rectChildren.Count; i++) {
				RectTransform child = rectChildren[i];

				float childMinSize = LayoutUtility.GetMinSize(child, 0);
				float childPreferredSize = LayoutUtility.GetPreferredSize(child, 0);
				float childFlexibleSize = LayoutUtility.GetFlexibleSize(child, 0);

				// A new row opens only when the current row already has an item, so a child wider
				// than the whole row still gets placed, alone in its row. E.g. free 300, spacing
				// 10, children 100, 150, 80: free goes 200, then 40, and 80 + 10 > 40 opens row 1
				// for the third.
				if (row.Items.Count != 0 && (row.FreeSpace < childPreferredSize + spacing[0])) {
					// Width inputs are maxima over rows, since the widest row sets the group
					// width.
					minSize = Mathf.Max(row.MinSize[0], minSize);
					preferredSize = Mathf.Max(row.PreferredSize[0], preferredSize);
					flexibleSize = Mathf.Max(row.FlexibleSize[0], flexibleSize);

					var index = rowIndex + 1;
					rowIndex = index;
					row = new Row(index, rectTransform.rect.size, spacing.x, padding);
					rows.Add(row);
                }
				// Spacing is counted only between items, never before the first one in a row.
				float itemSpacing = row.Items.Count != 0 ? spacing[0] : 0;
				row.MinSize[0] += childMinSize + itemSpacing;
				row.PreferredSize[0] += childPreferredSize + itemSpacing;
				row.FlexibleSize[0] += childFlexibleSize;

				row.Add(child);
			}

            // The last row is folded in here because the loop folds rows in only when it closes
            // them; preferred is kept at least as large as min.
            minSize = Mathf.Max(row.MinSize[0], minSize);
            preferredSize = Mathf.Max(minSize, Mathf.Max(row.PreferredSize[0], preferredSize));
            flexibleSize = Mathf.Max(row.FlexibleSize[0], flexibleSize);
			RowCount = rows.Count;
            SetLayoutInputForAxis(minSize, preferredSize, flexibleSize, 0);
		}

		/// <summary>
		/// Must run after RearrangeElements, whose rows it measures. Row y sizes start at zero and
		/// take the largest child value; group height adds padding, each row and spacing between
		/// rows only. With no rows all vertical inputs are zero, padding included.
		/// </summary>
		private void RearrangeRows() {
			if(rows.Count == 0) {
				SetLayoutInputForAxis(0, 0, 0, 1);
				return;
			}
			float verticalOffset = padding.vertical;

			float minSize = verticalOffset;
			float preferredSize = verticalOffset;
			float flexibleSize = 0;

			for(int i = 0; i < rows.Count; i++) {
				Row row = rows[i];
				for(int j = 0; j < row.Items.Count; j++) {
					var child = row.Items[j];
					float childMinSize = LayoutUtility.GetMinSize(child, 1);
					float childPreferredSize = LayoutUtility.GetPreferredSize(child, 1);
					float childFlexibleSize = LayoutUtility.GetFlexibleSize(child, 1);

					row.MinSize[1] = Mathf.Max(childMinSize, row.MinSize[1]);
					row.PreferredSize[1] = Mathf.Max(childPreferredSize, row.PreferredSize[1]);
					row.FlexibleSize[1] = Mathf.Max(childFlexibleSize, row.FlexibleSize[1]);
				}
				// Rows are placed at their preferred height, which the vertical placement later
				// uses as the step between rows.
				row.Height = row.PreferredSize[1];
				float RowSpacing = i <= 0 ? 0 : spacing[1];

				minSize += row.MinSize[1] + RowSpacing;
				preferredSize += row.PreferredSize[1] + RowSpacing;
				flexibleSize += row.FlexibleSize[1];
			}
			SetLayoutInputForAxis(minSize, preferredSize, flexibleSize, 1);
		}

		/// <summary>
		/// Each row restarts at the same start position; a child gets its preferred width (see
		/// GetMinMaxLerp) plus its share of the row's spare width, and the next child starts after
		/// it and the spacing.
		/// </summary>
		private void SetElementsHorizontal() {
			var size = rectTransform.rect.size;

			float pos = GetPos(0);
			float minMaxLerp = GetMinMaxLerp(0);
			float max = size[0] - padding.horizontal;

			foreach(var row in rows) {
				float currentpos = pos;
				float itemFlexibleMultiplier = row.GetItemFlexibleMultiplier(0);
				for(int i = 0; i < row.Items.Count; i++) {
					var child = row.Items[i];

					float minSize = LayoutUtility.GetMinSize(child, 0);
					float preferredSize = LayoutUtility.GetPreferredSize(child, 0);
					float FlexibleSize = LayoutUtility.GetFlexibleSize(child, 0);
					
					float childSize = Mathf.Lerp(minSize, preferredSize, minMaxLerp);
					childSize += FlexibleSize * itemFlexibleMultiplier;
					// Capping at the inner width keeps one oversized child from spilling past the
					// padding.
					childSize = Mathf.Min(childSize, max);
					SetChildAlongAxis(child, 0, currentpos, childSize);
					currentpos += childSize + spacing[0];
				}
			}
		}

		/// <summary>
		/// Children of a row all start at the row's top, sized by their own preferred height plus a
		/// flexible share computed over the whole group and capped at the rect height; the position
		/// then advances by row height and row spacing.
		/// </summary>
		private void SetElementsVertical() {
			var size = rectTransform.rect.size;

			float pos = GetPos(1);
			float minMaxLerp = GetMinMaxLerp(1);
			float itemFlexibleMultiplier = GetitemFlexibleMultiplier(1);

			foreach(var row in rows) {
				for(int i = 0; i < row.Items.Count; i++) {
					var child = row.Items[i];

					float minSize = LayoutUtility.GetMinSize(child, 1);
					float preferredSize = LayoutUtility.GetPreferredSize(child, 1);
					float FlexibleSize = LayoutUtility.GetFlexibleSize(child, 1);

					float childSize = Mathf.Lerp(minSize, preferredSize, minMaxLerp);
					childSize += FlexibleSize * itemFlexibleMultiplier;
					childSize = Mathf.Min(childSize, size[1]);
					
					SetChildAlongAxis(child, 1, pos, childSize);
				}
				pos += row.Height + spacing[1];
			}
		}

		/// <summary>
		/// Clearing rows and resetting RowCount lets listeners learn the count dropped to zero.
		/// </summary>
		protected override void OnDestroy() {
			base.OnDestroy();

			rows.Clear();
			RowCount = rows.Count;
		}
		
		public override void CalculateLayoutInputHorizontal() {
			// The base call collects rectChildren, which RearrangeElements iterates.
			base.CalculateLayoutInputHorizontal();
			
			RearrangeElements();
		}
		
		public override void CalculateLayoutInputVertical() {
			RearrangeRows();
		}
		
		public override void SetLayoutHorizontal() {
			SetElementsHorizontal ();
		}
		
		public override void SetLayoutVertical() {
			SetElementsVertical();
		}

		/// <summary>
		/// Starts at the left or top padding; when nothing is flexible and the total preferred size
		/// is below the rect size, child alignment shifts the start. E.g. width 400, preferred 300
		/// with horizontal padding 20: GetStartOffset receives 280.
		/// </summary>
		private float GetPos(int axis)  {
			var size = rectTransform.rect.size;
			float itemSize = size[axis];

			float pos = axis == 0 ? padding.left : padding.top;
			if (GetTotalFlexibleSize(axis) == 0 && GetTotalPreferredSize(axis) < itemSize) {
				pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
			}
			return pos;
		}

		/// <summary>
		/// Always 1, so children get their preferred size before any flexible share.
		/// </summary>
		private float GetMinMaxLerp(int axis) {
			return 1;
		}
		
		/// <summary>
		/// Group-wide flexible share used for heights; e.g. rect height 500, total preferred 400,
		/// total flexible 4 gives 25 per flexible unit.
		/// </summary>
		private float GetitemFlexibleMultiplier(int axis) {
			var size = rectTransform.rect.size;
			float itemSize = size[axis];

			float multiplier = 0;
			if (itemSize > GetTotalPreferredSize(axis) && GetTotalFlexibleSize(axis) > 0) {
				multiplier =  (itemSize - GetTotalPreferredSize(axis)) / GetTotalFlexibleSize(axis);
			}
			return multiplier;
		}
	}
}
