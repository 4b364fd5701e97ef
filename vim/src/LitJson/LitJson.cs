/*
 * Declares a parameterless factory delegate that returns a JsonData value.
 */
namespace LitJson
{
	public delegate JsonData WrapperFactory();
}
