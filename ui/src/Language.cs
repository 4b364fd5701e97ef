using System.Collections.Generic;

/// <summary>
/// Represent a language to use for the localization
/// </summary>
public class Language
{
	/// <summary>
	/// Key under which the language is registered and matched against setting names and the culture
	/// table.
	/// </summary>
	public string id;
	public string name;
	public string shortName;
	/// <summary>
	/// Id of another language consulted when a token is missing here; empty means none.
	/// </summary>
	public string reservLanguage;
	public bool defaultLan;
	public Dictionary<string, string> dictionary;

	/// <summary>
	/// Initializes a new instance of the <see cref="Language"/> store.
	/// </summary>
	public Language ()
	{
		dictionary = new Dictionary<string, string>();
	}
}
