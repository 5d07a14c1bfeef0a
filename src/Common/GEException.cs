/*
 * Message-only exception; BMCommandManager throws it for a queue command it does not know.
 */
using System;

namespace RalmeRix.Common
{
    public class GEException : Exception
    {
        public GEException(string message) : base(message)
        {
        }
    }
}
