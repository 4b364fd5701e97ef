/*
 * Base behaviour for an issue marker object in the 3D scene. Subclasses supply selection visuals,
 * colour, range checks and turning to face the camera. The base owns visibility through two flag
 * sets: any raised view flag hides the renderer and, through HIDDEN_BY_GUI, raises a collider
 * flag, and any raised collider flag disables the collider. Every LateUpdate it runs the subclass
 * range check. Then, for a visible marker, it either handles map clipping in an orthographic
 * camera or turns the marker to the camera in perspective, and scales it to the orthographic size.
 */
using UnityEngine;
using aux;
using System.Collections;

public abstract class IssueGOBase : MonoBehaviour
{
	public MarkerComponent mcomp;
	protected Transform _transform {get;set;}
    protected Collider mcollider;    
    protected Renderer mRenderer;
	protected Camera cam;       	
    protected Transform cameraTransform;    
    private bool selected =false;
    /// <summary>
    /// Running appear or disappear animation; it is stopped before a new one starts.
    /// </summary>
    private Coroutine coroutine;
    /// <summary>
    /// Last map-clipping band result, so that an animation starts only when it changes.
    /// </summary>
    private  bool lastVisibleOnMap=false; 
    /// <summary>
    /// Camera type from the previous frame, used to detect a switch between views.
    /// </summary>
    private bool lastCameraTypeOrtografic=false;

	public Transform cachedTransform{get{return _transform;}}

	public void ToggleSelectView(bool select)
	{	
		// Only a real change calls HandleSelected or HandleUnselected; repeated calls with the
		// same value do nothing.
		if(selected != select)
		{
			selected = select;
			if (selected)
				HandleSelected();
			else
				HandleUnselected();

		}
	}

	public abstract bool IsClash();
	
	protected abstract void HandleSelected();
	protected abstract void HandleUnselected();
	public abstract void SetColor(Color color);		
	public abstract void CheckRangeVisibility(bool IglooOrVR);
	public abstract void RotateOnCamera(bool IglooOrVR);
	/// <summary>
	/// The handler gets whether any flag in the set is raised; the view set drives the renderer and
	/// the collider set drives the collider.
	/// </summary>
	protected FlagsAnyTrue disableViewFlags = new FlagsAnyTrue(2);
    protected FlagsAnyTrue disableColliderFlags = new FlagsAnyTrue(2);

	protected virtual void Awake()
	{
		_transform = transform;
				
		// Both view flags start cleared, so the marker shows unless something hides it.
		disableViewFlags.Set((int) DisableVGI.IGLOO, false);
		disableViewFlags.Set((int) DisableVGI.MANUAL_DISABLE, false);		
		cam = UnityHelpers.Camera3d;
		cameraTransform = UnityHelpers.CameraTransform;
		disableViewFlags.OnStateChanged += DisableViewFlags_OnStateChanged;				
		disableColliderFlags.OnStateChanged += disableColliderFlags_OnStateChanged;
		mcollider = GetComponent<Collider>();
		mRenderer = GetComponent<Renderer>();

		if(GetComponent<Rigidbody>() != null)
		{
			GetComponent<Rigidbody>().isKinematic = true;
		} else Debug.LogError("attach kinematic rigidbody to avoid static collider movement");
	}
	
    private void DisableViewFlags_OnStateChanged (bool anyDisableFlagIsTrue)
    {
        mRenderer.enabled  = !anyDisableFlagIsTrue;
    	// A hidden marker also loses its collider, so it cannot be hit while invisible.
    	disableColliderFlags.Set((int) DisableVGI.HIDDEN_BY_GUI, anyDisableFlagIsTrue);
    }
	private void disableColliderFlags_OnStateChanged (bool anyDisableFlagIsTrue)
    {
      if(mcollider != null)  mcollider.enabled = !anyDisableFlagIsTrue;
    }  
	
	public Color GetColor ()
    {
        Color c = mRenderer.material.color;
        // Alpha is forced to 1 whatever the material's alpha is.
        c.a = 1f;
        return c;
    }
	
	public bool IsVisible ()
    {
        return mRenderer.enabled;
    }


	public void ToggleVisible (bool visible)
    {        
		// Only the manual flag is touched; the marker stays hidden while any other view flag is
		// raised.
		disableViewFlags.Set((int) DisableVGI.MANUAL_DISABLE,!visible);
    }
    
    void LateUpdate ()
    {
        // VR being forced or igloo mode being active is passed to the subclass checks as one flag.
        bool iglooMode = VRManager.VRForced || ViewerIglooControllerBridge.Instance.iglooModeIsActive;

		CheckRangeVisibility (iglooMode);
		
		// Hidden markers skip clipping, rotation and scaling.
		if (!IsVisible()) return;

        if(cam.orthographic)
        {
                 	var builder = SceneBuilder2.Instance;
        
                    if(builder != null && builder.Clipping && builder.IsMapClipping)
                    {
                        // A marker counts as on the map level when its height is within 6 units of
                        // it: with level 10, heights strictly between 4 and 16.
                        var clipping = 6f;
                        var level = builder.MapClippingLevel;
                        var mlevel = cachedTransform.position.y;
                        var anim = level - clipping < mlevel && mlevel < level + clipping;
              
                        // An animation starts when the band result changes or when the camera has
                        // just become orthographic.
                        if(anim != lastVisibleOnMap || cam.orthographic!=lastCameraTypeOrtografic)
                        {
                            if(coroutine!=null) {StopCoroutine(coroutine);coroutine = null;}
                            // Outside the band the collider is also disabled.
                            disableColliderFlags.Set((int) DisableVGI.MAP_CLIPPING_DISABLE,!anim);
                            if(anim)
							{
								coroutine = StartCoroutine(AnimateAppearance(true));
							} else coroutine = StartCoroutine(AnimateAppearance(false));
                        }

                        lastVisibleOnMap = anim;
                    }
            }
            else
            {
				// Perspective view ignores map clipping and re-enables the collider for it.
				disableColliderFlags.Set((int)DisableVGI.MAP_CLIPPING_DISABLE,false);
				lastVisibleOnMap=false;
				RotateOnCamera(iglooMode);
            }
	
        if(lastCameraTypeOrtografic!=cam.orthographic || cam.orthographic)
        {
        	// Orthographic scale follows zoom: size 20 gives 1 and size 40 gives 2. The first
        	// perspective frame after orthographic resets it to 1.
        	var scale = !cam.orthographic ? 1f : cam.orthographicSize/20f;
	    	transform.localScale = new Vector3(scale, scale, scale);
        }

        lastCameraTypeOrtografic = cam.orthographic;
    }
	
	private IEnumerator AnimateAppearance(bool appear)
    {

		// Appearing waits 0.2 s first; disappearing starts at once.
		if(appear) yield return new WaitForSeconds(0.2f);

        var time = 0.3f;

        // Disappearing tilts from the current x angle to 90 degrees; appearing goes from 0 to -90.
        // Both take 0.3 s.
        var fromAngle = !appear ? cachedTransform.rotation.eulerAngles.x : 0;
        var toAngle = !appear ? 90f : -90;


        float timeLeft = time;
        while (timeLeft>0)
        {
            float val = Mathf.Lerp(fromAngle, toAngle, 1-timeLeft/time);
            // Only the x rotation is kept; y and z become 0.
            cachedTransform.rotation = Quaternion.Euler(val,0, 0);
            timeLeft -= Time.deltaTime;
            yield return null;
        }
        // The loop's last step uses a fraction below 1, so the end angle is set here.
        cachedTransform.rotation = Quaternion.Euler(toAngle, 0, 0);       
        coroutine = null;
    }	
}
