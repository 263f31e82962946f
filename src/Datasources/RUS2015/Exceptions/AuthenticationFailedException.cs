/*
 * Wraps a causing exception with a message; the tests expect it when login is refused.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string Message, Exception InnerException) : base(Message, InnerException) { }
    }
}
