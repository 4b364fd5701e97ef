/*
 * Holds one revision's data and its on-screen row. The model creates a RevisionView lazily on the
 * first positioned Repaint, pushes its data and state into it, and forwards the view's single and
 * double clicks as its own OnWasSelected and OnWasOpened events. Changing Raw or State repaints an
 * existing view, and Release hands the view back. RevisionModelSearchRequest matches models
 * against a search string.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using amazon.lib;


namespace ui.screens.revisions {
	public sealed class RevisionModel {
		public class RawData {
			public long		Revision;
			public string	Author;
			public DateTime	Date;
			public string	Version;
		}

		private RawData i_Raw;

		public	RawData	Raw {
			get  { 
				return i_Raw; 
			}
			
			private set {
				// Setting the same object again does nothing; a new object repaints any existing
				// view.
				if(i_Raw == value) return;

				i_Raw = value;
				Repaint ();
			}
		}

		public long			Revision	{ get { return Raw.Revision; } }
		public string		Author		{ get { return Raw.Author; } }
		public DateTime		Date		{ get { return Raw.Date; } }
		public string		Version		{ get { return Raw.Version; } }

		
		/// <summary>
		/// Flags such as Latest, Current and Selected, read by RevisionView.Refresh; each change
		/// repaints.
		/// </summary>
		private RevisionModelStateEnum	_state = RevisionModelStateEnum.None;
		public RevisionModelStateEnum	State {
			get { 
				return this._state; 
			}
			set { 
				if (this._state == value)
					return;

				this._state = value;
				this.Repaint ();
			}
		}

		/// <summary>
		/// Position in the list, passed to the view and used in its name.
		/// </summary>
		public int Order {get; set;}


		private readonly iGUIElement	holder;
		private readonly RevisionView	viewPrefab;

		public RevisionModel(RawData raw, iGUIElement parent, RevisionView	prefab) {
			this.holder		= parent;
			this.viewPrefab	= prefab;
			// Assigned last; the Repaint it triggers returns at once because no view exists yet.
			this.Raw 		= raw;
		}
		
		/// <summary>
		/// Layout repaint: creates the view on first use, then sets position, width and order as
		/// well as content.
		/// </summary>
		public	void	Repaint(float y, float width) {
			if(View == null)
				View = Spawn ();
			View.Refresh (Revision, State, Author, Date, y, width, Order);
		}

		public	void	Repaint() {
			if(View == null) return;	// no need to repaint - there isn't any view

			View.Refresh (Revision, State, Author, Date);
		}

		public	void	Release() {
			// Goes through the View setter, which detaches and recycles the current view.
			View = null;
		}

		#region Handling Single Click

		private System.Action<RevisionModel> i_OnWasCleicked;
		public event System.Action<RevisionModel> OnWasSelected {
			// Lock-free add: retries the CompareExchange until no other thread has replaced the
			// delegate between the read and the write. Remove and OnWasOpened use the same loop.
			add {
				System.Action<RevisionModel> tmp, 
				inc = this.i_OnWasCleicked;
				do {
					tmp = inc;
					inc = System.Threading.Interlocked.CompareExchange (ref this.i_OnWasCleicked, 
					                                                  (System.Action<RevisionModel>) System.Delegate.Combine (tmp, value), inc);
				} while (inc != tmp);
			}
			remove {
				System.Action<RevisionModel> tmp, 
				dec = this.i_OnWasCleicked;
				do {
					tmp = dec;
					dec = System.Threading.Interlocked.CompareExchange (ref this.i_OnWasCleicked, 
					                                                  (System.Action<RevisionModel>) System.Delegate.Remove (tmp, value), dec);
				} while (dec != tmp);
			}
		}
		private void	Select() {
			if(this.i_OnWasCleicked != null) 
				this.i_OnWasCleicked(this);
		}

		#endregion

		#region Handling Double Click

		private System.Action i_OnOpend;
		public event System.Action OnWasOpened {
			add {
				System.Action tmp, 
				inc = this.i_OnOpend;
				do {
					tmp = inc;
					inc = System.Threading.Interlocked.CompareExchange (ref this.i_OnOpend, 
					                                                  (System.Action) System.Delegate.Combine (tmp, value), inc);
				} while (inc != tmp);
			}
			remove {
				System.Action tmp, 
				dec = this.i_OnOpend;
				do {
					tmp = dec;
					dec = System.Threading.Interlocked.CompareExchange (ref this.i_OnOpend, 
					                                                  (System.Action) System.Delegate.Remove (tmp, value), dec);
				} while (dec != tmp);
			}
		}
		private void	Open() {
			if(this.i_OnOpend != null) 
				this.i_OnOpend();
		}

		#endregion
		
		private RevisionView	i_View;
		public RevisionView 	View {
			get { 
				return this.i_View; 
			}
			
			private set {
				// Unsubscribes before recycling, so a reused view no longer forwards clicks to
				// this model.
				if(this.i_View == value) return;	// nothing was changed
				
				if(this.i_View != null) {
					this.i_View.transform.parent = null;
					this.i_View.OnSingleClick 	-= this.Select;
					this.i_View.OnDoubleClick	-= this.Open;

					this.i_View.Recycle (true);
				}
				 
				this.i_View = value;
			}
		}

		private RevisionView Spawn() {
			// Reset clears the view's old handlers and titles before this model subscribes. The
			// name reads like 2#41.dev for order 2, revision 41 and author dev.
			var revisionView = viewPrefab.Spawn (this.holder.transform);
			revisionView.Reset ();
			revisionView.name 				  = string.Format("{0}#{1}.{2}", Order, Revision, Author);
			revisionView.OnSingleClick 	+= this.Select;
			revisionView.OnDoubleClick	+= this.Open;

			return revisionView;
		}
	}

	public sealed class RevisionModelSearchRequest : SearchRequest<RevisionModel> {
		public RevisionModelSearchRequest(SimpleFilterViewImpl search, int order = 0) : base(search, order) {
		}

		/// <summary>
		/// An empty request matches every non-null item. Otherwise, in lower case, the revision
		/// number must equal the request exactly, or the author must contain it: 12 matches
		/// revision 12 but not 120, and "and" matches author sandman.
		/// </summary>
		public override bool MatchFilter(RevisionModel item)
		{
			if (item == null)
				return false;

			if (string.IsNullOrEmpty(StringRequest))
				return true;

			var filterValue = StringRequest.ToLower();
			
			if (item.Revision.ToString().ToLower() == filterValue) return true;
			if (!string.IsNullOrEmpty (item.Author) && item.Author.ToLower ().Contains (filterValue)) return true;
			
			return false;
		}
	}
}
