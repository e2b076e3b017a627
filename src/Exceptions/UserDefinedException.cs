/*
 * An exception type whose message ExceptionHandler shows as the whole error text, with no generic
 * prefix or inner message.
 */
using System;

namespace LormeDor.Plugin.Front.UDS.Exceptions
{
    public class UserDefinedException : Exception
    {
        public UserDefinedException() { }

        public UserDefinedException(string message) : base(message)
        { }

        public UserDefinedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
