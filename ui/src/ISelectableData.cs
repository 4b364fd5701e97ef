/// <summary>
/// Selectable data item that adds a string Id to its name.
/// </summary>
public interface ISelectableData : IGotName
{
	string Id { get; }
}
