/*
 * Renders one row of the revision history list on a required MultistateButton. Awake caches the
 * button and turns its click and double-click callbacks into OnSingleClick and OnDoubleClick
 * events. Refresh writes the revision number, author, local date and time and a status label, and
 * maps the state flags to a button state; its longer overload also sets layout. Reset returns the
 * row to a blank, unsubscribed state.
 */
using System;
using UnityEngine;
using ui.common;


namespace ui.screens.revisions {

	[RequireComponent(typeof(MultistateButton))]
	public sealed class RevisionView : MonoBehaviour {
		[SerializeField] 
		private Element	statusElement;
		[SerializeField]
		private Element	revisionElement;
		[SerializeField]
		private Element	authorElement;
		[SerializeField]
		private Element	dateElement;
		[SerializeField]
		private Element	timeElement;

		/// <summary>
		/// Cached in Awake; every other member relies on Awake having run.
		/// </summary>
		private MultistateButton	Holder;
		
		public float		Y	{get {return Holder.positionAndSize.y;}}

		public const float  Height 		= 30f;

		// Single Clicked
		private System.Action	i_OnViewClicked;
		public event System.Action OnSingleClick {
			// Retries the CompareExchange until no other thread has changed the delegate in
			// between; remove and OnDoubleClick follow the same loop.
			add {
				System.Action	tmp, 
				inc = this.i_OnViewClicked;
				do {
					tmp = inc;
					inc = System.Threading.Interlocked.CompareExchange (ref this.i_OnViewClicked, 
					                                                  (System.Action) System.Delegate.Combine (tmp, value), inc);
				} while (inc != tmp);
			}
			remove {
				System.Action tmp, 
				dec = this.i_OnViewClicked;
				do {
					tmp = dec;
					dec = System.Threading.Interlocked.CompareExchange (ref this.i_OnViewClicked, 
					                                                  (System.Action) System.Delegate.Remove (tmp, value), dec);
				} while (dec != tmp);
			}
		}
		private void	FireSingleClick() {
			if(this.i_OnViewClicked != null)
				this.i_OnViewClicked();
		}

		// Double Clicked
		private System.Action	i_OnViewDoubleClicked;
		public event System.Action OnDoubleClick {
			add {
				System.Action	tmp, 
				inc = this.i_OnViewDoubleClicked;
				do {
					tmp = inc;
					inc = System.Threading.Interlocked.CompareExchange (ref this.i_OnViewDoubleClicked, 
					                                                  (System.Action) System.Delegate.Combine (tmp, value), inc);
				} while (inc != tmp);
			}
			remove {
				System.Action tmp, 
				dec = this.i_OnViewDoubleClicked;
				do {
					tmp = dec;
					dec = System.Threading.Interlocked.CompareExchange (ref this.i_OnViewDoubleClicked, 
					                                                  (System.Action) System.Delegate.Remove (tmp, value), dec);
				} while (dec != tmp);
			}
		}
		private void	FireDoubleClick() {
			if(this.i_OnViewDoubleClicked != null)
				this.i_OnViewDoubleClicked();
		}

		private void	Awake()
		{
			this.Holder	= GetComponent<MultistateButton>();

			// The button callbacks only fire the events; RevisionModel.Spawn adds the subscribers.
			this.Holder.clickCallback		 += this.FireSingleClick;
			this.Holder.doubleClickCallback  += this.FireDoubleClick;
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date, float y, float width, int order)
		{
			// Layout is applied first, then the content overload runs.
			this.Holder.positionAndSize.y		= y;
			this.Holder.positionAndSize.width	= width;
			this.Holder.order					= order;

			Refresh (revision, status, author, date);
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date)
		{
			// Stored revision numbers are shown one higher, so revision 0 displays as 1.
			this.revisionElement.Title	= (revision + 1).ToString ();
			this.authorElement.Title	= author;
			// Converted to local time before formatting with the user text formats.
			var datetime				= date.ToLocalTime ();
			this.dateElement.Title		= string.Format (aux.UserText.shortDateFormating, datetime);
			this.timeElement.Title		= string.Format (aux.UserText.shortTimeFormating, datetime);

			// Latest wins over Current for the label; with neither flag the label is empty.
			this.statusElement.Title	= status.Has(RevisionModelStateEnum.Latest) ? aux.UserText.latestRevision : 
											status.Has(RevisionModelStateEnum.Current)  ? aux.UserText.currentRevision : string.Empty;
			// Selected gives Down, else Current gives Over, else Up, so a Latest|Current row is
			// labeled latest and drawn Over.
			this.Holder.CurrentState  	= status.Has(RevisionModelStateEnum.Selected) ? MultistateButton.State.Down : 
											status.Has(RevisionModelStateEnum.Current) ? MultistateButton.State.Over : MultistateButton.State.Up; 
		}
		public void	Reset() {
			this.Holder.CurrentState = MultistateButton.State.Up;

			this.revisionElement.Title = string.Empty;
			this.authorElement.Title   = string.Empty;
			this.dateElement.Title     = string.Empty;
			this.statusElement.Title   = string.Empty;
			// Dropping the handlers means a reused view keeps no subscribers from its previous
			// model.
			this.i_OnViewClicked       = null;
			this.i_OnViewDoubleClicked = null;
		}
	}
}
