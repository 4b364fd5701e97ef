using iGUI;
using aux;
using UnityEngine;

/// <summary>
/// Allows bind various GUI elements to predefined screen location, considering left-handed setting.
/// </summary>
public class BoundedControl : MonoBehaviour
{
	/// <summary>
	/// Location of control's destination, bound to left-top or right-top screen corner.
	/// </summary>
	public Rect position;

    // absolutePos caches absolute position after properties* calls instead of making new objects
    private Rect absolutePos;

	/// <summary>
	/// Bound area.
	/// </summary>
	public virtual Rect Bound
	{
		get
		{
			return ButtonPosition;
		}
	}

	/// <summary>
	/// Get button position considering handedness selected by user.
	/// </summary>
	protected Rect ButtonPosition
	{
		get
		{
            // Start from the authored rect each call, so that mirroring and offsets never
            // accumulate across calls.
            absolutePos = position;

            // Position must be mirrored if user is left-handed
            if (Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
			{
                // Mirror horizontally: on a 1024-wide screen, a rect spanning x 900 to 1000
                // becomes x 24, keeping its width.
                absolutePos.x = UnityHelpers.ui3ScreenWidth - position.xMax;
			}

            // Offset the position by the transform's position, relative to the screen size.
            if ( transform != null )
            {
                // The transform position is treated as a fraction of the screen, so x = 0.5 on a
                // 1024-wide screen shifts the rect by 512.
                absolutePos.x += transform.position.x * UnityHelpers.ui3ScreenWidth;
                absolutePos.y += transform.position.y * UnityHelpers.ui3ScreenHeight;
            }

            return absolutePos;
		}
	}
}
