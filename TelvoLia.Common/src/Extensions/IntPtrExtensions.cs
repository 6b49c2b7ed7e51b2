/*
 * Reads bits 16 to 31 of a pointer value as a signed 16-bit number, so 0xFFFF0000 gives -1.
 */
using System;

namespace TelvoLia.Common.Extensions;

public static class IntPtrExtensions
{
    extension(IntPtr ptr)
    {
        public int HIWORD
        {
            get
            {
                return unchecked((short)((long)ptr >> 16 & 0xffff));
            }
        }
    }
}
