/*
 * Declares an internal exception type that has only a parameterless constructor.
 */
using System;

namespace Valdano.Wireless.SDK.Ultrawideband
    {
    class EnumerationExitedException : Exception
        {
        public EnumerationExitedException ()
            {
            }
        }
    }
