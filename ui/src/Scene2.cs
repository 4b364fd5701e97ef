/*
 * Concrete scene that ticks SceneBuilder2 each frame and resolves clicks by casting a ray into a
 * single HitData chosen by GetHit. The ray comes from the 3D camera, or from VRManager.RayCast
 * when VR is forced. GetHit collects marker, clash and scene-geometry hits and sorts them so that
 * fall-through hits beat nearer solid ones. InteractWithScene uses the hit for Ctrl multiselect or
 * opening an issue marker. InteractWithSceneDoubleClick uses it to show clash tooltips, move the
 * ruler or section cut, or select an object and toggle its tooltip, and a coroutine can take a
 * screenshot at the end of a frame.
 */
using aux;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using vim;
using application.logic;
using ui.screens;
using ralveto;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

public class Scene2 : Scene
{
	public enum eHitType
	{
		NONE,
		SCENE_OBJ,
		CLASH_OBJECT,
		ISSUE
	}

	/// <summary>
	/// One candidate hit from GetHit. Of sceneObj, clashObj and issueObj, only the one matching
	/// hitType is set.
	/// </summary>
	public class HitData : IComparable<Scene2.HitData>
	{
		public float distance;
		public bool fallThrough;
		public Vector3 normal;
		public Color color;
		public eHitType hitType;
		public object sceneObj;
		public SceneBuilder2.ObjectColliderMem clashObj;
		public IssueGOBase issueObj;
		/// <summary>
		/// Fall-through hits sort before all others regardless of distance, and within a group the
		/// nearer hit comes first. For example, a clash at 12 sorts ahead of a scene object at 3.
		/// </summary>
		public int CompareTo(HitData other)
		{
			if(fallThrough != other.fallThrough)
			{
				return fallThrough ? -1 : 1;
			}

			return distance.CompareTo(other.distance);
		}
	}

	protected override void Update()
	{
		// SceneBuilder2 is updated before the base click handling in the same frame.
		UpdateSceneBuilder();
		base.Update();
	}

	private void UpdateSceneBuilder()
	{
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
			return;

		SceneBuilder2.Instance.Update();
	}

	/// <summary>
	/// Layer indices are resolved by name on first use and cached; 0 means not yet looked up.
	/// </summary>
	private static int _layerMarkersS;
	private static int _layerSectionS;
	private static int layerMarkersS
	{
		get
		{
			if(_layerMarkersS == 0)
			{
				_layerMarkersS = LayerMask.NameToLayer("markers");
			}
			return _layerMarkersS;
		}
	}
	private static int layerSectionS
	{
		get
		{
			if(_layerSectionS == 0)
			{
				_layerSectionS = LayerMask.NameToLayer("sectionCut");
			}
			return _layerSectionS;
		}
	}

	public override bool InteractWithScene(Vector3 position)
	{
		if (UnityHelpers.Camera3d == null)
		{
			return false;
		}

		// Single clicks act only on the scene and map screens, and not while the ruler is active.
		if ( controller.CurrentState != ScreensEnum.SCENE_SCREEN 
		    && controller.CurrentState != ScreensEnum.MAP_SCREEN)
			return false;

		if (singleton<Ruler>().IsActive ())				
		{
			return false;
		}

		Ray rayFromCamera;
		if (VRManager.VRForced)
		{
			rayFromCamera = singleton<VRManager>().RayCast();
		}
		else
		{
			rayFromCamera = UnityHelpers.Camera3d.ScreenPointToRay(position);
		}

		HitData hit;
		GetHit(rayFromCamera, out hit);

		// True tells InteractWithSceneTap that the click was handled, which skips the double-click
		// action.
		bool restul = false;
		if (IsMultiselectClick())
		{
			// With Ctrl held, a scene or clash object under the ray is toggled in the multiselect
			// together with its relatives, coloured blue. The currently highlighted
			// non-multiselect objects are toggled along with it, and then the pending screenshot
			// is cancelled.
			if(hit != null)
			{
				SceneBuilder2.ObjectColliderMem clickedObj = null;
				if(hit.hitType == eHitType.SCENE_OBJ)
				{
					clickedObj = hit.sceneObj as SceneBuilder2.ObjectColliderMem;
				}
				else if(hit.hitType == eHitType.CLASH_OBJECT)
				{
					clickedObj = hit.clashObj;
				}

				if(clickedObj != null)
				{
					restul = true;
					var curObjs = singleton<ObjectHighlighter>().GetCurrentHightedNonMultiselectObjects();
					ClearTooltipIfActive();
					var data = ObjectHighlighter.GetRelatives(clickedObj, Color.blue, clash: false, opaque: false);
					data.AddRange(curObjs);
					singleton<ObjectHighlighter>().ToggleObjectHightlight(data);
					SceneBuilder2.Instance.renderDisableScreenshotRequest();
				}
			}
		}
		else
		{
			// Without Ctrl, the tooltip and multiselect highlight are cleared. Only an issue
			// marker hit counts as handled, and in VR a non-clash issue also brings back a hidden
			// GUI.
			ClearTooltipIfActive();
			singleton<ObjectHighlighter>().ClearMultiselectHighlight();
			if(hit != null && hit.hitType == eHitType.ISSUE)
			{
				singleton<Markers2>().OnMarkerMouseDown(hit.issueObj);
				restul = true;
				if(VRManager.VRForced && !hit.issueObj.IsClash())
					singleton<VRGUI>().ShowGuiIfItsHidden();
			}
		}
		return restul;
	}

    public override void InteractWithSceneDoubleClick(Vector3 position)
    {
		if (UnityHelpers.Camera3d == null)
		{
			return;
		}

		var curScreen = controller.CurrentState;
		// Double clicks act only on the scene, ruler and section cut screens.
		switch (curScreen)
        {
            case ScreensEnum.SCENE_SCREEN:
            case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
                break;
            default:
                return;
        }

		Ray rayFromCamera;
		if (VRManager.VRForced)
		{
			rayFromCamera = singleton<VRManager>().RayCast();
		}
		else
		{
			rayFromCamera = UnityHelpers.Camera3d.ScreenPointToRay(position);
		}

		HitData hit;
		GetHit(rayFromCamera, out hit);

		// While the issue tracker is visible, a clash object hit switches issue mode to 3D if
		// needed and opens its tooltip. Any other hit, or a miss, toggles the tracker full screen.
		if (singleton<IssueTrackerScreen>().Visible && UnityHelpers.Camera3d != null)
		{
			if(hit != null && hit.hitType == eHitType.CLASH_OBJECT)
			{
				SceneBuilder2.ObjectColliderMem clickedClash = hit.clashObj;
				if (singleton<ToggleIssueModes>().current != ToggleIssueModes.Mode.Mode3D)
				{
					singleton<ToggleIssueModes>().ForceRefresh(ToggleIssueModes.Mode.Mode3D);
				}
				tooltip.ShowWithIssueTraker(clickedClash);
				if(VRManager.VRForced)
					singleton<VRGUI>().ShowGuiIfItsHidden();
			}
			else
			{
				singleton<SceneScreen>().ToggleIssueTrackerFullScreen();
			}
		}
		else
		{
			// clickedObj is null unless the hit is a scene object, and that null is still passed
			// to selection and the tooltip below.
			SceneBuilder2.Obj clickedObj = null;
			if(hit != null && hit.hitType == eHitType.SCENE_OBJ)
			{
				clickedObj = hit.sceneObj as SceneBuilder2.Obj;
			}

			// An active ruler, section cut or section cube takes the click, checked in that order.
			// The ruler gets the ray, the section cut gets the screen position, and the section
			// cube consumes the click with no action.
			if (singleton<Ruler>().IsActive ())
			{
				singleton<Ruler>().TryRepositionRulerInNormalsMode(rayFromCamera);
			}
			else if (singleton<SectionCut>().IsActive ())
			{
				singleton<SectionCut>().TryRepositoinCut(position);
			}
			else if(singleton<SectionCube>().IsActive ())
			{
			}
			else
			{
				// With no tooltip shown, the object is selected and given to the tooltip.
				// tooltip.IsActive after that assignment decides whether the object is backlit and
				// counted as an object click. With a tooltip shown, the same click closes it and
				// clears the selection.
				if (!tooltip.IsActive)
                {
                    layerItems.SelectItem(clickedObj);
                    tooltip.SceneObject = clickedObj;
                    if (tooltip.IsActive)
                    {
                        tooltip.BacklightObject(clickedObj, true);
                        Statistics.AddStat(StatActionType.ObjectClick);
						if(VRManager.VRForced)
							singleton<VRGUI>().ShowGuiIfItsHidden();
                    }
                    else
                    {
                        tooltip.BacklightObject(null, false);
                    }                
                }
                // We need clear the shown tooltip
                else
                {
                    tooltip.BacklightObject(null, false);
                    LayerItemsTransparator.RestoreTransparency();
                    layerItems.UnselectCurrentItem();
                    layers.UnselectCurrentItem();
                    tooltip.IsActive = false;
                }
			}
		}
	}

    private IEnumerator renderMakeScreenshot()
    {
        // Waits until the frame is fully rendered, then skips the screenshot in igloo mode or when
        // VR is forced.
        yield return new WaitForEndOfFrame();

        if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened)
        {
			if(singleton<ViewerIglooControllerBridge>().iglooModeIsActive)
				yield break;
			if(VRManager.VRForced)
				yield break;
			SceneBuilder2.Instance.renderMakeScreenshot();
		}
    }

    public void renderScreenShotRequest()
    {
		// The screenshot is taken at the end of the current frame, not during this call.
		StartCoroutine(renderMakeScreenshot());
    }

	public static bool GetHit(Ray ray, out HitData hit)
	{
		hit = null;
		var hits = new List<HitData>();
		// Every cast is limited to the 3D camera's far clip plane, so Camera3d must exist here.
		float clipDistance = UnityHelpers.Camera3d.farClipPlane;

		{
			RaycastHit hitInfo;
			// Only the markers layer is cast. A clash marker is returned at once, without any
			// further casts.
			if (Physics.Raycast(ray, out hitInfo, clipDistance, 1 << layerMarkersS))
			{
				var issue = hitInfo.collider.GetComponent<IssueGOBase>();
				if (issue != null)
				{
					var data = new HitData()
					{
						distance = hitInfo.distance,
						fallThrough = issue.IsClash(),
						normal = hitInfo.normal,
						color = issue.GetColor(),
						hitType = eHitType.ISSUE,
						issueObj = issue
					};
					hits.Add(data);
					if(issue.IsClash())
					{
						hit = data;
						return true;
					}
				}
			}
		}

		{
			SceneBuilder2.RaycastHitObj clashHit;
			var hitClashIssue = RaycastClash(ray, out clashHit);
			if (hitClashIssue != null)
			{
				// Clash object hits always fall through, so they win the sort over any solid hit.
				hits.Add(new HitData()
				{
						distance = clashHit.distance,
						fallThrough = true,
						normal = clashHit.backface ? -clashHit.normal : clashHit.normal,
						color = Color.blue,
						hitType = eHitType.CLASH_OBJECT,
						clashObj = hitClashIssue
				});
			}
		}

		// Scene geometry is cast only when no fall-through hit exists, because such a hit would
		// win the sort anyway. The markers and section cut layers are excluded from this cast.
		if (!hits.Exists(h => h.fallThrough))
		{
			SceneBuilder2.RaycastHitObj sceneHit;
			var builder = SceneBuilder2.Instance;
			var layerMask = ~(1 << layerMarkersS | 1 << layerSectionS);
			if (builder != null && builder.IsOpened && builder.Raycast(ray, out sceneHit, clipDistance, layerMask))
			{
				hits.Add(new HitData()
				{
						distance = sceneHit.distance,
						fallThrough = false,
						normal = sceneHit.backface ? -sceneHit.normal : sceneHit.normal,
						color = Color.blue,
						hitType = eHitType.SCENE_OBJ,
						sceneObj = sceneHit.obj
				});
			}
		}

		if (hits.Count > 0)
		{
			// Uses HitData.CompareTo. A non-clash marker at 8 and a scene hit at 5 are both solid,
			// so the scene hit is chosen.
			hits.Sort();
			hit = hits[0];
		}

		// False, with hit left null, when nothing was hit.
		return hit != null;
	}

}
