/*
 * Bit flags choosing what style serialization writes or skips.
 */
using System;

namespace Telrarex.Styles {
    [Flags]
    public enum StyleSerializationFlags {
        StyleRefOnly       = 1,
        WithoutStyleId     = 2,
        WithoutName        = 4,
        WithoutHash        = 8,
        WithoutIsDefault   = 16,
        WithoutNameInDrawing = 32,

        /// <summary>
        /// ForHash is 28, dropping name, hash and default marker.
        /// </summary>
        ForHash = WithoutName | WithoutHash | WithoutIsDefault
    }
}
