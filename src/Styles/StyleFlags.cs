/*
 * Bit flags marking a style's source and state.
 */
using System;

namespace Telrarex.Styles
{
    [Flags()]
    public enum StyleFlags {
        Predefined       = 1,
        UserProfile      = 2,
        Drawing          = 4,
        New              = 8,
        EditableCopy     = 0x10,
        Obsolete         = 0x20,
        /// <summary>
        /// All is 7: the three source bits, without New, EditableCopy or Obsolete.
        /// </summary>
        All              = Predefined | UserProfile | Drawing,
        NonPredefined    = UserProfile | Drawing
    }
}
