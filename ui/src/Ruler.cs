/*
 * Runs a distance-measuring tool. Three mode components (snap, normals, two-object) place and drag
 * two RulerEndpoint gizmos. Ruler draws a cylinder between the gizmos, scales line and gizmos with
 * camera distance, and shows the distance and its per-axis parts as formatted text. Ruler and all
 * modes share one RulerSharedData created in Awake and handed to each mode through Init, so
 * endpoints, drag selection and layer masks are common state. Changing currentMode picks which
 * mode gets Tick from Update. Disabling destroys both endpoints. The view can also be captured,
 * with enlarged labels, and passed to the issue-markup screen.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using ui;
using System;
using aux;
using vim;
using settings;
using ui.screens;
using ui.common;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Screen = UnityEngine.Screen;
using Vector2 = UnityEngine.Vector2;

public class Ruler : MonoBehaviour {
	public static Ruler Instance { get { return aux.Singleton<Ruler>.Instance; } }
	
	/// <summary>
	/// Single shared state object; the properties below and the mode components read and write the
	/// same instance, so a mode's change to an endpoint is seen here on the next Update.
	/// </summary>
	private RulerSharedData data;
	/// <summary>
	/// The active mode component, or null while DISABLED; Update relies on it being non-null in
	/// every other mode.
	/// </summary>
	private IRulerMode mode;

	[SerializeField]
	private RulerSnapMode snapMode;
	[SerializeField]
	private RulerNormalsMode normalsMode;
	[SerializeField]
	private RulerTwoObjMode twoObjMode;

	public event Action<Mode> OnModeChanged;

	protected RulerEndpoint point1 {
		get{ return data.point1; }
		set{ data.point1 = value;}
	}
	protected RulerEndpoint point2 {
		get{ return data.point2; }
		set{ data.point2 = value;}
	}
	protected RulerEndpoint lastSelectedForDrag {
		get{ return data.lastSelectedForDrag; }
		set{ data.lastSelectedForDrag = value;}
	}
	protected RulerEndpoint selectedForDrag {
		get{ return data.selectedForDrag; }
		set{ data.selectedForDrag = value;}
	}
	protected Transform mainCameraTransform {
		get{ return data.mainCameraTransform; }
		set{ data.mainCameraTransform = value;}
	}
	protected bool infinityDistance {
		get{ return data.infinityDistance; }
		set{ data.infinityDistance = value;}
	}
	protected int layerRuler {
		get{ return data.layerRuler; }
		set{ data.layerRuler = value;}
	}
	protected int layerOther {
		get{ return data.layerOther; }
		set{ data.layerOther = value;}
	}

	public enum Mode { DISABLED, NORMALS, FREE, TWO_OBJ }
	
	/// <summary>
	/// Starts DISABLED, so the first switch to an active mode assigns a mode and calls its
	/// OnEnabled.
	/// </summary>
	private Mode _currentMode = Mode.DISABLED;
	public Mode currentMode {
		get { return _currentMode; }
		private set {
			// Setting the same mode again does nothing, so no endpoints are destroyed and
			// OnEnabled is not called twice.
			if (_currentMode == value)
				return;
			_currentMode = value;
			switch (_currentMode) {
			// Endpoints are destroyed before the outgoing mode's OnDisabled runs; mode is non-null
			// here because the previous value was an active mode.
			case Mode.DISABLED:
				sceneLabelContainer.enabled = false;
				DestroyRulerEndpoint (point1);
				point1 = null;
				DestroyRulerEndpoint (point2);
				point2 = null;
				mode.OnDisabled ();
				selectedForDrag = null;
				mode = null;
				break;
			// Switching directly between two active modes only swaps the mode object: endpoints
			// are kept and the previous mode gets no OnDisabled call.
			case Mode.FREE:
				mode = snapMode;
				break;
			case Mode.NORMALS:
				mode = normalsMode;
				break;
			case Mode.TWO_OBJ:
				mode = twoObjMode;
				break;
			}
			if (mode != null)
				mode.OnEnabled ();
			// Forces Update to rebuild the label texts even if the endpoints have not moved.
			forceUpdate = true;
			infinityDistance = false;
		    aux.Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
			RenderDisableScreenshot ();
            if (OnModeChanged != null)
			    OnModeChanged(_currentMode);
		}
	}

	[SerializeField] private ToggleButton2 snapButton;
	[SerializeField] private ToggleButton2 ortogonalButton;
	[SerializeField] private ToggleButton2 twoObjButton;

	public void SetFreeMode()
	{
		// Early return keeps the toggle buttons untouched when the mode is already set; otherwise
		// the button states are set so only the matching button shows as on.
		if (currentMode == Mode.FREE)
			return;
		currentMode = Mode.FREE;
		snapButton.CurrentState = 1;
		ortogonalButton.CurrentState = 0;
		twoObjButton.CurrentState = 0;
	}
	public void SetNormalsMode()
	{
		if (currentMode == Mode.NORMALS)
			return;
		currentMode = Mode.NORMALS;
		snapButton.CurrentState = 0;
		ortogonalButton.CurrentState = 1;
		twoObjButton.CurrentState = 0;
	}
	public void SetTwoObjMode()
	{
		if (currentMode == Mode.TWO_OBJ)
			return;
		currentMode = Mode.TWO_OBJ;
		snapButton.CurrentState = 0;
		ortogonalButton.CurrentState = 0;
		twoObjButton.CurrentState = 1;
	}
	public void Disable(){
		currentMode = Mode.DISABLED;
	}

	/// <summary>
	/// Re-enters the current mode from scratch, which destroys and lets the mode recreate its
	/// endpoints. The sendStatisticsOnMove value is saved and put back because re-enabling runs
	/// OnEnabled, which sets it to true. If the ruler was DISABLED, the second assignment is a
	/// no-op.
	/// </summary>
	public void Reset() {
		var before = true;
		if (mode != null)
			before = mode.sendStatisticsOnMove;
		var before2 = currentMode;
		Disable ();
		currentMode = before2;
		if (mode != null)
			mode.sendStatisticsOnMove = before;
	}

	public bool IsActive()
	{
		return currentMode != Mode.DISABLED;
	}
	public bool IsDragging()
	{
		return selectedForDrag != null;
	}

	[SerializeField] 
	private iGUIElement container;
	[SerializeField] 
	private iGUIElement toolbar;
	[SerializeField] private ToggleColor selectedColorCircle;
	[SerializeField] private GUIColorPicker colorPicker;
	[SerializeField] private ui.common.Element colorPickerArea;
	private List<Color> colors = new List<Color> {
		ColorsDef.pickerRed,
		ColorsDef.pickerOrange,
		ColorsDef.pickerBlue,
		ColorsDef.pickerGreen,
		ColorsDef.pickerViolet
	};
	private string colorSaveString = "RulerColorSaveString";

	[SerializeField] private AddMarkerButton addMarker;

	[SerializeField] private GameObject cylinderPrefab;
	private GameObject cylinderObject;
	private Transform cylinderObjectTransform;
	private Material cylinderMaterial;

	[SerializeField]
	private iGUILabel sceneLabel;
	[SerializeField] private int labelSize = 22;
	[SerializeField] private iGUIElement sceneLabelContainer;

	[SerializeField] private iGUIElement measurementsContainerToScale;
	[SerializeField] private iGUIElement measurementsContainer; 
	[SerializeField] private ui.text.OnelineField staticLabelX, staticLabelY, staticLabelZ;
	private GUIContent textContent = new GUIContent();

	[SerializeField] private Element resetButton;

	[SerializeField] private Camera mainCamera;
	[SerializeField] private float gizmosSize = 2f;
	[SerializeField] private GameObject SpherePrefab;
	[SerializeField] private GameObject ConePrefab;
	[SerializeField] private GameObject LongConePrefab;
	[SerializeField] private Color projectionGizmosColor = Color.white;

	private bool forceUpdate;

	void Awake(){
		
		data = new RulerSharedData ();
		// Navigation is turned off while an endpoint is being dragged, via
		// HandleSelectedForDragChanged.
		data.selectedForDragChanged += HandleSelectedForDragChanged;

		sceneLabel.style.fontSize = labelSize;;
		
		if (mainCamera == null)
			mainCamera = UnityHelpers.Camera3d;
		mainCameraTransform = mainCamera.transform;

		int markerLayer = LayerMask.NameToLayer("markers");
		layerRuler = LayerMask.NameToLayer ("ruler");
		int sectionCutLayer = LayerMask.NameToLayer ("sectionCut");


		// Mask for raycasts against the scene: every layer except ruler, markers and sectionCut,
		// so rays do not hit the ruler's own gizmos.
		layerOther = ~((1<<layerRuler) | (1<<markerLayer) | (1 << sectionCutLayer));

		addMarker.onCreateMarker += HandleonCreateMarker;
		CreateLineObject ();

		// Loading a scene turns the ruler off, destroying endpoints that belong to the old scene.
		Singleton<SceneLoader>.Instance.SceneLoaded += (str) => Disable();

		if (snapButton != null)
			snapButton.clickCallback += SetFreeMode;
		if (ortogonalButton != null)
			ortogonalButton.clickCallback += SetNormalsMode;
		if (twoObjButton != null)
			twoObjButton.clickCallback += SetTwoObjMode;

		if (resetButton != null)
			resetButton.clickCallback += Reset;

		selectedColorCircle.clickCallback += (t) => colorPicker.Toggle ();
		colorPicker.onSelected += (c,i) => HandleColorSelected (c,i);
		colorPicker.clickedOnSelected += () => {colorPicker.ToggleVisible(false);};
		colorPickerArea.OnExternalClick += () => colorPicker.ToggleVisible (false);

		Singleton<SettingsService>.Instance.CurrentSettings.UnitsChanged += HandleUnitsChanged;


		// Each mode must receive the shared data before it is enabled, since its endpoint
		// properties read through data.
		snapMode.Init(data);
		normalsMode.Init(data);
		twoObjMode.Init(data);
		
	}

	void HandleSelectedForDragChanged ()
	{
		Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
	}

	/// <summary>
	/// Restores the last chosen colour index from PlayerPrefs, defaulting to 0 (the first colour).
	/// </summary>
	void Start(){
		if (colorPicker != null) {
			int colorIndx = PlayerPrefs.GetInt(colorSaveString, 0);
			colorPicker.Init (colors, colorIndx);
			// Picker height grows by 40 per colour; with the five colours listed above it is 56 +
			// 200 = 256.
			colorPicker.container.setHeight (56 + colors.Count * 40);
		}
	}



	public void TryRepositionRulerInNormalsMode(Ray ray)
	{
		if (currentMode != Mode.NORMALS)
			return;
		if (point1 == null || point2 == null)
			return;
		// Moves the endpoint the user dragged last, falling back to point1 when none has been
		// dragged yet.
		RulerEndpoint toReposition = (lastSelectedForDrag == null) ? point1 : lastSelectedForDrag;
		(mode as RulerNormalsMode).DragByRay (ray, toReposition);
		RenderDisableScreenshot ();
	}

	private void CreateLineObject()
	{
		cylinderObject = Instantiate(cylinderPrefab);
		cylinderObject.name = "ruler line";
		cylinderMaterial = cylinderObject.GetComponentInChildren<MeshRenderer>().material;
		cylinderObjectTransform = cylinderObject.transform;
	}

	/// <summary>
	/// Builds three gizmo objects (sphere, cone, long cone) at the same position; the RulerEndpoint
	/// shows only the one for the given type. The cone shapes get projectionGizmosColor.
	/// </summary>
	public RulerEndpoint CreateRulerEndpoint(Vector3 pos, RulerEndpoint.Type type)
	{
		RenderDisableScreenshot ();
		GameObject sphere = Instantiate(SpherePrefab, pos, Quaternion.identity) as GameObject;
		GameObject cone = Instantiate(ConePrefab, pos, Quaternion.identity) as GameObject;
		GameObject longCone = Instantiate(LongConePrefab, pos, Quaternion.identity) as GameObject;
		cone.GetComponentInChildren<MeshRenderer>().material.color = projectionGizmosColor;
		longCone.GetComponentInChildren<MeshRenderer> ().material.color = projectionGizmosColor;
		List<GameObject> list = new List<GameObject> (new GameObject[]{sphere,cone,longCone});
		RulerEndpoint endpoint = new RulerEndpoint (list);
		endpoint.Enable (type);
		return endpoint;
	}

	public void DestroyRulerEndpoint(RulerEndpoint endpoint)
	{
		RenderDisableScreenshot ();
		if (endpoint != null) {
			// Clearing lastSelectedForDrag keeps Update and TryRepositionRulerInNormalsMode from
			// positioning against a destroyed endpoint.
			if (endpoint == lastSelectedForDrag)
				lastSelectedForDrag = null;
			endpoint.Destroy ();
		}
	}
	

	/// <summary>
	/// Prepares a screenshot for an issue marker. The toolbar is hidden, and the measurement labels
	/// are enlarged so they stay legible. The factor is the square root of the ratio of screen
	/// width to the fitted width. For example, a 2048-wide screen fitted to 1024 gives about 1.414,
	/// turning font size 22 into 31. Scale and font are restored in CreateMarkerWithImage.
	/// </summary>
	void HandleonCreateMarker ()
	{
		toolbar.setEnabled (false);

		int width, height;

		TextureHelper.GetFitSize (
			Screen.width, 
			Screen.height,
			1024,
			768,
			out width, out height);

		float k_side = Mathf.Sqrt(((float)Screen.width / (float)width));

		if (k_side > 1) {
			measurementsContainerToScale.scale = new Vector2(k_side, k_side);
			container.refreshRect();
			sceneLabel.style.fontSize = (int)(labelSize * k_side);
		}


		Singleton<ScreenBaker>.Instance.CreateGUIScreenShot (
			(Texture2D texture2Markup) => CreateMarkerWithImage (texture2Markup)
			);
	}

	/// <summary>
	/// Runs once the screenshot is ready. It undoes the label enlargement, captures the camera pose
	/// and highlighted objects, then opens the issue-markup dialog. Both done and cancel re-enable
	/// the toolbar, destroy the texture, and notify the mode through OnFinishedIssueCreation.
	/// </summary>
	private void CreateMarkerWithImage(Texture2D texture2Markup)
	{
		sceneLabel.style.fontSize = labelSize;
		measurementsContainerToScale.scale = new Vector2(1, 1);
		container.refreshRect();

		Marker.CameraTransform camPos = Singleton<Markers2>.Instance.GetCameraTransformForIssue ();
		List<Marker.Selection> selections = Singleton<Markers2>.Instance.GetHighlghtedObjects ();

		texture2Markup = TextureHelper.Scale2FitIfLargerForIssue (texture2Markup);

		Action destroyTextureAct = () =>  {
			if (texture2Markup != null)
				GameObject.Destroy (texture2Markup);
		};

		Action restore = () => {
			toolbar.setEnabled (true);
		};

		Action<GUICreateIssueMarkup.ReturnData> doneAct =
			(GUICreateIssueMarkup.ReturnData returnData) => {
		
				restore();
				Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
				Singleton<Markers2> .Instance 
					.UserFinishedMarkerCreation(returnData.title,
					                            returnData.screenShotTexture,
					                            null,
					                            returnData.texture,
					                            null,
					                            returnData.vimMarkups,
					                            camPos,
					                            selections);
		
				Singleton<SceneScreen>.Instance.OpenWithIssueTracker ();
				destroyTextureAct();
				if (mode != null)
					mode.OnFinishedIssueCreation();
		};
		
		Action cancelAct = 
			() => {
				restore();
				destroyTextureAct();
				if (mode != null)
					mode.OnFinishedIssueCreation();
		};

		if (mode != null)
			mode.OnCreatingIssue ();

		var createIssueData = new GUICreateIssueMarkup.OpenData
			(GUICreateIssueMarkup.OpenData.Mode.eCREATION, doneAct,cancelAct, false);
		createIssueData.texture = texture2Markup;
		// An empty background gesture handler is passed so touches behind the dialog do not reach
		// other handlers.
		IGestureHandler emptyGest = new EmptyGestureHandler ();
		List<IGestureHandler> front = new List<IGestureHandler> ();
		front.Add (emptyGest);
		createIssueData.backgroundHandlers = front;
		Singleton<GUICreateIssueMarkup>.Instance.Open (
			createIssueData
			);
	}

	/// <summary>
	/// The labels are only recomputed on movement, so a units change must force a refresh.
	/// </summary>
	void HandleUnitsChanged (UnitsEnum e){
		forceUpdate = true;
	}
	void HandleColorSelected (Color col,int i){
		PlayerPrefs.SetInt (colorSaveString, i);
		colorPicker.ToggleVisible (false);
		selectedColorCircle.SetData (col);
		// The chosen colour is applied to the shared line material; the index is stored so Start
		// can restore it next session.
		cylinderMaterial.color = col;
		RenderDisableScreenshot ();
	}

	private void CreateLine(out Mesh mesh, out Material material){
		mesh = new Mesh ();
		mesh.vertices = new Vector3[]{Vector3.zero, Vector3.zero};
		mesh.SetIndices (new int[]{0,1}, MeshTopology.Lines, 0);


		material = new Material (Shader.Find ("Custom/SolidColor"));
		material.color = Color.red;
		mesh.RecalculateBounds ();
	}
	
	private Vector3 lastPoint1pos = Vector3.zero;
	private Vector3 lastPoint2pos = Vector3.zero;
	void Update(){
		// The line is shown only when both endpoints exist in an active mode; RecalculateLine may
		// still hide it for zero length.
		cylinderObject.SetActive (currentMode != Mode.DISABLED && point1 != null && point2 != null);
		if (currentMode == Mode.DISABLED)
			return;
		
		// Gives the active mode its per-frame input handling before the positions are read below.
		mode.Tick ();

		if (point1 != null && point2 != null) {
			// True when either endpoint's position differs from the previous frame's value; label
			// texts are rebuilt only then, or when forceUpdate is set.
			bool notMoved = point1.transform.position != lastPoint1pos || point2.transform.position != lastPoint2pos;
			if (notMoved ||forceUpdate) {
				forceUpdate = false;
				lastPoint1pos = point1.transform.position;
				lastPoint2pos = point2.transform.position;

				var point1ToPoint2 = point1.transform.position - point2.transform.position;
				sceneLabel.label.text = GetLabelText(point1ToPoint2.magnitude);

				staticLabelX.Value = GetLabelText(point1ToPoint2.x);
				// The Y label receives the z component and the Z label the y component of the
				// difference vector.
				staticLabelY.Value = GetLabelText(point1ToPoint2.z);
				staticLabelZ.Value = GetLabelText(point1ToPoint2.y);
				RefreshLabelsContainerWidth();
			}




			// Line thickness and label position depend on the camera as well, so they are updated
			// every frame, not only when the endpoints move.
			RecalculateLine ();
			RulerEndpoint label = (lastSelectedForDrag == null) ? point1 : lastSelectedForDrag;
			PositionLabel (label.transform.position);
		} else {
			sceneLabelContainer.enabled = false;
			measurementsContainer.enabled = false;
		}
		if (point1 != null)
			this.CalculateScaleForRulerEndpoint (point1);
		if (point2 != null)
			this.CalculateScaleForRulerEndpoint (point2);
	}
	/// <summary>
	/// Sizes the per-axis panel to its widest text plus 50 pixels, rounded up to even, with a
	/// minimum of 120. For example, widths of 60, 75 and 40 give 125, bumped to 126.
	/// </summary>
	private void RefreshLabelsContainerWidth() {
		measurementsContainer.enabled = true;
		textContent.text = staticLabelX.Value;
		float xWidth = staticLabelX.Style.CalcSize(textContent).x;
		textContent.text = staticLabelY.Value;
		float yWidth = staticLabelY.Style.CalcSize(textContent).x;
		textContent.text = staticLabelZ.Value;
		float zWidth = staticLabelZ.Style.CalcSize(textContent).x;

		float minWidth = 120; // we give it a minimum here - for the "x y z" characters
		int newWidth = (int) (Mathf.Max (xWidth, yWidth, zWidth) + 50);
		if (newWidth % 2 != 0 ) newWidth += 1;
		measurementsContainer.setWidth (Mathf.Max(minWidth, newWidth));
	}
	
	private void PositionLabel(Vector3 positionInWorld) {
		Vector3 posOnCamera = mainCamera.WorldToScreenPoint (positionInWorld);
		// Hidden when the point is behind the camera (z not positive) or when the distance is
		// flagged as infinite.
		sceneLabelContainer.enabled = posOnCamera.z > 0 && !infinityDistance;
		// Screen points have their origin at the bottom; the GUI measures y from the top, so y is
		// flipped against the 3D view height.
		posOnCamera.y = (UnityHelpers.Height3d - posOnCamera.y);
		Vector2 clampedPos = UnityHelpers.AdoptCameraToUI (posOnCamera);
		clampedPos.y = clampedPos.y + 10;
		// The label sits 10 units below the point, and the container's absolute position is
		// subtracted to get coordinates local to the container.
		sceneLabelContainer.setPosition (clampedPos - container.getAbsoluteRectNonScaled ().position);
	}
	
	private void RecalculateLine() {
		var cameraPos = mainCameraTransform.position;
		var point1pos = point1.transform.position;
		var point2pos = point2.transform.position;
		cylinderObjectTransform.position = point1pos;
		Vector3 lineDirection = (point2pos - point1pos);

		// Coincident endpoints give no direction to face, so the line is hidden instead of
		// assigning a zero forward vector.
		if ( Mathf.Approximately(lineDirection.sqrMagnitude, 0)) {
			cylinderObjectTransform.gameObject.SetActive(false);
			return;
		}

		cylinderObjectTransform.gameObject.SetActive(true);
		cylinderObjectTransform.forward = lineDirection;
		

		float length = lineDirection.magnitude;
		Vector3 pointLine = SceneBuilder2.nearestPointInLineSegment (ref cameraPos, ref point1pos, ref point2pos);
		// Thickness grows with the distance from the camera to the nearest point on the segment,
		// with a floor of 0.004. At 10 units it is 0.013; at 2 units 0.0026 is raised to 0.004.
		float radius = Mathf.Max(0.004f, (cameraPos - pointLine).magnitude * 0.0013f);
		
		cylinderObjectTransform.localScale = new Vector3(radius, radius, length);
	}
	
	private void CalculateScaleForRulerEndpoint(RulerEndpoint point) {
		Vector3 newScale = point.transform.position - mainCameraTransform.position;
		// Grows with the square root of the camera distance. With gizmosSize 2, a distance of 50
		// gives scale 1 and a distance of 200 gives 2.
		float scale = Mathf.Sqrt(newScale.magnitude * gizmosSize / 100f);
		point.transform.localScale = new Vector3(scale, scale, scale);
	}

	public enum LabelMode
	{
		RULER,
		MAP
	}

	/// <summary>
	/// The absolute value is taken because the per-axis differences can be negative; when the
	/// distance is flagged infinite the label is blank.
	/// </summary>
	private string GetLabelText(float feets) {
		if (infinityDistance)
			return string.Empty;
		return GetDistanceText ( Mathf.Abs(feets), LabelMode.RULER);
	}
	/// <summary>
	/// GetDistanceText drops the sign, so it is added back here for negative input.
	/// </summary>
	public static string GetDistanceTextWithSign (float feet, LabelMode mode) {
		string result = GetDistanceText (feet, mode);
		if (feet < 0)
			result = "-" + result;
		return result;
	}

	/// <summary>
	/// Formats a length given in feet according to the current units setting. Meters: RULER mode
	/// shows three decimals unless within 0.0019 of a whole number, so 2.001 gives "2 m" and 2.003
	/// gives "2.003 m"; MAP mode uses two decimals and a 0.019 tolerance. Millimetres are floored.
	/// Any other setting falls through to feet and inches.
	/// </summary>
	public static string GetDistanceText(float feet, LabelMode mode) {
		feet = Mathf.Abs (feet);
		if (Singleton<SettingsService>.Instance.CurrentSettings.Units == UnitsEnum.Meters) {
			float meters = feet / SceneBuilder2.METER;
			if (mode == LabelMode.RULER) {
				if (Mathf.Abs (meters - Mathf.RoundToInt (meters)) < 0.0019f) {
					return string.Format ("{0:0} m", meters);
				}
				return string.Format ("{0:0.000} m", meters);
			} else {
				if (Mathf.Abs (meters - Mathf.RoundToInt (meters)) < 0.019f) {
					return string.Format ("{0:0} m", meters);
				}
				return string.Format ("{0:0.00} m", meters);
			}
		}
		if (Singleton<SettingsService>.Instance.CurrentSettings.Units == UnitsEnum.Millimeters) {
			int mm = Mathf.FloorToInt (feet / SceneBuilder2.METER * 1000f);
			return string.Format ("{0} mm", mm);
		}
		// Snaps values just under a whole foot up to it: 1.99 floors to 1 but 2.00 floors to 2, so
		// 1.99 becomes 2 and prints as 2'.
		if (Mathf.FloorToInt (feet) < Mathf.FloorToInt (feet + 0.01f))
			feet = Mathf.FloorToInt (feet + 0.01f); // Rounding in the measurements from meters (rounding issue).
		int wholeFeet = Mathf.FloorToInt (feet);
		float inches = (feet - wholeFeet) * 12;
		int wholeInches = Mathf.FloorToInt (inches);
		int denominator = 16;
		// Example: 0.0625 ft gives 0.75 inches, 0 whole inches and 12/16, which the loop below
		// reduces to 3/4.
		int numerator = Mathf.RoundToInt (denominator * (inches - wholeInches)); // Round to 1/16 unit.
		// A fraction that rounds to 16/16 carries into the inches. For example, 11.98 inches gives
		// 16/16, which becomes 12 inches and then carries into one more foot below.
		if (numerator == denominator) {
			// We are up for 1 extra inch for this.
			numerator = 0;
			wholeInches += 1;
		}
		if (wholeInches == 12) {
			wholeInches = 0;
			wholeFeet += 1;
		}
		// Halves both parts while the numerator is even. An odd numerator stops the loop, and a
		// positive value below 16 ends it before the denominator reaches 1.
		if (numerator > 0) {
			while ((numerator % 2) == 0) {		// Eg: simplify 2/4 to 1/2, or 4/8 to 1/2
				numerator /= 2;
				denominator /= 2;
			}
		}
		// Output pieces: feet with a prime mark, then " - " if more follows, then whole inches,
		// then the fraction with a double-prime mark. For example, 2.5 ft gives 2' - 6". A zero
		// length gives "0".
		string result = string.Empty;
		if (wholeFeet > 0) {
			result = string.Format ("{0}'", wholeFeet);
			if (wholeInches > 0 || numerator > 0) {
				result += " - ";
			}
		}
		if (wholeInches > 0) {
			result += wholeInches;
			if (numerator > 0) {
				result += " ";
			} else {
				result += "\"";
			}
		}
		if (numerator > 0) {
			result += string.Format ("{0}/{1}\"", numerator, denominator);
		}
		if (result == string.Empty) {
			result = "0";
		}
		return result;
	}

	private SceneBuilder2 builder
	{
		get { return SceneBuilder2.Instance; }
	}

	/// <summary>
	/// Asks the scene builder, when one exists, to refresh whatever it would otherwise skip
	/// rendering; called after any visible ruler change.
	/// </summary>
	private void RenderDisableScreenshot()
	{
		if (builder != null)
			builder.renderDisableScreenshotRequest();
	}
}

/// <summary>
/// One ruler endpoint backed by several alternative gizmo objects, of which at most one is active
/// at a time. The public obj and transform always refer to the active one.
/// </summary>
public class RulerEndpoint {

	private List<GameObject> objects;
	private int currentIndx;
	public GameObject obj;
	public Transform transform;
	private Material material;

	public enum Type{
		Sphere = 0, Cone = 1, LongCone = 2
	}

	public RulerEndpoint(List<GameObject> objects){
		this.objects = objects;
		objects.ForEach ((ob) => ob.SetActive(false));
		// -1 marks that no shape has been shown yet, so the first Enable has no previous transform
		// to copy.
		this.currentIndx = -1;	
	}

	public void Enable(Type type){
		int indx = (int)type;
		// Asking for the shape already shown does nothing.
		if (objects [indx].activeSelf)
			return;

		for (int i = 0; i < objects.Count; ++i)
			objects [i].SetActive (i == indx);
		this.obj = objects [indx];
		var tr = obj.transform;
		material = obj.GetComponentInChildren<MeshRenderer> ().material;

		// When switching shapes, the new object takes over the old one's position, rotation and
		// scale, so the endpoint does not jump.
		if (currentIndx >= 0) {
			tr.position = transform.position;
			tr.rotation = transform.rotation;
			tr.localScale = transform.localScale;
		}

		transform = tr;
		currentIndx = indx;
	}

	public void Destroy(){
		objects.ForEach ((ob) => GameObject.Destroy(ob));
		objects.Clear ();
	}

	public void SetColor(Color col){
		material.color = col;
	}

}
