/*
 * Exception subclass that only forwards a message to the base Exception.
 */
using System;

namespace ralveto
{
    public class ProjectIntegrityException : Exception
    {
        public ProjectIntegrityException(string message) : base(message)
        {
        }
    }
}
