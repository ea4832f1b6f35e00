/*
 * Wraps DoubleConverter: on input the base class parses first and the number is then scaled by
 * PI/180; on output the value is scaled by 180/PI first and the base class formats it.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Telrarex.UI
{
    /// <summary>
    /// Угол хранится в радианах, показывается и вводится в градусах;
    /// в инвариантной культуре значение передаётся как есть
    /// </summary>
    class DegreeConverter : DoubleConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            object result = base.ConvertFrom(context, culture, value);
            // Only string input is scaled, e.g. "90" becomes PI/2 ≈ 1.5708; other sources pass
            // through as the base converted them.
            if (value is string && result is double && culture != CultureInfo.InvariantCulture)
            {
                return (double)result * Math.PI / 180.0;
            }
            return result;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is double
                && destinationType == typeof(string)
                && culture != CultureInfo.InvariantCulture)
            {
                // Rounding to 10 decimals hides floating-point noise from the radian round trip,
                // e.g. a value that comes back as 29.999999999999996 shows as 30.
                double degrees = Math.Round((double)value * 180.0 / Math.PI, 10);
                return base.ConvertTo(context, culture, degrees, destinationType);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
