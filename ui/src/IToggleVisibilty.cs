/// <summary>
/// Single method that shows or hides something by a boolean.
/// </summary>
public interface IToggleVisibilty
{
	void ToggleVisible(bool enable);
}
