// Stand-in for the game engine's UI library: selectable widgets keeping their state and firing their events
// (Selectable, Button, Toggle, Scrollbar).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
	[Serializable]
	public struct ColorBlock {
		public Color normalColor { get; set; }
		public Color highlightedColor { get; set; }
		public Color pressedColor { get; set; }
		public Color disabledColor { get; set; }

		internal static ColorBlock defaultColorBlock {
			get {
				return new ColorBlock {
					normalColor = new Color32(255, 255, 255, 255),
					highlightedColor = new Color32(245, 245, 245, 255),
					pressedColor = new Color32(200, 200, 200, 255),
					disabledColor = new Color32(200, 200, 200, 128)
				};
			}
		}
	}

	/// <summary>A widget that can be interactable, pressed, hovered and selected (it becomes the event system's selection when pressed).</summary>
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
		[SerializeField]
		private bool m_Interactable = true;
		[NonSerialized]
		private bool pointerInside;
		[NonSerialized]
		private bool pointerDown;
		[NonSerialized]
		private bool hasSelection;

		/// <summary>
		/// The colours are only stored here. Unity's Selectable tints its target graphic with them
		/// each time its state changes.
		/// </summary>
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

		public bool interactable {
			get { return m_Interactable; }
			set {
				if(m_Interactable == value) {
					return;
				}
				m_Interactable = value;
				if(!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) {
					EventSystem.current.SetSelectedGameObject(null);
				}
			}
		}

		/// <summary>Interactable and not inside a non-interactable CanvasGroup.</summary>
		public virtual bool IsInteractable() {
			return m_Interactable && CanvasGroup.AllowsInteraction(gameObject);
		}

		protected bool IsPressed() {
			return IsActive() && pointerDown && pointerInside;
		}

		protected bool IsHighlighted() {
			return IsActive() && IsInteractable() && (pointerInside || hasSelection);
		}

		/// <summary>
		/// This stub keeps hasSelection as it was. Unity's Selectable also clears it when disabled.
		/// </summary>
		protected override void OnDisable() {
			pointerInside = false;
			pointerDown = false;
		}

		public virtual void Select() {
			if(EventSystem.current != null && !EventSystem.current.alreadySelecting) {
				EventSystem.current.SetSelectedGameObject(gameObject);
			}
		}

		public virtual void OnPointerDown(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			if(IsInteractable() && EventSystem.current != null && !EventSystem.current.alreadySelecting) {
				EventSystem.current.SetSelectedGameObject(gameObject, eventData);
			}
			pointerDown = true;
		}

		public virtual void OnPointerUp(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			pointerDown = false;
		}

		public virtual void OnPointerEnter(PointerEventData eventData) {
			pointerInside = true;
		}

		public virtual void OnPointerExit(PointerEventData eventData) {
			pointerInside = false;
		}

		public virtual void OnSelect(BaseEventData eventData) {
			hasSelection = true;
		}

		public virtual void OnDeselect(BaseEventData eventData) {
			hasSelection = false;
		}
	}

	/// <summary>
	/// There is no submit handling here. Unity's Button also fires onClick on a submit event.
	/// </summary>
	public class Button : Selectable, IPointerClickHandler {
		[Serializable]
		public class ButtonClickedEvent : UnityEvent {
		}

		[SerializeField]
		private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick {
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		/// <summary>A left click on an active, interactable button invokes onClick.</summary>
		public virtual void OnPointerClick(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			if(IsActive() && IsInteractable()) {
				m_OnClick.Invoke();
			}
		}
	}

	/// <summary>A scroll bar; dragging it arrives through OnDrag.</summary>
	public class Scrollbar : Selectable, IDragHandler {
		/// <summary>
		/// This method is empty here. Unity's Scrollbar moves its handle while dragged and changes
		/// its value.
		/// </summary>
		public virtual void OnDrag(PointerEventData eventData) {
		}
	}

	/// <summary>
	/// This stub has no toggle group or checkmark graphic, unlike Unity's Toggle.
	/// </summary>
	public class Toggle : Selectable, IPointerClickHandler {
		[Serializable]
		public class ToggleEvent : UnityEvent<bool> {
		}

		[SerializeField]
		private bool m_IsOn;

		public ToggleEvent onValueChanged = new ToggleEvent();

		/// <summary>Setting a different value fires onValueChanged.</summary>
		public bool isOn {
			get { return m_IsOn; }
			set {
				if(m_IsOn == value) {
					return;
				}
				m_IsOn = value;
				onValueChanged.Invoke(m_IsOn);
			}
		}

		/// <summary>A left click on an active, interactable toggle flips it.</summary>
		public virtual void OnPointerClick(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			if(IsActive() && IsInteractable()) {
				isOn = !isOn;
			}
		}
	}
}
