using UnityEngine;

/// <summary>
/// Touch input of the viewer: each frame, once created, it publishes every engine touch as a
/// TouchEvent (see Events) for the touch controllers; TouchablePlatform tells whether the
/// touch layout and controllers are used.
/// </summary>
public sealed class TouchInput : MonoBehaviour
{
	/// <summary>
	/// One finger's touch. Setting Position keeps the former one as PreviousPosition.
	/// </summary>
	public sealed class Touch
	{
		public int fingerId;
		public TouchPhase phase;
		public int tapCount;
		public Vector2 deltaPosition;
		public float deltaTime;

		private Vector2 _position;

		public Touch(UnityEngine.Touch touch)
		{
			fingerId = touch.fingerId;
			phase = touch.phase;
			tapCount = touch.tapCount;
			deltaPosition = touch.deltaPosition;
			deltaTime = touch.deltaTime;
			_position = touch.position;
			PreviousPosition = touch.position - touch.deltaPosition;
		}

		public Vector2 PreviousPosition { get; private set; }

		public Vector2 Position
		{
			get { return _position; }
			set
			{
				PreviousPosition = _position;
				_position = value;
			}
		}

		public Vector2 position
		{
			get { return _position; }
		}
	}

	public static bool TouchablePlatform
	{
		get
		{
			return Application.platform == RuntimePlatform.IPhonePlayer
				|| Application.platform == RuntimePlatform.Android
				|| Win7TouchInput.IsExist;
		}
	}

	public static int touchCount
	{
		get { return Input.touchCount; }
	}

	public static TouchInput CreateInstance()
	{
		return aux.Singleton<TouchInput>.Instance;
	}

	private void Update()
	{
		for (int i = 0; i < Input.touchCount; i++)
			Events.CallSync(new TouchEvent(new Touch(Input.touches[i])));
	}
}

/// <summary>
/// A touch published by TouchInput.
/// </summary>
public sealed class TouchEvent
{
	public readonly TouchInput.Touch touch;

	public TouchEvent(TouchInput.Touch touch)
	{
		this.touch = touch;
	}
}

/// <summary>
/// Windows 7 touch screen input: present only when placed in the scene, on a Windows touch screen.
/// </summary>
public sealed class Win7TouchInput : MonoBehaviour
{
	private static Win7TouchInput instance;

	public static bool IsExist
	{
		get { return instance != null; }
	}

	private void Awake()
	{
		instance = this;
	}
}
