/*
 * Holds a 64-bit value as two 32-bit halves, low then high.
 */
namespace Oblabex.Func
{
    using System;

    public struct UFILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }
}
