/// <summary>
/// Exposes a name string for anything that must show or report a name.
/// </summary>
public interface IGotName
{
	string nameStr { get; }
}
