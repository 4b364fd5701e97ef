/// <summary>
/// Mode that history actions call to refresh the inspector and delete a markup shape.
/// </summary>
public interface ISupportHistoryMode
{
	void RefreshInspector();
    void HistoryDeleteMarkup(MarkupShape shape);
}
