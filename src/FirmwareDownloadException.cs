/*
 * Declares a serializable application exception that carries only a message string.
 */
using System;

namespace EcOnPc
{
    [Serializable()]
    public class FirmwareDownloadException : ApplicationException
    {
        public FirmwareDownloadException(string message) : base (message)
        {
        }
    }
}
