/*
 * Exception subclass that carries only a message, with no extra data.
 */
using System;

namespace amazon.lib
{
    public class ProjectIntegrityException : Exception
    {
        public ProjectIntegrityException(string message)
            : base(message)
        {
        }
    }
}
