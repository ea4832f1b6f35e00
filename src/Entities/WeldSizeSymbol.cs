/*
 * Weld size symbol: none, intermittent or zigzag, via SibEnum2Converter.
 */
using Telrarex.UI;
using System.ComponentModel;

namespace Telrarex.Entities
{
    [TypeConverter(typeof(SibEnum2Converter))]
    public enum WeldSizeSymbol
    {
        None = 0,
        Intermittent = 1,
        Zigzag = 2
    }
}
