/*
 * Declares a serializable application exception that carries only a message string.
 */
using System;

namespace EcOnPc
{
    [Serializable()]
    public class ExitAfterRegisterException : ApplicationException
    {
        public ExitAfterRegisterException(string message) : base (message)
        {
        }
    }
}
