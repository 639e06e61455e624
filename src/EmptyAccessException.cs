/*
 * Declares a serializable application exception that carries only a message string.
 */
using System;

namespace EcOnPc
{
    [Serializable()]
    public class EmptyAccessException : ApplicationException
    {
        public EmptyAccessException(string message) : base (message)
        {
        }
    }
}
