// Stand-in for the game engine's UI library: selectable widgets keeping their state and firing their events
// (Selectable, Button, Toggle, ToggleGroup, Slider, Scrollbar, Dropdown).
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
		public float colorMultiplier { get; set; }
		public float fadeDuration { get; set; }

		public static ColorBlock defaultColorBlock {
			get {
				return new ColorBlock {
					normalColor = new Color32(255, 255, 255, 255),
					highlightedColor = new Color32(245, 245, 245, 255),
					pressedColor = new Color32(200, 200, 200, 255),
					disabledColor = new Color32(200, 200, 200, 128),
					colorMultiplier = 1f,
					fadeDuration = 0.1f
				};
			}
		}
	}

	[Serializable]
	public struct SpriteState {
		public Sprite highlightedSprite { get; set; }
		public Sprite pressedSprite { get; set; }
		public Sprite disabledSprite { get; set; }
	}

	[Serializable]
	public struct Navigation {
		[Flags]
		public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

		public Mode mode { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }

		public static Navigation defaultNavigation {
			get { return new Navigation { mode = Mode.Automatic }; }
		}
	}

	public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
		public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

		protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Disabled = 3 }

		private static readonly List<Selectable> selectables = new List<Selectable>();

		[SerializeField]
		private bool m_Interactable = true;
		[SerializeField]
		private Graphic m_TargetGraphic;
		[NonSerialized]
		private bool pointerInside;
		[NonSerialized]
		private bool pointerDown;
		[NonSerialized]
		private bool hasSelection;

		public static List<Selectable> allSelectables {
			get { return selectables; }
		}

		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
		public SpriteState spriteState { get; set; }

		public Graphic targetGraphic {
			get { return m_TargetGraphic; }
			set { m_TargetGraphic = value; }
		}

		public Image image {
			get { return m_TargetGraphic as Image; }
			set { m_TargetGraphic = value; }
		}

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

		protected SelectionState currentSelectionState {
			get {
				if(!IsInteractable()) {
					return SelectionState.Disabled;
				}
				if(pointerDown && pointerInside) {
					return SelectionState.Pressed;
				}
				return hasSelection || pointerInside ? SelectionState.Highlighted : SelectionState.Normal;
			}
		}

		protected bool IsHighlighted(BaseEventData eventData) {
			return IsActive() && IsInteractable() && (pointerInside || hasSelection);
		}

		protected bool IsPressed() {
			return IsActive() && pointerDown && pointerInside;
		}

		protected override void Awake() {
			if(m_TargetGraphic == null) {
				m_TargetGraphic = GetComponent<Graphic>();
			}
		}

		protected override void OnEnable() {
			selectables.Add(this);
		}

		protected override void OnDisable() {
			selectables.Remove(this);
			pointerInside = false;
			pointerDown = false;
		}

		public virtual void Select() {
			if(EventSystem.current != null && !EventSystem.current.alreadySelecting) {
				EventSystem.current.SetSelectedGameObject(gameObject);
			}
		}

		public virtual void OnMove(AxisEventData eventData) {
		}

		public virtual void OnPointerDown(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			if(IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) {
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

		public virtual Selectable FindSelectableOnLeft() { return navigation.selectOnLeft; }
		public virtual Selectable FindSelectableOnRight() { return navigation.selectOnRight; }
		public virtual Selectable FindSelectableOnUp() { return navigation.selectOnUp; }
		public virtual Selectable FindSelectableOnDown() { return navigation.selectOnDown; }
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler {
		[Serializable]
		public class ButtonClickedEvent : UnityEvent {
		}

		[SerializeField]
		private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick {
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		private void Press() {
			if(!IsActive() || !IsInteractable()) {
				return;
			}
			m_OnClick.Invoke();
		}

		/// <summary>A left click on an active, interactable button invokes onClick.</summary>
		public virtual void OnPointerClick(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			Press();
		}

		public virtual void OnSubmit(BaseEventData eventData) {
			Press();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler {
		public enum ToggleTransition { None = 0, Fade = 1 }

		[Serializable]
		public class ToggleEvent : UnityEvent<bool> {
		}

		[SerializeField]
		private bool m_IsOn;
		[SerializeField]
		private ToggleGroup m_Group;

		public ToggleTransition toggleTransition = ToggleTransition.Fade;
		public Graphic graphic;
		public ToggleEvent onValueChanged = new ToggleEvent();

		public ToggleGroup group {
			get { return m_Group; }
			set {
				if(m_Group != null) {
					m_Group.UnregisterToggle(this);
				}
				m_Group = value;
				if(m_Group != null && IsActive()) {
					m_Group.RegisterToggle(this);
					if(m_IsOn) {
						m_Group.NotifyToggleOn(this);
					}
				}
			}
		}

		public bool isOn {
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		private void Set(bool value, bool sendCallback) {
			if(m_IsOn == value) {
				return;
			}
			m_IsOn = value;
			if(m_Group != null && IsActive()) {
				if(m_IsOn || !m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff) {
					m_IsOn = true;
					m_Group.NotifyToggleOn(this);
				}
			}
			if(graphic != null) {
				graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f);
			}
			if(sendCallback) {
				onValueChanged.Invoke(m_IsOn);
			}
		}

		protected override void OnEnable() {
			base.OnEnable();
			if(m_Group != null) {
				m_Group.RegisterToggle(this);
				if(m_IsOn) {
					m_Group.NotifyToggleOn(this);
				}
			}
		}

		protected override void OnDisable() {
			if(m_Group != null) {
				m_Group.UnregisterToggle(this);
			}
			base.OnDisable();
		}

		private void InternalToggle() {
			if(!IsActive() || !IsInteractable()) {
				return;
			}
			isOn = !isOn;
		}

		public virtual void OnPointerClick(PointerEventData eventData) {
			if(eventData != null && eventData.button != PointerEventData.InputButton.Left) {
				return;
			}
			InternalToggle();
		}

		public virtual void OnSubmit(BaseEventData eventData) {
			InternalToggle();
		}
	}

	public class ToggleGroup : UIBehaviour {
		private readonly List<Toggle> toggles = new List<Toggle>();

		[SerializeField]
		private bool m_AllowSwitchOff;

		public bool allowSwitchOff {
			get { return m_AllowSwitchOff; }
			set { m_AllowSwitchOff = value; }
		}

		public void RegisterToggle(Toggle toggle) {
			if(!toggles.Contains(toggle)) {
				toggles.Add(toggle);
			}
		}

		public void UnregisterToggle(Toggle toggle) {
			toggles.Remove(toggle);
		}

		/// <summary>Switches the group's other toggles off.</summary>
		public void NotifyToggleOn(Toggle toggle) {
			foreach(Toggle t in toggles.ToArray()) {
				if(t != toggle) {
					t.isOn = false;
				}
			}
		}

		public bool AnyTogglesOn() {
			return toggles.Exists(t => t.isOn);
		}

		public IEnumerable<Toggle> ActiveToggles() {
			return toggles.FindAll(t => t.isOn);
		}

		public void SetAllTogglesOff() {
			bool old = m_AllowSwitchOff;
			m_AllowSwitchOff = true;
			foreach(Toggle t in toggles.ToArray()) {
				t.isOn = false;
			}
			m_AllowSwitchOff = old;
		}
	}

	public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler {
		public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

		[Serializable]
		public class SliderEvent : UnityEvent<float> {
		}

		[SerializeField]
		private float m_MinValue;
		[SerializeField]
		private float m_MaxValue = 1f;
		[SerializeField]
		private bool m_WholeNumbers;
		[SerializeField]
		protected float m_Value;
		[SerializeField]
		private SliderEvent m_OnValueChanged = new SliderEvent();

		public RectTransform fillRect { get; set; }
		public RectTransform handleRect { get; set; }
		public Direction direction { get; set; }

		public SliderEvent onValueChanged {
			get { return m_OnValueChanged; }
			set { m_OnValueChanged = value; }
		}

		public float minValue {
			get { return m_MinValue; }
			set { m_MinValue = value; Set(m_Value, true); }
		}

		public float maxValue {
			get { return m_MaxValue; }
			set { m_MaxValue = value; Set(m_Value, true); }
		}

		public bool wholeNumbers {
			get { return m_WholeNumbers; }
			set { m_WholeNumbers = value; Set(m_Value, true); }
		}

		public virtual float value {
			get { return m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; }
			set { Set(value, true); }
		}

		public float normalizedValue {
			get { return Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value); }
			set { this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value); }
		}

		private float ClampValue(float input) {
			float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
			return m_WholeNumbers ? Mathf.Round(v) : v;
		}

		protected virtual void Set(float input, bool sendCallback) {
			float v = ClampValue(input);
			if(m_Value == v) {
				return;
			}
			m_Value = v;
			if(sendCallback) {
				m_OnValueChanged.Invoke(v);
			}
		}

		public virtual void OnDrag(PointerEventData eventData) {
		}

		public virtual void OnInitializePotentialDrag(PointerEventData eventData) {
		}
	}

	public class Scrollbar : Selectable, IDragHandler {
		public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

		[Serializable]
		public class ScrollEvent : UnityEvent<float> {
		}

		private float m_Value;

		public RectTransform handleRect { get; set; }
		public Direction direction { get; set; }
		public float size { get; set; } = 0.2f;
		public int numberOfSteps { get; set; }
		public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

		public float value {
			get { return m_Value; }
			set {
				float v = Mathf.Clamp01(value);
				if(m_Value != v) {
					m_Value = v;
					onValueChanged.Invoke(v);
				}
			}
		}

		public virtual void OnDrag(PointerEventData eventData) {
		}
	}

	public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler {
		[Serializable]
		public class OptionData {
			public OptionData() {
			}

			public OptionData(string text) {
				this.text = text;
			}

			public OptionData(Sprite image) {
				this.image = image;
			}

			public OptionData(string text, Sprite image) {
				this.text = text;
				this.image = image;
			}

			public string text { get; set; }
			public Sprite image { get; set; }
		}

		[Serializable]
		public class OptionDataList {
			public List<OptionData> options { get; set; } = new List<OptionData>();
		}

		[Serializable]
		public class DropdownEvent : UnityEvent<int> {
		}

		[SerializeField]
		private int m_Value;
		[SerializeField]
		private List<OptionData> m_Options = new List<OptionData>();
		[NonSerialized]
		private bool shown;

		public RectTransform template { get; set; }
		public Text captionText { get; set; }
		public Image captionImage { get; set; }
		public Text itemText { get; set; }
		public Image itemImage { get; set; }
		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

		public List<OptionData> options {
			get { return m_Options; }
			set { m_Options = value; RefreshShownValue(); }
		}

		public int value {
			get { return m_Value; }
			set {
				int v = Mathf.Clamp(value, 0, Math.Max(0, m_Options.Count - 1));
				if(m_Value == v) {
					return;
				}
				m_Value = v;
				RefreshShownValue();
				onValueChanged.Invoke(m_Value);
			}
		}

		public bool IsExpanded {
			get { return shown; }
		}

		/// <summary>Shows the chosen option's text and image in the caption.</summary>
		public void RefreshShownValue() {
			OptionData data = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : new OptionData();
			if(captionText != null) {
				captionText.text = data.text ?? string.Empty;
			}
			if(captionImage != null) {
				captionImage.sprite = data.image;
				captionImage.enabled = data.image != null;
			}
		}

		public void AddOptions(List<OptionData> options) {
			m_Options.AddRange(options);
			RefreshShownValue();
		}

		public void AddOptions(List<string> options) {
			foreach(string s in options) {
				m_Options.Add(new OptionData(s));
			}
			RefreshShownValue();
		}

		public void AddOptions(List<Sprite> options) {
			foreach(Sprite s in options) {
				m_Options.Add(new OptionData(s));
			}
			RefreshShownValue();
		}

		public void ClearOptions() {
			m_Options.Clear();
			m_Value = 0;
			RefreshShownValue();
		}

		public void Show() {
			if(IsActive() && IsInteractable()) {
				shown = true;
			}
		}

		public void Hide() {
			shown = false;
		}

		public virtual void OnPointerClick(PointerEventData eventData) {
			Show();
		}

		public virtual void OnSubmit(BaseEventData eventData) {
			Show();
		}

		public virtual void OnCancel(BaseEventData eventData) {
			Hide();
		}
	}
}
