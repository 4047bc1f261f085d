/*
 * Signals that a requested context type has no registered factory; only this assembly constructs
 * it.
 */
using System;

namespace Fenvilin
{
    public class ContextNotRegisteredException : Exception
    {
        internal ContextNotRegisteredException(Type contextType) : base(string.Format("Context {0} has not been registered.", contextType.FullName))
        {
        }
    }
}
