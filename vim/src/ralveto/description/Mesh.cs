/*
 * Mesh record holding an id and its lodsCount value.
 */
namespace ralveto.description
{
    public class Mesh
    {
        public int id;
        public int lodsCount;
    }
}
