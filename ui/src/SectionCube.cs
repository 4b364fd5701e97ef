/*
 * Shows an editable box of six translucent planes in the 3D view and turns its shape into a
 * clipping box for SceneBuilder2. Awake builds the cube, the eight corner snap gizmos and the
 * button callbacks. OnOpen and OnClosing switch editing on and off. While editing, Update advances
 * the IEnumerator picked by the active mode button by one step per frame. Each drag step changes
 * cubeTransform and then calls CutByCube, which sends the six face planes to the builder. The
 * dragging property keeps camera navigation turned off for as long as a drag lasts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using ralveto;
using vim;
using ui.common;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;

public class SectionCube : MonoBehaviour
{
	public static SectionCube Instance { get { return aux.Singleton<SectionCube>.Instance; } }
	/// <summary>
	/// One face of the box, or one sheet plane: its transform, a translucent fill renderer and a
	/// line-border renderer. For cube faces tm.forward is the outward normal, and scaleValue is the
	/// absolute local normal, so scaling by it changes only the matching axis of localScale.
	/// </summary>
	class SectionPlane
	{		
		public Transform tm;
		MeshRenderer meshRenderer;
		MeshRenderer meshRendererBorders;
		public Vector3 scaleValue;
		public SectionPlane(GameObject plane, MeshRenderer meshRenderer, MeshRenderer meshRendererBorders) 
		{
			tm = plane.transform;
			this.meshRenderer = meshRenderer;
			this.meshRendererBorders = meshRendererBorders;
		}

		/// <summary>
		/// Outside editing mode the fill is hidden and only the border shows, in the ColorsDef
		/// colour; in mode the border turns green. Border alpha stays at NotSelectedBorderAlpha
		/// either way.
		/// </summary>
		public void ToggleMode(bool inMode)
		{
			meshRenderer.enabled = inMode;
			Color c = (!inMode) ? ColorsDef.FromInt(100,192,42) : Color.green;
			c.a = NotSelectedBorderAlpha;
			meshRendererBorders.material.color = c;
		}

		/// <summary>
		/// A selected face turns blue and gets a fully opaque border. The fill keeps planeAlpha in
		/// both states.
		/// </summary>
		public void ToggleSelect(bool select)
		{
			Color c = (!select) ? Color.green : Color.blue;
			c.a = (!select) ? SectionCube.NotSelectedBorderAlpha : SectionCube.SelectedBorderAlpha;
			meshRendererBorders.material.color = c;
			c =(!select) ? Color.green : Color.blue;
			c.a = SectionCube.planeAlpha;
	
			meshRenderer.material.color = c;
		}
	}

	const float planeAlpha = .1f;
	const float NotSelectedBorderAlpha = .3f;
	const float SelectedBorderAlpha = 1;

	[SerializeField] BoxCollider cubePrefab;
	GameObject cube;
	BoxCollider cubeCollider;

	/// <summary>
	/// Filled by CreateCube in the order +X, -X, +Y, -Y, +Z, -Z in cube-local space. CutByCube
	/// relies on the pairs (0,1), (2,3) and (4,5) being opposite faces.
	/// </summary>
	List<SectionPlane> cubePlanes = new List<SectionPlane>();
	Transform cubeTransform;

	[SerializeField] Color snapsColor = Color.blue;
	[SerializeField] GameObject snapPrefab;
	GameObject snapContainer;
	/// <summary>
	/// Eight markers, one per cube corner. They are shown through snapContainer while a rotation is
	/// snapped.
	/// </summary>
	List<GameObject> snapGizmos = new List<GameObject>(); 
	/// <summary>
	/// Planes built by CreatePlanesForSheets; each call destroys the previous set.
	/// </summary>
	List<GameObject> sheetPlanes = new List<GameObject>();

	[SerializeField] iGUIElement content;
	[SerializeField] ui.common.ToggleButton2 scaleOneMode;
	[SerializeField] ui.common.ToggleButton2 moveMode;
	[SerializeField] ui.common.ToggleButton2 scaleAllMode;
	[SerializeField] ui.common.ToggleButton2 rotateMode;
	[SerializeField] Element clearButton;
	[SerializeField] Element newButton;


	/// <summary>
	/// The four mode toggles. ModeClicked leaves exactly one of them at state 1.
	/// </summary>
	List<ToggleButton2> modesButtons;

	Transform mainCameraTransform;

    #region cutting
    SceneBuilder2 builder { get { return SceneBuilder2.Instance; } }


	bool isActive = false;
	int layerSectionCut;
	/// <summary>
	/// Bit mask of every layer except sectionCut and markers. It is used to find the scene point
	/// under the screen centre without hitting the box itself.
	/// </summary>
	int layerScene;

	/// <summary>
	/// Acts only on a marker with exactly six cuts. It negates the stored normals and distances and
	/// passes the normals of cuts 0, 2 and 4; cuts 1, 3 and 5 supply only their distances.
	/// </summary>
	public void SetSectionCube(vim.Marker marker)
	{
		if (marker == null)
			return;

		List<vim.Marker.Plane> cuts = marker.Sectioncuts;
		if (cuts != null && cuts.Count == 6)
		{
			SetSectionCube(-TypeHelper.ToV3(cuts[0].normal), -cuts[0].dist, -cuts[1].dist,
			               -TypeHelper.ToV3(cuts[2].normal), -cuts[2].dist, -cuts[3].dist,
			               -TypeHelper.ToV3(cuts[4].normal), -cuts[4].dist, -cuts[5].dist, false);
		}
	}

	/// <summary>
	/// Each pair (d, d') describes two opposite faces along one normal n, at -d along n and at d'
	/// along n. The centre comes from the three-plane intersection formula, divided by the triple
	/// product, so the three normals must not be coplanar. Example with n0=(0,0,1), n2=(0,1,0),
	/// n4=(1,0,0), d0=-5, d1=3 and the other pairs zero: half0=-4, the triple product is -1, the
	/// centre is (0,0,4) and the depth is |-5+3|=2, which puts the faces at z=3 and z=5.
	/// </summary>
	public void SetSectionCube(Vector3 n0, float d0, float d1, Vector3 n2, float d2, float d3, Vector3 n4, float d4, float d5, bool silently = false)
	{
		float half0 = (d0 - d1) / 2;
		float half2 = (d2 - d3) / 2;
		float half4 = (d4 - d5) / 2;
		Vector3 center = -(half0 * Vector3.Cross(n2, n4) + half2 * Vector3.Cross(n4, n0) + half4 * Vector3.Cross(n0, n2)) / Vector3.Dot(n0, Vector3.Cross(n2, n4));

		cubeTransform.position = center;
		// n0 becomes the local z axis and n2 the local up axis, so the z scale comes from the
		// d0/d1 pair and the x scale from the d4/d5 pair.
		cubeTransform.rotation = Quaternion.LookRotation(n0, n2);
		cubeTransform.localScale = new Vector3(Mathf.Abs(d4 + d5), Mathf.Abs(d2 + d3), Mathf.Abs(d0 + d1));
		CutByCube(silently);
	}

	public bool IsActive()
	{
		return isActive;
	}
	
	void RenderDisableScreenshot()
	{
		if (builder != null)
			builder.renderDisableScreenshotRequest();
	}

	void Start()
	{	       
        // Pixel diagonal of the 3D view. RotationUpdate uses it to turn mouse travel into degrees.
        screenDiag = Mathf.Sqrt(UnityHelpers.Width3d * UnityHelpers.Width3d + UnityHelpers.Height3d * UnityHelpers.Height3d);	
	}

    void Awake()
    {
		dragging = false;

        Camera c = UnityHelpers.Camera3d;
        mainCameraTransform = c.transform;

        Int32 markersLayer = LayerMask.NameToLayer("markers");
		layerSectionCut = LayerMask.NameToLayer("sectionCut");

		layerScene = ~(1 << layerSectionCut | 1 << markersLayer);

		// The copy in tmp gives each lambda its own button, so every callback reports the button
		// it belongs to, even in C# versions where closures share the foreach variable.
		modesButtons = new List<ToggleButton2>(new ToggleButton2[] {scaleOneMode, moveMode, scaleAllMode, rotateMode});
		foreach( ToggleButton2 b in modesButtons)
		{
			ToggleButton2 tmp = b;
			b.clickCallback +=()=>{ModeClicked(tmp);};
		}

		clearButton.clickCallback += Clear;
		newButton.clickCallback +=  CreateNewSectionCube;

        CreateCube();

		// Hides the box when the project unloads, so it does not stay in the scene after the
		// project is gone.
		LoadedProject.OnProjectWillUnloaded += (Project obj, bool b) => { if(cube!=null) cube.SetActive(false); };

		snapContainer = new GameObject("SectionCube snapObjects");
		// The gizmos sit under one container, so a single SetActive call on the container shows or
		// hides all eight.
		for(Int32 i=0;i<8;i++)
		{
			GameObject g = Instantiate(snapPrefab) as GameObject;			
			g.GetComponent<MeshRenderer>().material.color = snapsColor;
			snapGizmos.Add(g);
			g.transform.parent = snapContainer.transform;
		}
		snapContainer.SetActive(false);
		SceneBuilder2.ClippingModeChanged += HandleClippingModeChanged;

    }

	/// <summary>
	/// Set on every OnOpen and cleared by the first CutByCube that reaches the builder, so each
	/// opening records at most one SectionCutBox statistic.
	/// </summary>
	bool waitingForStatiscticsCut = false;
	/// <summary>
	/// If the builder already clips with a section cube, the existing box is shown with its fills;
	/// otherwise a new box is placed at the screen centre. ModeClicked returns early when
	/// scaleOneMode is already on.
	/// </summary>
	public void OnOpen()
	{
		waitingForStatiscticsCut = true;

        content.setEnabled(true);
	
		ModeClicked(scaleOneMode);
		isActive = true;
		
		if (builder != null && builder.Clipping && builder.IsSectionClipping && builder.IsClippingCube)
		{
			cube.SetActive(true);
			cubePlanes.ForEach(p=>p.ToggleMode(true));
		}
		else
		{
			CreateNewSectionCube();
		}

		if (builder != null)
			builder.renderDisableScreenshotRequest();
	}

	/// <summary>
	/// While editing, the box is always visible. Otherwise it stays visible, with fills hidden,
	/// only while the builder is clipping with a section cube, and it is hidden in all other cases.
	/// OnClosing runs the same logic.
	/// </summary>
	void HandleClippingModeChanged()
	{
		if (cube == null)
			return;

		if (isActive)
		{
			cube.SetActive(true);
		}
		else if (builder != null && builder.Clipping && builder.IsSectionClipping && builder.IsClippingCube)
		{
			cube.SetActive(true);
			cubePlanes.ForEach(p=>p.ToggleMode(false));
		}
		else
		{
			cube.SetActive(false);
		}
	}

	public void OnClosing()
	{
		dragging = false;

        content.setEnabled(false);
		isActive = false;
		HandleClippingModeChanged(); 
	}
	
	/// <summary>
	/// Clears any existing clipping before placing the new box. PositionCubeAtScreenCenter does not
	/// call CutByCube, so clipping starts with the first drag step.
	/// </summary>
	void CreateNewSectionCube()
	{
		if (builder != null)
		{
			builder.TurnOffClippingHighlight();
			builder.DisableSectionClipping(false);
			RenderDisableScreenshot();
		}
		PositionCubeAtScreenCenter();
	}

	public void Clear()
	{  
		dragging = false; 
         
		if (builder != null)
		{
			builder.DisableSectionClipping(false);
			RenderDisableScreenshot();
		}
		cube.SetActive(false);
	}

	
	
	/// <summary>
	/// Update steps this iterator manually, so locals inside a mode method keep the drag state from
	/// one frame to the next. Picking a mode creates a fresh iterator with reset locals.
	/// </summary>
	IEnumerator currentMode = null;
	
	/// <summary>
	/// Clicking the button that is already on does nothing. Otherwise every button is reset to
	/// state 0 before the clicked one is set to 1.
	/// </summary>
	void ModeClicked(ToggleButton2 m)
	{		
		if (m.IsOn)
			return;

		if ( m == scaleOneMode  )
		{
			currentMode = ScaleOneUpdate(); 
		}else if(m == moveMode)
		{
			currentMode = MoveUpdate();
		}
		else if(m==scaleAllMode )
		{
			currentMode = ScaleAllUpdate(); 
		}
		else if(m==rotateMode )
		{
			currentMode = RotationUpdate(); 
		}
		
		modesButtons.ForEach((ToggleButton2 b)=>{ b.CurrentState = 0; });
		
		m.CurrentState = 1;
		
	}
	
	void Update()
	{		
		if (!isActive || !cube.activeSelf)
			return;


		if (currentMode != null)
			currentMode.MoveNext();
	}

	/// <summary>
	/// Pressing on a face selects it. While the button is held, GetDeltaByMousePos projects the
	/// mouse onto the line through the previous hit along the face normal. Only the part of the
	/// motion along that normal moves the whole box, so the box slides perpendicular to the chosen
	/// face.
	/// </summary>
	IEnumerator MoveUpdate() 
	{  
		SectionPlane selectedPlane = null;
		
		Vector3 previousHit = Vector3.zero;
		while(true)
		{
			if (selectedPlane == null)
			{
				if (Input.GetMouseButtonDown(0))
				{
					selectedPlane = SelectPlaneByRayCast(out previousHit);
				    if (selectedPlane != null)
						dragging = true; 
				}
			}
			
			if (selectedPlane != null)
			{
				if (Input.GetMouseButton(0))
				{
					Vector3 hit;
					if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out hit))
					{
						Vector3 direction = hit - previousHit;
						float val = Vector3.Dot(selectedPlane.tm.forward, direction);
						cubeTransform.position += val*selectedPlane.tm.forward;
						previousHit = hit;
					}

					CutByCube();
					RenderDisableScreenshot();
				}
			}
			if (selectedPlane != null && Input.GetMouseButtonUp(0))
			{
				dragging = false; 
				
				selectedPlane = null;
				ClearSelection();
			}
			
			yield return null;
		}
	}
	
	/// <summary>
	/// Moves the centre by half of the drag and grows the face's axis by the full drag, so the
	/// opposite face stays in place. Example: dragging the +X face outward by 2 moves the centre 1
	/// along +X and adds 2 to scale.x.
	/// </summary>
	IEnumerator ScaleOneUpdate() 
	{  
		SectionPlane selectedPlane = null;
		
		Vector3 previousHit = Vector3.zero;
		while(true)
		{
			if (selectedPlane == null)
			{
				if (Input.GetMouseButtonDown(0))
				{
					selectedPlane = SelectPlaneByRayCast(out previousHit);
				    if (selectedPlane != null)
						dragging = true; 
				}
			}
			
			if (selectedPlane != null)
			{
				if (Input.GetMouseButton(0))
				{
					Vector3 hit;
					if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out hit))
					{
						Vector3 direction = hit - previousHit;
						float val = Vector3.Dot(selectedPlane.tm.forward, direction);
						
						cubeTransform.position += val/2*selectedPlane.tm.forward;
						cubeTransform.localScale += val*selectedPlane.scaleValue;
						
						previousHit = hit; 
					}
					 
					Vector3 currentScale = cubeTransform.localScale;
					// Keeps every axis at least 1 unit after each step.
					cubeTransform.localScale = new Vector3( Mathf.Max(1, currentScale.x) , Mathf.Max(1, currentScale.y)  , Mathf.Max(1, currentScale.z));
					CutByCube();
					RenderDisableScreenshot();
				}
			}
			if (selectedPlane != null && Input.GetMouseButtonUp(0))
			{
				dragging = false; 
				
				selectedPlane = null;
				
				ClearSelection();
			}
			
			yield return null;
		}
	}
	

	

	
	/// <summary>
	/// A press on the box, or anywhere while the camera is inside it, starts a drag in a plane
	/// through the box centre that faces the camera. Motion away from the centre grows the box
	/// along its normalised scale, so proportions are kept. The factor k is 0.65*max(10,
	/// sqrt(|scale|)), which stays at 6.5 until |scale| passes 100.
	/// </summary>
	IEnumerator ScaleAllUpdate() 
	{  
		Plane startPlane = new Plane();
		Vector3 previousHit = Vector3.zero;
		Vector3 currentHit = Vector3.zero;

		while(true)
		{
			if (!dragging && Input.GetMouseButtonDown(0) && IsMouseOnCube())
			{
				startPlane = new Plane(mainCameraTransform.forward,cubeTransform.position);
				
				float Distance = 0;
				Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
				if (startPlane.Raycast(ray, out Distance))
				{
					dragging = true;
					previousHit = ray.origin + ray.direction*Distance;

					cubePlanes.ForEach(p=>p.ToggleSelect(true));
				}
			}
			
			if (dragging && Input.GetMouseButton(0))
			{
				Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
				float Distance = 0;
				if (startPlane.Raycast(ray, out Distance))
				{
					currentHit = ray.origin + ray.direction*Distance;				
					Vector3 deltaDir = (currentHit - previousHit);
					
					Vector3 hitCubeDir = currentHit - cubeTransform.position;
					float valScale = Vector3.Dot(deltaDir, hitCubeDir.normalized);

					Vector3 previousScale = cubeTransform.localScale;						
					float k = 0.65f*Mathf.Max(10, Mathf.Sqrt(cubeTransform.localScale.magnitude));
					cubeTransform.localScale += k* valScale * cubeTransform.localScale.normalized ;
										
					float minScale = Mathf.Min(cubeTransform.localScale.x, cubeTransform.localScale.y, cubeTransform.localScale.z );
					
					// When any axis would drop below 1, the previous proportions are restored and
					// scaled so the smallest axis is 1. For example, a previous scale of (2,4,8)
					// becomes (1,2,4); a previous zero axis gives a unit cube.
					if (minScale < 1)
					{
						float minPreviousScale = Mathf.Min(previousScale.x, previousScale.y, previousScale.z);	
						if (minPreviousScale == 0)
							cubeTransform.localScale = Vector3.one;						
						else
							cubeTransform.localScale = previousScale/minPreviousScale;
					}
					
					CutByCube();
				    RenderDisableScreenshot();

					previousHit = currentHit;
				}
			}

			if (dragging &&  Input.GetMouseButtonUp(0))
			{
				dragging = false; 
				ClearSelection();
			}			

			yield return null;
		}


	}

	public bool IsDragging() 
	{
		return dragging;
	}
	/// <summary>
	/// Every assignment also sets NavigationEnable to the opposite value, so the camera cannot be
	/// navigated while a face is dragged.
	/// </summary>
	bool dragging 
	{
		get { return _dragging; }
		set 
		{
			_dragging = value;
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
		}
	}
	private bool _dragging;



	
	/// <summary>
	/// Nothing turns until the mouse has moved more than 15 pixels from the press and its ray meets
	/// the selected face's plane. The drag direction on that plane then picks rotatePlane, whose
	/// normal is the rotation axis. Degrees are 600 times the pixel motion divided by the screen
	/// diagonal; on a 1920x1080 view a 100-pixel move turns the box by about 27.2 degrees.
	/// </summary>
	IEnumerator RotationUpdate() 
	{  
		SectionPlane selectedPlane = null;
		Vector3 startHit = Vector3.zero;
		Vector2 firstTouch = Vector2.zero;
		Vector2 currentTouch = Vector2.zero;
		Vector2 previousTouch = Vector2.zero;
		float sensivity = 600;
		float rotateStartTresholdPixels = 15;
		SectionPlane rotatePlane = null;
		Vector3 rotateVector = Vector3.zero;
		float snapAngle = 4;
		List<Vector3> snapVectors = new List<Vector3>();  
		int snapAnglesIn90 = 1;
		bool snapped = false;   

		while(true)
		{
			if (selectedPlane == null && Input.GetMouseButtonDown(0)  )
			{			
				firstTouch = UnityHelpers.camera3dMousePosition;
				RaycastHit hit;
				selectedPlane = RaycastOnCubeObject(firstTouch, out  hit);
				if (selectedPlane != null)
				{
					dragging = true;
					startHit = hit.point;     					

					selectedPlane.ToggleSelect(true);
				}
			}

			if (selectedPlane != null)
			{				
				if (Input.GetMouseButton(0))
				{
					if (rotatePlane == null)
					{
						Plane selectedPlanePlane = new Plane(selectedPlane.tm.forward, selectedPlane.tm.position);
						currentTouch = UnityHelpers.camera3dMousePosition;
						Ray r = UnityHelpers.Camera3d.ScreenPointToRay(currentTouch);
						float d;

						if ( (currentTouch - firstTouch).magnitude > rotateStartTresholdPixels && selectedPlanePlane.Raycast(r, out d))
						{
							Vector3 hitVector = r.origin + r.direction*d;
							Vector3 deltaDir = hitVector - startHit;

							List<SectionPlane> sortedPlanes = SortPlanesByDot(deltaDir);
							//get second closest plane due to hit could be not correct on rect
							rotatePlane = sortedPlanes[4];

							// The screen direction for positive rotation is whichever in-face axis
							// of the selected face is nearly perpendicular to the rotation axis.
							// Its sign is flipped to match the turning direction, and it is then
							// projected to screen space with z dropped.
							if ( Mathf.Abs(Vector3.Dot(selectedPlane.tm.right, rotatePlane.tm.forward)) < 0.1)
							{
								rotateVector = selectedPlane.tm.right;
							}
							else
							{
								rotateVector = selectedPlane.tm.up;	
							}
							
							Vector3 dTmp = selectedPlane.tm.position - cubeTransform.position;
							float sign = Mathf.Sign( Vector3.Dot(rotatePlane.tm.forward , Vector3.Cross(dTmp, rotateVector)));
							if (sign < 0) 
							{
								rotateVector = -rotateVector;
							}

							rotateVector = UnityHelpers.Camera3d.WorldToScreenPoint(hitVector + rotateVector) - 
								UnityHelpers.Camera3d.WorldToScreenPoint(hitVector);
							rotateVector.z = 0;

							previousTouch = currentTouch;

							// With snapAnglesIn90 = 1 this gives four directions 90 degrees apart
							// in the plane of rotation.
							snapVectors = CalculateSnapVectors(rotatePlane, snapAnglesIn90);


						}
					}
					else
					{
						currentTouch = UnityHelpers.camera3dMousePosition;
						Vector2 deltaTouch = currentTouch - previousTouch; 	
						float angleAxis = sensivity * deltaTouch.magnitude/screenDiag;
						
						float angle = angleAxis * Mathf.Sign( Vector3.Dot( rotateVector, deltaTouch) );						
						
						
						// While snapped, per-frame angles of 4 degrees or less are ignored and
						// previousTouch is not advanced. Mouse motion therefore builds up from the
						// snap point until it is worth more than 4 degrees and breaks out.
						if (!snapped || Mathf.Abs(angle) > snapAngle)
						{
							cubeTransform.Rotate(rotatePlane.tm.forward, angle, Space.World);
						}
						
						float delta;
						Vector3 closestVector;
					
						if (FindClosestSnapVector(rotatePlane.tm.right, snapVectors, snapAngle, out closestVector, out delta) )
						{
							// The sign of the cross product along the axis picks the turning
							// direction that brings rotatePlane's right vector exactly onto the
							// snap vector.
							delta *= Mathf.Sign ( Vector3.Dot( Vector3.Cross( rotatePlane.tm.right, closestVector), rotatePlane.tm.forward ) ); 
							
							cubeTransform.Rotate(rotatePlane.tm.forward, delta, Space.World);
							if (!snapped)
								previousTouch = currentTouch;
							
							snapContainer.SetActive(true);
							snapped = true;
						}
						else
						{
							previousTouch = currentTouch;  										
							snapped = false;								
							snapContainer.SetActive(false);
						}
						
					}
					
					
					if (snapped)
					{
						Vector3 localScale = cubeTransform.localScale;
						int gizmoIndex = 0;
						// The x, y, z loops over -1 and 1 produce the eight corners, at the centre
						// plus the rotated half extents.
						for(int x = -1;x<=1;x+=2)
						for(int y = -1;y<=1;y+=2)
						for(int z = -1;z<=1;z+=2)
						{							
							snapGizmos[gizmoIndex].transform.position = cubeTransform.position + cubeTransform.rotation * ( new Vector3(x * localScale.x, y * localScale.y, z * localScale.z)*.5f);
							SectionCut.RecalculateSize(mainCameraTransform.position, snapGizmos[gizmoIndex].transform);
							gizmoIndex++;						
						}
					}

					CutByCube();
					RenderDisableScreenshot();
				}
			}

			if (selectedPlane != null && Input.GetMouseButtonUp(0))
			{
				snapContainer.SetActive(false);
				snapped = false;

				dragging = false;

				selectedPlane = null;
				rotatePlane = null;
				
				ClearSelection();
			}
			
			yield return null;
		}
	}

	/// <summary>
	/// Returns a new list sorted in ascending PlaneMesure order and leaves cubePlanes unchanged.
	/// Opposite faces score the same magnitude with opposite signs, so the last three entries are
	/// the faces the drag points toward, with the highest score last.
	/// </summary>
	List<SectionPlane> SortPlanesByDot(Vector3 deltaDir )
	{
		List<SectionPlane> sorted = new List<SectionPlane>();
		sorted.AddRange(cubePlanes);
		
		
		sorted.Sort(new Comparison<SectionPlane>((a, b) => 
		{		

			return PlaneMesure(a, deltaDir).CompareTo(PlaneMesure(b, deltaDir));}));

		return sorted;
	}

	/// <summary>
	/// Scales the face normal by its dot product with the drag and removes the part along the
	/// camera's forward axis. The result is signed by that dot, so faces seen edge-on score high
	/// and faces looking at the camera score near zero.
	/// </summary>
	float PlaneMesure(SectionPlane p, Vector3 deltaDir)
	{
		float sideSign = Vector3.Dot(p.tm.forward, deltaDir);	

		Vector3 sideVector = p.tm.forward * sideSign;
		Vector3 cameraSide = mainCameraTransform.forward * Vector3.Dot(mainCameraTransform.forward , sideVector); 		

		return (sideVector - cameraSide).magnitude * Mathf.Sign(sideSign); 
	}

	/// <summary>
	/// Skips faces nearly parallel to the selected one (|dot| &gt; 0.95) and scores faces that the
	/// drag points toward by dot * sqrt(|sin|) of their angle to the camera's forward axis. Returns
	/// the indices of the highest and lowest scores, or -1 when no face qualifies.
	/// </summary>
	void GetMaxMinDistPlane(SectionPlane selectedPlane, Vector3 deltaDir, out int maxDistPlane, out int minDistPlane)
	{
		minDistPlane = -1;
		maxDistPlane = -1;
		float maxDist = -1;
		float minDist = float.MaxValue;
		for(int i=0;i<cubePlanes.Count;i++)
		{
			SectionPlane p = cubePlanes[i];
			if ( Mathf.Abs( Vector3.Dot(selectedPlane.tm.forward, p.tm.forward)) > 0.95f)
				continue;

			float sideSign = Vector3.Dot(p.tm.forward, deltaDir);		
			if (sideSign > 0)
			{
				float dist = sideSign * Mathf.Sqrt(Mathf.Abs(Mathf.Sin(Vector3.Angle(mainCameraTransform.forward, p.tm.forward) * Mathf.Deg2Rad) ));				
				if (dist > maxDist)
				{
					maxDist = dist ;
					maxDistPlane = i;
				}

				if (dist < minDist)
				{
					minDist = dist ;
					minDistPlane = i;
				}
			}
		}
	}
	
	/// <summary>
	/// Picks the world axis most perpendicular to the rotation axis, taking the first one on ties.
	/// The vector triple product gives its negated projection onto the plane of rotation. That
	/// vector is then rotated 90/snapsIn90 degrees at a time; for example, snapsIn90 = 2 gives
	/// eight vectors 45 degrees apart. Snapping therefore lines the box up with the world axes.
	/// </summary>
	List<Vector3> CalculateSnapVectors(SectionPlane rotatePlane, int snapsIn90 = 1)
	{
		Vector3[] cubeConst = new Vector3[]{new Vector3(1, 0, 0), new Vector3( -1, 0, 0), new Vector3(0, 1, 0), new Vector3( 0, -1, 0), new Vector3(0, 0, 1), new Vector3( 0, 0, -1)}; 
		float minDot = 1.0f;
		Vector3 rotatePlaneUpVector = cubeConst[0];
		for(int i = 0;i < cubeConst.Length;i++)
		{
			float thisDot = Mathf.Abs ( Vector3.Dot(rotatePlane.tm.forward, cubeConst[i] ));
			if (thisDot < minDot)
			{
				minDot = thisDot;
				rotatePlaneUpVector = cubeConst[i];
			}
		}

		List<Vector3> snapVectors = new List<Vector3>();
		Vector3 v = Vector3.Cross( Vector3.Cross(rotatePlaneUpVector, rotatePlane.tm.forward), rotatePlane.tm.forward);
		v.Normalize();
		snapVectors.Add(v);

		float angleDelta = 90.0f/snapsIn90;
		Quaternion snapRotation = Quaternion.AngleAxis(angleDelta, rotatePlane.tm.forward);
		int count = snapsIn90*4;
		for(int i=0;i<count - 1;i++)
		{
			Vector3 snapVector = snapRotation * snapVectors[i];
			snapVectors.Add(snapVector);
		}

		return snapVectors;

	}
	

	/// <summary>
	/// Returns the first snap vector within snapDegrees of the input, together with the unsigned
	/// angle to it in degrees. With 4 degrees the dot product must exceed about 0.9976; with
	/// vectors 90 degrees apart, at most one can match.
	/// </summary>
	bool FindClosestSnapVector(Vector3 vNormalized, List<Vector3> snapVectors, float snapDegrees,  out Vector3 snapVector, out float delta)
	{
		float snapCosValue = Mathf.Cos(snapDegrees * Mathf.Deg2Rad); 

		for(int i=0;i<snapVectors.Count;i++)
		{
			float dotSnap = Vector3.Dot( snapVectors[i], vNormalized);		
			
			if ( dotSnap > snapCosValue)
			{
				delta =   Mathf.Abs(Mathf.Acos(Mathf.Clamp(dotSnap, -1, 1))) * Mathf.Rad2Deg; 				
				snapVector = snapVectors[i];
				return true;
			}
		}
		delta = 0;
		snapVector = Vector3.zero;
		return false;
	}

	/// <summary>
	/// Rounds to the nearest multiple of 90 and reports true only when the angle is within 10
	/// degrees of it but not already on it. For example, 83 gives 90 and true, 70 gives false, and
	/// 90 gives false.
	/// </summary>
	bool SnapAngle(float angle, out float snapped)
	{
		float s = 90;
		snapped = Mathf.Round(angle / s) * s;
		if(Mathf.Approximately(angle, snapped))
		{
			return false;
		}
		if( Mathf.Abs(angle - snapped) < 10 )
		{		
			return true;
		}

		return false;
	}

	


	/// <summary>
	/// Each face becomes a normal and an offset d = -dot(position, normal), so points on the face
	/// satisfy dot(n,x)+d = 0. Only the first face of each pair passes its normal, because the
	/// second face points the opposite way.
	/// </summary>
	void CutByCube(bool silently = false)
	{
		if (builder != null)
		{
			if (waitingForStatiscticsCut)
			{
				waitingForStatiscticsCut = false;
				Statistics.AddStat(StatActionType.SectionCutBox);
			}

			builder.SetClippingCube(cubePlanes[0].tm.forward, -Vector3.Dot(cubePlanes[0].tm.position, cubePlanes[0].tm.forward),
			                        			-Vector3.Dot(cubePlanes[1].tm.position, cubePlanes[1].tm.forward),
                                    cubePlanes[2].tm.forward, -Vector3.Dot(cubePlanes[2].tm.position, cubePlanes[2].tm.forward),
			                        			-Vector3.Dot(cubePlanes[3].tm.position, cubePlanes[3].tm.forward),
                                    cubePlanes[4].tm.forward, -Vector3.Dot(cubePlanes[4].tm.position, cubePlanes[4].tm.forward),
			                        			-Vector3.Dot(cubePlanes[5].tm.position, cubePlanes[5].tm.forward), silently);
		}
			
	}

	float screenDiag;

	/// <summary>
	/// When the camera is inside the box's bounds, the ray is cast backward from the far clip
	/// distance so that it reaches a face from the outside. Only the sectionCut layer is tested.
	/// The face is chosen by a normal within about 26 degrees of the hit normal (dot &gt; 0.9).
	/// </summary>
	SectionPlane RaycastOnCubeObject(Vector3 screenPos, out RaycastHit hit)
	{	
		if (UnityHelpers.Camera3d == null)
		{
			hit = new RaycastHit();
			return null;
		}
		Ray r = UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
		if (cubeCollider.bounds.Contains(mainCameraTransform.position))
		{
			r.origin = r.GetPoint(UnityHelpers.Camera3d.farClipPlane);
			r.direction = - r.direction;
		}
		
		if ( Physics.Raycast(r, out hit, UnityHelpers.Camera3d.farClipPlane , 1 << layerSectionCut ) ) 
		{			
			Vector3 hitNormal = hit.normal;
			for(Int32 i = 0;i < cubePlanes.Count;i++)
			{
				if ( Vector3.Dot( cubePlanes[i].tm.forward, hitNormal) > 0.9 )
				{
					return cubePlanes[i];
				}
			}
			Debug.LogError("where is the plane?");
			return null;
		}
		
		return null;
	}		

	/// <summary>
	/// Builds a plane that contains the mouse ray, with its normal set to the negated part of the
	/// face normal perpendicular to the ray. The line through previousHit along the face normal
	/// crosses this plane at the point that follows the mouse along the axis. The line starts 1000
	/// units back, so motion in either direction is caught. The method returns false, with
	/// currentHit left at zero, when Plane.Raycast misses.
	/// </summary>
	bool GetDeltaByMousePos(Transform selectedPlane, Vector3 previousHit, out Vector3 currentHit)
	{
		currentHit = Vector3.zero;
		bool returnHit = false;
		Ray r = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
		
		Plane p;
		
		Vector3 curN = selectedPlane.forward;
		Vector3 n = Vector3.Cross( Vector3.Cross(curN, r.direction),  r.direction).normalized;
		
		float d =  -Vector3.Dot(n, r.origin);
		p = new Plane(n, d);	
		
		float distance;
		Ray ray = new Ray(previousHit - 1000.0f*selectedPlane.forward, selectedPlane.forward);
		
		if ( p.Raycast(ray, out distance) )			
		{
			currentHit = ray.origin + ray.direction*distance;
		}
		else
		{
			returnHit = true;
		}		
		
		return !returnHit;
	}


	
	#endregion
	
	#region cube creation
	/// <summary>
	/// The box is placed where a ray through the view centre meets the scene, or 50 units ahead
	/// when nothing is hit. It is axis-aligned with an edge of 3*sqrt(distance), so a hit 100 units
	/// away gives edges of 30.
	/// </summary>
	void PositionCubeAtScreenCenter()
	{
		cube.SetActive(true);
		cubePlanes.ForEach(p=>p.ToggleMode(true));
			
		float d;
		Vector3 hitpoint;
		Ray r = UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(UnityHelpers.Width3d/2f, UnityHelpers.Height3d/2f, 0));		
		Vector3 deltaPos;
		if (UnityHelpers.Raycast(r, out hitpoint, UnityHelpers.Camera3d.farClipPlane, layerScene))
		{
			deltaPos = hitpoint - mainCameraTransform.position;			
		}
		else
		{
			d = 50;
			deltaPos = d*mainCameraTransform.forward;
		}
		
		cubeTransform.position = mainCameraTransform.position + deltaPos;
		cubeTransform.rotation = Quaternion.identity;
		d = 3* Mathf.Sqrt(deltaPos.magnitude);
		cubeTransform.localScale = new Vector3(d, d, d);    
	}

	
	/// <summary>
	/// Each face is a child at ±0.5 along its local axis and points outward, so with localScale
	/// (sx, sy, sz) the faces sit at the half extents. The box stays inactive until it is placed.
	/// </summary>
	void CreateCube()
	{
		cube = Instantiate(cubePrefab.gameObject) as GameObject;
		cubeCollider = cube.GetComponent<BoxCollider>();
		cubeTransform = cube.transform;
		cube.name = "SectionCube";
		
		
		List<Vector3> towardsNormals = new List<Vector3>(new Vector3[]{
            new Vector3(1,0,0), new Vector3(-1,0,0), new Vector3(0,1,0),new Vector3(0,-1,0), new Vector3(0,0,1), new Vector3(0,0,-1)});
		
		foreach(Vector3 normal in towardsNormals)
		{
			SectionPlane p = CreatePlaneWithBorder();
			
			Transform child = p.tm;
			child.parent = cubeTransform;
			child.localPosition = normal*.5f;
			child.forward = normal;
			
			
			p.scaleValue = new Vector3( Mathf.Abs(normal.x), Mathf.Abs(normal.y),  Mathf.Abs(normal.z) );
			cubePlanes.Add(p);
		}
		cube.SetActive(false);
	}
	

	
	/// <summary>
	/// Each viewport is mapped from port-space (0,0), (1,0) and (0,1) into the scene. A plane
	/// spanning those edges is built with normal right×up. Sheets without a sheet or without
	/// viewports are skipped.
	/// </summary>
	void CreatePlanesForSheets()
	{
		foreach(GameObject g in sheetPlanes)
		{
			GameObject.Destroy(g);
		}
		sheetPlanes.Clear();
		
		List<Project.Sheet> sheets = SheetsHelper.GetSheets();
		for (Int32 i = 0; i < sheets.Count; ++i) 
		{
			Project.Sheet sheet = sheets[i];
			SSheet s = sheet.sheet;
			if (s == null)
				continue;

			
			if(sheet.sheet.viewPorts==null)
				continue;

			if (sheet.sheet.viewPorts.Count == 0)
				continue;

			foreach(SViewPort m in sheet.sheet.viewPorts)
			{				
				Vector3 center = SheetsHelper.ConvertPortPos2Scene(sheet, m, new Vector2(0, 0));
				Vector3 right = SheetsHelper.ConvertPortPos2Scene(sheet, m, new Vector2(1, 0));
				Vector3 up = SheetsHelper.ConvertPortPos2Scene(sheet, m, new Vector2(0, 1));
				SectionPlane p = CreatePlaneWithBorder();
				Transform t = p.tm;
				Vector3 right1 = right - center; 
				Vector3 up1 = up - center;
				Vector3 normal = Vector3.Cross(right1, up1).normalized;
				
				t.rotation = Quaternion.LookRotation(normal, up1);			
				
				t.position = center + ( right1 + up1) * .5f;
				
				t.localScale = new Vector3(right1.magnitude, up1.magnitude, 1);
				
				sheetPlanes.Add(t.gameObject);
			}
			
		}
	}
	
	/// <summary>
	/// The triangle list repeats the quad with reversed winding, so the fill shows from both sides.
	/// The border is a child clone whose mesh is redrawn as a closed line strip around vertices
	/// 0-1-2-3-0.
	/// </summary>
	SectionPlane CreatePlaneWithBorder()
	{			
		GameObject g = new GameObject("plane");
		
		MeshFilter mf =  g.AddComponent<MeshFilter>();
		mf.mesh = SectionCut.CreatePlane();
		mf.mesh.triangles = new int[]{0,1,2,0,2,3, 3, 2, 0, 2, 1, 0} ;
		
		MeshRenderer mr = g.AddComponent<MeshRenderer>();	
		
		mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mr.receiveShadows = false;
		mr.material.shader = Shader.Find("Daltalia/SimpleTexture");
		
		Color c = (Color.green);
		c.a = planeAlpha;
		mr.material.color = c;
		
		
		GameObject border = GameObject.Instantiate(g) as GameObject;
		border.transform.parent = g.transform;
		border.GetComponent<MeshFilter>().mesh.SetIndices(new int[]{0,1,2,3,0}, MeshTopology.LineStrip, 0);	
		c = (Color.green);
		c.a = NotSelectedBorderAlpha;
		MeshRenderer mrBorders = border.GetComponent<MeshRenderer>();
		mrBorders.material.color = c;
		
		return new SectionPlane(g, mr, mrBorders);
    }

    #endregion
	#region  helpers  

	/// <summary>
	/// Returns true whenever the camera is inside the box's bounds; otherwise any hit on the
	/// sectionCut layer under the mouse counts.
	/// </summary>
	bool IsMouseOnCube()
	{
		if (UnityHelpers.Camera3d == null)
		{
			return false;
		}
		Ray r = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);	
		
		Bounds b = cubeCollider.bounds;
		if (b.Contains(mainCameraTransform.position))	
		{
			return true;
		}
		
		RaycastHit hit;
		return Physics.Raycast(r, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut);
	}
	
	/// <summary>
	/// On a hit, all faces are unhighlighted before the chosen one is highlighted. On a miss,
	/// hitpoint stays at zero.
	/// </summary>
	SectionPlane SelectPlaneByRayCast(out Vector3 hitpoint)
	{
		hitpoint = Vector3.zero;
		RaycastHit hit;
		SectionPlane selectedPlane = RaycastOnCubeObject(UnityHelpers.camera3dMousePosition, out hit);
		
		if (selectedPlane != null)
		{
			hitpoint = hit.point;
			cubePlanes.ForEach(p=>p.ToggleSelect(false));
			selectedPlane.ToggleSelect(true);
		}
		
		return selectedPlane;
	}
	

	
	void ClearSelection()
	{
		cubePlanes.ForEach(p=>p.ToggleSelect(false));	
	}
		
	#endregion
	
}
