/// <summary>
/// A side panel of the issue tracker that shows the selected issue (chat, info).
/// </summary>
public interface iMarkerPanel
{
	bool IsVisible { get; }

	void Refresh(MarkerComponent comp);

	void Clear();
}
