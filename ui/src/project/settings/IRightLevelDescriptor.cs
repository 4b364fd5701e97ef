/*
 * A numbered right level with a fixed Name and an editable ModifieredName, tracked as IChangeable
 * and compared as IEquatable.
 */
using System;
using ralveto;

namespace project.settings
{
    public interface IRightLevelDescriptor:IChangeable, IEquatable<IRightLevelDescriptor>
    {
        int Id { get; }
        string Name { get; }
        string ModifieredName { get; set; }
    }
}
