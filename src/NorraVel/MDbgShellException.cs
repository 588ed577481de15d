/*
 * Declares an exception that only passes a message on to Exception.
 */
namespace NorraVel
{
    using System;

    public class MDbgShellException : Exception
    {
        public MDbgShellException(string message) : base(message)
        {
        }
    }
}
