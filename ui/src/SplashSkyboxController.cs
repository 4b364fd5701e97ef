/*
 * Switches a camera between a custom skybox with orthographic projection and a perspective view
 * without it, through a three-valued state. Start infers On from the camera's current setup
 * without changing anything, and later assignments to State change the skybox behaviour and the
 * projection together. The camera is cached in Start, so State should not be assigned before Start
 * has run.
 */
using aux;
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class SplashSkyboxController : MonoBehaviour
{
	/// <summary>
	/// None is the value until Start or a setter assigns one; None and Off both count as not
	/// activated.
	/// </summary>
	public enum StateEnum
	{
		None = -1,
		Off,
		On
	}

	private Camera camera3d;

	[SerializeField]
	private Behaviour customSkyBox;

	/// <summary>
	/// Starting at None means a first assignment of Off still differs and runs Deactivate.
	/// </summary>
	private SplashSkyboxController.StateEnum _state = SplashSkyboxController.StateEnum.None;

	public static SplashSkyboxController Instance
	{
		get
		{
			return aux.Singleton<SplashSkyboxController>.Instance;
		}
	}

	private void Start()
	{
		this.camera3d = base.GetComponent<Camera>();
		// Only a camera that is already orthographic with the skybox enabled counts as On; any
		// other setup leaves None.
		if (this.camera3d.orthographic && this.customSkyBox.enabled)
		{
			this._state = SplashSkyboxController.StateEnum.On;
		}
	}

	public SplashSkyboxController.StateEnum State
	{
		get
		{
			return this._state;
		}
		set
		{
			// Repeated assignments of the same value do nothing, so the camera is only touched on
			// real changes.
			if (this._state == value)
			{
				return;
			}
			this._state = value;
			// Any value other than On, None included, goes through Deactivate.
			if (this.IsActivated)
			{
				this.Activate();
			}
			else
			{
				this.Deactivate();
			}
		}
	}

	public bool IsActivated
	{
		get
		{
			return this.State == SplashSkyboxController.StateEnum.On;
		}
	}

	private void Activate()
	{
		this.customSkyBox.enabled = true;
		this.camera3d.orthographic = true;
	}

	private void Deactivate()
	{
		this.customSkyBox.enabled = false;
		this.camera3d.orthographic = false;
	}
}
