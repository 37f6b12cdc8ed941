/*
 * Defines an exception that carries a caller-supplied string code alongside its message and
 * optional inner exception.
 */
using System;

namespace drariZa
{
    public sealed class TunnelStartupException : Exception
    {
        /// <summary>
        /// Set only by the constructor, without a null check.
        /// </summary>
        public string Code { get; }

        public TunnelStartupException(string code, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Code = code;
        }
    }
}
