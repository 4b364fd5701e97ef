/*
 * Gives a scene element a readable and writable integer Id.
 */
namespace ralveto.scene
{
    public interface ISceneElement
    {
        int Id { get; set; }
    }
}
