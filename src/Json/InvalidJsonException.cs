/*
 * Exception type for invalid JSON input, carrying only a message.
 */
using System;
using System.Runtime.InteropServices;

namespace Json
{
    [ComVisible(true)]
    public class InvalidJsonException : Exception
    {
        public InvalidJsonException(string message) : base(message) { } 
    }
}
