/*
 * Defines an internal exception type that carries only a message string.
 */
using System;

namespace Components
{
    internal class BridgeException : Exception
    {
        internal BridgeException(string message) : base(message)
        {
        }
    }
}
