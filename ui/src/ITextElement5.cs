/// <summary>
/// Element that returns its text as a string.
/// </summary>
public interface ITextElement5
{
	string GetText();
}
