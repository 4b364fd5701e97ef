/// <summary>
/// Reasons that hide an issue's 3D marker or disable its collider; the values index the two
/// flag sets of IssueGOBase (view: IGLOO, MANUAL_DISABLE; collider: HIDDEN_BY_GUI,
/// MAP_CLIPPING_DISABLE).
/// </summary>
public enum DisableVGI
{
	IGLOO = 0,
	MANUAL_DISABLE = 1,
	HIDDEN_BY_GUI = 0,
	MAP_CLIPPING_DISABLE = 1
}

/// <summary>
/// View flag of a marker too near or too far from the camera (ClashGameObject): the IGLOO slot,
/// which only the range check sets, so a manual hide (MANUAL_DISABLE) is not overwritten.
/// </summary>
public static class DisabledFlags
{
	public const int OutOfRange = (int)DisableVGI.IGLOO;
}

/// <summary>The same view flag under the name the issue marker (MarkerGameObject) uses in Igloo or VR.</summary>
public static class DisableViewFlags
{
	public enum Reason
	{
		OutOfDistance = (int)DisableVGI.IGLOO
	}
}
