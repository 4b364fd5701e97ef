using System;
using aux;
using application.logic;
using JsonFx.Json;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Base class that implements the 'radio group item' mechanics.
	/// 'Radio group items' are the items that are tied 
	/// one-to-one with the 'radio group' controls.
	/// </summary>
	/// <seealso cref="RadioGroup"/>
	[RequireComponent(typeof(ToggleButton))]
	public class RadioGroupItem : MonoBehaviour
	{
		/// <summary>
		/// Gets the height of the item using the holding element.
		/// </summary>
		/// <value>The height of the item.</value>
		public virtual float ItemHeight {
			get {
				return holder.rect.height;
			}
		}

		/// <summary>
		/// Stays -1 until assigned, so an item without an index cannot be told apart by Id alone.
		/// </summary>
		[SerializeField]
		private int _index = -1;

		/// <summary>
		/// Gets or sets the item's index.
		/// 
		/// The index is unique within a radio group, while different 'radio groups' 
		/// may have different items with the same indexes.
		/// </summary>
		/// <value>The identifier.</value>
		public int Id
		{
			get { return _index;   }
			set { _index = value; }
		}

		/// <summary>
		/// Gets or sets the title of the holding button.
		/// </summary>
		/// <value>The title.</value>
		public string Title {
			get { return holder.Title;  }
			set { holder.Title = value; }
		}

		/// <summary>
		/// Occurs when the title was changed.
		/// </summary>
		public event Action<string> OnTitleWasChanged;
		
		/// <summary>
		/// Gets the toggle button that holds the state of the radio group item.
		/// </summary>
		/// <value>The holder that represents element's state.</value>
		public ToggleButton holder { 
			get; 
			private set;
		}

		/// <summary>
		/// Use 'awake' method to initialize component in run-time before any
		/// radio group methods (that may be called in 'start') may be called.
		/// </summary>
		protected virtual void Awake()
		{
			// The component is required by the class attribute, so holder is set before any
			// subscriber reads Title or Selected.
			holder = GetComponent<ToggleButton>();

			// The handler is added once in Awake and never removed, so it lives as long as this
			// object.
			holder.TitleChanged += (string value) => {
				if (OnTitleWasChanged != null)
				{
					OnTitleWasChanged(value);
				}
			};
		}

		/// <summary>
		/// Use start to subscribe on the events of the 'holder'.
		/// </summary>
		protected virtual void Start ()
		{
			// Subscribing in Start rather than Awake means clicks are only forwarded once the
			// object has started.
			holder.clickCallback += this.Action;
		}
		
		/// <summary>
		/// Gets or sets the value that represents the element's selection state.
		/// </summary>
		/// <example>
		/// foreach item in (RadioGroup::items) item.Selected = false;
		/// 
		/// Actually, the process of the elements resetting is handled by the radio 
		/// group itself. 
		/// </example>
		/// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
		public bool Selected {
			get { return holder.IsOn; }
			set {
				// Setting the current state again is a no-op, so On or Off is never called twice
				// in a row.
				if (Selected == value) {
					return;
				}

				// call `On` when selected is true
				// call `Off` when selected is false
				if (value) {
					holder.On();
				} else {
					holder.Off();
				}
			}
		}

		/// <summary>
		/// Custom logic to do when the 'holder' was clicked.
		/// </summary>
		protected virtual void Action() {
			// Derived items override Action and should call this base to keep OnAction raised.
			if (OnAction != null) {
				OnAction (this);
			}
		}

		/// <summary>
		/// Occurs after the <see cref="RadioGroupItem"/> Action method call.
		/// </summary>
		public event Action<RadioGroupItem> OnAction;
	}
}
