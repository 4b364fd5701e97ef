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
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
	public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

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
			// The input module is read once here and kept, while Unity's BaseEventData reads it
			// from the event system each time it is asked.
			currentInputModule = eventSystem != null ? eventSystem.currentInputModule : null;
			this.eventSystem = eventSystem;
		}

		internal EventSystem eventSystem { get; }

		public BaseInputModule currentInputModule { get; }
	}

	public struct RaycastResult {
		public GameObject gameObject { get; set; }
		public int depth { get; set; }
		public int sortingOrder { get; set; }
		public Vector2 screenPosition { get; set; }
	}

	public class PointerEventData : BaseEventData {
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) {
			pointerId = -1;
		}

		public GameObject pointerEnter { get; set; }
		public GameObject rawPointerPress { get; set; }
		public GameObject pointerDrag { get; set; }
		public GameObject pointerPress { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public bool eligibleForClick { get; set; }
		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public int clickCount { get; set; }
		public Vector2 scrollDelta { get; set; }
		public bool dragging { get; set; }
		public InputButton button { get; set; }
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

		public virtual bool IsActive() {
			return isActiveAndEnabled;
		}
	}

	public abstract class BaseInputModule : UIBehaviour {
		protected EventSystem eventSystem {
			get { return GetComponent<EventSystem>(); }
		}

		/// <summary>
		/// Unity declares Process and IsPointerOverGameObject abstract; here they have empty
		/// defaults, so a module that overrides neither does nothing and reports no pointer over
		/// objects.
		/// </summary>
		public virtual void Process() {
		}

		public virtual bool IsPointerOverGameObject(int pointerId) {
			return false;
		}
	}

	/// <summary>
	/// Turns the left mouse button and the pointer's moves into pointer events for the object under the pointer (found
	/// by the raycasters): enter/exit, down, up, click (when released over the object pressed), drag, scroll.
	/// </summary>
	public class StandaloneInputModule : BaseInputModule {
		private PointerEventData pointer;
		private Vector2 lastPosition;

		/// <summary>
		/// The pointerId argument is ignored and the answer is for the single mouse pointer this
		/// module keeps, unlike Unity, which looks up the pointer with that id.
		/// </summary>
		public override bool IsPointerOverGameObject(int pointerId) {
			return pointer != null && pointer.pointerEnter != null;
		}

		public override void Process() {
			EventSystem es = eventSystem;
			if(es == null) {
				return;
			}
			if(pointer == null) {
				pointer = new PointerEventData(es) { pointerId = -1 };
				lastPosition = Input.mousePosition;
			}
			PointerEventData data = pointer;
			data.Reset();
			Vector2 position = Input.mousePosition;
			data.delta = position - lastPosition;
			lastPosition = position;
			data.position = position;
			data.button = PointerEventData.InputButton.Left;
			data.scrollDelta = Input.mouseScrollDelta;
			List<RaycastResult> hits = new List<RaycastResult>();
			es.RaycastAll(data, hits);
			RaycastResult top = hits.Count > 0 ? hits[0] : new RaycastResult();
			data.pointerCurrentRaycast = top;
			GameObject over = top.gameObject;

			if(over != data.pointerEnter) {
				if(data.pointerEnter != null) {
					ExecuteEvents.ExecuteHierarchy(data.pointerEnter, data, ExecuteEvents.pointerExitHandler);
				}
				data.pointerEnter = over;
				if(over != null) {
					ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerEnterHandler);
				}
			}

			if(Input.GetMouseButtonDown(0)) {
				data.eligibleForClick = true;
				data.pressPosition = position;
				data.pointerPressRaycast = top;
				// Every press counts as a single click here; Unity raises clickCount when a press
				// follows quickly on the last click.
				data.clickCount = 1;
				GameObject pressed = over != null ? ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler) : null;
				if(pressed == null) {
					pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
				}
				// Selection is cleared only when nothing under the pointer takes the press; Unity
				// clears it whenever the object under the pointer that handles selection is not
				// the selected one.
				if(pressed == null && es.currentSelectedGameObject != null && !es.alreadySelecting) {
					es.SetSelectedGameObject(null, data);
				}
				data.pointerPress = pressed;
				data.rawPointerPress = over;
				data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
				if(data.pointerDrag != null) {
					ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
				}
			}

			if(Input.GetMouseButton(0) && data.pointerDrag != null && data.delta.sqrMagnitude > 0f) {
				if(!data.dragging && (position - data.pressPosition).sqrMagnitude >= es.pixelDragThreshold * es.pixelDragThreshold) {
					ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
					data.dragging = true;
				}
				if(data.dragging) {
					ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
				}
			}

			if(Input.GetMouseButtonUp(0)) {
				if(data.pointerPress != null) {
					ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
				}
				GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
				if(data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick && !data.dragging) {
					ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
				}
				// No drop event is sent on release, unlike Unity, which sends OnDrop up the
				// hierarchy from the object under the pointer.
				if(data.dragging && data.pointerDrag != null) {
					ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
				}
				data.eligibleForClick = false;
				data.pointerPress = null;
				data.rawPointerPress = null;
				data.pointerDrag = null;
				data.dragging = false;
			}

			if(data.scrollDelta.sqrMagnitude > 0f && over != null) {
				ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.scrollHandler);
			}
		}
	}

	public abstract class BaseRaycaster : UIBehaviour {
		private static readonly List<BaseRaycaster> raycasters = new List<BaseRaycaster>();

		internal static List<BaseRaycaster> All {
			get { return raycasters; }
		}

		public virtual Camera eventCamera { get { return null; } }

		internal virtual int SortOrder {
			get { return 0; }
		}

		protected override void OnEnable() {
			raycasters.Add(this);
		}

		protected override void OnDisable() {
			raycasters.Remove(this);
		}

		public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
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

		/// <summary>
		/// Unity's default drag threshold is 10 pixels.
		/// </summary>
		public int pixelDragThreshold { get; set; } = 5;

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
					// Deselect and select handlers run on disabled components too, while Unity's
					// ExecuteEvents skips components that are not active and enabled.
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
			return IsPointerOverGameObject(-1);
		}

		public bool IsPointerOverGameObject(int pointerId) {
			BaseInputModule module = currentInputModule;
			return module != null && module.IsPointerOverGameObject(pointerId);
		}

		/// <summary>The hits of every enabled raycaster, the topmost first (higher canvas sorting order, then drawn later).</summary>
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) {
			raycastResults.Clear();
			foreach(BaseRaycaster r in BaseRaycaster.All.ToArray()) {
				if(r.IsActive()) {
					r.Raycast(eventData, raycastResults);
				}
			}
			// Only sorting order and then depth decide the order here; Unity also compares camera
			// depth, sorting layer, distance and other keys.
			raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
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
			BaseInputModule module = currentInputModule;
			if(module != null && module.isActiveAndEnabled) {
				module.Process();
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
				// An exception from a handler goes to the caller and stops later handlers, while
				// Unity logs it and goes on.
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
				// Disabled components count as handlers here; Unity counts only active and enabled
				// ones.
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
		public static readonly EventFunction<IInitializePotentialDragHandler> initializePotentialDrag = (h, e) => h.OnInitializePotentialDrag((PointerEventData)e);
		public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, e) => h.OnBeginDrag((PointerEventData)e);
		public static readonly EventFunction<IDragHandler> dragHandler = (h, e) => h.OnDrag((PointerEventData)e);
		public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, e) => h.OnEndDrag((PointerEventData)e);
		public static readonly EventFunction<IScrollHandler> scrollHandler = (h, e) => h.OnScroll((PointerEventData)e);
	}
}
