/*
 * Drives the object-information panel for a selected scene object. Setting SceneObject loads its
 * properties, minimizes the left panel, flattens the properties into a DescriptionsWrapper and
 * pushes that to the description panel, while BacklightObject keeps the highlighted object and the
 * opacity header in step. Visibility goes through IsActive, which shows the panel only when an
 * object is set, and through the private IsVisible setter. That setter re-backlights the object,
 * switches the panel through a coroutine and leaves clash mode on hide. Project unload, scene
 * close, screen switches, the issue tracker opening and the left panel expanding all deactivate
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using application.logic;
using ralveto;
using vim;
using UnityEngine;
using ui.common;
using ui.screens;
using aux;
using Color = UnityEngine.Color;

public class ToolTip : MonoBehaviour
{
	public static ToolTip Instance { get { return aux.Singleton<ToolTip>.Instance; } }
	/// <summary>
	/// Stored as the value of a category heading row in the list built by the list-based
	/// CollectProperties, in place of a real property value.
	/// </summary>
	public const string CATEGORY_MARKER = "_CATEGORY_MARKER_";

	public Description descriptionPanel;
	public iGUIElement tooltipPanel;
	public ToolTipOpacityHeader visibilitySettings;

	private DescriptionsWrapper properties;

	public DescriptionsWrapper Properties
	{
		get
		{
			return this.properties;
		}
		set
		{
			// Activation runs before the new properties are stored. When the tooltip is already
			// active, this re-checks visibility against SceneObject instead of forcing it on.
			this.IsActive = true;
			this.properties = value;

			if (this.descriptionPanel != null) {
				this.descriptionPanel.UpdateTable (this.properties);
			}
		}
	}

	private SceneBuilder2.Obj _sceneObject;

	/// <summary>
	/// Assigning the current object again does nothing and raises no callback. A new non-null
	/// object reloads the properties and, through Properties, activates the tooltip. Null keeps the
	/// old properties but still raises OnSceneObjectWasChanged.
	/// </summary>
	public SceneBuilder2.Obj SceneObject
	{
		get
		{
			return this._sceneObject;
		}
		set
		{
			if (this._sceneObject == value) {
				return;
			}
			this._sceneObject = value;
			this.RefreshProperties ();
			if (this.OnSceneObjectWasChanged != null) {
				this.OnSceneObjectWasChanged (this._sceneObject);
			}
		}
	}

	public Action<SceneBuilder2.Obj> OnSceneObjectWasChanged;
	
	/// <summary>
	/// Stops quietly when there is no object or it yields no properties. Otherwise it falls back to
	/// the collider definition name when the properties carry no ungrouped Name.
	/// </summary>
	private void RefreshProperties ()
	{
		if (this.SceneObject == null) {
			return;
		}
		IList<EntryStringString> descriptor = this.SceneObject.LoadProperties();
		if (descriptor == null) {
			return;
		}
		// The left panel is minimized before Properties is set, because OnStateChaged deactivates
		// the tooltip whenever the left panel is not minimized.
		if (!LeftPanel.Instance.Minimized) {
			LeftPanel.Instance.Minimized = true;
		}
		ObjectColliderDef colliderDef = this.SceneObject.GetColliderDef();
		string name = ((colliderDef == null) ? null : colliderDef.name);
		this.Properties = CollectProperties (descriptor, name);
	}

	/// <summary>
	/// Does the same loading as RefreshProperties but writes the fields directly, so neither
	/// OnSceneObjectWasChanged nor the activation inside the Properties setter fires. A null object
	/// is ignored rather than clearing the selection.
	/// </summary>
	private void SetSceneObjectSilently (SceneBuilder2.Obj obj)
	{
		if (obj == null) {
			return;
		}
		this._sceneObject = obj;
		IList<EntryStringString> descriptor = this._sceneObject.LoadProperties ();
		if (descriptor == null) {
			return;
		}
		if (!LeftPanel.Instance.Minimized) {
			LeftPanel.Instance.Minimized = true;
		}
		string name = null;
		if (this._sceneObject.GetColliderDef () != null) {
			name = this._sceneObject.GetColliderDef ().name;
		}
		this.properties = CollectProperties (descriptor, name);
		if (this.descriptionPanel != null) {
			this.descriptionPanel.UpdateTable (this.properties);
		}
	}

	private SceneBuilder2.Obj _backlightedObject;

	/// <summary>
	/// The opacity header is shown or hidden on every call, even for the object already
	/// backlighted. Only a new target clears the old highlight, notifies listeners and highlights
	/// the target's relatives in blue.
	/// </summary>
	public void BacklightObject(SceneBuilder2.Obj target, bool showVisibilitySettings = false)
	{
		this.visibilitySettings.ToggleVisible (showVisibilitySettings);
		if (showVisibilitySettings) {
			this.visibilitySettings.Refresh (target as SceneBuilder2.ObjectColliderMem);
		}
		if (this._backlightedObject == target) {
			return;
		}
		if (_backlightedObject != null && ObjectHighlighter.Instance != null) {
			ObjectHighlighter.Instance.RemoveHighlighting ();
		}
		this._backlightedObject = target;
		
		this.NotifySelectedObjectChanged (target);
		
		// Only collider-backed objects get their relatives highlighted. Any other target,
		// including null, ends with nothing highlighted.
		SceneBuilder2.ObjectColliderMem objectColliderMem = target as SceneBuilder2.ObjectColliderMem;
		if (objectColliderMem != null) {
			List<ObjectHighlighter.HighlightData> objectsToHighlight = ObjectHighlighter.GetRelatives (objectColliderMem, Color.blue, false, false);
			ObjectHighlighter.Instance.HighLightObjects (objectsToHighlight);
		} else {
			ObjectHighlighter.Instance.RemoveHighlighting();
		}
	}

	private bool _isClashMode;

	public bool IsClashMode
	{
		get
		{
			return this._isClashMode;
		}
		// OnClashModeChanged fires only on a real change. ShowWithIssueTraker turns the mode on,
		// and the IsVisible setter turns it off whenever the panel is hidden.
		private set
		{
			var oldValue = this._isClashMode;
			this._isClashMode = value;
			if (oldValue != this._isClashMode && this.OnClashModeChanged != null)
			{
				this.OnClashModeChanged (this._isClashMode);
			}
		}
	}
	
	public event Action<bool> OnClashModeChanged;

	/// <summary>
	/// Clash mode is switched on before SceneObject loads the properties. The backlight call comes
	/// last and shows the opacity header for the target.
	/// </summary>
	public void ShowWithIssueTraker (SceneBuilder2.Obj target)
	{
		this.IsClashMode = true;
		this.SceneObject = target;
		this.BacklightObject (target, true);
	}

	/// <summary>
	/// Both events start with an empty delegate so they can be raised without a null check.
	/// </summary>
	public event Action<SceneBuilder2.Obj> BacklightObjectChanged = delegate {};
	public event Action<bool> ObjectInfoStateChanged = delegate{};
	
	/// <summary>
	/// Updates the backlighted object and notifies listeners without touching the highlighter or
	/// the opacity header.
	/// </summary>
	public void NotifySelectedObjectChanged (SceneBuilder2.Obj target)
	{
		this._backlightedObject = target;
		this.BacklightObjectChanged (target);
	}
	
	/// <summary>
	/// Gets the index of the backlighted object in SceneBuilder2, or -1 when there is no scene
	/// builder or nothing is backlighted. The setter loads the object at that index without raising
	/// the SceneObject callback, then backlights it with the header hidden.
	/// </summary>
	public int BacklightObjectIndex
	{
		get
		{
			if (SceneBuilder2.Instance != null && this._backlightedObject != null)
			{
				return SceneBuilder2.Instance.GetObjectIndex (this._backlightedObject as SceneBuilder2.ObjectColliderMem);
			}
			return -1;
		}
		set
		{
			SceneBuilder2.ObjectColliderMem objectColliderMemByIndex = null;
			if (SceneBuilder2.Instance != null)
			{
				objectColliderMemByIndex = SceneBuilder2.Instance.GetObjectColliderMemByIndex (value);
			}
			this.SetSceneObjectSilently (objectColliderMemByIndex);
			this.BacklightObject (objectColliderMemByIndex, false);
		}
	}

	/// <summary>
	/// Hiding clears SceneObject and, under debug-mouse or touch input, restores the Backlighter.
	/// Showing only sets visibility. Neither path raises ObjectInfoStateChanged.
	/// </summary>
	public void SetVisibleSilently (bool state)
	{
		if (!state) 
		{
			this.SceneObject = null;
			if ((InputmodeSelector.Instance != null && InputmodeSelector.Instance.debugMouse) || TouchInput.TouchablePlatform) 
			{
				Backlighter.Instance.Restore();
			}
		}
		IsVisible = state;
	}

	public bool IsActive {
		get { 
			return IsVisible;
		}
		set {
			// When the state is unchanged, true re-checks visibility against SceneObject and false
			// clears the selection and the backlight. A real change goes through
			// SetVisibleSilently and then raises ObjectInfoStateChanged.
			if (this.IsActive == value) {
				if (value)
					this.IsVisible = this.SceneObject != null;
				else
				{
					SceneObject = null;
					// SceneObject is already null here, so this call clears the backlight.
					BacklightObject(SceneObject);
				}
				return;
			}
			this.SetVisibleSilently (value);
			this.ObjectInfoStateChanged (value);
		}
	}

	private bool _isVisible;
	/// <summary>
	/// Each real change re-backlights the current object without the header and restarts the
	/// coroutine. Stopping a pending show first keeps it from enabling the panel after a later
	/// hide.
	/// </summary>
	private bool IsVisible {
		set {
			if (this._isVisible == value) {
				return;
			}
			this._isVisible = value;
			this.BacklightObject (this.SceneObject, false);
			if(changeVisibilityRoutine!=null)
				StopCoroutine(changeVisibilityRoutine);
			changeVisibilityRoutine = ChangeVisibilityWithDelay();
			StartCoroutine(changeVisibilityRoutine);
			
			if (!this._isVisible) {
				this.IsClashMode = false;
			}
		}
		get {
			return this._isVisible;
		}
	}
	
	private IEnumerator changeVisibilityRoutine;
	/// <summary>
	/// The code up to the first yield runs inside StartCoroutine, so a hide disables the
	/// description panel at once. A show waits for the end of the frame. The using block clears
	/// changeVisibilityRoutine when it exits.
	/// </summary>
	IEnumerator ChangeVisibilityWithDelay ()
	{
		using (new ActionDisposer (() => {changeVisibilityRoutine= null;})) {
			if (IsVisible) {
				yield return new WaitForEndOfFrame();
				this.descriptionPanel.Visible = true;
			} else {
				this.descriptionPanel.Visible = false;
				yield break; 
			}
		}
	}

	#region Event Subscriptions
	void OnEnable()
	{
		// The static unload event is subscribed only when the opener exists, and OnDisable uses
		// the same test.
		if (ProjectOpener.Instance != null)
		{
            LoadedProject.OnProjectDidUnloaded += HandleProjectWasUnloaded;
		}
		if (SceneLoader.Instance != null)
		{
			SceneLoader.Instance.SceneClosed += HandleSceneClosed;
		}
	}

	void OnDisable()
	{
		if (ProjectOpener.Instance != null)
		{
            LoadedProject.OnProjectDidUnloaded -= HandleProjectWasUnloaded;
		}
		if (SceneLoader.Instance != null)
		{
			SceneLoader.Instance.SceneClosed -= HandleSceneClosed;
		}
	}

	void HandleProjectWasUnloaded ()
	{
		IsActive = false;
	}
	
	void HandleSceneClosed (string scene)
	{
		IsActive = false;
	}
	#endregion
	
	void Awake ()
	{
        LeftPanel.Instance.OriginalStateChanged += OnStateChaged;
		// The validator allows any switch away from the scene or observer screen. From any other
		// screen it refuses a switch to the object info screen.
		FeaturesController.Instance.ChangeValidators += (from, to) =>
		{
			switch (from)
			{
				case ScreensEnum.SCENE_SCREEN:
				case ScreensEnum.OBSERVER_SCREEN:
					return true;
			}
			return to != ScreensEnum.OBJECT_INFO_SCREEN;
		};
		IssueTrackerScreen.Instance.OnVisibilityChanged += delegate (bool visible)
		{
			if (visible)
			{
				this.IsActive = false;
				this.BacklightObject (null);
			}
		};
        
		FeaturesController.Instance.CurrentStateChanged += delegate(ScreensEnum from, ScreensEnum to)
		{
			// ignore global popups
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
			{
				return;
			}
			
			// Switching to one of these screens drops the backlight. It also deactivates the
			// tooltip when the backlighted object is the one being shown.
			switch (to) {
				case ScreensEnum.SCENE_SCREEN:
				case ScreensEnum.RULER_SCREEN:
				case ScreensEnum.SECTION_CUT:
				case ScreensEnum.MAP_SCREEN:
				case ScreensEnum.OBSERVER_SCREEN:
					if (this._backlightedObject != null && this._backlightedObject == this._sceneObject)
					{
						this.IsActive = false;
					}
					this.BacklightObject (null);
					break;
			}
			// Message and modal boxes returned earlier, so they leave the panel as it is. On every
			// other screen the panel is visible only on the scene screen with an object set, so
			// elsewhere it hides while keeping the selection.
			this.IsVisible = (to == ScreensEnum.SCENE_SCREEN) && this.SceneObject != null;
		};		
	}

	/// <summary>
	/// Expanding the left panel closes the tooltip and its backlight. Collapsing it changes
	/// nothing.
	/// </summary>
	private void OnStateChaged (bool state)
	{
		if (!LeftPanel.Instance.Minimized) 
		{
			this.IsActive = false;
			this.BacklightObject (null);
		}
	}

	/// <summary>
	/// Orders rows as Name, Model, Manufacturer and TypeObject first, then the other non-blank keys
	/// in dictionary order, then URL and Product Documentation Link. Each label gets a trailing
	/// colon. Example: {Name:" Pump ", Color:"red"} gives "Name:"=Pump and then "Color:"=red. The
	/// fixed keys are added even when their value is blank.
	/// </summary>
	private static DescriptionsWrapper CollectProperties (IDictionary<string, string> descriptor)
	{
		List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
		if (descriptor == null)
		{
			return null;
		}
		string text = string.Empty;
		if (descriptor.TryGetValue("Name", out text))
		{
			list.Add(new KeyValuePair<string, string>("Name:", text.Trim()));
		}
		if (descriptor.TryGetValue("Model", out text))
		{
			list.Add(new KeyValuePair<string, string>("Model:", text.Trim()));
		}
		if (descriptor.TryGetValue("Manufacturer", out text))
		{
			list.Add(new KeyValuePair<string, string>("Manufacturer:", text.Trim()));
		}
		if (descriptor.TryGetValue("TypeObject", out text))
		{
			list.Add(new KeyValuePair<string, string>("Type of the object:", text.Trim()));
		}
		foreach (KeyValuePair<string, string> item in descriptor) {
			if (!(item.Key == "Name" || item.Key == "Model" || item.Key == "Manufacturer" || item.Key == "URL" || item.Key == "TypeObject")) {
				text = item.Value.Trim();
				if (string.IsNullOrEmpty(text)) {
					continue;
				}
				list.Add(new KeyValuePair<string, string>(item.Key + ":", text));
			}
		}
		if (descriptor.TryGetValue("URL", out text))
		{
			list.Add(new KeyValuePair<string, string>("URL:", text.Trim()));
		}
		if (descriptor.TryGetValue("Product Documentation Link", out text))
		{
			list.Add (new KeyValuePair<string, string>("Product Documentation Link:",text.Trim()));
		}
		return ((new DescriptionsWrapper (list)));
	}
	
	/// <summary>
	/// Skips evvirel_data, ecoScorecard and blank values, and groups items that share a group name
	/// under one category. It adds the collider name as Name when no ungrouped Name item came
	/// through.
	/// </summary>
	private static DescriptionsWrapper CollectProperties(IList<EntryStringString> descriptor, string name)
	{
		List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>(descriptor.Count);
		if (descriptor == null)
		{
			return null;
		}
		List<Entry> properties = new List<Entry>();
		bool haveName = false;
		// Example: items (group G, a, 1), (Name, X), (group G, b, 2) give a category G holding a:1
		// and b:2, followed by a Name:X entry.
		foreach (EntryStringString item in descriptor) {
			//skip parameters 
			if (item.key == "evvirel_data" || item.key == "ecoScorecard") {
				continue;
			}
			string text = item.value.Trim();
			if (string.IsNullOrEmpty(text)) {
				continue;
			}
			//if has group
			if (!string.IsNullOrEmpty (item.group)) {
				string category = item.group;
				string key = item.key;
				//try to find category to add param to it
				Entry existCategory = properties.FindLast (e => e.isCategory && e.CategoryName == category);
				if (existCategory != null) {
					existCategory.AddToList (key, text);
				} else { //create new category
					properties.Add (new Entry(category, key, text));
				}
			} else { //if hasn't group
				if ("Name".Equals(item.key)) {
					haveName = true;
				}
				properties.Add (new Entry(item.key, text));
			} 
		}
		//add object name if not have 
		if (!haveName && !string.IsNullOrEmpty(name))
		{
			properties.Add(new Entry("Name", name));
		}
		//convert to real props
		foreach (Entry pr in properties) {
			if (pr.isCategory) {
				list.Add (new KeyValuePair<string, string>(pr.CategoryName, CATEGORY_MARKER));
				foreach (var val in pr.props) {
					list.Add (new KeyValuePair<string, string>(val.Key + ":", val.Value));
				}
				continue;
			}
			list.Add (new KeyValuePair<string, string>(pr.key + ":", pr.value));
		}
		return new DescriptionsWrapper(properties);
	}
	
	/// <summary>
	/// Returns the trimmed value of the first evvirel_data or ecoScorecard item, the keys that
	/// CollectProperties drops. It returns an empty string when the descriptor is null or has
	/// neither key.
	/// </summary>
	private static string GetEcoScore (IList<EntryStringString> descriptor)
	{
		if (descriptor == null)
		{
			return string.Empty;
		}
		foreach (EntryStringString item in descriptor)
		{
            if (item.key == "evvirel_data" || item.key == "ecoScorecard")
            {
                return item.value.Trim();
            }
		}
		return string.Empty;
	}

	/// <summary>
	/// Holds either a plain key/value row or a category with its own ordered key/value list.
	/// isCategory tells which set of fields is filled.
	/// </summary>
	public class Entry {
		
		public bool isCategory = false;
		public string key;
		public string value;
		public string CategoryName;
		public List<KeyValuePair<string, string>> props;

		public Entry(string key, string value) {
			this.key = key;
			this.value = value;
		}

		public Entry(string category, string key, string value) {
			this.isCategory = true;
			this.CategoryName = category;
			props = new List<KeyValuePair<string, string>> ();
			props.Add (new KeyValuePair<string, string> (key, value));
		}

		/// <summary>
		/// Valid only on category entries, because props stays null for plain ones.
		/// </summary>
		public void AddToList(string key, string value) {
			props.Add (new KeyValuePair<string, string> (key, value));
		}
	}

}
