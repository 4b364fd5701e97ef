/// <summary>
/// Application interaction states; Navigation is value 0, the default, and Undefined comes last.
/// </summary>
public enum AppState
{
	Navigation,
	Manipulation,
	GuidePlaying,
	GuideRecordingNavigation,
	GuideRecordingManipulation,
	Loading,
	BigMap,
	OrbitViewNavigation,
	OrbitViewManipulation,
	Undefined
}
