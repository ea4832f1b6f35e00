/*
 * Secondary weld symbol options, converted through SibEnum2Converter.
 */
using Autodesk.AutoCAD.Geometry;
using Telrarex.UI;
using System.ComponentModel;

namespace Telrarex.Entities
{
    [TypeConverter(typeof(SibEnum2Converter))]
    public enum WeldSecondarySymbol
    {
        /// <summary>
        /// Zero, the default for an unset field.
        /// </summary>
        None = 0,
        CutEnforcement,
        NoClosedContour,
        SmoothTransition
    }
}
