// Stand-in for the game engine's API: UnityEngine.EventSystems (event data, handler interfaces, the selection-keeping EventSystem).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems {
	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
	public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
	public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

	public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

	public abstract class AbstractEventData {
		protected bool m_Used;

		public virtual bool used {
			get { return m_Used; }
		}

		public virtual void Use() {
			m_Used = true;
		}

		public virtual void Reset() {
			m_Used = false;
		}
	}

	public class BaseEventData : AbstractEventData {
		public BaseEventData(EventSystem eventSystem) {
			currentInputModule = eventSystem != null ? eventSystem.currentInputModule : null;
			this.eventSystem = eventSystem;
		}

		internal EventSystem eventSystem { get; }

		public BaseInputModule currentInputModule { get; }

		public GameObject selectedObject {
			get { return eventSystem != null ? eventSystem.currentSelectedGameObject : null; }
			set {
				if(eventSystem != null) {
					eventSystem.SetSelectedGameObject(value, this);
				}
			}
		}
	}

	public class AxisEventData : BaseEventData {
		public AxisEventData(EventSystem eventSystem) : base(eventSystem) {
		}

		public Vector2 moveVector { get; set; }
		public MoveDirection moveDir { get; set; }
	}

	public struct RaycastResult {
		public GameObject gameObject { get; set; }
		public float distance { get; set; }
		public Vector2 screenPosition { get; set; }
		public Vector3 worldPosition { get; set; }
		public bool isValid { get { return gameObject != null; } }
	}

	public class PointerEventData : BaseEventData {
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }

		public enum FramePressState { Pressed = 0, Released = 1, PressedAndReleased = 2, NotChanged = 3 }

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) {
			hovered = new List<GameObject>();
			eligibleForClick = false;
			pointerId = -1;
			clickCount = 0;
		}

		public GameObject pointerEnter { get; set; }
		public GameObject lastPress { get; private set; }
		public GameObject rawPointerPress { get; set; }
		public GameObject pointerDrag { get; set; }
		public GameObject pointerPress { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public List<GameObject> hovered;
		public bool eligibleForClick { get; set; }
		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public float clickTime { get; set; }
		public int clickCount { get; set; }
		public Vector2 scrollDelta { get; set; }
		public bool useDragThreshold { get; set; } = true;
		public bool dragging { get; set; }
		public InputButton button { get; set; }
		public Camera enterEventCamera { get { return null; } }
		public Camera pressEventCamera { get { return null; } }

		public bool IsPointerMoving() {
			return delta.sqrMagnitude > 0f;
		}

		public bool IsScrolling() {
			return scrollDelta.sqrMagnitude > 0f;
		}
	}

	/// <summary>Base of the engine's UI components: lifecycle methods as overridable members.</summary>
	public abstract class UIBehaviour : MonoBehaviour {
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void Start() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnValidate() { }
		protected virtual void Reset() { }
		protected virtual void OnRectTransformDimensionsChange() { }
		protected virtual void OnBeforeTransformParentChanged() { }
		protected virtual void OnTransformParentChanged() { }
		protected virtual void OnDidApplyAnimationProperties() { }
		protected virtual void OnCanvasGroupChanged() { }
		protected virtual void OnCanvasHierarchyChanged() { }

		public virtual bool IsActive() {
			return isActiveAndEnabled;
		}

		public bool IsDestroyed() {
			return this == null;
		}
	}

	public abstract class BaseInputModule : UIBehaviour {
		protected EventSystem eventSystem {
			get { return GetComponent<EventSystem>(); }
		}

		public virtual void Process() {
		}

		public virtual bool IsPointerOverGameObject(int pointerId) {
			return false;
		}
	}

	public class StandaloneInputModule : BaseInputModule {
		public string horizontalAxis { get; set; } = "Horizontal";
		public string verticalAxis { get; set; } = "Vertical";
		public string submitButton { get; set; } = "Submit";
		public string cancelButton { get; set; } = "Cancel";
	}

	public abstract class BaseRaycaster : UIBehaviour {
		public virtual Camera eventCamera { get { return null; } }

		public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
	}

	public class PhysicsRaycaster : BaseRaycaster {
		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
		}
	}

	/// <summary>
	/// Keeps the selected object (OnSelect/OnDeselect) and, each frame, sends OnUpdateSelected to it (an InputField
	/// reads the frame's key events there). Pointer events are not ray cast: the widgets' handlers are called directly.
	/// </summary>
	public class EventSystem : UIBehaviour {
		private static readonly List<EventSystem> systems = new List<EventSystem>();
		private GameObject selected;
		private bool selecting;

		/// <summary>Extra checks (e.g. an immediate-mode text field) that count as a focused input field.</summary>
		public static event Func<bool> IsExternalInputFieldFocusedCallback;

		public static EventSystem current {
			get { return systems.Count > 0 ? systems[0] : null; }
			set {
				if(value != null) {
					systems.Remove(value);
					systems.Insert(0, value);
				}
			}
		}

		public bool sendNavigationEvents { get; set; } = true;
		public int pixelDragThreshold { get; set; } = 5;
		public GameObject firstSelectedGameObject { get; set; }

		public BaseInputModule currentInputModule {
			get { return GetComponent<BaseInputModule>(); }
		}

		public GameObject currentSelectedGameObject {
			get { return selected; }
		}

		public bool alreadySelecting {
			get { return selecting; }
		}

		/// <summary>True when the selected object is a focused InputField, or an external check says so.</summary>
		public bool IsInputFieldFocused {
			get {
				if(selected != null) {
					UI.InputField input = selected.GetComponent<UI.InputField>();
					if(input != null && input.isFocused) {
						return true;
					}
				}
				Func<bool> external = IsExternalInputFieldFocusedCallback;
				if(external != null) {
					foreach(Func<bool> f in external.GetInvocationList()) {
						if(f()) {
							return true;
						}
					}
				}
				return false;
			}
		}

		public bool isFocused {
			get { return true; }
		}

		public void SetSelectedGameObject(GameObject selected) {
			SetSelectedGameObject(selected, new BaseEventData(this));
		}

		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) {
			if(selecting) {
				Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
				return;
			}
			if(selected == this.selected) {
				return;
			}
			selecting = true;
			try {
				GameObject old = this.selected;
				if(old != null) {
					foreach(IDeselectHandler h in old.GetComponents<IDeselectHandler>()) {
						h.OnDeselect(pointer);
					}
				}
				this.selected = selected;
				if(selected != null) {
					foreach(ISelectHandler h in selected.GetComponents<ISelectHandler>()) {
						h.OnSelect(pointer);
					}
				}
			} finally {
				selecting = false;
			}
		}

		public bool IsPointerOverGameObject() {
			return false;
		}

		public bool IsPointerOverGameObject(int pointerId) {
			return false;
		}

		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) {
			raycastResults.Clear();
		}

		protected override void OnEnable() {
			systems.Add(this);
		}

		protected override void OnDisable() {
			systems.Remove(this);
		}

		protected virtual void Update() {
			if(current != this) {
				return;
			}
			if(selected != null && selected.activeInHierarchy) {
				BaseEventData data = new BaseEventData(this);
				foreach(IUpdateSelectedHandler h in selected.GetComponents<IUpdateSelectedHandler>()) {
					Behaviour b = h as Behaviour;
					if(b == null || b.isActiveAndEnabled) {
						h.OnUpdateSelected(data);
					}
				}
			}
		}
	}

	public static class ExecuteEvents {
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		public static T ValidateEventData<T>(BaseEventData data) where T : class {
			return data as T;
		}

		/// <summary>Calls the function on every enabled component of the object that implements the handler.</summary>
		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler {
			if(target == null) {
				return false;
			}
			bool any = false;
			foreach(T h in target.GetComponents<T>()) {
				Behaviour b = h as Behaviour;
				if(b != null && !b.isActiveAndEnabled) {
					continue;
				}
				functor(h, eventData);
				any = true;
			}
			return any;
		}

		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler {
			for(Transform t = root != null ? root.transform : null; t != null; t = t.parent) {
				if(Execute(t.gameObject, eventData, callbackFunction)) {
					return t.gameObject;
				}
			}
			return null;
		}

		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler {
			for(Transform t = root != null ? root.transform : null; t != null; t = t.parent) {
				if(t.gameObject.GetComponents<T>().Length > 0) {
					return t.gameObject;
				}
			}
			return null;
		}

		public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, e) => h.OnPointerEnter((PointerEventData)e);
		public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, e) => h.OnPointerExit((PointerEventData)e);
		public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, e) => h.OnPointerDown((PointerEventData)e);
		public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, e) => h.OnPointerUp((PointerEventData)e);
		public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, e) => h.OnPointerClick((PointerEventData)e);
		public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
		public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
		public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);
		public static readonly EventFunction<IScrollHandler> scrollHandler = (h, e) => h.OnScroll((PointerEventData)e);
		public static readonly EventFunction<ISubmitHandler> submitHandler = (h, e) => h.OnSubmit(e);
		public static readonly EventFunction<ICancelHandler> cancelHandler = (h, e) => h.OnCancel(e);
		public static readonly EventFunction<ISelectHandler> selectHandler = (h, e) => h.OnSelect(e);
		public static readonly EventFunction<IDeselectHandler> deselectHandler = (h, e) => h.OnDeselect(e);
		public static readonly EventFunction<IUpdateSelectedHandler> updateSelectedHandler = (h, e) => h.OnUpdateSelected(e);
	}
}
