/*
 * Keeps an undo/redo history of markup edits as two stacks of history entries. Each entry records
 * a markup index, a timestamp and the before and after data of one kind of change. Callers build
 * an entry after an edit and pass it to AddHistory. Undo and Redo move the top entry from one
 * stack to the other and call the entry's own Undo or Redo, which hands the entry to the matching
 * MarkupManager method that applies the change. Entries flagged as continuous merge into the
 * previous entry of the same type if they arrive within 0.7 seconds, so a run of quick edits
 * becomes one step. AddHistory, Undo, Redo and Clear each end by raising UndoRedoStackChanged with
 * the two stack sizes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using vim;
using markup;
public class MarkupsHistory
	{
		#region MarkupHistoryElements

		/// <summary>
		/// Base of every history entry. Subclasses add the values they need and pass the whole
		/// entry, including markupIndex, to a MarkupManager handler, which does the actual undo or
		/// redo.
		/// </summary>
		public abstract class MarkupHistoryElem
		{
			public int markupIndex;
			public DateTime time;
			/// <summary>
			/// False unless a subclass constructor sets it. AddHistory merges a new entry into the
			/// top entry only when this is true on both and they have the same runtime type.
			/// </summary>
			public bool changesCanBeContinious;

			public abstract void Undo(MarkupManager man);

			public abstract void Redo(MarkupManager man);

			public MarkupHistoryElem(int markupIndex)
			{
				this.markupIndex = markupIndex;
				// This timestamp is what AddHistory compares against the 0.7 second merge window.
				UpdateTime();
			}

			protected void UpdateTime()
			{
				time = DateTime.Now;
			}

			/// <summary>
			/// AddHistory calls this on the older, stored entry when merging. The base version only
			/// resets the timestamp to now, so the merge window is measured from the latest merged
			/// change. Subclasses also copy the new "to" values and keep their own "from" values.
			/// </summary>
			public virtual void UpdateFrom(MarkupHistoryElem fromData)
			{
				UpdateTime();
			}
		}

		public class MarkupCreated : MarkupHistoryElem
		{
			public vim.Marker.Markup newMarkup;

			public MarkupCreated(int markupIndex, vim.Marker.Markup newMarkup) : base(markupIndex)
			{
				this.newMarkup = newMarkup;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupCreated(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupCreated(this);
			}
		}

		public class MarkupDeleted : MarkupHistoryElem
		{
			public vim.Marker.Markup wasMarkup;

			public MarkupDeleted(int markupIndex, vim.Marker.Markup wasMarkup) : base(markupIndex)
			{
				this.wasMarkup = wasMarkup;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupDeleted(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupDeleted(this);
			}
		}

		public class MarkupMoved : MarkupHistoryElem
		{
			/// <summary>
			/// Position data for a shape. The text, text-size and stroke-thickness entries below
			/// inherit it, so they carry a position change too, and its "to" part is refreshed when
			/// entries merge.
			/// </summary>
			public MarkupShape.ChangePositionData moveChangeData;

			public MarkupMoved(int markupIndex, MarkupShape.ChangePositionData movedFromData) : base(markupIndex)
			{
				moveChangeData = movedFromData;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupMoved(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupMoved(this);
			}
		}

		/// <summary>
		/// Inherits the position data but overrides Undo and Redo. It leaves changesCanBeContinious
		/// false, so each text edit stays its own undo step.
		/// </summary>
		public class TextPropChanged : MarkupMoved
		{
			public string textFrom;
			public string textTo;

			public TextPropChanged(int markupIndex, MarkupShape.ChangePositionData movedFromData, string textFrom, string textTo) : base(markupIndex, movedFromData)
			{
				this.textFrom = textFrom;
				this.textTo = textTo;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupTextChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupTextChanged(this);
			}
		}

		public class TextSizePropChanged : MarkupMoved
		{
			public float sizeFrom;
			public float sizeTo;

			public TextSizePropChanged(int markupIndex, MarkupShape.ChangePositionData movedFromData, float sizeFrom, float sizeTo) : base(markupIndex, movedFromData)
			{
				this.sizeFrom = sizeFrom;
				this.sizeTo = sizeTo;
				// Setting this lets AddHistory fold a quick run of size edits into one entry.
				changesCanBeContinious = true;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupTextSizeChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupTextSizeChanged(this);
			}

			public override void UpdateFrom(MarkupHistoryElem fromData)
			{
				base.UpdateFrom(fromData);
				// The "as" cast guards the copy. If the types differ, nothing is copied and only
				// the timestamp changes, although AddHistory only passes entries of the same type.
				TextSizePropChanged tData = fromData as TextSizePropChanged;
				if (tData != null)
				{
					// Only the "to" sides are replaced, while sizeFrom and moveChangeData.from
					// stay from the first entry of the run. One Undo therefore returns to the
					// state before the whole run. For example, quick steps 10→11, 11→12 and 12→13
					// end as one entry 10→13.
					sizeTo = tData.sizeTo;
					moveChangeData.to = tData.moveChangeData.to;
				}
			}
		}

		public class StrokeThicknessPropChanged : MarkupMoved
		{
			public float strokeThicknessFrom;
			public float strokeThicknessTo;

			public StrokeThicknessPropChanged(int markupIndex, MarkupShape.ChangePositionData movedFromData, float strokeThicknessFrom, float strokeThicknessTo) : base(markupIndex, movedFromData)
			{
				this.strokeThicknessFrom = strokeThicknessFrom;
				this.strokeThicknessTo = strokeThicknessTo;
				changesCanBeContinious = true;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupStrokeThicknessChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupStrokeThicknessChanged(this);
			}

			public override void UpdateFrom(MarkupHistoryElem fromData)
			{
				base.UpdateFrom(fromData);
				StrokeThicknessPropChanged strokeData = fromData as StrokeThicknessPropChanged;
				if (strokeData != null)
				{
					// Same merge rule as text size: the thickness and position "to" values
					// advance, and the starting values are kept.
					strokeThicknessTo = strokeData.strokeThicknessTo;
					moveChangeData.to = strokeData.moveChangeData.to;
				}
			}
		}

		/// <summary>
		/// Has no position data. A merge copies only newValue and keeps the first oldValue.
		/// </summary>
		public class ArrowSizePropChanged : MarkupHistoryElem
		{
			public float oldValue;
			public float newValue;

			public ArrowSizePropChanged(int markupIndex, float oldValue, float newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
				changesCanBeContinious = true;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupArrowSizePropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupArrowSizePropChanged(this);
			}

			public override void UpdateFrom(MarkupHistoryElem fromData)
			{
				base.UpdateFrom(fromData);
				ArrowSizePropChanged arrowSizeData = fromData as ArrowSizePropChanged;
				if (arrowSizeData != null)
				{
					newValue = arrowSizeData.newValue;
				}
			}
		}

		/// <summary>
		/// The enum-valued properties (stroke type, the three colours, alignment, opacity and both
		/// arrowheads) use a plain old/new pair and are never flagged continuous. Each change is
		/// therefore a separate step.
		/// </summary>
		public class StrokeTypePropChanged : MarkupHistoryElem
		{
			public LineTypeEnum oldValue;
			public LineTypeEnum newValue;

			public StrokeTypePropChanged(int markupIndex, LineTypeEnum oldValue, LineTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupStrokeTypePropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupStrokeTypePropChanged(this);
			}
		}

		public class TextColorPropChanged : MarkupHistoryElem
		{
			public ColorTypeEnum oldValue;
			public ColorTypeEnum newValue;

			public TextColorPropChanged(int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupTextColorPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupTextColorPropChanged(this);
			}
		}

		public class TextAlignmentPropChanged : MarkupHistoryElem
		{
			public TextAlignmentEnum oldValue;
			public TextAlignmentEnum newValue;

			public TextAlignmentPropChanged(int markupIndex, TextAlignmentEnum oldValue, TextAlignmentEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupTextAlignmentPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupTextAlignmentPropChanged(this);
			}
		}

		public class StrokeColorPropChanged : MarkupHistoryElem
		{
			public ColorTypeEnum oldValue;
			public ColorTypeEnum newValue;

			public StrokeColorPropChanged(int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupStrokeColorPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupStrokeColorPropChanged(this);
			}
		}

		public class FillColorPropChanged : MarkupHistoryElem
		{
			public ColorTypeEnum oldValue;
			public ColorTypeEnum newValue;

			public FillColorPropChanged(int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupFillColorPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupFillColorPropChanged(this);
			}
		}

		public class OpacityPropChanged : MarkupHistoryElem
		{
			public OpacityTypeEnum oldValue;
			public OpacityTypeEnum newValue;

			public OpacityPropChanged(int markupIndex, OpacityTypeEnum oldValue, OpacityTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupOpacityPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupOpacityPropChanged(this);
			}
		}

		public class ArrowStartPropChanged : MarkupHistoryElem
		{
			public ArrowheadTypeEnum oldValue;
			public ArrowheadTypeEnum newValue;

			public ArrowStartPropChanged(int markupIndex, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupArrowStartPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupArrowStartPropChanged(this);
			}
		}

		public class ArrowEndPropChanged : MarkupHistoryElem
		{
			public ArrowheadTypeEnum oldValue;
			public ArrowheadTypeEnum newValue;

			public ArrowEndPropChanged(int markupIndex, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(markupIndex)
			{
				this.oldValue = oldValue;
				this.newValue = newValue;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupArrowEndPropChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupArrowEndPropChanged(this);
			}
		}

		/// <summary>
		/// Records two indices: markupIndex as passed first and oldMarkupIndex as passed second.
		/// There are no property values, so these two indices are all the manager receives for a
		/// reorder.
		/// </summary>
		public class MarkupOrderChanged : MarkupHistoryElem
		{
			public int oldMarkupIndex;

			public MarkupOrderChanged(int markupIndex, int oldMarkupIndex) : base(markupIndex)
			{
				this.oldMarkupIndex = oldMarkupIndex;
			}

			public override void Undo(MarkupManager man)
			{
				man.Undo_MarkupOrderChanged(this);
			}

			public override void Redo(MarkupManager man)
			{
				man.Redo_MarkupOrderChanged(this);
			}
		}

		#endregion

		/// <summary>
		/// Receives (undo count, redo count). It is raised even when AddHistory gets null and
		/// nothing changed.
		/// </summary>
		public event Action<int, int> UndoRedoStackChanged;
		private MarkupManager manager;

		/// <summary>
		/// The top of undoStack is the most recent applied change. redoStack holds undone entries,
		/// with the most recently undone on top.
		/// </summary>
		private Stack<MarkupHistoryElem> undoStack = new Stack<MarkupHistoryElem>();
		private Stack<MarkupHistoryElem> redoStack = new Stack<MarkupHistoryElem>();

		public MarkupsHistory(MarkupManager man)
		{
			manager = man;
		}

		public void AddHistory(MarkupHistoryElem historyElem)
		{
			if (historyElem != null)
			{
				bool addedNew = false;
				// A merge is tried only for a continuous entry, and only against the top entry.
				// That entry is popped to inspect it and pushed back in every branch, so the order
				// of the stack never changes here.
				if (undoStack.Count > 0 && historyElem.changesCanBeContinious)
				{
					MarkupHistoryElem lastHistoryElem = undoStack.Pop();
					if (lastHistoryElem.changesCanBeContinious && lastHistoryElem.GetType() == historyElem.GetType())
					{
						const float continiousChangesTimeThresholdSec = 0.7f;
						// The window is measured from the stored entry's time, which UpdateFrom
						// refreshes on each merge. Entries made at 0.0, 0.5 and 1.1 s therefore
						// all fold into one, with gaps of 0.5 and 0.6 s. A gap of 0.8 s starts a
						// new entry.
						if ((historyElem.time - lastHistoryElem.time).TotalSeconds < continiousChangesTimeThresholdSec)
						{
							addedNew = true;
							lastHistoryElem.UpdateFrom(historyElem);
						}
					}
					undoStack.Push(lastHistoryElem);
				}

				// A merged entry leaves redoStack as it is. Only a newly pushed entry clears it,
				// which ends redo after a distinct new edit.
				if (!addedNew)
				{
					undoStack.Push(historyElem);
					redoStack.Clear();
				}
			}
			UndoRedoChanged();
		}

		/// <summary>
		/// Each flag makes the undo or redo statistic go out once. Clear resets both flags, so each
		/// statistic can go out again after the next reset.
		/// </summary>
		private bool statUndoSent = false;
		private bool statRedoSent = false;

		public void Undo()
		{
			
			if (undoStack.Count == 0)
				return;

			if (!statUndoSent)
			{
				Statistics.AddStat(StatActionType.MarkupUndo);
				statUndoSent = true;
			}
			
			// The entry moves to redoStack before the manager reverts it. A Redo right after pops
			// this same entry and reapplies it.
			MarkupHistoryElem lastHistoryElem = undoStack.Pop();
			redoStack.Push(lastHistoryElem);
			lastHistoryElem.Undo(manager);

			UndoRedoChanged();
		}

		public void Redo()
		{
			
			if (redoStack.Count == 0)
				return;

			if (!statRedoSent)
			{
				Statistics.AddStat(StatActionType.MarkupRedo);
				statRedoSent = true;
			}

			MarkupHistoryElem lastUndoElem = redoStack.Pop();
			undoStack.Push(lastUndoElem);
			lastUndoElem.Redo(manager);

			UndoRedoChanged();
		}

		public void Clear()
		{
			statRedoSent = false;
			statUndoSent = false;
			undoStack.Clear();
			redoStack.Clear();
			UndoRedoChanged();
		}

		private void UndoRedoChanged()
		{
			if (UndoRedoStackChanged != null)
				UndoRedoStackChanged(undoStack.Count, redoStack.Count);
		}
	}
