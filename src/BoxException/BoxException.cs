/*
 * Declares an internal exception type that carries only a message.
 */
using System;

namespace ObroLio.Resources.BoxException
{
    internal class BoxException : Exception
    {
        public BoxException(string message) : base(message)
        {
        }
    }
}
