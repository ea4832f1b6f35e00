/*
 * Declares an empty marker attribute that holds no data of its own.
 */
using System;

namespace Telrarex.Styles
{
    class ReferencedStyleAttribute : System.Attribute
    {
    }
}
