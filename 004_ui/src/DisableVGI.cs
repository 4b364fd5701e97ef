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
